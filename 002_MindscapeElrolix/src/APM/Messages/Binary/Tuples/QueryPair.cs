/*
 * Pairs one profiled query call with its matching query info.
 */
namespace Mindscape.Elrolix.APM.Messages.Binary.Tuples
{
    public class QueryPair
    {
        public ProfiledQueryCall Call { get; set; }
        public ProfiledQueryInfo QueryInfo { get; set; }
    }
}
