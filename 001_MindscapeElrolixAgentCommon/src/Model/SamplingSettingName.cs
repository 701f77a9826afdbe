/*
 * Names the settings read through GetSamplingSetting; Unknown is the zero default.
 */
namespace Mindscape.Elrolix.Agent.Common.Model
{
    public enum SamplingSettingName
    {
        Unknown,
        SampleAmount,
        SampleBucketSize,
        SampleIntervalOption,
        SampleIntervalAmount
    }
}
