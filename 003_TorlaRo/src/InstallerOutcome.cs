/*
 * Records an installer run's result: one entry per subsystem with its state, reason, retry flag,
 * remediation id and affected count, inside a detailed record that adds product identity,
 * operation, timestamp, attempt id and overall state.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace TorlaRo;

internal sealed record InstallerSubsystemOutcome(
    InstallerSubsystem Subsystem,
    InstallerOverallState State,
    string ReasonCode,
    bool Retryable,
    string RemediationId,
    int AffectedCount);

internal sealed record DetailedInstallerOutcome
{
    public int SchemaVersion { get; init; } = 1;
    public string ProductCode { get; init; } = InstallerProductIdentity.ProductCode;
    public string ProductVersion { get; init; } = InstallerProductIdentity.Version;
    public string Operation { get; init; } = string.Empty;
    public DateTimeOffset TimestampUtc { get; init; }
    public string AttemptId { get; init; } = string.Empty;
    public InstallerOverallState OverallState { get; init; }
    /// <summary>
    /// This defaults to an empty array, so it is never null unless set that way.
    /// </summary>
    public IReadOnlyList<InstallerSubsystemOutcome> Subsystems { get; init; } =
        Array.Empty<InstallerSubsystemOutcome>();
    public string JournalIntegrity { get; init; } = string.Empty;
    public string Authentication { get; init; } = string.Empty;
}
