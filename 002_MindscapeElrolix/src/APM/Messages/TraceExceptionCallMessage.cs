/*
 * Marks a call-tree node as an exception. The base constructor runs first, so Type ends as
 * Exception.
 */
namespace Mindscape.Elrolix.APM.Messages;

public class TraceExceptionCallMessage : TraceCallMessage
{
    public TraceExceptionCallMessage()
    {
        Type = TraceCallType.Exception;
    }

    public int ExceptionId { get; set; }
    public string CorrelationId { get; set; }
}
