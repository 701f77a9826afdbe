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
    private const string ApiKey = "MDEyMzQ1Njc4OWFiY2RlZg==";

    [Fact]
    public void UpgradePathMovesEveryPhaseAndCommits()
    {
        using StandInMachine machine = new();
        machine.Install();
        foreach (string operation in new[] { "preflight", "capture-suspend", "deregister", "selector-switch", "resume" })
        {
            if (operation == "selector-switch")
            {
                machine.RegisterIncomingCom();
            }
            Assert.Equal(InstallerExitCode.Success, machine.Run(operation));
            Assert.Equal(operation, machine.Property(machine.JournalPath, "lastOperation"));
            Assert.Equal(operation, machine.Property(machine.OutcomePath("Detailed"), "operation"));
            Assert.Equal(operation, machine.Property(machine.OutcomePath("Summary"), "operation"));
            if (operation == "capture-suspend")
            {
                Assert.Equal(new[] { "APP_SETTING=kept" }, machine.PoolVariables());
                Assert.Contains("\"IsRunning\": false", File.ReadAllText("services.json"));
            }
        }

        Assert.Equal("Elrolix CLI", Assert.Single(machine.FirewallRuleNames()));
        Assert.Equal(Path.Combine(StandInWindowsHost.ProgramFiles, "Elrolix", "ElrolixProfiler", "1.0.0"),
            new DirectoryInfo(machine.SelectorLink).LinkTarget);
        Assert.Contains("PROTON_API_KEY=" + ApiKey, machine.PoolVariables());
        Assert.Contains("COR_PROFILER_PATH=" + StandInWindowsHost.TargetLayout.ProfilerX64Path, machine.PoolVariables());
        Assert.Contains("\"IsRunning\": true", File.ReadAllText("services.json"));

        Assert.Equal(InstallerExitCode.Success, machine.Run("commit"));
        Assert.False(File.Exists(machine.JournalPath));
        Assert.Contains("\"Operation\":\"resume\"", Assert.Single(File.ReadAllLines(StandInWindowsHost.EventsPath)));
    }

    [Fact]
    public void UninstallPathDeregistersWithoutRestartAndCommits()
    {
        using StandInMachine machine = new();
        machine.Install();
        Assert.Equal(InstallerExitCode.Success, machine.Run("preflight", "uninstall-deregister", "selector-remove", "commit"));
        Assert.Contains("\"Operation\":\"selector-remove\"", Assert.Single(File.ReadAllLines(StandInWindowsHost.EventsPath)));
        Assert.Equal("Elrolix CLI", Assert.Single(machine.FirewallRuleNames()));
        Assert.Contains("\"IsRunning\": false", File.ReadAllText("services.json"));
    }

    [Fact]
    public void RollbackRestoresThePoolRulesRegistryServiceAndPreviousOutcome()
    {
        using StandInMachine machine = new();
        machine.Install();
        machine.Run("preflight");
        byte[] previousOutcome = File.ReadAllBytes(machine.OutcomePath("Detailed"));
        string[] variables = machine.PoolVariables();
        machine.JournalId = new string('e', 32);

        Assert.Equal(InstallerExitCode.Success, machine.Run("preflight", "capture-suspend", "deregister"));
        machine.RegisterIncomingCom();
        Assert.Equal(InstallerExitCode.Success, machine.Run("rollback", "rollback"));

        Assert.Equal(variables, machine.PoolVariables());
        Assert.Equal(previousOutcome, File.ReadAllBytes(machine.OutcomePath("Detailed")));
        Assert.Equal(new[] { "Elrolix APM Agent", "Elrolix CLI" }, machine.FirewallRuleNames().Order());
        Assert.Equal(2, StandInWindowsHost.Load<List<ComRegistryValueSnapshot>>(StandInWindowsHost.RegistryPath).Count);
        Assert.Contains("/old/ElrolixProfiler.dll", File.ReadAllText(StandInWindowsHost.RegistryPath));
        Assert.Contains("\"IsRunning\": true", File.ReadAllText("services.json"));
        Assert.Throws<InstallerJournalException>(() => machine.Run("commit"));
    }

    [Fact]
    public void WithNothingInstalledEveryPathRunsAndSaysSo()
    {
        using StandInMachine machine = new();
        Assert.Equal(InstallerExitCode.Success, machine.Run("preflight"));
        Assert.Equal("NotApplicable", machine.Property(machine.OutcomePath("Summary"), "overallState"));
        Assert.Equal(InstallerExitCode.Success, machine.Run("capture-suspend", "rollback"));

        machine.JournalId = new string('e', 32);
        Assert.Equal(InstallerExitCode.Success, machine.Run("preflight", "uninstall-deregister", "selector-remove", "commit"));
        Assert.Contains("IisNotInstalledOrUnconfigured", File.ReadAllText(StandInWindowsHost.EventsPath));

        // Nothing was installed to resume, so the upgrade path stops there and says why.
        machine.JournalId = new string('d', 32);
        machine.Run("preflight", "capture-suspend", "deregister");
        Assert.Throws<DirectoryNotFoundException>(() => machine.Run("selector-switch"));
    }

    /// <summary>
    /// A temporary folder made the current folder, so that it stands for the machine's system drive,
    /// with the installer's data roots in it; each operation runs through the coordinator as
    /// Create composes it off Windows.
    /// </summary>
    private sealed class StandInMachine : IDisposable
    {
        private readonly string previousFolder = Directory.GetCurrentDirectory();
        private readonly string root = Directory.CreateTempSubdirectory("torlaro-machine-").FullName;
        private readonly InstallerDataRoots roots;

        public StandInMachine()
        {
            Directory.SetCurrentDirectory(root);
            roots = new InstallerDataRoots(
                Path.Combine(root, "keys"), Path.Combine(root, "transactions"), Path.Combine(root, "detailed"), Path.Combine(root, "summary"));
        }

        public string JournalId { get; set; } = TorlaRoTestHost.JournalId;

        public string JournalPath => Path.Combine(roots.TransactionRoot, JournalId + ".json");

        public string SelectorLink => Path.Combine(StandInWindowsHost.ProgramFiles, "Elrolix", "ElrolixProfiler", "latest");

        private static string ConfigPath => Path.Combine("System32", "inetsrv", "config", "applicationHost.config");

        public string OutcomePath(string kind) =>
            Path.Combine(kind == "Detailed" ? roots.DetailedOutcomeRoot : roots.SummaryOutcomeRoot, "installer-outcome.json");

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
        /// IIS 10 with one pool the profiler configured, the running agent service, the legacy
        /// agent's firewall rule and a changed one, an older COM value, and the version to install.
        /// </summary>
        public void Install()
        {
            string programFiles = StandInWindowsHost.ProgramFiles;
            string agent = Path.Combine(programFiles, "Elrolix", "ElrolixAgent");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            Directory.CreateDirectory(Path.Combine(agent, "Agent3"));
            Directory.CreateDirectory(Path.Combine(programFiles, "Elrolix", "ElrolixProfiler", "1.0.0"));
            Directory.CreateDirectory(Path.Combine(StandInWindowsHost.ProgramFilesX86, "Elrolix", "ElrolixProfiler", "1.0.0"));
            File.WriteAllText(Path.Combine(agent, "Agent3", "ElrolixAgent.exe"), "");
            File.WriteAllText(ConfigPath, $"""
                <configuration><system.applicationHost><applicationPools>
                  <add name="DefaultAppPool"><environmentVariables>
                    <add name="APP_SETTING" value="kept" />
                    <add name="COR_ENABLE_PROFILING" value="1" />
                    <add name="PROTON_API_KEY" value="{ApiKey}" />
                  </environmentVariables></add>
                </applicationPools></system.applicationHost></configuration>
                """);
            File.WriteAllText(StandInWindowsHost.RegistryPath, """
                [{ "View": "Registry64", "Key": "SOFTWARE\\Microsoft\\InetStp", "Name": "MajorVersion", "Kind": "Dword", "IntegerValue": 10 },
                 { "View": "Registry64", "Key": "Software\\Classes\\CLSID\\{E2338988-38CC-48CD-A6B6-B441C31F34F1}\\InprocServer32", "Name": "", "Kind": "String", "StringValues": ["/old/ElrolixProfiler.dll"] }]
                """);
            File.WriteAllText(StandInWindowsHost.ServicesPath, JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["ElrolixAgent"] = new { ServiceType = 16, StartType = 2, AccountName = "LocalSystem", LaunchProtected = false, IsRunning = true,
                    BinaryPath = $"\"{Path.Combine(agent, "Agent3", "ElrolixAgent.exe")}\" agent -c false" }
            }));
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
            foreach (ComRegistryValueSnapshot value in ComRegistrationTransitionEngine.ExpectedRegistration(
                StandInWindowsHost.ProgramFiles, StandInWindowsHost.ProgramFilesX86))
            {
                new StandInRegistryStore().Write(value);
            }
        }

        public string[] PoolVariables() =>
            XDocument.Load(ConfigPath).Descendants("environmentVariables").Single().Elements("add")
                .Select(item => item.Attribute("name").Value + "=" + item.Attribute("value").Value)
                .ToArray();

        public IEnumerable<string> FirewallRuleNames() =>
            StandInWindowsHost.Load<List<FirewallRuleSnapshot>>(StandInWindowsHost.FirewallPath).Select(rule => rule.Name);

        public string Property(string path, string name) =>
            JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty(name).ToString();

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousFolder);
            Directory.Delete(root, recursive: true);
        }
    }
}
