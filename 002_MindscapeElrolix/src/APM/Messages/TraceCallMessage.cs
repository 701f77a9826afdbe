/*
 * Describes one node of a serialized call tree: one call, with its timings, arguments, exceptions
 * and nested child calls. Newtonsoft.Json keeps the JSON small in two ways. Scalar properties
 * marked IgnoreAndPopulate are left out when they hold their default value. The three lists are
 * left out when empty, through the ShouldSerialize methods. Subclasses reset Type in their own
 * constructors. Those run after this one, so the Method set here is only the default for plain
 * calls.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Mindscape.Elrolix.APM.Messages;

public class TraceCallMessage
{
    /// <summary>
    /// The lists start empty rather than null, because the ShouldSerialize methods below read Count
    /// without a null check.
    /// </summary>
    public TraceCallMessage()
    {
        Arguments = [];
        Children = [];
        Exceptions = [];
        Type = TraceCallType.Method;
    }

    public int Id { get; set; }
    public TraceCallType Type { get; set; }

    /// <summary>
    /// IgnoreAndPopulate omits the value when it is 0 or null on write. On read, a missing value is
    /// filled with that default, so a zero InstanceId round-trips as an absent field.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
    public ulong InstanceId { get; set; }
    
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
    public string MethodName { get; set; }
    
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
    public string ClassName { get; set; }
    
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
    public int ErrorCount { get; set; }

    public List<TraceVariableMessage> Arguments { get; set; }
    public List<TraceExceptionMessage> Exceptions { get; set; }

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
    public TraceVariableMessage ReturnValue { get; set; }

    public long Offset { get; set; }
    public long TimeInMicroseconds { get; set; }
    
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
    public long TimeInMicrosecondsExcludingChildren { get; set; }
    
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
    public long ProcessingTimeInMicroseconds { get; set; }
    
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
    public long MinTimeInMicroseconds { get; set; }
    
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
    public long MaxTimeInMicroseconds { get; set; }
    
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
    public int InstanceCount { get; set; }


    public List<TraceCallMessage> Children { get; set; }

    /// <summary>
    /// Newtonsoft.Json finds this method by its "ShouldSerialize" + property name pattern.
    /// Returning false drops the Arguments property from the output, so an empty list writes
    /// nothing.
    /// </summary>
    public bool ShouldSerializeArguments()
    {
        return Arguments.Count > 0;
    }

    public bool ShouldSerializeExceptions()
    {
        return Exceptions.Count > 0;
    }

    public bool ShouldSerializeChildren()
    {
        return Children.Count > 0;
    }
}
