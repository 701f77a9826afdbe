/*
 * Decodes the version-three fixed-offset header, which puts the termination reason at 0x21 and so
 * moves the key length to 0x25 and the key bytes to 0x27; the section readers come from the
 * version-two reader.
 */
using System;
using System.Text;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters;

/// <summary>
///     Reader for trace details v1.3
/// </summary>
public class TraceDetailsReaderVersionThree : TraceDetailsReaderVersionTwo
{
    /// <inheritdoc />
    public override TraceDetails CreateInstanceFromHeader(
        ref byte[] payload, ref int offset, out int entryPointId)
    {
        TraceDetails trace = null;

        var processId = BitConverter.ToInt32(payload, offset + 0x01);
        var threadId = BitConverter.ToInt32(payload, offset + 0x05);
        var seqNo = BitConverter.ToInt32(payload, offset + 0x09);
        // The key length and bytes are read before the trace is built so that the key can go to
        // the constructor.
        var len = BitConverter.ToInt16(payload, offset + 0x25);
        var apiKey = len > 0 ? Encoding.ASCII.GetString(payload, offset + 0x27, len) : null;
        if (payload[offset] == 0x01)
        {
            trace = new HttpTraceDetails(processId, threadId, seqNo, apiKey);
        }
        else
        {
            trace = new TraceDetails(processId, threadId, seqNo, apiKey);
        }

        trace.Timestamp = new DateTime(BitConverter.ToInt64(payload, offset + 0x0d));
        trace.Frequency = BitConverter.ToInt64(payload, offset + 0x15);
        entryPointId = BitConverter.ToInt32(payload, offset + 0x1d);
        trace.TerminationReason = (TerminationReason)BitConverter.ToInt32(payload, offset + 0x21);

        // Advances over the 0x27 fixed bytes plus the key: a 10-character key moves offset by 39 +
        // 10 = 49 bytes.
        offset += 0x27;
        if (apiKey != null)
        {
            offset += apiKey.Length;
        }

        return trace;
    }
}
