/*
 * Serializes each section of a trace into its own byte array in the version one format. Most
 * sections begin with a 16-bit entry count followed by records, and many strings are written as a
 * 16-bit length and then ASCII bytes. Each writer that has content computes the exact buffer size
 * in a first pass, allocates once and then fills the buffer. The size arithmetic and the write
 * sequence therefore have to change together, or the index ends up past or short of the buffer's
 * end. Empty or null inputs return EmptyHeader. Tags, runtime details, return values and metadata
 * return zero-length arrays here; the version nine and ten writers override return values and
 * metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters
{
    public class TraceDetailsWriterVersionOne : VersionedTraceDetailsWriterBase
    {
        /// <summary>
        /// Uses fixed offsets. Byte 0 holds the trace kind, ProcessId starts at 1, ThreadId at 5,
        /// SequenceNo at 9, Timestamp ticks at 13, Frequency at 21, the entry-point ID at 29 and
        /// the API key length at 33. The key's characters start at 35.
        /// </summary>
        public override byte[] WriteHeader(ITraceDetails details)
        {
            byte[] data = new byte[TraceDetailsSchemaManager.HeaderMinimumLengthV1 + (string.IsNullOrEmpty(details.ApiKey) ? 0 : details.ApiKey.Length)];
            var http = details as HttpTraceDetails;
            if (http is not null)
            {
                // Indicate this is an HTTP trace
                data[0] = 1;
            }
            else
            {
                // Leave 0 to indicate a generic trace
                data[0] = 0;
            }
            // BitConverter writes in the host's byte order, and each value must fit the gap before
            // the next offset.
            BitConverter.GetBytes(details.ProcessId).CopyTo(data, 1);
            BitConverter.GetBytes(details.ThreadId).CopyTo(data, 5);
            BitConverter.GetBytes(details.SequenceNo).CopyTo(data, 9);
            BitConverter.GetBytes(details.Timestamp.Ticks).CopyTo(data, 13);
            BitConverter.GetBytes(details.Frequency).CopyTo(data, 21);
            // A trace with no entry point writes ID 0.
            BitConverter.GetBytes(details.EntryPoint?.Id ?? 0).CopyTo(data, 29);

            if (string.IsNullOrEmpty(details.ApiKey))
            {
                ////Write out length as -1 if apiKey is null, 0 if apiKey is empty
                BitConverter.GetBytes(details.ApiKey == null ? (short)-1 : (short)0).CopyTo(data, 33);
            }
            else
            {
                BitConverter.GetBytes((short)details.ApiKey.Length).CopyTo(data, 33);
                Encoding.ASCII.GetBytes(details.ApiKey).CopyTo(data, 35);
            }

            return data;
        }

        /// <summary>
        /// Wraps the blob as a one-item section: a count of 1, the blob length, then the bytes. For
        /// example, a 10-byte blob gives 2 + 4 + 10 = 16 bytes.
        /// </summary>
        public override byte[] WriteBlob(ITraceDetails details)
        {
            if (details.Blob == null || details.Blob.Length == 0)
            {
                return EmptyHeader;
            }

            int dataLength = 2 + 4 + details.Blob.Length;
            byte[] data = new byte[dataLength];

            int index = 0;
            WriteInt16(1, data, ref index);
            WriteInt32(details.Blob.Length, data, ref index);
            details.Blob.CopyTo(data, index);

            return data;
        }

        /// <summary>
        /// Returns a zero-length array, not EmptyHeader, so no tag bytes are written at all.
        /// </summary>
        public override byte[] WriteTags(ITraceDetails details)
        {
            return new byte[0];
        }

        public override byte[] WriteMethods(ITraceDetails details)
        {
            if (details.Methods == null || details.Methods.Count == 0)
            {
                return EmptyHeader;
            }

            // The snapshots measure each name's ASCII byte count once, so the sizing sum and the
            // length prefixes use the same numbers. GetByteCount throws on a null name.
            var snapshots = details.Methods
                .Select(method => new MethodSnapshot(method))
                .ToArray();

            // Each method needs a 4-byte function ID and two 2-byte prefixes plus both names. For
            // example, class "Foo" and method "Run" give 2 + 8 + 3 + 3 = 16 bytes.
            int dataLength = 2 + snapshots.Sum(method => 8 + method.ClassNameLength + method.MethodNameLength);
            byte[] data = new byte[dataLength];

            int index = 0;
            WriteInt16((short)snapshots.Length, data, ref index);
            foreach (var method in snapshots)
            {
                WriteInt32(method.FunctionId, data, ref index);
                WriteInt16((short)method.ClassNameLength, data, ref index);
                // GetBytes returns the number of bytes written, which moves the index past the
                // name.
                index += Encoding.ASCII.GetBytes(method.ClassName, 0, method.ClassName.Length, data, index);
                WriteInt16((short)method.MethodNameLength, data, ref index);
                index += Encoding.ASCII.GetBytes(method.MethodName, 0, method.MethodName.Length, data, index);
            }

            return data;
        }

        public override byte[] WriteMethodCalls(ITraceDetails details)
        {
            if (details.Calls == null)
            {
                return EmptyHeader;
            }

            // Only method calls not flagged Removed are written, and this filtered list drives
            // both the count and the records.
            var methodCalls = details.Calls
                .OfType<ProfiledMethodCall>()
                .Where(c => !c.Removed)
                .ToList();

            if (methodCalls.Count == 0)
            {
                return EmptyHeader;
            }

            // Each record is 44 bytes: ID and parent ID at 4 each, timestamp, duration and
            // instance ID at 8 each, then function ID, source and error count at 4 each. For
            // example, three calls give 2 + 132 = 134 bytes.
            int dataLength = 2 + (4 + 4 + 8 + 8 + 8 + 4 + 4 + 4) * methodCalls.Count;
            byte[] data = new byte[dataLength];

            // This method moves the index by hand after each BitConverter call, and every step
            // must equal the width of the value just written.
            BitConverter.GetBytes((short)methodCalls.Count).CopyTo(data, 0);
            int index = 2;
            foreach (var call in methodCalls)
            {
                BitConverter.GetBytes(call.Id).CopyTo(data, index);
                index += 4;
                BitConverter.GetBytes(call.ParentId).CopyTo(data, index);
                index += 4;
                BitConverter.GetBytes(call.Timestamp).CopyTo(data, index);
                index += 8;
                BitConverter.GetBytes(call.Duration).CopyTo(data, index);
                index += 8;
                BitConverter.GetBytes(call.InstanceId).CopyTo(data, index);
                index += 8;
                BitConverter.GetBytes(call.FunctionId).CopyTo(data, index);
                index += 4;
                // Source is cast to int so it always takes four bytes.
                BitConverter.GetBytes((int)call.Source).CopyTo(data, index);
                index += 4;
                BitConverter.GetBytes(call.ErrorCount).CopyTo(data, index);
                index += 4;
            }

            return data;
        }

        public override byte[] WriteQueries(ITraceDetails details)
        {
            if (details.Queries == null || details.Queries.Count == 0)
            {
                return EmptyHeader;
            }

            // Each query needs its 4-byte ID plus, for each of the five strings, a 2-byte prefix
            // and its character count. A null or empty string adds only the prefix.
            int dataLength = 2;
            foreach (var entry in details.Queries)
            {
                dataLength += 4
                    + (2 + (string.IsNullOrEmpty(entry.Provider) ? 0 : entry.Provider.Length))
                    + (2 + (string.IsNullOrEmpty(entry.Host) ? 0 : entry.Host.Length))
                    + (2 + (string.IsNullOrEmpty(entry.Database) ? 0 : entry.Database.Length))
                    + (2 + (string.IsNullOrEmpty(entry.CommandText) ? 0 : entry.CommandText.Length))
                    + (2 + (string.IsNullOrEmpty(entry.WildcardedCommandText) ? 0 : entry.WildcardedCommandText.Length));
            }

            byte[] data = new byte[dataLength];
            int index = 0;
            WriteInt16((short)details.Queries.Count, data, ref index);

            foreach (var entry in details.Queries)
            {
                WriteInt32(entry.QueryId, data, ref index);
                // The sizing above reserves a 2-byte prefix plus the character count for each of
                // these five strings, in this order.
                WriteString(entry.Provider, ref data, ref index);
                WriteString(entry.Host, ref data, ref index);
                WriteString(entry.Database, ref data, ref index);
                WriteString(entry.CommandText, ref data, ref index);
                WriteString(entry.WildcardedCommandText, ref data, ref index);
            }

            return data;
        }

        public override byte[] WriteQueryCalls(ITraceDetails details)
        {
            if (details.Calls == null)
            {
                return EmptyHeader;
            }

            int calls = 0;
            // This first pass only counts query calls to size the buffer. The second loop writes
            // them in the same order and skips every other call type.
            foreach (var call in details.Calls) if (call is ProfiledQueryCall) calls++;

            if (calls == 0)
            {
                return EmptyHeader;
            }

            // Each record is 28 bytes: ID 4, parent 4, timestamp 8, duration 8 and query ID 4. For
            // example, two query calls give 2 + 56 = 58 bytes.
            int dataLength = 2 + (4 + 4 + 8 + 8 + 4) * calls;
            byte[] data = new byte[dataLength];
            int index = 0;
            WriteInt16((short)calls, data, ref index);

            foreach (var call in details.Calls)
            {
                var queryCall = call as ProfiledQueryCall;
                if (queryCall is null)
                {
                    continue;
                }

                WriteInt32(queryCall.Id, data, ref index);
                WriteInt32(queryCall.ParentId, data, ref index);
                WriteInt64(queryCall.Timestamp, data, ref index);
                WriteInt64(queryCall.Duration, data, ref index);
                WriteInt32(queryCall.QueryId, data, ref index);
            }

            return data;
        }

        public override byte[] WriteExternals(ITraceDetails details)
        {
            if (details.ExternalCalls == null || details.ExternalCalls.Count == 0)
            {
                return EmptyHeader;
            }

            // Version one external records carry only the call ID and the URL: 4 + 2 + the URL's
            // characters each.
            int dataLength = 2 + details.ExternalCalls.Sum(c => 4 + 2 + (string.IsNullOrEmpty(c.Url) ? 0 : c.Url.Length));
            byte[] data = new byte[dataLength];

            BitConverter.GetBytes((short)details.ExternalCalls.Count).CopyTo(data, 0);
            int index = 2;
            foreach (var entry in details.ExternalCalls)
            {
                BitConverter.GetBytes(entry.CallId).CopyTo(data, index);
                index += 4;
                if (string.IsNullOrEmpty(entry.Url))
                {
                    // Write out length as -1 if Url is null, 0 if Url is empty
                    BitConverter.GetBytes(entry.Url == null ? (short)-1 : (short)0).CopyTo(data, index);
                    index += 2;
                }
                else
                {
                    BitConverter.GetBytes((short)entry.Url.Length).CopyTo(data, index);
                    index += 2;
                    // The index moves by the character count, the same amount the sizing reserved
                    // for this URL.
                    Encoding.ASCII.GetBytes(entry.Url).CopyTo(data, index);
                    index += entry.Url.Length;
                }
            }

            return data;
        }

        public override byte[] WriteExternalCalls(ITraceDetails details)
        {
            if (details.Calls == null)
            {
                return EmptyHeader;
            }

            int calls = 0;
            // This pass counts external calls so the buffer can be sized before the second loop
            // writes them.
            foreach (var call in details.Calls) if (call is ProfiledExternalCall) calls++;

            if (calls == 0)
            {
                return EmptyHeader;
            }

            // Uses the same 28-byte record shape as query calls, ending with the external call's
            // CallId.
            int dataLength = 2 + (4 + 4 + 8 + 8 + 4) * calls;
            byte[] data = new byte[dataLength];
            int index = 0;
            WriteInt16((short)calls, data, ref index);

            foreach (var call in details.Calls)
            {
                var externalCall = call as ProfiledExternalCall;
                if (externalCall is null)
                {
                    continue;
                }

                WriteInt32(externalCall.Id, data, ref index);
                WriteInt32(externalCall.ParentId, data, ref index);
                WriteInt64(externalCall.Timestamp, data, ref index);
                WriteInt64(externalCall.Duration, data, ref index);
                WriteInt32(externalCall.CallId, data, ref index);
            }

            return data;
        }

        public override byte[] WriteExceptions(ITraceDetails details)
        {
            if (details.Exceptions == null || details.Exceptions.Count == 0)
            {
                return EmptyHeader;
            }

            // Each exception entry needs a 4-byte ID, a 2-byte prefix and the class name's
            // characters.
            int dataLength = 2 + details.Exceptions.Sum(c => 4 + 2 + (string.IsNullOrEmpty(c.ClassName) ? 0 : c.ClassName.Length));
            byte[] data = new byte[dataLength];

            int index = 0;

            WriteInt16((short)details.Exceptions.Count, data, ref index);

            foreach (var entry in details.Exceptions)
            {
                WriteInt32(entry.ExceptionId, data, ref index);

                if (string.IsNullOrEmpty(entry.ClassName))
                {
                    // Write out length as -1 if ClassName is null, 0 if ClassName is empty
                    WriteInt16(entry.ClassName == null ? (short)-1 : (short)0, data, ref index);
                }
                else
                {
                    WriteInt16((short)entry.ClassName!.Length, data, ref index);

                    // Encodes into a slice exactly as long as the name, the space reserved for it
                    // in the sizing sum.
                    Encoding.ASCII.GetBytes(entry.ClassName.AsSpan(), data.AsSpan(index, entry.ClassName!.Length));
                    index += entry.ClassName!.Length;
                }
            }

            return data;
        }

        public override byte[] WriteExceptionCalls(ITraceDetails details)
        {
            if (details.Calls == null)
            {
                return EmptyHeader;
            }

            var calls = details.Calls
                .OfType<ProfiledExceptionCall>()
                .ToList();

            if (calls.Count == 0)
            {
                return EmptyHeader;
            }

            // Each record has a 30-byte fixed part (4+4+8+8+4 plus the 2-byte correlation prefix),
            // then the correlation ID's characters. For example, one call with CorrelationId "abc"
            // gives 2 + 30 + 3 = 35 bytes.
            int dataLength = 2 + (4 + 4 + 8 + 8 + 4 + 2) * calls.Count + calls.Sum(c => string.IsNullOrEmpty(c.CorrelationId) ? 0 : c.CorrelationId.Length);
            byte[] data = new byte[dataLength];

            BitConverter.GetBytes((short)calls.Count).CopyTo(data, 0);
            int index = 2;
            foreach (var call in calls)
            {
                BitConverter.GetBytes(call.Id).CopyTo(data, index);
                index += 4;
                BitConverter.GetBytes(call.ParentId).CopyTo(data, index);
                index += 4;
                BitConverter.GetBytes(call.Timestamp).CopyTo(data, index);
                index += 8;
                BitConverter.GetBytes(call.Duration).CopyTo(data, index);
                index += 8;
                BitConverter.GetBytes(call.ExceptionId).CopyTo(data, index);
                index += 4;
                if (string.IsNullOrEmpty(call.CorrelationId))
                {
                    // Write out length as -1 if CorrelationId is null, 0 if CorrelationId is empty
                    BitConverter.GetBytes(call.CorrelationId == null ? (short)-1 : (short)0).CopyTo(data, index);
                    index += 2;
                }
                else
                {
                    BitConverter.GetBytes((short)call.CorrelationId.Length).CopyTo(data, index);
                    index += 2;
                    Encoding.ASCII.GetBytes(call.CorrelationId).CopyTo(data, index);
                    index += call.CorrelationId.Length;
                }
            }

            return data;
        }

        /// <summary>
        /// The count written is the number of arguments, not calls, and every argument is preceded
        /// by its call's 4-byte ID. A call with three arguments therefore writes its ID three
        /// times. For example, call 7 with arguments of 5 and 6 bytes gives length 8 + 11 = 19, a
        /// 21-byte buffer and a count of 2.
        /// </summary>
        public override byte[] WriteVariables(ITraceDetails details)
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
                if (methodCall is null || methodCall.Arguments is null || methodCall.Arguments.Count <= 0)
                {
                    continue;
                }

                // The count and the ID space are added for all of the call's arguments before any
                // is serialized. An exception from ToBytes ends the whole method, and no partial
                // array is returned.
                count += (short)methodCall.Arguments!.Count;
                length += 4 * methodCall.Arguments.Count; // Call ID
                foreach (var entry in methodCall.Arguments)
                {
                    try
                    {
                        var bytes = entry.ToBytes();
                        length += bytes.Length;
                        values ??= new List<SerializedCallValue>();
                        values.Add(new SerializedCallValue(methodCall.Id, bytes));
                    }
                    catch (ArgumentException)
                    {
                        throw;
                    }
                }
            } // End foreach

            // If there is nothing at all to send, save ourselves the cycles
            if (values == null)
            {
                return EmptyHeader;
            }

            byte[] data = new byte[length + 2]; // + argument count

            int index = 0;
            WriteInt16(count, data, ref index);

            // Values come out in collection order: every argument of one call, then the next
            // call's arguments.
            foreach (var valueInfo in values)
            {
                WriteInt32(valueInfo.CallId, data, ref index);
                valueInfo.Value.CopyTo(data, index);
                index += valueInfo.Value.Length;
            }

            return data;
        }

        public override byte[] WriteThreadCalls(ITraceDetails details)
        {
            if (details.Calls == null)
            {
                return EmptyHeader;
            }

            int threadCalls = 0;
            // This pass counts thread calls so the buffer can be sized before the second loop.
            foreach (var call in details.Calls) if (call is ProfiledThreadCall) threadCalls++;
            if (threadCalls == 0)
            {
                return EmptyHeader;
            }

            // Each record is 32 bytes: ID 4, parent 4, timestamp 8, duration 8, thread ID 4 and
            // sequence number 4.
            int dataLength = 2 + (4 + 4 + 8 + 8 + 4 + 4) * threadCalls;
            byte[] data = new byte[dataLength];

            int index = 0;
            WriteInt16((short)threadCalls, data, ref index);

            foreach (var call in details.Calls)
            {
                var threadCall = call as ProfiledThreadCall;
                if (threadCall is null)
                {
                    continue;
                }

                WriteInt32(threadCall.Id, data, ref index);
                WriteInt32(threadCall.ParentId, data, ref index);
                WriteInt64(threadCall.Timestamp, data, ref index);
                WriteInt64(threadCall.Duration, data, ref index);
                WriteInt32(threadCall.ThreadId, data, ref index);
                WriteInt32(threadCall.SequenceNo, data, ref index);
            }

            return data;
        }

        public override byte[] WriteHttpDetails(HttpTraceDetails details)
        {
            // The size is 2 for the version, 4 for the status and 6 for the three 2-byte string
            // prefixes, plus each string's characters. For example, Url "/a", Verb "GET" and a
            // null WildcardedUrl give 12 + 2 + 3 = 17 bytes, with the last prefix holding -1.
            int dataLength = 2 + 4 + 6
                + (string.IsNullOrEmpty(details.Url) ? 0 : details.Url!.Length)
                + (string.IsNullOrEmpty(details.Verb) ? 0 : details.Verb!.Length)
                + (string.IsNullOrEmpty(details.WildcardedUrl) ? 0 : details.WildcardedUrl!.Length);
            byte[] data = new byte[dataLength];
            int index = 0;

            // Version
            WriteInt16(1, data, ref index);
            // The status takes four bytes here, whereas the version nine external-call record uses
            // a two-byte status.
            WriteInt32(details.StatusCode, data, ref index);
            if (string.IsNullOrEmpty(details.Url))
            {
                // Write length of -1 if null, 0 if empty
                WriteInt16(details.Url == null ? (short)-1 : (short)0, data, ref index);
            }
            else
            {
                WriteInt16((short)details.Url!.Length, data, ref index);

                Encoding.ASCII.GetBytes(details.Url.AsSpan(), data.AsSpan(index, details.Url!.Length));
                index += details.Url!.Length;
            }

            if (string.IsNullOrEmpty(details.Verb))
            {
                // Write length of -1 if null, 0 if empty
                WriteInt16(details.Verb == null ? (short)-1 : (short)0, data, ref index);
            }
            else
            {
                WriteInt16((short)details.Verb!.Length, data, ref index);

                Encoding.ASCII.GetBytes(details.Verb.AsSpan(), data.AsSpan(index, details.Verb!.Length));
                index += details.Verb!.Length;
            }

            if (string.IsNullOrEmpty(details.WildcardedUrl))
            {
                // Write length of -1 if null, 0 if empty
                WriteInt16(details.WildcardedUrl == null ? (short)-1 : (short)0, data, ref index);
            }
            else
            {
                WriteInt16((short)details.WildcardedUrl!.Length, data, ref index);

                Encoding.ASCII.GetBytes(details.WildcardedUrl.AsSpan(), data.AsSpan(index, details.WildcardedUrl!.Length));
                index += details.WildcardedUrl!.Length;
            }

            return data;
        }

        /// <summary>
        /// These three sections return zero-length arrays in this format.
        /// </summary>
        public override byte[] WriteRuntimeDetails(ITraceDetails details)
        {
            return new byte[0];
        }

        public override byte[] WriteReturnValues(ITraceDetails details)
        {
            return new byte[0];
        }

        public override byte[] WriteMetadata(ITraceDetails details)
        {
            return new byte[0];
        }

        /// <summary>
        /// Holds a method's ID and names with their ASCII byte counts, measured once at
        /// construction, so WriteMethods sizes and writes from the same numbers.
        /// </summary>
        private readonly struct MethodSnapshot
        {
            internal MethodSnapshot(ProfiledMethodInfo method)
            {
                FunctionId = method.FunctionId;
                ClassName = method.ClassName;
                MethodName = method.MethodName;
                ClassNameLength = Encoding.ASCII.GetByteCount(ClassName);
                MethodNameLength = Encoding.ASCII.GetByteCount(MethodName);
            }

            internal int FunctionId { get; }

            internal string ClassName { get; }

            internal string MethodName { get; }

            internal int ClassNameLength { get; }

            internal int MethodNameLength { get; }
        }
    }
}
