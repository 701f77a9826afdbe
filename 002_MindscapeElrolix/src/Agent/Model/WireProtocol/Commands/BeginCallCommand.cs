using Mindscape.Elrolix.Agent.Model.Conversion;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    /// <summary>
    /// A command sent when beginning a method call.
    /// </summary>
    public class BeginCallCommand : CommandBase
    {
        /// <summary>
        /// 19-byte header + 4 function ID + 8 instance ID + 1 argument count = 32. CT_BEGIN_2 adds
        /// an 8-byte operation ID, for 40.
        /// </summary>
        internal const int MinimumPayloadLength = 32;

        public int FunctionId { get; set; }

        public ulong InstanceId { get; set; }

        public VariableInfo[] Arguments { get; set; } = Array.Empty<VariableInfo>();

        public ulong OperationId { get; set; }

        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            // Parse the header (length + command + processId + threadId + timestamp)...
            ParseHeader(payload);

            // Get the function ID (Int).
            var index = 19;
            // Fields start right after the 19-byte header.
            FunctionId = ReadInt32(payload[index..(index + 4)]);
            index += 4;

            // Get the instance ID (UInt64).
            InstanceId = ReadUInt64(payload[index..(index + 8)]);
            index += 8;

            // Get the operation context ID (UInt64), if present.
            OperationId = 0;
            if (Type == CommandType.CT_BEGIN_2)
            {
                // The operation ID is the one field that raises the minimum from 32 to 40, so it
                // is checked here.
                ThrowOnLengthMismatch(40, payload.Length);

                OperationId = ReadUInt64(payload[index..(index + 8)]);
                index += 8;
            }

            // Get the number of arguments (byte).
            var argumentCount = ReadByte(payload[index..(index + 1)]);
            index += 1;

            // A zero count reuses the shared empty array instead of allocating one.
            Arguments = argumentCount == 0 ? Array.Empty<VariableInfo>() : new VariableInfo[argumentCount];

            // Iterate through the arguments.
            for (var i = 0; i < argumentCount; i++)
            {
                // Get the argument length (short).
                var length = ReadShort(payload[index..]);
                // Each argument is a 2-byte length followed by that many bytes. ReadShort uses
                // only the first two bytes of the open-ended slice, and a length running past the
                // payload makes the Slice below throw.
                index += 2;

                // Now pass the payload along to the packet.
                var argument = VariableInfo.Parse(payload.Slice(index, length));
                index += length;

                // If there was a valid argument, then add it to the collection.
                if (argument != null)
                {
                    // A null result leaves its slot null, so Arguments can hold nulls while its
                    // length still equals the declared count.
                    Arguments[i] = argument;
                }
            }

            // Every byte must be consumed, so trailing data after the last argument is rejected.
            ThrowOnExactLengthMismatch(index, payload.Length);

            return this;
        }

        public override byte[] ToBytes()
        {
            byte[] data;

            using (var stream = new MemoryStream())
            {
                // CT_BEGIN_2 is chosen when the command was parsed as one or when an operation ID
                // is set, so a nonzero OperationId is never dropped. A CT_BEGIN_2 with OperationId
                // 0 still writes 8 zero bytes.
                var type = Type == CommandType.CT_BEGIN_2 || OperationId != 0 ? CommandType.CT_BEGIN_2 : CommandType.CT_BEGIN;

                // Write the base fields.
                WriteHeaderFields(stream, type, CommandBaseConstants.HeaderLength);

                // Write the function ID (int)...
                stream.Write(BitConverter.GetBytes(FunctionId), 0, 4);

                // Write the instance ID (ulong)...
                stream.Write(BitConverter.GetBytes(InstanceId), 0, 8);

                // Write the operation context ID (ulong), if present...
                if (type == CommandType.CT_BEGIN_2)
                {
                    stream.Write(BitConverter.GetBytes(OperationId), 0, 8);
                }

                // Write the number of arguments (byte)...
                stream.WriteByte(0);

                // Arguments are never written. The count is always zero, so parsing this output
                // gives an empty Arguments array. With a 19-byte header the patched length is 32,
                // or 40 for CT_BEGIN_2.
                data = stream.ToArray();
            }

            // Set the length.
            BitConverter.GetBytes((short) data.Length).CopyTo(data, 0);

            return data;
        }

        /// <summary>
        /// HasOperationId follows OperationId, not Type, so a CT_BEGIN_2 carrying 0 reports false.
        /// </summary>
        public virtual ProfiledMethodCall GetProfiledMethodCall()
        {
            var call = new ProfiledMethodCall
            {
                FunctionId = FunctionId,
                InstanceId = InstanceId,
                HasOperationId = OperationId != 0,
                Timestamp = Timestamp
            };

            // This also guards against a null Arguments, since the setter is public.
            if (Arguments is { Length: > 0 })
            {
                var arguments = new List<APM.Messages.Binary.VariableInfo>(Arguments.Length);

                foreach (var argument in Arguments)
                {
                    arguments.Add(VariableInfoConverter.ConvertToBinary(argument));
                }

                call.SetParsedArguments(arguments);
            }

            return call;
        }

        public override string ToString()
        {
            // An instance ID of 0 prints as unknown. The operation ID is printed for CT_BEGIN_2
            // only, even when it is 0.
            var instanceId = InstanceId == 0 ? "(Instance: Unknown)" : $"(Instance: {InstanceId})";
            var operationId = Type == CommandType.CT_BEGIN_2 ? $" (Operation: {OperationId})" : string.Empty;

            return $"{base.ToString()} [BEGIN] [FID:{FunctionId,CommandBaseConstants.FunctionIdPadding}] {instanceId}{operationId} (Args [{Arguments?.Length ?? 0}]: {DebugPrintArguments(Arguments)})";
        }

        private string DebugPrintArguments(IReadOnlyList<VariableInfo> arguments)
        {
            if (arguments is null || arguments.Count == 0)
            {
                return "no args";
            }

            var sb = new System.Text.StringBuilder();

            for (var index = 0; index < arguments.Count; index++)
            {
                sb.Append(DebugPrintVariable(arguments[index]));

                // No need for a separator after the last variable.
                if (index < (arguments.Count - 1))
                {
                    sb.Append(", ");
                }
            }

            return sb.ToString();
        }
    }
}
