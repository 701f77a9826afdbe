using Mindscape.Elrolix.APM.Messages.Binary;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Mindscape.Elrolix.APM.Messages.Converters;

/// <summary>
/// Provides methods for serializing trace details to a custom binary format, specifically handling method calls for
/// version two of the trace details schema.
/// </summary>
/// <remarks>This class extends the functionality of its base class by offering customized serialization for
/// method call data. It is typically used in scenarios where versioned trace details are required for interoperability
/// or storage. All methods are thread-safe as long as the provided ITraceDetails instance is not modified during
/// serialization.</remarks>
public class TraceDetailsWriterVersionTwo : TraceDetailsWriterVersionOne
{
    /// <inheritdoc/>
    public override byte[] WriteMethodCalls(ITraceDetails details)
    {
        if (details.Calls == null)
        {
            return EmptyHeader;
        }

        // Only ProfiledMethodCall entries are written here. Calls of other kinds in the same list
        // are skipped.
        var methodCalls = details.Calls.OfType<ProfiledMethodCall>().ToList();

        if (methodCalls.Count == 0)
        {
            // An empty header here reads as a zero count, so an empty list and a null list give
            // the same bytes.
            return EmptyHeader;
        }

        // Each call takes 4+4+8+8+8+4+4+4+4+8+8+8 = 72 bytes after the two-byte count. For
        // example, 3 calls make 218 bytes.
        var length = sizeof(short) + (methodCalls.Count * (sizeof(int) + sizeof(int) + sizeof(long) + sizeof(long) + sizeof(long) + sizeof(int) + sizeof(int) + sizeof(int) + sizeof(int) + sizeof(long) + sizeof(long) + sizeof(long)));
        byte[] payload = new byte[length];
        // The count is written as a signed short. More than 32767 calls would be read back as a
        // negative count.
        BitConverter.GetBytes((short)methodCalls.Count).CopyTo(payload, 0);

        int offset = sizeof(short);
        foreach (var call in methodCalls)
        {
            BitConverter.GetBytes(call.Id).CopyTo(payload, offset);
            offset += sizeof(int);

            BitConverter.GetBytes(call.ParentId).CopyTo(payload, offset);
            offset += sizeof(int);

            BitConverter.GetBytes(call.Timestamp).CopyTo(payload, offset);
            offset += sizeof(long);

            BitConverter.GetBytes(call.Duration).CopyTo(payload, offset);
            offset += sizeof(long);

            BitConverter.GetBytes(call.InstanceId).CopyTo(payload, offset);
            offset += sizeof(long);

            BitConverter.GetBytes(call.FunctionId).CopyTo(payload, offset);
            offset += sizeof(int);

            // The enum is written as its int value, so reordering or renumbering its members
            // changes what old records mean.
            BitConverter.GetBytes((int)call.Source).CopyTo(payload, offset);
            offset += sizeof(int);

            BitConverter.GetBytes(call.ErrorCount).CopyTo(payload, offset);
            offset += sizeof(int);

            BitConverter.GetBytes(call.InstanceCount).CopyTo(payload, offset);
            offset += sizeof(int);

            BitConverter.GetBytes(call.MinDuration).CopyTo(payload, offset);
            offset += sizeof(long);

            BitConverter.GetBytes(call.MaxDuration).CopyTo(payload, offset);
            offset += sizeof(long);

            BitConverter.GetBytes(call.ProcessingDuration).CopyTo(payload, offset);
            offset += sizeof(long);
        }

        return payload;
    }
}
