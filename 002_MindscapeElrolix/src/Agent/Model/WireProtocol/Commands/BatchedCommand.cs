/*
 * Wraps a raw batch payload, reading three header fields from fixed offsets in native byte order
 * and recording the UTC time the object was built; the internal parameterless constructor leaves
 * every field at its default.
 */
namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    public class BatchedCommand
    {
        public const int CommandCount_Ordinal = 3;
        public const int Counter_Ordinal = 5;
        public const int ProcessId_Ordinal = 9;
        public const int HeaderLength = 13;

        /// <summary>
        /// The payload must hold at least HeaderLength (13) bytes, because the reads cover bytes
        /// 3–4, 5–8 and 9–12 and a shorter span makes the range slicing throw; bytes 0–2 are not
        /// read here.
        /// </summary>
        public BatchedCommand(ReadOnlyMemory<byte> payload)
        {
            CommandCount = BitConverter.ToInt16(payload.Span[CommandCount_Ordinal..(CommandCount_Ordinal + 2)]);
            Counter = BitConverter.ToUInt32(payload.Span[Counter_Ordinal..(Counter_Ordinal + 4)]);
            ProcessId = BitConverter.ToInt32(payload.Span[ProcessId_Ordinal..(ProcessId_Ordinal + 4)]);
            // The whole buffer is kept, header included, and ReadOnlyMemory only refers to it
            // without copying.
            Payload = payload;
            // Timestamp is the construction time, not a value taken from the payload.
            Timestamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Used for providing a dummy batch when sending server messages
        /// that won't go through the standard logging process.
        /// </summary>
        internal BatchedCommand()
        {
        }

        public int ProcessId { get; internal set; }

        public uint Counter { get; internal set; }

        public short CommandCount { get; internal set; }

        public ReadOnlyMemory<byte> Payload { get; internal set; }

        public DateTime Timestamp { get; internal set; }
    }
}
