/*
 * Pairs one profiled method call with its method info; ToString defers to MethodInfo, so it throws
 * when MethodInfo is null.
 */
namespace Mindscape.Elrolix.APM.Messages.Binary.Tuples
{
    public class MethodPair
    {
        public ProfiledMethodCall Call { get; set; }
        public ProfiledMethodInfo MethodInfo { get; set; }
        public override string ToString()
        {
            return MethodInfo.ToString();
        }
    }
}
