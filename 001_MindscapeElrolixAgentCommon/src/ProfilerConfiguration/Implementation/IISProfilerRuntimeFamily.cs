/*
 * Classifies runtime families with fixed numeric values; Unknown, at 0, is the default.
 */
namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;

public enum IISProfilerRuntimeFamily
{
    Unknown = 0,
    Framework = 1,
    CoreClr = 2,
    Unsupported = 3
}
