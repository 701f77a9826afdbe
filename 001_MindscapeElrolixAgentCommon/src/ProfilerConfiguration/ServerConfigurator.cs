/*
 * Chooses one configuration provider per process type at construction and routes every later
 * request to the provider registered for that type. On an Azure host it registers separate
 * AzureIISConfigurationProvider instances for both IIS and DotNetCore and stops there. On other
 * Windows hosts it registers the IIS provider only when IIS 10 or later is found, then registers
 * the Windows service and .NET Core providers. On any other platform nothing is registered, so
 * queries return false or null and the other calls throw.
 */
#nullable disable
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.Utilities;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;

public class ServerConfigurator : IServerConfigurator
{
    public IAgentSettingsStore AgentSettingsStore { get; }

    /// <summary>
    /// Filled only in the constructor. Each type appears at most once, because Add throws on a
    /// duplicate key.
    /// </summary>
    private readonly Dictionary<ProcessType, IConfigurationProvider> _providers = new Dictionary<ProcessType, IConfigurationProvider>();

    public ServerConfigurator(ILogger<ServerConfigurator> logger, IAgentSettingsStore agentSettingsStore, IAgentConfiguration agentConfiguration, bool isAzure = false)
    {
        AgentSettingsStore = agentSettingsStore;

        if (isAzure)
        {
            logger.LogDebug("Registering AzureIISConfigurationProvider provider for IIS.");
            _providers.Add(ProcessType.IIS, new AzureIISConfigurationProvider(logger, agentSettingsStore));

            logger.LogDebug("Registering AzureIISConfigurationProvider provider for DotNetCore.");
            _providers.Add(ProcessType.DotNetCore, new AzureIISConfigurationProvider(logger, agentSettingsStore));
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            try
            {
                var registryHelper = new RegistryHelper(RegistryHive.LocalMachine);
                // Both values are read from the InetStp key; if either is missing, no IIS provider
                // is registered.
                object majorVer = registryHelper.GetRegistryValue(@"SOFTWARE\Microsoft\InetStp", "MajorVersion");
                object minorVer = registryHelper.GetRegistryValue(@"SOFTWARE\Microsoft\InetStp", "MinorVersion");
                if (majorVer != null && minorVer != null)
                {
                    // The two values are joined into a Version. For example, 10 and 0 give "10.0"
                    // with Major 10, which registers the provider, while 8 and 5 give Major 8 and
                    // only a log entry.
                    Version IISInstalledVersion = new Version($"{majorVer}.{minorVer}");
                    if (IISInstalledVersion.Major >= 10)
                    {
                        logger.LogDebug($"Registering IISTenConfigurationProvider provider for IIS {IISInstalledVersion}.");
                        _providers.Add(ProcessType.IIS, new IISTenConfigurationProvider(logger, agentSettingsStore, agentConfiguration));
                    }
                    else
                    {
                        logger.LogDebug($"IIS {IISInstalledVersion} is not supported. Elrolix Agent requires IIS 10.0 or later (Windows Server 2016 / Windows 10+).");
                    }
                }
            }
            catch (System.Security.SecurityException)
            {
            }

            logger.LogDebug("Registering WindowsServiceConfigurationProvider provider.");
            _providers.Add(ProcessType.WindowsService, new WindowsServiceConfigurationProvider(agentSettingsStore, agentConfiguration));

            logger.LogDebug("Registering DotNetCoreConfigurationProvider provider.");
            _providers.Add(ProcessType.DotNetCore, new DotNetCoreConfigurationProvider(agentSettingsStore));
        }
    }

    public bool CanProfile(ProcessType processType)
    {
        // Every registered provider is created with new, so a registered type reports true.
        if (_providers.TryGetValue(processType, out IConfigurationProvider provider))
        {
            return provider != null;
        }

        return false;
    }

    public IList<IProfilerConfiguration> GetConfigurations(ProcessType processType, bool reload = false)
    {
        if (_providers.TryGetValue(processType, out IConfigurationProvider provider))
        {
            // With reload, the provider rebuilds its cached list before returning it. Without
            // reload, the cached state is used, which the IIS base loads on first use.
            if (reload)
            {
                provider.LoadConfigurationData();
            }

            return provider.GetAllConfigurations();
        }

        return null;
    }

    public IProfilerConfiguration GetConfiguration(ProcessType processType, string identifier, bool reload = false)
    {
        if (_providers.TryGetValue(processType, out IConfigurationProvider provider))
        {
            if (reload)
            {
                provider.LoadConfigurationData();
            }

            return provider.GetConfiguration(identifier);
        }

        return null;
    }

    /// <summary>
    /// The indexer throws KeyNotFoundException for a type with no provider, unlike the query
    /// methods above, which return false or null.
    /// </summary>
    public bool Enable(ProcessType processType, IProfilerConfiguration configuration)
    {
       var provider = _providers[processType];
       return provider.Enable(configuration);
    }

    public bool Disable(ProcessType processType, IProfilerConfiguration configuration)
    {
       var provider = _providers[processType];
       return provider.Disable(configuration);
    }

    public bool Restart(ProcessType processType, IProfilerConfiguration configuration)
    {
        var provider = _providers[processType];
       return provider.Restart(configuration);
    }

    public bool Suspend(ProcessType processType, IProfilerConfiguration configuration)
    {
        var provider = _providers[processType];
       return provider.Suspend(configuration);
    }

    public bool Resume(ProcessType processType, IProfilerConfiguration configuration)
    {
        var provider = _providers[processType];
       return provider.Resume(configuration);
    }

    public bool SupportsEnableDisable(ProcessType processType)
    {
        var provider = _providers[processType];
        return provider.SupportsEnableDisable;
    }

    public bool SupportsSuspendResume(ProcessType processType)
    {
        var provider = _providers[processType];
        return provider.SupportsSuspendResume;
    }

    public bool SupportsRestart(ProcessType processType)
    {
        var provider = _providers[processType];
        return provider.SupportsRestart;
    }

    /// <summary>
    /// processId is passed to every provider. The .NET Core provider then keeps only that process,
    /// while the IIS providers rebuild all pools regardless.
    /// </summary>
    public void ReloadAll(int? processId = null)
    {
        foreach (var item in _providers)
        {
            item.Value.LoadConfigurationData(processId);
        }
    }
}
