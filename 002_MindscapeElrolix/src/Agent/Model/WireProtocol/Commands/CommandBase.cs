/*
 * Base class for the command classes: it holds the four header fields shared by all commands,
 * reads them from a received payload and writes them back out, and gives subclasses length checks
 * and a debug formatter. A subclass Parse calls ParseHeader first, which validates the payload and
 * fills Type, ProcessId, ThreadId and Timestamp. It then reads its own bytes from offset 19
 * onward, optionally using the protected length checks. A subclass ToBytes writes the header
 * through WriteHeaderFields and appends its fields; variable-length subclasses then overwrite the
 * first two bytes with the final size. Failed checks throw InvalidDataException.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Utilities;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    public abstract class CommandBase : WireProtocolSerializableEntity, ICommand
    {
        // Implementations MUST call ParseHeader() first thing, then read payload-specific
        // bytes including any length-prefixed strings or variable-length structures.
        // Return `this` cast to ICommand.
        public abstract ICommand Parse(ReadOnlySpan<byte> payload);

        // Implementations write their own content and return the full serialised bytes.
        public abstract byte[] ToBytes();

        /// <summary>
        /// Set by ParseHeader from the type byte with a plain cast, so a value with no named
        /// CommandType member is kept as is.
        /// </summary>
        public CommandType Type { get; set; }

        public long Timestamp { get; set; }

        public int ProcessId { get; set; }

        public int ThreadId { get; set; }

        // ── Shared header parsing ─────────────────────────────────────────
        // Validates the 19-byte fixed header and extracts the four common
        // fields. Called by every Parse() implementation before its own fields.
        // Throws InvalidDataException on malformed input — callers must not
        // need to re-validate.
        internal void ParseHeader(ReadOnlySpan<byte> payload)
        {
            // Ensures at least the 19 header bytes exist before the header struct is read from the
            // span.
            ThrowOnLengthMismatch(CommandBaseConstants.HeaderLength, payload.Length);
            // MemoryMarshal.Read reinterprets the bytes in the host's byte order, the same order
            // BitConverter uses in WriteHeaderFields.
            var header = System.Runtime.InteropServices.MemoryMarshal.Read<PayloadHeader>(payload);
            // The length declared in the first two bytes must equal the number of bytes received.
            // A truncated or padded payload is rejected here before any subclass field is read;
            // for example, declared 26 with 27 bytes received throws.
            ThrowOnExactLengthMismatch(payload.Length, header.Length);
            Type = (CommandType)header.Type;
            ProcessId = header.ProcessId;
            ThreadId = header.ThreadId;
            Timestamp = header.Timestamp;
        }

        /// <summary>
        /// Puts ProcessId in the high 32 bits and ThreadId in the low 32. The uint cast stops a
        /// negative thread id from sign-extending over the process id. For example, PID 1 and TID
        /// -1 give 0x00000001_FFFFFFFF rather than -1.
        /// </summary>
        public long UniqueTraceKey => (long)ProcessId << 32 | (uint)ThreadId;

        /// <summary>
        /// Text form of the same pair, e.g. PID 1234 and TID 56 give "1234::56".
        /// </summary>
        public string UniqueTraceKeyAsText => $"{ProcessId}::{ThreadId}";

        public long UniqueProcessKey => ProcessId;

        public override string ToString()
        {
            // The PID is left-aligned and the TID right-aligned, each in five columns, so log
            // lines line up.
            return $"[TS:{Timestamp}] [PID:{ProcessId,-5}] [TID:{ThreadId,5}]";
        }

        /// <summary>
        /// Checks only a lower bound. The throw sits in a NoInlining helper so this inlined check
        /// stays small.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected static void ThrowOnLengthMismatch(long expected, long actual)
        {
            if (actual < expected)
            {
                ThrowMinimumLengthMismatch(expected, actual);
            }
        }

        /// <summary>
        /// Requires an exact match; subclasses call it with the size they expect first and the
        /// received payload length second.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected static void ThrowOnExactLengthMismatch(long expected, long actual)
        {
            if (actual != expected)
            {
                ThrowExactLengthMismatch(expected, actual);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ThrowMinimumLengthMismatch(long expected, long actual)
        {
            throw new InvalidDataException($"Mismatch on length: {actual}, {expected} minimum required");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ThrowExactLengthMismatch(long expected, long actual)
        {
            throw new InvalidDataException($"Mismatch on command length: declared {actual}, received {expected}");
        }

        /// <summary>
        /// Writes the 19 header bytes in the order ParseHeader reads them: length (2), type (1),
        /// process id (4), thread id (4), timestamp (8). Length defaults to 19, which is correct
        /// only for header-only commands; variable-length commands patch it after writing.
        /// </summary>
        protected void WriteHeaderFields(MemoryStream payloadStream, CommandType type, short length = CommandBaseConstants.HeaderLength)
        {
            payloadStream.Write(BitConverter.GetBytes(length), 0, sizeof(short));
            payloadStream.WriteByte((byte)type);
            payloadStream.Write(BitConverter.GetBytes(ProcessId), 0, sizeof(int));
            payloadStream.Write(BitConverter.GetBytes(ThreadId), 0, sizeof(int));
            payloadStream.Write(BitConverter.GetBytes(Timestamp), 0, sizeof(long));
        }
        
        /// <summary>
        /// BinaryWriter always writes little-endian, so on a little-endian host this gives the same
        /// bytes as the MemoryStream overload.
        /// </summary>
        protected void WriteHeaderFields(BinaryWriter binaryWriter, CommandType type, short length = CommandBaseConstants.HeaderLength)
        {
            binaryWriter.Write(length);
            binaryWriter.Write((byte)type);
            binaryWriter.Write(ProcessId);
            binaryWriter.Write(ThreadId);
            binaryWriter.Write(Timestamp);
        }

        /// <summary>
        /// Builds "Type Name = value" for logging. Null-like and empty-string types print a marker
        /// instead of values; other types print each entry in Values, and nested VariableInfo
        /// entries are printed recursively.
        /// </summary>
        protected static string DebugPrintVariable(VariableInfo variable)
        {
            var valueBuilder = new StringBuilder();
            valueBuilder.AppendFormat("{0} {1} = ", variable.Type, variable.Name);
            
            switch (variable.Type)
            {
                case VariableType.VT_EMPTYSTRING:
                    valueBuilder.Append("<empty>");
                    break;
                case VariableType.VT_VOID:
                case VariableType.VT_NULLSTRING:
                case VariableType.VT_NULLOBJECT:
                    valueBuilder.Append("<null>");
                    break;
                case VariableType.VT_ARRAY:
                    valueBuilder.AppendFormat(" {0}[{1}] = [", variable.TypeArgument, variable.Values.Length);

                    for (var i = 0; i < variable.Values.Length; i++)
                    {
                        // Only VT_BYTE and VT_ARRAY element types add content. For any other
                        // element type, only the element type, count and brackets appear.
                        switch (variable.TypeArgument)
                        {
                            case VariableType.VT_BYTE:
                                DecodeByte(valueBuilder, (byte) variable.Values[i], i >= variable.Values.Length -1);
                                break;
                            case VariableType.VT_ARRAY:
                                // The cast expects every element of a nested array to be a
                                // VariableInfo.
                                valueBuilder.Append(DebugPrintVariable((VariableInfo) variable.Values[i]));
                                if (i < variable.Values.Length - 1)
                                {
                                    valueBuilder.Append(", ");
                                }
                                break;
                        }
                    }
                    valueBuilder.Append(']');
                    break;
                case VariableType.VT_BYTE:
                    for (var i = 0; i < variable.Values.Length; i++)
                    {
                        DecodeByte(valueBuilder, (byte)variable.Values[i], i >= variable.Values.Length - 1);
                    }
                    break;
                default:
                    for (var i = 0; i < variable.Values.Length; i++)
                    {
                        // In the default case, nested VariableInfo values recurse and anything
                        // else is appended through its ToString.
                        if (variable.Values[i] is VariableInfo)
                        {
                            valueBuilder.Append(DebugPrintVariable((VariableInfo)variable.Values[i]));
                        }
                        else
                        {
                            valueBuilder.Append(variable.Values[i]);
                        }
                        if (i < variable.Values.Length - 1)
                        {
                            valueBuilder.Append(", ");
                        }
                    }
                    break;
            }

            return valueBuilder.ToString();
        }

        private static void DecodeByte(StringBuilder builder, byte value, bool isLastByte)
        {
            // Printable range is '!' (0x21) to '~' (0x7E); the space character falls outside it
            // and is shown in hex.
            var isAscii = value >= (byte)'!' && value <= (byte)'~';

            if (isAscii)
            {
                // Printable bytes get no separator, so ASCII text reads as a run: bytes
                // 'O','K',0x00 print as "OK" followed by the hex form of 0x00.
                builder.Append((char) value);
            }
            else
            {
                builder.Append(ByteUtils.GetHexValue(value));
                // A separator follows only a hex value, and only when more bytes come after it.
                if (!isLastByte)
                {
                    builder.Append(", ");
                }
            }
        }
    }
}
