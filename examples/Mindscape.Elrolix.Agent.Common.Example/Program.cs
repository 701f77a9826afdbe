// Example for Mindscape.Elrolix.Agent.Common: reads an agent configuration, round-trips the agent
// settings store in a temporary folder, reads sampling settings, checks an API key and its
// blacklist file name, and discovers a .NET process it starts (a second copy of itself).
using System.Collections.Specialized;
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.Utilities;
using Mindscape.Elrolix.APM.Messages.Binary;

// Runs in one of two roles, chosen by the first argument. With "--child" it is the process to be
// discovered. Otherwise it builds a configuration from a name-value collection and writes agent
// settings into a temporary folder through one store. It reads them back through a second store
// over the same folder, then starts itself as a child with profiling environment variables and
// lets the provider load that child by process id. The inner finally releases the child, and the
// outer finally deletes the folder.
if (args.Length > 0 && args[0] == "--child")
{
    // The process to discover: it says it is up, then waits until its input is closed.
    Console.WriteLine("ready");
    Console.In.ReadToEnd();
    return;
}

const string ApiKey = "AAECAwQFBgcICQoLDA0ODw==";
var root = Directory.CreateTempSubdirectory("elrolix-agent-example-").FullName;
try
{
    var configuration = new AgentConfiguration(new NameValueCollection
    {
        ["TraceUdpListeningPort"] = "2800",
        ["NetworkTransmissionMode"] = "Udp",
        ["LogLevel"] = "Debug",
        ["BlacklistDirectoryPath"] = Path.Combine(root, "Blacklist"),
        ["CustomSettings"] = "Region=eu;verbose"
    });
    // TCP port and write-source-files are not in the collection, so the printed values are
    // AgentConfiguration's own defaults; the custom setting is asked for as "region" while the
    // collection spells it "Region".
    Console.WriteLine($"Configuration: UDP port {configuration.TraceUdpListeningPort}, TCP port {configuration.TraceTcpListeningPort}, " +
                      $"mode {configuration.NetworkTransmissionMode}, log level {configuration.LogLevel}, " +
                      $"write source files {configuration.WriteSourceFiles}, region {configuration.GetCustomSetting("region")}");

    var store = new AgentSettingsStore(new SettingsFileStore(root), NullLogger<AgentSettingsStore>.Instance);
    store.DefaultApiKey = ApiKey;
    store.SetConfiguration(ProcessType.DotNetCore, new DotNetCoreConfiguration("Orders") { ApiKey = ApiKey, IsEnabled = true, StartupPeriod = 30 });
    store.SetSamplingConfiguration(store.GetConfiguration(ProcessType.DotNetCore, "Orders"),
        new SimpleSamplingSettings { SampleAmount = 2, SampleBucketSize = 20 }, []);
    store.SaveChanges();
    // Called after SaveChanges, so the Suspended value read through the second store shows whether
    // this call writes on its own.
    store.SetSuspendedStatus(ProcessType.DotNetCore, "Orders", true);

    // A fresh store over the same folder sees only what reached disk, so equal agent ids show that
    // the id was persisted.
    var reloaded = new AgentSettingsStore(new SettingsFileStore(root), NullLogger<AgentSettingsStore>.Instance);
    var orders = reloaded.GetConfigurationByApiKey(ApiKey);
    Console.WriteLine($"Settings store: same agent id {reloaded.AgentId == store.AgentId}, entries {reloaded.GetAllConfigurations().Length}, " +
                      $"'{orders.Identifier}' enabled {orders.Enabled} suspended {orders.Suspended} startup {orders.StartupPeriod}s");

    var sampling = (SimpleSamplingSettings)SamplingSettingsFactory.GetInstance().GetSettings(orders);
    Console.WriteLine($"Sampling: {sampling.SamplingMethod}, {sampling.SampleAmount} of every {sampling.SampleBucketSize} traces");

    // The spaces around the key exercise trimming, and "short" below shows a key that is refused.
    var valid = ApiKeyValidation.TryNormalize("  " + ApiKey + " ", out var normalized);
    var blacklistFile = BlacklistUtils.GetBlacklistFilePath(configuration, normalized);
    Console.WriteLine($"API key: valid {valid}, normalized {normalized}; blacklist file {Path.GetFileName(blacklistFile)} " +
                      $"(owned {BlacklistUtils.IsOwnedBlacklistFileName(Path.GetFileName(blacklistFile))}); " +
                      $"'short' valid {ApiKeyValidation.TryNormalize("short", out _)}");

    var self = Path.Combine(AppContext.BaseDirectory, "Mindscape.Elrolix.Agent.Common.Example" + (OperatingSystem.IsWindows() ? ".exe" : ""));
    var start = new ProcessStartInfo(self, "--child") { RedirectStandardInput = true, RedirectStandardOutput = true };
    // The child gets a key different from ApiKey, so its discovered entry is told apart from the
    // stored Orders entry.
    start.Environment["PROTON_API_KEY"] = "BBECAwQFBgcICQoLDA0ODw==";
    start.Environment["CORECLR_ENABLE_PROFILING"] = "1";
    start.Environment["PROTON_STARTUP_PERIOD"] = "15";
    using var child = Process.Start(start);
    // Waits for the child's "ready" line, so it is running with its environment in place before
    // the provider reads it.
    child.StandardOutput.ReadLine();
    try
    {
        var provider = new DotNetCoreConfigurationProvider(reloaded);
        provider.LoadConfigurationData(child.Id);
        foreach (DotNetCoreConfiguration found in provider.GetAllConfigurations())
        {
            Console.WriteLine($"Discovered .NET process '{found.Identifier}' (pid {found.ProcessId}, started pid {child.Id}): " +
                              $"status {found.Status}, API key {found.ApiKey}, enabled {found.IsEnabled}, startup {found.StartupPeriod}s, " +
                              $"stored {reloaded.GetConfiguration(ProcessType.DotNetCore, found.Identifier) != null}");
        }
    }
    finally
    {
        // Closing input ends the child's ReadToEnd; without it WaitForExit would wait forever.
        child.StandardInput.Close();
        child.WaitForExit();
    }
}
finally
{
    Directory.Delete(root, true);
}
