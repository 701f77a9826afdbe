/*
 * Serializes a trace into the binary payload that TraceDetailsReader decodes. The version's writer
 * encodes each section in the schema separately, and the section sizes are summed. WriteInternal
 * then places the sections one after another behind an 8-byte frame holding the total data length
 * and a checksum of the data.
 */
using System;
using System.Buffers.Binary;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Utilities;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
    public static class TraceDetailsWriter
    {
        public static byte[] Write(ITraceDetails details, short schema)
        {
            // Both lookups validate the same schema value, so an out-of-range value consistently
            // writes version 10.
            IVersionedTraceDetailsWriter writer = TraceDetailsSchemaManager.GetWriter(schema);
            TraceDetailsSections[] sectionsToWrite = TraceDetailsSchemaManager.GetSchema(schema);
            byte[][] sectionPayloads = new byte[sectionsToWrite.Length][];
            int length = 0;
            for (int section = 0; section < sectionsToWrite.Length; section++)
            {
                byte[] payload = WriteSection(writer, sectionsToWrite[section], details);
                sectionPayloads[section] = payload;
                // The checked block makes a total above int.MaxValue throw OverflowException
                // instead of wrapping.
                length = checked(length + payload.Length);
            }

            return WriteInternal(sectionPayloads, length);
        }

        /// <summary>
        /// Non-HTTP traces still get an HttpDetails section, filled with the writer's EmptyHeader,
        /// so the section count matches what the reader and GetMinimumLength expect.
        /// </summary>
        private static byte[] WriteSection(IVersionedTraceDetailsWriter writer, TraceDetailsSections section, ITraceDetails details) => section switch
        {
            TraceDetailsSections.Header => writer.WriteHeader(details),
            TraceDetailsSections.MethodInfo => writer.WriteMethods(details),
            TraceDetailsSections.QueryInfo => writer.WriteQueries(details),
            TraceDetailsSections.ExternalInfo => writer.WriteExternals(details),
            TraceDetailsSections.ExceptionsInfo => writer.WriteExceptions(details),
            TraceDetailsSections.MethodCalls => writer.WriteMethodCalls(details),
            TraceDetailsSections.ExceptionCalls => writer.WriteExceptionCalls(details),
            TraceDetailsSections.QueryCalls => writer.WriteQueryCalls(details),
            TraceDetailsSections.ThreadCalls => writer.WriteThreadCalls(details),
            TraceDetailsSections.ExternalCalls => writer.WriteExternalCalls(details),
            TraceDetailsSections.Variables => writer.WriteVariables(details),
            TraceDetailsSections.HttpDetails => details is HttpTraceDetails httpTraceDetails ? writer.WriteHttpDetails(httpTraceDetails) : writer.EmptyHeader,
            TraceDetailsSections.Blob => writer.WriteBlob(details),
            TraceDetailsSections.Tags => writer.WriteTags(details),
            TraceDetailsSections.RuntimeDetails => writer.WriteRuntimeDetails(details),
            TraceDetailsSections.ReturnValues => writer.WriteReturnValues(details),
            TraceDetailsSections.Metadata => writer.WriteMetadata(details),
            _ => throw new ArgumentOutOfRangeException(nameof(section), section, null)
        };

        private static byte[] WriteInternal(byte[][] sections, int length)
        {
            // Example: sections totalling 100 bytes give a 108-byte array, with 100 stored in the
            // first four bytes.
            byte[] result = new byte[length + TraceDetailsSchemaManager.PayloadHeaderLength];

            // write header
            BinaryPrimitives.WriteInt32LittleEndian(result, length);

            // write data in chunks and update header as we go
            int position = TraceDetailsSchemaManager.PayloadHeaderLength;

            // Sections are copied in schema order with no separators. The checksum is computed
            // only after all copying is done, because it covers every data byte from offset 8.
            foreach (byte[] section in sections)
            {
                section.CopyTo(result, position);
                position += section.Length;
            }

            // calculate crc and update payload
            // header
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(4), Crc32CAlgorithm.Compute(result, TraceDetailsSchemaManager.PayloadHeaderLength, length));

            return result;
        }
    }
}
