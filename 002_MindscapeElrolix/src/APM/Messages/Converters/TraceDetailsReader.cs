/*
 * Decodes a binary trace payload back into a TraceDetails object for a given schema version. The
 * payload starts with an 8-byte frame holding a 32-bit data length and a checksum of the data, and
 * both are checked before any section is parsed. The schema manager then supplies the ordered
 * section list and the reader for that version. Every section call shares one byte array and one
 * ref offset, so each reader starts where the previous one stopped. The Header section creates the
 * result object that later sections fill, and the entry point it yields is applied only after all
 * sections are read.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Utilities;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
#pragma warning disable S2011
    public static class TraceDetailsReader
    {
        public static TraceDetails Read(byte[] payload, short schema)
        {
            // A null or too-short payload gives null rather than an exception. The minimum depends
            // on the schema, for example 101 bytes for version 10, and an out-of-range schema
            // number is measured as version 10.
            if (payload == null || payload.Length < TraceDetailsSchemaManager.GetMinimumLength(schema))
            {
                return null;
            }

            int length = BitConverter.ToInt32(payload, 0);
            // The length field counts only the bytes after the 8-byte frame: a 108-byte payload
            // must declare 100, and any other value throws.
            int diff = payload.Length - TraceDetailsSchemaManager.PayloadHeaderLength;
            if (length != diff)
            {
                throw new ArgumentException($"Payload length does not match size of payload, {length} indicated, {diff} actual");
            }

            uint read = BitConverter.ToUInt32(payload, 4);
            // The checksum covers exactly the declared data bytes starting at offset 8, which is
            // the range TraceDetailsWriter checksums into bytes 4 to 7.
            uint calc = Crc32CAlgorithm.Compute(payload, TraceDetailsSchemaManager.PayloadHeaderLength, length);
            if (read != calc)
            {
                throw new ArgumentException($"CRC does not match, {read} indicated, {calc} actual");
            }

            int offset = TraceDetailsSchemaManager.PayloadHeaderLength;
            int entryPoint = 0;
            IVersionedTraceDetailsReader reader = TraceDetailsSchemaManager.GetReader(schema);
            TraceDetails result = null;

            // Sections are handled in schema order. Header comes first in every schema, and that
            // order matters because the other cases pass result, which is still null until the
            // header has been read.
            foreach (TraceDetailsSections section in TraceDetailsSchemaManager.GetSchema(schema))
            {
                switch (section)
                {
                    case TraceDetailsSections.Header:
                        result = reader.CreateInstanceFromHeader(ref payload, ref offset, out entryPoint);
                        break;
                    case TraceDetailsSections.MethodInfo:
                        reader.ReadMethods(result, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.QueryInfo:
                        reader.ReadQueries(result, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.ExternalInfo:
                        reader.ReadExternals(result, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.ExceptionsInfo:
                        reader.ReadExceptions(result, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.MethodCalls:
                        reader.ReadMethodCalls(result, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.QueryCalls:
                        reader.ReadQueryCalls(result, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.ExternalCalls:
                        reader.ReadExternalCalls(result, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.ExceptionCalls:
                        reader.ReadExceptionCalls(result, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.ThreadCalls:
                        reader.ReadThreadCalls(result, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.Variables:
                        reader.ReadVariables(result, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.HttpDetails:
                        // When the header built a plain TraceDetails, this cast yields null, and
                        // null is what the HttpDetails reader receives.
                        reader.ReadHttpDetails(result as HttpTraceDetails, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.Blob:
                        reader.ReadBlob(result, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.Tags:
                        reader.ReadTags(result, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.RuntimeDetails:
                        reader.ReadRuntimeDetails(result, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.ReturnValues:
                        reader.ReadReturnValues(result, ref payload, ref offset);
                        break;
                    case TraceDetailsSections.Metadata:
                        reader.ReadMetadataValues(result, ref payload, ref offset);
                        break;
                }
            }

            // The entry point read from the header is set only after every section, including the
            // method data, has been read.
            result.SetEntryPoint(entryPoint);

            return result;
        }
    }
}
