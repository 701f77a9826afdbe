using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Xunit;

namespace Elrolix.Tests.MindscapeElrolix;

public class VariableInfoTests
{
    [Theory]
    [InlineData(VariableType.VT_INT32, 42)]
    [InlineData(VariableType.VT_STRING, "text")]
    [InlineData(VariableType.VT_LARGESTRING, "a large string")]
    public void TypedValueSurvivesBytesAndBack(VariableType type, object value)
    {
        var variable = new VariableInfo { Name = "arg", Type = type };
        variable.AddValue(value);

        var back = VariableInfo.Parse(variable.ToBytes()[2..]);

        Assert.Equal(("arg", type, value), (back.Name, back.Type, back.GetValue(0)));
    }
}
