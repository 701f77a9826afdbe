namespace TorlaRo;

/// <summary>
/// Remediation identifiers written into outcomes; the values are the same literals the other
/// engines use.
/// </summary>
internal static class InstallerRecoveryAction
{
    public const string None = "None";
    public const string CompleteTransition = "CompleteTransition";
    public const string DrainAndRepair = "DrainAndRepair";
}
