using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.Utilities;
using Xunit;

namespace Elrolix.Tests.AgentCommon;

public class RegistryEnvironmentTests
{
    [Fact]
    public void UpdateMergesOverExistingVariablesAndKeepsValuesHoldingEquals()
    {
        var key = new FakeKey { Value = new[] { "CONN=Server=x;Db=y", "A=1", "%", "B=2" } };

        new RegistryHelper().UpdateEnvironmentVariables(key, new() { ["A"] = "9", ["B"] = null, ["C"] = "3" });

        Assert.Equal(["CONN=Server=x;Db=y", "A=9", "C=3"], (string[])key.Value);
    }

    [Fact]
    public void UpdateDeletesTheValueWhenNothingIsLeft()
    {
        var key = new FakeKey { Value = new[] { "A=1" } };

        new RegistryHelper().UpdateEnvironmentVariables(key, new() { ["A"] = "" });

        Assert.Null(key.Value);
    }

    /// <summary>
    /// The provider's constructor lists the machine's services, which only works on Windows, so
    /// it is skipped here and only the fields Disable uses are set.
    /// </summary>
    [Fact]
    public void WindowsServiceDisableFailsWhenTheServiceKeyIsMissing()
    {
        var provider = (WindowsServiceConfigurationProvider)RuntimeHelpers.GetUninitializedObject(typeof(WindowsServiceConfigurationProvider));
        var helper = new MissingKeyRegistryHelper();
        SetField(provider, "_registryHelper", helper);
        SetField(provider, "_agentSettingsStore", new AgentSettingsStore(new SettingsFileStore(Path.GetTempPath()), NullLogger<AgentSettingsStore>.Instance, "missing-" + Guid.NewGuid() + ".json"));

        Assert.False(provider.Disable(new DotNetCoreConfiguration("NoSuchService")));
        Assert.False(helper.Updated);
    }

    private static void SetField(object target, string name, object value) =>
        typeof(WindowsServiceConfigurationProvider).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(target, value);

    private sealed class FakeKey : IRegistryKeyWrapper
    {
        public object Value { get; set; }
        public object GetValue(string name, object defaultValue) => Value ?? defaultValue;
        public void SetValue(string name, object value) => Value = value;
        public void DeleteValue(string name) => Value = null;
    }

    private sealed class MissingKeyRegistryHelper : IRegistryHelper
    {
        public bool Updated { get; private set; }
        public RegistryKey GetRegistryKey(string keyPath) => null;
        public object GetRegistryValue(string keyPath, string keyName) => null;
        public Dictionary<string, string> GetEnvironmentVariables(IRegistryKeyWrapper key) => [];
        public void UpdateEnvironmentVariables(IRegistryKeyWrapper key, Dictionary<string, string> environmentVariables) => Updated = true;
    }
}
