/*
 * Encodes and decodes the transaction-start command. After the common header come three
 * length-prefixed ASCII strings in the order API key, technology type, process type, then an
 * optional fourth for the span id. Parse and ToBytes use the same field order. ToBytes works out
 * the full length before writing anything because it passes that length to WriteHeaderFields
 * rather than patching it afterwards.
 */
namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
    /// <summary>
    /// A command sent by the profiling agent that starts a new transaction.
    /// </summary>
    public class BeginTransactionCommand : CommandBase
    {
        internal const int MinimumPayloadLength = 25;

        public string ApiKey { get; set; }
        public string ProcessType { get; set; }
        public string TechnologyType { get; set; }

        public string SpanId { get; set; }

        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            ParseHeader(payload);

            // Fields begin at byte 19. Each string is a 2-byte length followed by that many bytes,
            // and index moves past both, so a length larger than what remains makes the slice
            // throw.
            var index = 19;

            // Get the API key (variable length).
            var length = ReadShort(payload[index..(index + 2)]);
            index += 2;

            ApiKey = ReadAsciiString(payload[index..(index + length)]);
            index += length;

            // Get the technology type (variable length).
            length = ReadShort(payload[index..(index + 2)]);
            index += 2;

            TechnologyType = ReadAsciiString(payload[index..(index + length)]);
            index += length;

            // Get the process type (variable length).
            length = ReadShort(payload[index..(index + 2)]);
            index += 2;

            ProcessType = ReadAsciiString(payload[index..(index + length)]);
            index += length;

            // Get the SpanId if it's present.
            if (index != payload.Length)
            {
                // Get the SpanId (variable length).
                length = ReadShort(payload[index..(index + 2)]);
                index += 2;

                // Any bytes left after the process type are read as a span id, with no
                // exact-length check afterwards. A payload that ends right after the process type
                // leaves SpanId untouched, which is null on a new instance.
                SpanId = ReadAsciiString(payload[index..(index + length)]);
            }

            return this;
        }

        public override byte[] ToBytes()
        {
            // Encode it as ASCII
            var technologyType = System.Text.Encoding.ASCII.GetBytes(TechnologyType);
            // GetBytes throws ArgumentNullException on null, so ApiKey, TechnologyType and
            // ProcessType must be set before calling. ASCII encoding replaces non-ASCII characters
            // with '?'.
            var processType = System.Text.Encoding.ASCII.GetBytes(ProcessType);
            var apiKey = System.Text.Encoding.ASCII.GetBytes(ApiKey);

            var spanIdBytes = Array.Empty<byte>();

            // Example: technology type 3 bytes, process type 2, API key 4 gives HeaderLength + 2+3
            // + 2+2 + 2+4 = HeaderLength + 15. The sum is cast to short, so it can only represent
            // totals up to 32767.
            var commandLength = (short) (CommandBaseConstants.HeaderLength + 2 + technologyType.Length + 2 + processType.Length + 2 + apiKey.Length);

            // A null SpanId leaves the field out entirely, which matches Parse, since Parse only
            // reads a span id when bytes remain after the process type.
            if (SpanId != null)
            {
                spanIdBytes = System.Text.Encoding.ASCII.GetBytes(SpanId);
                commandLength += (short) (2 + spanIdBytes.Length);
            }

            using var stream = new MemoryStream();

            // Write the base fields.
            WriteHeaderFields(stream, CommandType.CT_BEGIN_TRANSACTION, commandLength);

            // The write order (API key, technology type, process type) must match Parse, even
            // though the encodings above are computed in a different order.
            stream.Write(BitConverter.GetBytes((short) apiKey.Length), 0, 2);
            stream.Write(apiKey, 0, apiKey.Length);
            stream.Write(BitConverter.GetBytes((short) technologyType.Length), 0, 2);
            stream.Write(technologyType, 0, technologyType.Length);
            stream.Write(BitConverter.GetBytes((short) processType.Length), 0, 2);
            stream.Write(processType, 0, processType.Length);

            if (SpanId != null)
            {
                stream.Write(BitConverter.GetBytes((short) spanIdBytes.Length), 0, 2);
                stream.Write(spanIdBytes, 0, spanIdBytes.Length);
            }

            return stream.ToArray();
        }

        public override string ToString()
        {
            // PadLeft on a one-space string gives a run of spaces UnnamedCommandSpace wide, or a
            // single space if that value is 1 or less. SpanId is not included in the text.
            var padding = " ".PadLeft(CommandBaseConstants.UnnamedCommandSpace);

            return $"{base.ToString()}" +
                   $"{padding}Transaction started. " +
                   $"Technology Type: {TechnologyType}, " +
                   $"Process Type: {ProcessType}, " +
                   $"ApiKey: {ApiKey}";
        }
    }
}
