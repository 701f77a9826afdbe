/*
 * Runs IISTenConfigurationProvider against an applicationHost.config written to a temporary
 * folder, with three pools that carry the same variables. Disabling pool A and suspending pool B
 * must strip from those two pools everything but APP_SETTING, leave C untouched, and mark B
 * suspended in the settings store. The nested Provider subclass points GetServerManager at the
 * temporary file, so the machine's own IIS configuration is never opened.
 */
using System.Collections.Specialized;
using System.Xml.Linq;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Web.Administration;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;
using Xunit;

namespace Elrolix.Tests.AgentCommon;

public sealed class IISTenConfigurationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("agent-iis-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void DisableAndSuspendRemoveOnlyTheProfilerVariablesOfThePool()
    {
        // Each pool gets these seven variables; APP_SETTING is the only one expected to survive
        // disable or suspend.
        const string Profiled = """
            <environmentVariables><add name="APP_SETTING" value="kept" /><add name="COR_ENABLE_PROFILING" value="1" /><add name="COR_PROFILER" value="{e2338988-38cc-48cd-a6b6-b441c31f34f1}" />
            <add name="CORECLR_ENABLE_PROFILING" value="1" /><add name="PROTON_API_KEY" value="k" /><add name="PROTON_STARTUP_PERIOD" value="5" /><add name="PROTON_NETWORK_MODE" value="Udp" /></environmentVariables>
            """;
        var config = Path.Combine(_root, "applicationHost.config");
        File.WriteAllText(config, $"""<configuration><system.applicationHost><applicationPools><add name="A">{Profiled}</add><add name="B">{Profiled}</add><add name="C">{Profiled}</add></applicationPools></system.applicationHost></configuration>""");
        var store = new AgentSettingsStore(new SettingsFileStore(_root), NullLogger<AgentSettingsStore>.Instance);
        // Only B has a stored, enabled entry, so Suspend has a configuration to mark; A has none.
        store.SetConfiguration(ProcessType.IIS, new DotNetCoreConfiguration("B") { IsEnabled = true });
        var provider = new Provider(store, new AgentConfiguration(new NameValueCollection()), config);

        Assert.True(provider.Disable(new DotNetCoreConfiguration("A")));
        Assert.True(provider.Suspend(new DotNetCoreConfiguration("B") { IsEnabled = true }));

        // Maps each pool name to the names of its remaining variables, in file order.
        var pools = XDocument.Load(config).Descendants("applicationPools").Elements("add")
            .ToDictionary(pool => (string)pool.Attribute("name"), pool => pool.Descendants("add").Select(variable => (string)variable.Attribute("name")).ToArray());
        Assert.Equal(["APP_SETTING"], pools["A"]);
        Assert.Equal(["APP_SETTING"], pools["B"]);
        // C was neither disabled nor suspended, so all seven variables remain.
        Assert.Equal(7, pools["C"].Length);
        Assert.True(store.IsSuspended(ProcessType.IIS, "B"));
    }

    private sealed class Provider(IAgentSettingsStore store, IAgentConfiguration configuration, string path)
        : IISTenConfigurationProvider(NullLogger.Instance, store, configuration)
    {
        /// <summary>
        /// A ServerManager opened on a path reads and commits that file instead of the machine's
        /// configuration.
        /// </summary>
        protected override ServerManager GetServerManager() => new(path);
    }
}
