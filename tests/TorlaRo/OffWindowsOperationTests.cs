/*
 * Runs complete operation sequences through InstallerOperationCoordinator.Create on a
 * StandInMachine. The machine is a temporary folder made current and filled by Install with an IIS
 * config, JSON registry, service and firewall files at StandInWindowsHost paths, plus profiler
 * version folders and a selector link. The tests cover the upgrade path through commit, the
 * uninstall path, rollback after selector-switch, rollback without restart, a service tied to
 * another API key, and a machine with nothing installed, and they check those files afterwards.
 * All tests share the process's current folder, which is why the CurrentFolder collection runs
 * them one at a time.
 */
using System.Text.Json;
using System.Xml.Linq;
using TorlaRo;
using Xunit;

namespace Elrolix.Tests.TorlaRoTests;

/// <summary>
/// The current folder is process-wide, so the tests that make it the machine's system drive run
/// one at a time.
/// </summary>
[CollectionDefinition(nameof(CurrentFolder), DisableParallelization = true)]
public sealed class CurrentFolder
{
}

[Collection(nameof(CurrentFolder))]
public class OffWindowsOperationTests
{
    /// <summary>
    /// Install writes this API key into the pool, into the service environment and into the agent
    /// settings.
    /// </summary>
    private const string ApiKey = "MDLvPcS7Lhv6ZTFgE7GzHw==";

    [Fact]
    public void UpgradePathMovesEveryPhaseAndCommits()
    {
        using StandInMachine machine = new();
        machine.Install();
        // After each step, the journal's lastOperation and the operation in both outcome files
        // must name that step.
        foreach (string operation in new[] { "preflight", "capture-suspend", "deregister", "selector-switch", "resume" })
        {
            if (operation == "selector-switch")
            {
                // Just before selector-switch, the incoming profiler's COM values are written.
                machine.RegisterIncomingCom();
            }
            Assert.Equal(InstallerExitCode.Success, machine.Run(operation));
            Assert.Equal(operation, machine.Property(machine.JournalPath, "lastOperation"));
            Assert.Equal(operation, machine.Property(machine.OutcomePath("Detailed"), "operation"));
            Assert.Equal(operation, machine.Property(machine.OutcomePath("Summary"), "operation"));
            if (operation == "capture-suspend")
            {
                // After capture-suspend, only APP_SETTING remains in the pool and only ORDERS_DB
                // in the service environment, and both services have stopped.
                Assert.Equal(new[] { "APP_SETTING=kept" }, machine.PoolVariables());
                Assert.Equal(new[] { "ORDERS_DB=orders" }, machine.ServiceEnvironment());
                Assert.False(machine.Running("ElrolixAgent") || machine.Running("OrderService"));
            }
        }

        // Only the CLI firewall rule is left; the agent's rule was removed along the way.
        Assert.Equal("Elrolix CLI", Assert.Single(machine.FirewallRuleNames()));
        // selector-switch points the link at the 1.0.0 folder.
        Assert.Equal(Path.Combine(StandInWindowsHost.ProgramFiles, "Elrolix", "ElrolixProfiler", "1.0.0"),
            new DirectoryInfo(machine.SelectorLink).LinkTarget);
        // resume adds the API key and the x64 profiler path to the pool. The service keeps
        // ORDERS_DB first and gains COR_PROFILER_PATH_64, and both services run again.
        Assert.Contains("PROTON_API_KEY=" + ApiKey, machine.PoolVariables());
        Assert.Contains("COR_PROFILER_PATH=" + StandInWindowsHost.TargetLayout.ProfilerX64Path, machine.PoolVariables());
        Assert.True(machine.Running("ElrolixAgent") && machine.Running("OrderService"));
        Assert.Equal("ORDERS_DB=orders", machine.ServiceEnvironment()[0]);
        Assert.Contains("COR_PROFILER_PATH_64=" + StandInWindowsHost.TargetLayout.ProfilerX64Path, machine.ServiceEnvironment());
        Assert.Contains("\"WindowsServicesResumed\"", File.ReadAllText(machine.OutcomePath("Detailed")));

        // Commit deletes the journal and appends exactly one event line, which names resume.
        Assert.Equal(InstallerExitCode.Success, machine.Run("commit"));
        Assert.False(File.Exists(machine.JournalPath));
        Assert.Contains("\"Operation\":\"resume\"", Assert.Single(File.ReadAllLines(StandInWindowsHost.EventsPath)));
    }

