/*
 * Saves wire commands to disk in one of two forms. The raw form appends the bytes, batches
 * included, to "<name>.commands.raw", which WireCommandFileReader walks by each command's two-byte
 * length prefix. The human-readable form expands batches and writes two lines per sub-command to
 * "<name>.commands.hr".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

namespace Elrolix.Agent.Model.WireProtocol;

public static class WireCommandFileWriter
{
    public static async Task WriteToFileAsync(string fileName, ReadOnlyMemory<byte> rawCommand, bool humanReadable, CancellationToken token)
    {
        if (humanReadable)
        {
            var outputLines = new List<string>();

            foreach (var command in BatchedCommandExpander.Expand([rawCommand.ToArray()]))
            {
                var parsedCommand = CommandParser.Parse(command);

                // The 42 spaces pad the line. System.Text.Json writes the byte array as a base64
                // string, the form the reader expects after "┌".
                outputLines.Add($"┌{string.Empty,42}{JsonSerializer.Serialize(command)}");
                // A null parse result is still written, so every "┌" line has a matching "└" line.
                outputLines.Add($"└{parsedCommand?.ToString() ?? "returned null"}");
            }

            await File.AppendAllLinesAsync(fileName + ".commands.hr", outputLines, token);
        }
        else
        {
            // Append mode creates the file when it is missing, and otherwise adds to its end.
            await using var stream = new FileStream(fileName + ".commands.raw", FileMode.Append);

            await stream.WriteAsync(rawCommand, token);
        }
    }
    
    public static void WriteToFile(string fileName, IEnumerable<byte[]> rawCommands, bool humanReadable)
    {
        foreach (var command in rawCommands)
        {
            // Each command is written and completed before the next starts, so the file keeps
            // their order.
            WriteToFileAsync(fileName, command, humanReadable, CancellationToken.None).GetAwaiter().GetResult();
        }
    }
}
