/*
 * Call-tree node for a database query, with its command text, host and database. The constructor
 * sets Type to Query.
 */
namespace Mindscape.Elrolix.APM.Messages;

public class TraceQueryCallMessage : TraceCallMessage
{
    public int QueryId { get; set; }
    public string CommandText { get; set; }
    public string Host { get; set; }
    public string Database { get; set; }

    public TraceQueryCallMessage()
    {
        Type = TraceCallType.Query;
    }
}
