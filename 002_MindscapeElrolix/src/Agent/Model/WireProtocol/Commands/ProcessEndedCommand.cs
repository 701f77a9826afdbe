/*
 * Header-only command marking the end of a process: it parses and writes exactly the 19 header
 * bytes and carries no fields of its own.
 */
using System;
using System.IO;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    public class ProcessEndedCommand : CommandBase
    {
        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);
            // Beyond ParseHeader's match of declared and received length, this fixes both at 19,
            // so any trailing byte throws.
            ThrowOnExactLengthMismatch(CommandBaseConstants.HeaderLength, payload.Length);
            return this;
        }

        public override byte[] ToBytes()
        {
            using var payloadStream = new MemoryStream();
            WriteHeaderFields(payloadStream, CommandType.CT_PROCESS_END);
            return payloadStream.ToArray();
        }

        public override string ToString()
        {
            return $"{base.ToString()}{" ",CommandBaseConstants.UnnamedCommandSpace}Process ended";
        }
    }
}
