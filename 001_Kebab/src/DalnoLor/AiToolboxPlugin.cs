/*
 * Serves an HTTP plugin that keeps tool entries as folders under a toolbox directory, each holding
 * a desc.json metadata file, optional skills markdown and any other attachments. Init must run
 * first so Root is set. TryHandle then splits the request path and method and hands off to one
 * handler, returning false for anything it does not claim. Every read goes through EnumerateTools,
 * which rescans the folders on each call instead of holding an index. Writes go through
 * ResolveTool and CreateOrUpdate, and IsToolDir limits ids to direct children of Root.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kebab.DalnoLor;

/// <summary>
/// User-installed toolbox entries: title, optional description, optional
/// skills file and attached files.
///
/// Layout under <c>data/toolbox/</c>:
/// <code>
/// data/toolbox/&lt;id&gt;/desc.json    { id, title, description, createdAt }
/// data/toolbox/&lt;id&gt;/skills.md    optional markdown
/// </code>
///
/// Routes:
///  - <c>GET  /api/plugins/ai-toolbox/state</c>          — summary
///  - <c>GET  /api/plugins/ai-toolbox/tools</c>          — list entries
///  - <c>POST /api/plugins/ai-toolbox/tools</c>          — create / update { id?, title?, description?, skills? }
///  - <c>GET  /api/plugins/ai-toolbox/tools/{id}</c>     — one tool with skills text + file list
///  - <c>POST /api/plugins/ai-toolbox/tools/{id}</c>     — { title?, description?, skills? } update
///  - <c>GET  /api/plugins/ai-toolbox/tools/{id}/files/{path}</c> — read an attachment
/// </summary>
internal static class AiToolboxPlugin
{
    static readonly object Sync = new();
    /// <summary>
    /// Null until Init runs, and every handler builds its paths from it.
    /// </summary>
    static string Root;

    public static void Init(string dataDir)
    {
        Root = Path.Combine(dataDir, "toolbox");
        Directory.CreateDirectory(Root);
    }

    [KebabPluginDoc(
        "ai-toolbox",
        "AI Toolbox",
        "Store reusable tools with descriptions, skills markdown, and attached files.")]
    [KebabSkillDoc("plugin:ai-toolbox", "GET",
        "/api/plugins/ai-toolbox/state", "Read toolbox summary.")]
    [KebabSkillDoc("plugin:ai-toolbox", "GET",
        "/api/plugins/ai-toolbox/tools", "List tools.")]
    [KebabSkillDoc("plugin:ai-toolbox", "POST",
        "/api/plugins/ai-toolbox/tools", "Create or update a tool.",
        Body = "{id?, title?, description?, skills?}")]
    [KebabSkillDoc("plugin:ai-toolbox", "GET",
        "/api/plugins/ai-toolbox/tools/{id}", "Read one tool with skills and file list.")]
    [KebabSkillDoc("plugin:ai-toolbox", "POST",
        "/api/plugins/ai-toolbox/tools/{id}", "Update one tool.",
        Body = "{title?, description?, skills?}")]
    [KebabSkillDoc("plugin:ai-toolbox", "GET",
        "/api/plugins/ai-toolbox/tools/{id}/files/{path}", "Read a tool attachment file.")]
    public static bool TryHandle(KebabHttp.HTTPCtx ctx)
    {
        var path = ctx.Request.LocalPath ?? "";
        // Only this prefix test ignores case. The later comparisons on rel and method are exact,
        // so ".../AI-Toolbox/Tools" passes here but matches no route and returns false.
        if (!path.StartsWith("/api/plugins/ai-toolbox/", StringComparison.OrdinalIgnoreCase))
            return false;

        var rel = path.Substring("/api/plugins/ai-toolbox/".Length);  // "tools", "state", "tools/<id>"
        // A missing method is treated as GET.
        var method = ctx.Request.Method ?? "GET";

        if (rel == "state" && method == "GET")
            return State(ctx);

        if (rel == "tools" && method == "GET")
            return ListTools(ctx);
        if (rel == "tools" && method == "POST")
            return CreateOrUpdate(ctx, null);

        if (rel.StartsWith("tools/"))
        {
            // Example: "abc/files/docs/a.md" gives id "abc" and sub "files/docs/a.md", and
            // ReadFile then receives "docs/a.md". "abc/" gives an empty sub, so it is handled as
            // the tool itself.
            var rest = rel.Substring("tools/".Length);            // "<id>" or "<id>/files/<path>"
            var slash = rest.IndexOf('/');
            var id = slash < 0 ? rest : rest.Substring(0, slash);
            var sub = slash < 0 ? "" : rest.Substring(slash + 1);
            // A bare "tools/" yields an empty id. GET then finds no folder and returns 404, and
            // POST passes "" as a non-null route id, which ResolveTool keeps and CreateOrUpdate
            // rejects with 400.
            if (sub == "" && method == "GET")
                return ReadTool(ctx, id);
            if (sub == "" && method == "POST")
                return CreateOrUpdate(ctx, id);
            if (sub.StartsWith("files/") && method == "GET")
                return ReadFile(ctx, id, sub.Substring("files/".Length));
        }
        // Returning false leaves the request unhandled, so the caller can try other handlers.
        return false;
    }

    private static bool State(KebabHttp.HTTPCtx ctx)
    {
        var rows = EnumerateTools().ToList();
        KebabHttp.WriteJson(ctx.Response, 200, new
        {
            ok = true,
            tools = rows.Select(t => new
            {
                id = t.Id,
                title = t.Title,
                description = t.Description,
                hasSkills = t.SkillsPath != null,
            }).ToList(),
        });
        return true;
    }

    private static bool ListTools(KebabHttp.HTTPCtx ctx)
    {
        var rows = EnumerateTools().ToList();
        KebabHttp.WriteJson(ctx.Response, 200, new
        {
            ok = true,
            tools = rows.Select(t => new { id = t.Id, title = t.Title, description = t.Description, hasSkills = t.SkillsPath != null }).ToList(),
        });
        return true;
    }

    private static bool ReadTool(KebabHttp.HTTPCtx ctx, string id)
    {
        // Ids are matched case-insensitively. FirstOrDefault on a value tuple yields a default
        // tuple whose Id is null, which the next check tests for.
        var t = EnumerateTools().FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        if (t.Id is null)
        {
            KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "tool not found" });
            return true;
        }
        // SkillsPath is whichever of skills.md or SKILL.md EnumerateTools found first.
        var skillsText = t.SkillsPath != null ? File.ReadAllText(t.SkillsPath) : null;
        // Lists every file below the tool folder, desc.json and the skills file included, as
        // relative paths with forward slashes.
        var files = Directory.EnumerateFiles(Path.Combine(Root, id), "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(Path.Combine(Root, id), f).Replace('\\', '/'))
            .ToList();
        KebabHttp.WriteJson(ctx.Response, 200, new
        {
            ok = true,
            id = t.Id,
            title = t.Title,
            description = t.Description,
            skill = skillsText,
            files,
        });
        return true;
    }

    /// <summary>
    /// Binds only these exact lowercase keys, because default serializer options match property
    /// names case-sensitively.
    /// </summary>
    private sealed class ToolRequest
    {
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("title")] public string Title { get; set; }
        [JsonPropertyName("description")] public string Description { get; set; }
        [JsonPropertyName("skills")] public string Skills { get; set; }
    }

    /// <summary>
    /// Tools come in as <c>{ id, title?, description?, skills? }</c>; the route
    /// id wins over the body id, and missing fields fall back to defaults.
    /// </summary>
    internal static (string Id, string Title, string Description, string Skills) ResolveTool(
        JsonElement body, string routeId)
    {
        ToolRequest parsed = null;
        try
        {
            // A body that is not an object, or one whose fields have the wrong types (such as
            // "title": 5), leaves parsed null. The whole request is then treated as having no
            // fields.
            if (body.ValueKind == JsonValueKind.Object)
                parsed = JsonSerializer.Deserialize<ToolRequest>(body);
        }
        catch { /* ignore */ }
        parsed ??= new ToolRequest();

        // The route id wins. A route "abc" with a body id "xyz" gives "abc", and with neither
        // present the result is "".
        var id = routeId ?? parsed.Id ?? "";
        var title = parsed.Title ?? id;
        var description = parsed.Description ?? "";
        // Skills stays null when absent, so CreateOrUpdate leaves an existing skills file
        // untouched.
        return (id, title, description, parsed.Skills);
    }

    private static bool CreateOrUpdate(KebabHttp.HTTPCtx ctx, string id)
    {
        try
        {
            // Missing fields fall back to defaults.
            var (toolId, title, description, skillsText) = ResolveTool(KebabHttp.ParseJsonBody(ctx), id);
            if (string.IsNullOrEmpty(toolId))
            {
                KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "id required" });
                return true;
            }
            var dir = Path.Combine(Root, toolId);
            // Rejects ids whose full path is not a direct child of Root. For example "a/b" has
            // parent Root/a, ".." resolves above Root, and "." resolves to Root itself.
            if (!IsToolDir(dir))
            {
                KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "bad id" });
                return true;
            }
            Directory.CreateDirectory(dir);
            // desc.json is fully rewritten, so omitted fields reset to their defaults and
            // createdAt is restamped on every update.
            var meta = new
            {
                id = toolId,
                title,
                description,
                createdAt = DateTime.UtcNow.ToString("O"),
            };
            File.WriteAllText(Path.Combine(dir, "desc.json"), JsonSerializer.Serialize(meta, JsonFile.Indented));
            // An empty string still writes an empty skills.md. Only skills.md is written, and
            // EnumerateTools checks that name before SKILL.md.
            if (skillsText != null)
                File.WriteAllText(Path.Combine(dir, "skills.md"), skillsText);
            KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, tool = meta });
        }
        catch (Exception ex)
        {
            // Any exception, such as an I/O error, becomes a 500 response carrying its message.
            KebabHttp.WriteJson(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
        return true;
    }

    private static bool ReadFile(KebabHttp.HTTPCtx ctx, string id, string rel)
    {
        var dir = Path.Combine(Root, id);
        // Normalizing first collapses ".." segments, so the prefix test below sees the real
        // target.
        var full = Path.GetFullPath(Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator keeps a sibling folder such as "abc2" from matching "abc". An
        // empty rel resolves to the folder itself, lacks that separator, and is rejected.
        if (!IsToolDir(dir) ||
            !full.StartsWith(Path.GetFullPath(dir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "bad path" });
            return true;
        }
        // File.Exists is false for directories, so a folder path also returns 404.
        if (!File.Exists(full))
        {
            KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "not found" });
            return true;
        }
        var bytes = File.ReadAllBytes(full);
        var ext = Path.GetExtension(full).TrimStart('.').ToLowerInvariant();
        ctx.Response.StatusCode = 200;
        // Only .md gets a text type. Everything else, desc.json included, is sent as raw bytes.
        ctx.Response.ContentType = ext == "md" ? "text/markdown; charset=utf-8" : "application/octet-stream";
        ctx.Response.Write(bytes, 0, bytes.Length);
        return true;
    }

    /// <summary>
    /// Compares the parent of the resolved path with the resolved Root, ignoring case.
    /// </summary>
    private static bool IsToolDir(string dir) =>
        string.Equals(Path.GetDirectoryName(Path.GetFullPath(dir)), Path.GetFullPath(Root),
            StringComparison.OrdinalIgnoreCase);

    // -------- index scan --------

    private static IEnumerable<(string Id, string Title, string Description, string SkillsPath)> EnumerateTools()
    {
        // If Root does not exist, the sequence is empty.
        if (!Directory.Exists(Root)) yield break;
        foreach (var dir in Directory.EnumerateDirectories(Root))
        {
            // The folder name is the id. Title defaults to it and description defaults to empty.
            var id = Path.GetFileName(dir);
            var title = id;
            var description = "";
            var descPath = Path.Combine(dir, "desc.json");
            if (File.Exists(descPath))
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(descPath));
                    // Only string-valued fields override the defaults, and a malformed desc.json
                    // is ignored so the folder still lists.
                    if (doc.RootElement.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String)
                        title = t.GetString();
                    if (doc.RootElement.TryGetProperty("description", out var ds) && ds.ValueKind == JsonValueKind.String)
                        description = ds.GetString();
                }
                catch { }
            }
            // skills.md is preferred over SKILL.md, and the path is null when neither exists.
            var skillsPath = new[] { "skills.md", "SKILL.md" }
                .Select(n => Path.Combine(dir, n))
                .FirstOrDefault(File.Exists);
            // Results are produced lazily, so each caller's ToList triggers a fresh directory
            // scan.
            yield return (id, title, description, skillsPath);
        }
    }
}
