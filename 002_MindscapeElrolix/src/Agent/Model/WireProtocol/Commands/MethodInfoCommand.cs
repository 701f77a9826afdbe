/*
 * Carries a numeric function id together with a class name and a method name. After the header
 * come the 4-byte id and two ASCII strings, each with a two-byte length prefix. Parse reads them
 * with a running index, resolves each name through a shared cache, and requires the payload to end
 * exactly after the method name. ToBytes writes the same sequence and then patches the total
 * length into the first two bytes.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Mindscape.Elrolix.Agent.Model.Conversion;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    public class MethodInfoCommand : CommandBase
    {
        /// <summary>
        /// 27 = 19 header + 4 function id + two 2-byte length prefixes, i.e. both names empty.
        /// </summary>
        internal const int MinimumPayloadLength = 27;

        /// <summary>
        /// Static, so every instance of this class and of MethodInfo2Command resolves names through
        /// the one shared cache.
        /// </summary>
        internal static readonly AsciiStringCache ParsedNameCache = AsciiStringCache.Shared;

        public int FunctionId { get; set; }

        public string ClassName { get; set; } = null!;

        public string MethodName { get; set; } = null!;
        
        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);
            FunctionId = ReadInt32(payload.Slice(19, 4));
            var index = 23;
            var classNameLength = ReadShort(payload.Slice(index, 2));
            index += 2;
            // A class-name length beyond the remaining bytes makes Slice throw
            // ArgumentOutOfRangeException, which CommandParser wraps.
            ClassName = ParsedNameCache.GetOrAdd(payload.Slice(index, classNameLength));
            index += classNameLength;
            var methodNameLength = ReadShort(payload.Slice(index, 2));
            index += 2;
            MethodName = ParsedNameCache.GetOrAdd(payload.Slice(index, methodNameLength));
            index += methodNameLength;
            // With "Foo" and "Bar", the index ends at 23+2+3+2+3 = 33, which must be the payload
            // length.
            ThrowOnExactLengthMismatch(index, payload.Length);
            return this;
        }

        public override byte[] ToBytes()
        {
            byte[] payload;

            using (var payloadStream = new MemoryStream())
            {
                WriteHeaderFields(payloadStream, CommandType.CT_METHODINFO);
                payloadStream.Write(BitConverter.GetBytes(FunctionId), 0, sizeof(int));
                // Encoded as ASCII to match the ASCII decoding on the parse side; characters
                // outside ASCII become '?'.
                var classNameBytes = Encoding.ASCII.GetBytes(ClassName);
                var methodNameBytes = Encoding.ASCII.GetBytes(MethodName);
                payloadStream.Write(BitConverter.GetBytes((short)classNameBytes.Length), 0, sizeof(short));
                payloadStream.Write(classNameBytes, 0, classNameBytes.Length);
                payloadStream.Write(BitConverter.GetBytes((short)methodNameBytes.Length), 0, sizeof(short));
                payloadStream.Write(methodNameBytes, 0, methodNameBytes.Length);
                payload = payloadStream.ToArray();
            }

            // Uses BitConverter's host byte order, as the header reader does, to store the total
            // (33 in the example) in the first two bytes.
            BitConverter.GetBytes((short)payload.Length).CopyTo(payload, 0);
            return payload;
        }

        public override string ToString()
        {
            return $"{base.ToString()} [ MAP ] [FID:{FunctionId,CommandBaseConstants.FunctionIdPadding}] ==> {ClassName}::{MethodName}";
        }
    }
}
