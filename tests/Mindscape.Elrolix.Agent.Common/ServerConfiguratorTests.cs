using Microsoft.Extensions.Logging.Abstractions;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;
using Xunit;

namespace Elrolix.Tests.AgentCommon;

public class ServerConfiguratorTests
{
    [Fact]
    public void OffWindowsOnlyAzureRegistersProviders()
    {
        var store = new AgentSettingsStore(new SettingsFileStore(Path.GetTempPath()), NullLogger<AgentSettingsStore>.Instance, "missing-" + Guid.NewGuid() + ".json");
        var configuration = new AgentConfiguration(new());

        var plain = new ServerConfigurator(NullLogger<ServerConfigurator>.Instance, store, configuration);
        var azure = new ServerConfigurator(NullLogger<ServerConfigurator>.Instance, store, configuration, isAzure: true);

        Assert.Equal(OperatingSystem.IsWindows(), plain.CanProfile(ProcessType.DotNetCore));
        Assert.Equal(OperatingSystem.IsWindows(), plain.GetConfigurations(ProcessType.DotNetCore) != null);
        Assert.True(azure.CanProfile(ProcessType.IIS));
        Assert.True(azure.CanProfile(ProcessType.DotNetCore));
        Assert.False(azure.CanProfile(ProcessType.WindowsService));
    }
}
