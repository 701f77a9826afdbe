/*
 * Turns CLR profiling on and off for one IIS application pool by editing that pool's
 * environmentVariables collection in applicationHost configuration through ServerManager. After
 * each edit it records the enabled state in the agent settings store. Enable first strips both the
 * .NET Framework and the CoreCLR/DOTNET profiler variables, then writes the common agent variables
 * and the set for the pool's runtime family, so a pool that changed family keeps no stale set.
 * Each public operation opens and disposes its own ServerManager, and its edits are written only
 * when CommitChanges runs. IsEnabled reads the variables back and needs the enable flag, profiler
 * id and compatibility value to all match.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Web.Administration;
using System;
using Mindscape.Elrolix.Agent.Common.Utilities;
using Mindscape.Elrolix.Agent.Common.Providers;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;

public class IISTenConfigurationProvider : IISConfigurationProviderBase
{
    /// <summary>
    /// Used here only to test whether live blacklisting is on and to build the blacklist file path.
    /// </summary>
    private readonly IAgentConfiguration _agentConfiguration;

    public IISTenConfigurationProvider(ILogger logger, IAgentSettingsStore agentSettingsStore, IAgentConfiguration agentConfiguration)
        : base(logger, agentSettingsStore, false)
    {
        _agentConfiguration = agentConfiguration;
    }

    /// <summary>
    /// Throws rather than returning false when the pool is missing, the target isn't an
    /// IISApplicationConfiguration, the runtime family is neither Framework nor CoreClr, or the DLL
    /// for the pool's bitness is not found. In each of these cases CommitChanges is never reached,
    /// so nothing is written and the store isn't touched.
    /// </summary>
    public override bool Enable(IProfilerConfiguration configuration)
    {
        using (var serverManager = GetServerManager())
        {
            var envVariables = GetEnvironmentVariables(serverManager, configuration.Name);
            var appPool = configuration as IISApplicationConfiguration ?? throw new ArgumentException("IIS 10 configuration requires an IIS application target.", nameof(configuration));
            // Any runtime family other than Framework or CoreClr is refused before a single
            // variable is edited.
            var framework = appPool.RuntimeFamily switch
            {
                IISProfilerRuntimeFamily.Framework => true,
                IISProfilerRuntimeFamily.CoreClr => false,
                _ => throw new InvalidOperationException("The IIS application runtime family is not safe to modify.")
            };
            // Both paths are looked up because SetProfilerPaths writes the suffixed variable for
            // every bitness whose DLL exists, not just the pool's own.
            var profilerX64Path = ProfilerLocator.DiscoverLatestProfilerX64DllPath(configuration.DebugMode);
            var profilerX86Path = ProfilerLocator.DiscoverLatestProfilerX86DllPath(configuration.DebugMode);
            // Only the DLL matching the pool's bitness has to exist. A 32-bit pool with an x86 DLL
            // and no x64 DLL still proceeds and gets just the x86 and unsuffixed path variables.
            var selectedProfilerPath = appPool.Is32Bit ? profilerX86Path : profilerX64Path;
            if (selectedProfilerPath == null)
            {
                throw new InvalidOperationException("The required profiler payload was not found for the IIS pool architecture.");
            }
            // With live blacklisting off, the path stays null and the blacklist variable is
            // removed below, so a path written by an earlier Enable does not remain.
            var blacklistPath = _agentConfiguration.LiveBlacklistingEnabled ? BlacklistUtils.GetBlacklistFilePath(_agentConfiguration, configuration.ApiKey) : null;
            // Clearing both families first means a repeated Enable ends in the same state, and a
            // pool switched between Framework and CoreCLR loses the other family's variables.
            RemoveFrameworkProfilerEnvironment(envVariables);
            RemoveModernProfilerEnvironment(envVariables);
            SetEnvironmentVariable(envVariables, ProfilerCompatibilityKeyName, ProfilerCompatibilityValue);
            if (blacklistPath != null)
            {
                SetEnvironmentVariable(envVariables, ProfilerBlacklistKeyName, blacklistPath);
            }
            else
            {
                RemoveEnvironmentVariable(envVariables, ProfilerBlacklistKeyName);
            }
            // Multicast off and Udp network mode are fixed values for IIS pools, not taken from
            // the configuration.
            SetEnvironmentVariable(envVariables, ProfilerUseMulticastKeyName, "0");
            SetEnvironmentVariable(envVariables, ProfilerNetworkModeKeyName, "Udp");
            SetEnvironmentVariable(envVariables, ProfilerApiKeyName, configuration.ApiKey);
            if (framework)
            {
                SetEnvironmentVariable(envVariables, CorProfilerKeyName, CorProfilerValue);
                SetEnvironmentVariable(envVariables, CorEnableProfilingKeyName, "1");
                SetProfilerPaths(
                    envVariables,
                    "COR_PROFILER_PATH",
                    CorProfilerPath32KeyName,
                    CorProfilerPath64KeyName,
                    appPool.Is32Bit,
                    profilerX86Path,
                    profilerX64Path);
            }
            else
            {
                SetEnvironmentVariable(envVariables, CoreClrProfilerKeyName, CorProfilerValue);
                SetEnvironmentVariable(envVariables, CoreClrEnableProfilingKeyName, "1");
                SetProfilerPaths(
                    envVariables,
                    "CORECLR_PROFILER_PATH",
                    CoreClrProfilerPath32KeyName,
                    CoreClrProfilerPath64KeyName,
                    appPool.Is32Bit,
                    profilerX86Path,
                    profilerX64Path);
            }
            serverManager.CommitChanges();
        }

        // Runs only after CommitChanges returns, so a pool whose write threw is not recorded as
        // enabled.
        AgentSettingsStore.SetEnabled(APM.Messages.Binary.ProcessType.IIS, configuration.Identifier, true);

        return true;
    }

    /// <summary>
    /// Doesn't look at the runtime family. It removes the Framework variables, the whole
    /// CoreCLR/DOTNET set and each agent variable, including startup period and debug log level,
    /// which are cleared if present. Throws if the pool is not found.
    /// </summary>
    public override bool Disable(IProfilerConfiguration configuration)
    {
        using (var serverManager = GetServerManager())
        {
            var envVariables = GetEnvironmentVariables(serverManager, configuration.Name);
            RemoveEnvironmentVariable(envVariables, CorProfilerKeyName);
            RemoveEnvironmentVariable(envVariables, ProfilerCompatibilityKeyName);
            RemoveEnvironmentVariable(envVariables, CorEnableProfilingKeyName);
            RemoveEnvironmentVariable(envVariables, ProfilerBlacklistKeyName);
            RemoveEnvironmentVariable(envVariables, CorProfilerPath32KeyName);
            RemoveEnvironmentVariable(envVariables, CorProfilerPath64KeyName);
            RemoveEnvironmentVariable(envVariables, "COR_PROFILER_PATH");
            RemoveModernProfilerEnvironment(envVariables);
            RemoveEnvironmentVariable(envVariables, ProfilerApiKeyName);
            RemoveEnvironmentVariable(envVariables, ProfilerStartupPeriodKeyName);
            RemoveEnvironmentVariable(envVariables, ProfilerDebugLogLevelKeyName);
            RemoveEnvironmentVariable(envVariables, ProfilerUseMulticastKeyName);
            RemoveEnvironmentVariable(envVariables, ProfilerNetworkModeKeyName);
            serverManager.CommitChanges();
        }

        AgentSettingsStore.SetEnabled(APM.Messages.Binary.ProcessType.IIS, configuration.Identifier, false);

        return true;
    }

    /// <summary>
    /// Finds the pool by its name attribute, ignoring case through FindElement, and throws if none
    /// matches. The returned collection belongs to this serverManager, so edits to it must be
    /// committed through that same instance.
    /// </summary>
    private static ConfigurationElementCollection GetEnvironmentVariables(ServerManager serverManager, string appPoolName)
    {
        var appConfig = serverManager.GetApplicationHostConfiguration();
        var appPoolsSection = appConfig.GetSection("system.applicationHost/applicationPools");
        var appPoolsCollection = appPoolsSection.GetCollection();
        var appPool = FindElement(appPoolsCollection, "add", ["name", appPoolName])
                      ?? throw new InvalidOperationException($"Application pool '{appPoolName}' was not found.");
        return appPool.GetCollection("environmentVariables");
    }

    /// <summary>
    /// Returns null when the variable is absent. A fresh ServerManager is opened here, so the value
    /// reflects configuration already committed.
    /// </summary>
    protected override string? GetIISEnvironmentVariable(IISApplicationConfiguration appPoolConfig, string envVariableName)
    {
        using (var serverManager = GetServerManager())
        {
            var envVariables = GetEnvironmentVariables(serverManager, appPoolConfig.Name);
            var envVar = FindElement(envVariables, "add", ["name", envVariableName]);
            return (string?)envVar?.GetAttributeValue("value");
        }
    }

    /// <summary>
    /// Any family other than Framework is checked against the CoreCLR names. Both families are
    /// compared with the same CorProfilerValue id. Each of the three variables must exist with its
    /// expected value; blacklist, API key and path variables play no part.
    /// </summary>
    protected override bool IsEnabled(IISApplicationConfiguration appPoolConfig)
    {
        using (var serverManager = GetServerManager())
        {
            var envVariables = GetEnvironmentVariables(serverManager, appPoolConfig.Name);
            var framework = appPoolConfig.RuntimeFamily == IISProfilerRuntimeFamily.Framework;
            var envEnableVariable = FindElement(
                envVariables,
                "add",
                ["name", framework ? CorEnableProfilingKeyName : CoreClrEnableProfilingKeyName]);
            var envEnableValue = (string?)envEnableVariable?.GetAttributeValue("value");
            var envClrProfiler = FindElement(
                envVariables,
                "add",
                ["name", framework ? CorProfilerKeyName : CoreClrProfilerKeyName]);
            var envClrProfilerValue = (string?)envClrProfiler?.GetAttributeValue("value");
            var envCompatibility = FindElement(envVariables, "add", ["name", ProfilerCompatibilityKeyName]);
            var envCompatibilityValue = (string?)envCompatibility?.GetAttributeValue("value");
            return envEnableVariable != null
                   && envEnableValue == "1"
                   && envClrProfiler != null
                   && envClrProfilerValue == CorProfilerValue
                   && envCompatibility != null
                   && envCompatibilityValue == ProfilerCompatibilityValue;
        }
    }

    /// <summary>
    /// Example: a 64-bit pool with both DLLs gets x86Name set to the x86 path, x64Name to the x64
    /// path and the unsuffixed name to the x64 path. A null path leaves its variable untouched, and
    /// because Enable removes the family's variables beforehand, that variable stays absent.
    /// </summary>
    private static void SetProfilerPaths(
        ConfigurationElementCollection environmentVariables,
        string unsuffixedName,
        string x86Name,
        string x64Name,
        bool is32Bit,
        string? profilerX86Path,
        string? profilerX64Path)
    {
        if (profilerX86Path != null)
        {
            SetEnvironmentVariable(environmentVariables, x86Name, profilerX86Path);
        }

        if (profilerX64Path != null)
        {
            SetEnvironmentVariable(environmentVariables, x64Name, profilerX64Path);
        }

        var unsuffixedPath = is32Bit ? profilerX86Path : profilerX64Path;
        if (unsuffixedPath != null)
        {
            SetEnvironmentVariable(environmentVariables, unsuffixedName, unsuffixedPath);
        }
    }

    private static void RemoveFrameworkProfilerEnvironment(ConfigurationElementCollection environmentVariables)
    {
        RemoveEnvironmentVariable(environmentVariables, CorEnableProfilingKeyName);
        RemoveEnvironmentVariable(environmentVariables, CorProfilerKeyName);
        RemoveEnvironmentVariable(environmentVariables, "COR_PROFILER_PATH");
        RemoveEnvironmentVariable(environmentVariables, CorProfilerPath32KeyName);
        RemoveEnvironmentVariable(environmentVariables, CorProfilerPath64KeyName);
    }

    /// <summary>
    /// Clears the DOTNET_ names along with the CORECLR_ ones; this class writes none of the DOTNET_
    /// names.
    /// </summary>
    private static void RemoveModernProfilerEnvironment(ConfigurationElementCollection environmentVariables)
    {
        RemoveEnvironmentVariable(environmentVariables, CoreClrEnableProfilingKeyName);
        RemoveEnvironmentVariable(environmentVariables, CoreClrProfilerKeyName);
        RemoveEnvironmentVariable(environmentVariables, "CORECLR_PROFILER_PATH");
        RemoveEnvironmentVariable(environmentVariables, CoreClrProfilerPath32KeyName);
        RemoveEnvironmentVariable(environmentVariables, CoreClrProfilerPath64KeyName);
        RemoveEnvironmentVariable(environmentVariables, "DOTNET_ENABLE_PROFILING");
        RemoveEnvironmentVariable(environmentVariables, "DOTNET_PROFILER");
        RemoveEnvironmentVariable(environmentVariables, "DOTNET_PROFILER_PATH");
        RemoveEnvironmentVariable(environmentVariables, "DOTNET_PROFILER_PATH_32");
        RemoveEnvironmentVariable(environmentVariables, "DOTNET_PROFILER_PATH_64");
    }

    /// <summary>
    /// Updates the value of the first existing add element with this name (name matched ignoring
    /// case), or appends a new one if none exists. Repeated calls therefore never add a second
    /// entry for the same name.
    /// </summary>
    private static void SetEnvironmentVariable(ConfigurationElementCollection environmentVariables, string name, string value)
    {
        var existing = FindElement(environmentVariables, "add", ["name", name]);
        if (existing == null)
        {
            existing = environmentVariables.CreateElement("add");
            existing.SetAttributeValue("name", name);
            existing.SetAttributeValue("value", value);
            environmentVariables.Add(existing);
            return;
        }

        existing.SetAttributeValue("value", value);
    }

    /// <summary>
    /// Removes only the first match; a name that isn't present is ignored.
    /// </summary>
    private static void RemoveEnvironmentVariable(ConfigurationElementCollection environmentVariables, string name)
    {
        var existing = FindElement(environmentVariables, "add", ["name", name]);
        if (existing != null)
        {
            environmentVariables.Remove(existing);
        }
    }

    /// <summary>
    /// Returns the first element whose tag matches and whose attributes equal every key/value pair,
    /// all compared ignoring case, or null if none does. keyValues must hold whole pairs (key,
    /// value, key, value…), since the loop reads i + 1 for each key. A missing attribute compares
    /// as null and so matches only a null value.
    /// </summary>
    private static ConfigurationElement? FindElement(ConfigurationElementCollection collection, string elementTagName, params string[] keyValues)
    {
        foreach (var element in collection)
        {
            if (string.Equals(element.ElementTagName, elementTagName, StringComparison.OrdinalIgnoreCase))
            {
                var match = true;
                for (var i = 0; i < keyValues.Length; i += 2)
                {
                    var key = keyValues[i];
                    var value = keyValues[i + 1];
                    var attributeValue = element.GetAttributeValue(key);
                    string? stringValue = null;
                    if (attributeValue != null)
                    {
                        // Attribute values come back as objects, so they are compared through
                        // their string form.
                        stringValue = attributeValue.ToString();
                    }
                    if (!string.Equals(stringValue, value, StringComparison.OrdinalIgnoreCase))
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    return element;
                }
            }
        }

        return null;
    }
}
