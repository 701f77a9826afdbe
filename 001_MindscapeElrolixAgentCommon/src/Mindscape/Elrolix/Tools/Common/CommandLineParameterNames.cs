/*
 * Holds the constant name of the help command-line parameter.
 */
namespace Mindscape.Elrolix.Tools.Common
{
    internal static class CommandLineParameterNames
    {
        public const string Help = "help";
    }
}
