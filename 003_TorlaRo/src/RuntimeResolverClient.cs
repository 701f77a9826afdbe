using System.Text.Json;

namespace TorlaRo;

/// <summary>
/// Resolves the shared frameworks an application's runtimeconfig.json asks for against one dotnet
/// root, the way the host's framework resolver would for a process of the given architecture: it
/// finds the root's hostfxr, reads the framework references (and those of each resolved framework,
/// such as Microsoft.AspNetCore.App on Microsoft.NETCore.App), and picks a version folder under
/// shared/&lt;name&gt; by the reference's roll-forward policy, latest patch included. A self-contained
/// application references no framework and resolves to an empty list. HostFxrStatus carries the
/// host's status code for the outcome.
/// </summary>
internal sealed class RuntimeResolverClient
{
    private const int Success = 0;
    private const int InvalidArgFailure = unchecked((int)0x80008081);
    private const int CoreHostLibMissingFailure = unchecked((int)0x80008083);
    private const int InvalidConfigFile = unchecked((int)0x80008093);
    private const int FrameworkMissingFailure = unchecked((int)0x80008096);
    private const string HostFxrFileName = "hostfxr.dll";

    private static readonly JsonDocumentOptions JsonOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    public RuntimeResolution Resolve(TargetArchitecture architecture, string runtimeConfigPath, string dotnetRoot)
    {
        if (!Path.IsPathFullyQualified(dotnetRoot) ||
            !Directory.Exists(dotnetRoot) ||
            (File.GetAttributes(dotnetRoot) & FileAttributes.ReparsePoint) != 0)
        {
            return Failed(RuntimeResolutionStatus.RootRejected, InvalidArgFailure);
        }

        var hostFxr = FindHostFxr(dotnetRoot);
        if (hostFxr is null)
        {
            return Failed(RuntimeResolutionStatus.MissingHostFxr, CoreHostLibMissingFailure);
        }

        // A root whose hostfxr is built for the other architecture cannot host the process.
        if (TargetBinaryInspector.Inspect(hostFxr).Architecture != architecture)
        {
            return Failed(RuntimeResolutionStatus.RootRejected, InvalidArgFailure);
        }

        IReadOnlyList<FrameworkReference> references;
        try
        {
            references = ReadReferences(runtimeConfigPath, defaultPolicy: "Minor");
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        {
            return Failed(RuntimeResolutionStatus.HostFxrFailed, InvalidConfigFile);
        }

        // Each framework name is resolved once for the highest version any reference asks for; a
        // lower request from a later framework is satisfied by it, a higher one resolves it again.
        var requested = new Dictionary<string, FrameworkReference>(StringComparer.OrdinalIgnoreCase);
        var resolved = new Dictionary<string, ResolvedFramework>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        var pending = new Queue<FrameworkReference>(references);
        while (pending.TryDequeue(out var reference))
        {
            if (requested.TryGetValue(reference.Name, out var earlier) &&
                earlier.Version.CompareTo(reference.Version) >= 0)
            {
                continue;
            }

            if (earlier is null)
            {
                order.Add(reference.Name);
            }

            requested[reference.Name] = reference;
            var framework = ResolveFramework(dotnetRoot, reference);
            resolved[reference.Name] = framework;
            var frameworkConfig = Path.Combine(framework.ResolvedPath, reference.Name + ".runtimeconfig.json");
            if (!framework.Unresolved && File.Exists(frameworkConfig))
            {
                try
                {
                    // A framework's own references roll forward as the application's do.
                    foreach (var dependency in ReadReferences(frameworkConfig, reference.Policy))
                    {
                        pending.Enqueue(dependency);
                    }
                }
                catch (Exception exception) when (exception is JsonException or InvalidDataException)
                {
                    return Failed(RuntimeResolutionStatus.HostFxrFailed, InvalidConfigFile);
                }
            }
        }

        var frameworks = order.Select(name => resolved[name]).ToArray();
        return frameworks.Any(static framework => framework.Unresolved)
            ? new RuntimeResolution(RuntimeResolutionStatus.MissingShared, FrameworkMissingFailure, frameworks)
            : new RuntimeResolution(RuntimeResolutionStatus.Resolved, Success, frameworks);
    }

    private static RuntimeResolution Failed(RuntimeResolutionStatus status, int hostFxrStatus) =>
        new(status, hostFxrStatus, Array.Empty<ResolvedFramework>());

    /// <summary>
    /// A hostfxr beside the application (a self-contained root) wins; otherwise the highest
    /// version under host/fxr is the one the muxer would load.
    /// </summary>
    private static string? FindHostFxr(string dotnetRoot)
    {
        var local = Path.Combine(dotnetRoot, HostFxrFileName);
        if (File.Exists(local))
        {
            return local;
        }

        var fxr = Path.Combine(dotnetRoot, "host", "fxr");
        if (!Directory.Exists(fxr))
        {
            return null;
        }

        return Directory.EnumerateDirectories(fxr)
            .Select(static directory => (Directory: directory, Version: FrameworkVersion.TryParse(Path.GetFileName(directory))))
            .Where(static candidate => candidate.Version is not null &&
                File.Exists(Path.Combine(candidate.Directory, HostFxrFileName)))
            .OrderByDescending(static candidate => candidate.Version)
            .Select(static candidate => Path.Combine(candidate.Directory, HostFxrFileName))
            .FirstOrDefault();
    }

    /// <summary>
    /// Reads runtimeOptions.framework or runtimeOptions.frameworks. A rollForward on the reference
    /// overrides one in runtimeOptions, which overrides the given default.
    /// </summary>
    private static IReadOnlyList<FrameworkReference> ReadReferences(string runtimeConfigPath, string defaultPolicy)
    {
        using var document = JsonDocument.Parse(File.ReadAllBytes(runtimeConfigPath), JsonOptions);
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("runtimeOptions", out var options) ||
            options.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The runtime configuration has no runtime options.");
        }

        var policy = ReadPolicy(options, defaultPolicy);
        var elements = new List<JsonElement>();
        if (options.TryGetProperty("framework", out var single))
        {
            elements.Add(single);
        }

        if (options.TryGetProperty("frameworks", out var list))
        {
            if (list.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException("The runtime configuration frameworks are not a list.");
            }

            elements.AddRange(list.EnumerateArray());
        }

        return elements.Select(element =>
        {
            if (element.ValueKind != JsonValueKind.Object ||
                !element.TryGetProperty("name", out var name) ||
                name.ValueKind != JsonValueKind.String ||
                string.IsNullOrEmpty(name.GetString()) ||
                !element.TryGetProperty("version", out var version) ||
                version.ValueKind != JsonValueKind.String ||
                FrameworkVersion.TryParse(version.GetString()!) is not { } parsed)
            {
                throw new InvalidDataException("A runtime configuration framework reference is invalid.");
            }

            return new FrameworkReference(name.GetString()!, version.GetString()!, parsed, ReadPolicy(element, policy));
        }).ToArray();
    }

