/*
 * Reads the version 4 method-call and exception-call sections and appends every record to the
 * trace. Each section is a 16-bit record count followed by records in a fixed field order. Both
 * methods start each record with the inherited base-call fields and then advance the shared ref
 * offset field by field. Other sections come from the version 3 reader this class extends.
 */
using System;
using System.IO;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
    public class TraceDetailsReaderVersionFour : TraceDetailsReaderVersionThree
    {
        public override void ReadMethodCalls(TraceDetails result, ref byte[] payload, ref int offset)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            // A count of zero or less reads no records.
            short count = ReadInt16(ref payload, ref offset);
            for (int i = 0; i < count; i++)
            {
                ProfiledMethodCall call = new ProfiledMethodCall();
                // The field order below must match the writer byte for byte; reading one field out
                // of place shifts every later record.
                ReadBaseCall(call, ref payload, ref offset);
                call.InstanceId = ReadUInt64(ref payload, ref offset);
                call.FunctionId = ReadInt32(ref payload, ref offset);
                call.Source = (MethodCallSource)ReadInt32(ref payload, ref offset);
                call.ErrorCount = ReadInt32(ref payload, ref offset);
                call.InstanceCount = ReadInt32(ref payload, ref offset);
                call.MinDuration = ReadInt64(ref payload, ref offset);
                call.MaxDuration = ReadInt64(ref payload, ref offset);
                call.ProcessingDuration = ReadInt64(ref payload, ref offset);
                call.IsTail = ReadBoolean(ref payload, ref offset);
                // A return value is prefixed by its byte length, and zero means the call has none.
                short returnValueLength = ReadInt16(ref payload, ref offset);
                if (returnValueLength > 0)
                {
                    using MemoryStream ms = new MemoryStream(payload);
                    // The stream is a view over the whole payload positioned at the current
                    // offset, so VariableInfo.Parse reads in place.
                    ms.Seek(offset, SeekOrigin.Begin);
                    call.ReturnValue = VariableInfo.Parse(ms);
                    // The offset advances by the declared length, not by how far Parse read, so
                    // the prefix alone decides where the next record starts.
                    offset += returnValueLength;
                }

                result.Add(call);
            }
        }

        public override void ReadExceptionCalls(TraceDetails result, ref byte[] payload, ref int offset)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            short count = ReadInt16(ref payload, ref offset);
            for (int i = 0; i < count; i++)
            {
                ProfiledExceptionCall call = new ProfiledExceptionCall();
                ReadBaseCall(call, ref payload, ref offset);

                call.ExceptionId = ReadInt32(ref payload, ref offset);
                call.InstanceId = ReadUInt64(ref payload, ref offset);
                // The correlation id is read as a string after the two numeric ids.
                call.CorrelationId = ReadString(ref payload, ref offset);

                result.Add(call);
            }
        }
    }
}
