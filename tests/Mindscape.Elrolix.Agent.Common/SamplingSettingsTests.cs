/*
 * Checks SamplingSettingsFactory, which turns a stored ProcessConfiguration into simple or
 * trace-thumbprint settings, fills unset fields with defaults and falls back to trace-thumbprint
 * when there is no configuration. The second test writes both kinds through
 * AgentSettingsStore.SetSamplingConfiguration, saves, and reads them back with a fresh store on
 * the same folder.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;
using Xunit;

namespace Elrolix.Tests.AgentCommon;

public class SamplingSettingsTests
{
    [Fact]
    public void FactoryReadsStoredSettingsAndFillsDefaults()
    {
        // The stored JSON sets only SampleAmount, so SampleBucketSize comes out as the default of
        // 10.
        var configuration = new ProcessConfiguration { SamplingMethod = DataSamplingMethod.Simple, SamplingConfig = "{\"SampleAmount\":3}" };

        var settings = Assert.IsType<SimpleSamplingSettings>(SamplingSettingsFactory.GetInstance().GetSettings(configuration));

        Assert.Equal(3, settings.SampleAmount);
        Assert.Equal(10, settings.SampleBucketSize);
        // A null configuration yields trace-thumbprint settings.
        Assert.IsType<TraceThumbprintSamplingSettings>(SamplingSettingsFactory.GetInstance().GetSettings(null));
    }

    [Fact]
    public void SamplingOfBothMethodsIsReadBackFromTheSavedFile()
    {
        var root = Directory.CreateTempSubdirectory("agent-sampling-").FullName;
        try
        {
            var store = new AgentSettingsStore(new SettingsFileStore(root), NullLogger<AgentSettingsStore>.Instance);
            store.SetConfiguration(ProcessType.DotNetCore, new DotNetCoreConfiguration("Simple"));
            store.SetConfiguration(ProcessType.DotNetCore, new DotNetCoreConfiguration("Thumbprint"));
            // A new configuration with no sampling set reads as trace-thumbprint, the same
            // fallback as null.
            Assert.IsType<TraceThumbprintSamplingSettings>(Read(store, "Simple"));
            store.SetSamplingConfiguration(store.GetConfiguration(ProcessType.DotNetCore, "Simple"), new SimpleSamplingSettings { SampleAmount = 3, SampleBucketSize = 20 }, []);
            Assert.IsType<SimpleSamplingSettings>(Read(store, "Simple"));
            store.SetSamplingConfiguration(store.GetConfiguration(ProcessType.DotNetCore, "Thumbprint"),
                new TraceThumbprintSamplingSettings { SampleAmount = 4, SampleIntervalAmount = 2, SampleIntervalOption = SamplingOption.Hours }, []);
            // Reading through a new store after saving shows that both methods and every field
            // survive the file, not just the in-memory entries.
            store.SaveChanges();

            var reloaded = new AgentSettingsStore(new SettingsFileStore(root), NullLogger<AgentSettingsStore>.Instance);
            var simple = Assert.IsType<SimpleSamplingSettings>(Read(reloaded, "Simple"));
            var thumbprint = Assert.IsType<TraceThumbprintSamplingSettings>(Read(reloaded, "Thumbprint"));
            Assert.Equal((3, 20), (simple.SampleAmount, simple.SampleBucketSize));
            Assert.Equal((4, 2, SamplingOption.Hours), (thumbprint.SampleAmount, thumbprint.SampleIntervalAmount, thumbprint.SampleIntervalOption));
        }
        finally
        {
            // The folder is created inside the test, so finally removes it even when an assertion
            // fails.
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Fetches a DotNetCore configuration by identifier and runs it through the same factory as the
    /// first test.
    /// </summary>
    private static ISamplingSettings Read(AgentSettingsStore store, string identifier) =>
        SamplingSettingsFactory.GetInstance().GetSettings(store.GetConfiguration(ProcessType.DotNetCore, identifier));
}
