/*
 * Reads numeric sampling settings for one sampling method from a JSON object string, returning
 * null for any setting that is absent or unreadable so callers can fall back to their defaults.
 * The JSON is parsed once in the constructor, and each lookup maps a SamplingSettingName to a
 * fixed property name in that object.
 */
using System;
using Mindscape.Elrolix.Agent.Common.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    public class JsonSamplingSettingsProvider : ISamplingSettingsProvider
    {
        private readonly JObject _samplingConfig;

        public JsonSamplingSettingsProvider(DataSamplingMethod samplingMethod, string samplingSettings)
        {
            SamplingMethod = samplingMethod;
            // A null string or malformed JSON leaves _samplingConfig null; the parse error is
            // swallowed, and every lookup then returns null.
            if (samplingSettings != null)
            {
                try
                {
                    _samplingConfig = JObject.Parse(samplingSettings);
                }
                catch (JsonException)
                {
                }
            }
        }

        public DataSamplingMethod SamplingMethod { get; }

        public T? GetSamplingSetting<T>(SamplingSettingName settingName)
            where T : struct
        {
            if (_samplingConfig == null)
                return null;

            try
            {
                JToken settingValue = null;
                // The JObject indexer matches names with exact case and gives null for a missing
                // property; a SamplingSettingName not listed here also leaves settingValue null.
                switch (settingName)
                {
                    case SamplingSettingName.SampleAmount:
                        settingValue = _samplingConfig["SampleAmount"];
                        break;
                    case SamplingSettingName.SampleIntervalAmount:
                        settingValue = _samplingConfig["SampleIntervalAmount"];
                        break;
                    case SamplingSettingName.SampleBucketSize:
                        settingValue = _samplingConfig["SampleBucketSize"];
                        break;
                    case SamplingSettingName.SampleIntervalOption:
                        settingValue = _samplingConfig["SampleIntervalOption"];
                        break;
                }
                // Value<T> converts the token, so a string such as "5" is read as an int. Text
                // that isn't a number, an object or array, or a number out of range comes back null.
                return settingValue == null || settingValue.Type == JTokenType.Null ? null : settingValue.Value<T>();
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
            {
            }
            // Reached only after one of the three caught conversion exceptions; any other
            // exception type propagates to the caller.
            return null;
        }
    }
}
