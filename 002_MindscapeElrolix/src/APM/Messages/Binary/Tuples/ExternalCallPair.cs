/*
 * Holds one profiled external call and its matching call info together as a single mutable pair.
 */
using Mindscape.Elrolix.Agent.Model.WireProtocol;

namespace Mindscape.Elrolix.APM.Messages.Binary.Tuples
{
    public class ExternalCallPair
    {
        public ProfiledExternalCall Call { get; set; }
        public ProfiledExternalCallInfo ExternalCallInfo { get; set; }
    }
}
