namespace TorlaRo;

/// <summary>
/// Machine-wide folders the installer helper keeps its keys, transaction journals and outcomes in.
/// The detailed outcome stays private; only the summary outcome is readable by everyone.
/// </summary>
internal sealed record InstallerDataRoots(
    string KeyRoot,
    string TransactionRoot,
    string DetailedOutcomeRoot,
    string SummaryOutcomeRoot)
{
    public static InstallerDataRoots ForCurrentMachine()
    {
        string programData = StandInWindowsHost.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (string.IsNullOrEmpty(programData))
        {
            throw new InvalidOperationException("The machine-wide installer data root is unavailable.");
        }

        string root = Path.Combine(programData, "Elrolix", "Installer");
        return new InstallerDataRoots(
            Path.Combine(root, "Keys"),
            Path.Combine(root, "Transactions"),
            Path.Combine(root, "Outcomes", "Detailed"),
            Path.Combine(root, "Outcomes", "Summary"));
    }
}