    [Fact]
    public void UninstallPathDeregistersWithoutRestartAndCommits()
    {
        using StandInMachine machine = new();
        machine.Install();
        // On the uninstall path, the single event names selector-remove. The agent stays stopped,
        // the link is gone and the service environment is back to ORDERS_DB alone.
        Assert.Equal(InstallerExitCode.Success, machine.Run("preflight", "uninstall-deregister", "selector-remove", "commit"));
        Assert.Contains("\"Operation\":\"selector-remove\"", Assert.Single(File.ReadAllLines(StandInWindowsHost.EventsPath)));
        Assert.Equal("Elrolix CLI", Assert.Single(machine.FirewallRuleNames()));
        Assert.False(machine.Running("ElrolixAgent"));
        Assert.False(Path.Exists(machine.SelectorLink));
        Assert.Equal(new[] { "ORDERS_DB=orders" }, machine.ServiceEnvironment());
    }

    [Fact]
    public void RollbackRestoresThePoolRulesRegistryServiceAndPreviousOutcome()
    {
        using StandInMachine machine = new();
        machine.Install();
        // This first preflight runs under the default journal id, and its attempt is never
        // committed.
        machine.Run("preflight");
        // The detailed outcome, pool variables and service environment are recorded here so
        // rollback can be compared against them.
        byte[] previousOutcome = File.ReadAllBytes(machine.OutcomePath("Detailed"));
        string[] variables = machine.PoolVariables();
        string[] environment = machine.ServiceEnvironment();
        // A new journal id starts a second attempt over the first one's outcome.
        machine.JournalId = new string('e', 32);

        Assert.Equal(InstallerExitCode.Success, machine.Run("preflight", "capture-suspend", "deregister"));
        machine.RegisterIncomingCom();
        // rollback is run twice, and the repeated run also succeeds.
        Assert.Equal(InstallerExitCode.Success, machine.Run("selector-switch", "rollback", "rollback"));

        Assert.Equal(variables, machine.PoolVariables());
        Assert.Equal(environment, machine.ServiceEnvironment());
        // Rollback puts the link back to 0.9.0 and restores the earlier outcome byte for byte,
        // along with both firewall rules.
        Assert.EndsWith("0.9.0", new DirectoryInfo(machine.SelectorLink).LinkTarget);
        Assert.Equal(previousOutcome, File.ReadAllBytes(machine.OutcomePath("Detailed")));
        Assert.Equal(new[] { "Elrolix APM Agent", "Elrolix CLI" }, machine.FirewallRuleNames().Order());
        // The registry is back to the three values Install wrote (IIS version, service environment
        // and the old COM path), so the incoming COM values are gone.
        Assert.Equal(3, StandInWindowsHost.Load<List<ComRegistryValueSnapshot>>(StandInWindowsHost.RegistryPath).Count);
        Assert.Contains("/old/ElrolixProfiler.dll", File.ReadAllText(StandInWindowsHost.RegistryPath));
        Assert.True(machine.Running("ElrolixAgent") && machine.Running("OrderService"));
        // Once rolled back, the attempt can no longer be committed.
        Assert.Throws<InstallerJournalException>(() => machine.Run("commit"));
    }

    [Fact]
    public void RollbackWithoutRestartStartsNoServiceAndReportsTheRunningPoolItSkipped()
    {
        using StandInMachine machine = new();
        using TorlaRoTestHost keys = new();
        machine.Install();
        IisExternalStateTransitionEngine iis = new(keys.Secrets, keys.Integrity, StandInWindowsHost.TargetLayout, new StandInRegistryStore());
        IReadOnlyList<IisPoolSnapshot> pools = iis.Capture().IisPools;
        // After Resume the pool is running, so RollbackWithoutRestart reports NeedsAttention.
        iis.Resume(pools);
        Assert.Equal(InstallerOverallState.NeedsAttention, iis.RollbackWithoutRestart(pools, null).State);

        WindowsServiceTransitionEngine services = new(keys.Secrets, keys.Integrity, StandInWindowsHost.TargetLayout,
            settingsPath: Path.Combine(StandInWindowsHost.ProgramData, "Elrolix", "AgentSettings", "agent-configuration.json"));
        IReadOnlyList<WindowsServiceSnapshot> snapshots = services.Capture().WindowsServices;
        // OrderService is stopped before rollback, and RollbackWithoutRestart must leave it
        // stopped.
        WindowsServiceNativeApi.Stop("OrderService", TimeSpan.FromSeconds(1));
        services.RollbackWithoutRestart(snapshots);
        Assert.False(machine.Running("OrderService"));
    }

