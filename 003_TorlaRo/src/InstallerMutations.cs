/*
 * Defines data records that hold captured state for firewall rules, registry values under a
 * registry view and per-architecture selector links, plus an exception type for journal errors.
 * Properties are init-only, so values are fixed once an initializer or with-expression finishes.
 * String and list properties default to empty rather than null.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Microsoft.Web.Administration;
using RegistryView = Microsoft.Win32.RegistryView;
using RegistryKey = Microsoft.Win32.RegistryKey;

namespace TorlaRo;

/// <summary>
/// Protocol, Direction, Profiles and Action are raw integers rather than enums, so each is zero
/// when not set.
/// </summary>
internal sealed record FirewallRuleSnapshot
{
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string ApplicationName { get; init; } = string.Empty;
    public string ServiceName { get; init; } = string.Empty;
    public int Protocol { get; init; }
    public string LocalPorts { get; init; } = string.Empty;
    public string RemotePorts { get; init; } = string.Empty;
    public string LocalAddresses { get; init; } = string.Empty;
    public string RemoteAddresses { get; init; } = string.Empty;
    public string IcmpTypesAndCodes { get; init; } = string.Empty;
    public int Direction { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two snapshots with equal interface names
    /// held in separate lists are not equal.
    /// </summary>
    public IReadOnlyList<string> Interfaces { get; init; } = [];
    public string InterfaceTypes { get; init; } = string.Empty;
    public bool Enabled { get; init; }
    public string Grouping { get; init; } = string.Empty;
    public int Profiles { get; init; }
    public bool EdgeTraversal { get; init; }
    public int Action { get; init; }
    public FirewallRuleOwnership Ownership { get; init; }
    public string Fingerprint { get; init; } = string.Empty;
}

internal sealed record ComRegistryValueSnapshot
{
    public InstallerRegistryView View { get; init; }
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Existed records absence apart from the other fields, which default to empty either way.
    /// </summary>
    public bool Existed { get; init; }
    public InstallerRegistryValueKind Kind { get; init; }
    public IReadOnlyList<string> StringValues { get; init; } = [];
    public string BinaryBase64 { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, so an unset integer stays distinct from zero.
    /// </summary>
    public long? IntegerValue { get; init; }
}

internal sealed record SelectorSnapshot(IReadOnlyList<SelectorLinkSnapshot> Links);

/// <summary>
/// Positional record whose constructor parameters become init-only properties in this order.
/// </summary>
internal sealed record SelectorLinkSnapshot(
    string Architecture,
    bool Existed,
    string Target,
    string InstalledTarget);

/// <summary>
/// Sealed exception that carries a message and, optionally, the underlying cause.
/// </summary>
internal sealed class InstallerJournalException : Exception
{
    public InstallerJournalException(string message)
        : base(message)
    {
    }

    public InstallerJournalException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
