/*
 * Tests the binary trace format and the trace's lookup indexes. BuildTrace replays the wire sample
 * commands into a TraceDetails, which gives two calls: Checkout as the entry point (call 1) and
 * Save (call 2) nested in it. The schema test fills a trace with one item of every kind, writes it
 * at each schema from 1 to 10 and reads it back. Each item must come back unchanged from the first
 * schema that carries it and as a fixed default before that. The other tests cover the CRC-32C
 * frame check, schema fallback, indexes on converted traces, deferred index updates and strings
 * cut at their length prefix.
 */
using System.Numerics;
using Mindscape.Elrolix.Agent.Model.Binary;
using Mindscape.Elrolix.Agent.Model.Conversion;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Converters;
using Mindscape.Elrolix.APM.Utilities;
using Xunit;

namespace Elrolix.Tests.MindscapeElrolix;

public class TraceDetailsTests
{
    /// <summary>
    /// Builds a trace from the sample commands the way the agent feeds them in.
    /// </summary>
    internal static TraceDetails BuildTrace(TraceDetails trace = null)
    {
        // A new TraceDetails is made only when the caller passes none, so a subclass such as
        // HttpTraceDetails keeps its own fields while the commands fill it.
        trace ??= new TraceDetails(7, 1, 1, "key");
        // Each sample is turned into bytes and parsed back with CommandParser.Parse, so the trace
        // is built from what the parser yields rather than from the command objects themselves.
        foreach (var command in WireProtocolTests.SampleCommands().Select(c => CommandParser.Parse(WireProtocolTests.ToBytes(c))))
        {
            switch (command)
            {
                case ProcessFrequencyCommand f:
                    // The command's frequency is cast to long before it is stored on the trace.
                    trace.Frequency = (long)f.Frequency;
                    break;
                case MethodInfoCommand m:
                    trace.Add(new ProfiledMethodInfo(m.FunctionId, m.ClassName, m.MethodName));
                    break;
                case BeginCallCommand b:
                    // A begin call is pushed, so the matching EndCall can close it with Pop, and
                    // it is also added to the trace's call list.
                    var call = b.GetProfiledMethodCall();
                    trace.Push(call);
                    trace.Add(call);
                    break;
                case EndCallCommand e:
                    // Pop closes the open call with the end's function id, tail flag, timestamp
                    // and binary return value. With the samples, Save runs from 1_010_000 to
                    // 1_030_000 and Checkout from 1_000_000 to 1_050_000, so the entry point's
                    // duration is 50_000.
                    trace.Pop(e.FunctionId, e.IsTail, e.Timestamp, VariableInfoConverter.ConvertToBinary(e.ReturnValue));
                    break;
            }
        }
        return trace;
    }

