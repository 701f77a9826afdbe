/*
 * Serialises a trace's method calls and exception calls into self-contained byte blocks for the
 * version-four layout, taking the other writers from the version-three writer. Each writer first
 * counts the matching calls to size the array exactly. It returns EmptyHeader when Calls is null
 * or holds none, and otherwise writes an Int16 count followed by one record per call, in the order
 * Calls enumerates them. Both passes over Calls must see the same items, or the array size and the
 * records written will disagree.
 */
using System;
using System.Text;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters;

/// <summary>
///     Writer for trace details v0.4
/// </summary>
public class TraceDetailsWriterVersionFour : TraceDetailsWriterVersionThree
{
    /// <inheritdoc/>
    public override byte[] WriteMethodCalls(ITraceDetails details)
    {
        if (details.Calls == null)
        {
            return EmptyHeader;
        }

        var count = 0;
        foreach (var call in details.Calls)
        {
            if (call is ProfiledMethodCall)
            {
                ++count;
            }
        }

        if (count == 0)
        {
            return EmptyHeader;
        }

        // Six 4-byte fields (Id, ParentId, FunctionId, Source, ErrorCount, InstanceCount) and six
        // 8-byte fields (Timestamp, Duration, InstanceId and the three durations) give 72 bytes,
        // leaving 3 for the IsTail flag and the trailing Int16; 3 method calls give 2 + 225 = 227
        // bytes.
        var len = 0x02 + 75 * count;
        var method = new byte[len];
        var offset = 0;

        VersionedTraceDetailsWriterBase.WriteInt16((short)count, method, ref offset);

        foreach (var profiledCall in details.Calls)
        {
            var profiledMethodCall = profiledCall as ProfiledMethodCall;
            if (profiledMethodCall != null)
            {
                VersionedTraceDetailsWriterBase.WriteInt32(profiledMethodCall.Id, method, ref offset);
                VersionedTraceDetailsWriterBase.WriteInt32(profiledMethodCall.ParentId, method, ref offset);
                VersionedTraceDetailsWriterBase.WriteInt64(profiledMethodCall.Timestamp, method, ref offset);
                VersionedTraceDetailsWriterBase.WriteInt64(profiledMethodCall.Duration, method, ref offset);

                VersionedTraceDetailsWriterBase.WriteUInt64(profiledMethodCall.InstanceId, method, ref offset);
                VersionedTraceDetailsWriterBase.WriteInt32(profiledMethodCall.FunctionId, method, ref offset);
                VersionedTraceDetailsWriterBase.WriteInt32((int)profiledMethodCall.Source, method, ref offset);
                VersionedTraceDetailsWriterBase.WriteInt32(profiledMethodCall.ErrorCount, method, ref offset);
                VersionedTraceDetailsWriterBase.WriteInt32(profiledMethodCall.InstanceCount, method, ref offset);
                VersionedTraceDetailsWriterBase.WriteInt64(profiledMethodCall.MinDuration, method, ref offset);
                VersionedTraceDetailsWriterBase.WriteInt64(profiledMethodCall.MaxDuration, method, ref offset);
                VersionedTraceDetailsWriterBase.WriteInt64(profiledMethodCall.ProcessingDuration, method, ref offset);
                VersionedTraceDetailsWriterBase.WriteBoolean(profiledMethodCall.IsTail, method, ref offset);
                VersionedTraceDetailsWriterBase.WriteInt16(0x00, method, ref offset);
            }
        }

        return method;
    }

    /// <inheritdoc/>
    public override byte[] WriteExceptionCalls(ITraceDetails details)
    {
        if (details.Calls == null)
        {
            return EmptyHeader;
        }

        var count = 0;
        var stringLen = 0;
        foreach (var call in details.Calls)
        {
            if (call is ProfiledExceptionCall exceptionCall)
            {
                ++count;
                // Null and empty correlation ids add no bytes; any other id adds its length, which
                // equals its ASCII byte count because ASCII writes one byte per char.
                stringLen += string.IsNullOrEmpty(exceptionCall.CorrelationId)
                    ? 0x00
                    : exceptionCall.CorrelationId.Length;
            }
        }

        if (count == 0)
        {
            return EmptyHeader;
        }

        // Each exception record has 38 fixed bytes: Id, ParentId and ExceptionId at 4 each,
        // Timestamp, Duration and InstanceId at 8 each, plus the Int16 length; two calls with ids
        // "abc" and null give 2 + 76 + 3 = 81 bytes.
        var len = 0x02 + 38 * count + stringLen;
        var exception = new byte[len];
        var offset = 0;

        VersionedTraceDetailsWriterBase.WriteInt16((short)count, exception, ref offset);

        foreach (var profiledCall in details.Calls)
        {
            if (profiledCall is ProfiledExceptionCall profiledExceptionCall)
            {
                VersionedTraceDetailsWriterBase.WriteInt32(profiledExceptionCall.Id, exception, ref offset);
                VersionedTraceDetailsWriterBase.WriteInt32(profiledExceptionCall.ParentId, exception, ref offset);
                VersionedTraceDetailsWriterBase.WriteInt64(profiledExceptionCall.Timestamp, exception, ref offset);
                VersionedTraceDetailsWriterBase.WriteInt64(profiledExceptionCall.Duration, exception, ref offset);

                VersionedTraceDetailsWriterBase.WriteInt32(profiledExceptionCall.ExceptionId, exception, ref offset);
                VersionedTraceDetailsWriterBase.WriteUInt64(profiledExceptionCall.InstanceId, exception, ref offset);
                if (string.IsNullOrEmpty(profiledExceptionCall.CorrelationId))
                {
                    // Null writes length -1 and empty writes 0, so the two stay distinct for the
                    // reader, and neither is followed by any bytes.
                    var value = (short)(profiledExceptionCall.CorrelationId == null ? -1 : 0x00);
                    VersionedTraceDetailsWriterBase.WriteInt16(value, exception, ref offset);
                }
                else
                {
                    VersionedTraceDetailsWriterBase.WriteInt16(
                        (short)profiledExceptionCall.CorrelationId.Length, exception, ref offset);
                    // The span copy does not move offset, so offset is advanced by hand by the id
                    // length just after it.
                    Encoding.ASCII.GetBytes(profiledExceptionCall.CorrelationId)
                                    .AsSpan(0, profiledExceptionCall.CorrelationId.Length)
                                    .CopyTo(exception.AsSpan(offset));
                    offset += profiledExceptionCall.CorrelationId.Length;
                }
            }
        }

        return exception;
    }
}
