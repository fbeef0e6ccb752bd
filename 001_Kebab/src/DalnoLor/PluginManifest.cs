using System.Text.Json.Serialization;

namespace Kebab.DalnoLor;

/// <summary>
/// One external plugin as the registries list it: read from a plugin folder's manifest.json
/// (PluginRegistry) or built from a loaded plugin's descriptor (DynamicPluginRegistry).
/// </summary>
public sealed class PluginManifest
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("aliases")] public List<string> Aliases { get; set; } = new();
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("hidden")] public bool Hidden { get; set; }
    /// <summary>Set by the loader to the plugin's folder; never read from the file.</summary>
    [JsonIgnore] public string PluginDir { get; set; } = "";
    [JsonPropertyName("ui")] public PluginEntry? Ui { get; set; }
    [JsonPropertyName("icon")] public PluginIcon? Icon { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("failure")] public string Failure { get; set; } = "";
    /// <summary>DLL, relative to the plugin folder, that PluginRuntime loads.</summary>
    [JsonPropertyName("assembly")] public string Assembly { get; set; } = "";
    /// <summary>Full name of the IKebabPlugin type in Assembly; empty picks the first one.</summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "";
}

/// <summary>The plugin's UI tab: entry page under the plugin folder, tab title and summary.</summary>
public sealed class PluginEntry
{
    [JsonPropertyName("entry")] public string Entry { get; set; } = "";
    [JsonPropertyName("tabTitle")] public string TabTitle { get; set; } = "";
    [JsonPropertyName("summary")] public string Summary { get; set; } = "";
}

public sealed class PluginIcon
{
    [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
    [JsonPropertyName("asset")] public string Asset { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
}
