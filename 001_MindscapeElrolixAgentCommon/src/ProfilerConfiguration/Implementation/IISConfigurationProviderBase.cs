/*
 * Shared IIS logic. Each load opens a ServerManager from GetServerManager, walks every application
 * pool the subclass accepts, wraps it in an IISApplicationConfiguration and merges in stored
 * settings. For pools the store has not seen, it falls back on the subclass's IsEnabled and
 * environment lookup. The results replace the cached Configurations list, which
 * GetAllConfigurations loads lazily on first use. Suspend and Resume pair the subclass's Disable
 * and Enable with the store's suspended flag, and Restart recycles the pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Web.Administration;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;

public abstract class IISConfigurationProviderBase : ConfigurationProviderBase
{
    protected readonly IAgentSettingsStore AgentSettingsStore;
    protected readonly List<IISApplicationConfiguration> Configurations;
    protected readonly ILogger Logger;

    protected IISConfigurationProviderBase(ILogger logger, IAgentSettingsStore agentSettingsStore, bool inAzure = false)
        : base(inAzure)
    {
        AgentSettingsStore = agentSettingsStore;
        Logger = logger;
        Configurations = new List<IISApplicationConfiguration>();
    }

    protected virtual ServerManager GetServerManager()
    {
        return new ServerManager();
    }

    protected virtual bool IsApplicationHostConfigSpecified => false;

    public override void LoadConfigurationData(int? processId = null)
    {
        // Each call is a full rebuild; processId is not used.
        Configurations.Clear();

        using ServerManager localServer = GetServerManager();
        foreach (var applicationPool in localServer.ApplicationPools)
        {
            if (!ShouldLoadApplicationPoolConfiguration(localServer, applicationPool))
            {
                continue;
            }

            // Counts, over all sites, the applications assigned to this pool. For example, two
            // sites with one and two such applications give 3.
            var applicationPoolConfiguration = new IISApplicationConfiguration(applicationPool, IsApplicationHostConfigSpecified)
            {
                ApplicationCount = localServer.Sites.Sum(site => site.Applications.Count(application => application.ApplicationPoolName == applicationPool.Name))
            };

            var isFirstTime = false;

            var appConfig = AgentSettingsStore.GetConfiguration(ProcessType.IIS, applicationPoolConfiguration.Identifier);

            if (appConfig != null)
            {
                applicationPoolConfiguration.ApiKey = appConfig.ApiKey;
                applicationPoolConfiguration.IsSuspended = appConfig.Suspended;
                applicationPoolConfiguration.StartupPeriod = appConfig.StartupPeriod;
                applicationPoolConfiguration.DebugMode = appConfig.DebugModeEnabled;
                // A stored entry without an Enabled value gets one from IsEnabled. That value is
                // written back, so later loads take the stored branch.
                if (appConfig.Enabled == null)
                {
                    bool isEnabled = IsEnabled(applicationPoolConfiguration);
                    applicationPoolConfiguration.IsEnabled = isEnabled;
                    AgentSettingsStore.SetEnabled(ProcessType.IIS, applicationPoolConfiguration.Identifier, isEnabled);
                }
                else
                {
                    applicationPoolConfiguration.IsEnabled = appConfig.Enabled.Value;
                }
            }
            else
            {
                isFirstTime = true;
                applicationPoolConfiguration.IsEnabled = IsEnabled(applicationPoolConfiguration);
                // The environment variable wins over the store's default API key, and a null
                // result falls through to the default.
                applicationPoolConfiguration.ApiKey = GetIISEnvironmentVariable(applicationPoolConfiguration, ProfilerApiKeyName)
                                                      ?? AgentSettingsStore.DefaultApiKey;
                applicationPoolConfiguration.ProcessType = ProcessType.IIS;
            }

            applicationPoolConfiguration.SamplingSettings = SamplingSettingsFactory.GetInstance().GetSettings(appConfig);

            // Only newly seen, enabled pools are persisted here, so disabled ones are evaluated
            // again on every load.
            if (isFirstTime && applicationPoolConfiguration.IsEnabled)
            {
                // Persistence purposes only, no config actually applied
                AgentSettingsStore.SetConfiguration(ProcessType.IIS, applicationPoolConfiguration);
                AgentSettingsStore.SaveChanges();
            }

            Configurations.Add(applicationPoolConfiguration);
        }
    }

    protected virtual bool ShouldLoadApplicationPoolConfiguration(ServerManager localServer, ApplicationPool applicationPool)
    {
        return AppPoolHasAnyApplications(localServer, applicationPool);
    }

    protected abstract string GetIISEnvironmentVariable(IISApplicationConfiguration appPoolConfig, string envVariableName);

    /// <summary>
    /// The flag is set before loading, so a later call does not retry if that load threw. Explicit
    /// LoadConfigurationData calls do not set it, so the first GetAllConfigurations after one loads
    /// once more.
    /// </summary>
    protected void EnsureConfigurationLoaded()
    {
        if (!_hasConfigurationBeenLoaded)
        {
            _hasConfigurationBeenLoaded = true;

            LoadConfigurationData();
        }
    }

    private bool _hasConfigurationBeenLoaded;

    private bool AppPoolHasAnyApplications(ServerManager localServer, ApplicationPool applicationPool)
    {
        return localServer.Sites.Any(site => site.Applications.Any(app => app.ApplicationPoolName == applicationPool.Name));
    }

    protected abstract bool IsEnabled(IISApplicationConfiguration appPoolConfig);

    public override IList<IProfilerConfiguration> GetAllConfigurations()
    {
        EnsureConfigurationLoaded();
        return Configurations.Cast<IProfilerConfiguration>().ToList();
    }

    public override bool Suspend(IProfilerConfiguration configuration)
    {
        // Pools that are not enabled or not modifiable are left alone. The suspended flag is set
        // only after Disable succeeds.
        if (!configuration.IsEnabled || !configuration.CanModify)
        {
            return false;
        }

        bool success = Disable(configuration);
        if (!success)
        {
            return false;
        }

        AgentSettingsStore.SetSuspendedStatus(ProcessType.IIS, configuration.Identifier, true);
        return true;
    }

    public override bool Resume(IProfilerConfiguration configuration)
    {
        // The store's suspended flag decides here, not the configuration's IsSuspended. The flag
        // is cleared only once Enable succeeds.
        bool isSuspended = AgentSettingsStore.IsSuspended(ProcessType.IIS, configuration.Identifier);

        if (!isSuspended)
        {
            return false;
        }

        bool success = Enable(configuration);
        if (!success)
        {
            return false;
        }

        AgentSettingsStore.SetSuspendedStatus(ProcessType.IIS, configuration.Identifier, false);
        return true;
    }

    public override bool Restart(IProfilerConfiguration configuration)
    {
        using ServerManager iis = GetServerManager();
        // Only a pool found by name and currently Started is recycled. The call succeeds when the
        // recycle leaves it Starting or Started; a missing or stopped pool returns false.
        ApplicationPool apppool = iis.ApplicationPools.FirstOrDefault(ap => ap.Name == configuration.Identifier);
        if (apppool != null && apppool.State == ObjectState.Started)
        {
            ObjectState newState = apppool.Recycle();
            if (newState == ObjectState.Starting || newState == ObjectState.Started)
            {
                return true;
            }
        }

        return false;
    }
}
