using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kebab.DalnoLor;

/// <summary>
/// Shape of config.json. C# properties are PascalCase; JSON keys stay camelCase.
/// </summary>
internal sealed class KebabConfig
{
    /// <summary>
    /// Defaults apply to keys absent from the file. Keys come from these attributes and match
    /// case-sensitively under the default serializer options.
    /// </summary>
    [JsonPropertyName("port")]
    public int Port { get; set; } = 9708;

    /// <summary>
    /// This loopback default reaches only freshly written files; an existing file without bindHost
    /// is parsed as "*".
    /// </summary>
    [JsonPropertyName("bindHost")]
    public string BindHost { get; set; } = "127.0.0.1";

    /// <summary>
    /// Relative paths are resolved against the program folder, not the working directory.
    /// </summary>
    [JsonPropertyName("dataDir")]
    public string DataDir { get; set; } = "data";

    [JsonPropertyName("pluginsRoot")]
    public string PluginsRoot { get; set; } = "plugins";

    [JsonPropertyName("token")]
    public string Token { get; set; } = "";

    [JsonPropertyName("defaultUser")]
    public string DefaultUser { get; set; } = "kebab";

    /// <summary>
    /// DefaultUser and DefaultPass are used only to seed credentials when auth.json has no password
    /// hash.
    /// </summary>
    [JsonPropertyName("defaultPass")]
    public string DefaultPass { get; set; } = "babek";

    [JsonPropertyName("brokerEmptyExitMs")]
    public int BrokerEmptyExitMs { get; set; }

    [JsonPropertyName("aspNetEnabled")]
    public bool AspNetEnabled { get; set; }

    [JsonPropertyName("aspNetPort")]
    public int AspNetPort { get; set; }

    [JsonPropertyName("nudgeTrace")]
    public bool NudgeTrace { get; set; }

    /// <summary>Path to a built frontend folder to serve instead of the
    /// built-in UI. Empty = built-in UI (default).</summary>
    [JsonPropertyName("frontendDir")]
    public string FrontendDir { get; set; } = "";
}
