using System.Numerics;
using Mindscape.Elrolix.Agent.Model.Conversion;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Converters;
using Xunit;

namespace Elrolix.Tests.MindscapeElrolix;

public class TraceDetailsTests
{
    /// <summary>
    /// Builds a trace from the sample commands the way the agent feeds them in.
    /// </summary>
    internal static TraceDetails BuildTrace(TraceDetails trace = null)
    {
        trace ??= new TraceDetails(7, 1, 1, "key");
        foreach (var command in WireProtocolTests.SampleCommands().Select(b => CommandParser.Parse(b)))
        {
            switch (command)
            {
                case ProcessFrequencyCommand f:
                    trace.Frequency = (long)f.Frequency;
                    break;
                case MethodInfoCommand m:
                    trace.Add(new ProfiledMethodInfo(m.FunctionId, m.ClassName, m.MethodName));
                    break;
                case BeginCallCommand b:
                    var call = b.GetProfiledMethodCall();
                    trace.Push(call);
                    trace.Add(call);
                    break;
                case EndCallCommand e:
                    trace.Pop(e.FunctionId, e.IsTail, e.Timestamp, VariableInfoConverter.ConvertToBinary(e.ReturnValue));
                    break;
            }
        }
        return trace;
    }

    [Theory]
    [InlineData(1)] [InlineData(2)] [InlineData(3)] [InlineData(4)] [InlineData(5)]
    [InlineData(6)] [InlineData(7)] [InlineData(8)] [InlineData(9)] [InlineData(10)]
    public void TraceBuiltFromCommandsRoundTripsInEverySchema(short schema)
    {
        var trace = BuildTrace();

        var back = TraceDetailsReader.Read(TraceDetailsWriter.Write(trace, schema), schema);

        Assert.True(trace.Finalized);
        Assert.Equal(("7:1:1", "key", "Shop.Cart.Checkout"), (back.Key, back.ApiKey, back.DisplayName));
        Assert.Equal(
            [(1, 0, 100, 50_000L), (2, 1, 101, 20_000L)],
            back.Calls.Cast<ProfiledMethodCall>().Select(c => (c.Id, c.ParentId, c.FunctionId, c.Duration)));
        Assert.Equal(100, back.EntryPoint.FunctionId);
    }

    [Theory]
    [InlineData(3)]
    [InlineData(6)]
    [InlineData(8)]
    public void HttpTraceReadsBackAsHttp(short schema)
    {
        var trace = BuildTrace(new HttpTraceDetails(7, 1, 1, "key") { Url = "http://shop/cart", Verb = "POST", StatusCode = 201 });

        var back = Assert.IsType<HttpTraceDetails>(TraceDetailsReader.Read(TraceDetailsWriter.Write(trace, schema), schema));

        Assert.Equal(("http://shop/cart", "POST", 201), (back.Url, back.Verb, back.StatusCode));
    }

    [Fact]
    public void FrameCarriesCrc32CAndRejectsCorruptData()
    {
        var bytes = TraceDetailsWriter.Write(BuildTrace(), 10);
        var crc = ~bytes.Skip(8).Aggregate(uint.MaxValue, BitOperations.Crc32C);

        Assert.Equal(crc, BitConverter.ToUInt32(bytes, 4));
        bytes[^1] ^= 0xFF;
        Assert.Throws<ArgumentException>(() => TraceDetailsReader.Read(bytes, 10));
    }

    [Fact]
    public void TwoPartDotNetRuntimeVersionSurvivesSchemaEight()
    {
        var trace = BuildTrace();
        trace.LanguageType = LanguageType.DotNet;
        trace.RuntimeDetails = new DotNetRuntimeDetails { RuntimeVersion = new Version(4, 8) };

        var back = TraceDetailsReader.Read(TraceDetailsWriter.Write(trace, 8), 8);

        Assert.Equal(new Version(4, 8), back.RuntimeDetails.RuntimeVersion);
    }

    [Fact]
    public void SchemaOutsideRangeIsWrittenAndReadAsTen()
    {
        var trace = BuildTrace();

        var bytes = TraceDetailsWriter.Write(trace, 0);
        var back = TraceDetailsReader.Read(bytes, 0);

        Assert.Equal(TraceDetailsWriter.Write(trace, 10), bytes);
        Assert.Equal(2, back.Calls.Count);
    }
}
