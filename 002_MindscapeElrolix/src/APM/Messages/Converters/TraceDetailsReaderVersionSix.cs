/*
 * Decodes the version-six trace header field by field through the shared offset rather than at
 * fixed positions, adding threading style, owner thread id and duration after the termination
 * reason; every other section reader comes from the version-five reader.
 */
using System.Text;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters;

/// <summary>
///     Reader for trace details v0.6
/// </summary>
public class TraceDetailsReaderVersionSix : TraceDetailsReaderVersionFive
{
    /// <inheritdoc />
    public override TraceDetails CreateInstanceFromHeader(
        ref byte[] payload, ref int offset, out int entryPointId)
    {
        TraceDetails trace = null;

        // The type byte and ids are read before the trace exists because the constructor needs
        // them; only 0x01 selects HttpTraceDetails.
        var isHttp = ReadByte(ref payload, ref offset);
        var processId = ReadInt32(ref payload, ref offset);
        var threadId = ReadInt32(ref payload, ref offset);
        var seqNo = ReadInt32(ref payload, ref offset);

        if (isHttp == 0x01)
        {
            trace = new HttpTraceDetails(processId, threadId, seqNo, null);
        }
        else
        {
            trace = new TraceDetails(processId, threadId, seqNo, null);
        }

        trace.Timestamp = ReadDateTime(ref payload, ref offset);
        trace.Frequency = ReadInt64(ref payload, ref offset);
        entryPointId = ReadInt32(ref payload, ref offset);
        trace.TerminationReason = (TerminationReason)ReadInt32(ref payload, ref offset);
        trace.ThreadingStyle = (ThreadingStyle)ReadInt32(ref payload, ref offset);
        trace.OwnerThreadId = ReadInt32(ref payload, ref offset);
        trace.Duration = ReadInt64(ref payload, ref offset);

        // The key is given to neither constructor but set afterwards; a length of zero or below
        // leaves ApiKey unset and offset just past the length.
        var len = ReadInt16(ref payload, ref offset);
        var apiKey = len > 0 ? Encoding.ASCII.GetString(payload, offset, len) : null;

        if (apiKey != null)
        {
            trace.ApiKey = apiKey;
            offset += apiKey.Length;
        }

        return trace;
    }
}
