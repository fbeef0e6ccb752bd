/*
 * Serializable on/off flag plus a contact agent name, mapped to the JSON keys "enabled" and
 * "contactAgentName".
 */
using System.Text.Json.Serialization;

namespace Kebab.Shared.AgentComposer;

public sealed class Focus
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("contactAgentName")] public string ContactAgentName { get; set; } = "";
}
