/*
 * Immutable record describing one service: name, identity hash, run and stop flags, numeric codes,
 * paths, architecture, runtime family, a deferral flag with its reason, and owned environment
 * values.
 */
namespace TorlaRo;

internal sealed record WindowsServiceSnapshot
{
    public string ServiceName { get; init; } = string.Empty;
    public string IdentityHash { get; init; } = string.Empty;
    public bool WasRunning { get; init; }
    public bool CanStop { get; init; }
    public uint ServiceType { get; init; }
    public uint StartType { get; init; }
    public string AccountName { get; init; } = string.Empty;
    public string BinaryPath { get; init; } = string.Empty;
    public string TargetPath { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the other strings, this and DotnetRoot are nullable, so they can hold null instead of
    /// an empty string.
    /// </summary>
    public string? RuntimeConfigPath { get; init; }
    public string? DotnetRoot { get; init; }
    public TargetArchitecture Architecture { get; init; }
    public IisRuntimeFamily RuntimeFamily { get; init; }
    public bool Deferred { get; init; }
    public string DeferredReason { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list, so it can be enumerated without a null check. Record equality
    /// compares this list by reference, not by its contents.
    /// </summary>
    public IReadOnlyList<OwnedEnvironmentValue> OwnedEnvironment { get; init; } = [];
    public string ConfigurationAuthentication { get; init; } = string.Empty;
}
