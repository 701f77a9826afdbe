/*
 * Encodes and decodes an incoming HTTP request record. After the common header it holds a URL with
 * a 2-byte length, an HTTP verb with a 1-byte length, a 2-byte status code and an 8-byte duration.
 * ToBytes writes a placeholder length into the header and overwrites the first two bytes once the
 * total size is known. Parse checks the declared length against a minimum of 32 and requires the
 * fields to end exactly at the payload's end.
 */
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.ExtendedCommands
{
    public class HttpIncomingRequestInformationCommand : CommandBase
    {
        internal const int MinimumPayloadLength = 32;

        public string Url { get; set; }
        public string HttpVerb { get; set; }
        public ushort StatusCode { get; set; }
        public long Duration { get; set; }

        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            // The declared length is the short at bytes 0–1, the same slot that ToBytes patches
            // after building the array.
            var declaredLength = BitConverter.ToInt16(payload);
            ThrowOnLengthMismatch(MinimumPayloadLength, declaredLength);

            // Parse the header.
            ParseHeader(payload);

            var index = 19;

            // The Url length (short).
            var urllength = ReadShort(payload[index..(index + 2)]);
            index += 2;

            // The Url (variable length).
            Url = ReadUnicodeString(payload[index..(index + urllength)]);
            // ReadUnicodeString picks UTF-16 when the second byte is zero and UTF-8 otherwise.
            // ToBytes writes the URL as UTF-8, so a URL such as "/a" reads back through the UTF-8
            // branch.
            index += urllength;

            // The HttpVerb length (byte).
            var verblength = ReadByte(payload[index..(index + 1)]);
            index += 1;

            // The HttpVerb (variable length).
            HttpVerb = ReadUnicodeString(payload[index..(index + verblength)]);
            index += verblength;

            // The HTTP status code (ushort).
            StatusCode = ReadUShort(payload[index..(index + 2)]);
            // The status code is two bytes and the duration eight, both in native byte order as
            // written by BitConverter.GetBytes.
            index += 2;

            // The Duration (Long).
            Duration = ReadInt64(payload[index..(index + 8)]);
            index += 8;

            ThrowOnExactLengthMismatch(index, payload.Length);

            return this;
        }

        public override byte[] ToBytes()
        {
            byte[] data;

            using (var stream = new MemoryStream())
            {
                // Write the base fields
                WriteHeaderFields(stream, CommandType.CT_HTTP_INCOMING_INFORMATION, CommandBaseConstants.HeaderLength);

                var url = System.Text.Encoding.UTF8.GetBytes(Url);
                var httpVerb = System.Text.Encoding.ASCII.GetBytes(HttpVerb);

                stream.Write(BitConverter.GetBytes((short)url.Length), 0, 2);
                stream.Write(url, 0, url.Length);
                // The (byte) cast keeps only the low 8 bits, so a verb longer than 255 encoded
                // bytes gets a length prefix that no longer matches its bytes.
                stream.WriteByte((byte)httpVerb.Length);
                stream.Write(httpVerb, 0, httpVerb.Length);
                stream.Write(BitConverter.GetBytes(StatusCode), 0, 2);
                stream.Write(BitConverter.GetBytes(Duration), 0, 8);
                // Example: URL "/a" (2 bytes) and verb "GET" (3 bytes) add 2+2+1+3+2+8 = 18 bytes
                // after the header. The array's length then replaces the placeholder at offset 0.
                data = stream.ToArray();
            }

            // Set the length.
            BitConverter.GetBytes((short)data.Length).CopyTo(data, 0);

            return data;
        }

        public override string ToString()
        {
            var format = "{0} HTTP Incoming Request Information: {1} - {2} - {3} - Duration = {4}";

            return String.Format(format, base.ToString(), Url, HttpVerb, StatusCode, Duration);
        }
    }
}
