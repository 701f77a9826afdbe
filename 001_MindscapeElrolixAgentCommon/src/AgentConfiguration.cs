/*
 * Reads agent settings from a NameValueCollection in the constructor and exposes them as
 * properties. Nearly every key falls back to a fixed default when it is missing or does not parse;
 * the multicast address is the exception and throws on bad text. After reading every value, the
 * constructor creates the trace folder if it is missing and then calls ValidateSecurityBoundary,
 * which depends on NetworkTransmissionMode being fully resolved first. Later changes raise events
 * only through SetLogLevel, SetTraceFolder and the CustomSettings setter; assigning LogLevel or
 * TraceFolder directly raises nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix4Net;
using LogLevel = Mindscape.Elrolix.Agent.Common.Logging.LogLevel;

namespace Mindscape.Elrolix.Agent.Common
{
    public class AgentConfiguration : IAgentConfiguration, IAgentPathConfiguration
    {
        public event EventHandler LogLevelChanged;
        public event EventHandler TraceFolderChanged;
        public event EventHandler CustomSettingsChanged;

        /// <summary>
        /// Holds the lower-cased keys parsed from CustomSettings. It is rebuilt from scratch on
        /// every assignment of that property, and HasCustomSetting and GetCustomSetting read from
        /// it.
        /// </summary>
        private readonly Dictionary<string, string> _customSettingsValues = new Dictionary<string, string>();

        public string ElrolixClientApiKey { get; protected set; } = string.Empty;

        public string DefaultApiKey { get; set; }

        public string ApiEndpoint { get; set; } = string.Empty;

        public int TraceTcpListeningPort { get; protected set; }

        public int TraceUdpListeningPort { get; set; }

        public string DebugEndpoint { get; protected set; } = string.Empty;

        public int AgentManagementListeningPort { get; set; }

        public TimeSpan PollForMessagesInterval { get; protected set; }

        public int PostProcessingThreads { get; protected set; }

        public int ThreadProcessingThreads { get; protected set; }

        public int MicrosecondThreshold { get; protected set; }

        public int MaxArchivedLogFiles { get; protected set; }

        public LogLevel LogLevel { get; set; }

        public string LogDirectoryPath { get; protected set; } = string.Empty;

        public string SettingsDirectoryPath { get; protected set; } = string.Empty;

        public string BlacklistDirectoryPath { get; protected set; } = string.Empty;

        public string ProfilerCommandStreamFilePath { get; protected set; } = string.Empty;

        public string TraceFolder { get; set; }

        public string LocalInboundTraceFolder { get; set; }

        public int MaximumTraceCallCount { get; internal set; }

        public int MaximumTraceDurationMinutes { get; internal set; }

        public int MaximumActiveTraceBuilders { get; protected set; }

        /// <summary>In Seconds</summary>
        public int LongRunningTraceCleanupFrequencySeconds { get; protected set; }

        public bool LogErrorsToElrolix { get; protected set; }

        public NetworkTransmissionMode NetworkTransmissionMode { get; set; }

        public int MaximumTracesPerApiBatch { get; set; }

        public int MaximumInternalQueueLength { get; protected set; }

        public int MaximumProcessingQueueLength { get; protected set; }

        public string AWSMetadataHost
        {
            get { return "169.254.169.254"; }
        }

        public string AzureMetadataHost
        {
            get { return "169.254.169.254"; }
        }

        public bool WriteSourceFiles { get; protected set; }

        public bool DiscardTerminatedTraces { get; protected set; }

        public bool LiveBlacklistingEnabled { get; protected set; }

        public int QuickMethodDurationMicroseconds { get; protected set; }

        public int QuickMethodCounter { get; protected set; }

        /// <summary>In Minutes</summary>
        public int FileReceiverMaximumFileAge { get; protected set; }

        /// <summary>
        /// The only multicast address TraceUdpMulticastAddress may hold, set once by the protected
        /// constructor. It is null when the object is built through the public constructors.
        /// </summary>
        private readonly IPAddress _allowedTraceUdpMulticastAddress;

        public IPAddress TraceUdpMulticastAddress { get; set; }

        private string _customSettings;

        /// <summary>
        /// Reads no settings, so every property keeps its type default or initializer,
        /// CustomSettings stays null and ValidateSecurityBoundary is not run.
        /// </summary>
        public AgentConfiguration()
        {
        }

        /// <summary>
        /// Passes no allowed multicast address, so any configured TraceUdpMulticastAddress makes
        /// this constructor throw.
        /// </summary>
        public AgentConfiguration(NameValueCollection appSettings, string elrolixClientApiKey = null)
            : this(appSettings, elrolixClientApiKey, null)
        {
        }

        /// <summary>
        /// A derived type supplies the one multicast address it permits; AzureConfiguration passes
        /// its fixed group here.
        /// </summary>
        protected AgentConfiguration(
            NameValueCollection appSettings,
            string elrolixClientApiKey,
            IPAddress allowedTraceUdpMulticastAddress)
        {
            _allowedTraceUdpMulticastAddress = allowedTraceUdpMulticastAddress;

            // A null key becomes empty so the LogErrorsToElrolix check below can test for emptiness
            // alone.
            ElrolixClientApiKey = elrolixClientApiKey?.Trim() ?? string.Empty;
            ApiEndpoint = appSettings["ApiEndpoint"] ?? "https://api2.elrolix.com";
            DebugEndpoint = appSettings["DebugEndpoint"] ?? "http://127.0.0.1:2788/";
            DefaultApiKey = appSettings["DefaultApiKey"]?.Trim();

            TraceFolder = appSettings["TraceFolder"];
            LocalInboundTraceFolder = appSettings["LocalInboundTraceFolder"];
            TraceTcpListeningPort = ParseInt(appSettings["TraceTcpListeningPort"], 2799);
            TraceUdpListeningPort = ParseInt(appSettings["TraceUdpListeningPort"], 2799);
            // Unlike the other settings, unparsable text throws InvalidOperationException instead
            // of falling back. Blank or missing text gives null, which ValidateSecurityBoundary
            // accepts without further checks.
            TraceUdpMulticastAddress = ParseOptionalIPAddress(
                appSettings["TraceUdpMulticastAddress"],
                nameof(TraceUdpMulticastAddress));
            AgentManagementListeningPort = ParseInt(appSettings["AgentManagementListeningPort"], 2790);
            // TimeSpan.TryParse reads "00:05:00" as five minutes but a bare "5" as five days;
            // unparsable text gives ten minutes.
            PollForMessagesInterval = ParseTimeSpan(appSettings["PollForMessagesInterval"], TimeSpan.FromMinutes(10));
            PostProcessingThreads = ParseInt(appSettings["PostProcessingThreads"], 2);
            ThreadProcessingThreads = ParseInt(appSettings["ThreadProcessingThreads"], 2);
            MicrosecondThreshold = ParseInt(appSettings["MicrosecondThreshold"], 0);
            MaxArchivedLogFiles = ParseInt(appSettings["MaxArchivedLogFiles"], 10);
            MaximumTraceCallCount = ParseInt(appSettings["MaximumTraceCallCount"], 10000);
            MaximumTraceDurationMinutes = ParseInt(appSettings["MaximumTraceDurationMinutes"], 10);
            MaximumActiveTraceBuilders = ParseInt(appSettings["MaximumActiveTraceBuilders"], int.MaxValue);
            LongRunningTraceCleanupFrequencySeconds = ParseInt(appSettings["LongRunningTraceCleanupFrequencySeconds"], 60);

            // Both conditions must hold, so a "true" setting is ignored when no client API key was
            // given.
            LogErrorsToElrolix = !string.IsNullOrEmpty(ElrolixClientApiKey) && ParseBoolean(appSettings["LogErrorsToElrolix"], false);

            // The generic Enum.TryParse is case-sensitive and also accepts numeric strings;
            // anything else gives Warning.
            LogLevel = ParseEnum(appSettings["LogLevel"], LogLevel.Warning);

            CustomSettings = appSettings["CustomSettings"] ?? "";

            // CommonApplicationData is the machine-wide application data folder; each path below
            // falls back to a subfolder of its Elrolix folder.
            string appDataCommonFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            ProfilerCommandStreamFilePath = appSettings["ProfilerCommandStreamFilePath"] ?? Path.Combine(appDataCommonFolder, "Elrolix", "CommandStream");
            LogDirectoryPath = appSettings["LogDirectoryPath"] ?? Path.Combine(appDataCommonFolder, "Elrolix", "AgentLogs");
            BlacklistDirectoryPath = appSettings["BlacklistDirectoryPath"] ?? Path.Combine(appDataCommonFolder, "Elrolix", "Blacklist");
            SettingsDirectoryPath = appSettings["SettingsDirectoryPath"] ?? Path.Combine(appDataCommonFolder, "Elrolix", "AgentSettings");
            MaximumTracesPerApiBatch = ParseInt(appSettings["MaximumTracesPerApiBatch"], 64);
            MaximumInternalQueueLength = ParseInt(appSettings["MaximumInternalQueueLength"], 25000);
            MaximumProcessingQueueLength = ParseInt(appSettings["MaximumProcessingQueueLength"], 1000000);
            // Debug logging turns source files on whatever the WriteSourceFiles setting says; this
            // is decided once, here.
            WriteSourceFiles = LogLevel == LogLevel.Debug || ParseBoolean(appSettings["WriteSourceFiles"], false);
            DiscardTerminatedTraces = ParseBoolean(appSettings["DiscardTerminatedTraces"], true);

            // Starting from Invalid lets the check below see that no recognised mode was
            // configured and fall back to both UDP and TCP.
            NetworkTransmissionMode = NetworkTransmissionMode.Invalid;
            ConfigureNetworkTransmissionMode(appSettings["NetworkTransmissionMode"]);
            if (NetworkTransmissionMode == NetworkTransmissionMode.Invalid) {
                NetworkTransmissionMode = NetworkTransmissionMode.Udp | NetworkTransmissionMode.Tcp;
            }

            LiveBlacklistingEnabled = ParseBoolean(appSettings["LiveBlacklistingEnabled"], true);

            QuickMethodDurationMicroseconds = ParseInt(appSettings["QuickMethodDurationMicroseconds"], 100);

            QuickMethodCounter = ParseInt(appSettings["QuickMethodCounter"], 10);

            // The default of 1440 minutes is one day.
            FileReceiverMaximumFileAge = ParseInt(appSettings["FileReceiverMaximumFileAge"], 1440);

            // Only IOException is caught; a failure here is reported to Elrolix when allowed and
            // otherwise ignored, and construction goes on.
            try {
                if (!string.IsNullOrEmpty(TraceFolder) && !Directory.Exists(TraceFolder)) {
                    Directory.CreateDirectory(TraceFolder);
                }
            } catch (IOException exception) {
                if (LogErrorsToElrolix) {
                    // Builds a new client from the trimmed client key just for this single report.
                    ElrolixClient client = new ElrolixClient(new ElrolixSettings() { ApiKey = ElrolixClientApiKey });
                    client.SendInBackground(exception, null, null);
                }
            }

            // Runs last so it sees the final transmission mode, including the UDP-and-TCP
            // fallback. A disallowed multicast address therefore makes the constructor throw.
            ValidateSecurityBoundary();
        }

        /// <summary>
        /// Because it is public, it can be run again after the settable TraceUdpMulticastAddress or
        /// NetworkTransmissionMode changes. A configured address must equal the allowed one and UDP
        /// must be on. For example, mode Tcp alone with the allowed address still throws.
        /// </summary>
        public void ValidateSecurityBoundary()
        {
            if (TraceUdpMulticastAddress == null) {
                return;
            }

            if (_allowedTraceUdpMulticastAddress == null
                || !TraceUdpMulticastAddress.Equals(_allowedTraceUdpMulticastAddress)) {
                throw new InvalidOperationException(
                    "TraceUdpMulticastAddress is permitted only for the Azure App Service multicast group.");
            }

            if (!NetworkTransmissionMode.HasFlag(NetworkTransmissionMode.Udp)) {
                throw new InvalidOperationException(
                    "TraceUdpMulticastAddress requires UDP trace ingestion.");
            }
        }

        /// <summary>
        /// Leaves the property untouched when the value is null or empty, so the constructor's
        /// Invalid start value remains and triggers the fallback. For example, "Udp,Bogus" ORs in
        /// Udp and skips Bogus; if no part parses, the mode stays Invalid.
        /// </summary>
        private void ConfigureNetworkTransmissionMode(string value)
        {
            if (string.IsNullOrEmpty(value)) {
                return;
            }
            if (!value.Contains(",")) {
                NetworkTransmissionMode = ParseEnum(value, NetworkTransmissionMode.Invalid);
            } else {
                string[] values = value.Split(',');
                foreach (string singleValue in values) {
                    NetworkTransmissionMode transmissionMode = ParseEnum(singleValue, NetworkTransmissionMode.Invalid);
                    if (transmissionMode != NetworkTransmissionMode.Invalid) {
                        NetworkTransmissionMode |= transmissionMode;
                    }
                }
            }
        }

        /// <summary>
        /// Raises LogLevelChanged only when the level actually differs.
        /// </summary>
        public void SetLogLevel(LogLevel logLevel)
        {
            if (LogLevel != logLevel) {
                LogLevel = logLevel;
                if (LogLevelChanged != null) {
                    LogLevelChanged(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Raises TraceFolderChanged only on a real change. Unlike the constructor, it does not
        /// create the folder.
        /// </summary>
        public void SetTraceFolder(string traceFolder)
        {
            if (TraceFolder != traceFolder) {
                TraceFolder = traceFolder;
                if (TraceFolderChanged != null) {
                    TraceFolderChanged(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Every assignment replaces the whole lookup and raises CustomSettingsChanged, even when
        /// the new string equals the old one. Entries are split on ';'. For example, "Foo=1;Bar"
        /// yields foo→"1" and bar→"Bar", because an entry without '=' maps to itself. A key
        /// repeated in the string makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public string CustomSettings
        {
            get
            {
                return _customSettings;
            }
            set
            {
                _customSettings = value;
                _customSettingsValues.Clear();
                if (_customSettings != null) {
                    var splitSettings = _customSettings.Split(';');
                    foreach (var setting in splitSettings) {
                        if (setting.Contains("=")) {
                            var split = setting.Split('=');
                            _customSettingsValues.Add(split[0].ToLowerInvariant(), split[1]);
                        } else {
                            _customSettingsValues.Add(setting.ToLowerInvariant(), setting);
                        }
                    }
                }
                CustomSettingsChanged?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Lower-cases the key with the invariant culture, matching how keys were stored, so
        /// lookups ignore case; a null key throws.
        /// </summary>
        public bool HasCustomSetting(string key)
        {
            return _customSettingsValues.ContainsKey(key.ToLowerInvariant());
        }

        /// <summary>
        /// Returns null when the key is absent. For a bare entry such as "Bar", the value returned
        /// is the entry's original-cased text.
        /// </summary>
        public string GetCustomSetting(string key)
        {
            if (_customSettingsValues.ContainsKey(key.ToLowerInvariant())) {
                return _customSettingsValues[key.ToLowerInvariant()];
            }
            return null;
        }

        public bool UseLegacyProcessor { get; set; }

        /// <summary>
        /// int.TryParse uses the current culture; null, non-numeric or out-of-range text all give
        /// the default.
        /// </summary>
        protected int ParseInt(string setting, int defaultValue)
        {
            int result;
            if (!int.TryParse(setting, out result)) {
                return defaultValue;
            } else {
                return result;
            }
        }

        /// <summary>
        /// bool.TryParse accepts only "true" or "false" in any case, so "1" or "yes" gives the
        /// default.
        /// </summary>
        protected bool ParseBoolean(string setting, bool defaultValue)
        {
            bool result;
            if (!bool.TryParse(setting, out result)) {
                return defaultValue;
            } else {
                return result;
            }
        }

        protected T ParseEnum<T>(string setting, T defaultValue) where T : struct
        {
            T result;
            if (!Enum.TryParse(setting, out result)) {
                return defaultValue;
            } else {
                return result;
            }
        }

        protected TimeSpan ParseTimeSpan(string setting, TimeSpan defaultValue)
        {
            TimeSpan result;
            if (!TimeSpan.TryParse(setting, out result)) {
                return defaultValue;
            } else {
                return result;
            }
        }

        /// <summary>
        /// Blank text means unset and returns null. Any other text must parse, or construction
        /// fails with a message naming the setting.
        /// </summary>
        private static IPAddress ParseOptionalIPAddress(string setting, string settingName)
        {
            if (string.IsNullOrWhiteSpace(setting)) {
                return null;
            }

            if (IPAddress.TryParse(setting, out IPAddress result)) {
                return result;
            }

            throw new InvalidOperationException(settingName + " is not a valid IP address.");
        }

        /// <summary>
        /// Logs at Debug level only, so nothing appears unless the logger enables Debug.
        /// AzureConfiguration calls this first and then adds its own lines.
        /// </summary>
        public virtual void LogConfiguration(ILogger logger)
        {
            // Start by logging the configuration, then log anything that is overriden later
            logger.LogDebug("Configured application settings:");
            logger.LogDebug($"ApiEndpoint: {ApiEndpoint}");
            logger.LogDebug($"{nameof(NetworkTransmissionMode)}: {NetworkTransmissionMode}");
            logger.LogDebug($"{nameof(TraceTcpListeningPort)}: {TraceTcpListeningPort}");
            logger.LogDebug($"{nameof(TraceUdpListeningPort)}: {TraceUdpListeningPort}");
            logger.LogDebug($"{nameof(TraceUdpMulticastAddress)}: {TraceUdpMulticastAddress}");
            logger.LogDebug($"{nameof(AgentManagementListeningPort)}: {AgentManagementListeningPort}");
            logger.LogDebug($"{nameof(PollForMessagesInterval)}: {PollForMessagesInterval}");
            logger.LogDebug($"{nameof(PostProcessingThreads)}: {PostProcessingThreads}");
            logger.LogDebug($"{nameof(ThreadProcessingThreads)}: {ThreadProcessingThreads}");
            logger.LogDebug($"{nameof(MicrosecondThreshold)}: {MicrosecondThreshold}");
            logger.LogDebug($"{nameof(MaxArchivedLogFiles)}: {MaxArchivedLogFiles}");
            logger.LogDebug($"{nameof(MaximumTraceCallCount)}: {MaximumTraceCallCount}");
            logger.LogDebug($"{nameof(MaximumTraceDurationMinutes)}: {MaximumTraceDurationMinutes}");
            logger.LogDebug($"{nameof(MaximumActiveTraceBuilders)}: {MaximumActiveTraceBuilders}");
            logger.LogDebug($"{nameof(MaximumTracesPerApiBatch)}: {MaximumTracesPerApiBatch}");
            logger.LogDebug($"{nameof(MaximumInternalQueueLength)}: {MaximumInternalQueueLength}");
            logger.LogDebug($"{nameof(DiscardTerminatedTraces)}: {DiscardTerminatedTraces}");
            logger.LogDebug($"{nameof(LiveBlacklistingEnabled)}: {LiveBlacklistingEnabled}");
            logger.LogDebug($"{nameof(QuickMethodCounter)}: {QuickMethodCounter}");
            logger.LogDebug($"{nameof(QuickMethodDurationMicroseconds)}: {QuickMethodDurationMicroseconds}");
            logger.LogDebug($"{nameof(LongRunningTraceCleanupFrequencySeconds)}: {LongRunningTraceCleanupFrequencySeconds}");
            logger.LogDebug($"{nameof(LogErrorsToElrolix)}: {LogErrorsToElrolix}");
            logger.LogDebug($"{nameof(LogLevel)}: {LogLevel}");
            logger.LogDebug($"{nameof(WriteSourceFiles)}: {WriteSourceFiles}");
            logger.LogDebug("TraceFolder: " + TraceFolder);
            logger.LogDebug("LocalInboundTraceFolder: " + LocalInboundTraceFolder);
            logger.LogDebug("LogDirectoryPath: " + LogDirectoryPath);
            logger.LogDebug("SettingsDirectoryPath: " + SettingsDirectoryPath);
            logger.LogDebug("BlacklistDirectoryPath: " + BlacklistDirectoryPath);
            logger.LogDebug("CustomSettings: " + CustomSettings);
        }
    }
}