    [Fact]
    public void EveryItemReadsBackFromTheFirstSchemaThatCarriesIt()
    {
        // HttpTraceDetails is used so the http details item has values to round trip.
        var trace = BuildTrace(new HttpTraceDetails(7, 1, 1, "key") { Url = "http://shop.example/cart", Verb = "POST", StatusCode = 201, WildcardedUrl = "http://shop.example/*" });
        // Call 2 is Save. Its source, error count and aggregates are set to non-default values, so
        // a schema that drops the aggregates visibly reads back zeros instead.
        var save = (ProfiledMethodCall)trace.GetCallById(2);
        (save.Source, save.ErrorCount, save.InstanceCount, save.MinDuration, save.MaxDuration, save.ProcessingDuration) = (MethodCallSource.GarbageCollection, 1, 3, 10, 30, 15);
        // Each of the following kinds is added exactly once, with its info record, under call 1 or
        // call 2, because the readers below fetch them with Single.
        trace.Add(new ProfiledQueryInfo { QueryId = 50, Provider = "sql", Host = "db1", Database = "shop", CommandText = "select 1", WildcardedCommandText = "select ?" });
        trace.Add(new ProfiledQueryCall { ParentId = 2, Timestamp = 1_015_000, Duration = 5_000, QueryId = 50 });
        trace.Add(new ProfiledExternalCallInfo { CallId = 60, HttpVerb = "GET", StatusCode = 502, Url = "http://pay.example/charge" });
        trace.Add(new ProfiledExternalCall { ParentId = 1, Timestamp = 1_035_000, Duration = 4_000, CallId = 60 });
        trace.Add(new ProfiledExceptionDetails { ExceptionId = 70, ClassName = "System.IO.IOException" });
        trace.Add(new ProfiledExceptionCall { ParentId = 2, Timestamp = 1_020_000, ExceptionId = 70, InstanceId = 77, CorrelationId = "c-1" });
        trace.Add(new ProfiledThreadCall { ParentId = 1, Timestamp = 1_040_000, Duration = 1_000, ThreadId = 2, SequenceNo = 3 });
        // The trace gets one tag and call 2 gets one tag, matching the Single calls in the tags
        // reader.
        trace.Tags = new TagCollection();
        trace.Tags.Add("checkout");
        trace.TagCall(2, "db");
        trace.Metadata["env"] = "prod";
        trace.Blob = [1, 2, 3];
        (trace.TerminationReason, trace.ThreadingStyle, trace.OwnerThreadId, trace.Duration, trace.ProcessType, trace.LanguageType) = (TerminationReason.MaximumDurationReached, ThreadingStyle.Task, 4, 60_000, ProcessType.DotNetCore, LanguageType.DotNet);
        trace.RuntimeDetails = new DotNetRuntimeDetails { RuntimeVersion = new Version(4, 8) };

        // One<T> throws unless the trace holds exactly one call of type T.
        static T One<T>(TraceDetails t) => t.Calls.OfType<T>().Single();
        (string Item, short First, object Absent, Func<TraceDetails, ProfiledMethodCall, object> Read)[] items =
        [
            ("header", 1, null, (t, _) => (t.GetType().Name, t.Key, t.ApiKey, t.Timestamp, t.Frequency, t.EntryPoint.Id)),
            ("http details", 1, null, (t, _) => t is HttpTraceDetails h ? (h.Url, h.Verb, h.StatusCode, h.WildcardedUrl) : null),
            ("methods", 1, null, (t, _) => string.Join(" ", t.Methods)),
            ("calls", 1, null, (t, _) => string.Join(" ", t.Calls.OrderBy(c => c.Id).Select(c => $"{c.GetType().Name}:{c.Id}<{c.ParentId}@{c.Timestamp}+{c.Duration}"))),
            ("method calls", 1, null, (t, _) => string.Join(" ", t.Calls.OfType<ProfiledMethodCall>().Select(c => (c.FunctionId, c.InstanceId, c.Source, c.ErrorCount)))),
            ("arguments", 1, null, (_, c) => string.Join(" ", c.Arguments.Select(a => $"{a.Name}={a.GetValue(0)}"))),
            ("query", 1, null, (t, _) => t.Queries.Single() is var q ? (q.QueryId, q.Provider, q.Host, q.Database, q.CommandText, q.WildcardedCommandText, One<ProfiledQueryCall>(t).QueryId) : null),
            ("external", 1, null, (t, _) => (t.ExternalCalls.Single().CallId, t.ExternalCalls.Single().Url, One<ProfiledExternalCall>(t).CallId)),
            ("exception", 1, null, (t, _) => (t.Exceptions.Single().ExceptionId, t.Exceptions.Single().ClassName, One<ProfiledExceptionCall>(t).ExceptionId, One<ProfiledExceptionCall>(t).CorrelationId)),
            ("thread call", 1, null, (t, _) => (One<ProfiledThreadCall>(t).ThreadId, One<ProfiledThreadCall>(t).SequenceNo)),
            ("blob", 1, null, (t, _) => Convert.ToHexString(t.Blob)),
            ("call aggregates", 2, (0, 0L, 0L, 0L), (_, c) => (c.InstanceCount, c.MinDuration, c.MaxDuration, c.ProcessingDuration)),
            ("termination reason", 3, TerminationReason.NotTerminated, (t, _) => t.TerminationReason),
            ("tail call, exception instance", 4, (false, 0UL), (t, c) => (c.IsTail, One<ProfiledExceptionCall>(t).InstanceId)),
            ("threading style, owner thread", 5, (ThreadingStyle.NotSpecified, 0), (t, _) => (t.ThreadingStyle, t.OwnerThreadId)),
            ("duration (else the entry point's)", 6, 50_000L, (t, _) => t.Duration),
            ("trace and call tags", 7, (default(string), default(string)), (t, c) => (t.Tags?.TagSet.Single(), c.Tags?.TagSet.Single())),
            ("process, language, runtime", 8, (ProcessType.Undefined, LanguageType.Undefined, default(Version)), (t, _) => (t.ProcessType, t.LanguageType, t.RuntimeDetails?.RuntimeVersion)),
            ("return values", 9, (default(object), default(object)), (t, c) => (t.EntryPoint.ReturnValue?.GetValue(0), c.ReturnValue?.GetValue(0))),
            ("external verb, status", 9, (default(string), (ushort)0), (t, _) => (t.ExternalCalls.Single().HttpVerb, t.ExternalCalls.Single().StatusCode)),
            ("metadata", 10, null, (t, _) => t.Metadata.GetValueOrDefault("env")),
        ];

        // Each item lists the first schema that carries it and the value read back before that
        // schema. For example, termination reason starts at schema 3, so schemas 1 and 2 must read
        // NotTerminated. Duration starts at schema 6, so older schemas read the entry point's
        // 50_000.
        for (short schema = 1; schema <= 10; schema++)
        {
            // The same schema number is passed to both writer and reader, so every schema is
            // checked against itself.
            var back = TraceDetailsReader.Read(TraceDetailsWriter.Write(trace, schema), schema);
            foreach (var (item, first, absent, read) in items)
            {
                // The item name and schema are part of both tuples, so a failing assertion shows
                // which item broke at which schema.
                Assert.Equal((item, schema, schema >= first ? read(trace, save) : absent), (item, schema, read(back, (ProfiledMethodCall)back.GetCallById(2))));
            }
        }
    }

