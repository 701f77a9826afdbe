/*
 * Flattens batched wire commands into their sub-commands, lazily, passing every other command
 * through unchanged. Byte 2 of a raw command holds its command type. A batch has a fixed-length
 * header whose count field gives how many sub-commands follow. Each sub-command begins with its
 * own two-byte length, which counts those two bytes, so every output array is a whole
 * self-contained command.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.Agent.Model.WireProtocol;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

namespace Elrolix.Agent.Model.WireProtocol;

public static class BatchedCommandExpander
{
    public static IEnumerable<byte[]> Expand(IEnumerable<byte[]> rawCommands)
    {
        foreach (var rawCommand in rawCommands)
        {
            // this is a batched command
            if (rawCommand.Length > 2 && rawCommand[2] == (byte)CommandType.CT_BATCH)
            {
                // skip the header, which is 13 bytes
                var offset = BatchedCommand.HeaderLength;
                if (rawCommand.Length < offset)
                {
                    continue;
                }

                // BitConverter reads the count in the machine's byte order, as the writers of
                // these commands do.
                var subCommandCount = BitConverter.ToInt16(rawCommand, BatchedCommand.CommandCount_Ordinal);

                for (int i = 0; i < subCommandCount; i++)
                {
                    if (rawCommand.Length - offset < 2)
                    {
                        break;
                    }

                    // For example, bytes 05 00 at the current offset yield a 5-byte sub-command,
                    // length field included, and move offset on by 5.
                    var subCommandLength = BitConverter.ToInt16(rawCommand, offset);
                    // A zero, negative or overlong length stops this batch. Earlier sub-commands
                    // have already been yielded, and the outer loop goes on to the next raw
                    // command.
                    if (subCommandLength <= 0 || subCommandLength > rawCommand.Length - offset)
                    {
                        break;
                    }

                    byte[] subCommand = new byte[subCommandLength];
                    Array.Copy(rawCommand, offset, subCommand, 0, subCommandLength);
                    offset += subCommandLength;

                    yield return subCommand;
                }
            }
            // this is just a singular command of some sort
            else
            {
                yield return rawCommand;
            }
        }
    }
}
