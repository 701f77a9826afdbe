using Microsoft.Extensions.Logging.Abstractions;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.Providers;
using Xunit;

namespace Elrolix.Tests.AgentCommon;

public class SamplingSettingsTests
{
    [Fact]
    public void FactoryReadsStoredSettingsAndFillsDefaults()
    {
        var configuration = new ProcessConfiguration { SamplingMethod = DataSamplingMethod.Simple, SamplingConfig = "{\"SampleAmount\":3}" };

        var settings = Assert.IsType<SimpleSamplingSettings>(SamplingSettingsFactory.GetInstance().GetSettings(configuration));

        Assert.Equal(3, settings.SampleAmount);
        Assert.Equal(10, settings.SampleBucketSize);
        Assert.IsType<TraceThumbprintSamplingSettings>(SamplingSettingsFactory.GetInstance().GetSettings(null));
    }

    [Fact]
    public void SettingNewSamplingIsReadBackByTheFactory()
    {
        var store = new AgentSettingsStore(new InMemoryFileStore(), NullLogger<AgentSettingsStore>.Instance);
        var configuration = new ProcessConfiguration { SamplingMethod = DataSamplingMethod.Simple };
        SamplingSettingsFactory.GetInstance().GetSettings(configuration);

        var thumbprint = new TraceThumbprintSamplingSettings { SampleAmount = 4, SampleIntervalAmount = 2, SampleIntervalOption = SamplingOption.Hours };
        store.SetSamplingConfiguration(configuration, thumbprint, []);

        var settings = Assert.IsType<TraceThumbprintSamplingSettings>(SamplingSettingsFactory.GetInstance().GetSettings(configuration));
        Assert.Equal((4, 2, SamplingOption.Hours), (settings.SampleAmount, settings.SampleIntervalAmount, settings.SampleIntervalOption));
    }

    private sealed class InMemoryFileStore : ISettingsFileStore
    {
        private readonly Dictionary<string, string> _files = [];
        public bool FileExists(string fileName) => _files.ContainsKey(fileName);
        public string LoadFile(string fileName) => _files.GetValueOrDefault(fileName);
        public void SaveFile(string fileName, string fileContent) => _files[fileName] = fileContent;
    }
}
