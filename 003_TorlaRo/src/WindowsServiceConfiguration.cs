namespace TorlaRo;

/// <summary>
/// The part of a service's control-manager configuration the engines check: ServiceType and
/// StartType carry the raw SERVICE_* values, AccountName the start name (for example
/// "LocalSystem"), BinaryPath the unexpanded command line, and LaunchProtected whether the service
/// starts as a protected process.
/// </summary>
internal sealed record WindowsServiceConfiguration(
    uint ServiceType,
    uint StartType,
    string AccountName,
    string BinaryPath,
    bool LaunchProtected);
