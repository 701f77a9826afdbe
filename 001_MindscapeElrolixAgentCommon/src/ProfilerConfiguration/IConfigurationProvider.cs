using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration
{
    /// <summary>
    /// A configuration provider allows for getting and setting profiler configurations.
    /// </summary>
    public interface IConfigurationProvider
    {
        /// <summary>
        /// Gets whether or not the provider supports enabling and disabling of configurations.
        /// </summary>
        bool SupportsEnableDisable { get; }

        /// <summary>
        /// Gets whether or not the provider supports suspension and resumption of configurations.
        /// </summary>
        bool SupportsSuspendResume { get; }

        /// <summary>
        /// Gets whether or not the provider supports restarting of configurations.
        /// </summary>
        bool SupportsRestart { get; }

        /// <summary>
        /// Forces the configuration provider to reload its configuration data from wherever it gets it from.
        /// For example: IIS default provider will reload data from Applicationhost.config.
        /// </summary>
        /// <param name="processId">Optional identifier for a specific process. Possible this will be used in the future but implementation for now can just reload all data.</param>
        void LoadConfigurationData(int? processId = null);

        /// <summary>
        /// Gets a list of all configurations.
        /// </summary>
        /// <returns>A list of all configurations.</returns>
        IList<IProfilerConfiguration> GetAllConfigurations();

        /// <summary>
        /// Finds a specific configuration by identifier.
        /// </summary>
        /// <param name="identifier">The configuration identifier to search for.</param>
        /// <returns>Null if the configuration isn't found.</returns>
        IProfilerConfiguration? GetConfiguration(string identifier);

        /// <summary>
        /// Enables the given configuration.
        /// </summary>
        /// <param name="configuration">The configuration to enable.</param>
        /// <returns>True if the configuration is enabled. False if the provider doesn't support enabling, or the provider failed to enable the configuration.</returns>
        bool Enable(IProfilerConfiguration configuration);

        /// <summary>
        /// Disables the given configuration.
        /// </summary>
        /// <param name="configuration">The configuration to disable.</param>
        /// <returns>True if the configuration is disabled. False if the provider doesn't support disabling, or the provider failed to disable the configuration.</returns>
        bool Disable(IProfilerConfiguration configuration);

        /// <summary>
        /// Suspends the given configuration.
        /// </summary>
        /// <param name="configuration">The configuration to suspend.</param>
        /// <returns>True if the configuration is suspended. False if the provider doesn't support suspending, or the provider failed to suspend the configuration.</returns>
        bool Suspend(IProfilerConfiguration configuration);

        /// <summary>
        /// Resumes the given configuration.
        /// </summary>
        /// <param name="configuration">The configuration to resume.</param>
        /// <returns>True if the configuration is resumed. False if the provider doesn't support resuming, or the provider failed to resume the configuration.</returns>
        bool Resume(IProfilerConfiguration configuration);

        /// <summary>
        /// Restarts the given configuration.
        /// </summary>
        /// <param name="configuration">The configuration to restart.</param>
        /// <returns>True if the configuration is restarted. False if the provider doesn't support restarting, or the provider failed to restart the configuration.</returns>
        bool Restart(IProfilerConfiguration configuration);
    }
}
