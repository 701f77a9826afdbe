/*
 * Checks how a blacklist file path is derived from an API key: a key that normalizes maps to an
 * owned file directly under the configured blacklist folder, and unusable keys are rejected with
 * ArgumentException.
 */
using System.Collections.Specialized;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Utilities;
using Xunit;

namespace Elrolix.Tests.AgentCommon;

public class BlacklistTests
{
    private const string Key = "AAECAwQFBgcICQoLDA0ODw==";

    [Fact]
    public void ValidKeyGetsAnOwnedFileUnderTheBlacklistFolder()
    {
        var configuration = new AgentConfiguration(new NameValueCollection { ["BlacklistDirectoryPath"] = "/data/blacklist" });

        // TryNormalize strips the surrounding spaces, so the normalized key and the raw Key yield
        // the same path.
        Assert.True(ApiKeyValidation.TryNormalize(" " + Key + " ", out var normalized));
        var path = BlacklistUtils.GetBlacklistFilePath(configuration, normalized);

        Assert.Equal("/data/blacklist", Path.GetDirectoryName(path));
        Assert.True(BlacklistUtils.IsOwnedBlacklistFileName(Path.GetFileName(path)));
        Assert.Equal(path, BlacklistUtils.GetBlacklistFilePath(configuration, Key));
    }

    [Theory]
    [InlineData(" " + Key)]
    [InlineData("AAECAwQFBgcICQoLDA0O")]
    [InlineData("not base64!")]
    [InlineData(null)]
    public void UnusableKeysAreRejected(string key)
    {
        Assert.Throws<ArgumentException>(() => BlacklistUtils.GetBlacklistFileName(key));
    }
}
