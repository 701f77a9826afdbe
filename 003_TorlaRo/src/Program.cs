using TorlaRo;

// Worker invocations are recognized before command parsing, because their arguments are not the
// two-argument operation form and would otherwise fail as invalid usage.
if (IisWorkerProtocol.IsWorkerInvocation(args))
{
    return IisWorkerProtocol.RunWorker(args);
}

if (!InstallerCommandParser.TryParse(args, out InstallerCommand? command))
{
    Console.Error.WriteLine("The installer helper command is invalid.");
    return (int)InstallerExitCode.InvalidCommand;
}

// Journal and outcome failures map to their own exit codes; any other exception becomes
// UnsafeState with its type and message on stderr.
try
{
    var roots = InstallerDataRoots.ForCurrentMachine();
    InstallerOperationCoordinator coordinator = InstallerOperationCoordinator.Create(roots);
    return (int)coordinator.Execute(command);
}
catch (InstallerJournalException)
{
    Console.Error.WriteLine("The installer transaction journal is invalid.");
    return (int)InstallerExitCode.InvalidJournal;
}
catch (InstallerOutcomeException)
{
    Console.Error.WriteLine("The installer outcome could not be persisted safely.");
    return (int)InstallerExitCode.OutcomePersistenceFailure;
}
catch (Exception ex)
{
    Console.Error.WriteLine(
        $"The installer helper could not prove a safe state: {ex.GetType().Name}: {ex.Message}");
    return (int)InstallerExitCode.UnsafeState;
}
