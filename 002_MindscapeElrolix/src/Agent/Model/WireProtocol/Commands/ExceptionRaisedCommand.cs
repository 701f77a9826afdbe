/*
 * Reports a thrown exception by an 8-byte object id after the header, in a payload fixed at 27
 * bytes.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    public class ExceptionRaisedCommand : CommandBase
    {
        /// <summary>
        /// 27 = 19 header bytes + 8 for ObjectId.
        /// </summary>
        internal const int MinimumPayloadLength = 27;

        public ulong ObjectId { get; set; }

        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);
            // Checked before the read, so the 8-byte slice can never run past the end.
            ThrowOnExactLengthMismatch(MinimumPayloadLength, payload.Length);
            ObjectId = ReadUInt64(payload.Slice(19, 8));
            return this;
        }

        public override byte[] ToBytes()
        {
            using var payloadStream = new MemoryStream();
            // The size is fixed, so the real length goes into the header directly and needs no
            // patch afterwards.
            WriteHeaderFields(payloadStream, CommandType.CT_EXCEPTION_THROWN, MinimumPayloadLength);
            payloadStream.Write(BitConverter.GetBytes(ObjectId), 0, sizeof(ulong));
            return payloadStream.ToArray();
        }

        public override string ToString()
        {
            return $"{base.ToString()} [EXCEPTION_RAISED] {ObjectId}";
        }
    }
}
