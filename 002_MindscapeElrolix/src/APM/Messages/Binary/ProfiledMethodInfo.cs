/*
 * Describes a profiled method by id, class name and method name. FullName is built on first read
 * as "Class::Method" and cached; setting either name clears the cache so the next read rebuilds
 * it. ToString prints "id:FullName".
 */
namespace Mindscape.Elrolix.APM.Messages.Binary
{
    /// <summary>
    /// ProfiledMethodInfo
    /// </summary>
    public class ProfiledMethodInfo
    {
	    private string _className;
	    private string _methodName;
	    private string _fullName;

	    public ProfiledMethodInfo()
	    {
	    }

		public ProfiledMethodInfo(string className, string methodName)
		{
			_className = className;
		    _methodName = methodName;
		}

	    public ProfiledMethodInfo(int functionId, string className, string methodName)
		    : this(className, methodName)
	    {
		    FunctionId = functionId;
	    }
		
		public int FunctionId { get; set; }

	    /// <summary>
        /// Get or set the class name
        /// </summary>
        public string ClassName
	    {
		    get => _className;
		    set
		    {
			    _className = value;
			    _fullName = null;
		    }
	    }

	    /// <summary>
        /// Get or set the method name
        /// </summary>
        public string MethodName
	    {
		    get => _methodName;
		    set
		    {
			    _methodName = value;
			    _fullName = null;
		    }
	    }

	    public string FullName
	    {
		    get
		    {
			    // With ClassName "Orders" and MethodName "Save" this yields "Orders::Save"; a null
			    // name concatenates as empty.
			    return _fullName ?? (_fullName = ClassName + "::" + MethodName);
		    }
	    }

	    public MethodCallSource? Source { get; set; }

	    public override string ToString()
	    {
		    return string.Format("{0}:{1}", FunctionId, FullName);
	    }
	}
}