    [Fact]
    public void FrameCarriesCrc32CAndRejectsCorruptData()
    {
        var bytes = TraceDetailsWriter.Write(BuildTrace(), 10);
        // Every byte after the first eight is folded with BitOperations.Crc32C from an all-ones
        // seed and then inverted, which gives the standard CRC-32C value.
        var crc = ~bytes.Skip(8).Aggregate(uint.MaxValue, BitOperations.Crc32C);

        // The writer stores that checksum as a uint at offset 4.
        Assert.Equal(crc, BitConverter.ToUInt32(bytes, 4));
        // Flipping the last byte leaves the stored checksum stale, so the reader must reject the
        // frame with ArgumentException.
        bytes[^1] ^= 0xFF;
        Assert.Throws<ArgumentException>(() => TraceDetailsReader.Read(bytes, 10));
    }

    [Fact]
    public void SchemaOutsideRangeIsWrittenAndReadAsTen()
    {
        var trace = BuildTrace();

        // Schema 0 is outside 1 to 10.
        var bytes = TraceDetailsWriter.Write(trace, 0);
        var back = TraceDetailsReader.Read(bytes, 0);

        // The writer's output for schema 0 is identical byte for byte to its output for schema 10.
        Assert.Equal(TraceDetailsWriter.Write(trace, 10), bytes);
        // The reader also takes schema 0 as 10 and gets back both calls, Checkout and Save.
        Assert.Equal(2, back.Calls.Count);
    }

    [Fact]
    public void IndexesCoverWhatAConvertedTraceAlreadyHolds()
    {
        var trace = BuildTrace();
        trace.Add(new ProfiledQueryInfo { QueryId = 50, CommandText = "select 1" });
        // The trace is converted to a message once, and that message is converted back twice,
        // giving two separate traces built from the same data.
        var message = BundleConverter.Convert(new DetailsBundle(trace));
        var reserved = (TraceDetails)BundleConverter.Convert(message).PrimaryTrace;
        var added = (TraceDetails)BundleConverter.Convert(message).PrimaryTrace;

        // Reserving capacity on a converted trace must keep the existing call and method lookups
        // answering.
        reserved.EnsureCapacity(10, 10);
        // A method and a query matching entries the converted trace already holds are added again.
        added.Add(new ProfiledMethodInfo(1, "Shop.Cart", "Checkout"));
        added.Add(new ProfiledQueryInfo { QueryId = 50, CommandText = "select 1" });

        Assert.Equal((2, "Save"), (reserved.GetCallById(2)?.Id, reserved.FindMethodInfo(2)?.MethodName));
        // After adding the duplicates, the trace still has two methods and one query, and the
        // method lookup still finds Save.
        Assert.Equal((2, 1, "Save"), (added.Methods.Count, added.Queries.Count, added.FindMethodInfo(2)?.MethodName));
    }

    [Fact]
    public void CallRemovedWhileIndexUpdatesAreDeferredHandsItsChildrenToItsParent()
    {
        var trace = BuildTrace();
        // This query call sits under Save and is given id 3, as the assertion below relies on.
        trace.Add(new ProfiledQueryCall { ParentId = 2, Timestamp = 1_015_000, Duration = 5_000, QueryId = 50 });

        // Save is removed while index updates are deferred. Once they end, call 1's only child is
        // the query call 3, which has moved up from the removed Save.
        trace.BeginDeferredCallIndexUpdates();
        trace.Remove(trace.GetCallById(2));
        trace.EndDeferredCallIndexUpdates();

        Assert.Equal([3], trace.GetChildrenByParentId(1).Select(c => c.Id));
    }

    [Fact]
    public void StringsLongerThanTheirLengthPrefixAreCutAndLaterFieldsStayInPlace()
    {
        var trace = BuildTrace();
        // A 40_000 character command text is longer than its length prefix can hold, and the
        // wildcarded text that follows it must still read back in place.
        trace.Add(new ProfiledQueryInfo { QueryId = 50, CommandText = new string('a', 40_000), WildcardedCommandText = "select ?" });
        var query = TraceDetailsReader.Read(TraceDetailsWriter.Write(trace, 10), 10).Queries.Single();
        var stream = new MemoryStream();
        // Each é takes two bytes. At most 32_767 bytes fit, which holds 16_383 whole characters,
        // and the int written after the string must still read 7.
        ByteUtils.Write(stream, new string('é', 20_000));
        ByteUtils.Write(stream, 7);
        stream.Position = 0;

        // The long text is cut to 32_767 characters, and the field after it still reads "select
        // ?".
        Assert.Equal((32_767, "select ?"), (query.CommandText.Length, query.WildcardedCommandText));
        Assert.Equal((16_383, 7), (ByteUtils.ReadUnicodeString(stream).Length, ByteUtils.ReadInt32(stream)));
    }
}
