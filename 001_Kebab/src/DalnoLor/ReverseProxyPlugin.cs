/*
 * Serves a JSON admin API under /api/plugins/reverse-proxy/ for listing, creating, updating and
 * deleting reverse-proxy mappings kept in the plugin's persisted config. TryHandle matches path
 * and method and hands off to Create, Update or Delete, returning false so other handlers can take
 * anything unmatched. Create and Update build or patch a Mapping from the request body and must
 * pass Validate before anything is saved. Each write loads the config, changes it and saves it
 * inside one lock, so concurrent requests in this process cannot overwrite each other's edits.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Kebab.Shared.Json;

namespace Kebab.DalnoLor;

internal static class ReverseProxyPlugin
{
    /// <summary>
    /// Validate rejects any mount path whose first segment matches one of these, ignoring case, so
    /// "API/x" fails just like "api/x".
    /// </summary>
    private static readonly HashSet<string> ReservedPrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "api", "ws", "health", "res"
    };

    /// <summary>
    /// Checked against the parsed target Uri's scheme, ignoring case; anything else, such as ftp,
    /// fails validation.
    /// </summary>
    private static readonly HashSet<string> AllowedProtocols = new(StringComparer.OrdinalIgnoreCase)
    {
        "http", "https", "ws", "wss"
    };

    /// <summary>
    /// Held around every load-modify-save of the config; the state listing reads without it.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// Stored and returned shape of one mapping; the JSON names set here fix the persisted format,
    /// so renaming them breaks existing config.
    /// </summary>
    public sealed class Mapping
    {
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("applicant")] public string Applicant { get; set; }
        [JsonPropertyName("mountPath")] public string MountPath { get; set; } // e.g. "myapp"
        [JsonPropertyName("targetUrl")] public string TargetUrl { get; set; } // full URL (ws/wss allowed)
        /// <summary>
        /// This default only covers deserialized data; BuildCreateMapping turns a new mapping on
        /// unless the body sends false.
        /// </summary>
        [JsonPropertyName("enabled")] public bool Enabled { get; set; } = false;
        [JsonPropertyName("createdAt")] public string CreatedAt { get; set; }
        [JsonPropertyName("updatedAt")] public string UpdatedAt { get; set; }
        [JsonPropertyName("updatedBy")] public string UpdatedBy { get; set; }
        [JsonPropertyName("accessMode")] public string AccessMode { get; set; } = "public";
    }

    public sealed class Config
    {
        [JsonPropertyName("mappings")] public List<Mapping> Mappings { get; set; } = new();
    }

    /// <summary>
    /// Returns false when the path lacks the plugin prefix or no route and method pair matches;
    /// otherwise writes a JSON reply and returns true.
    /// </summary>
    [KebabPluginDoc("reverse-proxy", "Reverse Proxy", "Manage local reverse-proxy mappings and validation rules.")]
    [KebabSkillDoc("plugin:reverse-proxy", "GET", "/api/plugins/reverse-proxy/state", "List mappings, reserved prefixes, and allowed protocols.")]
    [KebabSkillDoc("plugin:reverse-proxy", "POST", "/api/plugins/reverse-proxy/mappings", "Create a reverse-proxy mapping.", Body = "{id?, name?, applicant?, mountPath, targetUrl, accessMode?, enabled?, updatedBy?}")]
    [KebabSkillDoc("plugin:reverse-proxy", "PATCH", "/api/plugins/reverse-proxy/mappings/{id}", "Update a reverse-proxy mapping.", Body = "{name?, applicant?, mountPath?, targetUrl?, accessMode?, enabled?, updatedBy?}")]
    [KebabSkillDoc("plugin:reverse-proxy", "POST", "/api/plugins/reverse-proxy/mappings/{id}", "Update a reverse-proxy mapping.", Body = "{name?, applicant?, mountPath?, targetUrl?, accessMode?, enabled?, updatedBy?}")]
    [KebabSkillDoc("plugin:reverse-proxy", "DELETE", "/api/plugins/reverse-proxy/mappings/{id}", "Delete a reverse-proxy mapping.")]
    public static bool TryHandle(KebabHttp.HTTPCtx ctx)
    {
        string path = ctx.Request.LocalPath ?? "";
        if (!path.StartsWith("/api/plugins/reverse-proxy/", StringComparison.OrdinalIgnoreCase))
            return false;
        // Leaves only the part after the prefix, e.g. "/api/plugins/reverse-proxy/mappings/abc"
        // gives "mappings/abc"; the prefix match ignores case but route and method comparisons
        // below do not.
        string route = path[("/api/plugins/reverse-proxy/".Length)..];
        string method = ctx.Request.Method ?? "GET";

        if (route == "state" && method == "GET")
        {
            Json(ctx.Response, 200, new { ok = true, mappings = LoadConfig().Mappings, reservedPrefixes = ReservedPrefixes.ToArray(), allowedProtocols = AllowedProtocols.ToArray() });
            return true;
        }
        if (route == "mappings" && method == "POST")
            return Create(ctx);
        if (route.StartsWith("mappings/"))
        {
            // The id is the rest of the route as is, so "mappings/" yields an empty id that
            // matches no mapping.
            string id = route["mappings/".Length..];
            if (method == "DELETE") return Delete(ctx, id);
            if (method == "PATCH" || method == "POST") return Update(ctx, id);
        }
        return false;
    }

    private static bool Create(KebabHttp.HTTPCtx ctx)
    {
        // Validation needs no shared state, so it runs before taking the lock.
        Mapping m = BuildCreateMapping(ParseBody(ctx));
        m.CreatedAt = DateTime.UtcNow.ToString("O");
        m.UpdatedAt = DateTime.UtcNow.ToString("O");
        if (!Validate(m, out string? err)) { Json(ctx.Response, 400, new { ok = false, error = err }); return true; }
        lock (Sync)
        {
            Config c = LoadConfig();
            // Posting an existing id replaces that mapping entirely, creation time included, and
            // keeps ids unique in the list.
            c.Mappings.RemoveAll(x => x.Id == m.Id);
            c.Mappings.Add(m);
            SaveConfig(c);
            Json(ctx.Response, 200, new { ok = true, mapping = m });
        }
        return true;
    }

    /// <summary>
    /// A non-object or unreadable body silently becomes an empty request, so the mapping gets a
    /// fresh short id and empty mountPath, which Validate then rejects.
    /// </summary>
    internal static Mapping BuildCreateMapping(JsonElement body)
    {
        CreateRequest? req = null;
        try
        {
            if (body.ValueKind == JsonValueKind.Object)
                req = JsonSerializer.Deserialize<CreateRequest>(body);
        }
        catch { }
        req ??= new CreateRequest();
        // Enabled is on when the field is missing or null; only an explicit false turns it off.
        return new Mapping
        {
            Id = req.Id ?? Ids.NewShort(),
            Name = req.Name ?? "",
            Applicant = req.Applicant ?? "",
            MountPath = req.MountPath ?? "",
            TargetUrl = req.TargetUrl ?? "",
            AccessMode = req.AccessMode ?? "public",
            Enabled = req.Enabled != false,
            UpdatedBy = req.UpdatedBy ?? ""
        };
    }

    private static bool Update(KebabHttp.HTTPCtx ctx, string id)
    {
        JsonElement body = ParseBody(ctx);
        lock (Sync)
        {
            Config c = LoadConfig();
            // The found mapping is the instance inside c.Mappings, so patching it and saving c
            // persists the change.
            Mapping? m = c.Mappings.FirstOrDefault(x => x.Id == id);
            if (m == null) { Json(ctx.Response, 404, new { ok = false, error = "mapping not found" }); return true; }
            ApplyUpdate(m, body);
            // On failure the config is not saved, so the in-memory patch is dropped with the
            // loaded copy.
            if (!Validate(m, out string? err)) { Json(ctx.Response, 400, new { ok = false, error = err }); return true; }
            SaveConfig(c);
            Json(ctx.Response, 200, new { ok = true, mapping = m });
        }
        return true;
    }

    /// <summary>
    /// Only fields sent with the right JSON type change the mapping: strings for text fields, true
    /// or false for enabled; null, numbers or absent fields leave values untouched.
    /// </summary>
    internal static void ApplyUpdate(Mapping m, JsonElement body)
    {
        if (JsonHelper.GetPropertyOrDefault(body, "name").ValueKind == JsonValueKind.String) m.Name = body.GetProperty("name").GetString() ?? "";
        if (JsonHelper.GetPropertyOrDefault(body, "applicant").ValueKind == JsonValueKind.String) m.Applicant = body.GetProperty("applicant").GetString() ?? "";
        if (JsonHelper.GetPropertyOrDefault(body, "updatedBy").ValueKind == JsonValueKind.String) m.UpdatedBy = body.GetProperty("updatedBy").GetString() ?? "";
        if (JsonHelper.GetPropertyOrDefault(body, "mountPath").ValueKind == JsonValueKind.String) m.MountPath = body.GetProperty("mountPath").GetString() ?? "";
        if (JsonHelper.GetPropertyOrDefault(body, "targetUrl").ValueKind == JsonValueKind.String) m.TargetUrl = body.GetProperty("targetUrl").GetString() ?? "";
        if (JsonHelper.GetPropertyOrDefault(body, "accessMode").ValueKind == JsonValueKind.String) m.AccessMode = body.GetProperty("accessMode").GetString() ?? "public";
        if (JsonHelper.GetPropertyOrDefault(body, "enabled").ValueKind == JsonValueKind.True) m.Enabled = true;
        if (JsonHelper.GetPropertyOrDefault(body, "enabled").ValueKind == JsonValueKind.False) m.Enabled = false;
    }

    /// <summary>
    /// Nullable fields let BuildCreateMapping tell a missing field from a sent one and fill its own
    /// defaults.
    /// </summary>
    private sealed class CreateRequest
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("applicant")] public string? Applicant { get; set; }
        [JsonPropertyName("mountPath")] public string? MountPath { get; set; }
        [JsonPropertyName("targetUrl")] public string? TargetUrl { get; set; }
        [JsonPropertyName("accessMode")] public string? AccessMode { get; set; }
        [JsonPropertyName("enabled")] public bool? Enabled { get; set; }
        [JsonPropertyName("updatedBy")] public string? UpdatedBy { get; set; }
    }

    private static bool Delete(KebabHttp.HTTPCtx ctx, string id)
    {
        lock (Sync)
        {
            Config c = LoadConfig();
            // The config is saved even when nothing was removed; a missing id still answers 200,
            // with ok false and removed 0.
            int removed = c.Mappings.RemoveAll(x => x.Id == id);
            SaveConfig(c);
            Json(ctx.Response, 200, new { ok = removed > 0, removed });
        }
        return true;
    }

    internal static bool Validate(Mapping m, out string? err)
    {
        err = null;
        string mp = (m.MountPath ?? "").Trim().TrimStart('/');
        if (string.IsNullOrEmpty(mp)) { err = "mountPath cannot be empty/root"; return false; }
        string prefix = mp.Split('/')[0];
        if (ReservedPrefixes.Contains(prefix)) { err = $"mountPath '{prefix}' is reserved"; return false; }
        if (!Uri.TryCreate(m.TargetUrl, UriKind.Absolute, out Uri? u)) { err = "targetUrl must be an absolute URL"; return false; }
        if (!AllowedProtocols.Contains(u.Scheme)) { err = $"protocol '{u.Scheme}' not allowed (use http/https/ws/wss)"; return false; }
        return true;
    }

    /// <summary>
    /// Load and save share the "reverse-proxy" key, so both address the same stored config.
    /// </summary>
    private static Config LoadConfig() => PluginConfig.Load<Config>("reverse-proxy");
    private static void SaveConfig(Config c) => PluginConfig.Save("reverse-proxy", c, false);
    private static JsonElement ParseBody(KebabHttp.HTTPCtx ctx) => KebabHttp.ParseJsonBody(ctx);
    private static void Json(KebabHttp.HTTPResponse res, int status, object payload) => KebabHttp.WriteJson(res, status, payload);
}
