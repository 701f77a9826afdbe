/*
 * Holds one trace together with the traces of its threads, plus an id and an API key. The
 * two-argument constructor generates the id. The parameterless one leaves every property null.
 */
using System;

namespace Mindscape.Elrolix.APM.Messages;

public class TraceBundle
{
    public string Id { get; set; }
    public string ApiKey { get; set; }

    public TraceMessage PrimaryTrace { get; set; }
    public TraceMessage[] ThreadTraces { get; set; }

    public TraceBundle()
    {
        
    }

    /// <summary>
    /// The "N" format gives the GUID as 32 hex digits with no hyphens or braces.
    /// </summary>
    public TraceBundle(TraceMessage primaryTrace, TraceMessage[] threadTraces)
        : this(Guid.NewGuid().ToString("N"), primaryTrace, threadTraces)
    {
    }

    public TraceBundle(string id, TraceMessage primaryTrace, TraceMessage[] threadTraces)
    {
        Id = id;
        PrimaryTrace = primaryTrace;
        ThreadTraces = threadTraces;
    }
}