    [Fact]
    public void ServiceOfAnotherApiKeyIsDeferredAndLeftAsItWas()
    {
        using StandInMachine machine = new();
        machine.Install();
        // The agent settings are rewritten to authorize OrderService under a different key from
        // the one in its environment.
        machine.Authorize("ZmVkY2JhOTg3NjU0MzIxMA==");
        string[] environment = machine.ServiceEnvironment();

        Assert.Equal(InstallerExitCode.Success, machine.Run("preflight", "capture-suspend"));
        using JsonDocument journal = JsonDocument.Parse(File.ReadAllText(machine.JournalPath));
        // capture-suspend defers the service with reason ServiceApiKeyAssociationMismatch and
        // leaves its environment and running state as they were.
        Assert.Equal("ServiceApiKeyAssociationMismatch", journal.RootElement.GetProperty("windowsServices")[0].GetProperty("deferredReason").GetString());
        Assert.Equal(environment, machine.ServiceEnvironment());
        Assert.True(machine.Running("OrderService"));
    }

    [Fact]
    public void WithNothingInstalledEveryPathRunsAndSaysSo()
    {
        using StandInMachine machine = new();
        Assert.Equal(InstallerExitCode.Success, machine.Run("preflight"));
        // With nothing installed, preflight still succeeds, and the summary reports NotApplicable.
        Assert.Equal("NotApplicable", machine.Property(machine.OutcomePath("Summary"), "overallState"));
        Assert.Equal(InstallerExitCode.Success, machine.Run("capture-suspend", "rollback"));

        // A fresh journal id is needed for each new attempt on the same machine.
        machine.JournalId = new string('e', 32);
        Assert.Equal(InstallerExitCode.Success, machine.Run("preflight", "uninstall-deregister", "selector-remove", "commit"));
        // The published event carries the IisNotInstalledOrUnconfigured reason.
        Assert.Contains("IisNotInstalledOrUnconfigured", File.ReadAllText(StandInWindowsHost.EventsPath));

        // Nothing was installed to resume, so the upgrade path stops there and says why.
        machine.JournalId = new string('d', 32);
        machine.Run("preflight", "capture-suspend", "deregister");
        // selector-switch throws DirectoryNotFoundException.
        Assert.Throws<DirectoryNotFoundException>(() => machine.Run("selector-switch"));
    }

    /// <summary>
    /// A temporary folder made the current folder, so that it stands for the machine's system drive,
    /// with the installer's data roots in it; each operation runs through the coordinator as
    /// Create composes it off Windows.
    /// </summary>
    private sealed class StandInMachine : IDisposable
    {
        /// <summary>
        /// The current folder is captured before the constructor changes it, so Dispose can restore
        /// it.
        /// </summary>
        private readonly string previousFolder = Directory.GetCurrentDirectory();
        private readonly string root = Directory.CreateTempSubdirectory("torlaro-machine-").FullName;
        private readonly InstallerDataRoots roots;

        public StandInMachine()
        {
            // Making root the current folder lets relative paths such as ConfigPath resolve inside
            // it.
            Directory.SetCurrentDirectory(root);
            // The four data roots are keys, transactions, detailed outcomes and summary outcomes,
            // all under root.
            roots = new InstallerDataRoots(
                Path.Combine(root, "keys"), Path.Combine(root, "transactions"), Path.Combine(root, "detailed"), Path.Combine(root, "summary"));
        }

        /// <summary>
        /// Tests assign a new id to start another attempt on the same machine.
        /// </summary>
        public string JournalId { get; set; } = TorlaRoTestHost.JournalId;

