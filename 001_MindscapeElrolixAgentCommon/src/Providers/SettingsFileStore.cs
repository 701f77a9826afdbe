/*
 * Reads and writes settings files by bare file name inside one fixed local root directory. Every
 * path goes through GetFilePath, which rejects names that are not a single plain file name, paths
 * that leave the root, and roots or targets on network locations or passing through reparse
 * points. A save writes the whole content to a temporary file in the root, flushes it to disk,
 * then swaps it over the target with File.Replace or File.Move, so the target itself is never
 * opened for writing. Failures surface as ArgumentException, InvalidOperationException or
 * IOException.
 */
using System;

namespace Mindscape.Elrolix.Agent.Common.Providers;

using System.IO;
using System.Text;

public class SettingsFileStore : ISettingsFileStore
{
    private readonly string _rootLocation;

    public SettingsFileStore(string rootLocation)
    {
        if (string.IsNullOrWhiteSpace(rootLocation))
        {
            throw new ArgumentException("A settings root is required.", nameof(rootLocation));
        }

        // GetFullPath resolves a relative root against the current directory, and trimming a
        // trailing separator keeps the prefix built in GetFilePath from doubling it, so
        // "/etc/agent/" becomes "/etc/agent".
        _rootLocation = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootLocation));
        RejectUnsafePath(_rootLocation);
    }

    public bool FileExists(string fileName)
    {
        var filePath = GetFilePath(fileName, createDirectory: false);
        // False when the root directory does not exist yet; a read never creates it.
        return filePath is not null && File.Exists(filePath);
    }

    public string LoadFile(string fileName)
    {
        var filePath = GetFilePath(fileName, createDirectory: false);
        if (filePath is null || !File.Exists(filePath))
        {
            return null;
        }

        // FileShare.Read admits other readers but refuses a concurrent writer while the text is
        // read; a byte order mark selects the encoding, otherwise UTF-8 is used.
        using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new StreamReader(fileStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    public void SaveFile(string fileName, string fileContent)
    {
        ArgumentNullException.ThrowIfNull(fileContent);

        var filePath = GetFilePath(fileName, createDirectory: true);
        // The leading dot and a random Guid give a sibling name in the root that no other save
        // will pick.
        var temporaryFilePath = Path.Combine(_rootLocation, $".{fileName}.{Guid.NewGuid():N}.tmp");

        try
        {
            // The content is encoded as UTF-8 without a byte order mark.
            var content = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(fileContent);
            // CreateNew fails rather than overwrite an existing file, and WriteThrough with
            // flushToDisk pushes the bytes to storage before the swap.
            using (var stream = new FileStream(
                       temporaryFilePath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       bufferSize: 4096,
                       options: FileOptions.WriteThrough))
            {
                stream.Write(content, 0, content.Length);
                stream.Flush(flushToDisk: true);
            }

            // The root, and an existing target, are checked again just before the swap, as they
            // may have changed while the temporary file was written.
            RejectUnsafePath(_rootLocation);

            if (File.Exists(filePath))
            {
                RejectUnsafePath(filePath);
                File.Replace(temporaryFilePath, filePath, null, ignoreMetadataErrors: false);
            }
            else
            {
                File.Move(temporaryFilePath, filePath);
            }
        }
        finally
        {
            // Removes the temporary file left behind when any step failed; after a successful
            // Replace or Move it no longer exists.
            if (File.Exists(temporaryFilePath))
            {
                File.Delete(temporaryFilePath);
            }
        }
    }

    private string GetFilePath(string fileName, bool createDirectory)
    {
        ValidateFileName(fileName);
        RejectUnsafePath(_rootLocation);

        if (!Directory.Exists(_rootLocation))
        {
            // Reads get null for a missing root, while writes create it.
            if (!createDirectory)
            {
                return null;
            }

            Directory.CreateDirectory(_rootLocation);
        }

        RejectUnsafePath(_rootLocation);
        var filePath = Path.GetFullPath(Path.Combine(_rootLocation, fileName));
        // Appending the separator stops a sibling such as "/etc/agent2" from passing as inside the
        // root "/etc/agent"; the comparison ignores case.
        var rootPrefix = _rootLocation + Path.DirectorySeparatorChar;
        if (!filePath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Settings path escaped its configured root: " + filePath);
        }

        // An existing target is checked itself; a path not yet on disk has nothing to inspect.
        if (File.Exists(filePath) || Directory.Exists(filePath))
        {
            RejectUnsafePath(filePath);
        }

        return filePath;
    }

    private static void ValidateFileName(string fileName)
    {
        // Comparing with GetFileName rejects any directory part, so "sub/a.json" yields "a.json"
        // and fails; names ending in a space or dot are refused too.
        if (string.IsNullOrWhiteSpace(fileName) ||
            fileName != Path.GetFileName(fileName) ||
            fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            fileName.EndsWith(' ') ||
            fileName.EndsWith('.') ||
            OperatingSystem.IsWindows() && IsReservedWindowsDeviceName(fileName))
        {
            throw new ArgumentException("Settings file name must be a single canonical file name.", nameof(fileName));
        }
    }

    private static bool IsReservedWindowsDeviceName(string fileName)
    {
        // Only the part before the first dot counts: "nul.json" gives "nul" and "COM1.txt" gives
        // "COM1", both reserved, while "COM0" and "COM10" are not.
        var coreName = fileName.Split('.', 2)[0];
        return coreName.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
               coreName.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
               coreName.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
               coreName.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
               coreName.Equals("CLOCK$", StringComparison.OrdinalIgnoreCase) ||
               coreName.Equals("CONIN$", StringComparison.OrdinalIgnoreCase) ||
               coreName.Equals("CONOUT$", StringComparison.OrdinalIgnoreCase) ||
               (coreName.Length == 4 &&
                (coreName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                 coreName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
                coreName[3] is >= '1' and <= '9');
    }

    private static void RejectUnsafePath(string path)
    {
        var fullPath = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
        {
            var root = Path.GetPathRoot(fullPath);
            // On Windows, a missing root or one starting with two backslashes is refused, as is a
            // drive that DriveInfo reports as Network; an ArgumentException from DriveInfo becomes
            // an IOException.
            if (string.IsNullOrWhiteSpace(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
            {
                throw new IOException("Network paths are not permitted for Agent settings: " + fullPath);
            }

            try
            {
                if (new DriveInfo(root).DriveType == DriveType.Network)
                {
                    throw new IOException("Network paths are not permitted for Agent settings: " + fullPath);
                }
            }
            catch (ArgumentException ex)
            {
                throw new IOException("The Agent settings path has an invalid filesystem root: " + fullPath, ex);
            }
        }

        var pathRoot = Path.GetPathRoot(fullPath);
        if (string.IsNullOrWhiteSpace(pathRoot))
        {
            throw new IOException("The Agent settings path has no filesystem root: " + fullPath);
        }

        // Walks from the filesystem root down each segment and rejects the first reparse point,
        // such as a symlink or junction; the walk stops at the first segment not on disk, so for
        // "/srv/agent/new" with "new" missing it checks "/", "/srv" and "/srv/agent".
        var current = pathRoot;
        RejectReparsePoint(current);
        foreach (var segment in fullPath[pathRoot.Length..].Split(
                     [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                     StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            if (!File.Exists(current) && !Directory.Exists(current))
            {
                break;
            }

            RejectReparsePoint(current);
        }
    }

    private static void RejectReparsePoint(string path)
    {
        // GetAttributes throws if the path disappears between the existence check and this call.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Reparse points are not permitted for Agent settings: " + path);
        }
    }
}
