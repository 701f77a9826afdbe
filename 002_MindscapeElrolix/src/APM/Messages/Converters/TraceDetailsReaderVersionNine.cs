/*
 * Reads the version 9 return-value and external-call sections on top of the version 8 reader.
 * Return values arrive in their own section and are attached by call id to ProfiledMethodCall
 * objects that were already read. The MethodCalls section must therefore come first, and the
 * version 9 and 10 schemas order it that way. External calls are decoded into
 * ProfiledExternalCallInfo records and appended to the trace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
    public class TraceDetailsReaderVersionNine : TraceDetailsReaderVersionEight
    {
        public override void ReadReturnValues(TraceDetails result, ref byte[] payload, ref int offset)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            short returnValueCount = ReadInt16(ref payload, ref offset);
            if (returnValueCount > 0)
            {
                // The map is built once per section; if two calls share an id, the last one wins.
                Dictionary<int, ProfiledMethodCall> mapping = new Dictionary<int, ProfiledMethodCall>();
                foreach (ProfiledMethodCall call in result.Calls.OfType<ProfiledMethodCall>())
                {
                    mapping[call.Id] = call;
                }

                for (int i = 0; i < returnValueCount; i++)
                {
                    // Each entry is a 32-bit call id, a 16-bit byte length, and then the
                    // serialized VariableInfo.
                    int callId = ReadInt32(ref payload, ref offset);
                    short returnValueLength = ReadInt16(ref payload, ref offset);
                    using MemoryStream ms = new MemoryStream(payload);
                    ms.Seek(offset, SeekOrigin.Begin);
                    VariableInfo returnValue = VariableInfo.Parse(ms);
                    try
                    {
                        // An id with no matching method call is skipped silently, and the parsed
                        // value is dropped.
                        ProfiledMethodCall method = mapping[callId];
                        method.ReturnValue = returnValue;
                    }
                    catch (KeyNotFoundException)
                    {
                        // can't find the associated method
                    }

                    // The offset moves by the declared length whether or not the call was found,
                    // which keeps later entries aligned.
                    offset += returnValueLength;
                }
            }
        }

        public override void ReadExternals(TraceDetails result, ref byte[] payload, ref int offset)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            short count = ReadInt16(ref payload, ref offset);
            for (int i = 0; i < count; i++)
            {
                ProfiledExternalCallInfo externalCallInfo = new ProfiledExternalCallInfo();
                externalCallInfo.CallId = ReadInt32(ref payload, ref offset);
                // The verb is a single byte cast to the writer's HttpVerb enum and upper-cased by
                // name; a byte with no enum member becomes its number as text.
                externalCallInfo.HttpVerb = ((TraceDetailsWriterVersionNine.HttpVerb)ReadByte(ref payload, ref offset)).ToString().ToUpperInvariant();
                externalCallInfo.StatusCode = ReadUInt16(ref payload, ref offset);
                externalCallInfo.Url = ReadString(ref payload, ref offset);

                result.ExternalCalls.Add(externalCallInfo);
            }
        }
    }
}