        public string JournalPath => Path.Combine(roots.TransactionRoot, JournalId + ".json");

        public string SelectorLink => Path.Combine(StandInWindowsHost.ProgramFiles, "Elrolix", "ElrolixProfiler", "latest");

        private static string ConfigPath => Path.Combine("Windows", "System32", "inetsrv", "config", "applicationHost.config");

        public string OutcomePath(string kind) =>
            Path.Combine(kind == "Detailed" ? roots.DetailedOutcomeRoot : roots.SummaryOutcomeRoot, "installer-outcome.json");

        /// <summary>
        /// Each operation is parsed with the current JournalId and run by a coordinator built fresh
        /// from Create. Only the last result is returned, and a throwing operation stops the rest.
        /// </summary>
        public InstallerExitCode Run(params string[] operations)
        {
            InstallerExitCode result = InstallerExitCode.Success;
            foreach (string operation in operations)
            {
                Assert.True(InstallerCommandParser.TryParse(new[] { operation, JournalId }, out InstallerCommand command));
                result = InstallerOperationCoordinator.Create(roots).Execute(command);
            }
            return result;
        }

        /// <summary>
        /// IIS 10 with one pool the profiler configured, the running agent service, an authorized
        /// running service the profiler configured, the legacy agent's firewall rule and a changed
        /// one, an older COM value, the selector at the older version, and the version to install.
        /// </summary>
        public void Install()
        {
            // All paths come from StandInWindowsHost or from ConfigPath, which is relative to the
            // current folder.
            string programFiles = StandInWindowsHost.ProgramFiles;
            string agent = Path.Combine(programFiles, "Elrolix", "ElrolixAgent");
            string service = Path.Combine(programFiles, "Contoso", "OrderService.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            Directory.CreateDirectory(Path.Combine(agent, "Agent3"));
            Directory.CreateDirectory(Path.GetDirectoryName(service));
            // OrderService's binary path points at a copy of the assembly that holds
            // InstallerOperationCoordinator.
            File.Copy(typeof(InstallerOperationCoordinator).Assembly.Location, service);
            Authorize(ApiKey);
            Directory.CreateDirectory(Path.Combine(programFiles, "Elrolix", "ElrolixProfiler", "1.0.0"));
            // The selector link starts at 0.9.0. Version 1.0.0 exists under both program files
            // folders for selector-switch to target.
            Directory.CreateSymbolicLink(SelectorLink, Directory.CreateDirectory(Path.Combine(programFiles, "Elrolix", "ElrolixProfiler", "0.9.0")).FullName);
            Directory.CreateDirectory(Path.Combine(StandInWindowsHost.ProgramFilesX86, "Elrolix", "ElrolixProfiler", "1.0.0"));
            File.WriteAllText(Path.Combine(agent, "Agent3", "ElrolixAgent.exe"), "");
            // The pool holds one unrelated variable and two profiler variables, the second
            // carrying the API key.
            File.WriteAllText(ConfigPath, $"""
                <configuration><system.applicationHost><applicationPools>
                  <add name="DefaultAppPool"><environmentVariables>
                    <add name="APP_SETTING" value="kept" />
                    <add name="COR_ENABLE_PROFILING" value="1" />
                    <add name="PROTON_API_KEY" value="{ApiKey}" />
                  </environmentVariables></add>
                </applicationPools></system.applicationHost></configuration>
                """);
            // The registry holds three values: the IIS major version, OrderService's environment
            // and the old COM server path.
            File.WriteAllText(StandInWindowsHost.RegistryPath, $$"""
                [{ "View": "Registry64", "Key": "SOFTWARE\\Microsoft\\InetStp", "Name": "MajorVersion", "Kind": "Dword", "IntegerValue": 10 },
                 { "View": "Registry64", "Key": "SYSTEM\\CurrentControlSet\\Services\\OrderService", "Name": "Environment", "Kind": "MultiString",
                   "StringValues": ["ORDERS_DB=orders", "COR_ENABLE_PROFILING=1", "PROTON_API_KEY={{ApiKey}}"] },
                 { "View": "Registry64", "Key": "Software\\Classes\\CLSID\\{E2338988-38CC-48CD-A6B6-B441C31F34F1}\\InprocServer32", "Name": "", "Kind": "String", "StringValues": ["/old/ElrolixProfiler.dll"] }]
                """);
            // Both services are running, and their binary paths are quoted executables followed by
            // arguments.
            File.WriteAllText(StandInWindowsHost.ServicesPath, JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["ElrolixAgent"] = new { ServiceType = 16, StartType = 2, AccountName = "LocalSystem", LaunchProtected = false, IsRunning = true,
                    BinaryPath = $"\"{Path.Combine(agent, "Agent3", "ElrolixAgent.exe")}\" agent -c false" },
                ["OrderService"] = new { ServiceType = 16, StartType = 2, AccountName = "LocalSystem", LaunchProtected = false, IsRunning = true,
                    BinaryPath = $"\"{service}\" --port 8080" }
            }));
            // There are two firewall rules, one for the agent executable and one for rgc.exe.
            File.WriteAllText(StandInWindowsHost.FirewallPath, JsonSerializer.Serialize(new[] { "Elrolix APM Agent", "Elrolix CLI" }.Select(name => new
            {
                Name = name, ApplicationName = Path.Combine(agent, name == "Elrolix CLI" ? "rgc.exe" : "ElrolixAgent.exe"),
                Protocol = name == "Elrolix CLI" ? 6 : 256, Direction = 1, LocalAddresses = "*", RemoteAddresses = "*",
                InterfaceTypes = "All", Enabled = true, Profiles = int.MaxValue, Action = 1
            })));
        }

