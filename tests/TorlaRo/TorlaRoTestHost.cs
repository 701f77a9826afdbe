/*
 * Builds a disposable test fixture that runs the real installer key, journal, outcome, integrity
 * and secret services over a fresh temporary folder, with fakes for file protection, IIS and
 * outcome publishing. The constructor gets the keys first, then hands one integrity service to
 * both the journal and outcome stores. Tests drive the coordinator through Run, then inspect the
 * fake engine's recorded calls, the published events and the files at JournalPath and
 * DetailedOutcomePath. Dispose deletes the whole folder.
 */
using TorlaRo;
using Xunit;

namespace Elrolix.Tests.TorlaRoTests;

/// <summary>
/// A coordinator over the real key, journal and outcome stores, integrity and secret protection in
/// a temporary folder; only the Windows host (file ACLs, IIS and the event log) is faked.
/// </summary>
internal sealed class TorlaRoTestHost : IDisposable
{
    /// <summary>
    /// Fixed id passed with every operation, so all Run calls in one host act on the same journal,
    /// whose file is JournalPath.
    /// </summary>
    public const string JournalId = "0123456789abcdef0123456789abcdef";

    public TorlaRoTestHost()
    {
        Root = Directory.CreateTempSubdirectory("torlaro-tests-").FullName;
        Roots = new InstallerDataRoots(
            Path.Combine(Root, "keys"),
            Path.Combine(Root, "transactions"),
            Path.Combine(Root, "detailed"),
            Path.Combine(Root, "summary"));
        // Keys are loaded before any other service is built because integrity and secret
        // protection are constructed from them.
        InstallerKeyMaterial keys = new InstallerKeyMaterialStore(Store(Roots.KeyRoot)).GetOrCreate();
        Integrity = new InstallerIntegrityService(keys.AuthenticationKey);
        Secrets = new InstallerSecretProtector(keys.EncryptionKey);
        Journals = new InstallerJournalStore(Store(Roots.TransactionRoot), Integrity);
        Outcomes = new InstallerOutcomeStore(Store(Roots.DetailedOutcomeRoot), Store(Roots.SummaryOutcomeRoot), Integrity);
        // Iis and Events are set by property initializers, which run before this body, so the
        // coordinator receives the same instances that tests later read.
        Coordinator = new InstallerOperationCoordinator(Journals, Outcomes, Iis, outcomeEventSink: Events);
    }

    public string Root { get; }
    public InstallerDataRoots Roots { get; }
    public InstallerIntegrityService Integrity { get; }
    public InstallerSecretProtector Secrets { get; }
    public InstallerJournalStore Journals { get; }
    public InstallerOutcomeStore Outcomes { get; }
    public FakeIisEngine Iis { get; } = new();
    public RecordingEventSink Events { get; } = new();
    public InstallerOperationCoordinator Coordinator { get; }

    public string JournalPath => Path.Combine(Roots.TransactionRoot, JournalId + ".json");

    public string DetailedOutcomePath => Path.Combine(Roots.DetailedOutcomeRoot, "installer-outcome.json");

    /// <summary>
    /// Runs each operation as the program does: parsed from its arguments, then executed.
    /// </summary>
    public InstallerExitCode Run(params string[] operations)
    {
        InstallerExitCode result = InstallerExitCode.Success;
        foreach (string operation in operations)
        {
            // The journal id is appended as the second argument; a parse failure fails the test
            // here instead of executing anything.
            Assert.True(InstallerCommandParser.TryParse(new[] { operation, JournalId }, out InstallerCommand command));
            // Each result overwrites the last, so only the final operation's exit code is
            // returned, and Success when no operations are given.
            result = Coordinator.Execute(command);
        }
        return result;
    }

    /// <summary>
    /// Takes the latest IIS entry when several exist; Last throws if the current outcome has none.
    /// </summary>
    public InstallerSubsystemOutcome CurrentIisOutcome() =>
        Outcomes.ReadCurrent().Subsystems.Last(item => item.Subsystem == InstallerSubsystem.Iis);

