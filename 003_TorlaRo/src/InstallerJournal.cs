/*
 * Immutable records making up an installer journal: a versioned header with phase, last operation
 * and commit flag, plus snapshot lists of IIS pools, Windows services, firewall rules and COM
 * registry values. Properties are init-only, so updates produce new copies through
 * with-expressions, and list properties default to empty collections, never null.
 */
namespace TorlaRo;

internal sealed record InstallerJournal
{
    /// <summary>
    /// Defaults to 1 when an initializer omits it.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    public string JournalId { get; init; } = string.Empty;

    /// <summary>
    /// Unless set, the product fields take their values from InstallerProductIdentity.
    /// </summary>
    public string ProductCode { get; init; } = InstallerProductIdentity.ProductCode;

    public string ProductVersion { get; init; } = InstallerProductIdentity.Version;

    public DateTimeOffset CreatedUtc { get; init; }

    public DateTimeOffset UpdatedUtc { get; init; }

    public InstallerJournalPhase Phase { get; init; }

    public string LastOperation { get; init; } = string.Empty;

    public bool IsCommitted { get; init; }

    public bool SuppressTargetRestart { get; init; }

    public string? PreviousDetailedOutcome { get; init; }

    public string? PreviousSummaryOutcome { get; init; }

    public IReadOnlyList<IisPoolSnapshot> IisPools { get; init; } = [];

    public IReadOnlyList<WindowsServiceSnapshot> WindowsServices { get; init; } = [];

    /// <summary>
    /// Null when no snapshot is set, unlike the list properties.
    /// </summary>
    public ElrolixAgentServiceSnapshot? AgentService { get; init; }

    public IReadOnlyList<FirewallRuleSnapshot> FirewallRules { get; init; } = [];

    public IReadOnlyList<ComRegistryValueSnapshot> ComRegistration { get; init; } = [];

    public SelectorSnapshot? Selector { get; init; }

    public string Integrity { get; init; } = string.Empty;
}

internal sealed record IisPoolSnapshot
{
    public string PoolName { get; init; } = string.Empty;

    public string IdentityHash { get; init; } = string.Empty;

    public bool WasRunning { get; init; }

    public bool DisallowOverlappingRotation { get; init; }

    public bool Is32Bit { get; init; }

    public bool RapidFailProtection { get; init; }

    public string StartMode { get; init; } = string.Empty;

    public long ShutdownTimeLimitSeconds { get; init; }

    public bool DeferredManualDrain { get; init; }

    public IisRuntimeFamily RuntimeFamily { get; init; }

    public IReadOnlyList<OwnedEnvironmentValue> OwnedEnvironment { get; init; } = [];

    public string ConfigurationAuthentication { get; init; } = string.Empty;
}

/// <summary>
/// Positional record: the constructor takes the values in this order, and equality compares all
/// four.
/// </summary>
internal sealed record OwnedEnvironmentValue(
    string Name,
    bool Existed,
    ProtectedInstallerValue? ProtectedValue,
    int OriginalIndex);
