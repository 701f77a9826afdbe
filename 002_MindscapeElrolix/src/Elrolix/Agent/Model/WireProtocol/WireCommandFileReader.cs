using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Elrolix.Agent.Model.WireProtocol.Commands;

namespace Elrolix.Agent.Model.WireProtocol;

/// <summary>
/// Picks the file format by suffix only; any other suffix yields no commands.
/// </summary>
public static class WireCommandFileReader
{
    public static IEnumerable<byte[]> ReadCommandsFromFile(string filePath)
    {
        // Human-readable files hold pairs of lines. Only the "┌" line carries the command bytes,
        // as a JSON array of numbers or, as WireCommandFileWriter writes them, a base64 JSON
        // string; the "└" description line is skipped.
        if (filePath.EndsWith(".commands.hr"))
        { 
            using var fileStream = File.OpenRead(filePath);
            using var streamReader = new StreamReader(fileStream);

            while (!streamReader.EndOfStream)
            {
                var line = streamReader.ReadLine();

                if (line.StartsWith("┌") && line.Length > 1)
                {
                    // Trailing padding after "┌" is whitespace around the JSON value, so the
                    // parser ignores it. The serializer reads byte[] only from base64, so an array
                    // of numbers is read as a list.
                    var rawCommand = line[1..].TrimStart().StartsWith('[')
                        ? JsonSerializer.Deserialize<List<byte>>(line[1..]).ToArray()
                        : JsonSerializer.Deserialize<byte[]>(line[1..]);

                    foreach (var command in BatchedCommandExpander.Expand([rawCommand]))
                    {
                        yield return command;
                    }
                }
            }
        }
        else if (filePath.EndsWith(".commands.raw"))
        {
            using var fileStream = File.OpenRead(filePath);

            var commandLengthBuffer = new byte[2];

            // Raw files are back-to-back commands, each starting with its own 2-byte total length,
            // which counts those two bytes.
            while (fileStream.Position < fileStream.Length)
            {
                fileStream.ReadExactly(commandLengthBuffer, 0, 2);

                var totalLength = BitConverter.ToInt16(commandLengthBuffer, 0);
                // A length below 2 could not even hold itself, so reading stops at that point
                // rather than looping.
                if (totalLength < 2)
                {
                    yield break;
                }

                var rawCommand = new byte[totalLength];

                // The length prefix is kept in the command, so each yielded command matches what
                // was written.
                Array.Copy(commandLengthBuffer, rawCommand, 2);
                // A truncated final command makes this throw, because ReadExactly needs every
                // byte.
                fileStream.ReadExactly(rawCommand, 2, totalLength - 2);

                foreach (var command in BatchedCommandExpander.Expand([rawCommand]))
                {
                    yield return command;
                }
            }
        }
    }
}
