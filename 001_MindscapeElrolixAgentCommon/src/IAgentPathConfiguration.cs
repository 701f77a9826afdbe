namespace Mindscape.Elrolix.Agent.Common
{
    /// <summary>
    /// The folders part of the agent configuration.
    /// </summary>
    public interface IAgentPathConfiguration
    {
        /// <summary>
        /// Gets the folder that holds the per-API-key blacklist files.
        /// </summary>
        string BlacklistDirectoryPath { get; }
    }
}
