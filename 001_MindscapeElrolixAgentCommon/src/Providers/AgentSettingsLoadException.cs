/*
 * An exception type that carries only a message and an optional inner exception, adding no members
 * of its own.
 */
using System;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    public sealed class AgentSettingsLoadException : Exception
    {
        public AgentSettingsLoadException(string message)
            : base(message)
        {
        }

        public AgentSettingsLoadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
