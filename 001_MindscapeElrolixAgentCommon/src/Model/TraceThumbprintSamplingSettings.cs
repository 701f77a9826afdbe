using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Common.Model;

/// <summary>
/// Keeps SampleAmount traces of each kind per SampleIntervalAmount SampleIntervalOption units.
/// </summary>
public class TraceThumbprintSamplingSettings : ISamplingSettings
{
    public DataSamplingMethod SamplingMethod => DataSamplingMethod.Thumbprint;

    public int SampleAmount { get; set; }

    public int SampleIntervalAmount { get; set; }

    public SamplingOption SampleIntervalOption { get; set; }

    /// <summary>
    /// SampleIntervalOption is written as its number, which is what the reader expects.
    /// </summary>
    public string GetJsonSettings()
    {
        return JsonConvert.SerializeObject(new { SampleAmount, SampleIntervalAmount, SampleIntervalOption });
    }
}
