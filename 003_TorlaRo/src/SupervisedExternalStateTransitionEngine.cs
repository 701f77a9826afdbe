namespace TorlaRo;

/// <summary>
/// The coordinator's IIS and selector engine: IIS transitions run in a supervised worker process
/// (IisWorkerProtocol), selector transitions in this process. Capture adds the selector snapshot
/// to the IIS result, so the journal holds both.
/// </summary>
internal sealed class SupervisedExternalStateTransitionEngine : IExternalStateTransitionEngine
{
    private readonly ProfilerSelectorTransitionEngine selector;
    private readonly string keyRoot;

    /// <summary>
    /// The workers load their keys from keyRoot, the coordinator's own key root.
    /// </summary>
    public SupervisedExternalStateTransitionEngine(ProfilerSelectorTransitionEngine selector, string keyRoot)
    {
        this.selector = selector;
        this.keyRoot = keyRoot;
    }

    public ExternalTransitionResult Capture()
    {
        ExternalTransitionResult iis = IisWorkerProtocol.Invoke(IisWorkerProtocol.Operation.Capture, [], keyRoot);
        return iis with { Selector = selector.Capture() };
    }

    public ExternalTransitionResult Suspend(IReadOnlyList<IisPoolSnapshot> snapshots) =>
        IisWorkerProtocol.Invoke(IisWorkerProtocol.Operation.Suspend, snapshots, keyRoot);

    public ExternalTransitionResult Deregister(IReadOnlyList<IisPoolSnapshot> snapshots) =>
        IisWorkerProtocol.Invoke(IisWorkerProtocol.Operation.Deregister, snapshots, keyRoot);

    public ExternalTransitionResult DeregisterWithoutRestart(IReadOnlyList<IisPoolSnapshot> snapshots) =>
        IisWorkerProtocol.Invoke(IisWorkerProtocol.Operation.DeregisterWithoutRestart, snapshots, keyRoot);

    public ExternalTransitionResult Resume(IReadOnlyList<IisPoolSnapshot> snapshots) =>
        IisWorkerProtocol.Invoke(IisWorkerProtocol.Operation.Resume, snapshots, keyRoot);

    public ExternalTransitionResult Rollback(IReadOnlyList<IisPoolSnapshot> snapshots, SelectorSnapshot? selectorSnapshot) =>
        RollbackBoth(IisWorkerProtocol.Operation.Rollback, snapshots, selectorSnapshot);

    public ExternalTransitionResult RollbackWithoutRestart(IReadOnlyList<IisPoolSnapshot> snapshots, SelectorSnapshot? selectorSnapshot) =>
        RollbackBoth(IisWorkerProtocol.Operation.RollbackWithoutRestart, snapshots, selectorSnapshot);

    public ExternalTransitionResult SwitchSelector(SelectorSnapshot? snapshot) =>
        selector.Switch(RequireSelector(snapshot));

    public ExternalTransitionResult RemoveSelector(SelectorSnapshot? snapshot) =>
        selector.Remove(RequireSelector(snapshot));

    private ExternalTransitionResult RollbackBoth(
        IisWorkerProtocol.Operation operation,
        IReadOnlyList<IisPoolSnapshot> snapshots,
        SelectorSnapshot? selectorSnapshot)
    {
        // The selector is restored even when the pools fail, so both are attempted. A journal
        // without a selector snapshot never had its selector changed, so there is nothing to
        // restore.
        try
        {
            return IisWorkerProtocol.Invoke(operation, snapshots, keyRoot);
        }
        finally
        {
            if (selectorSnapshot is not null)
            {
                selector.Restore(selectorSnapshot);
            }
        }
    }

    private static SelectorSnapshot RequireSelector(SelectorSnapshot? snapshot) =>
        snapshot ?? throw new InvalidDataException("The profiler selector snapshot is missing.");
}
