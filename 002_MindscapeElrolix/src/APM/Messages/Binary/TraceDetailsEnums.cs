using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.APM.Messages.Converters;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
  /// <summary>
  /// The termination that might apply to any given trace
  /// </summary>
  public enum TerminationReason
  {
    /// <summary>
    /// Has not reached max call cound or duration
    /// </summary>
    NotTerminated = 0,
    /// <summary>
    /// Has reached the maximum call count
    /// </summary>
    MaximumCallCountReached = 1,
    /// <summary>
    /// Has reached the maximum duration
    /// </summary>
    MaximumDurationReached = 2
  }

  /// <summary>
  /// Zero comes from senders that leave the field out.
  /// </summary>
  public enum ThreadingStyle
  {
    /// <summary>
    /// This should never be the case except for old clients that are not sending this property
    /// </summary>
    NotSpecified = 0,
    /// <summary>
    /// This are threads taken from the System.Threading.Pool
    /// </summary>
    ThreadPool = 1,
    /// <summary>
    /// This is a traditional thread using the System.Threading.Thread class
    /// </summary>
    ThreadStart = 2,
    /// <summary>
    /// This is a System.Threading.Tasks.Task[T]
    /// </summary>
    Task = 3,
    /// <summary>
    /// A continuation of a Task
    /// </summary>
    TaskContinuation = 4,
    /// <summary>
    /// A timer, which fires a specified action running on the <see cref="T:System.Threading.Thread" />
    /// </summary>
    Timer = 5,
    /// <summary>
    /// Await was used at some point
    /// </summary>
    Async = 6
  }

  public enum TraceThreadType
  {
    Undefined = 0,
    Root = 1,
    Child = 2
  }
}
