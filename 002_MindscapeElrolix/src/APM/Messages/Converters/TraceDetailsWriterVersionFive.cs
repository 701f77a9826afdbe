/*
 * Builds the version-five header as one byte array sized to the fixed header plus the API key.
 * Fields are written with BitConverter at rising offsets: type byte, process, thread and sequence
 * ids, timestamp ticks, frequency, entry point id, termination reason, threading style and owner
 * thread id, then a two-byte key length and the ASCII key.
 */
using System;
using System.Text;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters;

/// <summary>
///     Writer for trace details v0.5
/// </summary>
public class TraceDetailsWriterVersionFive : TraceDetailsWriterVersionFour
{
    /// <inheritdoc/>
    public override byte[] WriteHeader(ITraceDetails details)
    {
        // The key adds one byte per character because it is written as ASCII;
        // HeaderMinimumLengthV5 must cover at least the 0x2f bytes up to the end of the length
        // field.
        var header = new byte[TraceDetailsSchemaManager.HeaderMinimumLengthV5 + (string.IsNullOrEmpty(details.ApiKey) ? 0 : details.ApiKey.Length)];
        if (details is HttpTraceDetails)
        {
            header[0x00] = 0x01;
        }
        else
        {
            header[0x00] = 0x00;
        }

        var offset = 0x01;
        BitConverter.GetBytes(details.ProcessId).CopyTo(header, offset);

        offset += 0x04;
        BitConverter.GetBytes(details.ThreadId).CopyTo(header, offset);

        offset += 0x04;
        BitConverter.GetBytes(details.SequenceNo).CopyTo(header, offset);

        offset += 0x04;
        BitConverter.GetBytes(details.Timestamp.Ticks).CopyTo(header, offset);

        offset += 0x08;
        BitConverter.GetBytes(details.Frequency).CopyTo(header, offset);

        offset += 0x08;
        // A trace with no entry point writes id 0.
        BitConverter.GetBytes(details.EntryPoint == null ? 0 : details.EntryPoint.Id).CopyTo(header, offset);

        offset += 0x04;
        BitConverter.GetBytes((int)details.TerminationReason).CopyTo(header, offset);

        offset += 0x04;
        BitConverter.GetBytes((int)details.ThreadingStyle).CopyTo(header, offset);

        offset += 0x04;
        BitConverter.GetBytes(details.OwnerThreadId).CopyTo(header, offset);

        offset += 0x04;
        if (string.IsNullOrEmpty(details.ApiKey))
        {
            // A null key is written as length -1 and an empty key as 0, which keeps the two apart;
            // neither is followed by key bytes.
            var value = (short)(details.ApiKey == null ? -1 : 0x00);
            BitConverter.GetBytes(value).CopyTo(header, offset);
        }
        else
        {
            BitConverter.GetBytes((short)details.ApiKey.Length).CopyTo(header, offset);
            offset += 0x02;
            Encoding.ASCII.GetBytes(details.ApiKey).CopyTo(header, offset);
        }

        return header;
    }
}
