using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.ExtendedCommands
{
    public class SqlInformationCommand : CommandBase
    {
        /// <summary>
        /// 19-byte header + four strings, each with a 1-byte encoding type and a 2-byte length, +
        /// 8-byte duration: 19 + 12 + 8 = 39.
        /// </summary>
        internal const int MinimumPayloadLength = 39;

        public string DataProvider { get; set; }
        public string Host { get; set; }
        public string Database { get; set; }
        public string Query { get; set; }
        public long Duration { get; set; }

        public override ICommand Parse(ReadOnlySpan<byte> payload)
        {
            var declaredLength = BitConverter.ToInt16(payload);
            ThrowOnLengthMismatch(MinimumPayloadLength, declaredLength);

            // Parse the header.
            ParseHeader(payload);

            // Each string is a type byte, a 2-byte length, then the bytes, so the length sits at
            // index + 1. Any encoding type is accepted on read, though ToBytes only writes UTF8.
            var index = 19;

            // Parse the data provider.
            var length = ReadShort(payload.Slice(index + 1, 2));
            // Add 3 to the length, as it's a string encoded value (prefixed with a type byte and a short length).
            DataProvider = ReadEncodedString(payload[index..(index + length + 3)]);
            // Advance past the whole field. For example, a 5-byte provider name moves index by 8.
            index += length + 3;

            // Parse the host.
            length = ReadShort(payload.Slice(index + 1, 2));
            // Add 3 to the length, as it's a string encoded value (prefixed with a type byte and a short length).
            Host = ReadEncodedString(payload[index..(index + length + 3)]);
            index += length + 3;

            // Parse the database.
            length = ReadShort(payload.Slice(index + 1, 2));
            // Add 3 to the length, as it's a string encoded value (prefixed with a type byte and a short length).
            Database = ReadEncodedString(payload[index..(index + length + 3)]);
            index += length + 3;

            // Parse the query.
            length = ReadShort(payload.Slice(index + 1, 2));
            // Add 3 to the length, as it's a string encoded value (prefixed with a type byte and a short length).
            Query = ReadEncodedString(payload[index..(index + length + 3)]);
            index += length + 3;

            // The duration follows the query with no prefix.
            Duration = ReadInt64(payload[index..(index + 8)]);
            index += 8;

            // Bytes left over after the duration are rejected.
            ThrowOnExactLengthMismatch(index, payload.Length);

            return this;
        }

        public override byte[] ToBytes()
        {
            byte[] data;

            using (var stream = new MemoryStream())
            {
                // Write the base fields
                WriteHeaderFields(stream, CommandType.CT_SQL_INFORMATION, CommandBaseConstants.HeaderLength);

                // Each string gets a UTF8 type byte, a 2-byte length and its bytes, matching what
                // Parse reads. A null property throws ArgumentNullException.
                var dataProvider = System.Text.Encoding.UTF8.GetBytes(DataProvider);
                var host = System.Text.Encoding.UTF8.GetBytes(Host);
                var database = System.Text.Encoding.UTF8.GetBytes(Database);
                var query = System.Text.Encoding.UTF8.GetBytes(Query);

                // Encode it as UTF-8
                stream.WriteByte((byte)EncodingType.UTF8);
                stream.Write(BitConverter.GetBytes((short)dataProvider.Length), 0, 2);
                stream.Write(dataProvider, 0, dataProvider.Length);
                stream.WriteByte((byte)EncodingType.UTF8);
                stream.Write(BitConverter.GetBytes((short)host.Length), 0, 2);
                stream.Write(host, 0, host.Length);
                stream.WriteByte((byte)EncodingType.UTF8);
                stream.Write(BitConverter.GetBytes((short)database.Length), 0, 2);
                stream.Write(database, 0, database.Length);
                stream.WriteByte((byte)EncodingType.UTF8);
                stream.Write(BitConverter.GetBytes((short)query.Length), 0, 2);
                stream.Write(query, 0, query.Length);
                stream.Write(BitConverter.GetBytes(Duration), 0, 8);
                data = stream.ToArray();
            }

            // Set the length.
            BitConverter.GetBytes((short)data.Length).CopyTo(data, 0);

            return data;
        }

        public override string ToString()
        {
            var format = "{0} SQL Information: {1} - {2} - {3} - '{4}' - Duration = {5}";

            return String.Format(format, base.ToString(), DataProvider, Host, Database, Query, Duration);
        }
    }
}
