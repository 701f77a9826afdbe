/*
 * Profiled call carrying an exception id, a correlation id and an instance id.
 */
using Newtonsoft.Json;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
    public class ProfiledExceptionCall : ProfiledCall, IProfiledCallWithInstanceId
    {
        public ulong InstanceId { get; set; }
        public int ExceptionId { get; set; }
        public string CorrelationId { get; set; }
    }
}
