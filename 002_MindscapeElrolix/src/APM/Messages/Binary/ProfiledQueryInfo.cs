using Mindscape.Elrolix.Agent.Model.Binary;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
    /// <summary>
    /// Contains details about a SQL or ORM query executed on behalf of the profiled trace
    /// </summary>
    public class ProfiledQueryInfo
    {
	    /// <summary>
	    /// The provider of the query e.g. System.Data.SqlClient
	    /// </summary>
	    public string Provider { get; set; }

	    /// <summary>
	    /// The unique identifer for the query within the current call stack
	    /// </summary>
	    public int QueryId { get; set; }

	    /// <summary>
	    /// The host identifer for wherever the query executed
	    /// </summary>
	    public string Host { get; set; }

	    /// <summary>
	    /// Optional database that the query was executed on
	    /// </summary>
	    public string Database { get; set; }

	    /// <summary>
	    /// The string content of the query being executed e.g. "SELECT a, b, c FROM table1 WHERE id = @id"
	    /// </summary>
	    public string CommandText { get; set; }

	    /// <summary>
	    /// The string content of the query being executed, wildcarded to allow for like queries to be grouped
	    /// </summary>
	    public string WildcardedCommandText { get; set; }

	    /// <summary>
	    /// The call identifier of the ProfiledCall to which this query belongs
	    /// </summary>
	    public int OriginatingCallId { get; set; }
    }
}
