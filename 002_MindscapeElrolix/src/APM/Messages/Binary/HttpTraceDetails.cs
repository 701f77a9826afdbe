namespace Mindscape.Elrolix.APM.Messages.Binary
{
	/// <summary>
	/// Http.
	/// </summary>
	public class HttpTraceDetails : TraceDetails
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="HttpTraceDetails"/> class.
		/// </summary>
		/// <param name="processId">Process identifier.</param>
		/// <param name="threadId">Thread identifier.</param>
		/// <param name="sequenceNo">Sequence no.</param>
		/// <param name="apiKey">API key.</param>
		public HttpTraceDetails(int processId, int threadId, int sequenceNo, string apiKey)
			: base(processId, threadId, sequenceNo, apiKey)
		{
			// Requests start out assumed successful; code that sees a different response status
			// has to overwrite this value.
			StatusCode = 200;
		}

		/// <summary>
		/// Friendly name of the trace
		/// </summary>
		public override string DisplayName 
		{
			get 
			{
				// With no URL there is nothing request-specific to show, so the base trace name is
				// used instead.
				if (string.IsNullOrEmpty(Url))
				{
					return base.DisplayName;
				}

				if (string.IsNullOrEmpty(Verb))
				{
					return Url;
				}

				// For example, Verb "GET" and Url "/Account/LogOn" give "GET /Account/LogOn".
				return $"{Verb} {Url}";
			}
		}

		/// <summary>
		/// Wildcarded name of the trace
		/// </summary>
		public override string WildcardedDisplayName
		{
			get
			{
				// Falling back to DisplayName already includes the verb when there is one, so it
				// must not be prefixed again.
				if (string.IsNullOrEmpty(WildcardedUrl))
					return DisplayName;

				if (string.IsNullOrEmpty(Verb))
				{
					return WildcardedUrl;
				}

				// For example, Verb "POST" with a wildcarded URL gives "POST " followed by that
				// wildcarded URL, so requests that differ only in the wildcarded parts share one
				// name.
				return $"{Verb} {WildcardedUrl}";
			}
		}

		/// <summary>
		/// The URL for the HTTP request. Ultimately this URL will be concatenated from other Uri components e.g. http://localhost:46250/Account/LogOn
		/// </summary>
		public string Url { get; set; }

		/// <summary>
		/// The HTTP verb used for this request e.g. GET, POST
		/// </summary>
		public string Verb { get; set; }

		/// <summary>
		/// The HTTP response status code of this request e.g. 200
		/// </summary>
		public int StatusCode { get; set; }

		/// <summary>
		/// Wildcarded URL the request
		/// </summary>
		public string WildcardedUrl { get; set; }

		/// <summary>
		/// The scheme of the Url e.g. http
		/// </summary>
		public string Scheme { get; set; }

		/// <summary>
		/// The host of the Url e.g. localhost
		/// </summary>
		public string Host { get; set; }

		/// <summary>
		/// The path of the Url e.g. "/Account/LogOn"
		/// </summary>
		public string Path { get; set; }

		/// <summary>
		/// Determines if the URL was built from the current Scheme, Host and Path
		/// </summary>
		public bool UrlWasBuiltFromHttpDetails { get; set; }
	}
}
