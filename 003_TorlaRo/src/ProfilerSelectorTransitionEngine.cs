namespace TorlaRo;

/// <summary>
/// Moves the profiler's "latest" selector links, one per architecture, between the version they
/// pointed to before installation and the version being installed. Targets load the profiler
/// through "latest", so switching the links switches every target at its next start. Each step
/// accepts only the states this transaction can have produced and refuses a link someone else
/// changed.
/// </summary>
internal sealed class ProfilerSelectorTransitionEngine
{
    private readonly IReadOnlyList<SelectorLocation> locations;

    /// <summary>
    /// The roots default to Elrolix\ElrolixProfiler under Program Files for x64 and under Program
    /// Files (x86) for x86, where the component registration expects "latest\x64" and
    /// "latest\x86".
    /// </summary>
    public ProfilerSelectorTransitionEngine(string? profilerRoot = null, string? profilerX86Root = null)
    {
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // A missing default root is only fatal when the caller has not supplied that root.
        if ((string.IsNullOrWhiteSpace(programFiles) && profilerRoot is null) ||
            (string.IsNullOrWhiteSpace(programFilesX86) && profilerX86Root is null))
        {
            throw new InvalidOperationException("The profiler selector root is unavailable.");
        }
        locations =
        [
            Location("x64", profilerRoot ?? Path.Combine(programFiles, "Elrolix", "ElrolixProfiler")),
            Location("x86", profilerX86Root ?? Path.Combine(programFilesX86, "Elrolix", "ElrolixProfiler"))
        ];
    }

    public SelectorSnapshot Capture()
    {
        return new SelectorSnapshot(locations
            .Select(location =>
            {
                string? target = ReadLink(location.LinkPath);
                return new SelectorLinkSnapshot(
                    location.Architecture,
                    target is not null,
                    target ?? string.Empty,
                    location.InstalledTarget);
            })
            .ToArray());
    }

    /// <summary>
    /// Points every link at the installed version, which must exist.
    /// </summary>
    public ExternalTransitionResult Switch(SelectorSnapshot snapshot)
    {
        foreach ((SelectorLocation location, SelectorLinkSnapshot link) in Validate(snapshot))
        {
            string? current = ReadLink(location.LinkPath);
            if (PathEquals(current, link.InstalledTarget))
            {
                continue;
            }
            if (!IsCaptured(current, link))
            {
                throw new InvalidDataException("The profiler selector changed after capture.");
            }
            if (!Directory.Exists(link.InstalledTarget))
            {
                throw new DirectoryNotFoundException("The installed profiler version is missing.");
            }
            Replace(location.LinkPath, current, link.InstalledTarget);
        }
        return Result("SelectorSwitched", snapshot);
    }

    /// <summary>
    /// Removes every link that points at the captured or the installed version; repeating it
    /// finds the links gone and changes nothing.
    /// </summary>
    public ExternalTransitionResult Remove(SelectorSnapshot snapshot)
    {
        foreach ((SelectorLocation location, SelectorLinkSnapshot link) in Validate(snapshot))
        {
            string? current = ReadLink(location.LinkPath);
            if (current is null)
            {
                continue;
            }
            if (!IsCaptured(current, link) && !PathEquals(current, link.InstalledTarget))
            {
                throw new InvalidDataException("The profiler selector changed after capture.");
            }
            Replace(location.LinkPath, current, null);
        }
        return Result("SelectorRemoved", snapshot);
    }

    /// <summary>
    /// Puts every link back as captured: pointing at its earlier target, or absent when it did not
    /// exist.
    /// </summary>
    public void Restore(SelectorSnapshot snapshot)
    {
        foreach ((SelectorLocation location, SelectorLinkSnapshot link) in Validate(snapshot))
        {
            string? current = ReadLink(location.LinkPath);
            if (IsCaptured(current, link))
            {
                continue;
            }
            if (current is not null && !PathEquals(current, link.InstalledTarget))
            {
                throw new InvalidDataException("The profiler selector changed after capture.");
            }
            Replace(location.LinkPath, current, link.Existed ? link.Target : null);
        }
    }

