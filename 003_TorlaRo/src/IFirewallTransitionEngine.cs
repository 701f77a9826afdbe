/*
 * Declares the four firewall operations the installer drives: capture, default-rule removal,
 * reconciliation and rollback.
 */
using System.Collections.Generic;

namespace TorlaRo;

internal interface IFirewallTransitionEngine
{
  ExternalTransitionResult Capture();

  ExternalTransitionResult RemoveExactLegacyRules(
    IReadOnlyList<FirewallRuleSnapshot> snapshots);

  ExternalTransitionResult ReconcileAfterRelatedProductRemoval(
    IReadOnlyList<FirewallRuleSnapshot> snapshots);

  ExternalTransitionResult Rollback(IReadOnlyList<FirewallRuleSnapshot> snapshots);
}
