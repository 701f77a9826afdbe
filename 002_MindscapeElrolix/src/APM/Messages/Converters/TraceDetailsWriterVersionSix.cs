using Mindscape.Elrolix.APM.Messages.Binary;

using System;
namespace Mindscape.Elrolix.APM.Messages.Converters;

/// <summary>
/// Provides serialization logic for writing trace details in version six of the trace details format, including headers
/// and specialized sections.
/// </summary>
/// <remarks>This class extends the functionality of its base class and is responsible for constructing binary
/// representations of trace header information, compatible with version six of the trace details specification.
/// Instances of this class are typically used within libraries or services that need to generate or interpret trace
/// data in a standardized format. All methods are thread-safe as long as the provided ITraceDetails object is not
/// modified during serialization.</remarks>
public class TraceDetailsWriterVersionSix : TraceDetailsWriterVersionFive
{
    /// <inheritdoc/>
    public override byte[] WriteHeader(ITraceDetails details)
    {
        // The version six header is 1+4+4+4+8+8+4+4+4+4+8+2 = 55 bytes plus the key. It adds
        // threading style, owner thread and duration after the version three fields.
        byte[] payload = new byte[sizeof(byte) + sizeof(int) + sizeof(int) + sizeof(int) + sizeof(long) + sizeof(long) + sizeof(int) + sizeof(int) + sizeof(int) + sizeof(int) + sizeof(long) + sizeof(short) + (string.IsNullOrEmpty(details.ApiKey) ? 0 : details.ApiKey.Length)];

        if (details is HttpTraceDetails)
        {
            payload[0] = (byte)TraceType.Http;
        }
        else
        {
            payload[0] = (byte)TraceType.Action;
        }

        int offset = 1;
        // BitConverter uses the machine's byte order, unlike the little-endian helpers in version
        // eight. The two writers agree only on little-endian hosts.
        BitConverter.GetBytes(details.ProcessId).CopyTo(payload, offset);
        offset += sizeof(int);
        BitConverter.GetBytes(details.ThreadId).CopyTo(payload, offset);
        offset += sizeof(int);
        BitConverter.GetBytes(details.SequenceNo).CopyTo(payload, offset);
        offset += sizeof(int);
        BitConverter.GetBytes(details.Timestamp.Ticks).CopyTo(payload, offset);
        offset += sizeof(long);
        BitConverter.GetBytes(details.Frequency).CopyTo(payload, offset);
        offset += sizeof(long);
        BitConverter.GetBytes(details.EntryPoint == null ? 0 : details.EntryPoint.Id).CopyTo(payload, offset);
        offset += sizeof(int);
        BitConverter.GetBytes((int)details.TerminationReason).CopyTo(payload, offset);
        offset += sizeof(int);
        BitConverter.GetBytes((int)details.ThreadingStyle).CopyTo(payload, offset);
        offset += sizeof(int);
        BitConverter.GetBytes(details.OwnerThreadId).CopyTo(payload, offset);
        offset += sizeof(int);
        BitConverter.GetBytes(details.Duration).CopyTo(payload, offset);
        offset += sizeof(long);

        if (string.IsNullOrEmpty(details.ApiKey))
        {
            // The offset is not advanced here, because nothing follows the key length when the key
            // is null or empty.
            BitConverter.GetBytes(details.ApiKey == null ? (short)-1 : (short)0).CopyTo(payload, offset);
            // Start of variable length bits to copy, nothing to copy!
        }
        else
        {
            BitConverter.GetBytes((short)details.ApiKey.Length).CopyTo(payload, offset);
            offset += sizeof(short);
            System.Text.Encoding.ASCII.GetBytes(details.ApiKey).CopyTo(payload, offset);
            // Start of variable length bits to copy + the api key
        }

        return payload;
    }
}