    private IEnumerable<(SelectorLocation Location, SelectorLinkSnapshot Link)> Validate(SelectorSnapshot snapshot)
    {
        // The snapshot must hold exactly this machine's links, each aimed at the version this
        // helper installs, so a journal can never point a link anywhere else.
        if (snapshot.Links.Count != locations.Count)
        {
            throw new InvalidDataException("The profiler selector snapshot is incomplete.");
        }
        return locations.Select(location =>
        {
            SelectorLinkSnapshot link = snapshot.Links.SingleOrDefault(candidate =>
                string.Equals(candidate.Architecture, location.Architecture, StringComparison.Ordinal))
                ?? throw new InvalidDataException("The profiler selector snapshot is incomplete.");
            if (!PathEquals(link.InstalledTarget, location.InstalledTarget)
                || (link.Existed ? !Path.IsPathFullyQualified(link.Target) : link.Target.Length != 0))
            {
                throw new InvalidDataException("The profiler selector snapshot is invalid.");
            }
            return (location, link);
        }).ToArray();
    }

    /// <summary>
    /// Returns the full path a link points to, or null when nothing is there. A real file or
    /// directory in the link's place is never taken over.
    /// </summary>
    private static string? ReadLink(string linkPath)
    {
        DirectoryInfo link = new(linkPath);
        if (link.LinkTarget is string target)
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(target, Path.GetDirectoryName(linkPath)!));
        }
        if (link.Exists || File.Exists(linkPath))
        {
            throw new InvalidDataException("The profiler selector is not a link.");
        }
        return null;
    }

    private static void Replace(string linkPath, string? current, string? target)
    {
        if (current is not null)
        {
            DeleteLink(linkPath);
        }
        if (target is null)
        {
            return;
        }
        try
        {
            Directory.CreateSymbolicLink(linkPath, target);
        }
        catch
        {
            // The earlier link is put back so a failed switch leaves the selector as it found it.
            if (current is not null)
            {
                Directory.CreateSymbolicLink(linkPath, current);
            }
            throw;
        }
    }

    private static void DeleteLink(string linkPath)
    {
        // Windows removes a directory link as a directory; elsewhere a link is unlinked like a
        // file, which also works when its target is gone. Neither touches the target.
        if (OperatingSystem.IsWindows())
        {
            Directory.Delete(linkPath);
        }
        else
        {
            File.Delete(linkPath);
        }
    }

    private static bool IsCaptured(string? current, SelectorLinkSnapshot link) =>
        link.Existed ? PathEquals(current, link.Target) : current is null;

    /// <summary>
    /// Windows paths are compared case-insensitively.
    /// </summary>
    private static bool PathEquals(string? left, string right) =>
        left is not null && string.Equals(
            Path.TrimEndingDirectorySeparator(left),
            Path.TrimEndingDirectorySeparator(right),
            StringComparison.OrdinalIgnoreCase);

    private static SelectorLocation Location(string architecture, string root)
    {
        if (!Path.IsPathFullyQualified(root))
        {
            throw new InvalidDataException("The profiler selector root is not fully qualified.");
        }
        string fullRoot = Path.GetFullPath(root);
        return new SelectorLocation(
            architecture,
            Path.Combine(fullRoot, "latest"),
            Path.Combine(fullRoot, InstallerProductIdentity.Version));
    }

    private static ExternalTransitionResult Result(string reasonCode, SelectorSnapshot snapshot) =>
        new(
            InstallerOverallState.Configured,
            reasonCode,
            false,
            InstallerRecoveryAction.None,
            snapshot.Links.Count);

    private sealed record SelectorLocation(string Architecture, string LinkPath, string InstalledTarget);
}
