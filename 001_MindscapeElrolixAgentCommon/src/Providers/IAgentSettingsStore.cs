using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;

using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    /// <summary>
    /// Stores configuration for the agent.
    /// </summary>
    public interface IAgentSettingsStore
    {
        /// <summary>
        /// Gets a unique identifier for the agent.
        /// </summary>
        Guid AgentId { get; }

        /// <summary>
        /// Gets or sets the default API Key.
        /// This key is used as a fallback when receiving traces from applications that don't have a specific configuration.
        /// </summary>
        string DefaultApiKey { get; set; }
        
        /// <summary>
        /// Gets the configuration for the process corresponding to the given identifier.
        /// </summary>
        /// <param name="identifier">The identifier for the configuration.</param>
        /// <returns>Null if the identifier is unknown.</returns>
        IProcessConfiguration? GetConfiguration(string identifier);
        
        /// <summary>
        /// Gets the configuration matching the given API key.
        /// If multiple keys match the first result is returned.
        /// </summary>
        /// <param name="apiKey">The API key to find the configuration for.</param>
        /// <returns>Null if no configurations match the API key.</returns>
        IProcessConfiguration? GetConfigurationByApiKey(string apiKey);

        /// <summary>
        /// Gets the configuration for the process corresponding to the given identifier and type.
        /// </summary>
        /// <param name="processType">The type of process to get the configuration for.</param>
        /// <param name="identifier">The identifier for the configuration.</param>
        /// <returns>Null if the identifier is unknown or the process type does not exist.</returns>
        IProcessConfiguration? GetConfiguration(ProcessType processType, string identifier);
        
        /// <summary>
        /// Gets all configurations for the given process type.
        /// </summary>
        /// <param name="processType">The type of process to get configurations for.</param>
        IProcessConfiguration[] GetConfigurations(ProcessType processType);
        
        /// <summary>
        /// Gets all configurations.
        /// </summary>
        IProcessConfiguration[] GetAllConfigurations();

        /// <summary>
        /// Sets the data for a specific configuration.
        /// </summary>
        void SetConfiguration(ProcessType processType, IProfilerConfiguration configuration);
        
        /// <summary>
        /// Deletes the configuration for the specified identifier.
        /// </summary>
        /// <returns><see langword="true"/> if the configuration was removed; otherwise, <see langword="false"/>.</returns>
        bool RemoveConfiguration(ProcessType processType, string identifier);

        /// <summary>
        /// Sets the sampling configuration for a specific process configuration.
        /// </summary>
        void SetSamplingConfiguration(IProcessConfiguration configuration, ISamplingSettings samplingSettings, IList<SamplingOverride> samplingOverrides);

        /// <summary>
        /// Sets the liveblacklist data for a specific process configuration.
        /// </summary>
        void SetLiveBlacklists(IProcessConfiguration configuration, IEnumerable<LiveBlacklistConfiguration> liveBlacklists);

        /// <summary>
        /// Sets the user defined blacklist data for a specific process configuration.
        /// </summary>
        void SetUserDefinedBlacklist(IProcessConfiguration configuration, IEnumerable<string> userDefinedBlacklist);

        /// <summary>
        /// Sets the enabled flag of a configuration.
        /// </summary>
        void SetEnabled(ProcessType processType, string identifier, bool enabled);

        /// <summary>
        /// Sets the suspended status of a configuration.
        /// </summary>
        void SetSuspendedStatus(ProcessType processType, string identifier, bool suspended);
        
        /// <summary>
        /// Gets the suspended status for a configuration.
        /// </summary>
        bool IsSuspended(ProcessType processType, string identifier);

        /// <summary>
        /// Reloads the store from the current settings file.
        /// </summary>
        void Reload();

        /// <summary>
        /// Saves changes to the store.
        /// </summary>
        void SaveChanges();
        
        /// <summary>
        /// Resets the agent identifier and saves changes immediately.
        /// </summary>
        void ResetAgentId();

        /// <summary>
        /// Raised with the standard EventHandler signature and may be null when nothing is
        /// subscribed. Callers that subscribe hold a reference from the store to their handler
        /// until they unsubscribe.
        /// </summary>
        event EventHandler? SettingsChanged;
    }
}
