using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Mindscape.Elrolix.Agent.Model.WireProtocol;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
  public interface ICommand
  {
    public CommandType Type { get; }
    public int ProcessId { get; set; }
    public int ThreadId { get; set; }
    public long Timestamp { get; set; }

    public long UniqueTraceKey { get; }
    public string UniqueTraceKeyAsText { get; }
    public long UniqueProcessKey { get; }

    byte[] ToBytes();
  }

  internal delegate bool CachedMethodInfoResolver(
    int processId,
    int functionId,
    out string className,
    out string methodName);

  public static class CommandBaseConstants
  {
    /// <summary>
    /// Negative width, so a formatted function id is padded on the right to 3 characters.
    /// </summary>
    public const int FunctionIdPadding = -3;
    public const string Space = " ";
    public const int UnnamedCommandSpace = 19;
    /// <summary>
    /// Function ids of 99 or less are system functions, and user functions start at 100.
    /// </summary>
    public const int SYSTEM_FUNCTION_MAX_ID = 99;
    public const int USER_FUNCTION_MIN_ID = 100;
    public const string KeyPadding = "::";
    /// <summary>
    /// Must equal the packed size of PayloadHeader: 2 + 1 + 4 + 4 + 8 = 19 bytes.
    /// </summary>
    public const int HeaderLength = 19;
  }

  /// <summary>
  /// Provides the header of elrolix APM communications
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public readonly struct PayloadHeader
  {
      public readonly short Length;
      /// <summary>
      /// One byte carries the CommandType value, so every command number must stay below 256.
      /// </summary>
      public readonly byte Type;
      public readonly int ProcessId;
      public readonly int ThreadId;
      public readonly long Timestamp;
  }
}

namespace Mindscape.Elrolix.Agent.Model.WireProtocol
{
  /// <summary>
  /// Command Types for V1 Profiler Protocol
  /// </summary>
  public enum CommandType
  {
    /// <summary>
    /// Numbers are wire values shared with the profiler. They must not be renumbered.
    /// </summary>
    CT_UNKNOWN = 0,

    // Used to communicate method calls
    CT_BEGIN = 1,
    CT_END = 2,
    CT_METHODINFO = 3,

    // Used to communicate exceptions thrown within the profiled session, can be used to indicate that a session failed
    CT_EXCEPTION_THROWN = 4,
    CT_EXCEPTION_FRAME = 5,
    CT_EXCEPTION_CAUGHT = 6,

    // Used to indicate threads starting and ending
    CT_THREAD_START = 7,
    CT_THREAD_END = 8,

    // Used to indicate when the agent attaches and when the agent detaches from a running process
    CT_PROCESS_START = 9,
    CT_PROCESS_END = 10,

    // Used to indicate that the profiling engine has chosen a sample frequency
    CT_PROCESS_FREQUENCY = 11,

    // Tells us what sort of process we are in
    CT_PROCESS_TYPE = 12,

    // Used to indicate that a trace should be discarded due to timing rules
    CT_DISCARD_TRACE = 13,

    // Used to indicate changes to the sampling period. Schedules a new trace to be created, if triggered from unsampled period
    CT_PROFILER_SAMPLING = 14,

    // Used to communicate method calls with count of parameters
    CT_METHODINFO_2 = 15,

    // Used to indicate start/end of a logical operation
    CT_BEGIN_TRANSACTION = 16,
    CT_END_TRANSACTION = 17,
    CT_EXCEPTION_THROWN_2 = 18,

    // Used to indicate that a thread has started and is using a particular identifier
    CT_THREAD_START_2 = 19,

    // Used to communicate method calls with count of parameters and method instance id
    CT_BEGIN_2 = 20,

    /// <summary>
    /// Information commands start at 100, apart from the core 1 to 20 range.
    /// </summary>
    CT_SQL_INFORMATION = 100,
    CT_HTTP_INCOMING_INFORMATION = 101,
    CT_HTTP_OUTGOING_INFORMATION = 102,

    // Can be triggered by the profiler but also sent directly by external .NET code to provide hints about async and transaction
    CT_PROFILER_RECOMMENDATION = 103,

    // Gets sent as soon as a connection to the Elrolix web application is established by the profiler. It provides the elrolix Apm version to the web application. Introduced in v1.9.
    CT_PROFILER_VERSION = 104,

    // Used to communicate batches of commands
    CT_BATCH = 250
  }

  /// <summary>
  /// Values 1 to 6 pick a text encoding for strings on the wire.
  /// </summary>
  public enum EncodingType
  {
    Unknown = 0,
    Unicode = 1,
    BigEndianUnicode = 2,
    ASCII = 3,
    UTF7 = 4,
    UTF8 = 5,
    UTF32 = 6
  }
}
