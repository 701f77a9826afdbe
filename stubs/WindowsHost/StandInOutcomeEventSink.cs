// Stand-in for the Windows event log that installer outcomes are published to, used only off
// Windows: each published outcome is appended as one JSON line to events.jsonl in the current folder.
using System.Text.Json;

namespace TorlaRo;

internal sealed class StandInOutcomeEventSink : IInstallerOutcomeEventSink
{
    public void Publish(SanitizedInstallerOutcome outcome) =>
        File.AppendAllText(
            StandInWindowsHost.EventsPath,
            JsonSerializer.Serialize(outcome, StandInWindowsHost.Json) + "\n");
}
