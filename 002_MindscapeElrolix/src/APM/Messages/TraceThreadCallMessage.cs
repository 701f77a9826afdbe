/*
 * Call-tree node standing for work on another thread; Type becomes Thread.
 */
namespace Mindscape.Elrolix.APM.Messages;

public class TraceThreadCallMessage : TraceCallMessage
{
    public TraceThreadCallMessage()
    {
        Type = TraceCallType.Thread;
    }

    public int ThreadId { get; set; }
    public int SequenceNo { get; set; }
}
