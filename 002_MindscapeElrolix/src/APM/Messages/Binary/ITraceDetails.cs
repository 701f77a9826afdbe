using System;
using System.Collections.Generic;

using Mindscape.Elrolix.Agent.Model.Binary;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
	/// <summary>
	/// Trace details.
	/// </summary>
	public interface ITraceDetails
	{
		/// <summary>
		/// Unique identifier which can be used when storing this through the Elrolix API
		/// </summary>
		string Key { get; }

		/// <summary>
		/// Gets or sets the API key that new traces should be submitted with.
		/// </summary>
		string ApiKey { get; set; }

		/// <summary>
		/// The id of the process from which the trace originated
		/// </summary>
		int ProcessId { get; set; }

		/// <summary>
		/// The Id of the thread that first triggered the trace. The trace may be completed on another thread
		/// </summary>
		int ThreadId { get; set; }

		/// <summary>
		/// The id of the thread that originated the trace. This is important when a trace spans threads, for example
		/// when an ASP.NET Web API call kicks off a background task, and the trace can be continued on to a different
		/// thread altogether
		/// </summary>
		int OwnerThreadId { get; set; }

		/// <summary>
		/// The sequence number of the trace. This is incremental for each trace within the agent, and it can be used to
		/// avoid out of order messages
		/// </summary>
		int SequenceNo { get; set; }

		/// <summary>
		/// The timestamp of when the trace was started
		/// </summary>
		DateTime Timestamp { get; set; }

		/// <summary>
		/// The frequency. Default 100 (100Hz)
		/// </summary>
		long Frequency { get; set; }

		/// <summary>
		/// Identifies a particular request, e.g. in ASP.NET it would be the HttpContext.Current.GetHashCode().ToString()
		/// </summary>
		string ContextId { get; set; }

		/// <summary>
		/// The user identifier, if known
		/// </summary>
		string UserId { get; set; }

		/// <summary>
		/// The version of the executable or application
		/// </summary>
		string Version { get; set; }

		/// <summary>
		/// Reason why the trace ended
		/// </summary>
		TerminationReason TerminationReason { get; set; }

		/// <summary>
		/// Some trace types are logically single threaded...like an HTTP request, some are multi-threaded, and some are serialized
		/// </summary>
		ThreadingStyle ThreadingStyle { get; set; }

		/// <summary>
		/// The elapsed milliseconds of the trace
		/// </summary>
		long Duration { get; set; }

		/// <summary>
		/// What kind of process originated the trace
		/// </summary>
		ProcessType ProcessType { get; set; }

		/// <summary>
		/// The language type of the origin process
		/// </summary>
		LanguageType LanguageType { get; set; }

		/// <summary>
		/// Details specific to the runtime environment. This is filled in by the agent since it's independent of the application traced
		/// </summary>
		IRuntimeDetails RuntimeDetails { get; set; }

		/// <summary>
		/// Determines whether this instance is finalized. When false, it can be considered incomplete
		/// </summary>
		bool Finalized { get; set; }

		/// <summary>
		/// Identifies what kind of thread the trace originated from, i.e. AspNet, WCF, BackgroundTask etc.
		/// </summary>
		TraceThreadType ThreadType { get; set; }

		/// <summary>
		/// Friendly name of the trace
		/// </summary>
		string DisplayName { get; }

		/// <summary>
		/// Wildcarded name of the trace. This is available when set
		/// </summary>
		string WildcardedDisplayName { get; }
		
		/// <summary>
		/// Identifies the primary (entry point) thread of any request
		/// </summary>
		bool IsPrimaryThread { get; set; }

		/// <summary>
		/// PII safe list of Agent key/value pairs to add metadata about the process the agent is running in e.g. language version, agent version, SDK version..etc.
		/// This is stored in Elrolix.Agent as part of a trace, and will appear in Elrolix.Messages.Trace.TraceDetail -> AgentDetails
		/// If the value object is a non-primitive type, such as a Dictionary, ToString() is used to produce a string that can support key/value pairs e.g. { 'key': 'value' }
		/// </summary>
		TagCollection Tags { get; set; }

		/// <summary>
		/// Tiny space for storing some binary data like png file. Up to 64k
		/// </summary>
		byte[] Blob { get; set; }

		/// <summary>
		/// Allows an API controller to filter out traces that don't meet certain conditions, without the agent re-deploying
		/// </summary>
		bool Discard { get; set; }

		/// <summary>
		/// The operation identifier. This is the key to send to the Elrolix API endpoint when trying to store this event trace
		/// </summary>
		ulong OperationId { get; set; }

		/// <summary>
		/// Determines whether there was a problem deriving the operation identifier. This will happen when there isn't enough data
		/// to identify the trace e.g. no wildcarded URL
		/// </summary>
		bool OperationIdConflict { get; set; }
		/// <summary>
		/// This occurs for traces like AspNet, where it's not known at the time of trace start whether it's a background operation
		/// because the IsBackground flag is usually set after-the-fact. Because when a trace is finalized, we know what language
		/// the code was executed with, we can provide an opportunity for the trace to tell us the radio button setting. If the trace
		/// can't tell, the SDK communicates this and the agent uses heuristics to try to figure out what to do. We can probably do
		/// away with this once we get AspNetCore instrumentation, because it provides anti-forgery cookies etc.
		/// </summary>
		bool IsBackgroundOperation { get; set; }

		/// <summary>
		/// Determines whether the trace was suspected of being within a transaction, and rolled back
		/// </summary>
		bool InTransaction { get; set; }

		/// <summary>
		/// The call to the entry point method e.g. AspNet controller method, or TestMethod. This marks the start
		/// of the profile data since everything beneath this was initiated by the code in this method
		/// </summary>
		ProfiledMethodCall EntryPoint { get; set; }

		/// <summary>
		/// The root node of the call graph
		/// </summary>
		List<ProfiledCall> Calls { get; set; }

		/// <summary>
		/// List of all the different methods called
		/// </summary>
		List<ProfiledMethodInfo> Methods { get; set; }

		/// <summary>
		/// List of all the different queries that executed
		/// </summary>
		List<ProfiledQueryInfo> Queries { get; set; }

		/// <summary>
		/// List of all the different external calls like HttpClient
		/// </summary>
		List<ProfiledExternalCallInfo> ExternalCalls { get; set; }

		/// <summary>
		/// List of all the different exceptions that happened
		/// </summary>
		List<ProfiledExceptionDetails> Exceptions { get; set; }

		/// <summary>
		/// Any additional metadata that applies to the method can be added here
		/// </summary>
		Dictionary<string, string> Metadata { get; set; }

		/// <summary>
		/// Set the method that should be used as the entry point
		/// </summary>
		/// <param name="entryPointId">Method id of the entry point</param>
		/// <param name="force">Forces the trace to use this as the entry point, even if one has been set</param>
		/// <returns>True if the entry point was set, false otherwise</returns>
		bool SetEntryPoint(int entryPointId, bool force);

		/// <summary>
		/// Get details from the method dictionary by method id
		/// </summary>
		/// <param name="functionId"></param>
		/// <returns></returns>
		ProfiledMethodInfo FindMethodInfo(int functionId);

		/// <summary>
		/// Return a list of profiled call that have provided id as there parent id
		/// </summary>
		/// <param name="parentId">Parent id</param>
		/// <returns></returns>
		List<ProfiledCall> GetChildrenByParentId(int parentId);

		/// <summary>
		/// Default implementation built on GetChildCount. An implementer only has to provide
		/// GetChildrenByParentId for this to work.
		/// </summary>
		bool HasChildren(int parentId)
		{
			return GetChildCount(parentId) > 0;
		}

		/// <summary>
		/// GetChildrenByParentId may return null when a call has no children. That case is counted
		/// as zero rather than throwing, so callers never need their own null check.
		/// </summary>
		int GetChildCount(int parentId)
		{
			return GetChildrenByParentId(parentId)?.Count ?? 0;
		}

		/// <summary>
		/// Copies the direct children of a call into a buffer the caller supplies, so the caller
		/// can reuse one array across many lookups. The size check comes before any copy, so a
		/// buffer that is too small leaves the destination untouched. A larger buffer is fine: only
		/// the first count slots are written and the rest keep whatever they held. Callers must use
		/// the return value, not destination.Length, to know how many entries are valid.
		/// </summary>
		int CopyChildrenByParentId(int parentId, ProfiledCall[] destination)
		{
			var children = GetChildrenByParentId(parentId);
			// A null child list is treated as empty. Any destination, even a zero-length one, then
			// passes the check and 0 is returned.
			var count = children?.Count ?? 0;
			if (destination.Length < count)
			{
				throw new ArgumentException("The destination is too small for the trace's children.", nameof(destination));
			}

			// List.CopyTo writes from index 0 of the destination, so the children always start at
			// the front of the buffer in list order.
			children?.CopyTo(destination);
			return count;
		}

		/// <summary>
		/// Adds a profiled call to the calls collection
		/// </summary>
		/// <param name="call">Method call</param>
		void Add(ProfiledCall call);

		/// <summary>
		/// Insert a profiled call into the collection of calls next to another call
		/// </summary>
		/// <param name="call"></param>
		/// <param name="after"></param>
		void InsertAfter(ProfiledCall call, ProfiledCall after);

		/// <summary>
		/// Insert a profiled call into the collection of calls next to another call
		/// </summary>
		/// <param name="call"></param>
		/// <param name="before"></param>
		void InsertBefore(ProfiledCall call, ProfiledCall before);

		/// <summary>
		/// Add a profiled method to the list of methods in the trace
		/// </summary>
		/// <param name="method">Method details</param>
		void Add(ProfiledMethodInfo method);

		/// <summary>
		/// Add a profiled query to the list of queries in the trace
		/// </summary>
		/// <param name="query">Query details</param>
		void Add(ProfiledQueryInfo query);

		/// <summary>
		/// Add a profiled external call to the list of external calls in the trace
		/// </summary>
		/// <param name="externalCallInfo">External call details</param>
		void Add(ProfiledExternalCallInfo externalCallInfo);
		/// <summary>
		/// Add a collected exception to the list of profiled exceptions for the trace
		/// </summary>
		/// <param name="details">Exception details</param>
		void Add(ProfiledExceptionDetails details);

		/// <summary>
		/// Remove a call from the trace
		/// </summary>
		/// <param name="call">Call</param>
		void Remove(ProfiledCall call);

		/// <summary>
		/// Removes a call. Could become a remove range on a call boundary
		/// </summary>
		/// <param name="call">Call to remove</param>
		/// <param name="recursive">False just removes the call, True means remove the call and all descendent calls too.</param>
		void Remove(ProfiledCall call, bool recursive);

		/// <summary>
		/// No contract is documented for this member. Judging by its name it relates to calls
		/// marked by the Remove overloads, so check the implementation before relying on when it
		/// must be called.
		/// </summary>
		void CleanRemovedCalls();

		/// <summary>
		/// Add a profiled method call to the current call stack and starts the timer (if there is one)
		/// </summary>
		/// <param name="call">Call</param>
		void Push(ProfiledMethodCall call);

		/// <summary>
		/// Pop a call off the current call stack
		/// </summary>
		/// <param name="functionId">Method identifier</param>
		/// <param name="isTail">Is tail.</param>
		/// <param name="timestamp">The exit timestamp</param>
		/// <param name="returnValue">Return value, if any</param>
		void Pop(int functionId, bool isTail, long timestamp, VariableInfo returnValue);

		/// <summary>
		/// Get a profiled call from the trace by id. Can be used to add additional children
		/// </summary>
		/// <param name="id">Id</param>
		/// <returns>The profiled call</returns>
		ProfiledCall GetCallById(int id);

		/// <summary>
		/// Look at the top of the call stack without removing it
		/// </summary>
		/// <returns>The profiled call from the top of the stack</returns>
		ProfiledMethodCall Peek();

		/// <summary>
		/// Determines whether this instance has call with specified instanceId.
		/// </summary>
		/// <returns><c>true</c> if this instance has call with specified instanceId; otherwise, <c>false</c>.</returns>
		/// <param name="instanceId">Instance identifier.</param>
		bool HasCallWithInstanceId(ulong instanceId);

		/// <summary>
		/// Allows for a way where the trace can terminate itself, based on certain criteria within itself
		/// For example, the hosting application may be incapable of providing full validation. This allows the trace to be dropped where it doesn't meet certain criteria
		/// This lowers cost of running as the trace is not sent to the server for color and storage. Call this on finalize before storing the trace
		/// </summary>
		/// <returns>True the trace should be discarded, otherwise false</returns>
		bool ShouldBeDiscarded();
	}
}
