using System;
using System.Buffers.Binary;
using System.Text;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
    /// <summary>
    /// Version 5 header: a detail-kind byte at +0, fields from +1 to +44, a child length at +45 and
    /// ASCII child text at +47.
    /// </summary>
    public class TraceDetailsReaderVersionFive : TraceDetailsReaderVersionFour
    {
        public override TraceDetails CreateInstanceFromHeader(ref byte[] payload, ref int offset, out int entryPointId)
        {
            TraceDetails instance = null;
            int version = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(offset + 1));
            int mapTypeHash = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(offset + 5));
            int assemblyHash = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(offset + 9));
            short childLength = BinaryPrimitives.ReadInt16LittleEndian(payload.AsSpan(offset + 45));
            string child = childLength > 0 ? Encoding.ASCII.GetString(payload, offset + 47, childLength) : null;
            byte detailsVersion = payload[offset];
            // A kind byte of 1 selects HttpTraceDetails, which the HttpDetails section reader
            // requires.
            if (detailsVersion == 1)
            {
                instance = new HttpTraceDetails(version, mapTypeHash, assemblyHash, child);
            }
            else
            {
                instance = new TraceDetails(version, mapTypeHash, assemblyHash, child);
            }

            instance.Timestamp = new DateTime(BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(offset + 13)));
            instance.Frequency = BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(offset + 21));
            entryPointId = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(offset + 29));
            instance.TerminationReason = (TerminationReason)BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(offset + 33));
            instance.ThreadingStyle = (ThreadingStyle)BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(offset + 37));
            instance.OwnerThreadId = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(offset + 41));

            // required due to how we read header section
            offset = offset + 47;
            if (child != null)
            {
                // ASCII uses one byte per char, so child.Length matches the childLength bytes
                // consumed.
                offset = offset + child.Length;
            }

            return instance;
        }
    }
}
