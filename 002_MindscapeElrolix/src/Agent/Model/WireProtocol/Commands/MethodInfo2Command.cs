/*
 * Method-mapping command with the same layout as MethodInfoCommand plus a trailing one-byte
 * MethodCallSource. Parse repeats the base reading rather than calling it, because the base Parse
 * requires the payload to end right after the method name, which the extra byte would fail.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    public class MethodInfo2Command : MethodInfoCommand
    {
        /// <summary>
        /// 28 = 19 header + 4 function id + two 2-byte length prefixes + 1 source byte. The new
        /// modifier hides the base value of 27.
        /// </summary>
        internal new const int MinimumPayloadLength = 28;

        public MethodCallSource Source { get; set; }

        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);
            FunctionId = ReadInt32(payload.Slice(19, 4));
            var index = 23;
            var classNameLength = ReadShort(payload.Slice(index, 2));
            index += 2;
            // Names go through the shared cache inherited from MethodInfoCommand, keyed by their
            // raw bytes.
            ClassName = ParsedNameCache.GetOrAdd(payload.Slice(index, classNameLength));
            index += classNameLength;
            var methodNameLength = ReadShort(payload.Slice(index, 2));
            index += 2;
            MethodName = ParsedNameCache.GetOrAdd(payload.Slice(index, methodNameLength));
            index += methodNameLength;
            // With class "A.B" and method "Run", Source sits at offset 33 in a 34-byte payload. No
            // end check follows, so bytes after Source are ignored as long as the declared length
            // covers them.
            Source = (MethodCallSource)ReadByte(payload.Slice(index, 1));
            return this;
        }

        public override byte[] ToBytes()
        {
            byte[] payload;

            using (var payloadStream = new MemoryStream())
            {
                WriteHeaderFields(payloadStream, CommandType.CT_METHODINFO_2);
                payloadStream.Write(BitConverter.GetBytes(FunctionId), 0, sizeof(int));
                var classNameBytes = Encoding.ASCII.GetBytes(ClassName);
                var methodNameBytes = Encoding.ASCII.GetBytes(MethodName);
                payloadStream.Write(BitConverter.GetBytes((short)classNameBytes.Length), 0, sizeof(short));
                payloadStream.Write(classNameBytes, 0, classNameBytes.Length);
                payloadStream.Write(BitConverter.GetBytes((short)methodNameBytes.Length), 0, sizeof(short));
                payloadStream.Write(methodNameBytes, 0, methodNameBytes.Length);
                payloadStream.WriteByte((byte)Source);
                payload = payloadStream.ToArray();
            }

            // Patches the real total (34 in the example) over the default header length.
            BitConverter.GetBytes((short)payload.Length).CopyTo(payload, 0);
            return payload;
        }

        public override string ToString()
        {
            return $"{base.ToString()} [ MAP ] [FID:{FunctionId,CommandBaseConstants.FunctionIdPadding}] ==> {ClassName}::{MethodName}, Source = {Source}";
        }
    }
}
