/*
 * Holds the Simple method's two counts and writes them as JSON text with Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Common.Model;

/// <summary>
/// Keeps SampleAmount traces out of every SampleBucketSize.
/// </summary>
public class SimpleSamplingSettings : ISamplingSettings
{
    public DataSamplingMethod SamplingMethod => DataSamplingMethod.Simple;

    public int SampleAmount { get; set; }

    public int SampleBucketSize { get; set; }

    public string GetJsonSettings()
    {
        // Only the two counts are written, e.g. {"SampleAmount":1,"SampleBucketSize":10};
        // SamplingMethod is left out.
        return JsonConvert.SerializeObject(new { SampleAmount, SampleBucketSize });
    }
}
