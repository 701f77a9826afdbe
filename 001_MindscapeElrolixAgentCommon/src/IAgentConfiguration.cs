namespace Mindscape.Elrolix.Agent.Common
{
    /// <summary>
    /// The agent's run-time configuration; it includes the folders, so it can be passed wherever an
    /// <see cref="IAgentPathConfiguration"/> is expected.
    /// </summary>
    public interface IAgentConfiguration : IAgentPathConfiguration
    {
        /// <summary>
        /// Gets whether profiled applications are pointed at their live blacklist file.
        /// </summary>
        bool LiveBlacklistingEnabled { get; }
    }
}
