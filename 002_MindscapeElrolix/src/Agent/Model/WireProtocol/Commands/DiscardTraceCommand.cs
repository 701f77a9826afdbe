/*
 * Header-only command for discarding a trace: it parses and writes exactly the 19 header bytes and
 * carries no fields of its own.
 */
using System;
using System.IO;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    public class DiscardTraceCommand : CommandBase
    {
        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);
            // ParseHeader only matched the declared length to the received length; this also fixes
            // both at 19, so any trailing byte throws.
            ThrowOnExactLengthMismatch(CommandBaseConstants.HeaderLength, payload.Length);
            return this;
        }

        public override byte[] ToBytes()
        {
            using var payloadStream = new MemoryStream();
            WriteHeaderFields(payloadStream, CommandType.CT_DISCARD_TRACE);
            return payloadStream.ToArray();
        }

        public override string ToString()
        {
            return $"{base.ToString()}{" ",CommandBaseConstants.UnnamedCommandSpace}Discard Trace";
        }

    }
}
