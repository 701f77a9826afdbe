using Mindscape.Elrolix.APM.Messages.Binary;

using System;

namespace Mindscape.Elrolix.APM.Messages.Converters;

/// <summary>
/// Provides methods for serializing and writing trace details to a .NET binary format, including header and method call
/// information, using version three of the trace details converter schema.
/// </summary>
/// <remarks>This class extends the functionality of its base class by offering customized implementations for
/// serializing trace data, such as headers and method calls, tailored to version three protocols. It is typically used
/// when versioned serialization is required for interoperability or when maintaining compatibility with systems using
/// this schema. All methods are thread-safe as long as the provided ITraceDetails instance is not modified during
/// serialization.</remarks>
public class TraceDetailsWriterVersionThree : TraceDetailsWriterVersionTwo
{
    /// <inheritdoc/>
    public override byte[] WriteHeader(ITraceDetails details)
    {
        // The version three header is 1+4+4+4+8+8+4+4+2 = 39 bytes plus the key length in ASCII
        // bytes.
        byte[] payload = new byte[sizeof(byte) + sizeof(int) + sizeof(int) + sizeof(int) + sizeof(long) + sizeof(long) + sizeof(int) + sizeof(int) + sizeof(short) + (string.IsNullOrEmpty(details.ApiKey) ? 0 : details.ApiKey.Length)];

        if (details is HttpTraceDetails)
        {
            payload[0] = 1;
        }
        else
        {
            payload[0] = 0;
        }

        // The offsets are fixed by hand: 1, 5, 9, 13, 21, 29, 33, then 37 for the key length. A
        // field resized here must shift every later literal.
        BitConverter.GetBytes(details.ProcessId).CopyTo(payload, 1);
        BitConverter.GetBytes(details.ThreadId).CopyTo(payload, 5);
        BitConverter.GetBytes(details.SequenceNo).CopyTo(payload, 9);
        BitConverter.GetBytes(details.Timestamp.Ticks).CopyTo(payload, 13);
        BitConverter.GetBytes(details.Frequency).CopyTo(payload, 21);
        BitConverter.GetBytes(details.EntryPoint == null ? 0 : details.EntryPoint.Id).CopyTo(payload, 29);
        BitConverter.GetBytes((int)details.TerminationReason).CopyTo(payload, 33);

        if (string.IsNullOrEmpty(details.ApiKey))
        {
            BitConverter.GetBytes(details.ApiKey == null ? (short)-1 : (short)0).CopyTo(payload, 37);
            // Start of varible length bits to copy, nothing to copy!
        }
        else
        {
            BitConverter.GetBytes((short)details.ApiKey.Length).CopyTo(payload, 37);
            // The key starts at 39, right after the two-byte length written at 37.
            System.Text.Encoding.ASCII.GetBytes(details.ApiKey).CopyTo(payload, 39);
            // Start of varible length bits to copy + the api key
        }

        return payload;
    }
}
