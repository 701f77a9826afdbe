/*
 * Implements ITraceDetails with a trace that copies identity fields from another trace but keeps
 * only a stack of function ids, storing no calls or call details. The constructor seeds the stack
 * from a full TraceDetails. Push and Pop follow method entry and exit, and Pop sets Finalized once
 * the stack empties or the id is not found. Adds, inserts and removes do nothing, lookups return
 * null, false, zero or empty, and ShouldBeDiscarded returns true.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Model.Binary
{
  public class GhostTraceDetails : ITraceDetails
  {
    /// <summary>
    /// Holds function ids, not call objects; Pop unwinds it to decide when the trace is finished.
    /// </summary>
    private readonly Stack<int> _functionIdStack = new();
    private readonly List<ProfiledCall> _calls = new(0);

    public GhostTraceDetails(ITraceDetails traceDetails)
    {
      Key = traceDetails.Key;
      // ApiKey is cleared rather than copied, and members not set here, such as OwnerThreadId,
      // Tags and Version, keep their default values.
      ApiKey = null;
      ProcessId = traceDetails.ProcessId;
      ThreadId = traceDetails.ThreadId;
      SequenceNo = traceDetails.SequenceNo;
      Frequency = traceDetails.Frequency;
      ThreadType = traceDetails.ThreadType;
      OperationId = traceDetails.OperationId;
      OperationIdConflict = traceDetails.OperationIdConflict;
      IsBackgroundOperation = traceDetails.IsBackgroundOperation;

      // Only a full TraceDetails offers a call stack; for any other ITraceDetails the stack starts
      // empty.
      if (traceDetails is TraceDetails fullTrace)
      {
        // Pushing in the order CopyCallStack yields leaves its last call on top, so Pop compares
        // against that one first.
        foreach (ProfiledMethodCall call in fullTrace.CopyCallStack())
        {
          _functionIdStack.Push(call.FunctionId);
        }
      }
    }

    public string Key { get; }
    public string? ApiKey { get; set; }
    public int ProcessId { get; set; }
    public int ThreadId { get; set; }
    public int OwnerThreadId { get; set; }
    public int SequenceNo { get; set; }
    public long Frequency { get; set; }
    public bool Finalized { get; set; }
    public bool IsPrimaryThread { get; set; }
    public bool Discard { get; set; }
    public ulong OperationId { get; set; }
    public bool OperationIdConflict { get; set; }
    public bool IsBackgroundOperation { get; set; }
    public bool InTransaction { get; set; }
    public TraceThreadType ThreadType { get; set; }
    public ThreadingStyle ThreadingStyle { get; set; }
    public string? ContextId { get; set; }
    public string? UserId { get; set; }
    public string Version { get; set; }
    public TerminationReason TerminationReason { get; set; }
    public string? DisplayName => null;
    public string? WildcardedDisplayName => null;
    public TagCollection Tags { get; set; }
    public long Duration { get; set; }
    public ProcessType ProcessType { get; set; }
    public LanguageType LanguageType { get; set; }
    public IRuntimeDetails? RuntimeDetails { get; set; }
    public byte[]? Blob { get => null; set { } }
    /// <summary>
    /// Each read returns the current UTC time, so two reads can differ; assigned values are
    /// discarded.
    /// </summary>
    public DateTime Timestamp { get => DateTime.UtcNow; set { } }
    public List<ProfiledCall> Calls { get => _calls; set { } }
    /// <summary>
    /// Nothing is kept, so the entry point is always null and each list or dictionary is empty;
    /// writes are ignored.
    /// </summary>
    public ProfiledMethodCall? EntryPoint { get => null; set { } }
    /// <summary>
    /// Each read builds a new empty collection, so anything added to a returned list or dictionary
    /// is lost.
    /// </summary>
    public List<ProfiledMethodInfo> Methods { get => new(0); set { } }
    public List<ProfiledQueryInfo> Queries { get => new(0); set { } }
    public List<ProfiledExternalCallInfo> ExternalCalls { get => new(0); set { } }
    public List<ProfiledExceptionDetails> Exceptions { get => new(0); set { } }
    public Dictionary<string, string> Metadata { get => new(0); set { } }

    public bool SetEntryPoint(int entryPointId, bool force) => false;
    public ProfiledCall? GetCallById(int id) => null;

    public ProfiledMethodInfo? FindMethodInfo(int functionId) => null;
    public void Add(ProfiledCall call)
    {

    }
    public void InsertAfter(ProfiledCall call, ProfiledCall after)
    {

    }
    public void InsertBefore(ProfiledCall call, ProfiledCall before)
    {
    }
    public void Add(ProfiledMethodInfo method)
    {

    }
    public void Add(ProfiledQueryInfo query)
    {

    }

    public void Add(ProfiledExternalCallInfo externalCallInfo)
    {

    }
    public void Add(ProfiledExceptionDetails details)
    {

    }

    public void Remove(ProfiledCall call)
    {

    }
    
    public void Remove(ProfiledCall call, bool recursive)
    {

    }

    #region Stack Manipulation

    public void Push(ProfiledMethodCall call) => _functionIdStack.Push(call.FunctionId);
    /// <summary>
    /// Pops until functionId comes off or the stack runs out. With 1, 5, 9 (9 on top) and id 5, it
    /// pops 9 and then 5 and leaves 1; an id that is not on the stack empties it.
    /// </summary>
    public void Pop(int functionId, bool isTail, long timestamp, VariableInfo returnValue)
    {
        int? droppedId;
        do
        {
          droppedId = _functionIdStack.Count > 0 ? _functionIdStack.Pop() : null;
        } while (droppedId != functionId && droppedId is not null);

        // Finalized when the id was never found or its pop emptied the stack. With 1, 5, 9 and id
        // 1, all three come off and the trace is finalized.
        if (droppedId is null || _functionIdStack.Count == 0)
          Finalized = true;
    }
    public ProfiledMethodCall Peek() => null;

    public bool HasCallWithInstanceId(ulong instanceId) => false;

    public bool ShouldBeDiscarded() => true;

    public void CleanRemovedCalls()
    {

    }

    #endregion


    #region Child Helper Functions

    public List<ProfiledCall> GetChildrenByParentId(int parentId)
    {
        return new List<ProfiledCall>();
    }
    
    public bool HasChildren(int parentId)
    {
        return false;
    }

    public int GetChildCount(int parentId)
    {
        return 0;
    }
    
    public int CopyChildrenByParentId(int parentId, ProfiledCall[] destination)
    {
      return 0;
    }
    
    #endregion
    
  }
}
