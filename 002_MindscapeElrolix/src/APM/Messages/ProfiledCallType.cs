using System.Runtime.CompilerServices;

namespace Mindscape.Elrolix.APM.Messages
{
  public enum TraceCallType
  {
    Trace = 0,
    Method = 1,
    Query = 2,
    ExternalApi = 3,
    /// <summary>
    /// CLR or other high-level framework code
    /// </summary>
    System = 4,
    /// <summary>
    /// Microsoft or Google supplied code
    /// </summary>
    KnownLibrary = 5,
    /// <summary>
    /// Code that is waiting for user input, a web request or response, or other user interaction
    /// </summary>
    WaitForUserInput = 6,
    /// <summary>
    /// Code that is intentionally waiting for thread synchronization
    /// </summary>
    WaitForSyncronization = 7,
    /// <summary>
    /// Code that is being Just In Time compiled
    /// </summary>
    JITCompilation = 8,
    Exception = 9,
    Thread = 10,
    GarbageCollection = 11
  }


  /// <summary>
  /// Twelve slots, one for each TraceCallType value 0 to 11.
  /// </summary>
  [System.Runtime.CompilerServices.InlineArray(12)]
  public struct CallTypeCallCountArray
  {
    private int _element0;
  }
}
