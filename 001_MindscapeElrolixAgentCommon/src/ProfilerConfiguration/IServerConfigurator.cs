using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration
{
    /// <summary>
    /// Allows a profiler configuration "server" manage profiler configuration from clients.
    /// </summary>
    public interface IServerConfigurator
    {
        /// <summary>
        /// Determines whether or not the given process type can be profiled.
        /// </summary>
        /// <param name="processType">The process type to check.</param>
        /// <returns>True if the process type could be profiled. False if it can't.</returns>
        bool CanProfile(ProcessType processType);

        /// <summary>
        /// Gets all configuration for the given process type.
        /// </summary>
        IList<IProfilerConfiguration> GetConfigurations(ProcessType processType, bool reload = false);

        /// <summary>
        /// Gets the configuration for the given identifier from the given type.
        /// </summary>
        IProfilerConfiguration GetConfiguration(ProcessType processType, string identifier, bool reload = false);

        /// <summary>
        /// Enables the profiler configuration for the given configuration with the identifier being read off the configuration.
        /// </summary>
        bool Enable(ProcessType processType, IProfilerConfiguration configuration);

        /// <summary>
        /// Disables the profiler configuration for the given configuration with the identifier being read off the configuration.
        /// </summary>
        bool Disable(ProcessType processType, IProfilerConfiguration configuration);

        /// <summary>
        /// Restarts the profiler for the given configuration with the identifier being read off the configuration.
        /// Generally this means suspending the profiler for the process and then unsuspending it.
        /// </summary>
        bool Restart(ProcessType processType, IProfilerConfiguration configuration);

        /// <summary>
        /// Suspends the profiler for the given configuration and identifier.
        /// </summary>
        bool Suspend(ProcessType processType, IProfilerConfiguration configuration);

        /// <summary>
        /// Resumes the profiler for the given configuration with the identifier being read off the configuration.
        /// </summary>
        bool Resume(ProcessType processType, IProfilerConfiguration configuration);

        /// <summary>
        /// Gets whether or not the given process type supports enabling/disabling of profiler configurations.
        /// </summary>
        bool SupportsEnableDisable(ProcessType processType);

        /// <summary>
        /// Gets whether or not the given process type supports suspending/resuming of profiler configurations.
        /// </summary>
        bool SupportsSuspendResume(ProcessType processType);

        /// <summary>
        /// Gets whether or not the given process type supports restarting of profiler configurations.
        /// </summary>
        bool SupportsRestart(ProcessType processType);
        
        /// <summary>
        /// Force a reload of all configuration from the underlying configuration providers.
        /// </summary>
        void ReloadAll(int? processId = null);
    }
}
