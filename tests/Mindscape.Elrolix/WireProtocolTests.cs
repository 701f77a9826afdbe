/*
 * Tests how wire commands are encoded and parsed. SampleCommands describes a short profiler
 * session: a frequency, two method infos, then Checkout calling Save with nested begin and end
 * calls. TraceDetailsTests replays these samples too. ToBytes completes a command's bytes with its
 * arguments or return value and rewrites the length prefix. The tests check that command types
 * parse back equal, batches expand, bad frames are handled, and command files round trip in raw
 * and human-readable form.
 */
using System.Buffers.Binary;
using Elrolix.Agent.Model.Exceptions;
using Elrolix.Agent.Model.WireProtocol;
using Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.Agent.Model.Conversion;
using Mindscape.Elrolix.Agent.Model.WireProtocol;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.Agent.Model.WireProtocol.ExtendedCommands;
using Mindscape.Elrolix.APM.Messages;
using MethodCallSource = Mindscape.Elrolix.APM.Messages.Binary.MethodCallSource;
using Xunit;

namespace Elrolix.Tests.MindscapeElrolix;

public class WireProtocolTests
{
    /// <summary>
    /// The timestamps nest: Checkout runs from 1_000_000 to 1_050_000 and contains Save from
    /// 1_010_000 to 1_030_000. Save's begin call carries two arguments, and its end is marked as a
    /// tail call.
    /// </summary>
    internal static CommandBase[] SampleCommands() =>
    [
        new ProcessFrequencyCommand { ProcessId = 7, ThreadId = 1, Frequency = 10_000_000 },
        new MethodInfoCommand { ProcessId = 7, ThreadId = 1, FunctionId = 100, ClassName = "Shop.Cart", MethodName = "Checkout" },
        new MethodInfoCommand { ProcessId = 7, ThreadId = 1, FunctionId = 101, ClassName = "Shop.Db", MethodName = "Save" },
        new BeginCallCommand { ProcessId = 7, ThreadId = 1, Timestamp = 1_000_000, FunctionId = 100, InstanceId = 5, OperationId = 9 },
        new BeginCallCommand { ProcessId = 7, ThreadId = 1, Timestamp = 1_010_000, FunctionId = 101, Arguments = [Variable(VariableType.VT_INT32, "id", 42), Variable(VariableType.VT_STRING, "sku", "A-1")] },
        new EndCallCommand { ProcessId = 7, ThreadId = 1, Timestamp = 1_030_000, FunctionId = 101, IsTail = true, ReturnValue = Variable(VariableType.VT_LONG, "", 3L) },
        new EndCallCommand { ProcessId = 7, ThreadId = 1, Timestamp = 1_050_000, FunctionId = 100, ReturnValue = Variable(VariableType.VT_STRING, "", "ok") },
    ];

    static VariableInfo Variable(VariableType type, string name, object value)
    {
        var variable = new VariableInfo { Name = name, Type = type };
        variable.AddValues([value]);
        return variable;
    }

    /// <summary>
    /// ToBytes writes no arguments and no return value, so they are appended here as the profiler sends them.
    /// </summary>
    internal static byte[] ToBytes(CommandBase command) => command switch
    {
        BeginCallCommand b => WithLength([.. b.ToBytes()[..^1], (byte)b.Arguments.Length, .. b.Arguments.SelectMany(Encode)]),
        EndCallCommand { ReturnValue: { } value } e => WithLength([.. e.ToBytes()[..^2], .. Encode(value)]),
        _ => command.ToBytes(),
    };

    /// <summary>
    /// Arguments and return values are written in the binary form that
    /// VariableInfoConverter.ConvertToBinary produces.
    /// </summary>
    static byte[] Encode(VariableInfo variable) => VariableInfoConverter.ConvertToBinary(variable).ToBytes();

    /// <summary>
    /// The first two bytes hold the whole frame's length, itself included, as a little-endian
    /// short. ToBytes calls this after replacing a begin call's last byte with an argument count
    /// and the arguments, or an end call's last two bytes with the encoded return value.
    /// </summary>
    static byte[] WithLength(byte[] bytes)
    {
        BinaryPrimitives.WriteInt16LittleEndian(bytes, (short)bytes.Length);
        return bytes;
    }

