/*
 * Round-trips traces through DetailsBundle bytes and BundleConverter messages. Traces come from
 * TraceDetailsTests.BuildTrace, whose shape the assertions rely on: a root Shop.Cart Checkout call
 * of 5000 microseconds with a single Save child. Each test converts to a message and back,
 * checking that schema, keys, threading details, call ids and call sources are kept.
 */
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Converters;
using Xunit;

namespace Elrolix.Tests.MindscapeElrolix;

public class BundleTests
{
    [Fact]
    public void BundleConvertsToMessagesAndBackThroughBytes()
    {
        // This thread trace's key reads back as 7:2:2, next to the primary trace's 7:1:1.
        var thread = TraceDetailsTests.BuildTrace(new TraceDetails(7, 2, 2, "key") { ThreadingStyle = ThreadingStyle.Task, OwnerThreadId = 1 });
        var bundle = new DetailsBundle(TraceDetailsTests.BuildTrace(), [thread]) { Schema = 6 };

        // The bundle goes to bytes, then a message, then a bundle and bytes again, so both
        // converters and both byte forms must agree.
        var parsed = DetailsBundle.Parse(bundle.ToBytes());
        var message = BundleConverter.Convert(parsed);
        var back = DetailsBundle.Parse(BundleConverter.Convert(message).ToBytes());

        Assert.Equal((6, ProcessType.IIS, "7:2:2"), (parsed.Schema, parsed.ProcessType, parsed.ThreadTraces.Single().Key));
        var root = message.PrimaryTrace.Call;
        Assert.Equal(("key", "Shop.Cart", "Checkout", 5000L), (message.ApiKey, root.ClassName, root.MethodName, root.TimeInMicroseconds));
        var child = Assert.Single(root.Children);
        Assert.Equal(("Save", 1000L, 2000L), (child.MethodName, child.Offset, child.TimeInMicroseconds));
        Assert.Single(message.ThreadTraces);
        Assert.Equal(("7:1:1", 2, "7:2:2"), (back.PrimaryTrace.Key, back.PrimaryTrace.Calls.Count, back.ThreadTraces.Single().Key));
        Assert.Equal((ThreadingStyle.Task, 1), (back.ThreadTraces.Single().ThreadingStyle, back.ThreadTraces.Single().OwnerThreadId));
        // After the full round trip the total duration still matches the root call's 5000
        // microseconds.
        Assert.Equal(5000, back.CalculateTotalDurationMicroseconds());
    }

    [Fact]
    public void ThreadCallKeepsItsIdThroughMessages()
    {
        var trace = TraceDetailsTests.BuildTrace();
        // The thread call under parent 1 becomes call 3 beside calls 1 and 2, and must keep that
        // id and its type through the message.
        trace.Add(new ProfiledThreadCall { ParentId = 1, ThreadId = 2, Timestamp = 1_040_000, Duration = 1_000 });

        var back = (TraceDetails)BundleConverter.Convert(BundleConverter.Convert(new DetailsBundle(trace))).PrimaryTrace;

        Assert.Equal([1, 2, 3], back.Calls.Select(c => c.Id).Order());
        Assert.IsType<ProfiledThreadCall>(back.GetCallById(3));
    }

    [Fact]
    public void GarbageCollectionCallSurvivesMessages()
    {
        var trace = TraceDetailsTests.BuildTrace();
        ((ProfiledMethodCall)trace.GetCallById(2)).Source = MethodCallSource.GarbageCollection;

        var message = BundleConverter.Convert(new DetailsBundle(trace));
        var back = BundleConverter.Convert(message).PrimaryTrace;
        // The message child carries a TraceCallType; counting it in a CallTypeCallCountArray
        // indexed by that type gives 1.
        var type = message.PrimaryTrace.Call.Children.Single().Type;
        var counts = new CallTypeCallCountArray();
        counts[(int)type]++;

        Assert.Equal((TraceCallType.GarbageCollection, 1), (type, counts[(int)type]));
        // Converted back, the call's source is GarbageCollection again.
        Assert.Equal(MethodCallSource.GarbageCollection, back.Calls.OfType<ProfiledMethodCall>().Single(c => c.Id == 2).Source);
    }
}
