/*
 * Lists the four states a status check can report; Checking is the zero default.
 */
namespace Elrolix.Agent.Common.Diagnostics
{
    public enum AgentStatusCheckStatus
    {
        Checking,
        Good,
        Bad,
        Warning
    }
}
