/*
 * Reads, adds and removes Windows Firewall rules by name through the late-bound COM policy object.
 * The constructor creates the policy once and keeps its rules collection, which every later call
 * uses. TryGet copies a live rule into a FirewallRuleSnapshot, turning null strings into empty
 * ones and the interface variant into a string list. It returns null when the rule is not found.
 * Add maps a snapshot back onto a new rule object and never reads Ownership or Fingerprint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace TorlaRo;

internal sealed class WindowsFirewallRulePolicy : IFirewallRulePolicy
{
  public WindowsFirewallRulePolicy()
  {
    // Throws if the policy class cannot be resolved or created.
    rules = CreateComObject<INetFwPolicy2>(PolicyClassId).Rules;
  }

  /// <summary>
  /// Only the not-found HResult on a COMException or FileNotFoundException means the rule is
  /// absent; any other failure propagates to the caller.
  /// </summary>
  public FirewallRuleSnapshot? TryGet(string name)
  {
    try
    {
      return Capture(rules.Item(name));
    }
    catch (Exception exception)
      when ((exception is COMException || exception is FileNotFoundException)
        && exception.HResult == FileNotFoundHResult)
    {
      return null;
    }
  }

  public void Add(FirewallRuleSnapshot rule)
  {
    var created = CreateComObject<INetFwRule>(RuleClassId);

    created.Name = rule.Name;
    // Empty strings are skipped rather than assigned, so those properties keep whatever value the
    // new rule object starts with.
    if (!string.IsNullOrEmpty(rule.Description))
    {
      created.Description = rule.Description;
    }
    if (!string.IsNullOrEmpty(rule.ApplicationName))
    {
      created.ApplicationName = rule.ApplicationName;
    }
    if (!string.IsNullOrEmpty(rule.ServiceName))
    {
      created.ServiceName = rule.ServiceName;
    }
    created.Protocol = rule.Protocol;
    if (!string.IsNullOrEmpty(rule.LocalPorts))
    {
      created.LocalPorts = rule.LocalPorts;
    }
    if (!string.IsNullOrEmpty(rule.RemotePorts))
    {
      created.RemotePorts = rule.RemotePorts;
    }
    if (!string.IsNullOrEmpty(rule.LocalAddresses))
    {
      created.LocalAddresses = rule.LocalAddresses;
    }
    if (!string.IsNullOrEmpty(rule.RemoteAddresses))
    {
      created.RemoteAddresses = rule.RemoteAddresses;
    }
    if (!string.IsNullOrEmpty(rule.IcmpTypesAndCodes))
    {
      created.IcmpTypesAndCodes = rule.IcmpTypesAndCodes;
    }
    created.Direction = rule.Direction;
    // An empty list is written as null, which ReadInterfaces turns back into an empty list on the
    // next read.
    created.Interfaces = rule.Interfaces.Count == 0
      ? null
      : rule.Interfaces.ToArray();
    if (!string.IsNullOrEmpty(rule.InterfaceTypes))
    {
      created.InterfaceTypes = rule.InterfaceTypes;
    }
    created.Enabled = rule.Enabled;
    if (!string.IsNullOrEmpty(rule.Grouping))
    {
      created.Grouping = rule.Grouping;
    }
    created.Profiles = rule.Profiles;
    created.EdgeTraversal = rule.EdgeTraversal;
    created.Action = rule.Action;
    // The rule joins the policy only here, after all its properties are set.
    rules.Add(created);
  }

  public void Remove(string name)
  {
    rules.Remove(name);
  }

  /// <summary>
  /// Empty strings replace nulls. This keeps every string writable by the engine's BinaryWriter and
  /// lets IsNullOrEmpty checks treat a missing value and an empty one alike.
  /// </summary>
  private static FirewallRuleSnapshot Capture(INetFwRule rule)
  {
    return new FirewallRuleSnapshot
    {
      Name = rule.Name,
      Description = NullToEmpty(rule.Description),
      ApplicationName = NullToEmpty(rule.ApplicationName),
      ServiceName = NullToEmpty(rule.ServiceName),
      Protocol = rule.Protocol,
      LocalPorts = NullToEmpty(rule.LocalPorts),
      RemotePorts = NullToEmpty(rule.RemotePorts),
      LocalAddresses = NullToEmpty(rule.LocalAddresses),
      RemoteAddresses = NullToEmpty(rule.RemoteAddresses),
      IcmpTypesAndCodes = NullToEmpty(rule.IcmpTypesAndCodes),
      Direction = rule.Direction,
      Interfaces = ReadInterfaces(rule.Interfaces),
      InterfaceTypes = NullToEmpty(rule.InterfaceTypes),
      Enabled = rule.Enabled,
      Grouping = NullToEmpty(rule.Grouping),
      Profiles = rule.Profiles,
      EdgeTraversal = rule.EdgeTraversal,
      Action = rule.Action
    };
  }

  /// <summary>
  /// Accepts null, a single string, a string array, or an object array whose null items become
  /// empty strings. Any other shape throws InvalidDataException.
  /// </summary>
  private static IReadOnlyList<string> ReadInterfaces(object? value)
  {
    return value switch
    {
      null => Array.Empty<string>(),
      string text => new[] { text },
      string[] items => items,
      object[] items => items.Select(item => item?.ToString() ?? string.Empty).ToArray(),
      _ => throw new InvalidDataException(
        "The firewall rule contains an unsupported interface list.")
    };
  }

  /// <summary>
  /// With throwOnError, GetTypeFromCLSID reports an unknown class itself; the null checks turn a
  /// null type or instance into InvalidOperationException.
  /// </summary>
  private static T CreateComObject<T>(Guid classId)
  {
    Type type = Type.GetTypeFromCLSID(classId, throwOnError: true)
      ?? throw new InvalidOperationException(
        "The Windows Firewall API is unavailable.");

    return (T)(Activator.CreateInstance(type)
      ?? throw new InvalidOperationException(
        "The Windows Firewall API could not be initialized."));
  }

  private static string NullToEmpty(string? value)
  {
    return value ?? string.Empty;
  }

  /// <summary>
  /// Live collection from the policy object, used by TryGet, Add and Remove.
  /// </summary>
  private readonly INetFwRules rules;
  private const int FileNotFoundHResult = unchecked((int)0x80070002);
  private static readonly Guid PolicyClassId = new(
    "E2B3C97F-6AE1-41AC-817A-F6F92166D7DD");
  private static readonly Guid RuleClassId = new(
    "2C5BC43E-3369-4C33-AB0C-BE9469677AF4");

  /// <summary>
  /// Only the members this class calls are declared. Calls go through IDispatch by DispId, so
  /// member order here does not matter.
  /// </summary>
  [ComImport]
  [Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  private interface INetFwPolicy2
  {
    [DispId(7)]
    INetFwRules Rules { get; }
  }

  [ComImport]
  [Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009")]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  private interface INetFwRules
  {
    [DispId(2)]
    void Add(INetFwRule rule);

    [DispId(3)]
    void Remove([MarshalAs(UnmanagedType.BStr)] string name);

    [DispId(4)]
    INetFwRule Item([MarshalAs(UnmanagedType.BStr)] string name);
  }

  [ComImport]
  [Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  private interface INetFwRule
  {
    [DispId(1)]
    string Name { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(2)]
    string Description { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(3)]
    string ApplicationName { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(4)]
    string ServiceName { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(5)]
    int Protocol { get; set; }

    [DispId(6)]
    string LocalPorts { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(7)]
    string RemotePorts { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(8)]
    string LocalAddresses { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(9)]
    string RemoteAddresses { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(10)]
    string IcmpTypesAndCodes { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(11)]
    int Direction { get; set; }

    /// <summary>
    /// Typed as object because the value arrives as a variant whose shapes ReadInterfaces sorts
    /// out.
    /// </summary>
    [DispId(12)]
    object? Interfaces { get; set; }

    [DispId(13)]
    string InterfaceTypes { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(14)]
    bool Enabled { get; set; }

    [DispId(15)]
    string Grouping { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(16)]
    int Profiles { get; set; }

    [DispId(17)]
    bool EdgeTraversal { get; set; }

    [DispId(18)]
    int Action { get; set; }
  }
}
