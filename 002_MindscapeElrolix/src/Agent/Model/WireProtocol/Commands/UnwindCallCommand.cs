/*
 * Carries a single four-byte function id after the common header, read and written at offset 19
 * under CT_EXCEPTION_FRAME. Parse requires exactly 23 bytes, the header plus that id, before
 * reading it. ToBytes writes the header with length 23 and the id in platform byte order, and
 * ToString tags the command UNWIND.
 */
using System;
using System.IO;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    public class UnwindCallCommand : CommandBase
    {
        internal const int MinimumPayloadLength = 23;

        public int FunctionId { get; set; }

        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);
            ThrowOnExactLengthMismatch(MinimumPayloadLength, payload.Length);

            FunctionId = ReadInt32(payload[19..]);
            return this;
        }

        public override byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            {
                WriteHeaderFields(ms, CommandType.CT_EXCEPTION_FRAME, MinimumPayloadLength);
                ms.Write(BitConverter.GetBytes(FunctionId), 0, 4);
                return ms.ToArray();
            }
        }

        public override string ToString()
        {
            return $"{base.ToString()} [UNWIND] [FID:{FunctionId,CommandBaseConstants.FunctionIdPadding}]";
        }
    }
}
