/*
 * Runs installer operations through TorlaRoTestHost and its fake IIS engine to check the
 * coordinator's phase rules. A repeated operation answers with an "Already" reason and leaves the
 * journal unchanged. An operation out of phase throws InstallerJournalException before any IIS
 * call. A failed rollback keeps its phase for a retry, and a failed suspension forces recovery.
 * Commit refuses an outcome that carries another attempt id.
 */
using TorlaRo;
using Xunit;

namespace Elrolix.Tests.TorlaRoTests;

public class InstallerOperationCoordinatorTests
{
    [Fact]
    public void RepeatedCommandsAnswerAlreadyAndChangeNothing()
    {
        using TorlaRoTestHost host = new();
        // The journal is loaded here so its integrity tag can be compared after the repeat.
        host.Run("preflight", "capture-suspend", "deregister");
        InstallerJournal journal = host.Journals.Load(TorlaRoTestHost.JournalId);
        host.Run("deregister");
        Assert.Equal("AlreadyDeregistered", host.CurrentIisOutcome().ReasonCode);
        // An unchanged integrity tag shows the repeated deregister did not save the journal again.
        Assert.Equal(journal.Integrity, host.Journals.Load(TorlaRoTestHost.JournalId).Integrity);

        host.Run("selector-switch", "selector-switch", "resume", "resume");
        Assert.Equal("AlreadyResumed", host.CurrentIisOutcome().ReasonCode);
        // The repeated selector-switch and resume add no second SwitchSelector or Resume call to
        // the IIS log.
        Assert.Equal(new[] { "Capture", "Capture", "Suspend", "Deregister", "SwitchSelector", "Resume" }, host.Iis.Calls);
    }

    [Fact]
    public void InterruptedCaptureSuspendResumesFromTheSavedSnapshots()
    {
        using TorlaRoTestHost host = new();
        host.Run("preflight");
        InstallerJournal journal = host.Journals.Load(TorlaRoTestHost.JournalId);
        // Saving the journal at SuspensionPrepared leaves it as if capture-suspend had been
        // interrupted after it prepared.
        host.Journals.Save(journal with { Phase = InstallerJournalPhase.SuspensionPrepared });

        Assert.Equal(InstallerExitCode.Success, host.Run("capture-suspend"));
        Assert.Equal(new[] { "Capture", "Suspend" }, host.Iis.Calls);
        // Rerunning capture-suspend captures and suspends again, and its last snapshots cover the
        // fake's single pool.
        Assert.Equal(FakeIisEngine.Pool.PoolName, Assert.Single(host.Iis.LastSnapshots).PoolName);
    }

    [Theory]
    [InlineData("", "deregister")]
    [InlineData("preflight", "commit")]
    [InlineData("preflight", "resume")]
    [InlineData("preflight capture-suspend", "preflight")]
    [InlineData("preflight capture-suspend", "uninstall-deregister")]
    [InlineData("preflight capture-suspend deregister", "capture-suspend")]
    public void OperationsOutOfPhaseAreRefusedWithoutChanges(string done, string refused)
    {
        using TorlaRoTestHost host = new();
        // The completed operations are split on spaces, so an empty string runs nothing before the
        // refused one.
        host.Run(done.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // The IIS call count is recorded, so the refused operation can be shown to add no calls.
        int calls = host.Iis.Calls.Count;
        Assert.Throws<InstallerJournalException>(() => host.Run(refused));
        Assert.Equal(calls, host.Iis.Calls.Count);
    }

    [Fact]
    public void UnprovenRollbackKeepsThePhaseForARetry()
    {
        using TorlaRoTestHost host = new();
        host.Run("preflight", "capture-suspend");
        // FailOn makes the fake engine throw on Rollback.
        host.Iis.FailOn = "Rollback";
        Assert.Throws<InvalidOperationException>(() => host.Run("rollback"));
        // A failed rollback leaves the journal at Suspended, so rollback can be run again.
        Assert.Equal(InstallerJournalPhase.Suspended, host.Journals.Load(TorlaRoTestHost.JournalId).Phase);

        host.Iis.FailOn = null;
        Assert.Equal(InstallerExitCode.Success, host.Run("rollback"));
        Assert.Equal(InstallerJournalPhase.RolledBack, host.Journals.Load(TorlaRoTestHost.JournalId).Phase);
    }

    [Fact]
    public void FailedSuspensionRequiresRecoveryThatOnlyRollbackAccepts()
    {
        using TorlaRoTestHost host = new();
        // Making Suspend fail moves both the journal and the published outcome to
        // RecoveryRequired.
        host.Iis.FailOn = "Suspend";
        Assert.Throws<InvalidOperationException>(() => host.Run("preflight", "capture-suspend"));
        Assert.Equal(InstallerJournalPhase.RecoveryRequired, host.Journals.Load(TorlaRoTestHost.JournalId).Phase);
        Assert.Equal(InstallerOverallState.RecoveryRequired, host.Outcomes.ReadCurrent().OverallState);

        // In recovery, deregister and commit are refused, but rollback succeeds.
        Assert.Throws<InstallerJournalException>(() => host.Run("deregister"));
        Assert.Throws<InstallerJournalException>(() => host.Run("commit"));
        Assert.Equal(InstallerExitCode.Success, host.Run("rollback"));
    }

    [Fact]
    public void CommitRefusesAnOutcomeOfAnotherAttempt()
    {
        using TorlaRoTestHost host = new();
        host.Run("preflight", "capture-suspend");
        // The published outcome's attempt id, 32 'f' characters, differs from the journal id.
        host.Outcomes.Publish(new DetailedInstallerOutcome { AttemptId = new string('f', 32) });

        Assert.Throws<InstallerOutcomeException>(() => host.Run("commit"));
        // The refused commit publishes no events and leaves the journal at Suspended.
        Assert.Empty(host.Events.Published);
        Assert.Equal(InstallerJournalPhase.Suspended, host.Journals.Load(TorlaRoTestHost.JournalId).Phase);
    }
}
