using Mindscape.Elrolix.Agent.Common.Model;

using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    /// <summary>
    /// Represents a configuration stored by the agent that defines behaviors of the APM Profiler.
    /// </summary>
    public interface IProcessConfiguration
    {
        /// <summary>
        /// Gets the type of process this configuration applies to.
        /// </summary>
        ProcessType ProcessType { get; set; }
        
        /// <summary>
        /// Gets the unique identifier of the process this configuration applies to.
        /// </summary>
        string Identifier { get; }
        
        /// <summary>
        /// Gets or sets the Elrolix API Key for the process.
        /// </summary>
        string ApiKey { get; set; }
        
        /// <summary>
        /// Gets whether or not the process is enabled to be profiled.
        /// </summary>
        bool? Enabled { get; }
        
        /// <summary>
        /// Gets whether or not the process is suspended.
        /// </summary>
        bool Suspended { get; }
        
        /// <summary>
        /// Gets the number of seconds to wait before profiling a process after it has started.
        /// </summary>
        int StartupPeriod { get; }
        
        /// <summary>
        /// Gets whether or not debug logging is enabled for the specified process.
        /// </summary>
        bool DebugModeEnabled { get; }
        
        /// <summary>
        /// Gets the sampling method used for the process.
        /// </summary>
        DataSamplingMethod SamplingMethod { get; }
        
        /// <summary>
        /// Gets the sampling settings used for the process.
        /// </summary>
        string SamplingConfig { get; }
        
        /// <summary>
        /// Gets the list of sampling overrides used for the process.
        /// </summary>
        IList<SamplingOverride> SamplingOverrides { get; }
        
        /// <summary>
        /// Gets the list of user defined blacklist for the process.
        /// </summary>
        IList<string> UserDefinedBlacklist { get; }
        
        /// <summary>
        /// Gets the list of live blacklist configuration for the process.
        /// </summary>
        IList<LiveBlacklistConfiguration> LiveBlacklists { get; }
        
        /// <summary>
        /// Gets an object for managing sampling settings for the this configuration.
        /// </summary>
        ISamplingSettingsProvider? GetSamplingSettingsProvider();
        
        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="other">The object to compare with the current object</param>
        bool SamplingSettingsAreEqual(IProcessConfiguration other);

        /// <summary>
        /// Saves the sampling settings for the configuration.
        /// </summary>
        /// <param name="samplingMethod">The method to use for sampling (no sampling, timed sampling, or fixed duration sampling).</param>
        /// <param name="samplingConfig">The JSON configuration representing the sampling settings.</param>
        /// <param name="samplingOverrides">The list of sampling overrides specified for the configuration.</param>
        void SetSamplingSettings(DataSamplingMethod samplingMethod, string samplingConfig, IList<SamplingOverride> samplingOverrides);

        /// <summary>
        /// Set the blacklist options for the specified configurations.
        /// </summary>
        /// <param name="liveBlacklists">The list of LiveBlacklist regular expressions used in blocking RUM calls from being profiled.</param>
        void SetLiveBlacklists(IEnumerable<LiveBlacklistConfiguration> liveBlacklists);

        /// <summary>
        /// Set the UserDefinedBlacklist options for the configuration.
        /// </summary>
        /// <param name="userDefinedBlacklist">The list of User Defined Blacklists regular expressions used in blocking RUM calls from being profiled.</param>
        void SetUserDefinedBlacklist(IEnumerable<string> userDefinedBlacklist);
        
        /// <summary>
        /// Sets the startup period in seconds.
        /// </summary>
        /// <param name="startupPeriod">The startup period in seconds.</param>
        void SetStartupPeriod(int startupPeriod);
        
        /// <summary>
        /// Sets the profiler debug mode status for the configuration.
        /// </summary>
        /// <param name="enabled">True to enable debug mode, false to disable.</param>
        void SetDebugMode(bool enabled);
    }
}
