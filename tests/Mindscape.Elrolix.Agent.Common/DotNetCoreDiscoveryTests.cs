/*
 * Starts a real .NET process and a native one, then checks that DotNetCoreConfigurationProvider
 * records a configuration only for the .NET process. It takes the API key, enabled flag and
 * startup period from that process's environment and also saves the result in the settings store.
 */
using System.Diagnostics;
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
    /// Discovery skips processes named "dotnet", so the .NET child runs the dotnet host through a
    /// link of another name; the runtime holds it paused at startup with CoreCLR loaded.
    /// </summary>
    [Fact]
    public void FindsAStartedDotNetProcessWithItsEnvironmentButNotANativeOne()
    {
        var host = Path.Combine(_root, "elrolix-probe");
        // The link's name, elrolix-probe, becomes the configuration identifier the assertions
        // expect.
        File.CreateSymbolicLink(host, Environment.ProcessPath!);
        var start = new ProcessStartInfo(host, typeof(DotNetCoreDiscoveryTests).Assembly.Location);
        // TMPDIR puts the runtime's diagnostic socket in the test folder, so the wait below can
        // see it appear.
        start.Environment["TMPDIR"] = _root;
        start.Environment["DOTNET_DefaultDiagnosticPortSuspend"] = "1";
        // These are read back by the provider: PROTON_API_KEY as the API key,
        // CORECLR_ENABLE_PROFILING as enabled, PROTON_STARTUP_PERIOD as the startup period of 15.
        start.Environment["PROTON_API_KEY"] = "env-key";
        start.Environment["CORECLR_ENABLE_PROFILING"] = "1";
        start.Environment["PROTON_STARTUP_PERIOD"] = "15";
        using var dotNet = Process.Start(start)!;
        using var native = Process.Start("sleep", "30")!;
        try
        {
            // Waits up to 20 seconds for the diagnostic socket, the sign that the runtime is up
            // and paused, before querying the provider.
            Assert.True(SpinWait.SpinUntil(() => Directory.EnumerateFiles(_root, "dotnet-diagnostic-*").Any(), 20000));
            var store = new AgentSettingsStore(new SettingsFileStore(_root), NullLogger<AgentSettingsStore>.Instance);
            var provider = new DotNetCoreConfigurationProvider(store);

            // The sleep process runs no .NET runtime, so loading it adds no configuration.
            provider.LoadConfigurationData(native.Id);
            Assert.Empty(provider.GetAllConfigurations());

            provider.LoadConfigurationData(dotNet.Id);
            var found = Assert.IsType<DotNetCoreConfiguration>(Assert.Single(provider.GetAllConfigurations()));
            Assert.Equal(("elrolix-probe", dotNet.Id, "env-key", true, 15), (found.Identifier, found.ProcessId, found.ApiKey, found.IsEnabled, found.StartupPeriod));
            Assert.Equal("env-key", store.GetConfiguration(ProcessType.DotNetCore, "elrolix-probe").ApiKey);
        }
        finally
        {
            // Both children are killed and awaited even when an assertion fails; otherwise the
            // paused .NET child would be left behind.
            dotNet.Kill();
            native.Kill();
            dotNet.WaitForExit();
            native.WaitForExit();
        }
    }
}
