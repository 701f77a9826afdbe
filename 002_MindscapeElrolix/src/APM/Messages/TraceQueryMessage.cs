/*
 * Describes one query: its provider, host, raw and wildcarded command text, and parameters.
 */
using System.Collections.Generic;

namespace Mindscape.Elrolix.APM.Messages;

public class TraceQueryMessage
{
    public string Provider { get; set; }
    public int Id { get; set; }
    public string Host { get; set; }
    public string CommandText { get; set; }
    public string WildcardedCommandText { get; set; }
    /// <summary>
    /// The private setter and the constructor keep Parameters non-null. Callers add entries instead
    /// of replacing the dictionary.
    /// </summary>
    public Dictionary<string, string> Parameters { get; private set; }
    public TraceQueryMessage()
    {
        Parameters = [];
    }

    /// <summary>
    /// Newtonsoft.Json calls this by naming pattern, so an empty Parameters dictionary is left out
    /// of the JSON.
    /// </summary>
    public bool ShouldSerializeParameters()
    {
        return Parameters.Count > 0;
    }
}
