using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Mindscape.Elrolix.Agent.Common.Model;

public class AgentSettings
{
    public Guid AgentId { get; set; } = Guid.NewGuid();
    public string DefaultApiKey { get; set; }
    /// <summary>
    /// The JSON name differs from the property name, so both the Newtonsoft and System.Text.Json
    /// attributes keep the stored key the same.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("ApiKeyConfiguration")]
    [JsonPropertyName("ApiKeyConfiguration")]
    public List<ProcessConfiguration> ProcessConfiguration { get; set; } = [];

    /// <summary>
    /// Captures any unknown JSON properties from a previous version,
    /// so they can be preserved when the settings are written back.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> AdditionalProperties { get; set; }
}
