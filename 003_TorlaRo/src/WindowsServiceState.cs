namespace TorlaRo;

/// <summary>
/// IsRunning is true in every state but stopped, pending states included; CanStop is true when the
/// service currently accepts a stop control.
/// </summary>
internal sealed record WindowsServiceState(bool IsRunning, bool CanStop);
