/*
 * Carries the outcome of an external transition: overall state, reason, retry flag, remediation
 * id, affected count and optional captured snapshots of the touched items.
 */
namespace TorlaRo;

internal sealed record ExternalTransitionResult(
    InstallerOverallState State,
    string ReasonCode,
    bool Retryable,
    string RemediationId,
    int AffectedCount,
    IReadOnlyList<IisPoolSnapshot>? IisPools = null,
    SelectorSnapshot? Selector = null,
    IReadOnlyList<WindowsServiceSnapshot>? WindowsServices = null,
    IReadOnlyList<FirewallRuleSnapshot>? FirewallRules = null,
    IReadOnlyList<ComRegistryValueSnapshot>? ComRegistration = null)
{
    /// <summary>
    /// Builds an IIS subsystem outcome from the status fields only; every snapshot list is dropped.
    /// </summary>
    public InstallerSubsystemOutcome ToIisOutcome() =>
        new(
            InstallerSubsystem.Iis,
            State,
            ReasonCode,
            Retryable,
            RemediationId,
            AffectedCount);
}
