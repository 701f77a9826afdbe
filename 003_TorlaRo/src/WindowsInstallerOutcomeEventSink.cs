using System.Diagnostics;
using System.Text;

namespace TorlaRo;

/// <summary>
/// Writes a committed installer outcome to the Windows Application event log: the attempt id and
/// one line per subsystem, all of them codes and counts from the sanitized outcome. The event is a
/// warning when any subsystem needs attention or recovery, otherwise information.
/// </summary>
internal sealed class WindowsInstallerOutcomeEventSink : IInstallerOutcomeEventSink
{
    private const string LogName = "Application";
    private const string SourceName = "Elrolix APM Installer";
    private const int OutcomeEventId = 1000;

    public void Publish(SanitizedInstallerOutcome outcome)
    {
        // The helper runs elevated, so it may register its own event source on first use.
        if (!EventLog.SourceExists(SourceName))
        {
            EventLog.CreateEventSource(SourceName, LogName);
        }

        var message = new StringBuilder();
        message.Append("AttemptId: ").Append(outcome.AttemptId).AppendLine();
        var entryType = EventLogEntryType.Information;
        foreach (var subsystem in outcome.Subsystems)
        {
            message.Append(subsystem.Subsystem)
                .Append(": ").Append(subsystem.State)
                .Append(", ").Append(subsystem.ReasonCode)
                .Append(", affected ").Append(subsystem.AffectedCount)
                .Append(", retryable ").Append(subsystem.Retryable)
                .Append(", remediation ").Append(subsystem.RemediationId)
                .AppendLine();
            if (subsystem.State is InstallerOverallState.NeedsAttention or InstallerOverallState.RecoveryRequired)
            {
                entryType = EventLogEntryType.Warning;
            }
        }

        EventLog.WriteEntry(SourceName, message.ToString(), entryType, OutcomeEventId);
    }
}
