/*
 * Serializes two trace sections in the version nine format: method return values and external HTTP
 * calls. Each method first walks its input to work out the exact buffer size, then allocates once
 * and fills the buffer. The inherited Write helpers advance a shared index, so the write sequence
 * must match the size arithmetic. Compared with the version one external record, each entry here
 * also carries a one-byte verb code from GetVerbFromString and a two-byte status code.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
    public class TraceDetailsWriterVersionNine : TraceDetailsWriterVersionEight
    {
        /// <summary>
        /// Backed by byte so each value fits the single verb byte of an external-call record.
        /// </summary>
        internal enum HttpVerb : byte
        {
            Get = 0,
            Put = 1,
            Delete = 2,
            Post = 3,
            Head = 4,
            Trace = 5,
            Patch = 6,
            Connect = 7,
            Options = 8,
            Custom = 9,
            None = 255,
        }

        /// <summary>
        /// Writes a 16-bit count, then for each method call that has a return value its 4-byte ID
        /// followed by the raw ToBytes output, with no length prefix of its own. For example, two
        /// values of 5 and 9 bytes give length 4+5+4+9 = 22 and a 24-byte buffer.
        /// </summary>
        public override byte[] WriteReturnValues(ITraceDetails details)
        {
            if (details.Calls == null)
            {
                return EmptyHeader;
            }

            int length = 0;
            short count = 0;
            List<SerializedCallValue>? values = null;

            foreach (var call in details.Calls)
            {
                var methodCall = call as ProfiledMethodCall;
                if (methodCall is null || methodCall.ReturnValue is null)
                {
                    continue;
                }

                count++;
                length += 4; // Call ID

                try
                {
                    var bytes = methodCall.ReturnValue.ToBytes();
                    length += bytes.Length;
                    // The list is created only on the first value, so the null check below means
                    // no call had a return value.
                    values ??= new List<SerializedCallValue>();
                    values.Add(new SerializedCallValue(methodCall.Id, bytes));
                }
                catch (ArgumentException)
                {
                    throw;
                }
            }

            // If there is nothing at all to send, save ourselves the cycles
            if (values == null)
            {
                return EmptyHeader;
            }

            byte[] data = new byte[length + 2]; // + call count

            int index = 0;
            WriteInt16(count, data, ref index);

            foreach (var valueInfo in values)
            {
                WriteInt32(valueInfo.CallId, data, ref index);
                valueInfo.Value.CopyTo(data, index);
                index += valueInfo.Value.Length;
            }

            return data;
        }

        public override byte[] WriteExternals(ITraceDetails details)
        {
            if (details.ExternalCalls == null || details.ExternalCalls.Count == 0)
            {
                return EmptyHeader;
            }

            // Example: one entry with URL "/api" needs 2 + 4 + 1 + 2 + 2 + 4 = 15 bytes.
            int dataLength = 2; // Count
            foreach (var entry in details.ExternalCalls)
            {
                dataLength += 4; // CallId
                dataLength += 1; // Verb
                dataLength += 2; // StatusCode
                dataLength += 2; // Url length
                dataLength += string.IsNullOrEmpty(entry.Url) ? 0 : entry.Url.Length;
            }

            byte[] data = new byte[dataLength];

            int index = 0;
            WriteInt16((short)details.ExternalCalls.Count, data, ref index);

            foreach (var entry in details.ExternalCalls)
            {
                WriteInt32(entry.CallId, data, ref index);
                data[index] = (byte)GetVerbFromString(entry.HttpVerb);
                index += 1;
                WriteUInt16(entry.StatusCode, data, ref index);
                if (string.IsNullOrEmpty(entry.Url))
                {
                    // Write out length as -1 if Url is null, 0 if Url is empty
                    WriteInt16(entry.Url == null ? (short)-1 : (short)0, data, ref index);
                }
                else
                {
                    WriteInt16((short)entry.Url!.Length, data, ref index);

                    // The slice is exactly the character count reserved above, and the index then
                    // moves by that same count.
                    Encoding.ASCII.GetBytes(entry.Url.AsSpan(), data.AsSpan(index, entry.Url.Length));
                    index += entry.Url.Length;
                }
            }

            return data;
        }

        /// <summary>
        /// Parses case-insensitively, and anything that fails, including null, falls back to Get.
        /// For example, "post" gives Post (3) and "FOO" gives Get (0), while numeric text such as
        /// "4" also parses, here to Head.
        /// </summary>
        internal HttpVerb GetVerbFromString(string? verb)
        {
            HttpVerb httpVerb = HttpVerb.None;
            if (Enum.TryParse<HttpVerb>(verb, true, out httpVerb))
            {
                return httpVerb;
            }
            else
            {
                return HttpVerb.Get;
            }
        }
    }
}
