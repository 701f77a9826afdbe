/*
 * Header-only command about profiler sampling: it parses and writes exactly the 19 header bytes
 * and carries no fields of its own.
 */
using System;
using System.IO;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    public class ProfilerSamplingCommand : CommandBase
    {
        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);
            // ParseHeader matched the declared length to the bytes received; this also requires
            // both to be 19, so trailing bytes throw.
            ThrowOnExactLengthMismatch(CommandBaseConstants.HeaderLength, payload.Length);
            return this;
        }

        public override byte[] ToBytes()
        {
            using var payloadStream = new MemoryStream();
            WriteHeaderFields(payloadStream, CommandType.CT_PROFILER_SAMPLING);
            return payloadStream.ToArray();
        }

        public override string ToString()
        {
            return $"{base.ToString()}{" ",CommandBaseConstants.UnnamedCommandSpace}Profiler Sampling";
        }
    }
}
