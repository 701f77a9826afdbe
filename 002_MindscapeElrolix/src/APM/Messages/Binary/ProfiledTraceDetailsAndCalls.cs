/*
 * Declares an interface for calls that carry a settable 64-bit instance id, and an enum naming the
 * source kinds of a profiled method call.
 */
using System.Runtime.CompilerServices;
using Mindscape.Elrolix.Agent.Model.WireProtocol;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
  public interface IProfiledCallWithInstanceId
  {
    public ulong InstanceId { get; set; }
  }

  public enum MethodCallSource
  {
    UserCode = 0,
    System = 1,
    KnownLibrary = 2,
    WaitForUserInput = 3,
    WaitForSyncronization = 4,
    JITCompilation = 5,
    GarbageCollection = 6
  }
}
