// Stand-in for the Windows file ACLs that protect the installer's data, used only off Windows: Unix
// file modes instead. Private is owner only (folders 0700, files 0600); PublicRead lets others read
// (folders 0755, files 0644). As WindowsInstallerFileProtector does, it refuses a missing path or a
// link, and validation refuses a mode wider than the profile allows.
namespace TorlaRo;

internal sealed class StandInFileProtector : IInstallerFileProtector
{
    private const UnixFileMode PrivateFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    private const UnixFileMode PrivateDirectory = PrivateFile | UnixFileMode.UserExecute;

    private const UnixFileMode PublicReadFile = PrivateFile | UnixFileMode.GroupRead | UnixFileMode.OtherRead;

    private const UnixFileMode PublicReadDirectory =
        PublicReadFile | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;

    public void ProtectDirectory(string path, InstallerAccessProfile profile) =>
        RequireOrdinary(new DirectoryInfo(path)).UnixFileMode = DirectoryMode(profile);

    public void ProtectFile(string path, InstallerAccessProfile profile) =>
        RequireOrdinary(new FileInfo(path)).UnixFileMode = FileMode(profile);

    public void ValidateDirectory(string path, InstallerAccessProfile profile) =>
        Validate(RequireOrdinary(new DirectoryInfo(path)), DirectoryMode(profile));

    public void ValidateFile(string path, InstallerAccessProfile profile) =>
        Validate(RequireOrdinary(new FileInfo(path)), FileMode(profile));

    private static void Validate(FileSystemInfo entry, UnixFileMode allowed)
    {
        if ((entry.UnixFileMode & ~allowed) != 0)
        {
            throw new UnauthorizedAccessException("An installer path is open to more users than its profile allows.");
        }
    }

    /// <summary>
    /// An existing folder or file of the expected kind that is not a symbolic link, so neither
    /// protection nor validation follows a link elsewhere.
    /// </summary>
    private static FileSystemInfo RequireOrdinary(FileSystemInfo entry)
    {
        if (entry.LinkTarget is not null)
        {
            throw new UnauthorizedAccessException("An installer path is a symbolic link.");
        }

        if (!entry.Exists)
        {
            throw new FileNotFoundException("An installer path is missing.", entry.FullName);
        }

        return entry;
    }

    private static UnixFileMode FileMode(InstallerAccessProfile profile) =>
        profile == InstallerAccessProfile.PublicRead ? PublicReadFile : PrivateFile;

    private static UnixFileMode DirectoryMode(InstallerAccessProfile profile) =>
        profile == InstallerAccessProfile.PublicRead ? PublicReadDirectory : PrivateDirectory;
}
