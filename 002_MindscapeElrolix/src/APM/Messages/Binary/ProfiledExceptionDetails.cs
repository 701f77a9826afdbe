namespace Mindscape.Elrolix.APM.Messages.Binary
{
    /// <summary>
    /// Used by the Agent to collect exception data from the application we are tracing
    /// </summary>
    public class ProfiledExceptionDetails
    {
	    /// <summary>
	    /// Id of the exception
	    /// </summary>
	    public int ExceptionId { get; set; }
		/// <summary>
        /// Class name of the exception we are capturing
        /// </summary>
        public string ClassName { get; set; }
    }
}
