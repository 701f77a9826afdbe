/*
 * Reads the version 5 trace header, picking an HTTP-specific or a plain trace object and filling
 * its fixed fields from little-endian values at set distances from the header start. All other
 * sections are read by the inherited version 4 logic. The shared offset is moved past the header
 * and its API key, so the next section reader starts on the right byte.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
    /// <summary>
    /// Version 5 header: a detail-kind byte at +0, fields from +1 to +44, an API key length at +45 and
    /// the ASCII API key at +47.
    /// </summary>
    public class TraceDetailsReaderVersionFive : TraceDetailsReaderVersionFour
    {
        public override TraceDetails CreateInstanceFromHeader(ref byte[] payload, ref int offset, out int entryPointId)
        {
            TraceDetails instance = null;
            // Every field is read at offset plus a fixed position; the offset itself is not moved
            // until all header fields have been read.
            int processId = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(offset + 1));
            int threadId = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(offset + 5));
            int sequenceNo = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(offset + 9));
            short apiKeyLength = BinaryPrimitives.ReadInt16LittleEndian(payload.AsSpan(offset + 45));
            // A zero or negative key length leaves the key null, and no key bytes are skipped.
            string apiKey = apiKeyLength > 0 ? Encoding.ASCII.GetString(payload, offset + 47, apiKeyLength) : null;
            byte detailsKind = payload[offset];
            // A kind byte of 1 produces HttpTraceDetails, which the HttpDetails section later
            // fills; any other value gives a plain TraceDetails.
            if (detailsKind == 1)
            {
                instance = new HttpTraceDetails(processId, threadId, sequenceNo, apiKey);
            }
            else
            {
                instance = new TraceDetails(processId, threadId, sequenceNo, apiKey);
            }

            // The 64-bit value is taken as DateTime ticks.
            instance.Timestamp = new DateTime(BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(offset + 13)));
            instance.Frequency = BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(offset + 21));
            entryPointId = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(offset + 29));
            instance.TerminationReason = (TerminationReason)BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(offset + 33));
            instance.ThreadingStyle = (ThreadingStyle)BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(offset + 37));
            instance.OwnerThreadId = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(offset + 41));

            // required due to how we read header section
            offset = offset + 47;
            // Example: a header at offset 8 with a 10-byte key leaves the offset at 8 + 47 + 10 =
            // 65.
            if (apiKey != null)
            {
                // ASCII uses one byte per char, so apiKey.Length matches the apiKeyLength bytes
                // consumed.
                offset = offset + apiKey.Length;
            }

            return instance;
        }
    }
}
