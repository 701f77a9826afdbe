/*
 * Checks how AgentConfiguration reads a NameValueCollection of app settings: values given are
 * parsed, absent ones fall back to defaults, and a UDP multicast address is accepted in only one
 * combination of configuration type, address and mode.
 */
using System.Collections.Specialized;
using Mindscape.Elrolix.Agent.Common;
using Xunit;
using LogLevel = Mindscape.Elrolix.Agent.Common.Logging.LogLevel;

namespace Elrolix.Tests.AgentCommon;

public class AgentConfigurationTests
{
    [Fact]
    public void ReadsAppSettingsAndFillsDefaults()
    {
        var configuration = new AgentConfiguration(new NameValueCollection
        {
            ["TraceTcpListeningPort"] = "3000",
            ["NetworkTransmissionMode"] = "Tcp,Bogus",
            ["LogLevel"] = "Debug",
            ["CustomSettings"] = "A=1;b",
            ["BlacklistDirectoryPath"] = "/tmp/blacklists"
        });

        Assert.Equal(3000, configuration.TraceTcpListeningPort);
        Assert.Equal(2799, configuration.TraceUdpListeningPort);
        Assert.Equal(NetworkTransmissionMode.Tcp, configuration.NetworkTransmissionMode);
        Assert.Equal(LogLevel.Debug, configuration.LogLevel);
        Assert.True(configuration.WriteSourceFiles);
        Assert.Equal("1", configuration.GetCustomSetting("a"));
        Assert.Equal("/tmp/blacklists", ((IAgentConfiguration)configuration).BlacklistDirectoryPath);
        // An empty collection gives Udp and Tcp together, the default mode.
        Assert.Equal(NetworkTransmissionMode.Udp | NetworkTransmissionMode.Tcp,
            new AgentConfiguration(new NameValueCollection()).NetworkTransmissionMode);
    }

    [Theory]
    [InlineData(false, "239.100.15.215", "Udp", false)]
    [InlineData(true, "239.100.15.215", "Udp", true)]
    [InlineData(true, "239.100.15.215", "Tcp", false)]
    [InlineData(true, "239.1.1.1", "Udp", false)]
    public void MulticastAddressIsAllowedOnlyForAzureGroupOverUdp(bool azure, string address, string mode, bool allowed)
    {
        var settings = new NameValueCollection { ["TraceUdpMulticastAddress"] = address, ["NetworkTransmissionMode"] = mode };

        // Record.Exception returns null when the constructor succeeds, so allowed is matched
        // against whether construction threw; only AzureConfiguration with the first address and
        // Udp passes.
        var exception = Record.Exception(() => azure ? new AzureConfiguration(settings) : new AgentConfiguration(settings));

        Assert.Equal(allowed, exception == null);
        if (!allowed)
        {
            Assert.IsType<InvalidOperationException>(exception);
        }
    }
}
