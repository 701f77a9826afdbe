/*
 * Call-tree node for an outgoing API call; Type becomes ExternalApi.
 */
namespace Mindscape.Elrolix.APM.Messages;

public class TraceExternalApiCallMessage : TraceCallMessage
{
    public TraceExternalApiCallMessage()
    {
        Type = TraceCallType.ExternalApi;
    }

    public int CallId { get; set; }
}
