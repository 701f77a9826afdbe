/*
 * Lists sampling units, traces or seconds, minutes and hours; Traces is the zero default.
 */
namespace Mindscape.Elrolix.Agent.Common.Model
{
    public enum SamplingOption
    {
        Traces,
        Seconds,
        Minutes,
        Hours
    }
}
