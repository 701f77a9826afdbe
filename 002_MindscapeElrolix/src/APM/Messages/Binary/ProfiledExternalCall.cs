/*
 * Profiled call that adds one integer, CallId.
 */
using Newtonsoft.Json;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
	public class ProfiledExternalCall : ProfiledCall
	{
		public int CallId { get; set; }
    }
}
