/*
 * Header-only command marking the start of a process: it parses and writes exactly the 19 header
 * bytes and carries no fields of its own.
 */
using System;
using System.IO;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    public class ProcessStartedCommand : CommandBase
    {
        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);
            // Fixes the length at exactly 19, so a payload with any extra byte is rejected even
            // when its declared length counts it.
            ThrowOnExactLengthMismatch(CommandBaseConstants.HeaderLength, payload.Length);
            return this;
        }

        public override byte[] ToBytes()
        {
            using var payloadStream = new MemoryStream();
            WriteHeaderFields(payloadStream, CommandType.CT_PROCESS_START);
            return payloadStream.ToArray();
        }

        public override string ToString()
        {
            return $"{base.ToString()}{" ",CommandBaseConstants.UnnamedCommandSpace}Process started";
        }

    }
}
