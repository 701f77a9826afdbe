using System;

namespace Mindscape.Elrolix.Agent.Common
{
    /// <summary>
    /// How traces reach the agent. Flags, so "Udp,Tcp" combines; Invalid (0) means nothing was
    /// parsed.
    /// </summary>
    [Flags]
    public enum NetworkTransmissionMode
    {
        Invalid = 0,
        Udp = 1,
        Tcp = 2
    }
}
