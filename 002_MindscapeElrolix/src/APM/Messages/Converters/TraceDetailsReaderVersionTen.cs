/*
 * Reads the version 10 metadata section into the trace's Metadata dictionary. The section is a
 * 16-bit pair count followed by length-prefixed UTF-8 keys and values. Other sections come from
 * the version 9 reader.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
    public class TraceDetailsReaderVersionTen : TraceDetailsReaderVersionNine
    {
        public override void ReadMetadataValues(TraceDetails result, ref byte[] payload, ref int offset)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            short count = ReadInt16(ref payload, ref offset);
            // When the count is zero or less, Metadata is left untouched rather than replaced by
            // an empty dictionary.
            if (count > 0)
            {
                result.Metadata = new Dictionary<string, string>();
                for (int i = 0; i < count; i++)
                {
                    // Example: the key "env" is stored as the length 3 followed by three bytes, so
                    // the offset moves by 2 + 3.
                    short keyLength = ReadInt16(ref payload, ref offset);
                    string key = Encoding.UTF8.GetString(payload, offset, keyLength);
                    offset += keyLength;

                    short valueLength = ReadInt16(ref payload, ref offset);
                    string value = Encoding.UTF8.GetString(payload, offset, valueLength);
                    offset += valueLength;
                    
                    // A repeated key makes Dictionary.Add throw ArgumentException.
                    result.Metadata.Add(key, value);
                }
            }
        }
    }
}
