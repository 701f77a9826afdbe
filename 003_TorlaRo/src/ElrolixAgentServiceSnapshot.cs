/*
 * Immutable record of one service's observed state: existence, run and stop flags, numeric type
 * and start codes, and account, path and authentication strings that default to empty.
 */
namespace TorlaRo;

internal sealed record ElrolixAgentServiceSnapshot
{
    public bool Existed { get; init; }
    public bool WasRunning { get; init; }
    public bool CanStop { get; init; }
    public uint ServiceType { get; init; }
    public uint StartType { get; init; }
    public string AccountName { get; init; } = string.Empty;
    public string BinaryPath { get; init; } = string.Empty;
    public string ExecutablePath { get; init; } = string.Empty;
    public string ConfigurationAuthentication { get; init; } = string.Empty;
}
