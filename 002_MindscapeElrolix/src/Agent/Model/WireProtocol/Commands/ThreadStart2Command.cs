/*
 * Carries a thread-start notification that names the parent thread in a four-byte id after the
 * header; 23 is that id's offset 19 plus its four bytes. Parse reads the id only when bytes follow
 * offset 19. When none do, ParentThreadId keeps its current value, which on a new instance is 0
 * and so throws. ToBytes writes the id in platform byte order.
 */
using System;
using System.IO;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    public class ThreadStart2Command : CommandBase
    {
        internal const int MinimumPayloadLength = 23;

        public int ParentThreadId { get; set; }

        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);
            if (payload[19..].Length > 0)
            {
                ParentThreadId = ReadInt32(payload[19..]);
            }

            if (ParentThreadId <= 0)
                throw new InvalidDataException("ParentThreadId cannot be equal or less than zero");
            return this;
        }

        public override byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            {
                WriteHeaderFields(ms, CommandType.CT_THREAD_START_2, MinimumPayloadLength);
                ms.Write(BitConverter.GetBytes(ParentThreadId), 0, 4);
                return ms.ToArray();
            }
        }

        public override string ToString()
        {
            return $"{base.ToString()}{" ",CommandBaseConstants.UnnamedCommandSpace}Thread started, spawned by {ParentThreadId}";
        }
    }
}
