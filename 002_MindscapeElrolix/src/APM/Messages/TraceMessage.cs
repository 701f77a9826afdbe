/*
 * Describes one recorded trace of a process thread. It holds timing, process and thread identity,
 * and the queries, external calls and exceptions seen, plus the root of its call tree. Queries,
 * ExternalCalls and Exceptions start as empty lists. Metadata, Transaction, Call and Orphans stay
 * null until set. The two name methods pick a display name: the web transaction's URL when there
 * is one, else the root call's class and method.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages;

public class TraceMessage
{
    public DateTime Timestamp { get; set; }

    public int ProcessId { get; set; }
    public int ThreadId { get; set; }
    public int OwnerThreadId { get; set; }
    public int SequenceNo { get; set; }
    public long Frequency { get; set; }
    public ProcessType ProcessType { get; set; }
    public LanguageType LanguageType { get; set; }
    public TerminationReason TerminationReason { get; set; }
    public ThreadingStyle ThreadingStyle { get; set; }

    public Dictionary<string, string> Metadata { get; set; }

    public long TimeInMicroseconds { get; set; }

    public TraceTransactionMessage Transaction { get; set; }

    public List<TraceQueryMessage> Queries { get; set; }

    public List<TraceExternalApiMessage> ExternalCalls { get; set; }

    public List<TraceExceptionMessage> Exceptions { get; set; }

    public TraceCallMessage Call { get; set; }

    public List<TraceCallMessage> Orphans { get; set; }

    /// <summary>
    /// Only three lists are created here; Metadata and Orphans are null on a new instance.
    /// </summary>
    public TraceMessage()
    {
        Queries = [];
        ExternalCalls = [];
        Exceptions = [];
    }

    /// <summary>
    /// With no Transaction, Call must be set. For ClassName "Cart" and MethodName "Add" the name is
    /// "Cart.Add".
    /// </summary>
    public string GetName()
    {
        return Transaction != null ? Transaction.Url : Call.ClassName + "." + Call.MethodName;
    }

    /// <summary>
    /// A null WildcardedUrl falls back to the raw Url. Without a transaction, the result matches
    /// GetName.
    /// </summary>
    public string GetWildcardedName()
    {
        return Transaction != null
            ? (Transaction.WildcardedUrl ?? Transaction.Url)
            : Call.ClassName + "." + Call.MethodName;
    }
}
