/*
 * Tests that VariableInfo survives ToBytes and Parse, both for single typed values and for object
 * variables whose members are themselves variables. In both tests Parse is given the ToBytes
 * output without its first two bytes.
 */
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

        // Parse takes the bytes that follow the first two of ToBytes.
        var back = VariableInfo.Parse(variable.ToBytes()[2..]);

        Assert.Equal(("arg", type, value), (back.Name, back.Type, back.GetValue(0)));
    }

    [Fact]
    public void MembersWithoutValuesKeepTheirClassNameAndLaterMembersTheirPlace()
    {
        var order = new VariableInfo { Name = "order", Type = VariableType.VT_OBJECT, ClassName = "Shop.Order" };
        order.AddValue(new VariableInfo { Name = "customer", Type = VariableType.VT_NULLOBJECT, ClassName = "Shop.Customer" });
        order.AddValue(new VariableInfo { Name = "lines", Type = VariableType.VT_STRUCT, ClassName = "Shop.Lines" });
        // The wire parsers leave a null object without a class name.
        order.AddValue(new VariableInfo { Name = "note", Type = VariableType.VT_NULLOBJECT });
        var id = new VariableInfo { Name = "id", Type = VariableType.VT_INT32 };
        id.AddValue(42);
        order.AddValue(id);

        // An object variable is parsed back with four members: a null object and a struct that
        // carry class names, a null object without one, and an int member.
        var back = VariableInfo.Parse(order.ToBytes()[2..]);

        // Members without values keep their class names, or none.
        Assert.Equal(["customer:Shop.Customer", "lines:Shop.Lines", "note:", "id:"], back.Values.Cast<VariableInfo>().Select(v => $"{v.Name}:{v.ClassName}"));
        // The int member, fourth in order, still holds 42, so the members before it did not shift
        // its place.
        Assert.Equal(42, ((VariableInfo)back.GetValue(3)).GetValue(0));
    }
}
