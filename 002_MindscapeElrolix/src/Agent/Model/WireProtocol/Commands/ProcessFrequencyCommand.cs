/*
 * Carries a 64-bit frequency value after the header, in a payload fixed at 27 bytes.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    public class ProcessFrequencyCommand : CommandBase
    {
        /// <summary>
        /// 27 = 19 header bytes + 8 for Frequency.
        /// </summary>
        internal const int MinimumPayloadLength = 27;

        public ulong Frequency { get; set; }

        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);
            // Checked before the read, so the 8-byte slice at offset 19 is always in range.
            ThrowOnExactLengthMismatch(MinimumPayloadLength, payload.Length);
            Frequency = ReadUInt64(payload.Slice(19, 8));
            return this;
        }

        public override byte[] ToBytes()
        {
            using var payloadStream = new MemoryStream();
            // The size is fixed, so the real length is written into the header up front instead of
            // being patched afterwards.
            WriteHeaderFields(payloadStream, CommandType.CT_PROCESS_FREQUENCY, MinimumPayloadLength);
            payloadStream.Write(BitConverter.GetBytes(Frequency), 0, sizeof(ulong));
            return payloadStream.ToArray();
        }

        public override string ToString()
        {
            return $"{base.ToString()}{" ",CommandBaseConstants.UnnamedCommandSpace}Process frequency set to {Frequency}";
        }
    }
}
