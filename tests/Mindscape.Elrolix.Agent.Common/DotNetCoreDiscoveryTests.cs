using Microsoft.Extensions.Logging.Abstractions;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;
using Xunit;

namespace Elrolix.Tests.AgentCommon;

public sealed class DotNetCoreDiscoveryTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("agent-discovery-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The test host runs as "dotnet", which discovery skips, so the host's main-thread name is
    /// changed for the duration of the test (Linux /proc/self/comm).
    /// </summary>
    [Fact]
    public void FindsARunningDotNetProcessByItsName()
    {
        var store = new AgentSettingsStore(new SettingsFileStore(_root), NullLogger<AgentSettingsStore>.Instance);
        store.SetConfiguration(ProcessType.DotNetCore, new DotNetCoreConfiguration("elrolix-probe") { ApiKey = "stored-key" });
        var provider = new DotNetCoreConfigurationProvider(store);
        var originalName = File.ReadAllText("/proc/self/comm").Trim();
        File.WriteAllText("/proc/self/comm", "elrolix-probe");
        try
        {
            provider.LoadConfigurationData(Environment.ProcessId);
        }
        finally
        {
            File.WriteAllText("/proc/self/comm", originalName);
        }

        var configuration = Assert.IsType<DotNetCoreConfiguration>(Assert.Single(provider.GetAllConfigurations()));
        Assert.Equal(("elrolix-probe", Environment.ProcessId, "stored-key"), (configuration.Identifier, configuration.ProcessId, configuration.ApiKey));
    }
}
