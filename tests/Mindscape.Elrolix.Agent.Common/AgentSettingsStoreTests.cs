/*
 * Exercises AgentSettingsStore over a SettingsFileStore in a temporary folder that Dispose
 * removes. Settings saved by one store are read back by a fresh store on the same folder, and
 * Reload picks up or rejects edits made to agent-configuration.json outside the store. xUnit
 * builds a new instance for each test, so each test gets its own folder.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;
using Xunit;

namespace Elrolix.Tests.AgentCommon;

public sealed class AgentSettingsStoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("agent-settings-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private AgentSettingsStore NewStore() => new(new SettingsFileStore(_root), NullLogger<AgentSettingsStore>.Instance);

    [Fact]
    public void SavedSettingsRoundTripThroughTheFileApartFromSameNamedEntriesOfOtherTypes()
    {
        var store = NewStore();
        // The same identifier under IIS and DotNetCore must stay two separate entries; the
        // assertions below check that each keeps its own API key.
        store.SetConfiguration(ProcessType.IIS, new DotNetCoreConfiguration("MyApp") { ApiKey = "key-0" });
        store.SetConfiguration(ProcessType.DotNetCore, new DotNetCoreConfiguration("MyApp") { ApiKey = "key-1", StartupPeriod = 5 });
        store.SetEnabled(ProcessType.DotNetCore, "MyApp", true);
        store.SetSuspendedStatus(ProcessType.DotNetCore, "MyApp", true);
        var stored = store.GetConfiguration(ProcessType.DotNetCore, "MyApp");
        // The blacklist given as a, +b comes back as +b, a, not in the order given.
        store.SetUserDefinedBlacklist(stored, ["a", "+b"]);
        // The reloaded store shares only the folder with this one, so whatever it sees comes
        // through the file written here.
        store.SaveChanges();

        var reloaded = NewStore();
        var configuration = reloaded.GetConfigurationByApiKey("key-1");

        // AgentId is persisted too, so the reloaded store keeps the same identity.
        Assert.Equal(store.AgentId, reloaded.AgentId);
        Assert.Equal("MyApp", configuration.Identifier);
        Assert.True(configuration.Enabled);
        Assert.True(reloaded.IsSuspended(ProcessType.DotNetCore, "MyApp"));
        Assert.False(reloaded.IsSuspended(ProcessType.IIS, "MyApp"));
        Assert.Equal("key-0", reloaded.GetConfiguration(ProcessType.IIS, "MyApp").ApiKey);
        Assert.Equal("key-1", reloaded.GetConfiguration(ProcessType.DotNetCore, "MyApp").ApiKey);
        Assert.Equal(5, configuration.StartupPeriod);
        Assert.Equal(["+b", "a"], configuration.UserDefinedBlacklist);
    }

    [Fact]
    public void ReloadAnnouncesOutsideChangesAndRejectsBadFiles()
    {
        var store = NewStore();
        store.DefaultApiKey = " default ";
        var changed = 0;
        store.SettingsChanged += (_, _) => changed++;

        // A reload with no outside change raises no SettingsChanged event.
        store.Reload();
        Assert.Equal(0, changed);

        // The hand-written file changes DefaultApiKey, so the event fires once and the value
        // follows the file.
        File.WriteAllText(Path.Combine(_root, "agent-configuration.json"), "{\"DefaultApiKey\":\"other\",\"ApiKeyConfiguration\":[]}");
        store.Reload();
        Assert.Equal(1, changed);
        Assert.Equal("other", store.DefaultApiKey);

        // Malformed JSON throws AgentSettingsLoadException and keeps the settings loaded before,
        // so DefaultApiKey stays other.
        File.WriteAllText(Path.Combine(_root, "agent-configuration.json"), "{not json");
        Assert.Throws<AgentSettingsLoadException>(store.Reload);
        Assert.Equal("other", store.DefaultApiKey);
    }
}
