/*
 * Adds a metadata section on top of the version nine writer. After a 16-bit entry count, each pair
 * is written as a UTF-8 key and a UTF-8 value, each preceded by its 16-bit byte length. A first
 * pass encodes the values and measures the keys into MetadataSegment records, so the second pass
 * writes into an exactly sized buffer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
    public class TraceDetailsWriterVersionTen : TraceDetailsWriterVersionNine
    {
        /// <summary>
        /// The lengths are UTF-8 byte counts, not characters. For example, the key "é" (2 bytes)
        /// with the value "ab" gives 2+2+2+2 = 8, and a 10-byte buffer once the count is added.
        /// </summary>
        public override byte[] WriteMetadata(ITraceDetails details)
        {
            if (details.Metadata == null || details.Metadata.Count == 0)
            {
                return EmptyHeader;
            }

            int dataLength = 0;
            short count = 0;
            var segments = new List<MetadataSegment>(details.Metadata.Count);

            foreach (var entry in details.Metadata)
            {
                count++;

                try
                {
                    var valueBytes = Encoding.UTF8.GetBytes(entry.Value);
                    dataLength += 2; // key length
                    dataLength += 2; // value length

                    int keyLength = Encoding.UTF8.GetByteCount(entry.Key);
                    dataLength += keyLength;
                    dataLength += valueBytes.Length;

                    segments.Add(new MetadataSegment(entry.Key, keyLength, valueBytes));
                }
                catch (ArgumentException)
                {
                    throw;
                }
            }

            var data = new byte[dataLength + 2];
            int index = 0;
            WriteInt16(count, data, ref index);

            foreach (var segment in segments)
            {
                WriteInt16((short)segment.KeyLength, data, ref index);
                // The span is exactly the measured key length, so GetBytes fills it and returns
                // that same count.
                index += Encoding.UTF8.GetBytes(segment.Key.AsSpan(), data.AsSpan(index, segment.KeyLength));

                WriteInt16((short)segment.Value.Length, data, ref index);
                segment.Value.CopyTo(data, index);
                index += segment.Value.Length;
            }

            return data;
        }

        /// <summary>
        /// Carries a key with its measured byte length and its already-encoded value from the
        /// sizing pass to the writing pass.
        /// </summary>
        private readonly struct MetadataSegment
        {
            public MetadataSegment(string key, int keyLength, byte[] value)
            {
                Key = key;
                KeyLength = keyLength;
                Value = value;
            }

            public string Key { get; }

            public int KeyLength { get; }

            public byte[] Value { get; }
        }
    }
}
