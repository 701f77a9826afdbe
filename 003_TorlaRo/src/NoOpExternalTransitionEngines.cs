using System;
using System.Collections.Generic;

namespace TorlaRo;

internal sealed class NoOpComRegistrationTransitionEngine
  : IComRegistrationTransitionEngine
{
  public ExternalTransitionResult Capture()
  {
    return Result();
  }

  public ExternalTransitionResult VerifyIncomingOwnership(
    IReadOnlyList<ComRegistryValueSnapshot> snapshots)
  {
    return Result();
  }

  public ExternalTransitionResult Rollback(
    IReadOnlyList<ComRegistryValueSnapshot> snapshots)
  {
    return Result();
  }

  private static ExternalTransitionResult Result()
  {
    return new ExternalTransitionResult(
      InstallerOverallState.NotApplicable,
      "ComRegistrationNotApplicable",
      false,
      "None",
      0,
      null,
      null,
      null,
      null,
      Array.Empty<ComRegistryValueSnapshot>());
  }
}

internal sealed class NoOpFirewallTransitionEngine : IFirewallTransitionEngine
{
  public ExternalTransitionResult Capture()
  {
    return Result();
  }

  public ExternalTransitionResult RemoveExactLegacyRules(
    IReadOnlyList<FirewallRuleSnapshot> snapshots)
  {
    return Result();
  }

  public ExternalTransitionResult ReconcileAfterRelatedProductRemoval(
    IReadOnlyList<FirewallRuleSnapshot> snapshots)
  {
    return Result();
  }

  public ExternalTransitionResult Rollback(
    IReadOnlyList<FirewallRuleSnapshot> snapshots)
  {
    return Result();
  }

  private static ExternalTransitionResult Result()
  {
    return new ExternalTransitionResult(
      InstallerOverallState.NotApplicable,
      "FirewallNotApplicable",
      false,
      "None",
      0,
      null,
      null,
      null,
      Array.Empty<FirewallRuleSnapshot>(),
      null);
  }
}
