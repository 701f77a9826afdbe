/*
 * Base class for the profiler configuration providers. It holds the environment variable names and
 * fixed values the providers read, and it builds a ProfilerLocator from the Azure flag the
 * subclass passes. It declares the load and list operations and the enable, disable, suspend,
 * resume and restart operations that each provider implements. Lookup by identifier is built on
 * the list operation, so it sees whatever the last load produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.Agent.Common.Utilities;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;

public abstract class ConfigurationProviderBase : IConfigurationProvider
{
    /// <summary>
    /// The COR_ names are the .NET Framework profiler variables and the CORECLR_ names are their
    /// .NET Core counterparts. DotNetCoreConfigurationProvider treats a process as enabled if
    /// either enable variable is present.
    /// </summary>
    public const string CorEnableProfilingKeyName = "COR_ENABLE_PROFILING";
    public const string CorProfilerKeyName = "COR_PROFILER";
    public const string CorProfilerValue = "{e2338988-38cc-48cd-a6b6-b441c31f34f1}";
    public const string CorProfilerPath32KeyName = "COR_PROFILER_PATH_32";
    public const string CorProfilerPath64KeyName = "COR_PROFILER_PATH_64";
    public const string CoreClrEnableProfilingKeyName = "CORECLR_ENABLE_PROFILING";
    public const string CoreClrProfilerKeyName = "CORECLR_PROFILER";
    public const string CoreClrProfilerPath32KeyName = "CORECLR_PROFILER_PATH_32";
    public const string CoreClrProfilerPath64KeyName = "CORECLR_PROFILER_PATH_64";
    public const string ProfilerCompatibilityKeyName = "COMPLUS_ProfAPI_ProfilerCompatibilitySetting";
    public const string ProfilerCompatibilityValue = "EnableV2Profiler";
    public const string ProfilerBlacklistKeyName = "PROTON_USER_OVERRIDES_FILE";
    public const string ProfilerDebugLogLevelKeyName = "PROTON_DEBUG_LOGLEVEL";
    public const string ProfilerStartupPeriodKeyName = "PROTON_STARTUP_PERIOD";
    public const string ProfilerUseMulticastKeyName = "PROTON_USE_MULTICAST";
    public const string ProfilerNetworkModeKeyName = "PROTON_NETWORK_MODE";
    public const string ProfilerFileIPCFolderKeyName = "PROTON_FILE_IPC_FOLDER";
    public const string ProfilerApiKeyName = "PROTON_API_KEY";

    protected readonly ProfilerLocator ProfilerLocator;

    /// <summary>
    /// Implementations rebuild their cached list on each call. When processId is given, a provider
    /// may narrow the load to that one process.
    /// </summary>
    public abstract void LoadConfigurationData(int? processId = null);

    public abstract IList<IProfilerConfiguration> GetAllConfigurations();

    public abstract bool Enable(IProfilerConfiguration configuration);

    public abstract bool Disable(IProfilerConfiguration configuration);

    public abstract bool Suspend(IProfilerConfiguration configuration);

    public abstract bool Resume(IProfilerConfiguration configuration);

    public abstract bool Restart(IProfilerConfiguration configuration);

    public virtual bool SupportsEnableDisable => true;

    public virtual bool SupportsSuspendResume => true;

    public virtual bool SupportsRestart => true;

    protected ConfigurationProviderBase(bool inAzure = false)
    {
        ProfilerLocator = new ProfilerLocator(inAzure);
    }

    /// <summary>
    /// Calls GetAllConfigurations on every lookup and returns the first entry whose Identifier
    /// equals the argument under case-sensitive ordinal comparison, or null when none matches.
    /// </summary>
    public virtual IProfilerConfiguration GetConfiguration(string identifier)
    {
        return GetAllConfigurations().FirstOrDefault(c => c.Identifier.Equals(identifier));
    }
}
