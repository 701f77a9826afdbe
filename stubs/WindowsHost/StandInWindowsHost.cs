// Stand-in for the Windows host's machine layout, used only off Windows: the current folder stands
// for the system drive, with its own Program Files, Program Files (x86), Windows and ProgramData
// folders, and the stand-in registry, service control manager, firewall and event log keep their
// state in JSON files there. An absent file is an empty store. Coordinator joins the installer's
// coordinator, stores and engines over this host, as InstallerOperationCoordinator.Create does on
// Windows.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaRo;

internal static class StandInWindowsHost
{
    public static string Root => Directory.GetCurrentDirectory();

    public static string ProgramFiles => Path.Combine(Root, "Program Files");

    public static string ProgramFilesX86 => Path.Combine(Root, "Program Files (x86)");

    public static string Windows => Path.Combine(Root, "Windows");

    public static string ProgramData => Path.Combine(Root, "ProgramData");

    public static string RegistryPath => Path.Combine(Root, "registry.json");

    public static string ServicesPath => Path.Combine(Root, "services.json");

    public static string FirewallPath => Path.Combine(Root, "firewall.json");

    public static string EventsPath => Path.Combine(Root, "events.jsonl");

    public static InstallerTargetLayout TargetLayout => InstallerTargetLayout.ForCurrentMachine(ProgramFiles, ProgramFilesX86);

    /// <summary>
    /// On Windows the machine's own folder; off Windows the stand-in system drive's.
    /// </summary>
    public static string GetFolderPath(Environment.SpecialFolder folder) =>
        OperatingSystem.IsWindows() ? Environment.GetFolderPath(folder) : folder switch
        {
            Environment.SpecialFolder.ProgramFiles => ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86 => ProgramFilesX86,
            Environment.SpecialFolder.Windows => Windows,
            Environment.SpecialFolder.CommonApplicationData => ProgramData,
            _ => Environment.GetFolderPath(folder),
        };

    internal static InstallerOperationCoordinator Coordinator(
        string keyRoot,
        InstallerJournalStore journals,
        InstallerOutcomeStore outcomes,
        InstallerIntegrityService integrity,
        InstallerSecretProtector secretProtector) =>
        new(
            journals,
            outcomes,
            new SupervisedExternalStateTransitionEngine(
                new ProfilerSelectorTransitionEngine(
                    Path.Combine(ProgramFiles, "Elrolix", "ElrolixProfiler"),
                    Path.Combine(ProgramFilesX86, "Elrolix", "ElrolixProfiler")),
                keyRoot),
            new ElrolixAgentServiceTransitionEngine(
                integrity,
                new ElrolixAgentServiceNativeApi(),
                Path.Combine(ProgramFiles, "Elrolix", "ElrolixAgent", "Agent3", "ElrolixAgent.exe"),
                Path.Combine(ProgramFiles, "Elrolix", "ElrolixAgent", "ElrolixAgent.exe"),
                Path.Combine(ProgramFilesX86, "Elrolix", "ElrolixAgent", "ElrolixAgent.exe")),
            new WindowsServiceTransitionEngine(
                secretProtector,
                integrity,
                TargetLayout,
                settingsPath: Path.Combine(ProgramData, "Elrolix", "AgentSettings", "agent-configuration.json")),
            new FirewallTransitionEngine(new StandInFirewallRulePolicy(), FirewallTransitionEngine.LegacyInventory(ProgramFiles)),
            new ComRegistrationTransitionEngine(
                new StandInRegistryStore(),
                ComRegistrationTransitionEngine.ExpectedRegistration(ProgramFiles, ProgramFilesX86)),
            new StandInOutcomeEventSink());

    /// <summary>
    /// Enums are written by name and read by name or number, so the files can be written by hand.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private static readonly JsonSerializerOptions IndentedJson = new(Json) { WriteIndented = true };

    internal static T Load<T>(string path)
        where T : new() =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) ?? new T()
            : new T();

    internal static void Save<T>(string path, T value) =>
        File.WriteAllText(path, JsonSerializer.Serialize(value, IndentedJson));
}
