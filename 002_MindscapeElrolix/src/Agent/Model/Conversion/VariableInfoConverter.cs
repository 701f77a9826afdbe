/*
 * Copies a wire-protocol variable tree into the binary model: the name, class, type and
 * type-argument fields, then each value in order.
 */
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Model.Conversion;

/// <summary>
/// Converts the WireProtocol VariableInfo to the Binary VariableInfo.
/// </summary>
public static class VariableInfoConverter
{
    /// <summary>
    /// Converts a WireProtocol.VariableInfo to a Binary.VariableInfo.
    /// </summary>
    public static VariableInfo? ConvertToBinary(WireProtocol.VariableInfo? source)
    {
        if (source == null)
            return null;

        var target = new VariableInfo
        {
            Name = source.Name,
            ClassName = source.ClassName,
            Type = source.Type,
            TypeArgument = source.TypeArgument,
        };

        for (var i = 0; i < source.ValueCount; i++)
        {
            var value = source.GetValue(i);
            // Nested variables are converted recursively; other values are added as the same
            // object references.
            if (value is WireProtocol.VariableInfo nested)
            {
                target.AddValue(ConvertToBinary(nested)!);
            }
            else
            {
                target.AddValue(value);
            }
        }

        return target;
    }
}
