/*
 * Finds .NET Core processes on the local machine and builds one configuration per process.
 * Settings come from the agent settings store when it has an entry and otherwise from the
 * process's own environment variables. Each load rebuilds the cached list, either for every
 * running process or for a single process ID. Enable and Disable only record the flag in the
 * store, while suspend, resume and restart throw. Configurations are keyed by process name, so two
 * processes with the same name give two entries with the same identifier, and lookups return the
 * first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Gapotchenko.FX.Diagnostics;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.Utilities;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;

public sealed class DotNetCoreConfigurationProvider : ConfigurationProviderBase
{
    private readonly IAgentSettingsStore _agentSettingsStore;
    private readonly List<DotNetCoreConfiguration> _configurations;

    public override bool SupportsEnableDisable => true;
    public override bool SupportsSuspendResume => false;
    public override bool SupportsRestart => false;

    public DotNetCoreConfigurationProvider(IAgentSettingsStore agentSettingsStore)
        : base(false)
    {
        _agentSettingsStore = agentSettingsStore;
        _configurations = new List<DotNetCoreConfiguration>();
    }

    // Processes which are ignored when discovering .NET Core processes.
    private static readonly string[] ExcludedProcesses = ["dotnet", "dotnet.exe", "JetBrains.Etw.Collector.Host", "dotnet.dll", "ElrolixAgent", "nvcontainer", "ElrolixAgent.exe", "Rider.Backend",
        // Windows-native processes
        "spoolsv", "svchost", "WUDFHost", "Idle", "System", "Secure System", "Registry", "conhost", "SearchIndexer", "backgroundTaskHost", "RuntimeBroker", "dllhost",
        "Memory Compression", "smss", "csrss", "wininit", "LsaIso", "services", "MsMpEng", "NisSrv", "SecurityHealthService", "SgrmBroker",
        // Common user applications
        "chrome", "msedge", "NVIDIA Share", "slack", "1Password", "OneDrive", "NVDisplay.Container"
    ];

    public override void LoadConfigurationData(int? processId = null)
    {
        // After a single-process load the list holds only that process, or nothing, and earlier
        // entries are dropped.
        _configurations.Clear();

        Process[] processList;

        if (processId.HasValue)
        {
            try
            {
                // GetProcessById throws when no process has that ID, which here yields an empty
                // list and so an empty cache.
                processList = [Process.GetProcessById(processId.Value)];
            }
            catch
            {
                processList = [];
            }
        }
        else
        {
            processList = Process.GetProcesses();
        }

        foreach (Process p in processList)
        {
            // Names are compared case-insensitively, so "DOTNET" is skipped just as "dotnet" is.
            if (ExcludedProcesses.Contains(p.ProcessName, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            string name = null;
            try
            {
                // A process counts when any loaded module file passes IsDotNetCoreModule. Reading
                // Modules can throw, for example when access is denied, and such a process is
                // skipped.
                foreach (ProcessModule module in p.Modules)
                {
                    if (ProcessHelpers.IsDotNetCoreModule(module.FileName))
                    {
                        name = p.ProcessName;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                continue;
            }

            if (name != null && ProcessHelpers.IsDotNetCoreModule(name))
            {
                DotNetCoreConfiguration config = CreateConfiguration(name, _agentSettingsStore, p);
                _configurations.Add(config);
            }
        }
    }

    public static DotNetCoreConfiguration CreateConfiguration(
        string processName, IAgentSettingsStore agentSettingsStore, Process runningProcess)
    {
        var config = new DotNetCoreConfiguration(processName, runningProcess);
        // A stored entry takes priority, and the environment is read only when the store has none
        // and a process is given. With neither, ApiKey stays null and the configuration stays
        // disabled.
        var appConfig = agentSettingsStore.GetConfiguration(ProcessType.DotNetCore, config.Identifier);

        bool isFirstTime = false;

        if (appConfig != null)
        {
            config.ApiKey = appConfig.ApiKey;
            config.IsEnabled = appConfig.Enabled.GetValueOrDefault(false);
            config.StartupPeriod = appConfig.StartupPeriod;
        }
        else if (runningProcess != null)
        {
            isFirstTime = true;
            var envvar = runningProcess.ReadEnvironmentVariables();
            config.ApiKey = envvar.ContainsKey(ProfilerApiKeyName)
                ? envvar[ProfilerApiKeyName]
                : agentSettingsStore.DefaultApiKey;
            // Only the presence of either enable variable is checked, not its value.
            config.IsEnabled = envvar.ContainsKey(CorEnableProfilingKeyName) || envvar.ContainsKey(CoreClrEnableProfilingKeyName);

            // A missing or non-numeric PROTON_STARTUP_PERIOD keeps the default of 60. For example,
            // "90" sets 90 and "abc" leaves 60.
            if (envvar.ContainsKey(ProfilerStartupPeriodKeyName) &&
                int.TryParse(envvar[ProfilerStartupPeriodKeyName], out var period))
            {
                config.StartupPeriod = period;
            }
        }

        config.ProcessType = ProcessType.DotNetCore;

        config.SamplingSettings = SamplingSettingsFactory.GetInstance().GetSettings(appConfig);

        // Only first-time, enabled processes are written to the store, so a process found disabled
        // in its environment is read afresh on every load.
        if (appConfig == null && isFirstTime && config.IsEnabled)
        {
            // Persistence purposes only, no config actually applied
            agentSettingsStore.SetConfiguration(ProcessType.DotNetCore, config);
            agentSettingsStore.SaveChanges();
        }

        return config;
    }

    public override IList<IProfilerConfiguration> GetAllConfigurations()
    {
        return _configurations.Cast<IProfilerConfiguration>().ToList();
    }

    /// <summary>
    /// A miss triggers a rescan of all processes, not just the wanted one. A second lookup follows
    /// and still returns null if the process is not found.
    /// </summary>
    public override IProfilerConfiguration GetConfiguration(string identifier)
    {
        var config = base.GetConfiguration(identifier);
        if (config == null)
        {
            this.LoadConfigurationData();
        }
        return base.GetConfiguration(identifier);
    }

    public override bool Enable(IProfilerConfiguration configuration)
    {
        // Nothing changes in the running process; only the stored flag is updated, and the next
        // CreateConfiguration reads it.
        _agentSettingsStore.SetEnabled(ProcessType.DotNetCore, configuration.Identifier, true);

        return true;
    }

    public override bool Disable(IProfilerConfiguration configuration)
    {
        _agentSettingsStore.SetEnabled(ProcessType.DotNetCore, configuration.Identifier, false);

        return true;
    }

    public override bool Suspend(IProfilerConfiguration configuration)
    {
        throw new NotSupportedException();
    }

    public override bool Resume(IProfilerConfiguration configuration)
    {
        throw new NotSupportedException();
    }

    public override bool Restart(IProfilerConfiguration configuration)
    {
        throw new NotSupportedException();
    }
}
