/*
 * An empty marker interface; SamplingOverride is the shown implementation.
 */
namespace Mindscape.Elrolix.Agent.Common.Model;

public interface ISamplingOverride
{
}