    /// <summary>
    /// Every call builds a new store with the no-op protector, so no access rules are applied or
    /// checked.
    /// </summary>
    public ProtectedAtomicFileStore Store(string root) =>
        new(root, InstallerAccessProfile.Private, new OpenFileProtector());

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

internal sealed class OpenFileProtector : IInstallerFileProtector
{
    /// <summary>
    /// All four members do nothing, so protection and validation always succeed.
    /// </summary>
    public void ProtectDirectory(string path, InstallerAccessProfile profile) { }
    public void ProtectFile(string path, InstallerAccessProfile profile) { }
    public void ValidateDirectory(string path, InstallerAccessProfile profile) { }
    public void ValidateFile(string path, InstallerAccessProfile profile) { }
}

internal sealed class RecordingEventSink : IInstallerOutcomeEventSink
{
    /// <summary>
    /// Holds every published outcome in publish order.
    /// </summary>
    public List<SanitizedInstallerOutcome> Published { get; } = new();

    public void Publish(SanitizedInstallerOutcome outcome) => Published.Add(outcome);
}

/// <summary>
/// In-memory IIS and selector engine: one running pool, calls recorded, and one named call made to
/// fail on demand.
/// </summary>
internal sealed class FakeIisEngine : IExternalStateTransitionEngine
{
    /// <summary>
    /// Shared snapshot that Capture reports as the only pool.
    /// </summary>
    public static readonly IisPoolSnapshot Pool = new() { PoolName = "DefaultAppPool", WasRunning = true };

    public List<string> Calls { get; } = new();
    public string FailOn { get; set; }
    public IReadOnlyList<IisPoolSnapshot> LastSnapshots { get; private set; }

    /// <summary>
    /// Record runs first, so when FailOn is "Capture" it throws before the pool and the empty
    /// selector are attached.
    /// </summary>
    public ExternalTransitionResult Capture() =>
        Record("Capture", null) with { IisPools = new[] { Pool }, Selector = new SelectorSnapshot(Array.Empty<SelectorLinkSnapshot>()) };
    public ExternalTransitionResult Suspend(IReadOnlyList<IisPoolSnapshot> snapshots) => Record("Suspend", snapshots);
    public ExternalTransitionResult Deregister(IReadOnlyList<IisPoolSnapshot> snapshots) => Record("Deregister", snapshots);
    public ExternalTransitionResult DeregisterWithoutRestart(IReadOnlyList<IisPoolSnapshot> snapshots) => Record("DeregisterWithoutRestart", snapshots);
    public ExternalTransitionResult Resume(IReadOnlyList<IisPoolSnapshot> snapshots) => Record("Resume", snapshots);
    public ExternalTransitionResult Rollback(IReadOnlyList<IisPoolSnapshot> snapshots, SelectorSnapshot selectorSnapshot) => Record("Rollback", snapshots);
    public ExternalTransitionResult RollbackWithoutRestart(IReadOnlyList<IisPoolSnapshot> snapshots, SelectorSnapshot selectorSnapshot) => Record("RollbackWithoutRestart", snapshots);
    public ExternalTransitionResult SwitchSelector(SelectorSnapshot snapshot) => Record("SwitchSelector", null);
    public ExternalTransitionResult RemoveSelector(SelectorSnapshot snapshot) => Record("RemoveSelector", null);

    private ExternalTransitionResult Record(string call, IReadOnlyList<IisPoolSnapshot> snapshots)
    {
        Calls.Add(call);
        // Calls that pass null, such as Capture and the selector calls, keep the previous value,
        // so this shows the last pool list actually passed.
        LastSnapshots = snapshots ?? LastSnapshots;
        // The failure check comes after recording, so a failing call still appears in Calls and
        // updates LastSnapshots.
        if (call == FailOn)
        {
            throw new InvalidOperationException(call + " failed.");
        }
        // Every call that does not fail returns the same Configured result, carrying only the call
        // name.
        return new ExternalTransitionResult(InstallerOverallState.Configured, call, false, "None", 1);
    }
}
