/*
 * Reports a thrown exception with its object id, class name and correlation id. After the header
 * come the 8-byte id and two ASCII strings, each preceded by a two-byte length. Parse walks these
 * with a running index and requires the payload to end exactly after the last string. ToBytes
 * writes the same sequence and then stores the final size in the first two bytes.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    public class ExceptionRaisedWithDetailsCommand : CommandBase
    {
        /// <summary>
        /// 31 = 19 header + 8 id + two 2-byte length prefixes, i.e. both strings empty.
        /// </summary>
        internal const int MinimumPayloadLength = 31;

        public ulong ObjectId { get; set; }

        public string ClassName { get; set; } = null!;

        public string CorrelationId { get; set; } = null!;

        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);
            ObjectId = ReadUInt64(payload.Slice(19, 8));
            var index = 27;
            // A length that runs past the end, or is negative, makes Slice throw
            // ArgumentOutOfRangeException, which CommandParser wraps.
            var classNameLength = ReadShort(payload.Slice(index, 2));
            index += 2;
            ClassName = ReadAsciiString(payload.Slice(index, classNameLength));
            index += classNameLength;
            var correlationIdLength = ReadShort(payload.Slice(index, 2));
            index += 2;
            CorrelationId = ReadAsciiString(payload.Slice(index, correlationIdLength));
            index += correlationIdLength;
            // For example, "Foo" and "ab" end the index at 27+2+3+2+2 = 36, which must equal the
            // payload length.
            ThrowOnExactLengthMismatch(index, payload.Length);
            return this;
        }

        public override byte[] ToBytes()
        {
            byte[] payload;

            using (var payloadStream = new MemoryStream())
            {
                WriteHeaderFields(payloadStream, CommandType.CT_EXCEPTION_THROWN_2);

                payloadStream.Write(BitConverter.GetBytes(ObjectId), 0, sizeof(ulong));

                // Encoding.ASCII turns any non-ASCII character into '?', so such names do not
                // round-trip.
                var classNameBytes = Encoding.ASCII.GetBytes(ClassName);
                var correlationIdBytes = Encoding.ASCII.GetBytes(CorrelationId);
                payloadStream.Write(BitConverter.GetBytes((short)classNameBytes.Length), 0, sizeof(short));
                payloadStream.Write(classNameBytes, 0, classNameBytes.Length);
                payloadStream.Write(BitConverter.GetBytes((short)correlationIdBytes.Length), 0, sizeof(short));
                payloadStream.Write(correlationIdBytes, 0, correlationIdBytes.Length);
                payload = payloadStream.ToArray();
            }

            // Overwrites the default header length with the total; the 36-byte example above
            // writes 36.
            BitConverter.GetBytes((short)payload.Length).CopyTo(payload, 0);
            return payload;
        }

        public override string ToString()
        {
            return $"{base.ToString()} [EXCEPTION_RAISED_WITH_DETAILS] {ObjectId.ToString()} {ClassName} {CorrelationId}";
        }
    }
}
