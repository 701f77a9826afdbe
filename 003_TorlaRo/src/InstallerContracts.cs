/*
 * Result shapes for runtime resolution: an overall status, the raw hostfxr status code, and
 * per-framework requested and resolved versions and paths.
 */
namespace TorlaRo;

internal enum RuntimeResolutionStatus
{
    Resolved,
    MissingHostFxr,
    MissingShared,
    HostFxrFailed,
    RootRejected
}

internal sealed record ResolvedFramework(
    bool Unresolved,
    string Name,
    string RequestedVersion,
    string ResolvedVersion,
    string ResolvedPath);

internal sealed record RuntimeResolution(
    RuntimeResolutionStatus Status,
    int HostFxrStatus,
    IReadOnlyList<ResolvedFramework> Frameworks);
