/*
 * Marks the end of a method call. After the header it carries a function id, a tail flag and an
 * optional return value held in a length-prefixed VariableInfo blob. Parse reads the fixed part,
 * checks the total length against the blob size, then decodes the blob; ToBytes writes the fixed
 * part with an empty blob.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using Mindscape.Elrolix.Agent.Model.Conversion;
using MVT = Mindscape.Elrolix.APM.Messages.VariableType;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    public class EndCallCommand : CommandBase
    {
        /// <summary>
        /// 26 = 19 header + 4 function id + 1 tail flag + 2 return-value length.
        /// </summary>
        internal const int MinimumPayloadLength = 26;

        public VariableInfo? ReturnValue { get; set; }

        public int FunctionId { get; set; }

        public bool IsTail { get; set; }

        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);
            // These fixed reads come before the exact check, so a payload under 26 bytes fails
            // here in Slice rather than with InvalidDataException.
            FunctionId = ReadInt32(payload.Slice(19, 4));
            IsTail = ReadBoolean(payload.Slice(23, 1));
            var variableLength = ReadShort(payload.Slice(24, 2));
            // The total must be 26 plus the blob size, e.g. a 10-byte return value needs a 36-byte
            // payload.
            ThrowOnExactLengthMismatch(MinimumPayloadLength + variableLength, payload.Length);

            switch (variableLength)
            {
                // Only zero reaches this branch, because a negative length cannot match a payload
                // already known to hold at least 26 bytes.
                case <= 0:
                    ReturnValue = null;
                    break;
                default:
                    ReturnValue = VariableInfo.Parse(payload.Slice(26, variableLength));
                    break;
            }

            return this;
        }

        public override byte[] ToBytes()
        {
            byte[] payload;

            using (var payloadStream = new MemoryStream())
            {
                WriteHeaderFields(payloadStream, CommandType.CT_END);
                payloadStream.Write(BitConverter.GetBytes(FunctionId), 0, sizeof(int));
                payloadStream.Write(BitConverter.GetBytes(IsTail), 0, sizeof(bool));
                // A zero return-value length is written, so ReturnValue is not serialised and
                // these bytes parse back with ReturnValue null.
                payloadStream.Write(BitConverter.GetBytes((short)0), 0, sizeof(short));
                payload = payloadStream.ToArray();
            }

            // Replaces the default header length with the real size, 26 here.
            BitConverter.GetBytes((short)payload.Length).CopyTo(payload, 0);
            return payload;
        }

        internal virtual APM.Messages.Binary.VariableInfo? GetBinaryReturnValue()
        {
            return VariableInfoConverter.ConvertToBinary(ReturnValue);
        }

        public override string ToString()
        {
            return $"{base.ToString()} [ END ] [FID:{FunctionId,CommandBaseConstants.FunctionIdPadding}] (IsTail:{IsTail,5}) {(ReturnValue != null ? $" (Return Value: {DebugPrintVariable(ReturnValue)})" : "Return void")}";
        }
    }
}