        /// <summary>
        /// What the setup itself does between deregister and resume: register the incoming profiler.
        /// </summary>
        public void RegisterIncomingCom()
        {
            // Each expected registration value for both program files folders is written into the
            // registry file.
            foreach (ComRegistryValueSnapshot value in ComRegistrationTransitionEngine.ExpectedRegistration(
                StandInWindowsHost.ProgramFiles, StandInWindowsHost.ProgramFilesX86))
            {
                new StandInRegistryStore().Write(value);
            }
        }

        /// <summary>
        /// The agent settings authorize OrderService with this API key.
        /// </summary>
        public void Authorize(string apiKey)
        {
            // This is the same settings path that the rollback-without-restart test passes to
            // WindowsServiceTransitionEngine.
            string settings = Path.Combine(StandInWindowsHost.ProgramData, "Elrolix", "AgentSettings", "agent-configuration.json");
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            File.WriteAllText(settings, $$"""{ "ApiKeyConfiguration": [{ "ProcessType": 1, "Identifier": "OrderService", "ApiKey": "{{apiKey}}", "Enabled": true }] }""");
        }

        /// <summary>
        /// Reads the single Environment value from the registry file. Single throws if there is
        /// none or more than one.
        /// </summary>
        public string[] ServiceEnvironment() =>
            StandInWindowsHost.Load<List<ComRegistryValueSnapshot>>(StandInWindowsHost.RegistryPath)
                .Single(value => value.Name == "Environment").StringValues.ToArray();

        public bool Running(string service) =>
            JsonDocument.Parse(File.ReadAllText(StandInWindowsHost.ServicesPath)).RootElement.GetProperty(service).GetProperty("IsRunning").GetBoolean();

        /// <summary>
        /// Returns the pool's variables as name=value strings, in file order.
        /// </summary>
        public string[] PoolVariables() =>
            XDocument.Load(ConfigPath).Descendants("environmentVariables").Single().Elements("add")
                .Select(item => item.Attribute("name").Value + "=" + item.Attribute("value").Value)
                .ToArray();

        public IEnumerable<string> FirewallRuleNames() =>
            StandInWindowsHost.Load<List<FirewallRuleSnapshot>>(StandInWindowsHost.FirewallPath).Select(rule => rule.Name);

        /// <summary>
        /// Returns the named property of the file's root JSON object as text.
        /// </summary>
        public string Property(string path, string name) =>
            JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty(name).ToString();

        public void Dispose()
        {
            // The previous folder is restored first, and then the temporary root and everything in
            // it is deleted.
            Directory.SetCurrentDirectory(previousFolder);
            Directory.Delete(root, recursive: true);
        }
    }
}
