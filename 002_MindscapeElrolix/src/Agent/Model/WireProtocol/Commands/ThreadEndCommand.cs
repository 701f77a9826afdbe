/*
 * Represents a notification that carries only the common header and no body. Parse accepts a
 * payload only if it is exactly the header length, and ToBytes writes just that header tagged
 * CT_THREAD_END.
 */
using System;
using System.IO;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    public class ThreadEndCommand : CommandBase
    {
        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);
            ThrowOnExactLengthMismatch(CommandBaseConstants.HeaderLength, payload.Length);
            return this;
        }

        public override byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            {
                WriteHeaderFields(ms, CommandType.CT_THREAD_END, CommandBaseConstants.HeaderLength);
                return ms.ToArray();
            }
        }

        public override string ToString()
        {
            return $"{base.ToString()}{" ",CommandBaseConstants.UnnamedCommandSpace}Thread ended";
        }
    }
}
