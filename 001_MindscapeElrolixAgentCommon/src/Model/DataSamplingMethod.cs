namespace Mindscape.Elrolix.Agent.Common.Model
{
    /// <summary>
    /// Stored as a number in the agent settings file, so the values are fixed.
    /// </summary>
    public enum DataSamplingMethod
    {
        None = 0,
        Simple = 1,
        Thumbprint = 2
    }
}
