/*
 * Turns a process configuration's sampling provider into a concrete sampling settings object,
 * choosing the builder by the provider's SamplingMethod from a fixed map. Each builder asks the
 * provider for its settings and substitutes a default for every one that comes back null, so
 * partial or missing JSON still yields complete settings. The factory is reached through
 * GetInstance, which creates one shared object on first use.
 */
using System;
using System.Collections.Generic;

using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    public class SamplingSettingsFactory
    {
        private static SamplingSettingsFactory _instance;

        public const DataSamplingMethod DefaultSamplingMethod = DataSamplingMethod.Thumbprint;

        public static SamplingSettingsFactory GetInstance()
        {
            return _instance ?? (_instance = new SamplingSettingsFactory());
        }

        private readonly IDictionary<DataSamplingMethod, Func<ISamplingSettingsProvider, ISamplingSettings>> _allSettingsConstructors;

        private SamplingSettingsFactory()
        {
            // Only None, Simple and Thumbprint are mapped; any other SamplingMethod makes the
            // indexer in GetSettings throw KeyNotFoundException.
            _allSettingsConstructors =
                new Dictionary<DataSamplingMethod, Func<ISamplingSettingsProvider, ISamplingSettings>>
                {
                    {DataSamplingMethod.None, CreateNoSamplingSettings},
                    {DataSamplingMethod.Simple, CreateSimpleSamplingSettings},
                    {DataSamplingMethod.Thumbprint, CreateTraceThumbprintSamplingSettings}
                };
        }

        public ISamplingSettings GetSettings(IProcessConfiguration processConfiguration)
        {
            // A null configuration and a null provider both lead to the default method,
            // Thumbprint, built with a null provider and therefore with all its defaults.
            var samplingSettingsProvider = processConfiguration?.GetSamplingSettingsProvider();

            if (samplingSettingsProvider == null)
            {
                return _allSettingsConstructors[DefaultSamplingMethod](null);
            }

            return _allSettingsConstructors[samplingSettingsProvider.SamplingMethod](samplingSettingsProvider);
        }

        /// <summary>
        /// The provider is ignored, as this settings type takes no values.
        /// </summary>
        public NoSamplingSettings CreateNoSamplingSettings(ISamplingSettingsProvider samplingSettingsProvider)
        {
            return new NoSamplingSettings();
        }

        public SimpleSamplingSettings CreateSimpleSamplingSettings(ISamplingSettingsProvider samplingSettingsProvider)
        {
            // Each setting falls back on its own: with the JSON {"SampleAmount":3}, sampleAmount
            // is 3 and sampleBucketSize takes 10. Values are passed through as given, with no
            // range check.
            var sampleAmount = samplingSettingsProvider?.GetSamplingSetting<int>(SamplingSettingName.SampleAmount) ?? 5;
            var sampleBucketSize = samplingSettingsProvider?.GetSamplingSetting<int>(SamplingSettingName.SampleBucketSize) ?? 10;

            return new SimpleSamplingSettings
            {
                SampleBucketSize = sampleBucketSize,
                SampleAmount = sampleAmount
            };
        }

        public TraceThumbprintSamplingSettings CreateTraceThumbprintSamplingSettings(ISamplingSettingsProvider samplingSettingsProvider)
        {
            // Default values: 1 sample per 1 interval, with the interval option Minutes.
            var sampleAmount = samplingSettingsProvider?.GetSamplingSetting<int>(SamplingSettingName.SampleAmount) ?? 1;
            var sampleIntervalAmount = samplingSettingsProvider?.GetSamplingSetting<int>(SamplingSettingName.SampleIntervalAmount) ?? 1;
            // The stored int is cast to SamplingOption without checking that it names a defined
            // member.
            var sampleIntervalOption = (SamplingOption)(samplingSettingsProvider?.GetSamplingSetting<int>(SamplingSettingName.SampleIntervalOption) ?? (int)SamplingOption.Minutes);

            return new TraceThumbprintSamplingSettings
            {
                SampleAmount = sampleAmount,
                SampleIntervalAmount = sampleIntervalAmount,
                SampleIntervalOption = sampleIntervalOption
            };
        }
    }
}
