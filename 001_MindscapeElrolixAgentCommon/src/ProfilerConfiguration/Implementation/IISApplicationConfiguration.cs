/*
 * Captures one IIS application pool as a profiler configuration, with the pool name as its
 * identifier. Runtime version and family, bitness, state and worker process IDs are read from the
 * pool at construction. The profiler settings start at disabled, not suspended and a startup
 * period of 60 until the IIS provider fills them in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.APM.Messages.Binary;
using Microsoft.Web.Administration;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;

public class IISApplicationConfiguration : IProfilerConfiguration
{
    public IReadOnlyList<int> WorkerProcessIds { get; set; } = Array.Empty<int>();

    public IISApplicationConfiguration(ApplicationPool applicationPool, bool fromSpecifiedApplicationHostConfig = false)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("IIS application configuration is only supported on Windows.");
        }
        Name = applicationPool.Name;
        ManagedRuntimeVersion = applicationPool.ManagedRuntimeVersion;
        // "v4.0" maps to Framework and "v2.0" to Unsupported. Any other value, including the empty
        // string IIS uses for a pool with no managed code, maps to Unknown.
        RuntimeFamily = this.ManagedRuntimeVersion switch
        {
            "v4.0" => IISProfilerRuntimeFamily.Framework,
            "v2.0" => IISProfilerRuntimeFamily.Unsupported,
            _ => IISProfilerRuntimeFamily.Unknown
        };
        Is32Bit = applicationPool.Enable32BitAppOnWin64;

        // When the pool comes from a configuration file rather than the running server, live state
        // is not read: State is Unknown and WorkerProcessIds stays empty.
        if (fromSpecifiedApplicationHostConfig)
        {
            State = ObjectState.Unknown;
            WorkerProcessId = 0;
        }
        else
        {
            State = applicationPool.State;
            try
            {
                // Only Running or Starting worker processes count, with duplicates removed.
                // WorkerProcessId is the first of them, or 0 when there are none or enumeration
                // was denied.
                WorkerProcessIds = applicationPool.WorkerProcesses
                    .Where(workerProcess => workerProcess.State is WorkerProcessState.Running or WorkerProcessState.Starting)
                    .Select(workerProcess => workerProcess.ProcessId)
                    .Distinct()
                    .ToArray();
                WorkerProcessId = WorkerProcessIds.FirstOrDefault();
            }
            catch (UnauthorizedAccessException)
            {
                // Insufficient permissions to enumerate worker processes: leave IDs empty.
            }
        }

        IsEnabled = false;
        IsSuspended = false;
        StartupPeriod = 60;
    }

    #region Implementation of IProfilerConfiguration

    public ProcessType ProcessType { get; set; }
    public string Name { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsSuspended { get; set; }
    public ObjectState State { get; set; }
    public string ManagedRuntimeVersion { get; set; }
    public IISProfilerRuntimeFamily RuntimeFamily { get; set; }
    public int WorkerProcessId { get; set; }
    public int ApplicationCount { get; set; }
    public bool Is32Bit { get; set; }
    /// <summary>
    /// True for "v4.0" and for a null or empty version, so a "v2.0" pool counts as not modifiable
    /// and Suspend refuses it.
    /// </summary>
    public bool CanModify => ManagedRuntimeVersion == "v4.0" || string.IsNullOrEmpty(ManagedRuntimeVersion);
    public string Identifier => Name;
    public string ApiKey { get; set; }
    public int StartupPeriod { get; set; }
    public bool DebugMode { get; set; }
    public ISamplingSettings SamplingSettings { get; set; }

    #endregion Implementation of IProfilerConfiguration
}
