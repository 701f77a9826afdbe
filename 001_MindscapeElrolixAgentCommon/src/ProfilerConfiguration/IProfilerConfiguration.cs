using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration
{
    /// <summary>
    /// Represents a configuration defining how a profiler will profile a specific app/process.
    /// </summary>
    public interface IProfilerConfiguration
    {
        /// <summary>
        /// A unique identifier for the configuration.
        /// A process may only have a single configuration, most processes will use the .exe name for the identifier.
        /// ASP.Net processes should fully qualify the name using it's IIS process identifier (Application Pool Name + Site Name + URL).
        ///
        /// Configuration identifier *must* be a case-sensitive unique value that works as a file/folder name. Allowed special character list [_ - + ( )].
        /// </summary>
        string Identifier { get; }

        /// <summary>
        /// Gets the type of process this configuration applies to.
        /// </summary>
        ProcessType ProcessType { get; }

        /// <summary>
        /// Gets the friendly name of the configuration.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets or sets whether or not the configuration is enabled.
        /// </summary>
        bool IsEnabled { get; set; }

        /// <summary>
        /// Gets or sets whether or not the configuration is suspended.
        /// </summary>
        bool IsSuspended { get; set; }
        
        /// <summary>
        /// Gets a value indicating whether or not the configuration can be saved outside of MemoryStore.
        /// True if the underlying configuration data is source controlled. False if the data is stored internally.
        /// </summary>
        bool CanModify { get; }

        /// <summary>
        /// Gets or sets the Elrolix API Key for the process.
        /// </summary>
        string ApiKey { get; set; }

        /// <summary>
        /// Gets or sets the number of seconds to wait before profiling.
        /// This allows the agent to wait during the application start phase.
        /// </summary>
        int StartupPeriod { get; set; }

        /// <summary>
        /// Gets or sets whether debug logging is enabled for the profiler.
        /// </summary>
        bool DebugMode { get; set; }

        /// <summary>
        /// Gets or sets the settings used to define sampling.
        /// </summary>
        ISamplingSettings SamplingSettings { get; set; }
    }
}
