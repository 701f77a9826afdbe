/*
 * Adapts the shared IIS logic to a host whose IIS configuration is read from a file. The file path
 * comes from APP_POOL_CONFIG once, at construction, and every ServerManager opens that file, so
 * pools carry no live state or worker IDs. Environment lookups read the agent's own process
 * environment, not the pool's, and pools whose names start with "~" are skipped. IsEnabled always
 * answers true, so pools without a stored flag come out enabled. Enable reports success and
 * Disable reports failure without touching IIS, so the base Suspend, which calls Disable first,
 * returns false here and never marks a pool suspended.
 */
using System;

using Microsoft.Extensions.Logging;
using Microsoft.Web.Administration;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.Agent.Common.Providers;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;

public class AzureIISConfigurationProvider : IISConfigurationProviderBase
{
    private readonly string _applicationHostConfigurationPath;

    /// <summary>
    /// Passing true to the base builds its ProfilerLocator with the Azure flag set.
    /// </summary>
    public AzureIISConfigurationProvider(ILogger logger, IAgentSettingsStore agentSettingsStore)
        : base(logger, agentSettingsStore, true)
    {
        _applicationHostConfigurationPath = GetApplicationHostConfigurationPath();
    }

    protected override bool IsApplicationHostConfigSpecified => true;

    protected override string GetIISEnvironmentVariable(IISApplicationConfiguration appPoolConfig, string envVariableName)
    {
        return Environment.GetEnvironmentVariable(envVariableName);
    }

    protected override bool ShouldLoadApplicationPoolConfiguration(ServerManager localServer, ApplicationPool applicationPool)
    {
        var isMonitoringToolApp = applicationPool.Name.StartsWith("~");

        return base.ShouldLoadApplicationPoolConfiguration(localServer, applicationPool) && !isMonitoringToolApp;
    }

    protected override bool IsEnabled(IISApplicationConfiguration appPoolConfig)
    {
        return true;
    }

    private string GetApplicationHostConfigurationPath()
    {
        // APP_POOL_CONFIG holds a file path. A blank or
        // missing value falls back to the fixed D: path.
        string applicationHostConfigurationPath = Environment.GetEnvironmentVariable("APP_POOL_CONFIG");
        if (string.IsNullOrWhiteSpace(applicationHostConfigurationPath))
        {
            applicationHostConfigurationPath = "D:\\Local\\Config\\applicationhost.config";
        }

        return applicationHostConfigurationPath;
    }

    protected override ServerManager GetServerManager()
    {
        return new ServerManager(_applicationHostConfigurationPath);
    }

    public override bool Enable(IProfilerConfiguration configuration)
    {
        return true;
    }

    public override bool Disable(IProfilerConfiguration configuration)
    {
        return false;
    }
}
