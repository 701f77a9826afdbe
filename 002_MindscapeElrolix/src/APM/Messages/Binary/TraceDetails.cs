/*
 * Holds one profiled trace: its calls, method infos, queries, external calls and exceptions,
 * together with the method stack used while recording. Calls live in the Calls list, and lookups
 * use indexes that are built lazily from the lists: an id-to-call map, a parent-to-child-ids map
 * kept current through each call's ParentUpdated event, and id maps for the other items. Removing
 * a call only flags it. Compaction later drops flagged calls from the list, and the call index is
 * rebuilt before the next insert. Bulk builders wrap their work in BeginDeferredCallIndexUpdates
 * and EndDeferredCallIndexUpdates, which pause event-driven parent tracking and rebuild it once at
 * the end.
 */
using System;
using System.Buffers;
using System.Collections.Generic;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
    public class TraceDetails : ITraceDetails
    {
        /// <summary>
        /// Ids below this value come from the shared _sequence counter. Ids at or above it track
        /// _methodSequence, so the first automatic FunctionId is 10,000,001.
        /// </summary>
        const int MethodSequenceRangeStart = 10_000_000;
        /// <summary>
        /// Used by GetInitialChildIndexCapacity to size the parent map from the call count.
        /// </summary>
        const int ExpectedChildCountPerParent = 4;

        /// <summary>
        /// Holds the method calls that are currently open. Push links a new call to the top entry,
        /// and Pop unwinds to a matching function id.
        /// </summary>
        protected Stack<ProfiledMethodCall> _stack = new Stack<ProfiledMethodCall>();
        /// <summary>
        /// Shared by calls, queries, external calls and exceptions. For example, adding a call with
        /// Id 0 and then a query with QueryId 0 gives them 1 and 2.
        /// </summary>
        int _sequence;
        int _methodSequence = MethodSequenceRangeStart;
        MethodInfoIndex _methodsById;
        Dictionary<int, ProfiledQueryInfo> _queriesById;
        Dictionary<int, ProfiledExternalCallInfo> _externalCallsById;
        Dictionary<int, ProfiledExceptionDetails> _exceptionsById;
        List<ProfiledQueryInfo> _queries;
        List<ProfiledExternalCallInfo> _externalCalls;
        List<ProfiledExceptionDetails> _exceptions;
        /// <summary>
        /// Maps parent call ID to child call IDs.
        /// </summary>
        Dictionary<int, ChildIdCollection> _childrenByParent;
        /// <summary>
        /// Identity map from call ID to the active call instance in <see cref="Calls"/>.
        /// </summary>
        TraceCallIndex _callsById;
        /// <summary>
        /// Set when compaction dropped at least one call while the call index still holds it. The
        /// next Add, InsertAfter or InsertBefore then rebuilds the index from Calls before
        /// inserting.
        /// </summary>
        bool _removedCallsCompactedSinceIndexRelease;
        /// <summary>
        /// While set, inserts only write the call index. They skip parent tracking, event
        /// subscription and exception bookkeeping until EndDeferredCallIndexUpdates.
        /// </summary>
        bool _callIndexUpdatesDeferred;
        /// <summary>
        /// Set by WipeCaches. Nothing here clears it, so EnsureIndexesAvailable throws from then
        /// on.
        /// </summary>
        bool _indexesDisabled;
        /// <summary>
        /// Maintains the parent map when tracked calls mutate elsewhere.
        /// </summary>
        readonly EventHandler<int> _parentUpdatedHandler;
        Dictionary<string, string> _metadata;
        /// <summary>
        /// Filled as exception calls pass through UpdateInternalCollectionsForCall. Entries stay
        /// when those calls are later removed.
        /// </summary>
        HashSet<ulong> _exceptionInstanceIds;

        public TraceDetails()
        {
            // The delegate is stored once, so every subscribe, unsubscribe and
            // Try...WithoutNotification call uses the same instance without building a new one.
            _parentUpdatedHandler = UpdateParentMapping;
        }

        /// <summary>
        /// Only this constructor creates Calls and Methods. The parameterless one leaves them null
        /// until a caller assigns them, whereas Queries, ExternalCalls, Exceptions and Metadata are
        /// created on first read.
        /// </summary>
        public TraceDetails(int processId, int threadId, int sequenceNo, string apiKey)
            : this()
        {
            ProcessId = processId;
            ThreadId = threadId;
            SequenceNo = sequenceNo;
            ApiKey = apiKey;
            Timestamp = DateTime.UtcNow;
            Frequency = 0;
            ProcessType = ProcessType.Undefined;
            LanguageType = LanguageType.Undefined;
            Methods = new List<ProfiledMethodInfo>();
            Calls = new List<ProfiledCall>();
        }

        /// <summary>
        /// Reserves lookup and list capacity for predictable trace construction.
        /// </summary>
        public void EnsureCapacity(int callCapacity, int methodCapacity)
        {
            // Throws once WipeCaches has run. The parent map is only sized here when it already
            // exists; it is not built.
            EnsureIndexesAvailable();
            Calls.EnsureCapacity(callCapacity);
            Methods.EnsureCapacity(methodCapacity);
            // The call and method indexes are built from the lists first, so calls and methods
            // already held stay findable by ID.
            EnsureCallIndex();
            _callsById.EnsureCapacity(callCapacity);
            _childrenByParent?.EnsureCapacity(callCapacity);
            EnsureMethodIndex();
            _methodsById.EnsureCapacity(methodCapacity);
        }

        /// <summary>
        /// Defers parent and call index maintenance until a bulk builder compacts and rebuilds them.
        /// </summary>
        public void BeginDeferredCallIndexUpdates()
        {
            // Nesting is refused, because a second Begin would clear the index again while calls
            // added in the first phase hold no subscription.
            if (_callIndexUpdatesDeferred)
            {
                throw new InvalidOperationException("Call index updates are already deferred.");
            }

            EnsureIndexesAvailable();
            // EnsureChildIndex also builds the call index, so _callsById is never null when it is
            // cleared on the next line.
            EnsureChildIndex();
            _callsById.Clear();

            // Each call is unsubscribed, so parent changes made during the bulk phase no longer
            // touch the now-stale parent map. Removed calls are kept out of the rebuilt index;
            // when two calls share an id, the later one in list order decides.
            for (int i = 0; i < Calls.Count; i++)
            {
                var call = Calls[i];
                call.ParentUpdated -= _parentUpdatedHandler;

                if (call.Removed)
                {
                    _callsById.Remove(call.Id);
                }
                else
                {
                    _callsById[call.Id] = call;
                }
            }

            _callIndexUpdatesDeferred = true;
        }

        /// <summary>
        /// Compacts removed calls and rebuilds deferred parent and call indexes.
        /// </summary>
        public void EndDeferredCallIndexUpdates()
        {
            if (!_callIndexUpdatesDeferred)
            {
                throw new InvalidOperationException("Call index updates are not deferred.");
            }

            // The call index is already current here, because deferred inserts wrote it and
            // deferred compaction removed dropped ids. Only the parent map is rebuilt from
            // scratch.
            CompactRemovedCalls();
            _childrenByParent = new Dictionary<int, ChildIdCollection>(
                GetInitialChildIndexCapacity(Calls.Count));

            for (int i = 0; i < Calls.Count; i++)
            {
                var call = Calls[i];
                // Every remaining call is subscribed again, including calls added during the
                // deferred phase, which Add and the Insert methods left unsubscribed.
                call.ParentUpdated += _parentUpdatedHandler;
                // The parent link and exception instance id are recorded here. The call index is
                // skipped because it is already correct.
                UpdateInternalCollectionsForCall(call, updateCallIndex: false);
            }

            // Cleared because deferred compaction already removed the dropped ids from the index,
            // so no rebuild is owed.
            _removedCallsCompactedSinceIndexRelease = false;
            _callIndexUpdatesDeferred = false;
        }

        /// <summary>
        /// Removes logically deleted calls without rebuilding indexes deferred by
        /// <see cref="BeginDeferredCallIndexUpdates"/>. The caller then rebuilds indexes once via
        /// <see cref="EndDeferredCallIndexUpdates"/>.
        /// </summary>
        public void CompactDeferredCallUpdates()
        {
            // Usable only inside a deferred phase. There, CompactRemovedCalls also deletes dropped
            // ids from the call index directly.
            if (!_callIndexUpdatesDeferred)
            {
                throw new InvalidOperationException("Call index updates are not deferred.");
            }

            CompactRemovedCalls();
        }

        public string ApiKey { get; set; }
        public int ProcessId { get; set; }
        public int ThreadId { get; set; }
        public int OwnerThreadId { get; set; }
        public int SequenceNo { get; set; }
        public DateTime Timestamp { get; set; }
        public long Frequency { get; set; }
        public string ContextId { get; set; }
        public string UserId { get; set; }
        public string Version { get; set; }
        public TerminationReason TerminationReason { get; set; }
        public ThreadingStyle ThreadingStyle { get; set; }
        public long Duration { get; set; }
        public ProcessType ProcessType { get; set; }
        public LanguageType LanguageType { get; set; }
        public IRuntimeDetails RuntimeDetails { get; set; }
        public TraceThreadType ThreadType { get; set; }
        public bool Finalized { get; set; }
        public bool IsPrimaryThread { get; set; }
        public bool Discard { get; set; }
        public ulong OperationId { get; set; }
        public bool OperationIdConflict { get; set; }
        public bool IsBackgroundOperation { get; set; }
        public bool InTransaction { get; set; }
        public ProfiledMethodCall EntryPoint { get; set; }
        public List<ProfiledCall> Calls { get; set; }
        public List<ProfiledMethodInfo> Methods { get; set; }

        public List<ProfiledQueryInfo> Queries
        {
            // A trace that never records queries allocates no list until this getter is read.
            // Assigning null here simply gives a fresh empty list on the next read.
            get => _queries ??= new List<ProfiledQueryInfo>();
            set => _queries = value;
        }

        public List<ProfiledExternalCallInfo> ExternalCalls
        {
            get => _externalCalls ??= new List<ProfiledExternalCallInfo>();
            set => _externalCalls = value;
        }

        public List<ProfiledExceptionDetails> Exceptions
        {
            get => _exceptions ??= new List<ProfiledExceptionDetails>();
            set => _exceptions = value;
        }

        public Dictionary<string, string> Metadata
        {
            get => _metadata ??= new Dictionary<string, string>();
            set => _metadata = value;
        }

        public byte[] Blob { get; set; }
        /// <summary>
        /// For example, process 12, thread 5 and sequence 3 give "12:5:3".
        /// </summary>
        public string Key => $"{ProcessId}:{ThreadId}:{SequenceNo}";

        public virtual string DisplayName
        {
            get
            {
                if (EntryPoint is null || Methods is null || Methods.Count == 0)
                {
                    return "Empty trace";
                }
                // Falls back to the first method info when none matches the entry point's
                // FunctionId.
                var method = GetEntryPointMethod() ?? Methods[0];
                return $"{method.ClassName}.{method.MethodName}";
            }
        }

        public virtual string WildcardedDisplayName => DisplayName;

        public Mindscape.Elrolix.Agent.Model.Binary.TagCollection Tags { get; set; }

        public bool SetEntryPoint(int entryPointId)
        {
            // Passes force as true, so an existing entry point is replaced whenever a matching
            // method call is found.
            return SetEntryPoint(entryPointId, true);
        }

        public bool SetEntryPoint(int entryPointId, bool force = false)
        {
            // With force false and an entry point already set, no scan happens and the result is
            // false. Otherwise Calls is scanned in order for the first method call with that Id.
            if (EntryPoint is null || force is true)
            foreach (var call in Calls)
            {
                if (call is ProfiledMethodCall method && method.Id == entryPointId)
                {
                    SetEntryPoint(method);
                    return true;
                }
            }

            return false;
        }

        private void SetEntryPoint(ProfiledMethodCall call)
        {
            EntryPoint = call;
            // A duration already recorded on the trace is kept. Only a zero duration takes the
            // entry call's value.
            if (Duration == 0) Duration = call.Duration;
        }

        public bool HasChildren(int parentId)
        {
            return GetChildCount(parentId) > 0;
        }

        public int GetChildCount(int parentId)
        {
            // Builds the call index and parent map from the lists on first use.
            EnsureChildIndex();

            // Returns 0 unless the parent id is itself in the call index. Calls flagged Removed
            // stay in that index until compaction and a rebuild drop them.
            if (!_childrenByParent.TryGetValue(parentId, out var childIds) ||
                !_callsById.ContainsKey(parentId))
            {
                return 0;
            }

            return childIds.Count;
        }

        /// <summary>
        /// Copies direct children into a caller-supplied buffer without allocating a list.
        /// </summary>
        public int CopyChildrenByParentId(int parentId, ProfiledCall[] destination)
        {
            // The size check runs before anything is written, so a short destination is left
            // untouched.
            int count = GetChildCount(parentId);
            if (destination.Length < count)
            {
                throw new ArgumentException(
                    "The destination is too small for the trace's children.",
                    nameof(destination));
            }

            if (count == 0)
            {
                return 0;
            }

            int copied = 0;
            foreach (int childId in _childrenByParent[parentId])
            {
                destination[copied++] = _callsById[childId];
            }

            return copied;
        }

        public List<ProfiledCall> GetChildrenByParentId(int parentId)
        {
            if (!HasChildren(parentId))
            {
                return [];
            }

            int count = GetChildCount(parentId);
            var children = new List<ProfiledCall>(count);
            foreach (int childId in _childrenByParent[parentId])
            {
                children.Add(_callsById[childId]);
            }

            return children;
        }

        public ProfiledCall GetCallById(int id)
        {
            EnsureCallIndex();

            // Returns null for unknown ids. A call flagged after the index was built is still
            // returned until compaction and a rebuild.
            return _callsById.TryGetValue(id, out var call) ?
                call :
                null;
        }

        /// <summary>
        /// Id 0 takes the next shared sequence value. An explicit lower-range id raises _sequence,
        /// so with _sequence at 5 an explicit Id 42 makes the next automatic id 43. An id of
        /// 10,000,050 raises _methodSequence, so later automatic FunctionIds start above it.
        /// </summary>
        private void EnsureCallHasIdentifier(ProfiledCall call)
        {
            if (call.Id == 0)
            {
                call.Id = ++_sequence;
            }
            else if (call.Id < MethodSequenceRangeStart)
            {
                if (call.Id > _sequence) _sequence = call.Id;
            }
            else if (call.Id > _methodSequence)
            {
                _methodSequence = call.Id;
            }
        }

        private void UpdateInternalCollectionsForCall(ProfiledCall call, bool updateCallIndex = true)
        {
            if (call is ProfiledExceptionCall exceptionCall)
            {
                _exceptionInstanceIds ??= [];
                if (!_exceptionInstanceIds.Contains(exceptionCall.InstanceId))
                    _exceptionInstanceIds.Add(exceptionCall.InstanceId);
            }

            // When the parent map or call index has not been built yet, skipping them is safe,
            // because EnsureChildIndex and EnsureCallIndex build them from Calls later.
            if (call.ParentId > 0 && _childrenByParent is not null)
            {
                AddChildToParent(call.ParentId, call.Id);
            }

            if (updateCallIndex && _callsById is not null)
            {
                _callsById[call.Id] = call;
            }
        }

        public virtual void Add(ProfiledCall call)
        {
            EnsureIndexesAvailable();
            // Rebuilds the call index first, so ids dropped by an earlier compaction cannot shadow
            // or linger beside the new call.
            if (_removedCallsCompactedSinceIndexRelease && !_callIndexUpdatesDeferred)
            {
                ReleaseRemovedCallIndexes();
            }

            EnsureCallHasIdentifier(call);
            Calls.Add(call);

            if (_callIndexUpdatesDeferred)
            {
                // In the deferred phase only the id is indexed. The parent link and event
                // subscription are added by EndDeferredCallIndexUpdates.
                _callsById[call.Id] = call;

                if (EntryPoint is null && call is ProfiledMethodCall methodCall)
                {
                    SetEntryPoint(methodCall);
                }

                return;
            }

            call.ParentUpdated += _parentUpdatedHandler;
            UpdateInternalCollectionsForCall(call);

            // The first method call added becomes the entry point, and its duration seeds the
            // trace duration when that is still zero.
            if (EntryPoint is null && call is ProfiledMethodCall method)
            {
                SetEntryPoint(method);
            }
        }

        public void InsertAfter(ProfiledCall call, ProfiledCall after)
        {
            EnsureIndexesAvailable();
            if (_removedCallsCompactedSinceIndexRelease && !_callIndexUpdatesDeferred)
            {
                ReleaseRemovedCallIndexes();
            }

            // Assigns the id before the lookup. When Add is taken below, the id is already
            // non-zero, so Add only checks the sequence counters and does not assign a second id.
            EnsureCallHasIdentifier(call);

            var index = Calls.IndexOf(after);

            // A missing anchor or an anchor in last place appends through Add, which also applies
            // the entry-point rule. The middle-insert path does not.
            if (index == -1 || index == Calls.Count - 1)
            {
                Add(call);
            }
            else
            {
                Calls.Insert(index + 1, call);

                if (_callIndexUpdatesDeferred)
                {
                    _callsById[call.Id] = call;
                    return;
                }

                call.ParentUpdated += _parentUpdatedHandler;
                UpdateInternalCollectionsForCall(call);
            }
        }

        public void InsertBefore(ProfiledCall call, ProfiledCall before)
        {
            EnsureIndexesAvailable();
            if (_removedCallsCompactedSinceIndexRelease && !_callIndexUpdatesDeferred)
            {
                ReleaseRemovedCallIndexes();
            }

            EnsureCallHasIdentifier(call);

            var index = Calls.IndexOf(before);

            // A missing anchor appends the call at the end.
            if (index == -1)
            {
                Add(call);
            }
            else
            {
                Calls.Insert(index, call);

                if (_callIndexUpdatesDeferred)
                {
                    _callsById[call.Id] = call;
                    return;
                }

                call.ParentUpdated += _parentUpdatedHandler;
                UpdateInternalCollectionsForCall(call);
            }
        }

        /// <summary>
        /// Consumes normal <see cref="ProfiledCall"/> parent change notifications.
        /// </summary>
        private void UpdateParentMapping(object sender, int previousParentId)
        {
            // Without a parent map there is nothing to update, because it will be rebuilt from
            // current ParentId values when next needed.
            if (sender is not ProfiledCall call || call.Removed || _childrenByParent is null)
            {
                return;
            }

            int currentParentId = call.ParentId;
            if (currentParentId == previousParentId)
            {
                return;
            }

            // The previous parent comes from the event argument, because the call already carries
            // its new ParentId. Ids of 0 or below mean no parent and are skipped.
            RemoveChildFromParent(previousParentId, call.Id);
            if (currentParentId > 0)
            {
                AddChildToParent(currentParentId, call.Id);
            }
        }

        public virtual void Add(ProfiledMethodInfo method)
        {
            EnsureIndexesAvailable();
            if (method != null)
            {
                // Automatic FunctionIds come from _methodSequence, so they stay above the call id
                // range.
                if (method.FunctionId == 0)
                {
                    method.FunctionId = ++_methodSequence;
                }
                EnsureMethodIndex();
                // A FunctionId already in the index leaves the existing method in place, and the
                // new one is not added to Methods.
                if (_methodsById.TryAdd(method.FunctionId, method))
                {
                    Methods.Add(method);
                }
            }
        }

        public virtual void Add(ProfiledQueryInfo query)
        {
            if (query != null)
            {
                if (query.QueryId == 0)
                {
                    query.QueryId = ++_sequence;
                }
                // The map is built lazily from the current list. DistinctBy keeps the first entry
                // for each id, so duplicates already in the list cannot make ToDictionary throw. A
                // duplicate QueryId is then ignored.
                _queriesById ??= Queries.DistinctBy(q => q.QueryId).ToDictionary(q => q.QueryId);
                if (_queriesById.TryAdd(query.QueryId, query))
                {
                    Queries.Add(query);
                }
            }
        }

        public virtual void Add(ProfiledExternalCallInfo externalCallInfo)
        {
            if (externalCallInfo != null)
            {
                if (externalCallInfo.CallId == 0)
                {
                    externalCallInfo.CallId = ++_sequence;
                }
                // Same lazy build and duplicate handling as queries, keyed by CallId.
                _externalCallsById ??= ExternalCalls.DistinctBy(e => e.CallId).ToDictionary(e => e.CallId);
                if (_externalCallsById.TryAdd(externalCallInfo.CallId, externalCallInfo))
                {
                    ExternalCalls.Add(externalCallInfo);
                }
            }
        }

        public virtual void Add(ProfiledExceptionDetails details)
        {
            if (details != null)
            {
                if (details.ExceptionId == 0)
                {
                    details.ExceptionId = ++_sequence;
                }
                // Same lazy build and duplicate handling as queries, keyed by ExceptionId.
                _exceptionsById ??= Exceptions.DistinctBy(e => e.ExceptionId).ToDictionary(e => e.ExceptionId);
                if (_exceptionsById.TryAdd(details.ExceptionId, details))
                {
                    Exceptions.Add(details);
                }
            }
        }

        public void Remove(ProfiledCall call)
        {
            // Defaults to removing only this call and lifting its children to its parent.
            Remove(call, false);
        }

        public void Remove(ProfiledCall call, bool recursive)
        {
            if (recursive)
            {
                RemoveRecursive(call);
            }
            else
            {
                RemoveAndReparent(call);
            }
        }

        /// <summary>
        /// Removes a call and its whole subtree depth first. Calls are only flagged; Calls and the
        /// call index keep them until compaction.
        /// </summary>
        internal void RemoveRecursive(ProfiledCall call)
        {
            if (call is null)
                return;

            EnsureChildIndex();

            if (_childrenByParent.TryGetValue(call.Id, out var childIds))
            {
                // A single child is reached without renting, while several child ids are copied
                // first because each recursive removal edits this same collection.
                int childCount = childIds.Count;
                if (childCount == 1)
                {
                    var childId = childIds.OnlyChildId;
                    if (_callsById.TryGetValue(childId, out var childCall))
                    {
                        RemoveRecursive(childCall);
                    }
                }
                else if (childCount > 1)
                {
                    // The rented array can be longer than requested, so the loop is bounded by
                    // childCount, not its length.
                    var pooledIds = ArrayPool<int>.Shared.Rent(childCount);
                    try
                    {
                        childIds.CopyTo(pooledIds);
                        for (int i = 0; i < childCount; i++)
                        {
                            if (_callsById.TryGetValue(pooledIds[i], out var childCall))
                                RemoveRecursive(childCall);
                        }
                    }
                    finally
                    {
                        ArrayPool<int>.Shared.Return(pooledIds);
                    }
                }

                // Drops the now-empty child entry before the call itself is detached from its own
                // parent.
                _childrenByParent.Remove(call.Id);
            }

            MarkRemoved(call);
        }

        internal void RemoveAndReparent(ProfiledCall call)
        {
            if (call is null)
            {
                return;
            }

            // In the deferred phase the call is only flagged. The child index is stale, so its
            // children are found by ParentId and lifted to its parent before the rebuild.
            if (_callIndexUpdatesDeferred)
            {
                foreach (var child in Calls)
                {
                    // The Id check matters because with Id 0 every root call, whose ParentId is 0,
                    // would be moved. The handlers were unsubscribed at Begin, so these writes
                    // leave the stale map alone until End rebuilds it.
                    if (call.Id != 0 && child.ParentId == call.Id) child.ParentId = call.ParentId;
                }
                // A ParentId of -1 detaches the call, so the rebuild in
                // EndDeferredCallIndexUpdates adds no link for it.
                call.ParentId = -1;
                call.Removed = true;
                return;
            }

            // A call without an id has no entries in the parent map, so it is only flagged.
            if (call.Id == 0)
            {
                if (!call.TryMarkRemovedWithoutNotification(_parentUpdatedHandler))
                {
                    call.Removed = true;
                }

                return;
            }

            EnsureChildIndex();

            // The parent id is read first, because the child entry is removed under this id once
            // the Try call reports success.
            int parentId = call.ParentId;
            bool removedFromParent = false;
            if (call.TryMarkRemovedWithoutNotification(_parentUpdatedHandler))
            {
                removedFromParent = true;
                RemoveChildFromParent(parentId, call.Id);
            }

            // The children are moved to the removed call's former parent. For example, removing B
            // from A > B > {C, D} leaves C and D under A.
            if (_childrenByParent.TryGetValue(call.Id, out var childIds))
            {
                int childCount = childIds.Count;
                if (childCount == 1)
                {
                    var child = _callsById[childIds.OnlyChildId];
                    SetParent(child, parentId);
                }
                else if (childCount > 1)
                {
                    var pooledIds = ArrayPool<int>.Shared.Rent(childCount);
                    try
                    {
                        childIds.CopyTo(pooledIds);
                        for (int i = 0; i < childCount; i++)
                        {
                            SetParent(_callsById[pooledIds[i]], parentId);
                        }
                    }
                    finally
                    {
                        ArrayPool<int>.Shared.Return(pooledIds);
                    }
                }

                _childrenByParent.Remove(call.Id);
            }

            // When the first Try call succeeded the call is already flagged and unlinked.
            // Otherwise MarkRemoved does both.
            if (removedFromParent)
            {
                return;
            }

            MarkRemoved(call);
        }

        /// <summary>
        /// Marks a call removed and keeps its parent map and mutation notifications consistent.
        /// </summary>
        private void MarkRemoved(ProfiledCall call)
        {
            int parentId = call.ParentId;
            if (call.TryMarkRemovedWithoutNotification(_parentUpdatedHandler))
            {
                RemoveChildFromParent(parentId, call.Id);
                return;
            }

            // The fallback first detaches the call through SetParent with -1, which removes it
            // from its parent's child set, and then flags it.
            SetParent(call, -1);
            call.Removed = true;
        }

        /// <summary>
        /// Updates a child's direct parent without removing it from sibling calls.
        /// </summary>
        private void SetParent(ProfiledCall call, int parentId)
        {
            int previousParentId = call.ParentId;
            // When the Try call fails, ParentId is set through its property and the child map is
            // not changed here.
            if (!call.TrySetParentIdWithoutNotification(parentId, _parentUpdatedHandler))
            {
                call.ParentId = parentId;
                return;
            }

            if (parentId == previousParentId)
            {
                return;
            }

            RemoveChildFromParent(previousParentId, call.Id);
            if (parentId > 0)
            {
                AddChildToParent(parentId, call.Id);
            }
        }

        private void RemoveChildFromParent(int parentId, int childId)
        {
            // Parent ids of 0 or below and unknown parents are ignored, so callers can pass a root
            // call's parent without checking it.
            if (parentId <= 0 || !_childrenByParent.TryGetValue(parentId, out var childIds))
            {
                return;
            }

            if (!childIds.Remove(childId))
            {
                return;
            }

            // Empty collections are removed, so a key exists only for a parent that still has
            // children.
            if (childIds.Count == 0)
            {
                _childrenByParent.Remove(parentId);
                return;
            }

            // The collection is written back because AddChildToParent calls Add on a default
            // entry, which works only for a value type, so TryGetValue returned a copy.
            _childrenByParent[parentId] = childIds;
        }

        public void CleanRemovedCalls()
        {
            // Compaction is followed by an immediate index rebuild, so later lookups cannot see
            // dropped calls.
            CompactRemovedCalls();
            ReleaseRemovedCallIndexes();
        }

        /// <summary>
        /// Compacts Calls in place and in order in one pass, with a single RemoveRange at the end.
        /// For example, [A, B removed, C] moves C to index 1 and then removes the last slot.
        /// </summary>
        internal void CompactRemovedCalls()
        {
            int removedCount = 0;
            int destinationIndex = 0;
            int callCount = Calls.Count;

            for (int sourceIndex = 0; sourceIndex < callCount; sourceIndex++)
            {
                var call = Calls[sourceIndex];
                if (call.Removed)
                {
                    // In the deferred phase the index is trimmed here, because no rebuild is owed
                    // at End.
                    if (_callIndexUpdatesDeferred)
                    {
                        _callsById.Remove(call.Id);
                    }

                    removedCount++;
                    continue;
                }

                if (destinationIndex != sourceIndex)
                {
                    Calls[destinationIndex] = call;
                }

                destinationIndex++;
            }

            if (destinationIndex < callCount)
            {
                Calls.RemoveRange(destinationIndex, callCount - destinationIndex);
            }

            // OR-ed, so a rebuild still owed from an earlier compaction is not cancelled by a pass
            // that drops nothing.
            _removedCallsCompactedSinceIndexRelease |= removedCount > 0;
        }

        internal void ReleaseRemovedCallIndexes()
        {
            if (!_removedCallsCompactedSinceIndexRelease)
            {
                return;
            }

            // An index that was never built needs no rebuild, because EnsureCallIndex will build
            // it from the compacted list.
            if (_callsById is null)
            {
                _removedCallsCompactedSinceIndexRelease = false;
                return;
            }

            _callsById.Clear();
            for (int i = 0; i < Calls.Count; i++)
            {
                var call = Calls[i];
                _callsById[call.Id] = call;
            }

            _removedCallsCompactedSinceIndexRelease = false;
        }

        /// <summary>
        /// Rebuilds metadata identity maps after bulk list replacement during trace
        /// deserialization.
        /// </summary>
        internal void RebuildMetadataIndexes()
        {
            EnsureIndexesAvailable();
            _methodsById ??= new MethodInfoIndex();

            _methodsById.Clear();
            // Indexer assignment lets a later duplicate FunctionId win here, whereas Add keeps the
            // first one.
            foreach (var method in Methods)
            {
                _methodsById[method.FunctionId] = method;
            }

            (_queriesById ??= []).Clear();
            foreach (var query in Queries)
            {
                _queriesById[query.QueryId] = query;
            }

            (_externalCallsById ??= []).Clear();
            foreach (var externalCall in ExternalCalls)
            {
                _externalCallsById[externalCall.CallId] = externalCall;
            }

            (_exceptionsById ??= []).Clear();
            foreach (var exception in Exceptions)
            {
                _exceptionsById[exception.ExceptionId] = exception;
            }
        }

        public virtual void Push(ProfiledMethodCall call)
        {
            // Push only links the call to the current top and stacks it. It does not add the call
            // to Calls, and a call pushed on an empty stack keeps its ParentId.
            if (_stack.Count > 0)
            {
                try
                {
                    call.ParentId = _stack.Peek().Id;
                }
                catch (InvalidOperationException iox)
                {
                    // Wraps the failure with the trace's process, thread and finalization state.
                    throw new InvalidOperationException(
                        $"Unexpected empty stack when pushing call with function id {call.FunctionId}, " +
                        $"Process: {ProcessId}, Thread: {ThreadId}, Finalized: {Finalized}, TerminationReason: {TerminationReason}",
                        iox);
                }
            }
            _stack.Push(call);
        }

        private void AddChildToParent(int parentId, int childId)
        {
            _childrenByParent ??= [];
            // GetValueRefOrAddDefault inserts a default collection when the key is missing and
            // returns a reference, so Add mutates the stored entry in place with a single hash
            // lookup.
            ref var childIds = ref System.Runtime.InteropServices.CollectionsMarshal
                .GetValueRefOrAddDefault(_childrenByParent, parentId, out _);

            childIds.Add(childId);
        }

        private void EnsureChildIndex()
        {
            EnsureCallIndex();

            if (_childrenByParent is not null)
            {
                return;
            }

            _childrenByParent = new Dictionary<int, ChildIdCollection>(
                GetInitialChildIndexCapacity(Calls.Count));
            // Removed calls and roots, meaning any ParentId of 0 or below, get no entry.
            for (int i = 0; i < Calls.Count; i++)
            {
                var call = Calls[i];
                if (!call.Removed && call.ParentId > 0)
                {
                    AddChildToParent(call.ParentId, call.Id);
                }
            }
        }

        private static int GetInitialChildIndexCapacity(int callCount)
        {
            // For example, 3 calls give 3, 10 calls give max(4, 2) = 4, and 100 calls give 25.
            return callCount > ExpectedChildCountPerParent
                ? Math.Max(ExpectedChildCountPerParent, callCount / ExpectedChildCountPerParent)
                : callCount;
        }

        public virtual void Pop(int functionId, bool isTail, long timestamp, VariableInfo returnValue)
        {
            ProfiledMethodCall call = null;
            // Pops frames until one matches functionId, and frames popped on the way are dropped
            // without a duration. If nothing matches, the stack ends empty and call is null.
            do
            {
                if (_stack.Count > 0)
                {
                    call = _stack.Pop();
                }
                else
                {
                    call = null;
                }
            } while (call != null && call.FunctionId != functionId);

            if (call == null)
            {
                // An unmatched pop marks the whole trace for discard and closes it.
                Discard = true;
                Finalized = true;
                return;
            }

            call.IsTail = isTail;
            call.ReturnValue = returnValue;
            // The duration is the difference between this timestamp and the one recorded on the
            // call, in whatever units the caller supplies.
            call.Duration = timestamp - call.Timestamp;

            if (_stack.Count == 0)
            {
                // A tail pop that empties the stack leaves the trace open.
                Finalized = !isTail;

                if (Duration == 0)
                {
                    Duration = call.Duration;
                }
                else
                {
                    // The trace keeps the longest duration of any root call.
                    Duration = Math.Max(call.Duration, Duration);
                }
            }
        }

        internal void WipeCaches()
        {
            _callsById = null;
            _childrenByParent = null;
            _methodsById = null;
            _queriesById = null;
            _externalCallsById = null;
            _exceptionsById = null;
            // Later call and method lookups and inserts throw. The query, external call and
            // exception Add overloads do not check this flag, and they rebuild their maps from the
            // lists on next use.
            _indexesDisabled = true;
        }

        public ProfiledMethodCall Peek()
        {
            if (_stack.Count == 0)
                return null;

            return _stack.Peek();
        }

        public bool HasCallWithInstanceId(ulong instanceId)
        {
            // Only exception calls are recorded, so other call kinds with that instance id return
            // false.
            return _exceptionInstanceIds
                is not null && _exceptionInstanceIds.Contains(instanceId);
        }

        public bool ShouldBeDiscarded()
        {
            // The count includes calls flagged Removed that are not yet compacted.
            return Discard || Calls.Count == 0;
        }

        public ProfiledMethodInfo FindMethodInfo(string className, string methodName)
        {
            // Linear scan with ordinal string equality that returns the first match, so no index
            // is built.
            foreach (var method in Methods)
            {
                if (method.ClassName == className && method.MethodName == methodName)
                {
                    return method;
                }
            }

            return null;
        }

        public ProfiledMethodInfo FindMethodInfo(int functionId)
        {
            EnsureMethodIndex();

            return _methodsById.TryGetValue(functionId, out var method) ?
                method :
                null;
        }

        public ProfiledMethodCall[] CopyCallStack()
        {
            // Stack.ToArray puts the most recently pushed call first.
            return _stack.ToArray();
        }

        public void TagCall(int callId, string tagString)
        {
            EnsureCallIndex();

            // An unknown id is ignored, and the call's tag collection is created on first tag.
            if (_callsById.TryGetValue(callId, out var call))
            {
                call.Tags ??= new Mindscape.Elrolix.Agent.Model.Binary.TagCollection();
                call.Tags.Add(tagString);
            }
        }

        private void EnsureCallIndex()
        {
            EnsureIndexesAvailable();
            if (_callsById is not null)
            {
                return;
            }

            _callsById = new TraceCallIndex();
            // Sized so that ids 0 through the call count fall in the dense array. Calls already
            // flagged Removed are left out, and a later duplicate id overwrites an earlier one.
            _callsById.EnsureCapacity(Calls.Count);
            for (int i = 0; i < Calls.Count; i++)
            {
                var call = Calls[i];
                if (!call.Removed)
                {
                    _callsById[call.Id] = call;
                }
            }
        }

        private void EnsureMethodIndex()
        {
            EnsureIndexesAvailable();
            if (_methodsById is not null)
            {
                return;
            }

            // When FunctionIds repeat in Methods, the later entry wins.
            _methodsById = new MethodInfoIndex();
            _methodsById.EnsureCapacity(Methods.Count);
            for (int i = 0; i < Methods.Count; i++)
            {
                var method = Methods[i];
                _methodsById[method.FunctionId] = method;
            }
        }

        private void EnsureIndexesAvailable()
        {
            if (_indexesDisabled)
            {
                throw new InvalidOperationException("Trace lookup indexes have been disabled.");
            }
        }

        private ProfiledMethodInfo GetEntryPointMethod()
        {
            if (Methods is null || EntryPoint is null)
            {
                return null;
            }

            // Scans Methods instead of using FindMethodInfo, so DisplayName still works after
            // WipeCaches has disabled the indexes.
            for (int i = 0; i < Methods.Count; i++)
            {
                if (Methods[i].FunctionId == EntryPoint.FunctionId)
                {
                    return Methods[i];
                }
            }

            return null;
        }


    }
}
