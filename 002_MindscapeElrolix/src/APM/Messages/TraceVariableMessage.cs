/*
 * Typed values for call arguments and return values. Type tags each one, the generic forms add a
 * Value, and the Named forms add a Name.
 */
namespace Mindscape.Elrolix.APM.Messages;

public class TraceVariableMessage
{
    public VariableType Type { get; set; }
}

public class NamedVariableMessage : TraceVariableMessage
{
    public string Name { get; set; }
}

public class TraceVariableMessage<T> : TraceVariableMessage
{
    public T Value { get; set; }
}

/// <summary>
/// This derives from NamedVariableMessage, not from TraceVariableMessage&lt;T&gt;, so a type test
/// against TraceVariableMessage&lt;T&gt; does not match it.
/// </summary>
public class NamedVariableMessage<T> : NamedVariableMessage
{
    public T Value { get; set; }
}
