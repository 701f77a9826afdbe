/*
 * Holds the stored agent settings for one monitored process: type, identifier, API key, enabled
 * and suspended flags, startup period, debug mode, sampling choice and blacklists. The constructor
 * seeds defaults (Thumbprint sampling, a startup period of 60 and empty lists), which
 * deserialization can then overwrite. A sampling settings provider is built on first request from
 * SamplingMethod and SamplingConfig and then cached. Only SetSamplingSettings clears that cache,
 * so assigning SamplingMethod or SamplingConfig directly leaves an already built provider as it
 * was. SamplingSettingsAreEqual compares the method, the config text and the override data
 * regardless of list order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common.Providers;
using System.Text.Json.Serialization;

namespace Mindscape.Elrolix.Agent.Common.Model;

public class ProcessConfiguration : IProcessConfiguration
{
    private ISamplingSettingsProvider _samplingSettingsProvider;

    public ProcessConfiguration()
    {
        SamplingMethod = DataSamplingMethod.Thumbprint;
        SamplingOverrides = new List<SamplingOverride>();
        StartupPeriod = 60;
        LiveBlacklists = [];
        UserDefinedBlacklist = [];
    }

    public ProcessType ProcessType { get; set; }
    public string Identifier { get; set; }
    public string ApiKey { get; set; }
    public bool? Enabled { get; set; }
    public bool Suspended { get; set; }
    public int StartupPeriod { get; set; }
    public bool DebugModeEnabled { get; set; }
    public DataSamplingMethod SamplingMethod { get; set; }
    public string SamplingConfig { get; set; }
    public IList<SamplingOverride> SamplingOverrides { get; set; }
    public IList<string> UserDefinedBlacklist { get; set; }
    public IList<LiveBlacklistConfiguration> LiveBlacklists { get; set; }

    /// <summary>
    /// Captures any unknown JSON properties from a previous version,
    /// so they can be preserved when the settings are re-written.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> AdditionalProperties { get; set; }

    public ISamplingSettingsProvider GetSamplingSettingsProvider()
    {
        // Built once from the current values; SetSamplingSettings drops it so it is rebuilt.
        return _samplingSettingsProvider ??= new JsonSamplingSettingsProvider(SamplingMethod, SamplingConfig);
    }

    /// <summary>
    /// Returns false for null. Method and config must match exactly, with ordinal string equality
    /// where null equals only null, before the overrides are compared.
    /// </summary>
    public bool SamplingSettingsAreEqual(IProcessConfiguration other)
    {
        if (other == null)
        {
            return false;
        }

        if (SamplingMethod != other.SamplingMethod ||
            SamplingConfig != other.SamplingConfig)
        {
            return false;
        }

        return SamplingOverridesAreEqual(other);
    }

    public void SetSamplingSettings(DataSamplingMethod samplingMethod, string samplingConfig, IList<SamplingOverride> samplingOverrides)
    {
        SamplingMethod = samplingMethod;
        SamplingConfig = samplingConfig;
        // The caller's list is stored by reference, so later changes the caller makes to it show
        // up here.
        SamplingOverrides = samplingOverrides;
        _samplingSettingsProvider = null;
    }

    public void SetLiveBlacklists(IEnumerable<LiveBlacklistConfiguration> liveBlacklists)
    {
        LiveBlacklists = liveBlacklists.ToList();
    }

    /// <summary>
    /// Example: ["a", "+b", "c", "+d"] is stored as ["+b", "+d", "a", "c"].
    /// </summary>
    public void SetUserDefinedBlacklist(IEnumerable<string> userDefinedBlacklist)
    {
        // Entries starting with '+' are moved ahead of the others, and OrderBy keeps the original
        // order within each group.
        UserDefinedBlacklist = [.. userDefinedBlacklist.OrderBy(x => x.StartsWith('+') ? 0 : 1)];
    }

    public void SetStartupPeriod(int startupPeriod)
    {
        StartupPeriod = startupPeriod;
    }

    public void SetDebugMode(bool enabled)
    {
        DebugModeEnabled = enabled;
    }

    /// <summary>
    /// A null list counts as empty. Both lists are sorted by OverrideData and then compared pair by
    /// pair, so [B, A] equals [A, B], while [A, A] differs from [A, B]. A difference in count
    /// returns false before any pair is looked at.
    /// </summary>
    private bool SamplingOverridesAreEqual(IProcessConfiguration other)
    {
        var existingOverrides = (SamplingOverrides ?? []).OrderBy(x => x.OverrideData).ToList();
        var otherOverrides = (other.SamplingOverrides ?? []).OrderBy(x => x.OverrideData).ToList();
        if (existingOverrides.Count != otherOverrides.Count)
        {
            return false;
        }
        for (int i = 0; i < existingOverrides.Count; i++)
        {
            if (existingOverrides[i].OverrideData != otherOverrides[i].OverrideData)
            {
                return false;
            }
        }
        return true;
    }
}
