// Example for 002 (Mindscape.Elrolix): builds wire commands, parses them back, writes and reads a
// command file, builds a trace from the parsed commands, writes and reads it in every schema
// version, and converts a bundle to the message model and back.
using Elrolix.Agent.Model.WireProtocol;
using Mindscape.Elrolix.Agent.Model.Conversion;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Converters;

// The frequency is sent as a command, so no Kernel32 query is needed off Windows.
const ulong frequency = 10_000_000;
// Encodes seven wire commands for process 7 and thread 1, parses each back, and writes them to a
// raw file and a human-readable file, which are read back and compared. The raw copies are then
// replayed into a trace, and the trace is written and read in every schema version. Last, it goes
// through the bundle message model and back. Data moves in one line: bytes, commands, trace,
// bundle message, bundle bytes.
byte[][] commands =
[
    new ProcessFrequencyCommand { ProcessId = 7, ThreadId = 1, Timestamp = 0, Frequency = frequency }.ToBytes(),
    new MethodInfoCommand { ProcessId = 7, ThreadId = 1, Timestamp = 1, FunctionId = 100, ClassName = "Shop.Cart", MethodName = "Checkout" }.ToBytes(),
    new MethodInfoCommand { ProcessId = 7, ThreadId = 1, Timestamp = 2, FunctionId = 101, ClassName = "Shop.Db", MethodName = "Save" }.ToBytes(),
    new BeginCallCommand { ProcessId = 7, ThreadId = 1, Timestamp = 1_000_000, FunctionId = 100, InstanceId = 5 }.ToBytes(),
    new BeginCallCommand { ProcessId = 7, ThreadId = 1, Timestamp = 1_010_000, FunctionId = 101 }.ToBytes(),
    new EndCallCommand { ProcessId = 7, ThreadId = 1, Timestamp = 1_030_000, FunctionId = 101 }.ToBytes(),
    new EndCallCommand { ProcessId = 7, ThreadId = 1, Timestamp = 1_050_000, FunctionId = 100 }.ToBytes(),
];

Console.WriteLine("Parsed commands:");
foreach (var bytes in commands)
{
    Console.WriteLine($"  {CommandParser.Parse(bytes)}");
}

var folder = Path.Combine(Path.GetTempPath(), $"elrolix-example-{Environment.ProcessId}");
Directory.CreateDirectory(folder);
var fileName = Path.Combine(folder, "trace");
WireCommandFileWriter.WriteToFile(fileName, commands, humanReadable: false);
WireCommandFileWriter.WriteToFile(fileName, commands, humanReadable: true);
var fromRaw = WireCommandFileReader.ReadCommandsFromFile(fileName + ".commands.raw").ToList();
var fromText = WireCommandFileReader.ReadCommandsFromFile(fileName + ".commands.hr").ToList();
// Zip stops at the shorter list, so the printed counts are what reveal a missing command;
// SequenceEqual compares byte for byte.
Console.WriteLine($"Command file: raw {fromRaw.Count} read back, identical: {fromRaw.Zip(commands).All(p => p.First.SequenceEqual(p.Second))}; " +
                  $"human-readable {fromText.Count} read back, identical: {fromText.Zip(commands).All(p => p.First.SequenceEqual(p.Second))}");
// The folder can go now because fromRaw already holds the commands in memory.
Directory.Delete(folder, recursive: true);

var trace = new TraceDetails(7, 1, 1, "example-key");
foreach (var command in fromRaw.Select(bytes => CommandParser.Parse(bytes)))
{
    switch (command)
    {
        case ProcessFrequencyCommand f:
            // The frequency is carried as ulong on the wire and stored as long in the trace.
            trace.Frequency = (long)f.Frequency;
            break;
        case MethodInfoCommand m:
            trace.Add(new ProfiledMethodInfo(m.FunctionId, m.ClassName, m.MethodName));
            break;
        case BeginCallCommand b:
            // The call is pushed so that the matching EndCallCommand's Pop closes it, and added so
            // that it is listed in Calls.
            var call = b.GetProfiledMethodCall();
            trace.Push(call);
            trace.Add(call);
            break;
        case EndCallCommand e:
            // Checkout spans 1,000,000 to 1,050,000, which is 50,000 timestamp units, and Save
            // spans 20,000, starting 10,000 after Checkout; at 10,000,000 per second these are 5
            // ms, 2 ms and 1 ms.
            trace.Pop(e.FunctionId, e.IsTail, e.Timestamp, VariableInfoConverter.ConvertToBinary(e.ReturnValue));
            break;
    }
}
Console.WriteLine($"Trace {trace.Key}: {trace.DisplayName}, {trace.Calls.Count} calls, finalized: {trace.Finalized}");

// The loop includes MaximumVersion, so every supported schema is written and read once.
for (short schema = TraceDetailsSchemaManager.MinimumVersion; schema <= TraceDetailsSchemaManager.MaximumVersion; schema++)
{
    var written = TraceDetailsWriter.Write(trace, schema);
    var read = TraceDetailsReader.Read(written, schema);
    // OfType keeps only method calls, so any other entry kind in Calls is left out of the line.
    var calls = string.Join(", ", read.Calls.OfType<ProfiledMethodCall>().Select(c => $"#{c.Id} fn {c.FunctionId} parent {c.ParentId} {c.Duration} ticks"));
    Console.WriteLine($"Schema {schema,2}: {written.Length,3} bytes -> {read.Key} {read.DisplayName}: {calls}");
}

var message = BundleConverter.Convert(new DetailsBundle(trace));
// Children[0] below expects the root call to have at least one child, which here is the Save call.
var root = message.PrimaryTrace.Call;
Console.WriteLine($"Bundle message: {root.ClassName}.{root.MethodName} {root.TimeInMicroseconds} us, " +
                  $"child {root.Children[0].ClassName}.{root.Children[0].MethodName} at +{root.Children[0].Offset} us for {root.Children[0].TimeInMicroseconds} us");
var bundle = BundleConverter.Convert(message);
// Encoding the bundle to bytes and parsing it again checks its byte form as well as the
// conversion.
var parsed = DetailsBundle.Parse(bundle.ToBytes());
Console.WriteLine($"Bundle back: {parsed.PrimaryTrace.Key} {parsed.PrimaryTrace.DisplayName}, {parsed.PrimaryTrace.Calls.Count} calls, " +
                  $"{parsed.CalculateTotalDurationMicroseconds()} us in all");
