using System.Buffers.Binary;
using Elrolix.Agent.Model.Exceptions;
using Elrolix.Agent.Model.WireProtocol;
using Mindscape.Elrolix.Agent.Model.WireProtocol;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.APM.Messages;
using Xunit;

namespace Elrolix.Tests.MindscapeElrolix;

public class WireProtocolTests
{
    internal static byte[][] SampleCommands() =>
    [
        new ProcessFrequencyCommand { ProcessId = 7, ThreadId = 1, Frequency = 10_000_000 }.ToBytes(),
        new MethodInfoCommand { ProcessId = 7, ThreadId = 1, FunctionId = 100, ClassName = "Shop.Cart", MethodName = "Checkout" }.ToBytes(),
        new MethodInfoCommand { ProcessId = 7, ThreadId = 1, FunctionId = 101, ClassName = "Shop.Db", MethodName = "Save" }.ToBytes(),
        new BeginCallCommand { ProcessId = 7, ThreadId = 1, Timestamp = 1_000_000, FunctionId = 100, OperationId = 9 }.ToBytes(),
        new BeginCallCommand { ProcessId = 7, ThreadId = 1, Timestamp = 1_010_000, FunctionId = 101 }.ToBytes(),
        new EndCallCommand { ProcessId = 7, ThreadId = 1, Timestamp = 1_030_000, FunctionId = 101, IsTail = true }.ToBytes(),
        new EndCallCommand { ProcessId = 7, ThreadId = 1, Timestamp = 1_050_000, FunctionId = 100 }.ToBytes(),
    ];

    [Fact]
    public void BatchedCommandsExpandAndParseBack()
    {
        var commands = SampleCommands();
        var batch = new byte[13 + commands.Sum(c => c.Length)];
        batch[2] = 250;
        BinaryPrimitives.WriteInt16LittleEndian(batch.AsSpan(3), (short)commands.Length);
        BinaryPrimitives.WriteInt32LittleEndian(batch.AsSpan(9), 7);
        var offset = 13;
        foreach (var command in commands)
        {
            command.CopyTo(batch, offset);
            offset += command.Length;
        }
        BinaryPrimitives.WriteInt16LittleEndian(batch, (short)batch.Length);

        var parsed = BatchedCommandExpander.Expand([batch]).Select(b => CommandParser.Parse(b)).ToList();

        Assert.Equal(10_000_000UL, Assert.IsType<ProcessFrequencyCommand>(parsed[0]).Frequency);
        var method = Assert.IsType<MethodInfoCommand>(parsed[1]);
        Assert.Equal((100, "Shop.Cart", "Checkout"), (method.FunctionId, method.ClassName, method.MethodName));
        var begin = Assert.IsType<BeginCallCommand>(parsed[3]);
        Assert.Equal((CommandType.CT_BEGIN_2, 7, 1, 1_000_000L, 100, 9UL), (begin.Type, begin.ProcessId, begin.ThreadId, begin.Timestamp, begin.FunctionId, begin.OperationId));
        Assert.Equal(CommandType.CT_BEGIN, Assert.IsType<BeginCallCommand>(parsed[4]).Type);
        var end = Assert.IsType<EndCallCommand>(parsed[6]);
        Assert.Equal((100, false, 1_050_000L), (end.FunctionId, end.IsTail, end.Timestamp));
        Assert.True(Assert.IsType<EndCallCommand>(parsed[5]).IsTail);
    }

    [Fact]
    public void BeginCallArgumentsBecomeBinaryVariables()
    {
        // ToBytes writes no arguments, so one INT32 argument "id" = 42 is appended by hand.
        var head = new BeginCallCommand { ProcessId = 7, ThreadId = 1, Timestamp = 5, FunctionId = 100 }.ToBytes();
        byte[] argument = [(byte)VariableType.VT_INT32, 2, (byte)'i', (byte)'d', 42, 0, 0, 0];
        var bytes = head[..^1].Concat(new byte[] { 1, (byte)argument.Length, 0 }).Concat(argument).ToArray();
        BinaryPrimitives.WriteInt16LittleEndian(bytes, (short)bytes.Length);

        var begin = Assert.IsType<BeginCallCommand>(CommandParser.Parse(bytes));
        var call = begin.GetProfiledMethodCall();

        var wire = Assert.Single(begin.Arguments);
        Assert.Equal(("id", 42), (wire.Name, (int)wire.Values[0]));
        var binary = Assert.Single(call.Arguments);
        Assert.Equal(("id", VariableType.VT_INT32, 42), (binary.Name, binary.Type, (int)binary.GetValue(0)));
    }

    [Fact]
    public void ParserReturnsNullForUnknownAndThrowsForTruncatedCommands()
    {
        var unknown = new byte[19];
        unknown[2] = (byte)CommandType.CT_EXCEPTION_CAUGHT;
        var truncated = new MethodInfoCommand { ProcessId = 1, FunctionId = 2, ClassName = "C", MethodName = "M" }.ToBytes()[..20];

        Assert.Null(CommandParser.Parse(unknown));
        Assert.Null(CommandParser.Parse(new byte[2]));
        Assert.Throws<InvalidDataException>(() => CommandParser.Parse(truncated));
        var overrun = new BeginCallCommand { ProcessId = 1, FunctionId = 2 }.ToBytes()[..^1].Concat(new byte[] { 1, 50, 0, 6, 0 }).ToArray();
        BinaryPrimitives.WriteInt16LittleEndian(overrun, (short)overrun.Length);
        Assert.Throws<WireProtocolParsingException>(() => CommandParser.Parse(overrun));
    }

    [Theory]
    [InlineData(false, ".commands.raw")]
    [InlineData(true, ".commands.hr")]
    public void CommandFileRoundTrips(bool humanReadable, string suffix)
    {
        var folder = Directory.CreateTempSubdirectory("elrolix-tests-");
        try
        {
            var fileName = Path.Combine(folder.FullName, "trace");
            var commands = SampleCommands();

            WireCommandFileWriter.WriteToFile(fileName, commands, humanReadable);
            var back = WireCommandFileReader.ReadCommandsFromFile(fileName + suffix).ToList();

            Assert.Equal(commands, back);
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }
}