    [Fact]
    public void EveryCommandParsesBackFromItsBytes()
    {
        // Further command types, plus return values of other kinds and a ProcessTypeCommand whose
        // process type is empty.
        CommandBase[] others =
        [
            new MethodInfo2Command { FunctionId = 102, ClassName = "System.GC", MethodName = "Collect", Source = MethodCallSource.GarbageCollection },
            new EndCallCommand { FunctionId = 102, ReturnValue = Variable(VariableType.VT_DOUBLE, "", 2.5) },
            new EndCallCommand { FunctionId = 102, ReturnValue = Variable(VariableType.VT_BOOLEAN, "", true) },
            new EndCallCommand { FunctionId = 102, ReturnValue = Variable(VariableType.VT_INT32, "", -4) },
            new ThreadStartCommand(),
            new ThreadStart2Command { ParentThreadId = 3 },
            new ThreadEndCommand(),
            new ProcessStartedCommand(),
            new ProcessEndedCommand(),
            new ProcessTypeCommand { TechnologyType = "net", ProcessType = "iis", ApiKey = "key" },
            new ProcessTypeCommand { TechnologyType = "net", ProcessType = "", ApiKey = "key" },
            new ExceptionRaisedCommand { ObjectId = 11 },
            new ExceptionRaisedWithDetailsCommand { ObjectId = 12, ClassName = "System.IO.IOException", CorrelationId = "c-1" },
            new UnwindCallCommand { FunctionId = 101 },
            new DiscardTraceCommand(),
            new ProfilerSamplingCommand(),
            new SqlInformationCommand { DataProvider = "sql", Host = "db1", Database = "shop", Query = "select 1", Duration = 4 },
            new HttpIncomingRequestInformationCommand { Url = "http://shop.example/cart", HttpVerb = "POST", StatusCode = 201, Duration = 5 },
            new HttpOutgoingRequestInformationCommand { Url = "http://pay.example/charge", HttpVerb = "GET", StatusCode = 502, Duration = 6 },
            new BeginTransactionCommand { ApiKey = "key", TechnologyType = "net", ProcessType = "iis", SpanId = "span-1" },
            new EndTransactionCommand(),
            new ProfilerVersionCommand { ProfilerVersion = "5.1.0" },
        ];

        // Every command is given the same process, thread and timestamp, so these header fields
        // are also checked when it parses back.
        foreach (var command in SampleCommands().Concat(others))
        {
            (command.ProcessId, command.ThreadId, command.Timestamp) = (8, 3, 1_234);
            var parsed = CommandParser.Parse(ToBytes(command));

            Assert.IsType(command.GetType(), parsed);
            // Type is copied from the parsed command, so the strict equivalence compares every
            // other property.
            command.Type = parsed.Type;
            Assert.Equivalent(command, parsed, strict: true);
        }
    }

    [Fact]
    public void BatchedCommandsExpandIntoTheirParts()
    {
        var commands = SampleCommands().Select(ToBytes).ToArray();
        // The batch has a 13-byte header followed by each command's bytes. Type 250 is at byte 2,
        // the command count is a short at byte 3, and an int 7 is at byte 9.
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
        // The length prefix is written last, once the size of the whole batch is known.
        BinaryPrimitives.WriteInt16LittleEndian(batch, (short)batch.Length);

        // Expand must give back each command's bytes unchanged and in order.
        Assert.Equal(commands, BatchedCommandExpander.Expand([batch]));
    }

    [Fact]
    public void ParserReturnsNullForUnknownAndThrowsForTruncatedCommands()
    {
        // A 19-byte frame typed CT_EXCEPTION_CAUGHT, which the parser answers with null.
        var unknown = new byte[19];
        unknown[2] = (byte)CommandType.CT_EXCEPTION_CAUGHT;
        // A method info frame cut off after 20 bytes.
        var truncated = new MethodInfoCommand { ProcessId = 1, FunctionId = 2, ClassName = "C", MethodName = "M" }.ToBytes()[..20];

        Assert.Null(CommandParser.Parse(unknown));
        // A two-byte frame also parses to null.
        Assert.Null(CommandParser.Parse(new byte[2]));
        Assert.Throws<InvalidDataException>(() => CommandParser.Parse(truncated));
        // A begin call whose trailing byte is replaced with a count of one and four bytes that do
        // not make an argument fitting the frame. Its length prefix is rewritten, so only the
        // argument runs past the frame.
        var overrun = new BeginCallCommand { ProcessId = 1, FunctionId = 2 }.ToBytes()[..^1].Concat(new byte[] { 1, 50, 0, 6, 0 }).ToArray();
        BinaryPrimitives.WriteInt16LittleEndian(overrun, (short)overrun.Length);
        Assert.Throws<WireProtocolParsingException>(() => CommandParser.Parse(overrun));
    }

    [Theory]
    [InlineData(false, ".commands.raw")]
    [InlineData(true, ".commands.hr")]
    public void CommandFileRoundTrips(bool humanReadable, string suffix)
    {
        // Each run gets its own temporary folder, which the finally block deletes even when an
        // assertion fails.
        var folder = Directory.CreateTempSubdirectory("elrolix-tests-");
        try
        {
            var fileName = Path.Combine(folder.FullName, "trace");
            var commands = SampleCommands().Select(ToBytes).ToArray();

            // The writer adds a suffix that depends on the mode, and the reader is given the full
            // suffixed name.
            WireCommandFileWriter.WriteToFile(fileName, commands, humanReadable);
            var back = WireCommandFileReader.ReadCommandsFromFile(fileName + suffix).ToList();

            Assert.Equal(commands, back);
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }

    [Fact]
    public void HumanReadableFileReadsCommandsWrittenAsNumberArrays()
    {
        var folder = Directory.CreateTempSubdirectory("elrolix-tests-");
        try
        {
            var fileName = Path.Combine(folder.FullName, "trace.commands.hr");
            var commands = SampleCommands().Select(ToBytes).ToArray();
            // Each command is written as a line "┌ [" followed by its byte values separated by
            // commas, and then a "└" line. The reader must turn these back into the same bytes.
            File.WriteAllLines(fileName, commands.SelectMany(c => new[] { $"┌ [{string.Join(",", c)}]", "└" }));

            Assert.Equal(commands, WireCommandFileReader.ReadCommandsFromFile(fileName));
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }
}
