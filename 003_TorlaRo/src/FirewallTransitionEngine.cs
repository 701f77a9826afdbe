/*
 * Decides which of three named firewall rules belong to an old installation, and moves them
 * through capture, removal, reconciliation and rollback. Capture reads each inventory rule through
 * the IFirewallRulePolicy, labels it an exact default or a same-name modified rule, and seals it
 * with a SHA-256 fingerprint. The later calls take those snapshots back and re-check them in
 * Validate. They then compare each live rule with its snapshot before adding or removing it. The
 * name-to-path inventory and the policy are fixed at construction and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TorlaRo;

internal sealed class FirewallTransitionEngine : IFirewallTransitionEngine
{
  /// <summary>
  /// Uses the Windows Firewall policy and the inventory built under the machine's Program Files
  /// folder.
  /// </summary>
  public FirewallTransitionEngine()
    : this(new WindowsFirewallRulePolicy(), LegacyInventory())
  {
  }

  /// <summary>
  /// Copies the inventory into a new ordinal dictionary. Throws unless it has exactly three
  /// entries, each with a non-blank name and a fully qualified path.
  /// </summary>
  internal FirewallTransitionEngine(
    IFirewallRulePolicy policy,
    IReadOnlyDictionary<string, string> inventory)
  {
    this.policy = policy;
    this.inventory =
      new Dictionary<string, string>(inventory, StringComparer.Ordinal);

    if (
      this.inventory.Count != 3
      || this.inventory.Keys.Any(string.IsNullOrWhiteSpace)
      || this.inventory.Values.Any(
        path => !Path.IsPathFullyQualified(path)))
    {
      throw new InvalidDataException("The legacy firewall inventory is invalid.");
    }
  }

  /// <summary>
  /// Visits names in ordinal order, so the snapshot list comes out in the same order on every run.
  /// Rules missing from the policy are left out of the list.
  /// </summary>
  public ExternalTransitionResult Capture()
  {
    var snapshots = new List<FirewallRuleSnapshot>();

    foreach (var item in inventory.OrderBy(
      item => item.Key,
      StringComparer.Ordinal))
    {
      var rule = policy.TryGet(item.Key);

      if (rule is null)
      {
        continue;
      }

      var ownership = IsExactLegacyDefault(rule, item.Value)
        ? FirewallRuleOwnership.ExactLegacyDefault
        : FirewallRuleOwnership.SameNameModified;

      // Ownership is not among the hashed fields, so setting it does not change the fingerprint.
      snapshots.Add(Seal(rule with { Ownership = ownership }));
    }

    var modified = snapshots.Count(
      snapshot => snapshot.Ownership
        == FirewallRuleOwnership.SameNameModified);

    // None modified and none found gives NotApplicable; none modified but some found gives
    // Configured; any modified gives NeedsAttention with a retryable flag and an inspect action.
    return new ExternalTransitionResult(
      modified == 0
        ? snapshots.Count == 0
          ? InstallerOverallState.NotApplicable
          : InstallerOverallState.Configured
        : InstallerOverallState.NeedsAttention,
      modified == 0 ? "FirewallCaptured" : "FirewallOwnershipChanged",
      modified > 0,
      modified == 0 ? "None" : "InspectFirewallRules",
      snapshots.Count,
      null,
      null,
      null,
      snapshots,
      null);
  }

  /// <summary>
  /// Removes a live rule only when its snapshot was an exact default and its fingerprint is
  /// unchanged. Every other live inventory rule, including one with no snapshot, counts as
  /// retained, and absent rules are ignored. Example: two unchanged defaults and one modified rule
  /// give changed 2, retained 1 and NeedsAttention.
  /// </summary>
  public ExternalTransitionResult RemoveExactLegacyRules(
    IReadOnlyList<FirewallRuleSnapshot> snapshots)
  {
    var validated = Validate(snapshots);
    var changed = 0;
    var retained = 0;

    foreach (var item in inventory)
    {
      var current = policy.TryGet(item.Key);

      if (current is null)
      {
        continue;
      }

      var snapshot = validated.GetValueOrDefault(item.Key);

      if (snapshot is not null
        && snapshot.Ownership == FirewallRuleOwnership.ExactLegacyDefault
        && FingerprintsEqual(
          snapshot.Fingerprint,
          Seal(current).Fingerprint))
      {
        policy.Remove(item.Key);
        changed++;
      }
      else
      {
        retained++;
      }
    }

    return MutationResult(
      changed,
      retained,
      "LegacyFirewallRulesRemoved",
      "FirewallOwnershipChanged");
  }

  /// <summary>
  /// With no snapshot, a live exact default is removed and any other live rule is retained. With an
  /// exact-default snapshot, the live rule is removed only if unchanged. With a modified snapshot,
  /// a missing rule is re-added and a differing one retained; an unchanged one is left alone and
  /// not counted.
  /// </summary>
  public ExternalTransitionResult ReconcileAfterRelatedProductRemoval(
    IReadOnlyList<FirewallRuleSnapshot> snapshots)
  {
    var validated = Validate(snapshots);
    var changed = 0;
    var retained = 0;

    foreach (var item in inventory)
    {
      var snapshot = validated.GetValueOrDefault(item.Key);
      var current = policy.TryGet(item.Key);

      if (snapshot is null)
      {
        if (current is not null && IsExactLegacyDefault(current, item.Value))
        {
          policy.Remove(item.Key);
          changed++;
        }
        else if (current is not null)
        {
          retained++;
        }

        continue;
      }

      if (snapshot.Ownership == FirewallRuleOwnership.ExactLegacyDefault)
      {
        if (
          current is not null
          && FingerprintsEqual(
            snapshot.Fingerprint,
            Seal(current).Fingerprint))
        {
          policy.Remove(item.Key);
          changed++;
        }
        else if (current is not null)
        {
          retained++;
        }

        continue;
      }

      if (current is null)
      {
        // Unseal clears the fingerprint and resets ownership; the Add in WindowsFirewallRulePolicy
        // reads neither field.
        policy.Add(Unseal(snapshot));
        changed++;
      }
      else if (
        !FingerprintsEqual(
          snapshot.Fingerprint,
          Seal(current).Fingerprint))
      {
        retained++;
      }
    }

    return MutationResult(
      changed,
      retained,
      "LegacyFirewallStateReconciled",
      "FirewallOwnershipChanged");
  }

  /// <summary>
  /// A live rule with no snapshot is removed if it is an exact default, a captured rule that has
  /// vanished is added back, and a matching rule is left alone. Any live rule that differs from
  /// what was captured throws. Changes made for names visited before the throw are not reverted by
  /// this method.
  /// </summary>
  public ExternalTransitionResult Rollback(
    IReadOnlyList<FirewallRuleSnapshot> snapshots)
  {
    var validated = Validate(snapshots);
    var changed = 0;

    foreach (var item in inventory)
    {
      var snapshot = validated.GetValueOrDefault(item.Key);
      var current = policy.TryGet(item.Key);

      if (snapshot is null)
      {
        if (current is null)
        {
          continue;
        }

        if (!IsExactLegacyDefault(current, item.Value))
        {
          throw new InvalidOperationException(
            "A firewall rule changed after the installer snapshot.");
        }

        policy.Remove(item.Key);
        changed++;
      }
      else if (
        current is null
        || !FingerprintsEqual(
          snapshot.Fingerprint,
          Seal(current).Fingerprint))
      {
        if (current is not null)
        {
          throw new InvalidOperationException(
            "A firewall rule changed after the installer snapshot.");
        }

        policy.Add(Unseal(snapshot));
        changed++;
      }
    }

    // Reports Configured with the change count whenever nothing threw, including when the count is
    // zero.
    return new ExternalTransitionResult(
      InstallerOverallState.Configured,
      "FirewallStateRolledBack",
      false,
      "None",
      changed,
      null,
      null,
      null,
      null,
      null);
  }

  /// <summary>
  /// Clears any incoming fingerprint, then stores the hash of the remaining fields. Resealing a
  /// sealed snapshot gives the same value.
  /// </summary>
  internal static FirewallRuleSnapshot Seal(FirewallRuleSnapshot rule)
  {
    var unsealed = rule with { Fingerprint = string.Empty };

    return unsealed with { Fingerprint = Fingerprint(unsealed) };
  }

  /// <summary>
  /// Rejects the whole list if it has more entries than the inventory (e.g. four against three) or
  /// repeats a name. Returns the snapshots keyed by ordinal name.
  /// </summary>
  private IReadOnlyDictionary<string, FirewallRuleSnapshot> Validate(
    IReadOnlyList<FirewallRuleSnapshot> snapshots)
  {
    if (
      snapshots.Count > inventory.Count
      || snapshots.Select(snapshot => snapshot.Name).Distinct(
        StringComparer.Ordinal).Count() != snapshots.Count)
    {
      throw new InvalidDataException(
        "The firewall snapshot contains duplicate or surplus rules.");
    }

    var result = new Dictionary<string, FirewallRuleSnapshot>(
      StringComparer.Ordinal);

    foreach (var snapshot in snapshots)
    {
      var unsealed = snapshot with { Fingerprint = string.Empty };

      // Each snapshot must name an inventory rule and carry a fingerprint equal to the recomputed
      // one. The last test parses as (Ownership == ExactLegacyDefault) !=
      // IsExactLegacyDefault(...), so it fails when the recorded ownership disagrees with the
      // recomputed one.
      if (
        !inventory.ContainsKey(snapshot.Name)
        || snapshot.Fingerprint.Length != 64
        || !FingerprintsEqual(
          snapshot.Fingerprint,
          Fingerprint(unsealed))
        || snapshot.Ownership == FirewallRuleOwnership.ExactLegacyDefault
          != IsExactLegacyDefault(
            snapshot,
            inventory[snapshot.Name]))
      {
        throw new InvalidDataException(
          "The firewall snapshot failed ownership validation.");
      }

      result.Add(snapshot.Name, snapshot);
    }

    return result;
  }

  /// <summary>
  /// Gives policy.Add a copy with an empty fingerprint and ExactLegacyDefault ownership.
  /// </summary>
  private static FirewallRuleSnapshot Unseal(
    FirewallRuleSnapshot snapshot)
  {
    return snapshot with
    {
      Ownership = FirewallRuleOwnership.ExactLegacyDefault,
      Fingerprint = string.Empty
    };
  }

  /// <summary>
  /// The rule must have the expected normalized application path and no description, service,
  /// ports, ICMP list, interfaces or grouping. It must also use any protocol, cover all addresses,
  /// interface types and profiles, and be inbound, enabled, allow, without edge traversal. The name
  /// is not compared; callers pair rule and path by name.
  /// </summary>
  private static bool IsExactLegacyDefault(
    FirewallRuleSnapshot rule,
    string expectedApplication)
  {
    return
      PathsEqual(rule.ApplicationName, expectedApplication)
      && string.IsNullOrEmpty(rule.Description)
      && string.IsNullOrEmpty(rule.ServiceName)
      && rule.Protocol == ProtocolAny
      && string.IsNullOrEmpty(rule.LocalPorts)
      && string.IsNullOrEmpty(rule.RemotePorts)
      && IsAll(rule.LocalAddresses)
      && IsAll(rule.RemoteAddresses)
      && string.IsNullOrEmpty(rule.IcmpTypesAndCodes)
      && rule.Direction == DirectionInbound
      && rule.Interfaces.Count == 0
      && IsAll(rule.InterfaceTypes)
      && rule.Enabled
      && string.IsNullOrEmpty(rule.Grouping)
      && rule.Profiles == ProfilesAll
      && !rule.EdgeTraversal
      && rule.Action == ActionAllow;
  }

  /// <summary>
  /// Any retained rule turns the result into NeedsAttention with an inspect action instead of the
  /// success reason.
  /// </summary>
  private static ExternalTransitionResult MutationResult(
    int changed,
    int retained,
    string successReason,
    string retainedReason)
  {
    return new ExternalTransitionResult(
      retained == 0
        ? InstallerOverallState.Configured
        : InstallerOverallState.NeedsAttention,
      retained == 0 ? successReason : retainedReason,
      retained > 0,
      retained == 0 ? "None" : "InspectFirewallRules",
      changed,
      null,
      null,
      null,
      null,
      null);
  }

  /// <summary>
  /// BinaryWriter writes each string length-prefixed in UTF-8 without a byte-order mark. The
  /// SHA-256 comes back as 64 lowercase hex characters. Ownership and Fingerprint are not written.
  /// </summary>
  private static string Fingerprint(FirewallRuleSnapshot rule)
  {
    using var stream = new MemoryStream();
    using var writer = new BinaryWriter(
      stream,
      new UTF8Encoding(false),
      leaveOpen: true);

    writer.Write(rule.Name);
    writer.Write(rule.Description);
    writer.Write(NormalizePath(rule.ApplicationName));
    writer.Write(rule.ServiceName);
    writer.Write(rule.Protocol);
    writer.Write(rule.LocalPorts);
    writer.Write(rule.RemotePorts);
    writer.Write(rule.LocalAddresses);
    writer.Write(rule.RemoteAddresses);
    writer.Write(rule.IcmpTypesAndCodes);
    writer.Write(rule.Direction);

    // Sorting makes the same interfaces in another order hash alike.
    foreach (var item in rule.Interfaces.OrderBy(
      value => value, StringComparer.Ordinal))
    {
      writer.Write(item);
    }

    writer.Write(rule.InterfaceTypes);
    writer.Write(rule.Enabled);
    writer.Write(rule.Grouping);
    writer.Write(rule.Profiles);
    writer.Write(rule.EdgeTraversal);
    writer.Write(rule.Action);

    return Convert.ToHexString(SHA256.HashData(
      stream.ToArray())).ToLowerInvariant();
  }

  /// <summary>
  /// Both strings must be 64 characters; they are decoded and compared in fixed time. Non-hex text
  /// raises FormatException, which counts as not equal.
  /// </summary>
  private static bool FingerprintsEqual(string left, string right)
  {
    try
    {
      return left.Length == 64
        && right.Length == 64
        && CryptographicOperations.FixedTimeEquals(
          Convert.FromHexString(left),
          Convert.FromHexString(right));
    }
    catch (FormatException)
    {
      return false;
    }
  }

  /// <summary>
  /// Accepts "*" exactly or "All" in any case.
  /// </summary>
  private static bool IsAll(string value)
  {
    return string.Equals(value, "*", StringComparison.Ordinal)
      || string.Equals(
        value,
        "All",
        StringComparison.OrdinalIgnoreCase);
  }

  private static bool PathsEqual(string left, string right)
  {
    return string.Equals(
      NormalizePath(left),
      NormalizePath(right),
      StringComparison.Ordinal);
  }

  /// <summary>
  /// Blank input becomes empty. Otherwise variables are expanded, the path is made absolute,
  /// trailing separators are trimmed and the result is upper-cased. So a lowercase path with a
  /// trailing separator equals its uppercase form without one.
  /// </summary>
  private static string NormalizePath(string path)
  {
    return string.IsNullOrWhiteSpace(path)
      ? string.Empty
      : Path.GetFullPath(
          Environment.ExpandEnvironmentVariables(path))
        .TrimEnd(
          Path.DirectorySeparatorChar,
          Path.AltDirectorySeparatorChar)
        .ToUpperInvariant();
  }

  /// <summary>
  /// Roots the three entries under programFiles when it is given, else under Program Files; throws
  /// if that root is blank.
  /// </summary>
  internal static IReadOnlyDictionary<string, string> LegacyInventory(string? programFiles = null)
  {
    programFiles ??= Environment.GetFolderPath(
      Environment.SpecialFolder.ProgramFiles);

    if (string.IsNullOrWhiteSpace(programFiles))
    {
      throw new InvalidOperationException(
        "The legacy firewall application root is unavailable.");
    }

    var root = Path.Combine(
      programFiles,
      "Elrolix",
      "ElrolixAgent");

    return new Dictionary<string, string>(StringComparer.Ordinal)
    {
      ["Elrolix APM Agent"] = Path.Combine(root, "ElrolixAgent.exe"),
      ["Elrolix Profiler Configuration"] = Path.Combine(
        root,
        "ElrolixConfigurationUtil.exe"),
      ["Elrolix CLI"] = Path.Combine(root, "rgc.exe")
    };
  }

  private readonly IFirewallRulePolicy policy;
  private readonly IReadOnlyDictionary<string, string> inventory;
  /// <summary>
  /// Values IsExactLegacyDefault requires of a default rule.
  /// </summary>
  private const int ProtocolAny = 256;
  private const int DirectionInbound = 1;
  private const int ProfilesAll = 0x7fffffff;
  private const int ActionAllow = 1;
}
