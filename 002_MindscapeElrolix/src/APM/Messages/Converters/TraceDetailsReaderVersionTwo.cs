/*
 * Reads version-two method call records, which extend the version-one record with instance count
 * and minimum, maximum and processing durations after the error count; all other sections are read
 * as in version one.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters;

/// <summary>
///     Reader for trace details v1.2
/// </summary>
public class TraceDetailsReaderVersionTwo : TraceDetailsReaderVersionOne
{
    /// <inheritdoc />
    public override void ReadMethodCalls(TraceDetails result, ref byte[] payload, ref int offset)
    {
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        // After the base call fields, each record now carries 8 + 4 + 4 + 4 + 4 + 8 + 8 + 8 = 48
        // bytes, 28 more than the version-one record.
        var methodCount = ReadInt16(ref payload, ref offset);
        for (var i = 0; i < methodCount; ++i)
        {
            var methodCall = new ProfiledMethodCall();
            ReadBaseCall(methodCall, ref payload, ref offset);

            methodCall.InstanceId = ReadUInt64(ref payload, ref offset);
            methodCall.FunctionId = ReadInt32(ref payload, ref offset);
            methodCall.Source = (MethodCallSource)ReadInt32(ref payload, ref offset);
            methodCall.ErrorCount = ReadInt32(ref payload, ref offset);
            methodCall.InstanceCount = ReadInt32(ref payload, ref offset);
            methodCall.MinDuration = ReadInt64(ref payload, ref offset);
            methodCall.MaxDuration = ReadInt64(ref payload, ref offset);
            methodCall.ProcessingDuration = ReadInt64(ref payload, ref offset);

            result.Add(methodCall);
        }
    }
}
