/*
 * Represents a thread-start notification with no body beyond the common header. Parse requires a
 * payload of exactly the header length, and ToBytes emits only that header tagged CT_THREAD_START;
 * ThreadStart2Command also names the parent thread.
 */
using System;
using System.IO;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    public class ThreadStartCommand : CommandBase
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
                WriteHeaderFields(ms, CommandType.CT_THREAD_START, CommandBaseConstants.HeaderLength);
                return ms.ToArray();
            }
        }

        public override string ToString()
        {
            return $"{base.ToString()}{" ",CommandBaseConstants.UnnamedCommandSpace}Thread started";
        }
    }
}
