/*
 * Profiled call that adds one integer, QueryId.
 */
namespace Mindscape.Elrolix.APM.Messages.Binary
{
	public class ProfiledQueryCall : ProfiledCall
	{
		public int QueryId { get; set; }
    }
}
