/*
 * Implements the COM registration, firewall, agent service, Windows service and outcome-sink
 * interfaces with bodies that change nothing. Each result-returning engine ignores its arguments
 * and returns one fixed NotApplicable result. That result carries the engine's own reason code, no
 * retry, action None, zero changes and an empty snapshot array of its own kind. The agent service
 * engine returns a new default snapshot from Capture and does nothing in its other methods. The
 * sink discards each outcome.
 */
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

  /// <summary>
  /// The empty ComRegistryValueSnapshot array goes in the tenth argument, the slot where the
  /// firewall results put null.
  /// </summary>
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

  /// <summary>
  /// The empty firewall snapshot array goes in the ninth argument, the same slot where
  /// FirewallTransitionEngine.Capture passes its list.
  /// </summary>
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

internal sealed class NoOpElrolixAgentServiceTransitionEngine
  : IElrolixAgentServiceTransitionEngine
{
  /// <summary>
  /// Returns a new default snapshot on each call; the other methods never read it.
  /// </summary>
  public ElrolixAgentServiceSnapshot Capture()
  {
    return new ElrolixAgentServiceSnapshot();
  }

  public void Suspend(ElrolixAgentServiceSnapshot snapshot)
  {
  }

  public void Resume(ElrolixAgentServiceSnapshot snapshot)
  {
  }

  public void CompensateResume(ElrolixAgentServiceSnapshot snapshot)
  {
  }

  public void Rollback(ElrolixAgentServiceSnapshot snapshot)
  {
  }
}

internal sealed class NoOpWindowsServiceTransitionEngine
  : IWindowsServiceTransitionEngine
{
  public ExternalTransitionResult Capture()
  {
    return Result();
  }

  public ExternalTransitionResult Suspend(
    IReadOnlyList<WindowsServiceSnapshot> snapshots)
  {
    return Result();
  }

  public ExternalTransitionResult Deregister(
    IReadOnlyList<WindowsServiceSnapshot> snapshots)
  {
    return Result();
  }

  public ExternalTransitionResult DeregisterWithoutRestart(
    IReadOnlyList<WindowsServiceSnapshot> snapshots)
  {
    return Result();
  }

  public ExternalTransitionResult Resume(
    IReadOnlyList<WindowsServiceSnapshot> snapshots)
  {
    return Result();
  }

  public ExternalTransitionResult Rollback(
    IReadOnlyList<WindowsServiceSnapshot> snapshots)
  {
    return Result();
  }

  public ExternalTransitionResult RollbackWithoutRestart(
    IReadOnlyList<WindowsServiceSnapshot> snapshots)
  {
    return Result();
  }

  /// <summary>
  /// Its empty WindowsServiceSnapshot array goes in the eighth argument.
  /// </summary>
  private static ExternalTransitionResult Result()
  {
    return new ExternalTransitionResult(
      InstallerOverallState.NotApplicable,
      "WindowsServicesNotApplicable",
      false,
      "None",
      0,
      null,
      null,
      Array.Empty<WindowsServiceSnapshot>(),
      null,
      null);
  }
}

internal sealed class NoOpInstallerOutcomeEventSink : IInstallerOutcomeEventSink
{
  /// <summary>
  /// Drops the outcome without storing or forwarding it.
  /// </summary>
  public void Publish(SanitizedInstallerOutcome outcome)
  {
  }
}
