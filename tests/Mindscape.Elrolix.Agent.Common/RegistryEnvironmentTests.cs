/*
 * Checks RegistryHelper.UpdateEnvironmentVariables on a multi-string of NAME=value entries, held
 * by an in-memory key.
 */
using Mindscape.Elrolix.Agent.Common.Utilities;
using Xunit;

namespace Elrolix.Tests.AgentCommon;

public class RegistryEnvironmentTests
{
    [Fact]
    public void UpdateMergesOverExistingVariablesAndKeepsValuesHoldingEquals()
    {
        var key = new FakeKey { Value = new[] { "CONN=Server=x;Db=y", "A=1", "%", "B=2" } };

        // A is replaced, a null B is removed and C is appended; CONN keeps everything after its
        // first equals sign, and the % entry is absent from the result.
        new RegistryHelper().UpdateEnvironmentVariables(key, new() { ["A"] = "9", ["B"] = null, ["C"] = "3" });

        Assert.Equal(["CONN=Server=x;Db=y", "A=9", "C=3"], (string[])key.Value);
    }

    [Fact]
    public void UpdateDeletesTheValueWhenNothingIsLeft()
    {
        var key = new FakeKey { Value = new[] { "A=1" } };

        // An empty value removes A, and with no entries left the whole value is deleted rather
        // than written empty.
        new RegistryHelper().UpdateEnvironmentVariables(key, new() { ["A"] = "" });

        Assert.Null(key.Value);
    }

    /// <summary>
    /// Keeps one value in a single property and ignores the value name.
    /// </summary>
    private sealed class FakeKey : IRegistryKeyWrapper
    {
        public object Value { get; set; }
        public object GetValue(string name, object defaultValue) => Value ?? defaultValue;
        public void SetValue(string name, object value) => Value = value;
        public void DeleteValue(string name) => Value = null;
    }
}
