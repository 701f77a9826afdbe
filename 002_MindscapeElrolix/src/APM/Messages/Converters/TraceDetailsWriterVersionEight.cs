/*
 * Serializes a trace's header and runtime details into little-endian byte arrays, overriding two
 * sections of the inherited writer. WriteHeader fills a fixed-size header followed by an optional
 * ASCII API key. WriteRuntimeDetails picks a short length-prefixed block of runtime version
 * numbers by language type, otherwise returning the shared two-byte EmptyHeader.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

using System;
namespace Mindscape.Elrolix.APM.Messages.Converters;

/// <summary>
/// Provides methods for serializing trace details to a binary format using version eight of the trace details
/// specification.
/// </summary>
/// <remarks>This class extends the functionality of its base class by adding support for runtime details
/// serialization. It is typically used when preparing trace data for storage, transmission, or interoperability with
/// systems that require version-specific binary encoding. All methods are thread-safe if the underlying trace details
/// object is not modified during serialization.</remarks>
public class TraceDetailsWriterVersionEight : TraceDetailsWriterVersionSeven
{
    /// <inheritdoc/>
    public override byte[] WriteHeader(ITraceDetails details)
    {
        // The fixed fields take 57 bytes: a type byte, three ints, two longs, four ints, a long,
        // two single-byte enums and a short length. The key adds one byte per char, so a
        // four-character key gives 61 bytes.
        byte[] payload = new byte[sizeof(byte) + sizeof(int) + sizeof(int) + sizeof(int) + sizeof(long) + sizeof(long) + sizeof(int) + sizeof(int) + sizeof(int) + sizeof(int) + sizeof(long) + (2 * sizeof(byte)) + sizeof(short) + (string.IsNullOrEmpty(details.ApiKey) ? 0 : details.ApiKey.Length)];

        if (details is HttpTraceDetails)
        {
            payload[0] = (byte)TraceType.Http;
        }
        else
        {
            payload[0] = (byte)TraceType.Action;
        }

        // Fields follow the type byte in this exact order. Each helper writes little-endian and
        // advances offset by the field size.
        int offset = 1;
        WriteInt32(details.ProcessId, payload, ref offset);
        WriteInt32(details.ThreadId, payload, ref offset);
        WriteInt32(details.SequenceNo, payload, ref offset);
        WriteInt64(details.Timestamp.Ticks, payload, ref offset);
        WriteInt64(details.Frequency, payload, ref offset);
        WriteInt32(details.EntryPoint == null ? 0 : details.EntryPoint.Id, payload, ref offset);
        WriteInt32((int)details.TerminationReason, payload, ref offset);
        WriteInt32((int)details.ThreadingStyle, payload, ref offset);
        WriteInt32(details.OwnerThreadId, payload, ref offset);
        WriteInt64(details.Duration, payload, ref offset);

        payload[offset] = (byte)details.ProcessType;
        offset++;

        payload[offset] = (byte)details.LanguageType;
        offset++;

        if (string.IsNullOrEmpty(details.ApiKey))
        {
            // -1 marks a null key and 0 an empty one, the same prefix that the base reader's
            // ReadString turns back into null and string.Empty.
            WriteInt16(details.ApiKey == null ? (short)-1 : (short)0, payload, ref offset);
        }
        else
        {
            WriteInt16((short)details.ApiKey.Length, payload, ref offset);
            // The target span is exactly Length bytes, matching the sizing above, because ASCII
            // encodes each char as one byte.
            System.Text.Encoding.ASCII.GetBytes(details.ApiKey.AsSpan(), payload.AsSpan(offset, details.ApiKey.Length));
        }

        return payload;
    }

    /// <inheritdoc/>
    public override byte[] WriteRuntimeDetails(ITraceDetails details)
    {
        if (details.RuntimeDetails == null)
        {
            return EmptyHeader;
        }

        // Any other language type, or runtime details of a non-matching type, falls through to
        // this empty section.
        var returnValue = EmptyHeader;

        switch (details.LanguageType)
        {
            case LanguageType.DotNet:
                if (details.RuntimeDetails is DotNetRuntimeDetails runtimeDetails)
                {
                    returnValue = new byte[sizeof(ushort) + (3 * sizeof(short))];

                    int offset = 0;
                    // The leading short counts the bytes that follow, here three shorts, so the
                    // section is 8 bytes in all.
                    WriteInt16(6, returnValue, ref offset);
                    WriteInt16((short)runtimeDetails.RuntimeVersion.Major, returnValue, ref offset);
                    WriteInt16((short)runtimeDetails.RuntimeVersion.Minor, returnValue, ref offset);
                    WriteInt16((short)runtimeDetails.RuntimeVersion.Build, returnValue, ref offset);
                }

                break;
            case LanguageType.DotNetCore:
                if (details.RuntimeDetails is DotNetCoreRuntimeDetails coreDetails)
                {
                    returnValue = new byte[sizeof(ushort) + (2 * sizeof(short))];

                    int offset = 0;
                    // Only major and minor are written, so the prefix is 4 and the section is 6
                    // bytes.
                    WriteInt16(4, returnValue, ref offset);
                    WriteInt16((short)coreDetails.RuntimeVersion.Major, returnValue, ref offset);
                    WriteInt16((short)coreDetails.RuntimeVersion.Minor, returnValue, ref offset);
                }

                break;
        }

        return returnValue;
    }
}
