/*
 * Builds the same agent configuration but permits exactly one UDP multicast group,
 * TraceMulticastAddressText, so ValidateSecurityBoundary accepts that address and rejects any
 * other. Its logging override also reports the instance ACU value.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common.Logging;

namespace Mindscape.Elrolix.Agent.Common
{
    public class AzureConfiguration : AgentConfiguration
    {
        public const string TraceMulticastAddressText = "239.100.15.215";
        private static readonly IPAddress TraceMulticastAddress =
            IPAddress.Parse(TraceMulticastAddressText);

        public AzureConfiguration(NameValueCollection appSettings, string elrolixClientApiKey = null)
            : base(appSettings, elrolixClientApiKey, TraceMulticastAddress)
        {
        }

        public override void LogConfiguration(ILogger logger)
        {
            base.LogConfiguration(logger);

            int instanceAcus = AzureConfigurationHelper.DetermineInstanceACU();
            logger.LogDebug($"InstanceACU: {instanceAcus}");

            // Takes effect only once LogConfiguration runs. For example, the default 1440 becomes
            // 30, while a configured 20 stays 20.
            FileReceiverMaximumFileAge = Math.Min(FileReceiverMaximumFileAge, 30);
        }
    }
}
