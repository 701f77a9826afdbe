using System.Collections.Frozen;

namespace TorlaRo;

/// <summary>
/// The environment variables the profiler installation owns in pools and services, and the runtime
/// classification of a target from its managed runtime version and the owned names it carries.
/// </summary>
internal static class IisOwnedEnvironment
{
    /// <summary>
    /// Variables that redirect which .NET runtime a target resolves. Declared before Names, which
    /// includes them.
    /// </summary>
    private static readonly FrozenSet<string> RuntimeOverrideNames = new[]
    {
        "DOTNET_ROOT",
        "DOTNET_ROOT_X64",
        "DOTNET_ROOT_X86",
        "DOTNET_MULTILEVEL_LOOKUP",
        "DOTNET_ROLL_FORWARD",
        "DOTNET_ROLL_FORWARD_ON_NO_CANDIDATE_FX",
        "DOTNET_ROLL_FORWARD_TO_PRERELEASE",
        "DOTNET_HOST_PATH"
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Names compare case-insensitively, as Windows environment names do. The runtime-override
    /// names are owned too, so a target carrying one is captured and classified as ambiguous
    /// instead of being profiled against a runtime the installer did not resolve.
    /// </summary>
    public static readonly FrozenSet<string> Names = new[]
    {
        "COMPLUS_ProfAPI_ProfilerCompatibilitySetting",
        "COR_ENABLE_PROFILING",
        "COR_PROFILER",
        "COR_PROFILER_PATH",
        "COR_PROFILER_PATH_32",
        "COR_PROFILER_PATH_64",
        "CORECLR_ENABLE_PROFILING",
        "CORECLR_PROFILER",
        "CORECLR_PROFILER_PATH",
        "CORECLR_PROFILER_PATH_32",
        "CORECLR_PROFILER_PATH_64",
        "DOTNET_ENABLE_PROFILING",
        "DOTNET_PROFILER",
        "DOTNET_PROFILER_PATH",
        "DOTNET_PROFILER_PATH_32",
        "DOTNET_PROFILER_PATH_64",
        "DOTNET_STARTUP_HOOKS",
        "PROTON_API_KEY",
        "PROTON_USER_OVERRIDES_FILE",
        "PROTON_DEBUG_LOGLEVEL",
        "PROTON_STARTUP_PERIOD",
        "PROTON_USE_MULTICAST",
        "PROTON_NETWORK_MODE",
        "PROTON_FILE_IPC_FOLDER"
    }.Concat(RuntimeOverrideNames).ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// "v4.0" pools run .NET Framework 4, "v2.0" pools CLR 2, and pools without managed code host
    /// .NET (Core) in process; any other version is Unknown. Owned names of the other runtime
    /// family, or a runtime override, make the pool Ambiguous.
    /// </summary>
    public static IisRuntimeFamily Classify(
        string managedRuntimeVersion,
        IEnumerable<OwnedEnvironmentValue> values)
    {
        IisRuntimeFamily runtime = managedRuntimeVersion switch
        {
            "v4.0" => IisRuntimeFamily.Framework4,
            "v2.0" => IisRuntimeFamily.LegacyClr2,
            "" => IisRuntimeFamily.CoreClr,
            _ => IisRuntimeFamily.Unknown
        };
        if (runtime == IisRuntimeFamily.Unknown)
        {
            return runtime;
        }
        string[] names = values.Select(value => value.Name).ToArray();
        if (names.Any(RuntimeOverrideNames.Contains))
        {
            return IisRuntimeFamily.Ambiguous;
        }
        bool hasLegacy = names.Any(name => name.StartsWith("COR_", StringComparison.OrdinalIgnoreCase));
        bool hasCore = names.Any(name =>
            name.StartsWith("CORECLR_", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("DOTNET_", StringComparison.OrdinalIgnoreCase));
        // The same rule as for Windows services: COR_ names mixed with CORECLR_ or DOTNET_ names,
        // or core-style names on a Framework 4 pool, are ambiguous; a .NET pool carrying only COR_
        // names stays CoreClr.
        return hasLegacy && hasCore || runtime == IisRuntimeFamily.Framework4 && hasCore
            ? IisRuntimeFamily.Ambiguous
            : runtime;
    }
}
