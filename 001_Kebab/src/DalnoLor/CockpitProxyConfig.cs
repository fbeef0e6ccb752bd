/*
 * Holds one cockpit's outbound proxy settings as stored in cockpit-proxies.json, with fixed JSON
 * names. Strings default to empty and Scheme to http, and the clone and validation code relies on
 * these defaults.
 */
using System.Text.Json.Serialization;

namespace Kebab.DalnoLor;

internal sealed class CockpitProxyConfig
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("port")]
    public int Port { get; set; }

    [JsonPropertyName("scheme")]
    public string Scheme { get; set; } = "http";

    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    [JsonPropertyName("password")]
    public string Password { get; set; } = "";

    [JsonPropertyName("bypassList")]
    public List<string> BypassList { get; set; } = new List<string>();

    /// <summary>
    /// Round-trip UTC timestamp, set only when a posted config actually differs from the stored
    /// one.
    /// </summary>
    [JsonPropertyName("updatedAt")]
    public string UpdatedAt { get; set; } = "";
}
