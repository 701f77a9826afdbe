/*
 * Defines the interfaces through which the installer reaches external state: the registry,
 * firewall rules, IIS pools and the profiler selector, Windows services, the agent service, file
 * protection, outcome publishing and secret protection. Each transition engine pairs a Capture
 * method with steps that receive recorded snapshots as arguments, so suspend, deregister, resume
 * and rollback act on state passed in by the caller. All results are returned as
 * ExternalTransitionResult, except for the agent service engine.
 */
using System.Diagnostics.CodeAnalysis;

namespace TorlaRo;

internal interface IInstallerRegistryStore
{
    /// <summary>
    /// Read returns a snapshot for a view, key and name. Write takes only a snapshot, with no
    /// separate location arguments, so a value returned by Read can be passed straight to Write.
    /// </summary>
    ComRegistryValueSnapshot Read(InstallerRegistryView view, string key, string name);
    void Write(ComRegistryValueSnapshot value);
    void Delete(InstallerRegistryView view, string key, string name);
}

internal interface IFirewallRulePolicy
{
    /// <summary>
    /// The return type is nullable, so callers must handle a null result.
    /// </summary>
    FirewallRuleSnapshot? TryGet(string name);
    void Add(FirewallRuleSnapshot rule);
    void Remove(string name);
}

internal enum FirewallRuleOwnership
{
    ExactLegacyDefault,
    SameNameModified
}

internal interface IComRegistrationTransitionEngine
{
    ExternalTransitionResult Capture();
    ExternalTransitionResult VerifyIncomingOwnership(IReadOnlyList<ComRegistryValueSnapshot> snapshots);
    ExternalTransitionResult Rollback(IReadOnlyList<ComRegistryValueSnapshot> snapshots);
}

internal interface IExternalStateTransitionEngine
{
    ExternalTransitionResult Capture();
    ExternalTransitionResult Suspend(IReadOnlyList<IisPoolSnapshot> snapshots);
    ExternalTransitionResult Deregister(IReadOnlyList<IisPoolSnapshot> snapshots);
    ExternalTransitionResult DeregisterWithoutRestart(IReadOnlyList<IisPoolSnapshot> snapshots);
    ExternalTransitionResult Resume(IReadOnlyList<IisPoolSnapshot> snapshots);
    /// <summary>
    /// The selector snapshot is nullable here, in RollbackWithoutRestart, and in both selector
    /// methods, so these calls must accept a missing selector.
    /// </summary>
    ExternalTransitionResult Rollback(IReadOnlyList<IisPoolSnapshot> snapshots, SelectorSnapshot? selectorSnapshot);
    ExternalTransitionResult RollbackWithoutRestart(IReadOnlyList<IisPoolSnapshot> snapshots, SelectorSnapshot? selectorSnapshot);
    ExternalTransitionResult SwitchSelector(SelectorSnapshot? snapshot);
    ExternalTransitionResult RemoveSelector(SelectorSnapshot? snapshot);
}

internal interface IWindowsServiceTransitionEngine
{
    ExternalTransitionResult Capture();
    ExternalTransitionResult Suspend(IReadOnlyList<WindowsServiceSnapshot> snapshots);
    ExternalTransitionResult Deregister(IReadOnlyList<WindowsServiceSnapshot> snapshots);
    ExternalTransitionResult DeregisterWithoutRestart(IReadOnlyList<WindowsServiceSnapshot> snapshots);
    ExternalTransitionResult Resume(IReadOnlyList<WindowsServiceSnapshot> snapshots);
    ExternalTransitionResult Rollback(IReadOnlyList<WindowsServiceSnapshot> snapshots);
    ExternalTransitionResult RollbackWithoutRestart(IReadOnlyList<WindowsServiceSnapshot> snapshots);
}

internal interface IElrolixAgentServiceNativeApi
{
    /// <summary>
    /// With NotNullWhen(true), both outputs are non-null whenever the method returns true. After a
    /// false result, callers must treat either output as possibly null.
    /// </summary>
    bool TryQuery([NotNullWhen(true)] out WindowsServiceConfiguration? configuration, [NotNullWhen(true)] out WindowsServiceState? state);
    void Stop(TimeSpan timeout);
    void Start(TimeSpan timeout);
}

/// <summary>
/// Unlike the other engines, Capture returns the snapshot type directly and the transition methods
/// return void, so failures cannot be reported through an ExternalTransitionResult.
/// </summary>
internal interface IElrolixAgentServiceTransitionEngine
{
    ElrolixAgentServiceSnapshot Capture();
    void Suspend(ElrolixAgentServiceSnapshot snapshot);
    void Resume(ElrolixAgentServiceSnapshot snapshot);
    void CompensateResume(ElrolixAgentServiceSnapshot snapshot);
    void Rollback(ElrolixAgentServiceSnapshot snapshot);
}

internal interface IInstallerFileProtector
{
    void ProtectDirectory(string path, InstallerAccessProfile profile);
    void ProtectFile(string path, InstallerAccessProfile profile);
    void ValidateDirectory(string path, InstallerAccessProfile profile);
    void ValidateFile(string path, InstallerAccessProfile profile);
}

internal interface IInstallerOutcomeEventSink
{
    void Publish(SanitizedInstallerOutcome outcome);
}

internal interface IInstallerSecretProtector
{
    ProtectedInstallerValue Protect(string value, string purpose);
    string Unprotect(ProtectedInstallerValue value, string purpose);
}
