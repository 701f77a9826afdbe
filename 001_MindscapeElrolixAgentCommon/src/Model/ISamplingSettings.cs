namespace Mindscape.Elrolix.Agent.Common.Model;

public interface ISamplingSettings
{
    DataSamplingMethod SamplingMethod { get; }

    /// <summary>
    /// The settings as the SamplingConfig JSON text that JsonSamplingSettingsProvider reads, or
    /// null when there is nothing to store.
    /// </summary>
    string GetJsonSettings();
}
