namespace TorlaRo;

/// <summary>
/// Merges the installer's startup hook into a DOTNET_STARTUP_HOOKS value. Hooks set by others keep
/// their order and the installer's hook is appended once.
/// </summary>
internal static class StartupHookEnvironment
{
    public static string Add(string? existingStartupHooks, string startupHookPath)
    {
        List<string> hooks = (existingStartupHooks ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .ToList();
        // Paths compare case-insensitively, as everywhere else in the installer, so a hook that is
        // already listed under another case is not added twice.
        if (!hooks.Contains(startupHookPath, StringComparer.OrdinalIgnoreCase))
        {
            hooks.Add(startupHookPath);
        }
        return string.Join(Path.PathSeparator, hooks);
    }
}
