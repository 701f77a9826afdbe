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
    return (int)HelperExitCode.InvalidUsage;
}

// Journal and outcome failures map to their own exit codes; any other exception becomes
// UnexpectedFailure with its type and message on stderr.
try
{
    var roots = InstallerDataRoots.ForCurrentMachine();
    InstallerOperationCoordinator coordinator = InstallerOperationCoordinator.Create(roots);
    return (int)coordinator.Execute(command);
}
catch (InstallerJournalException)
{
    Console.Error.WriteLine("The installer transaction journal is invalid.");
    return (int)HelperExitCode.InvalidState;
}
catch (InstallerOutcomeException)
{
    Console.Error.WriteLine("The installer outcome could not be persisted safely.");
    return (int)HelperExitCode.OutcomeFailure;
}
catch (Exception ex)
{
    Console.Error.WriteLine(
        $"The installer helper could not prove a safe state: {ex.GetType().Name}: {ex.Message}");
    return (int)HelperExitCode.UnexpectedFailure;
}
