/*
 * Decodes the version-one binary trace layout: a fixed-offset header, then counted sections for
 * method, query, external-call and exception definitions, the calls that refer to them, variables,
 * a blob and HTTP details. Each section reader takes the trace being filled and the shared offset,
 * reads an Int16 record count, then reads that many records in sequence. Sections must therefore
 * be read in the order they were written, or every later field lands on the wrong bytes.
 * ReadVariables attaches arguments to method calls already on the trace, so it relies on
 * ReadMethodCalls having run first. The tag, runtime, return-value and metadata readers consume
 * nothing in this layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters;

/// <summary>
///     Reader for trace details v1.1
/// </summary>
public class TraceDetailsReaderVersionOne : VersionedTraceDetailsReaderBase
{
    /// <inheritdoc />
    public override TraceDetails CreateInstanceFromHeader(
        ref byte[] payload, ref int offset, out int entryPointId)
    {
        TraceDetails trace = null;

        // Header fields sit at fixed positions from offset: type byte at 0, process, thread and
        // sequence ids at 0x01, 0x05 and 0x09, timestamp ticks at 0x0d, frequency at 0x15, entry
        // point id at 0x1d, key length at 0x21 and key bytes from 0x23.
        var processId = BitConverter.ToInt32(payload, offset + 0x01);
        var threadId = BitConverter.ToInt32(payload, offset + 0x05);
        var seqNo = BitConverter.ToInt32(payload, offset + 0x09);
        var len = BitConverter.ToInt16(payload, offset + 0x21);
        // The key is decoded before the trace exists so that it can go to the constructor; a
        // length of zero or below gives null.
        var apiKey = len > 0 ? Encoding.ASCII.GetString(payload, offset + 0x23, len) : null;
        if (payload[offset] == 0x01)
        {
            trace = new HttpTraceDetails(processId, threadId, seqNo, apiKey);
        }
        else
        {
            trace = new TraceDetails(processId, threadId, seqNo, apiKey);
        }

        trace.Timestamp = new DateTime(BitConverter.ToInt64(payload, offset + 0x0d));
        trace.Frequency = BitConverter.ToInt64(payload, offset + 0x15);
        entryPointId = BitConverter.ToInt32(payload, offset + 0x1d);

        // Moves offset past the whole header: with a 4-character key it advances 0x23 + 4 = 39
        // bytes, and with no key only the 0x23 fixed bytes.
        offset += 0x23;
        if (apiKey != null)
        {
            offset += apiKey.Length;
        }

        return trace;
    }

    /// <inheritdoc />
    public override void ReadMethods(TraceDetails result, ref byte[] payload, ref int offset)
    {
        // As in every section reader here, a null trace is rejected before any byte is read, so
        // offset stays where it was.
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        // A count of zero or below skips the loop and leaves offset just after the count.
        var methodCount = ReadInt16(ref payload, ref offset);
        for (var i = 0; i < methodCount; ++i)
        {
            var methodInfo = new ProfiledMethodInfo();
            methodInfo.FunctionId = ReadInt32(ref payload, ref offset);
            methodInfo.ClassName = ReadString(ref payload, ref offset);
            methodInfo.MethodName = ReadString(ref payload, ref offset);
            result.Add(methodInfo);
        }
    }

    /// <inheritdoc />
    public override void ReadQueries(TraceDetails result, ref byte[] payload, ref int offset)
    {
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        var queryCount = ReadInt16(ref payload, ref offset);
        for (var i = 0; i < queryCount; ++i)
        {
            var queryInfo = new ProfiledQueryInfo();
            queryInfo.QueryId = ReadInt32(ref payload, ref offset);
            queryInfo.Provider = ReadString(ref payload, ref offset);
            queryInfo.Host = ReadString(ref payload, ref offset);
            queryInfo.Database = ReadString(ref payload, ref offset);
            queryInfo.CommandText = ReadString(ref payload, ref offset);
            queryInfo.WildcardedCommandText = ReadString(ref payload, ref offset);
            result.Queries.Add(queryInfo);
        }
    }

    /// <inheritdoc />
    public override void ReadExternals(TraceDetails result, ref byte[] payload, ref int offset)
    {
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        var externalCount = ReadInt16(ref payload, ref offset);
        for (var i = 0; i < externalCount; ++i)
        {
            var externalCallInfo = new ProfiledExternalCallInfo();
            externalCallInfo.CallId = ReadInt32(ref payload, ref offset);
            externalCallInfo.Url = ReadString(ref payload, ref offset);
            result.ExternalCalls.Add(externalCallInfo);
        }
    }

    /// <inheritdoc />
    public override void ReadExceptions(TraceDetails result, ref byte[] payload, ref int offset)
    {
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        var exceptionCount = ReadInt16(ref payload, ref offset);
        for (var i = 0; i < exceptionCount; ++i)
        {
            var exceptionDetails = new ProfiledExceptionDetails();
            exceptionDetails.ExceptionId = ReadInt32(ref payload, ref offset);
            exceptionDetails.ClassName = ReadString(ref payload, ref offset);
            result.Exceptions.Add(exceptionDetails);
        }
    }

    /// <inheritdoc />
    public override void ReadMethodCalls(TraceDetails result, ref byte[] payload, ref int offset)
    {
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        var methodCount = ReadInt16(ref payload, ref offset);
        for (var i = 0; i < methodCount; ++i)
        {
            var methodCall = new ProfiledMethodCall();
            // ReadBaseCall consumes the leading part of each record before the method-specific
            // fields; in this version a record ends at ErrorCount.
            ReadBaseCall(methodCall, ref payload, ref offset);

            methodCall.InstanceId = ReadUInt64(ref payload, ref offset);
            methodCall.FunctionId = ReadInt32(ref payload, ref offset);
            methodCall.Source = (MethodCallSource)ReadInt32(ref payload, ref offset);
            methodCall.ErrorCount = ReadInt32(ref payload, ref offset);

            result.Add(methodCall);
        }
    }

    /// <inheritdoc />
    public override void ReadQueryCalls(TraceDetails result, ref byte[] payload, ref int offset)
    {
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        var queryCount = ReadInt16(ref payload, ref offset);
        for (var i = 0; i < queryCount; ++i)
        {
            var queryCall = new ProfiledQueryCall();
            ReadBaseCall(queryCall, ref payload, ref offset);

            queryCall.QueryId = ReadInt32(ref payload, ref offset);

            result.Add(queryCall);
        }
    }

    /// <inheritdoc />
    public override void ReadExternalCalls(TraceDetails result, ref byte[] payload, ref int offset)
    {
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        var externalCount = ReadInt16(ref payload, ref offset);
        for (var i = 0; i < externalCount; ++i)
        {
            var externalCall = new ProfiledExternalCall();
            ReadBaseCall(externalCall, ref payload, ref offset);

            externalCall.CallId = ReadInt32(ref payload, ref offset);

            result.Add(externalCall);
        }
    }

    /// <inheritdoc />
    public override void ReadExceptionCalls(TraceDetails result, ref byte[] payload, ref int offset)
    {
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        var exceptionCount = ReadInt16(ref payload, ref offset);
        for (var i = 0; i < exceptionCount; ++i)
        {
            var exceptionCall = new ProfiledExceptionCall();
            ReadBaseCall(exceptionCall, ref payload, ref offset);

            exceptionCall.ExceptionId = ReadInt32(ref payload, ref offset);
            exceptionCall.CorrelationId = ReadString(ref payload, ref offset);

            result.Add(exceptionCall);
        }
    }

    /// <inheritdoc />
    public override void ReadThreadCalls(TraceDetails result, ref byte[] payload, ref int offset)
    {
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        var threadCount = ReadInt16(ref payload, ref offset);
        for (var i = 0; i < threadCount; ++i)
        {
            var threadCall = new ProfiledThreadCall();
            ReadBaseCall(threadCall, ref payload, ref offset);

            threadCall.ThreadId = ReadInt32(ref payload, ref offset);
            threadCall.SequenceNo = ReadInt32(ref payload, ref offset);

            result.Add(threadCall);
        }
    }

    /// <inheritdoc />
    public override void ReadVariables(TraceDetails result, ref byte[] payload, ref int offset)
    {
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        var varCount = ReadInt16(ref payload, ref offset);
        if (varCount > 0)
        {
            // Indexes the trace's method calls by Id so each variable record can find its call; a
            // duplicate Id keeps the last call seen, and result.Calls must already hold the method
            // calls.
            var callLookup = new Dictionary<int, ProfiledMethodCall>();
            foreach (var methodCall in result.Calls.OfType<ProfiledMethodCall>())
            {
                callLookup[methodCall.Id] = methodCall;
            }

            for (var i = 0; i < varCount; ++i)
            {
                var id = ReadInt32(ref payload, ref offset);
                var len = ReadInt16(ref payload, ref offset);
                // The declared length must fit in the bytes left after the length field; for a
                // 100-byte payload with offset 90, the largest accepted len is 10.
                if (len < 0 || len > payload.Length - offset)
                {
                    throw new InvalidOperationException(
                        $"Invalid variable record length of {len} at offset {offset} for payload of {payload.Length} byte(s)");
                }

                // Create a memory stream for the record
                var varPayload = new MemoryStream(payload);
                // The stream spans the whole payload and is positioned at the record's first byte,
                // so Parse reads from the start of the record.
                varPayload.Seek(offset, SeekOrigin.Begin);

                // De-serialize to an arg
                var arg = VariableInfo.Parse(varPayload);

                // Add to the arg list
                try
                {
                    // A variable whose id matches no method call throws KeyNotFoundException here;
                    // it is caught, so that record is dropped and reading carries on with the next
                    // one.
                    var methodCall = callLookup[id];
                    if (methodCall.Arguments == null)
                    {
                        methodCall.Arguments = new List<VariableInfo>();
                    }

                    methodCall.Arguments.Add(arg);
                }
                catch (KeyNotFoundException)
                {
                }

                // Offset moves by the declared length, not by what Parse consumed, so len alone
                // decides where the next record starts.
                offset += len;
            }
        }
    }

    /// <inheritdoc />
    public override void ReadBlob(TraceDetails result, ref byte[] payload, ref int offset)
    {
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        var blobCount = ReadInt16(ref payload, ref offset);
        // Only a count of exactly 1 is followed by an Int32 length and that many blob bytes; a
        // count of 0 leaves Blob unset.
        if (blobCount == 1)
        {
            var length = ReadInt32(ref payload, ref offset);
            result.Blob = ReadBytes(ref payload, ref offset, length);
        }
    }

    /// <inheritdoc />
    public override void ReadHttpDetails(HttpTraceDetails result, ref byte[] payload, ref int offset)
    {
        // One section holds a status code followed by the URL, verb and wildcarded URL strings.
        var sections = ReadInt16(ref payload, ref offset);
        if (sections == 1)
        {
            // The fields are read even when result is null, so offset still moves past the whole
            // section.
            var statusCode = ReadInt32(ref payload, ref offset);
            var url = ReadString(ref payload, ref offset);
            var verb = ReadString(ref payload, ref offset);
            var wildcardedUrl = ReadString(ref payload, ref offset);

            // test not null to avoid break in integration tests
            if (result != null)
            {
                    result.StatusCode = statusCode;
                    result.Url = url;
                    result.Verb = verb;
                    result.WildcardedUrl = wildcardedUrl;
            }
        }
    }

    /// <inheritdoc />
    public override void ReadTags(TraceDetails trace, ref byte[] payload, ref int offset)
    {
    }

    /// <inheritdoc />
    public override void ReadRuntimeDetails(TraceDetails trace, ref byte[] payload, ref int offset)
    {
    }

    /// <inheritdoc />
    public override void ReadReturnValues(TraceDetails trace, ref byte[] payload, ref int offset)
    {
    }

    /// <inheritdoc />
    public override void ReadMetadataValues(TraceDetails trace, ref byte[] payload, ref int offset)
    {
    }
}