    private static string ReadPolicy(JsonElement element, string fallback)
    {
        if (!element.TryGetProperty("rollForward", out var value))
        {
            return fallback;
        }

        var policy = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        return policy is not null && Array.Exists(
                ["Disable", "LatestPatch", "Minor", "LatestMinor", "Major", "LatestMajor"],
                known => string.Equals(known, policy, StringComparison.OrdinalIgnoreCase))
            ? policy
            : throw new InvalidDataException("A runtime configuration roll-forward policy is invalid.");
    }

    private static ResolvedFramework ResolveFramework(string dotnetRoot, FrameworkReference reference)
    {
        var shared = Path.Combine(dotnetRoot, "shared", reference.Name);
        var request = reference.Version;
        // Only versions at or above the request count, and a release request never rolls onto a
        // pre-release.
        var candidates = Directory.Exists(shared)
            ? Directory.EnumerateDirectories(shared)
                .Select(static directory => FrameworkVersion.TryParse(Path.GetFileName(directory)))
                .OfType<FrameworkVersion>()
                .Where(version => version.CompareTo(request) >= 0 &&
                    (request.IsPrerelease || !version.IsPrerelease))
                .ToArray()
            : Array.Empty<FrameworkVersion>();
        var sameMajor = candidates.Where(version => version.Major == request.Major).ToArray();
        var selected = reference.Policy.ToUpperInvariant() switch
        {
            "DISABLE" => candidates.FirstOrDefault(version => version.CompareTo(request) == 0),
            "LATESTPATCH" => LatestPatch(sameMajor, request.Minor),
            "MINOR" => LowestMinorLatestPatch(sameMajor),
            "LATESTMINOR" => sameMajor.Max(),
            "MAJOR" => LowestMinorLatestPatch(sameMajor.Length != 0 || candidates.Length == 0
                ? sameMajor
                : candidates.Where(version => version.Major == candidates.Min(static other => other.Major)).ToArray()),
            _ => candidates.Max()
        };
        return selected is null
            ? new ResolvedFramework(true, reference.Name, reference.RequestedVersion, string.Empty, string.Empty)
            : new ResolvedFramework(false, reference.Name, reference.RequestedVersion, selected.Text, Path.Combine(shared, selected.Text));
    }

    private static FrameworkVersion? LatestPatch(IEnumerable<FrameworkVersion> versions, int minor) =>
        versions.Where(version => version.Minor == minor).Max();

    private static FrameworkVersion? LowestMinorLatestPatch(IReadOnlyCollection<FrameworkVersion> versions) =>
        versions.Count == 0 ? null : LatestPatch(versions, versions.Min(static version => version.Minor));

    private sealed record FrameworkReference(string Name, string RequestedVersion, FrameworkVersion Version, string Policy);

    /// <summary>
    /// A major.minor.patch version with an optional pre-release label; a pre-release sorts below
    /// the release of the same number. Text is the folder name or the requested string.
    /// </summary>
    private sealed record FrameworkVersion(int Major, int Minor, int Patch, string Prerelease, string Text)
        : IComparable<FrameworkVersion>
    {
        public bool IsPrerelease => Prerelease.Length != 0;

        public static FrameworkVersion? TryParse(string text)
        {
            var build = text.IndexOf('+');
            var core = build < 0 ? text : text[..build];
            var dash = core.IndexOf('-');
            var numbers = (dash < 0 ? core : core[..dash]).Split('.');
            return numbers.Length == 3 &&
                int.TryParse(numbers[0], System.Globalization.NumberStyles.None, null, out var major) &&
                int.TryParse(numbers[1], System.Globalization.NumberStyles.None, null, out var minor) &&
                int.TryParse(numbers[2], System.Globalization.NumberStyles.None, null, out var patch)
                ? new FrameworkVersion(major, minor, patch, dash < 0 ? string.Empty : core[(dash + 1)..], text)
                : null;
        }

        public int CompareTo(FrameworkVersion? other)
        {
            if (other is null)
            {
                return 1;
            }

            var compared = (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));
            if (compared != 0 || IsPrerelease == other.IsPrerelease)
            {
                return compared != 0 ? compared : string.CompareOrdinal(Prerelease, other.Prerelease);
            }

            return IsPrerelease ? -1 : 1;
        }
    }
}
