/*
 * Records an outgoing HTTP call by id, verb, status code and URI.
 */
namespace Mindscape.Elrolix.APM.Messages;

public class TraceExternalApiMessage
{
    public int Id { get; set; }
    public string HttpVerb { get; set; }
    public ushort StatusCode { get; set; }
    public string Uri { get; set; }
}
