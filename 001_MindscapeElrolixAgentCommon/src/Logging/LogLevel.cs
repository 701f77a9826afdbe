namespace Mindscape.Elrolix.Agent.Common.Logging
{
    /// <summary>
    /// The agent's own log level, read from the LogLevel app setting. Debug also turns on
    /// WriteSourceFiles; Warning is the default.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Information,
        Warning,
        Error
    }
}
