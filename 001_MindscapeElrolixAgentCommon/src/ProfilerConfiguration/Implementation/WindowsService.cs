/*
 * Lists the machine's Windows services and turns CLR profiling on or off for each one by writing
 * environment variables under its service registry key, keeping the agent settings store in step.
 * The service list is captured, sorted by display name, at construction and again on each
 * LoadConfigurationData. For each service, a stored configuration supplies its state; the registry
 * is read only when there is none. Enable and Disable get the key through GetServiceRegistryKey,
 * write through IRegistryHelper and then record the enabled flag. Suspend and Resume wrap them and
 * also set the suspended flag, and Restart stops and restarts a running service.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.Utilities;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation
{
    /// <summary>
    /// A snapshot of one service. Its service name serves as both Identifier and Description, its
    /// display name as Name, and its status is captured once at construction. CanModify starts as
    /// true and StartupPeriod as 60.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WindowsServiceConfiguration : IProfilerConfiguration
    {
        public WindowsServiceConfiguration(ServiceController service)
        {
            Identifier = service.ServiceName;
            Name = service.DisplayName;
            CanModify = true;
            Description = service.ServiceName;
            ServiceStatus = service.Status;
            ProcessType = APM.Messages.Binary.ProcessType.WindowsService;
            StartupPeriod = 60;
        }

        public APM.Messages.Binary.ProcessType ProcessType { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsSuspended { get; set; }
        public bool CanModify { get; set; }
        public string ApiKey { get; set; }
        public int StartupPeriod { get; set; }
        public bool DebugMode { get; set; }
        public string Identifier { get; set; }
        public ServiceControllerStatus ServiceStatus { get; set; }
        public ISamplingSettings SamplingSettings { get; set; }
    }

    [SupportedOSPlatform("windows")]
    public class WindowsServiceConfigurationProvider
        : ConfigurationProviderBase
    {
        private readonly IAgentSettingsStore _agentSettingsStore;
        /// <summary>
        /// Cleared and refilled by LoadConfigurationData. GetAllConfigurations returns a new list
        /// that holds these same objects.
        /// </summary>
        private readonly List<WindowsServiceConfiguration> _configurations;
        private readonly IAgentPathConfiguration _agentConfiguration;
        private readonly IRegistryHelper _registryHelper;

        public WindowsServiceConfigurationProvider(IAgentSettingsStore agentSettingsStore,
            IAgentPathConfiguration agentConfiguration,
            IRegistryHelper registryHelper = null)
            : base(false)
        {
            _agentSettingsStore = agentSettingsStore;
            _agentConfiguration = agentConfiguration;
            // Without an injected helper, registry paths are resolved under HKEY_LOCAL_MACHINE.
            _registryHelper = registryHelper ?? new RegistryHelper(Microsoft.Win32.RegistryHive.LocalMachine);
            _configurations = [];

            // Loading here fills the list before any other member can be called.
            LoadConfigurationData();
        }

        /// <summary>
        /// When the store has an entry, its API key, suspended flag, Enabled (null read as false),
        /// startup period and debug mode are used, and the registry isn't read. Only services with
        /// no stored entry are checked in the registry.
        /// </summary>
        public override void LoadConfigurationData(int? processId = null)
        {
            _configurations.Clear();
            var serviceList = ServiceController.GetServices();
            foreach (var service in serviceList.OrderBy(s => s.DisplayName))
            {
                var serviceConfig = new WindowsServiceConfiguration(service);

                var config = _agentSettingsStore.GetConfiguration(APM.Messages.Binary.ProcessType.WindowsService, serviceConfig.Identifier);
                if (config != null)
                {
                    serviceConfig.ApiKey = config.ApiKey;
                    serviceConfig.IsSuspended = config.Suspended;
                    serviceConfig.IsEnabled = config.Enabled.GetValueOrDefault(false);
                    serviceConfig.StartupPeriod = config.StartupPeriod;
                    serviceConfig.DebugMode = config.DebugModeEnabled;
                }
                else
                {
                    // A SecurityException while reading the registry leaves IsEnabled false
                    // instead of stopping the rest of the listing.
                    try
                    {
                        serviceConfig.IsEnabled = IsEnabled(serviceConfig);
                    }
                    catch (System.Security.SecurityException)
                    {
                        ;
                    }
                }

                _configurations.Add(serviceConfig);
            }
        }

        public override IList<IProfilerConfiguration> GetAllConfigurations()
        {
            return [.. _configurations.Cast<IProfilerConfiguration>()];
        }

        /// <summary>
        /// Returns false with no change when the key can't be got. Otherwise it writes the enable
        /// flag, profiler id, compatibility value, startup period, debug level ("Everything" or
        /// "Nothing"), blacklist path and API key. Unlike the IIS provider, the blacklist path is
        /// written no matter what, and no unsuffixed path variable is set.
        /// </summary>
        public override bool Enable(IProfilerConfiguration configuration)
        {
            var serviceRegKey = GetServiceRegistryKey(configuration);
            if (serviceRegKey == null)
            {
                return false;
            }

            var newValues = new Dictionary<string, string>
            {
                { CorEnableProfilingKeyName, "1" },
                { CorProfilerKeyName, CorProfilerValue },
                { ProfilerCompatibilityKeyName, ProfilerCompatibilityValue },
                { ProfilerStartupPeriodKeyName, configuration.StartupPeriod.ToString() },
                { ProfilerDebugLogLevelKeyName, configuration.DebugMode ? "Everything" : "Nothing" },
                { ProfilerBlacklistKeyName, BlacklistUtils.GetBlacklistFilePath(_agentConfiguration, configuration.ApiKey) },
                { ProfilerApiKeyName, configuration.ApiKey }
            };

            // A DLL that isn't found just leaves out its variable. Enable still returns true even
            // when neither DLL is found.
            var x64Path = ProfilerLocator.DiscoverLatestProfilerX64DllPath(configuration.DebugMode);
            if (x64Path != null)
            {
                newValues.Add(CorProfilerPath64KeyName, x64Path);
            }

            var x86Path = ProfilerLocator.DiscoverLatestProfilerX86DllPath(configuration.DebugMode);
            if (x86Path != null)
            {
                newValues.Add(CorProfilerPath32KeyName, x86Path);
            }

            _registryHelper.UpdateEnvironmentVariables(serviceRegKey, newValues);

            _agentSettingsStore.SetEnabled(APM.Messages.Binary.ProcessType.WindowsService, configuration.Identifier, true);

            return true;
        }

        /// <summary>
        /// Passes each key that Enable can write, each with a null value, then records the service
        /// as not enabled. Returns false without change when the key can't be got.
        /// </summary>
        public override bool Disable(IProfilerConfiguration configuration)
        {
            var serviceRegKey = GetServiceRegistryKey(configuration);
            if (serviceRegKey == null)
            {
                return false;
            }

            var newValues = new Dictionary<string, string?>{
                { CorEnableProfilingKeyName, null },
                { CorProfilerKeyName, null },
                { ProfilerCompatibilityKeyName, null },
                { CorProfilerPath32KeyName, null },
                { CorProfilerPath64KeyName, null },
                { ProfilerStartupPeriodKeyName, null },
                { ProfilerDebugLogLevelKeyName, null },
                { ProfilerBlacklistKeyName, null },
                { ProfilerApiKeyName, null }
            };

            _registryHelper.UpdateEnvironmentVariables(serviceRegKey, newValues);

            _agentSettingsStore.SetEnabled(APM.Messages.Binary.ProcessType.WindowsService, configuration.Identifier, false);

            return true;
        }

        /// <summary>
        /// Only a configuration that is enabled, as captured in its own snapshot, and modifiable
        /// can be suspended. The suspended flag is stored only after Disable succeeds, and Disable
        /// has already recorded the service as not enabled.
        /// </summary>
        public override bool Suspend(IProfilerConfiguration configuration)
        {
            if (!configuration.IsEnabled || !configuration.CanModify)
            {
                return false;
            }

            if (!Disable(configuration))
            {
                return false;
            }

            _agentSettingsStore.SetSuspendedStatus(APM.Messages.Binary.ProcessType.WindowsService, configuration.Identifier, true);

            return true;
        }

        /// <summary>
        /// Resume only applies to services that were stored as suspended, and it re-enables them
        /// and clears the suspended flag.
        /// </summary>
        public override bool Resume(IProfilerConfiguration configuration)
        {
            var suspended = _agentSettingsStore.IsSuspended(APM.Messages.Binary.ProcessType.WindowsService, configuration.Identifier);
            if (!suspended)
            {
                return false;
            }

            // If Enable fails, the service stays marked suspended, so Resume can be called again.
            if (!Enable(configuration))
            {
                return false;
            }

            _agentSettingsStore.SetSuspendedStatus(APM.Messages.Binary.ProcessType.WindowsService, configuration.Identifier, false);
            return true;
        }

        /// <summary>
        /// Acts only on a running service that accepts a stop. It waits with no timeout until the
        /// service reaches Stopped, then calls Start without waiting for it to run. A service not
        /// found by name, or in any other state, returns false.
        /// </summary>
        public override bool Restart(IProfilerConfiguration configuration)
        {
            using var serviceController = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == configuration.Identifier);
            if (serviceController != null && serviceController.Status == ServiceControllerStatus.Running && serviceController.CanStop)
            {
                serviceController.Stop();
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
                serviceController.Start();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null for configurations that can't be modified, when the service key is missing,
        /// and when registry access is denied.
        /// </summary>
        private IRegistryKeyWrapper? GetServiceRegistryKey(IProfilerConfiguration configuration)
        {
            // Returns null when the configuration is null or can't be modified, when the key
            // doesn't exist, or when registry access is denied.
            if (configuration == null || !configuration.CanModify)
            {
                return null;
            }

            try
            {
                // The identifier is appended as is; for example "MySvc" gives
                // SYSTEM\CurrentControlSet\Services\MySvc.
                var serviceRegPath = @"SYSTEM\CurrentControlSet\Services\" + configuration.Identifier;
                var serviceRegKey = _registryHelper.GetRegistryKey(serviceRegPath);

                return serviceRegKey == null ? null : new RegistryKeyWrapper(serviceRegKey);
            }
            catch (System.Security.SecurityException)
            {
                ;
            }

            return null;
        }

        /// <summary>
        /// Needs the enable flag "1", the expected profiler id and the compatibility value to all
        /// be present. An unreadable key counts as disabled, and the blacklist, API key and path
        /// values play no part.
        /// </summary>
        private bool IsEnabled(WindowsServiceConfiguration service)
        {
            var serviceRegKey = GetServiceRegistryKey(service);
            if (serviceRegKey == null)
            {
                return false;
            }

            var currentEnv = _registryHelper.GetEnvironmentVariables(serviceRegKey);
            currentEnv.TryGetValue(CorEnableProfilingKeyName, out var corEnableValue);
            currentEnv.TryGetValue(CorProfilerKeyName, out var corProfilerValue);
            currentEnv.TryGetValue(ProfilerCompatibilityKeyName, out var compatibilityValue);
            return corEnableValue == "1" && corProfilerValue == CorProfilerValue && compatibilityValue == ProfilerCompatibilityValue;
        }
    }
}
