namespace TorlaRo;

/// <summary>
/// Where profiled targets find the profiler and the startup hook. The paths go through the
/// profiler's "latest" selector links, so the installed version can change without rewriting any
/// target's environment.
/// </summary>
internal sealed record InstallerTargetLayout(
    string ProfilerX64Path,
    string ProfilerX86Path,
    string StartupHookPath)
{
    public static InstallerTargetLayout ForCurrentMachine(string? programFiles = null, string? programFilesX86 = null)
    {
        programFiles ??= Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        programFilesX86 ??= Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // An empty folder path would give relative profiler paths, so construction fails instead.
        if (string.IsNullOrWhiteSpace(programFiles) || string.IsNullOrWhiteSpace(programFilesX86))
        {
            throw new InvalidOperationException("The profiler installation roots are unavailable.");
        }
        string x64Latest = Path.Combine(programFiles, "Elrolix", "ElrolixProfiler", "latest");
        string x86Latest = Path.Combine(programFilesX86, "Elrolix", "ElrolixProfiler", "latest");
        return new InstallerTargetLayout(
            Path.Combine(x64Latest, "x64", "ElrolixProfiler.dll"),
            Path.Combine(x86Latest, "x86", "ElrolixProfiler.dll"),
            Path.Combine(x64Latest, "ElrolixProfiler.StartupHook.dll"));
    }
}
