namespace TorlaRo;

/// <summary>
/// Canonicalizes paths the installer reads or writes and rejects anything that is not a local,
/// ordinary file or directory. Every rejection is an IOException, so callers that defer a target
/// on I/O failure treat a rejected path the same way.
/// </summary>
internal static class InstallerPathGuard
{
    /// <summary>
    /// Returns the full path of an existing regular file on a local volume; links, directories,
    /// network and device paths are rejected.
    /// </summary>
    public static string ValidateLocalOrdinaryFile(string path)
    {
        string fullPath = Canonicalize(path);
        FileInfo file = new(fullPath);
        if (!file.Exists)
        {
            throw new FileNotFoundException("An installer file is missing.", fullPath);
        }
        if ((file.Attributes & (FileAttributes.ReparsePoint | FileAttributes.Device | FileAttributes.Directory)) != 0)
        {
            throw new IOException("An installer file is not an ordinary local file.");
        }
        return fullPath;
    }

    /// <summary>
    /// Returns the full path of a local directory without a trailing separator. A missing
    /// directory is accepted unless mustExist is set; an existing one must not be a link.
    /// </summary>
    public static string ValidateRoot(string path, bool mustExist)
    {
        string fullPath = Path.TrimEndingDirectorySeparator(Canonicalize(path));
        DirectoryInfo directory = new(fullPath);
        if (!directory.Exists)
        {
            if (mustExist)
            {
                throw new DirectoryNotFoundException("An installer directory is missing.");
            }
            return fullPath;
        }
        if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("An installer directory is not an ordinary local directory.");
        }
        return fullPath;
    }

    private static string Canonicalize(string path)
    {
        // Relative paths would resolve against the current directory, and UNC or device paths
        // (\\server\share, \\?\, \\.\) reach beyond the local volumes.
        if (string.IsNullOrWhiteSpace(path)
            || path.IndexOf('\0') >= 0
            || !Path.IsPathFullyQualified(path)
            || path.StartsWith(@"\\", StringComparison.Ordinal)
            || path.StartsWith("//", StringComparison.Ordinal))
        {
            throw new IOException("An installer path is not a fully qualified local path.");
        }
        string fullPath = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows()
            && new DriveInfo(Path.GetPathRoot(fullPath)!).DriveType is DriveType.Network or DriveType.NoRootDirectory)
        {
            throw new IOException("An installer path is not on a local volume.");
        }
        return fullPath;
    }
}
