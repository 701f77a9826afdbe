/*
 * Keeps the agent's settings in memory as an AgentSettings object loaded from one JSON file
 * through ISettingsFileStore, and answers lookups of per-process configurations by identifier,
 * process type or API key. Reload replaces the in-memory object only after the file has been read
 * and parsed, and at that point takes a deep-copy snapshot as the last committed state. Mutators
 * edit the in-memory object, some saving at once and some leaving that to the caller. SaveChanges
 * serializes the object and writes it, and on any failure rolls the in-memory object back to the
 * snapshot. The API-key map is rebuilt only after a load, a save or a rollback, so it lags edits
 * made between saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;

namespace Mindscape.Elrolix.Agent.Common.Providers;

public class AgentSettingsStore : IAgentSettingsStore
{
    /// <summary>
    /// Output is indented on write; on read, property names match regardless of case, so
    /// "defaultApiKey" and "DefaultApiKey" fill the same property.
    /// </summary>
    private static JsonSerializerOptions _jsonSettings = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _settingsFileName;
    private readonly ISettingsFileStore _settingsFileStore;
    private readonly ILogger<AgentSettingsStore> _logger;
    private AgentSettings _agentSettings;
    /// <summary>
    /// Deep copy of the last loaded or successfully saved settings, kept apart from _agentSettings
    /// so edits to the live object never reach it; RestoreCommittedSettings copies back from it.
    /// </summary>
    private AgentSettings _committedSettingsSnapshot;
    /// <summary>
    /// Exact text last read from or written to the file, or null when no file existed;
    /// ApplyLoadedSettings compares against it to decide whether to raise SettingsChanged.
    /// </summary>
    private string _currentSettingsContent;

    public event EventHandler SettingsChanged;

    /// <summary>
    /// Filled from _agentSettings by UpdateApiKeyToProcessConfigurationMap and holds the same
    /// ProcessConfiguration objects that are in the list.
    /// </summary>
    private readonly Dictionary<string, ProcessConfiguration> _apiKeyToProcessConfigurationMap = new Dictionary<string, ProcessConfiguration>();

    public AgentSettingsStore(ISettingsFileStore settingsFileStore, ILogger<AgentSettingsStore> logger, string settingsFileName = "agent-configuration.json")
    {
        _settingsFileStore = settingsFileStore;
        _logger = logger;
        _settingsFileName = settingsFileName;

        // Loading here means every member can read _agentSettings, and a load failure makes
        // construction throw; SettingsChanged has no subscribers yet at this point.
        Reload();
    }

    public void Reload()
    {
        try
        {
            // A missing file is not an error: defaults are applied with null content, and nothing
            // is written until SaveChanges runs.
            if (!_settingsFileStore.FileExists(_settingsFileName))
            {
                ApplyLoadedSettings(new AgentSettings(), null);
                return;
            }

            var settingsContent = _settingsFileStore.LoadFile(_settingsFileName);
            // An empty or whitespace-only file, a JSON null, or a document without a
            // ProcessConfiguration list is refused before ApplyLoadedSettings, so the current
            // in-memory settings and snapshot stay as they were.
            if (string.IsNullOrWhiteSpace(settingsContent))
            {
                throw new AgentSettingsLoadException("The Agent settings file is empty; it was left unchanged.");
            }

            var loadedSettings = JsonSerializer.Deserialize<AgentSettings>(settingsContent, _jsonSettings);
            if (loadedSettings == null || loadedSettings.ProcessConfiguration == null)
            {
                throw new AgentSettingsLoadException("The Agent settings file has an invalid schema; it was left unchanged.");
            }

            ApplyLoadedSettings(loadedSettings, settingsContent);
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogError(ex, "Unable to read Agent settings from {SettingsFileName}", _settingsFileName);
            throw new AgentSettingsLoadException("The Agent settings file could not be read; it was left unchanged.", ex);
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "Agent settings in {SettingsFileName} are not valid JSON", _settingsFileName);
            throw new AgentSettingsLoadException("The Agent settings file contains invalid JSON; it was left unchanged.", ex);
        }
        catch (IOException ex)
        {
            // IOException also covers the network-path and reparse-point checks in
            // SettingsFileStore; every caught case is logged and rethrown as
            // AgentSettingsLoadException with the original exception inside.
            _logger.LogError(ex, "Unable to read Agent settings safely from {SettingsFileName}", _settingsFileName);
            throw new AgentSettingsLoadException("The Agent settings file could not be read safely; it was left unchanged.", ex);
        }
    }

    private void ApplyLoadedSettings(AgentSettings loadedSettings, string settingsFileContent)
    {
        _agentSettings = loadedSettings;
        _committedSettingsSnapshot = CloneSettings(loadedSettings);
        UpdateApiKeyToProcessConfigurationMap();

        // The event fires only when the file text differs from the last text seen, so reloading an
        // unchanged file is silent, while a file that disappears after having content counts as a
        // change (text versus null).
        if (_currentSettingsContent != settingsFileContent)
        {
            SettingsChanged?.Invoke(this, EventArgs.Empty);
            _currentSettingsContent = settingsFileContent;
        }
    }

    public void SaveChanges()
    {
        string settingsContent;
        AgentSettings committedSettings;
        try
        {
            settingsContent = JsonSerializer.Serialize(_agentSettings, _jsonSettings);
            // Parsing the just-serialized text gives a separate object graph to become the new
            // snapshot, and it confirms the text round-trips before anything is written.
            committedSettings = DeserializeSettings(settingsContent);
            _settingsFileStore.SaveFile(_settingsFileName, settingsContent);
        }
        catch
        {
            // A failure in any of the three steps above discards all unsaved in-memory edits by
            // restoring the last committed snapshot, then rethrows the original exception.
            RestoreCommittedSettings();
            throw;
        }

        // These fields move forward only after the write succeeded, so a later Reload that finds
        // this same text raises no SettingsChanged.
        _committedSettingsSnapshot = committedSettings;
        _currentSettingsContent = settingsContent;
        UpdateApiKeyToProcessConfigurationMap();
    }

    private static AgentSettings CloneSettings(AgentSettings settings)
    {
        // Deep copy by JSON round trip: only what AgentSettings serializes survives in the copy.
        return DeserializeSettings(JsonSerializer.Serialize(settings, _jsonSettings));
    }

    private static AgentSettings DeserializeSettings(string settingsContent)
    {
        return JsonSerializer.Deserialize<AgentSettings>(settingsContent, _jsonSettings) ??
                throw new InvalidOperationException("The Agent settings snapshot could not be created.");
    }

    private void RestoreCommittedSettings()
    {
        _agentSettings = CloneSettings(_committedSettingsSnapshot);
        UpdateApiKeyToProcessConfigurationMap();
    }

    private void UpdateApiKeyToProcessConfigurationMap()
    {
        _apiKeyToProcessConfigurationMap.Clear();
        // Entries with a null or empty ApiKey are left out; when two entries share a key, the
        // later one in the list wins.
        foreach (var processConfiguration in _agentSettings.ProcessConfiguration)
        {
            if (!string.IsNullOrEmpty(processConfiguration.ApiKey))
            {
                _apiKeyToProcessConfigurationMap[processConfiguration.ApiKey] = processConfiguration;
            }
        }
    }

    public Guid AgentId => _agentSettings.AgentId;

    public string DefaultApiKey
    {
        get => _agentSettings.DefaultApiKey;
        set
        {
            // Reload replaces _agentSettings with the file's current contents first, so unsaved
            // edits made through other members are dropped before this value is saved; "  key " is
            // stored as "key", and null stays null.
            Reload();
            _agentSettings.DefaultApiKey = value?.Trim();
            SaveChanges();
        }
    }

    public IProcessConfiguration GetConfiguration(string identifier)
    {
        // Matches on identifier alone with ordinal, case-sensitive equality and returns the first
        // entry of any process type, or null.
        return _agentSettings
            .ProcessConfiguration
            .FirstOrDefault(c => c.Identifier == identifier);
    }

    public IProcessConfiguration GetConfigurationByApiKey(string apiKey)
    {
        // Reads the map rather than the list, so a key set since the last save or reload is not
        // found; a null apiKey makes Dictionary throw ArgumentNullException.
        _apiKeyToProcessConfigurationMap.TryGetValue(apiKey, out var processConfiguration);
        return processConfiguration;
    }

    public IProcessConfiguration GetConfiguration(ProcessType processType, string identifier)
    {
        return _agentSettings
                .ProcessConfiguration
                .FirstOrDefault(c => c.ProcessType == processType && c.Identifier == identifier);
    }

    public IProcessConfiguration[] GetConfigurations(ProcessType processType)
    {
        return _agentSettings
            .ProcessConfiguration
            .Where(c => c.ProcessType == processType)
            .Cast<IProcessConfiguration>()
            .ToArray();
    }

    public IProcessConfiguration[] GetAllConfigurations()
    {
        return _agentSettings
            .ProcessConfiguration
            .Cast<IProcessConfiguration>()
            .ToArray();
    }

    public void SetConfiguration(ProcessType processType, IProfilerConfiguration configuration)
    {
        // An existing entry keeps its Enabled value and only a new entry takes IsEnabled; a null
        // ApiKey leaves the stored key as it is. Nothing is saved and the API-key map is not
        // rebuilt here, so the change persists only once SaveChanges runs.
        var processConfiguration = _agentSettings
            .ProcessConfiguration
            .FirstOrDefault(c => c.ProcessType == processType && c.Identifier == configuration.Identifier);

        if (processConfiguration == null)
        {
            processConfiguration =
                new ProcessConfiguration {ProcessType = processType, Identifier = configuration.Identifier, Enabled = configuration.IsEnabled};
            _agentSettings.ProcessConfiguration.Add(processConfiguration);
        }

        if (configuration.ApiKey != null)
        {
            processConfiguration.ApiKey = configuration.ApiKey;
        }

        processConfiguration.SetStartupPeriod(configuration.StartupPeriod);
        processConfiguration.SetDebugMode(configuration.DebugMode);
    }

    public bool RemoveConfiguration(ProcessType processType, string identifier)
    {
        // Reloading first makes the removal apply to the file's current contents; every matching
        // entry is removed, and when none matched it returns false without writing.
        Reload();

        var removed = _agentSettings.ProcessConfiguration.RemoveAll(configuration =>
            configuration.ProcessType == processType && configuration.Identifier == identifier
        );

        if (removed == 0)
        {
            return false;
        }

        SaveChanges();
        return true;
    }

    public void SetSamplingConfiguration(
        IProcessConfiguration configuration,
        ISamplingSettings samplingSettings,
        IList<SamplingOverride> samplingOverrides)
    {
        // Edits the given object in place without saving; the change reaches the file only if that
        // object is one held in _agentSettings and SaveChanges runs later.
        configuration.SetSamplingSettings(
            samplingSettings.SamplingMethod,
            samplingSettings.GetJsonSettings(),
            samplingOverrides
        );
    }

    public void SetLiveBlacklists(IProcessConfiguration configuration, IEnumerable<LiveBlacklistConfiguration> liveBlacklists)
    {
        configuration.SetLiveBlacklists(liveBlacklists);
    }

    public void SetUserDefinedBlacklist(IProcessConfiguration configuration, IEnumerable<string> userDefinedBlacklist)
    {
        configuration.SetUserDefinedBlacklist(userDefinedBlacklist);
    }

    public void SetEnabled(ProcessType processType, string identifier, bool enabled)
    {
        // No Reload happens first, so any pending in-memory edits are saved together with this
        // one; an unknown type and identifier pair is a silent no-op.
        var processConfiguration = _agentSettings
                .ProcessConfiguration
                .FirstOrDefault(c => c.ProcessType == processType && c.Identifier == identifier);

        if (processConfiguration == null)
        {
            return;
        }

        processConfiguration.Enabled = enabled;
        SaveChanges();
    }

    public void SetSuspendedStatus(ProcessType processType, string identifier, bool suspended)
    {
        var processConfiguration = _agentSettings
            .ProcessConfiguration
            .FirstOrDefault(c => c.ProcessType == processType && c.Identifier == identifier);

        if (processConfiguration == null)
        {
            return;
        }

        processConfiguration.Suspended = suspended;
        SaveChanges();
    }

    public bool IsSuspended(ProcessType processType, string identifier)
    {
        var processConfiguration = _agentSettings
            .ProcessConfiguration
            .FirstOrDefault(c => c.ProcessType == processType && c.Identifier == identifier);

        // An entry that does not exist reads as not suspended.
        return processConfiguration?.Suspended ?? false;
    }

    public void ResetAgentId()
    {
        // The new id is saved at once, along with any other pending in-memory edits.
        _agentSettings.AgentId = Guid.NewGuid();
        SaveChanges();
    }
}
