namespace Mindscape.Elrolix.Agent.Common.Model;

/// <summary>
/// One stored sampling override; overrides are compared by their OverrideData text.
/// </summary>
public class SamplingOverride : ISamplingOverride
{
    public string OverrideData { get; set; }
}
