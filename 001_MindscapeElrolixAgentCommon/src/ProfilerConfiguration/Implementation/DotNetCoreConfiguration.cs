/*
 * Holds the profiler settings for one .NET Core process, keyed by its process name. It defaults to
 * disabled, not suspended and a startup period of 60 until the provider overwrites these from
 * stored or environment settings.
 */
using System.Diagnostics;

using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;

public class DotNetCoreConfiguration : IProfilerConfiguration
{
    public string Identifier { get; }
    public string Name { get; }

    public DotNetCoreConfiguration(string identifier, Process runningProcess = null)
    {
        Identifier = identifier;
        Name = identifier;
        IsEnabled = false;
        IsSuspended = false;
        StartupPeriod = 60;
        if (runningProcess != null)
        {
            ProcessId = runningProcess.Id;
            // An exited process reads "Exited"; a live one reads "Running" if Responding is true
            // and "Suspended" otherwise. Without a process, ProcessId stays 0 and Status is
            // "Unknown".
            Status = runningProcess.HasExited ? "Exited" : runningProcess.Responding ? "Running" : "Suspended";
        }
        else
        {
            Status = "Unknown";
        }
    }

    #region Implementation of IProfilerConfiguration

    public ProcessType ProcessType { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsSuspended { get; set; }
    public bool CanModify => true;
    public string ApiKey { get; set; }
    public int StartupPeriod { get; set; }
    public bool DebugMode { get; set; }
    public ISamplingSettings SamplingSettings { get; set; }
    public int ProcessId { get; set; }
    public string Status { get; set; }

    #endregion Implementation of IProfilerConfiguration
}
