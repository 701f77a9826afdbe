namespace Mindscape.Elrolix.APM.Messages.Binary
{
    /// <summary>
    /// Holds details on a call to any external source we have instrumented e.g. HttpClient.SendAsync
    /// </summary>
    public class ProfiledExternalCallInfo
    {
	    /// <summary>
	    /// The id of the external call
	    /// </summary>
	    public int CallId { get; set; }

	    /// <summary>
	    /// The HTTP verb used to make this call e.g. GET, POST
	    /// </summary>
	    public string HttpVerb { get; set; }

	    /// <summary>
	    /// The HTTP status code returned by this call e.g. 200
	    /// </summary>
	    public ushort StatusCode { get; set; }

	    /// <summary>
	    /// The URL literal
	    /// </summary>
	    public string Url { get; set; }

	    /// <summary>
	    /// The wildcarded URL
	    /// </summary>
	    public string WildcardedUrl { get; set; }
    }
}
