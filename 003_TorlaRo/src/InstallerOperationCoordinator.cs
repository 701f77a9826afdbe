/*
 * Runs an installer transaction as a series of separate commands that share state only through a
 * journal keyed by the command's journal ID. Execute dispatches each operation. The handler loads
 * or creates the journal and checks its phase, then drives the transition engines for IIS pools
 * and the profiler selector, the agent service, Windows services, firewall rules and COM
 * registration. It then saves the journal's next phase and publishes a detailed outcome. Snapshots
 * captured by Preflight or CaptureSuspend are what later Deregister, Resume, selector, Rollback
 * and Commit calls act on. Failed mutations mark the journal RecoveryRequired and rethrow, after
 * which only Rollback accepts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorlaRo;

internal sealed class InstallerOperationCoordinator
{
    /// <summary>
    /// Holds each transaction's phase and captured snapshots; every handler reads the journal
    /// through this store by command.JournalId.
    /// </summary>
    private readonly InstallerJournalStore journalStore;
    /// <summary>
    /// Holds the current detailed and summary outcome; the outcome present when a journal is
    /// created is kept in that journal so Rollback can restore it.
    /// </summary>
    private readonly InstallerOutcomeStore outcomeStore;
    /// <summary>
    /// Covers IIS pools and the profiler selector: its capture supplies both IisPools and Selector,
    /// and it alone performs SwitchSelector and RemoveSelector.
    /// </summary>
    private readonly IExternalStateTransitionEngine transitionEngine;
    private readonly IElrolixAgentServiceTransitionEngine agentServiceTransitionEngine;
    private readonly IWindowsServiceTransitionEngine serviceTransitionEngine;
    private readonly IFirewallTransitionEngine firewallTransitionEngine;
    private readonly IComRegistrationTransitionEngine comTransitionEngine;
    /// <summary>
    /// Receives an outcome only from Commit, after the outcome is checked to belong to the
    /// committing journal.
    /// </summary>
    private readonly IInstallerOutcomeEventSink outcomeEventSink;

    /// <summary>
    /// Only the two stores and the IIS engine are required; each optional engine or sink left null
    /// is replaced by its NoOp implementation, so no later member has to null-check them.
    /// </summary>
    internal InstallerOperationCoordinator(
        InstallerJournalStore journalStore,
        InstallerOutcomeStore outcomeStore,
        IExternalStateTransitionEngine transitionEngine,
        IElrolixAgentServiceTransitionEngine? agentServiceTransitionEngine = null,
        IWindowsServiceTransitionEngine? serviceTransitionEngine = null,
        IFirewallTransitionEngine? firewallTransitionEngine = null,
        IComRegistrationTransitionEngine? comTransitionEngine = null,
        IInstallerOutcomeEventSink? outcomeEventSink = null)
    {
        this.journalStore = journalStore;
        this.outcomeStore = outcomeStore;
        this.transitionEngine = transitionEngine;
        this.agentServiceTransitionEngine = agentServiceTransitionEngine ?? new NoOpElrolixAgentServiceTransitionEngine();
        this.serviceTransitionEngine = serviceTransitionEngine ?? new NoOpWindowsServiceTransitionEngine();
        this.firewallTransitionEngine = firewallTransitionEngine ?? new NoOpFirewallTransitionEngine();
        this.comTransitionEngine = comTransitionEngine ?? new NoOpComRegistrationTransitionEngine();
        this.outcomeEventSink = outcomeEventSink ?? new NoOpInstallerOutcomeEventSink();
    }

    /// <summary>
    /// Key material is read or created once under KeyRoot. Its authentication key backs one
    /// integrity service shared by the journal store, both outcome stores and two engines. Its
    /// encryption key backs the secret protector handed to the Windows service engine. Journals and
    /// detailed outcomes are written with the Private profile, and only summary outcomes with
    /// PublicRead.
    /// </summary>
    public static InstallerOperationCoordinator Create(InstallerDataRoots roots)
    {
        IInstallerFileProtector protector = OperatingSystem.IsWindows() ? new WindowsInstallerFileProtector() : new StandInFileProtector();
        InstallerKeyMaterial keyMaterial = new InstallerKeyMaterialStore(
            new ProtectedAtomicFileStore(roots.KeyRoot, InstallerAccessProfile.Private, protector)).GetOrCreate();
        InstallerIntegrityService integrity = new(keyMaterial.AuthenticationKey);
        InstallerSecretProtector secretProtector = new(keyMaterial.EncryptionKey);
        InstallerJournalStore journals = new(new ProtectedAtomicFileStore(roots.TransactionRoot, InstallerAccessProfile.Private, protector), integrity);
        InstallerOutcomeStore outcomes = new(
            new ProtectedAtomicFileStore(roots.DetailedOutcomeRoot, InstallerAccessProfile.Private, protector),
            new ProtectedAtomicFileStore(roots.SummaryOutcomeRoot, InstallerAccessProfile.PublicRead, protector),
            integrity);
        // On hosts other than Windows the stores are still built the same way, but
        // StandInWindowsHost.Coordinator supplies the coordinator, and none of the Windows engines
        // below are constructed.
        if (!OperatingSystem.IsWindows())
        {
            return StandInWindowsHost.Coordinator(roots.KeyRoot, journals, outcomes, integrity, secretProtector);
        }
        return new InstallerOperationCoordinator(
            journals,
            outcomes,
            new SupervisedExternalStateTransitionEngine(new ProfilerSelectorTransitionEngine(), roots.KeyRoot),
            new ElrolixAgentServiceTransitionEngine(integrity),
            new WindowsServiceTransitionEngine(secretProtector, integrity),
            new FirewallTransitionEngine(),
            new ComRegistrationTransitionEngine(),
            new WindowsInstallerOutcomeEventSink());
    }

    /// <summary>
    /// Any operation value not listed here returns InvalidCommand without loading a journal;
    /// exceptions thrown by a handler are not caught and reach the caller.
    /// </summary>
    public InstallerExitCode Execute(InstallerCommand command)
    {
        return command.Operation switch
        {
            InstallerOperation.Preflight => Preflight(command),
            InstallerOperation.CaptureSuspend => CaptureSuspend(command),
            InstallerOperation.Deregister => Deregister(command),
            InstallerOperation.UninstallDeregister => UninstallDeregister(command),
            InstallerOperation.Resume => Resume(command),
            InstallerOperation.Rollback => Rollback(command),
            InstallerOperation.Commit => Commit(command),
            InstallerOperation.SelectorSwitch => SelectorSwitch(command),
            InstallerOperation.SelectorRemove => SelectorRemove(command),
            _ => InstallerExitCode.InvalidCommand
        };
    }

    /// <summary>
    /// Captures every subsystem and records the snapshots, but mutates nothing and leaves the phase
    /// at Created. A retried Preflight reuses the same Created journal, and a later CaptureSuspend
    /// on this ID takes its Created branch and captures again.
    /// </summary>
    private InstallerExitCode Preflight(InstallerCommand command)
    {
        InstallerJournal journal = LoadOrCreateCreatedJournal(command.JournalId);
        ExternalTransitionResult iisCapture = transitionEngine.Capture();
        ElrolixAgentServiceSnapshot? agentService = agentServiceTransitionEngine.Capture();
        ExternalTransitionResult serviceCapture = serviceTransitionEngine.Capture();
        ExternalTransitionResult firewallCapture = firewallTransitionEngine.Capture();
        ExternalTransitionResult comCapture = comTransitionEngine.Capture();
        // Null collections from the engines are stored as empty arrays, so later handlers can pass
        // the journal's lists straight to the engines; the selector snapshot comes only from the
        // IIS capture.
        journal = journalStore.Save(journal with
        {
            IisPools = iisCapture.IisPools ?? Array.Empty<IisPoolSnapshot>(),
            AgentService = agentService,
            WindowsServices = serviceCapture.WindowsServices ?? Array.Empty<WindowsServiceSnapshot>(),
            FirewallRules = firewallCapture.FirewallRules ?? Array.Empty<FirewallRuleSnapshot>(),
            ComRegistration = comCapture.ComRegistration ?? Array.Empty<ComRegistryValueSnapshot>(),
            Selector = iisCapture.Selector,
            LastOperation = "preflight"
        });
        PublishCombined(command, journal, iisCapture, serviceCapture, firewallCapture, comCapture);
        return InstallerExitCode.Success;
    }

    /// <summary>
    /// Works in two durable steps so a retry never re-captures state that has already been
    /// suspended. Snapshots are saved as SuspensionPrepared before any mutation, the suspensions
    /// run, and only then is the journal saved as Suspended. A retry after an interruption finds
    /// SuspensionPrepared and rebuilds its capture results from the stored snapshots.
    /// </summary>
    private InstallerExitCode CaptureSuspend(InstallerCommand command)
    {
        InstallerJournal journal = LoadOrCreateSuspensionJournal(command.JournalId);
        ExternalTransitionResult iisCapture;
        ExternalTransitionResult serviceCapture;
        ExternalTransitionResult firewallCapture;
        ExternalTransitionResult comCapture;
        if (journal.Phase == InstallerJournalPhase.Created)
        {
            iisCapture = transitionEngine.Capture();
            ElrolixAgentServiceSnapshot? agentServiceSnapshot = agentServiceTransitionEngine.Capture();
            serviceCapture = serviceTransitionEngine.Capture();
            firewallCapture = firewallTransitionEngine.Capture();
            comCapture = comTransitionEngine.Capture();
            journal = journalStore.Save(journal with
            {
                Phase = InstallerJournalPhase.SuspensionPrepared,
                IisPools = iisCapture.IisPools ?? Array.Empty<IisPoolSnapshot>(),
                AgentService = agentServiceSnapshot,
                WindowsServices = serviceCapture.WindowsServices ?? Array.Empty<WindowsServiceSnapshot>(),
                FirewallRules = firewallCapture.FirewallRules ?? Array.Empty<FirewallRuleSnapshot>(),
                ComRegistration = comCapture.ComRegistration ?? Array.Empty<ComRegistryValueSnapshot>(),
                Selector = iisCapture.Selector,
                LastOperation = "capture-suspend-prepared"
            });
        }
        else
        {
            // SuspensionPrepared journal: the results are rebuilt from the saved snapshots, so the
            // published capture describes the state before the first suspension attempt.
            iisCapture = CaptureIisResult(journal.IisPools, journal.Selector);
            serviceCapture = CaptureServiceResult(journal.WindowsServices);
            firewallCapture = CaptureFirewallResult(journal.FirewallRules);
            comCapture = CaptureComResult(journal.ComRegistration);
        }
        ExternalTransitionResult iisMutation;
        ExternalTransitionResult serviceMutation;
        ExternalTransitionResult firewallMutation;
        ExternalTransitionResult comMutation;
        try
        {
            // Suspends in the order agent service, Windows services, IIS pools. Firewall and COM
            // are not mutated here; their results only record that their snapshots are durable. A
            // missing agent snapshot throws here, inside the try, so the compensation below still
            // runs.
            agentServiceTransitionEngine.Suspend(RequireAgentService(journal));
            serviceMutation = serviceTransitionEngine.Suspend(journal.WindowsServices);
            iisMutation = transitionEngine.Suspend(journal.IisPools);
            firewallMutation = Idempotent("FirewallSnapshotDurable");
            comMutation = Idempotent("ComRegistrationSnapshotDurable");
        }
        catch
        {
            // Best-effort compensation rolls back only the agent service and Windows services,
            // swallowing each failure. The journal is then marked RecoveryRequired under the Iis
            // subsystem, and the original exception is rethrown.
            try
            {
                agentServiceTransitionEngine.Rollback(RequireAgentService(journal));
            }
            catch
            {
            }
            try
            {
                serviceTransitionEngine.Rollback(journal.WindowsServices);
            }
            catch
            {
            }
            PersistRecoveryRequired(journal, command, "ExternalStateSafeStateUnproven", InstallerSubsystem.Iis);
            throw;
        }
        // Reached only when all three suspensions returned, so a Suspended journal means every
        // suspension completed.
        journal = journalStore.Save(journal with { Phase = InstallerJournalPhase.Suspended, LastOperation = "capture-suspend" });
        // Each published result is the mutation result, unless the capture for that subsystem
        // already reported NeedsAttention or RecoveryRequired.
        PublishCombined(
            command,
            journal,
            MergeCaptureAndMutation(iisCapture, iisMutation),
            MergeCaptureAndMutation(serviceCapture, serviceMutation),
            MergeCaptureAndMutation(firewallCapture, firewallMutation),
            MergeCaptureAndMutation(comCapture, comMutation));
        return InstallerExitCode.Success;
    }

    /// <summary>
    /// Creates a fresh journal that stores the current outcome as the previous one for Rollback.
    /// When CapturePrevious or Create throws InstallerJournalException, the existing journal is
    /// loaded instead. It is reused only if it is uncommitted and still Created. Any other
    /// exception type propagates.
    /// </summary>
    private InstallerJournal LoadOrCreateCreatedJournal(string journalId)
    {
        try
        {
            PreviousOutcome previousOutcome = outcomeStore.CapturePrevious();
            return journalStore.Create(journalId, previousOutcome.DetailedBase64, previousOutcome.SummaryBase64);
        }
        catch (InstallerJournalException)
        {
            // A completed preflight or suspension must not replay mutations if the caller retries.
            InstallerJournal existingJournal = journalStore.Load(journalId);
            if (existingJournal.IsCommitted || existingJournal.Phase != InstallerJournalPhase.Created)
            {
                throw new InstallerJournalException("The installer preflight journal is not reusable.");
            }
            return existingJournal;
        }
    }

    /// <summary>
    /// Like LoadOrCreateCreatedJournal, but also accepts SuspensionPrepared so an interrupted
    /// CaptureSuspend can finish. Suspended or any later phase is rejected, so suspension mutations
    /// are not replayed.
    /// </summary>
    private InstallerJournal LoadOrCreateSuspensionJournal(string journalId)
    {
        try
        {
            PreviousOutcome previousOutcome = outcomeStore.CapturePrevious();
            return journalStore.Create(journalId, previousOutcome.DetailedBase64, previousOutcome.SummaryBase64);
        }
        catch (InstallerJournalException)
        {
            InstallerJournal existingJournal = journalStore.Load(journalId);
            if (existingJournal.IsCommitted ||
                existingJournal.Phase is not (InstallerJournalPhase.Created or InstallerJournalPhase.SuspensionPrepared))
            {
                throw new InstallerJournalException("The installer suspension journal is not reusable.");
            }
            return existingJournal;
        }
    }

    /// <summary>
    /// Requires Suspended. A repeat on a Deregistered journal calls no engine and publishes
    /// AlreadyDeregistered for all four subsystems. There is no catch here: if an engine throws,
    /// the journal stays Suspended, nothing is published, and no RecoveryRequired is recorded.
    /// </summary>
    private InstallerExitCode Deregister(InstallerCommand command)
    {
        InstallerJournal journal = RequirePhase(command, InstallerJournalPhase.Suspended, InstallerJournalPhase.Deregistered);
        if (journal.Phase == InstallerJournalPhase.Deregistered)
        {
            PublishCombined(
                command,
                journal,
                Idempotent("AlreadyDeregistered"),
                Idempotent("AlreadyDeregistered"),
                Idempotent("AlreadyDeregistered"),
                Idempotent("AlreadyDeregistered"));
            return InstallerExitCode.Success;
        }
        // Order is Windows services, then exact legacy firewall rules, then IIS pools; COM is
        // reported as pending MSI ownership rather than touched.
        ExternalTransitionResult serviceMutation = serviceTransitionEngine.Deregister(journal.WindowsServices);
        ExternalTransitionResult firewallMutation = firewallTransitionEngine.RemoveExactLegacyRules(journal.FirewallRules);
        ExternalTransitionResult iisMutation = transitionEngine.Deregister(journal.IisPools);
        journal = journalStore.Save(journal with { Phase = InstallerJournalPhase.Deregistered, LastOperation = "deregister" });
        PublishCombined(command, journal, iisMutation, serviceMutation, firewallMutation, Idempotent("ComRegistrationPendingMsiOwnership"));
        return InstallerExitCode.Success;
    }

    /// <summary>
    /// Accepts Created or SuspensionPrepared directly, without a prior CaptureSuspend. It relies on
    /// snapshots already in the journal, such as those from Preflight. A Deregistered journal
    /// counts as an idempotent repeat only when SuppressTargetRestart is set, so a journal
    /// deregistered by the ordinary Deregister path is refused here.
    /// </summary>
    private InstallerExitCode UninstallDeregister(InstallerCommand command)
    {
        InstallerJournal journal = RequirePhase(
            command,
            InstallerJournalPhase.Created,
            InstallerJournalPhase.SuspensionPrepared,
            InstallerJournalPhase.Deregistered);
        if (journal.Phase == InstallerJournalPhase.Deregistered)
        {
            if (!journal.SuppressTargetRestart)
            {
                throw new InstallerJournalException("The uninstall journal does not suppress target restarts.");
            }

            PublishCombined(
                command,
                journal,
                Idempotent("AlreadyDeregisteredWithoutRestart"),
                Idempotent("AlreadyDeregisteredWithoutRestart"),
                Idempotent("AlreadyDeregisteredWithoutRestart"),
                Idempotent("AlreadyDeregisteredWithoutRestart"));
            return InstallerExitCode.Success;
        }
        // A Created journal is moved to SuspensionPrepared with SuppressTargetRestart set before
        // any mutation. A SuspensionPrepared journal must already carry the flag, which rejects
        // one left behind by an interrupted CaptureSuspend.
        if (journal.Phase == InstallerJournalPhase.Created)
        {
            journal = journalStore.Save(journal with
            {
                Phase = InstallerJournalPhase.SuspensionPrepared,
                SuppressTargetRestart = true,
                LastOperation = "uninstall-deregister-prepared"
            });
        }
        else if (!journal.SuppressTargetRestart)
        {
            throw new InstallerJournalException("The uninstall journal does not suppress target restarts.");
        }
        ExternalTransitionResult iisMutation;
        ExternalTransitionResult serviceMutation;
        ExternalTransitionResult firewallMutation;
        try
        {
            // Order is agent service, Windows services without restart, legacy firewall rules, IIS
            // pools without restart.
            agentServiceTransitionEngine.Suspend(RequireAgentService(journal));
            serviceMutation = serviceTransitionEngine.DeregisterWithoutRestart(journal.WindowsServices);
            firewallMutation = firewallTransitionEngine.RemoveExactLegacyRules(journal.FirewallRules);
            iisMutation = transitionEngine.DeregisterWithoutRestart(journal.IisPools);
        }
        catch
        {
            // Every subsystem is rolled back without restart, and each attempt runs even if an
            // earlier one failed. Any failure clears the flag, which selects the reason code: for
            // example, a throwing firewall rollback records UninstallDeregisterSafeStateUnproven
            // instead of UninstallDeregisterFailedRestored.
            bool compensationSucceeded = true;
            try
            {
                transitionEngine.RollbackWithoutRestart(journal.IisPools, journal.Selector);
            }
            catch
            {
                compensationSucceeded = false;
            }
            try
            {
                serviceTransitionEngine.RollbackWithoutRestart(journal.WindowsServices);
            }
            catch
            {
                compensationSucceeded = false;
            }
            try
            {
                firewallTransitionEngine.Rollback(journal.FirewallRules);
            }
            catch
            {
                compensationSucceeded = false;
            }
            try
            {
                agentServiceTransitionEngine.Rollback(RequireAgentService(journal));
            }
            catch
            {
                compensationSucceeded = false;
            }
            PersistRecoveryRequired(
                journal,
                command,
                compensationSucceeded ? "UninstallDeregisterFailedRestored" : "UninstallDeregisterSafeStateUnproven",
                InstallerSubsystem.Iis);
            throw;
        }
        journal = journalStore.Save(journal with
        {
            Phase = InstallerJournalPhase.Deregistered,
            LastOperation = "uninstall-deregister"
        });
        PublishCombined(command, journal, iisMutation, serviceMutation, firewallMutation, Idempotent("ComRegistrationPendingMsiOwnership"));
        return InstallerExitCode.Success;
    }

    /// <summary>
    /// Accepts Deregistered or SelectorUpdated. A Resumed journal publishes AlreadyResumed for all
    /// four subsystems without calling any engine.
    /// </summary>
    private InstallerExitCode Resume(InstallerCommand command)
    {
        InstallerJournal journal = RequirePhase(
            command,
            InstallerJournalPhase.Deregistered,
            InstallerJournalPhase.SelectorUpdated,
            InstallerJournalPhase.Resumed);
        if (journal.Phase == InstallerJournalPhase.Resumed)
        {
            PublishCombined(
                command,
                journal,
                Idempotent("AlreadyResumed"),
                Idempotent("AlreadyResumed"),
                Idempotent("AlreadyResumed"),
                Idempotent("AlreadyResumed"));
            return InstallerExitCode.Success;
        }
        ExternalTransitionResult iisMutation;
        ExternalTransitionResult serviceMutation;
        ExternalTransitionResult firewallMutation;
        ExternalTransitionResult comMutation;
        // failedSubsystem and failureReasonCode are advanced just before each step, so the catch
        // reports the step that threw. For example, a throw in ReconcileAfterRelatedProductRemoval
        // records Firewall with FirewallReconcileFailed; a missing agent snapshot records
        // CoreAgent with CoreAgentResumeFailed.
        InstallerSubsystem failedSubsystem = InstallerSubsystem.CoreAgent;
        string failureReasonCode = "CoreAgentResumeFailed";
        try
        {
            agentServiceTransitionEngine.Resume(RequireAgentService(journal));
            failedSubsystem = InstallerSubsystem.WindowsServices;
            failureReasonCode = "WindowsServicesResumeFailed";
            serviceMutation = serviceTransitionEngine.Resume(journal.WindowsServices);
            failedSubsystem = InstallerSubsystem.Firewall;
            failureReasonCode = "FirewallReconcileFailed";
            // Firewall is reconciled and COM ownership only verified before IIS pools are resumed
            // last.
            firewallMutation = firewallTransitionEngine.ReconcileAfterRelatedProductRemoval(journal.FirewallRules);
            failedSubsystem = InstallerSubsystem.ComRegistration;
            failureReasonCode = "ComRegistrationVerificationFailed";
            comMutation = comTransitionEngine.VerifyIncomingOwnership(journal.ComRegistration);
            failedSubsystem = InstallerSubsystem.Iis;
            failureReasonCode = "IisResumeFailed";
            iisMutation = transitionEngine.Resume(journal.IisPools);
        }
        catch
        {
            // RecoveryRequired is persisted before compensation here. Only the agent service
            // resume and the Windows services are compensated, each failure is swallowed, and the
            // original exception is rethrown.
            PersistRecoveryRequired(journal, command, failureReasonCode, failedSubsystem);
            try
            {
                agentServiceTransitionEngine.CompensateResume(RequireAgentService(journal));
            }
            catch
            {
            }
            try
            {
                serviceTransitionEngine.Rollback(journal.WindowsServices);
            }
            catch
            {
            }
            throw;
        }
        journal = journalStore.Save(journal with { Phase = InstallerJournalPhase.Resumed, LastOperation = "resume" });
        PublishCombined(command, journal, iisMutation, serviceMutation, firewallMutation, comMutation);
        return InstallerExitCode.Success;
    }

    /// <summary>
    /// Requires Deregistered, or SelectorUpdated for a repeat. Both paths publish through Publish,
    /// which keeps the other subsystems' entries from the same attempt's earlier outcome.
    /// </summary>
    private InstallerExitCode SelectorSwitch(InstallerCommand command)
    {
        InstallerJournal journal = RequirePhase(command, InstallerJournalPhase.Deregistered, InstallerJournalPhase.SelectorUpdated);
        // The idempotent reply and a real switch are both published under ProfilerSelector.
        if (journal.Phase == InstallerJournalPhase.SelectorUpdated)
        {
            Publish(command, journal, Idempotent("SelectorAlreadyUpdated"), InstallerSubsystem.ProfilerSelector);
            return InstallerExitCode.Success;
        }
        ExternalTransitionResult result = transitionEngine.SwitchSelector(journal.Selector);
        journal = journalStore.Save(journal with { Phase = InstallerJournalPhase.SelectorUpdated, LastOperation = "selector-switch" });
        Publish(command, journal, result, InstallerSubsystem.ProfilerSelector);
        return InstallerExitCode.Success;
    }

    /// <summary>
    /// Accepts Suspended, Deregistered or SelectorUpdated, and calls RemoveSelector every time,
    /// with no early return on a repeat. Because a Suspended journal moves straight to
    /// SelectorUpdated, Deregister is rejected afterwards, while Resume still accepts it.
    /// </summary>
    private InstallerExitCode SelectorRemove(InstallerCommand command)
    {
        InstallerJournal journal = RequirePhase(
            command,
            InstallerJournalPhase.Suspended,
            InstallerJournalPhase.Deregistered,
            InstallerJournalPhase.SelectorUpdated);
        ExternalTransitionResult result = transitionEngine.RemoveSelector(journal.Selector);
        journal = journalStore.Save(journal with { Phase = InstallerJournalPhase.SelectorUpdated, LastOperation = "selector-remove" });
        Publish(command, journal, result, InstallerSubsystem.ProfilerSelector);
        return InstallerExitCode.Success;
    }

    /// <summary>
    /// Refuses committed journals, and a RolledBack journal returns Success at once. It is the only
    /// handler that accepts a RecoveryRequired journal, since that phase is not checked here.
    /// </summary>
    private InstallerExitCode Rollback(InstallerCommand command)
    {
        InstallerJournal journal = journalStore.Load(command.JournalId);
        if (journal.IsCommitted || journal.Phase == InstallerJournalPhase.Committed)
        {
            throw new InstallerJournalException("A committed installer transaction cannot be rolled back.");
        }
        if (journal.Phase == InstallerJournalPhase.RolledBack)
        {
            return InstallerExitCode.Success;
        }
        // A Created journal has had nothing mutated, so only the previous outcome is restored
        // before marking it RolledBack.
        if (journal.Phase == InstallerJournalPhase.Created)
        {
            outcomeStore.Restore(new PreviousOutcome(journal.PreviousDetailedOutcome, journal.PreviousSummaryOutcome));
            journalStore.Save(journal with { Phase = InstallerJournalPhase.RolledBack, LastOperation = "rollback" });
            return InstallerExitCode.Success;
        }
        // Every subsystem rollback is attempted in the order IIS, agent service, Windows services,
        // firewall, COM, whatever earlier steps did. Only the first exception is kept.
        // SuppressTargetRestart, set by UninstallDeregister, selects the engines' no-restart
        // variants.
        Exception? rollbackException = null;
        try
        {
            if (!journal.SuppressTargetRestart)
            {
                transitionEngine.Rollback(journal.IisPools, journal.Selector);
            }
            else
            {
                transitionEngine.RollbackWithoutRestart(journal.IisPools, journal.Selector);
            }
        }
        catch (Exception exception)
        {
            rollbackException = exception;
        }
        try
        {
            agentServiceTransitionEngine.Rollback(RequireAgentService(journal));
        }
        catch (Exception exception)
        {
            rollbackException ??= exception;
        }
        try
        {
            if (!journal.SuppressTargetRestart)
            {
                serviceTransitionEngine.Rollback(journal.WindowsServices);
            }
            else
            {
                serviceTransitionEngine.RollbackWithoutRestart(journal.WindowsServices);
            }
        }
        catch (Exception exception)
        {
            rollbackException ??= exception;
        }
        try
        {
            firewallTransitionEngine.Rollback(journal.FirewallRules);
        }
        catch (Exception exception)
        {
            rollbackException ??= exception;
        }
        try
        {
            comTransitionEngine.Rollback(journal.ComRegistration);
        }
        catch (Exception exception)
        {
            rollbackException ??= exception;
        }
        // On any failure the outcome and the journal phase are left unchanged, so a retried
        // Rollback runs every step again.
        if (rollbackException != null)
        {
            throw new InvalidOperationException("The external state rollback could not be proven.", rollbackException);
        }
        // The outcome is restored before the journal is saved as RolledBack; if that save fails,
        // the next Rollback repeats every engine call and the restore.
        outcomeStore.Restore(new PreviousOutcome(journal.PreviousDetailedOutcome, journal.PreviousSummaryOutcome));
        journalStore.Save(journal with { Phase = InstallerJournalPhase.RolledBack, LastOperation = "rollback" });
        return InstallerExitCode.Success;
    }

    /// <summary>
    /// Commit is allowed from Suspended, Deregistered, SelectorUpdated, Resumed, or a Committed
    /// phase not yet flagged IsCommitted. When both the phase and the flag are set, it only retries
    /// deleting the journal and returns Success.
    /// </summary>
    private InstallerExitCode Commit(InstallerCommand command)
    {
        InstallerJournal journal = journalStore.Load(command.JournalId);
        if (journal.Phase == InstallerJournalPhase.Committed && journal.IsCommitted)
        {
            TryDeleteCommitted(command.JournalId);
            return InstallerExitCode.Success;
        }
        if (journal.Phase is InstallerJournalPhase.Created or InstallerJournalPhase.SuspensionPrepared or InstallerJournalPhase.RolledBack or InstallerJournalPhase.RecoveryRequired)
        {
            throw new InstallerJournalException("The installer transaction is not safe to commit.");
        }

        // The current outcome must belong to this transaction before it is published and committed.
        SanitizedInstallerOutcome currentOutcome = outcomeStore.ReadCurrent();
        if (!string.Equals(currentOutcome.AttemptId, command.JournalId, StringComparison.Ordinal))
        {
            throw new InstallerOutcomeException(
                "The installer outcome does not belong to the committing transaction.",
                new System.IO.InvalidDataException("The terminal installer outcome attempt ID is invalid."));
        }
        // The sink is notified before the journal is saved as committed; if the save then fails, a
        // retried Commit publishes to the sink again.
        outcomeEventSink.Publish(currentOutcome);
        // The stored previous outcomes are cleared because a committed journal can no longer be
        // rolled back.
        journalStore.Save(journal with
        {
            Phase = InstallerJournalPhase.Committed,
            LastOperation = "commit",
            IsCommitted = true,
            PreviousDetailedOutcome = null,
            PreviousSummaryOutcome = null
        });
        TryDeleteCommitted(command.JournalId);
        return InstallerExitCode.Success;
    }

    /// <summary>
    /// A committed journal is rejected whatever its phase. RecoveryRequired is never passed in by
    /// any caller, so forward operations cannot continue past a recorded failure.
    /// </summary>
    private InstallerJournal RequirePhase(InstallerCommand command, params InstallerJournalPhase[] allowedPhases)
    {
        InstallerJournal journal = journalStore.Load(command.JournalId);
        if (journal.IsCommitted || !allowedPhases.Contains(journal.Phase))
        {
            throw new InstallerJournalException("The installer operation is invalid for the journal phase.");
        }
        return journal;
    }

    /// <summary>
    /// Publishes one subsystem's result while carrying over the other entries from the current
    /// outcome when it belongs to the same journal.
    /// </summary>
    private void Publish(
        InstallerCommand command,
        InstallerJournal journal,
        ExternalTransitionResult result,
        InstallerSubsystem subsystem = InstallerSubsystem.Iis)
    {
        // The Iis subsystem goes through ToIisOutcome; any other subsystem copies the result's
        // fields directly.
        InstallerSubsystemOutcome subsystemOutcome = subsystem == InstallerSubsystem.Iis
            ? result.ToIisOutcome()
            : new InstallerSubsystemOutcome(
                subsystem,
                result.State,
                result.ReasonCode,
                result.Retryable,
                result.RemediationId,
                result.AffectedCount);
        // The list always starts with a CoreAgent entry. It is the given result when that
        // subsystem is CoreAgent, otherwise a fixed Configured CoreAgent entry, and in that case
        // the given result is appended last.
        List<InstallerSubsystemOutcome> subsystems = new();
        if (subsystem == InstallerSubsystem.CoreAgent)
        {
            subsystems.Add(subsystemOutcome);
        }
        else
        {
            // Multi-subsystem subcommands own only one subsystem per invocation. Preserve any
            // existing outcomes from a previous exact command while replacing this one subsystem.
            subsystems.Add(new InstallerSubsystemOutcome(
                InstallerSubsystem.CoreAgent,
                InstallerOverallState.Configured,
                "CoreAgentInstalled",
                false,
                "None",
                1));
        }
        try
        {
            SanitizedInstallerOutcome previousOutcome = outcomeStore.ReadCurrent();
            // Previous entries are reused only for the same attempt ID. For example, a
            // SelectorSwitch after CaptureSuspend yields CoreAgent, Iis, WindowsServices,
            // Firewall, ComRegistration, then the new ProfilerSelector; if the current outcome
            // belongs to another attempt, the result holds just CoreAgent and ProfilerSelector.
            if (string.Equals(previousOutcome.AttemptId, command.JournalId, StringComparison.Ordinal))
            {
                subsystems.AddRange(previousOutcome.Subsystems.Where(previousSubsystem =>
                    previousSubsystem.Subsystem != InstallerSubsystem.CoreAgent &&
                    previousSubsystem.Subsystem != subsystem));
            }
        }
        catch (InstallerOutcomeException)
        {
            // Absent or corrupt prior status files do not prevent publishing this subsystem.
        }
        if (subsystem != InstallerSubsystem.CoreAgent)
        {
            subsystems.Add(subsystemOutcome);
        }
        // The overall state is aggregated over every entry, carried-over ones included, so an
        // older NeedsAttention entry still holds the overall state at NeedsAttention.
        outcomeStore.Publish(new DetailedInstallerOutcome
        {
            Operation = OperationName(command.Operation),
            TimestampUtc = DateTimeOffset.UtcNow,
            AttemptId = command.JournalId,
            OverallState = AggregateState(subsystems.Select(item => item.State)),
            JournalIntegrity = journal.Integrity,
            Subsystems = subsystems
        });
    }

    /// <summary>
    /// Replaces the whole outcome with six entries and does not read the previous outcome. The
    /// CoreAgent and ProfilerSelector entries are constants, and the overall state is aggregated
    /// from the four passed results only.
    /// </summary>
    private void PublishCombined(
        InstallerCommand command,
        InstallerJournal journal,
        ExternalTransitionResult iis,
        ExternalTransitionResult services,
        ExternalTransitionResult firewall,
        ExternalTransitionResult comRegistration)
    {
        InstallerOverallState overall = AggregateState(new[] { iis.State, services.State, firewall.State, comRegistration.State });
        outcomeStore.Publish(new DetailedInstallerOutcome
        {
            Operation = OperationName(command.Operation),
            TimestampUtc = DateTimeOffset.UtcNow,
            AttemptId = command.JournalId,
            OverallState = overall,
            JournalIntegrity = journal.Integrity,
            Subsystems = new[]
            {
                new InstallerSubsystemOutcome(
                    InstallerSubsystem.CoreAgent,
                    InstallerOverallState.Configured,
                    "CoreAgentInstalled",
                    false,
                    "None",
                    1),
                iis.ToIisOutcome(),
                new InstallerSubsystemOutcome(
                    InstallerSubsystem.WindowsServices,
                    services.State,
                    services.ReasonCode,
                    services.Retryable,
                    services.RemediationId,
                    services.AffectedCount),
                new InstallerSubsystemOutcome(
                    InstallerSubsystem.ProfilerSelector,
                    InstallerOverallState.Configured,
                    "SelectorAvailable",
                    false,
                    "None",
                    2),
                new InstallerSubsystemOutcome(
                    InstallerSubsystem.Firewall,
                    firewall.State,
                    firewall.ReasonCode,
                    firewall.Retryable,
                    firewall.RemediationId,
                    firewall.AffectedCount),
                new InstallerSubsystemOutcome(
                    InstallerSubsystem.ComRegistration,
                    comRegistration.State,
                    comRegistration.ReasonCode,
                    comRegistration.Retryable,
                    comRegistration.RemediationId,
                    comRegistration.AffectedCount)
            }
        });
    }

    /// <summary>
    /// Saves the journal as RecoveryRequired with the current operation's name. It then publishes a
    /// retryable RecoveryRequired entry with remediation RepairRequired for the given subsystem,
    /// merged by Publish with the attempt's other entries, so the overall state becomes
    /// RecoveryRequired.
    /// </summary>
    private void PersistRecoveryRequired(
        InstallerJournal journal,
        InstallerCommand command,
        string reasonCode,
        InstallerSubsystem subsystem = InstallerSubsystem.Iis)
    {
        try
        {
            journal = journalStore.Save(journal with
            {
                Phase = InstallerJournalPhase.RecoveryRequired,
                LastOperation = OperationName(command.Operation)
            });
            Publish(command, journal, new ExternalTransitionResult(
                InstallerOverallState.RecoveryRequired,
                reasonCode,
                Retryable: true,
                "RepairRequired",
                0), subsystem);
        }
        catch
        {
            // Preserve the original failure. Its recovery journal, when this also succeeded,
            // remains the authoritative local repair signal.
        }
    }

    /// <summary>
    /// Called only once the journal is saved, or already stored, as committed.
    /// </summary>
    private void TryDeleteCommitted(string journalId)
    {
        try
        {
            journalStore.DeleteCommitted(journalId);
        }
        catch
        {
            // A committed transaction is already authoritative. Keep the retained
            // journal for a later retry/diagnostic rather than falsely reporting commit failure.
        }
    }

    /// <summary>
    /// A capture that reported NeedsAttention or RecoveryRequired wins over the mutation, and its
    /// IisPools list is dropped from the published copy. For example, a capture with
    /// IisTargetsDeferred is published as is, and the suspension result is discarded.
    /// </summary>
    private static ExternalTransitionResult MergeCaptureAndMutation(ExternalTransitionResult capture, ExternalTransitionResult mutation)
    {
        return capture.State is InstallerOverallState.NeedsAttention or InstallerOverallState.RecoveryRequired
            ? capture with { IisPools = null }
            : mutation;
    }

    /// <summary>
    /// AffectedCount is the total number of snapshots, not the deferred count. For example, 3 pools
    /// with 1 deferred give NeedsAttention, IisTargetsDeferred, retryable, DrainAndRepair, 3. With
    /// 0 pools the result is NotApplicable, and 2 pools with none deferred give Unknown with
    /// Captured.
    /// </summary>
    private static ExternalTransitionResult CaptureIisResult(IReadOnlyList<IisPoolSnapshot> snapshots, SelectorSnapshot? selector)
    {
        int deferredCount = snapshots.Count(snapshot => snapshot.DeferredManualDrain);
        return new ExternalTransitionResult(
            deferredCount == 0 ? (snapshots.Count == 0 ? InstallerOverallState.NotApplicable : InstallerOverallState.Unknown) : InstallerOverallState.NeedsAttention,
            deferredCount == 0 ? "Captured" : "IisTargetsDeferred",
            deferredCount != 0,
            deferredCount == 0 ? "CompleteTransition" : "DrainAndRepair",
            snapshots.Count,
            snapshots,
            selector);
    }

    /// <summary>
    /// Same rules as the IIS result, counting snapshots flagged Deferred; the snapshots fill the
    /// WindowsServices position, with no IisPools or selector.
    /// </summary>
    private static ExternalTransitionResult CaptureServiceResult(IReadOnlyList<WindowsServiceSnapshot> snapshots)
    {
        int deferredCount = snapshots.Count(snapshot => snapshot.Deferred);
        return new ExternalTransitionResult(
            deferredCount == 0 ? (snapshots.Count == 0 ? InstallerOverallState.NotApplicable : InstallerOverallState.Unknown) : InstallerOverallState.NeedsAttention,
            deferredCount == 0 ? "WindowsServicesCaptured" : "WindowsServiceTargetsDeferred",
            deferredCount != 0,
            deferredCount == 0 ? "CompleteTransition" : "ReviewServiceAndRepair",
            snapshots.Count,
            null,
            null,
            snapshots);
    }

    /// <summary>
    /// Only SameNameModified rules count as changed. An unchanged capture reports Configured rather
    /// than Unknown, for example 2 rules with none modified give Configured, FirewallCaptured, 2.
    /// </summary>
    private static ExternalTransitionResult CaptureFirewallResult(IReadOnlyList<FirewallRuleSnapshot> snapshots)
    {
        int modifiedCount = snapshots.Count(snapshot => snapshot.Ownership == FirewallRuleOwnership.SameNameModified);
        return new ExternalTransitionResult(
            modifiedCount == 0 ? (snapshots.Count == 0 ? InstallerOverallState.NotApplicable : InstallerOverallState.Configured) : InstallerOverallState.NeedsAttention,
            modifiedCount == 0 ? "FirewallCaptured" : "FirewallOwnershipChanged",
            modifiedCount != 0,
            modifiedCount == 0 ? "None" : "InspectFirewallRules",
            snapshots.Count,
            null,
            null,
            null,
            snapshots);
    }

    /// <summary>
    /// Never retryable, and AffectedCount counts only values that existed; for example 4 snapshots
    /// of which none existed give NotApplicable with a count of 0.
    /// </summary>
    private static ExternalTransitionResult CaptureComResult(IReadOnlyList<ComRegistryValueSnapshot> snapshots)
    {
        int existedCount = snapshots.Count(snapshot => snapshot.Existed);
        return new ExternalTransitionResult(
            existedCount == 0 ? InstallerOverallState.NotApplicable : InstallerOverallState.Configured,
            "ComRegistrationCaptured",
            false,
            "None",
            existedCount,
            null,
            null,
            null,
            null,
            snapshots);
    }

    /// <summary>
    /// Every mutating handler and every rollback path needs the agent snapshot; a journal without
    /// one throws InstallerJournalException here.
    /// </summary>
    private static ElrolixAgentServiceSnapshot RequireAgentService(InstallerJournal journal)
    {
        return journal.AgentService ?? throw new InstallerJournalException("The Agent service transaction snapshot is missing.");
    }

    /// <summary>
    /// Used for idempotent repeats and for subsystems an operation leaves untouched: Configured,
    /// not retryable, remediation None, count 0.
    /// </summary>
    private static ExternalTransitionResult Idempotent(string reasonCode)
    {
        return new ExternalTransitionResult(
            InstallerOverallState.Configured,
            reasonCode,
            false,
            "None",
            0);
    }

    /// <summary>
    /// Priority is RecoveryRequired, then NeedsAttention, then Configured. Otherwise the result is
    /// NotApplicable only when every state is NotApplicable. For example, [NotApplicable, Unknown]
    /// gives Unknown, [Configured, Unknown] gives Configured, and an empty sequence gives
    /// NotApplicable.
    /// </summary>
    private static InstallerOverallState AggregateState(IEnumerable<InstallerOverallState> states)
    {
        InstallerOverallState[] values = states.ToArray();
        if (values.Contains(InstallerOverallState.RecoveryRequired))
        {
            return InstallerOverallState.RecoveryRequired;
        }
        if (values.Contains(InstallerOverallState.NeedsAttention))
        {
            return InstallerOverallState.NeedsAttention;
        }
        if (values.Contains(InstallerOverallState.Configured))
        {
            return InstallerOverallState.Configured;
        }
        return values.All(state => state == InstallerOverallState.NotApplicable)
            ? InstallerOverallState.NotApplicable
            : InstallerOverallState.Unknown;
    }

    /// <summary>
    /// These names are stored in published outcomes and, through PersistRecoveryRequired, in the
    /// journal's LastOperation; an unlisted operation throws ArgumentOutOfRangeException.
    /// </summary>
    private static string OperationName(InstallerOperation operation)
    {
        return operation switch
        {
            InstallerOperation.Preflight => "preflight",
            InstallerOperation.CaptureSuspend => "capture-suspend",
            InstallerOperation.Deregister => "deregister",
            InstallerOperation.UninstallDeregister => "uninstall-deregister",
            InstallerOperation.UninstallRollback => "uninstall-rollback",
            InstallerOperation.Resume => "resume",
            InstallerOperation.Rollback => "rollback",
            InstallerOperation.Commit => "commit",
            InstallerOperation.SelectorSwitch => "selector-switch",
            InstallerOperation.SelectorRemove => "selector-remove",
            _ => throw new ArgumentOutOfRangeException(nameof(operation))
        };
    }
}
