/*
 * Stores and serves deliveries under the data directory. Each delivery is a folder named by a
 * random hex id that holds a meta.json and its uploaded files, and a separate deliveries.json
 * index keeps a summary row for each meta. TryHandle routes /api/deliveries requests to the
 * create, list, read, status, feedback, pin, delete, upload and download handlers, while
 * TryHandleStaticServe serves website-type bodies under /deliveries/. Each handler that changes
 * state takes the shared Sync lock, loads meta.json, mutates it, saves it and only then rewrites
 * the index. Ids from URLs pass IsSafeId, and relative file paths pass IsSafeRel and then a
 * full-path containment check before the disk is touched.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Kebab.Shared.Json;

namespace Kebab.DalnoLor;

using static KebabHttp;

/// <summary>
/// Deliveries — webpages and files an AI agent wants the human to review and decide on.
///
/// Each delivery gets its own folder under <c>data/deliveries/{id}/</c> with a meta.json
/// and any number of arbitrary files. The agent uploads files via PUT; the meta keeps a status
/// (pending/accepted/rejected/archived) and a conversation thread. The human reads,
/// views the live preview, and responds via the same thread.
///
/// The manifest <c>data/deliveries.json</c> is the lightweight index — we keep it in
/// lockstep with each delivery's meta.json; the listing endpoint reads the index and
/// every detail endpoint reads the per-delivery meta.json for fresh data.
///
/// Website deliveries are served at <c>/deliveries/{id}/</c>; the files of any delivery
/// are served through <c>/api/deliveries/{id}/files/</c> and <c>/api/deliveries/{id}/preview/</c>.
/// </summary>
internal static class DeliveryPlugin
{
    /// <summary>
    /// API routes match this prefix case-insensitively, so "/API/Deliveries" also lands here;
    /// TryHandle treats the bare prefix, with or without a trailing slash, as the collection route.
    /// </summary>
    private const string Prefix = "/api/deliveries";
    // Public, non-/view/ dispatch path for delivery "website" bodies.
    private const string ServePrefix = "/deliveries/";

    /// <summary>
    /// One process-wide lock around every read-modify-write of meta.json and deliveries.json.
    /// UpdateIndexEntry and the Load/Save helpers don't lock on their own, so callers must hold it.
    /// File bodies are read in GetFile and TryHandleStaticServe without it.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// Both paths are recomputed from Config.DataDir on each access, not cached.
    /// </summary>
    private static string Root => Path.Combine(Config.DataDir, "deliveries");
    private static string IndexFile => Path.Combine(Config.DataDir, "deliveries.json");

    /// <summary>
    /// Summary row stored in deliveries.json. It copies Meta's scalar fields but swaps the file
    /// list for FileCount and SizeBytes and leaves out the feedback thread; only IndexEntryFromMeta
    /// builds it.
    /// </summary>
    public sealed class IndexEntry
    {
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("type")] public string Type { get; set; } // "website" | "file"
        [JsonPropertyName("title")] public string Title { get; set; }
        [JsonPropertyName("description")] public string Description { get; set; }
        [JsonPropertyName("sourceAgentName")] public string SourceAgentName { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; } = "pending";
        [JsonPropertyName("createdAt")] public string CreatedAt { get; set; }
        [JsonPropertyName("updatedAt")] public string UpdatedAt { get; set; }
        [JsonPropertyName("entrypoint")] public string? Entrypoint { get; set; }
        [JsonPropertyName("fileCount")] public int FileCount { get; set; }
        [JsonPropertyName("sizeBytes")] public long SizeBytes { get; set; }
        [JsonPropertyName("pinned")] public bool Pinned { get; set; }
    }

    /// <summary>
    /// Root object of deliveries.json; a missing or unreadable file yields a fresh instance with
    /// Version 1 and no entries.
    /// </summary>
    public sealed class IndexFileShape
    {
        [JsonPropertyName("version")] public int Version { get; set; } = 1;
        [JsonPropertyName("deliveries")] public List<IndexEntry> Deliveries { get; set; } = new();
    }

    /// <summary>
    /// One uploaded file; Path is the relative path exactly as given in the first PUT URL, with
    /// forward slashes.
    /// </summary>
    public sealed class FileEntry
    {
        [JsonPropertyName("path")] public string Path { get; set; }
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("contentType")] public string ContentType { get; set; }
    }

    /// <summary>
    /// One thread message. Status, soft Delete and Feedback append these, and At is set to the
    /// meta's new UpdatedAt.
    /// </summary>
    public sealed class FeedbackEntry
    {
        [JsonPropertyName("at")] public string At { get; set; }
        [JsonPropertyName("by")] public string By { get; set; }        // "human" | "system" | the sender's name
        [JsonPropertyName("kind")] public string Kind { get; set; }     // "comment" | "status"
        [JsonPropertyName("text")] public string Text { get; set; }
    }

    /// <summary>
    /// Full per-delivery record kept in {Root}/{id}/meta.json, the source every index entry is
    /// rebuilt from.
    /// </summary>
    public sealed class Meta
    {
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("type")] public string Type { get; set; }
        [JsonPropertyName("title")] public string Title { get; set; }
        [JsonPropertyName("description")] public string Description { get; set; }
        [JsonPropertyName("sourceAgentName")] public string SourceAgentName { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; } = "pending";
        [JsonPropertyName("createdAt")] public string CreatedAt { get; set; }
        [JsonPropertyName("updatedAt")] public string UpdatedAt { get; set; }
        [JsonPropertyName("entrypoint")] public string? Entrypoint { get; set; }
        [JsonPropertyName("files")] public List<FileEntry> Files { get; set; } = new();
        [JsonPropertyName("feedback")] public List<FeedbackEntry> Feedback { get; set; } = new();
        [JsonPropertyName("pinned")] public bool Pinned { get; set; }
    }

    // ---------- Static file delivery (/deliveries/{id}/... and /api/deliveries/{id}/files/...) ----------

    /// <summary>
    /// Dispatch path for delivery bodies. Files live at
    /// <c>{DataDir}/deliveries/{id}/{entrypoint-and-extras}</c>; the URL space is
    /// <c>/deliveries/{id}/{path}</c> (path defaults to entrypoint when omitted).
    /// </summary>
    public static bool TryHandleStaticServe(HTTPCtx ctx)
    {
        var p = ctx.Request.LocalPath ?? "";
        // Returning false lets other handlers try the request; true means a response was written,
        // error responses included.
        if (!p.StartsWith(ServePrefix, StringComparison.OrdinalIgnoreCase)) return false;
        var method = ctx.Request.Method ?? "GET";
        // HEAD gets the same status and headers as GET but no body, since the final write is
        // skipped for it.
        if (method != "GET" && method != "HEAD")
        {
            WriteJson(ctx.Response, 405, new { ok = false, error = "method not allowed on /deliveries/" });
            return true;
        }

        // Example: "/deliveries/ab12/css/site.css" gives id "ab12" and rel "css/site.css";
        // "/deliveries/ab12" gives rel "" and falls back to the entrypoint below; "/deliveries/"
        // gives an empty id and a 400.
        var rest = p.Substring(ServePrefix.Length);
        var slash = rest.IndexOf('/');
        var id = slash < 0 ? rest : rest.Substring(0, slash);
        var rel = slash < 0 ? "" : rest.Substring(slash + 1);

        if (string.IsNullOrWhiteSpace(id) || !IsSafeId(id))
        {
            WriteJson(ctx.Response, 400, new { ok = false, error = "invalid delivery id" });
            return true;
        }

        Meta? meta;
        // The lock covers only the meta load, keeping it from overlapping a SaveMeta; the file
        // body is read later without it.
        lock (Sync) meta = LoadMeta(id);
        if (meta == null)
        {
            WriteJson(ctx.Response, 404, new { ok = false, error = "delivery not found", id });
            return true;
        }
        // Refuse to serve file-type deliveries as a flat site — viewer handles those.
        if (string.Equals(meta.Type, "file", StringComparison.OrdinalIgnoreCase))
        {
            WriteJson(ctx.Response, 403, new { ok = false, error = "file-type deliveries are not served at /deliveries/; use /api/deliveries/{id}/files/{path}", id });
            return true;
        }
        if (string.IsNullOrEmpty(rel))
        {
            // Website deliveries get "index.html" at creation; this fallback also covers metas
            // whose entrypoint is null or empty. The entrypoint still passes through IsSafeRel
            // below, so a stored value like "../x" is rejected.
            rel = string.IsNullOrEmpty(meta.Entrypoint) ? "index.html" : meta.Entrypoint!;
        }
        if (!IsSafeRel(rel))
        {
            WriteJson(ctx.Response, 400, new { ok = false, error = "invalid path" });
            return true;
        }

        // IsSafeRel already refuses "..", but this resolves the full path and requires it to sit
        // strictly inside the delivery folder. Appending the separator stops a sibling folder such
        // as "ab12x" from passing as a prefix match of "ab12".
        var dir = Path.Combine(Root, id);
        var full = Path.GetFullPath(Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar)));
        var dirFull = Path.GetFullPath(dir);
        if (!full.StartsWith(dirFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            WriteJson(ctx.Response, 400, new { ok = false, error = "path traversal blocked" });
            return true;
        }
        if (!File.Exists(full))
        {
            WriteJson(ctx.Response, 404, new { ok = false, error = "file not found in delivery", id, file = rel });
            return true;
        }

        // The whole file is read into memory; PutFile caps uploads at 50 MB.
        var bytes = File.ReadAllBytes(full);
        ctx.Response.StatusCode = 200;
        // The content type comes from the extension alone and decides the CSP: HTML, SVG and XML
        // get DeliverySandboxPolicy, while every other type gets the same directives without
        // "sandbox".
        ctx.Response.ContentType = GuessContentType(rel);
        // Delivery HTML is the agent's site; let it use its own resources, but
        // block network connections and cross-origin frame embedding (preview iframe is fine).
        // Markup runs in a sandbox with its own opaque origin, apart from the app.
        ctx.Response.Headers["Content-Security-Policy"] = IsScriptableContent(ctx.Response.ContentType)
            ? DeliverySandboxPolicy
            : "default-src 'self' 'unsafe-inline' 'unsafe-eval' data: blob:; connect-src 'none'; frame-ancestors 'self';";
        if (method == "GET") ctx.Response.Write(bytes, 0, bytes.Length);
        return true;
    }

    /// <summary>
    /// Same directives as the non-scriptable policy plus "sandbox", which allows scripts, forms,
    /// popups, modals and downloads but omits allow-same-origin. Both TryHandleStaticServe and
    /// GetFile use it.
    /// </summary>
    private const string DeliverySandboxPolicy =
        "sandbox allow-scripts allow-forms allow-popups allow-modals allow-downloads; " +
        "default-src 'self' 'unsafe-inline' 'unsafe-eval' data: blob:; connect-src 'none'; frame-ancestors 'self';";

    /// <summary>
    /// Prefix match on the value from GuessContentType, so charset suffixes don't matter:
    /// "text/html; charset=utf-8" matches, "image/png" doesn't.
    /// </summary>
    private static bool IsScriptableContent(string contentType)
    {
        return contentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase)
            || contentType.StartsWith("image/svg+xml", StringComparison.OrdinalIgnoreCase)
            || contentType.StartsWith("application/xml", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Routes every /api/deliveries request. It returns true whenever it wrote a response,
    /// including 400, 404 and 405, and false only when the path isn't under the prefix.
    /// </summary>
    public static bool TryHandle(HTTPCtx ctx)
    {
        var p = ctx.Request.LocalPath ?? "";
        if (!p.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;

        var method = ctx.Request.Method ?? "GET";

        // Collection route, exactly "/api/deliveries" or "/api/deliveries/": GET lists, POST
        // creates.
        if (p.Length == Prefix.Length || p == "/api/deliveries/")
        {
            if (method == "GET") return List(ctx);
            if (method == "POST") return Create(ctx);
            WriteJson(ctx.Response, 405, new { ok = false, error = "method not allowed" });
            return true;
        }
        // Lets paths like "/api/deliveriesX", which share the prefix text but aren't under it, go
        // to other handlers.
        if (!p.StartsWith("/api/deliveries/", StringComparison.OrdinalIgnoreCase)) return false;
        // Example: "/api/deliveries/ab12/files/site/a.css" gives id "ab12" and sub
        // "files/site/a.css", and then relFile "site/a.css".
        var rest = p.Substring(Prefix.Length + 1);
        var slash = rest.IndexOf('/');
        var id = slash < 0 ? rest : rest.Substring(0, slash);
        var sub = slash < 0 ? "" : rest.Substring(slash + 1);

        if (string.IsNullOrWhiteSpace(id) || !IsSafeId(id))
        {
            WriteJson(ctx.Response, 400, new { ok = false, error = "invalid id" });
            return true;
        }

        // Named subroutes are compared ordinally and case-sensitively, while "files/" and
        // "preview/" match case-insensitively. A files/ or preview/ path with any other method,
        // such as DELETE, falls through to the 404 below.
        if (sub == "" && method == "GET") return Read(ctx, id);
        if (sub == "" && method == "DELETE") return Delete(ctx, id);
        if (sub == "status" && method == "POST") return Status(ctx, id);
        if (sub == "feedback" && method == "POST") return Feedback(ctx, id);
        if (sub == "pin" && method == "POST") return Pin(ctx, id);
        if (sub.StartsWith("files/", StringComparison.OrdinalIgnoreCase))
        {
            var relFile = sub.Substring("files/".Length);
            if (method == "PUT") return PutFile(ctx, id, relFile);
            if (method == "GET") return GetFile(ctx, id, relFile, false);
        }
        if (sub.StartsWith("preview/", StringComparison.OrdinalIgnoreCase))
        {
            var relFile = sub.Substring("preview/".Length);
            if (method == "GET") return GetFile(ctx, id, relFile, true);
        }

        WriteJson(ctx.Response, 404, new { ok = false, error = "unknown delivery route", id, sub });
        return true;
    }

    private static bool List(HTTPCtx ctx)
    {
        IndexFileShape idx;
        lock (Sync) idx = LoadIndex();
        // Archived entries stay hidden unless ?archived=1 or ?archived=true is given.
        var showArchived = string.Equals(QueryGet(ctx, "archived"), "1", StringComparison.Ordinal)
                            || string.Equals(QueryGet(ctx, "archived"), "true", StringComparison.OrdinalIgnoreCase);
        // UpdatedAt values are fixed-width UTC round-trip ("O") strings, so ordinal descending
        // order is newest first by time.
        var items = idx.Deliveries
            .Where(d => showArchived || !string.Equals(d.Status, "archived", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(d => d.UpdatedAt, StringComparer.Ordinal)
            .ToArray();
        // Built from the index alone, never from meta.json, so list fields are only as fresh as
        // the last index write; totalStored counts every entry, archived or not.
        WriteJson(ctx.Response, 200, new { ok = true, version = idx.Version, count = items.Length, totalStored = idx.Deliveries.Count, deliveries = items });
        return true;
    }

    /// <summary>
    /// Body shape for POST; each property is nullable so ParseCreate can tell absent fields from
    /// given ones.
    /// </summary>
    internal sealed class CreateRequest
    {
        [JsonPropertyName("type")] public string? Type { get; set; }
        [JsonPropertyName("title")] public string? Title { get; set; }
        [JsonPropertyName("description")] public string? Description { get; set; }
        [JsonPropertyName("sourceAgentName")] public string? SourceAgentName { get; set; }
        [JsonPropertyName("entrypoint")] public string? Entrypoint { get; set; }
    }

    /// <summary>
    /// Build the create payload from the JSON body, filling in defaults for missing fields.
    /// </summary>
    internal static CreateRequest ParseCreate(JsonElement body)
    {
        // A body that isn't a JSON object, or one that fails to deserialize, leaves payload null
        // and yields an all-defaults request, which then fails Create's title check.
        CreateRequest? payload = null;
        try
        {
            if (body.ValueKind == JsonValueKind.Object)
            {
                payload = JsonSerializer.Deserialize<CreateRequest>(body.GetRawText());
            }
        }
        catch { }
        payload ??= new CreateRequest();
        // Defaults are type "file", an empty description and agent name, and a trimmed title, so a
        // whitespace-only title becomes "" and is rejected. The entrypoint defaults to
        // "index.html" only when type is exactly "website" (case-sensitive); file deliveries keep
        // null.
        payload.Type ??= "file";
        payload.Title = (payload.Title ?? "").Trim();
        payload.Description ??= "";
        payload.SourceAgentName ??= "";
        payload.Entrypoint ??= payload.Type == "website" ? "index.html" : null;
        return payload;
    }

    private static bool Create(HTTPCtx ctx)
    {
        var body = KebabHttp.ParseJsonBody(ctx);
        var payload = ParseCreate(body);

        var type = payload.Type!;
        // The check is case-sensitive, so "Website" gets a 400.
        if (type != "website" && type != "file")
        { WriteJson(ctx.Response, 400, new { ok = false, error = "type must be 'website' or 'file'" }); return true; }

        var title = payload.Title!;
        if (string.IsNullOrEmpty(title))
        { WriteJson(ctx.Response, 400, new { ok = false, error = "title required" }); return true; }

        // CreatedAt and UpdatedAt start equal; later handlers move only UpdatedAt.
        var now = DateTime.UtcNow.ToString("O");
        var id = NewId();
        var meta = new Meta
        {
            Id = id, Type = type, Title = title,
            Description = payload.Description!, SourceAgentName = payload.SourceAgentName!,
            Status = "pending", CreatedAt = now, UpdatedAt = now, Entrypoint = payload.Entrypoint,
            Files = new List<FileEntry>(), Feedback = new List<FeedbackEntry>(), Pinned = false,
        };

        // Folder first, then meta.json, then the index row, all under Sync. The row is appended
        // with Add rather than through UpdateIndexEntry.
        lock (Sync)
        {
            Directory.CreateDirectory(Path.Combine(Root, id));
            SaveMeta(meta);
            var idx = LoadIndex();
            idx.Deliveries.Add(IndexEntryFromMeta(meta));
            SaveIndex(idx);
        }

        // deliveryUrl points at the files route, where each file is then uploaded with PUT.
        WriteJson(ctx.Response, 200, new { ok = true, id, deliveryUrl = $"/api/deliveries/{id}/files/", meta });
        return true;
    }

    private static bool Read(HTTPCtx ctx, string id)
    {
        Meta? meta;
        // Returns the full meta, files and thread included, read from meta.json rather than the
        // index.
        lock (Sync) meta = LoadMeta(id);
        if (meta == null)
        { WriteJson(ctx.Response, 404, new { ok = false, error = "delivery not found", id }); return true; }
        WriteJson(ctx.Response, 200, new { ok = true, meta });
        return true;
    }

    private static bool Delete(HTTPCtx ctx, string id)
    {
        // Soft-delete by default — mark status as "archived" so the file tree stays intact.
        // Hard-delete requires explicit ?hard=1 and removes the folder.
        var hard = string.Equals(QueryGet(ctx, "hard"), "1", StringComparison.Ordinal)
                || string.Equals(QueryGet(ctx, "hard"), "true", StringComparison.OrdinalIgnoreCase);
        lock (Sync)
        {
            var meta = LoadMeta(id);
            if (meta == null)
            { WriteJson(ctx.Response, 404, new { ok = false, error = "delivery not found", id }); return true; }
            // Hard delete also requires a loadable meta, so a folder whose meta.json is missing or
            // unreadable gets a 404.
            if (hard)
            {
                var dir = Path.Combine(Root, id);
                // A failed folder delete is swallowed; the index row is still removed and
                // deleted=true reported.
                try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); } catch { }
                var idx = LoadIndex();
                idx.Deliveries.RemoveAll(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));
                SaveIndex(idx);
                WriteJson(ctx.Response, 200, new { ok = true, deleted = true, id });
                return true;
            }
            // Soft delete writes a "system" status entry to the thread, while Status writes
            // "human". List then hides the delivery unless archived ones are requested.
            meta.Status = "archived";
            meta.UpdatedAt = DateTime.UtcNow.ToString("O");
            meta.Feedback.Add(new FeedbackEntry { At = meta.UpdatedAt, By = "system", Kind = "status", Text = "soft-deleted (status=archived)" });
            SaveMeta(meta);
            UpdateIndexEntry(meta);
        }
        WriteJson(ctx.Response, 200, new { ok = true, archived = true, id });
        return true;
    }

    private static bool Status(HTTPCtx ctx, string id)
    {
        var body = KebabHttp.ParseJsonBody(ctx);
        var status = body.GetPropertyOrDefault("status").GetStringOrDefault("");
        // Validated case-sensitively before the lock and the meta lookup, so a bad status returns
        // 400 even for an unknown id.
        if (status != "pending" && status != "accepted" && status != "rejected" && status != "archived")
        { WriteJson(ctx.Response, 400, new { ok = false, error = "status must be pending|accepted|rejected|archived" }); return true; }
        var note = body.GetPropertyOrDefault("note").GetStringOrDefault("");

        lock (Sync)
        {
            var meta = LoadMeta(id);
            if (meta == null)
            { WriteJson(ctx.Response, 404, new { ok = false, error = "delivery not found", id }); return true; }

            meta.Status = status;
            meta.UpdatedAt = DateTime.UtcNow.ToString("O");
            // Thread text is the bare status or "status: note", e.g. "rejected: wrong colours".
            // Setting "archived" here hides the delivery from List just as a soft delete does.
            meta.Feedback.Add(new FeedbackEntry
            {
                At = meta.UpdatedAt, By = "human", Kind = "status",
                Text = string.IsNullOrEmpty(note) ? status : status + ": " + note,
            });
            SaveMeta(meta);
            UpdateIndexEntry(meta);
            WriteJson(ctx.Response, 200, new { ok = true, id, status, meta });
        }
        return true;
    }

    private static bool Feedback(HTTPCtx ctx, string id)
    {
        var body = KebabHttp.ParseJsonBody(ctx);
        var text = body.GetPropertyOrDefault("text").GetStringOrDefault("");
        if (string.IsNullOrWhiteSpace(text))
        { WriteJson(ctx.Response, 400, new { ok = false, error = "text required" }); return true; }
        // The author is stored as given, falling back to "human" through GetStringOrDefault when
        // no string is supplied.
        var by = body.GetPropertyOrDefault("by").GetStringOrDefault("human");

        lock (Sync)
        {
            var meta = LoadMeta(id);
            if (meta == null)
            { WriteJson(ctx.Response, 404, new { ok = false, error = "delivery not found", id }); return true; }

            // A comment bumps UpdatedAt, moving the delivery up in List, but leaves Status alone;
            // the response returns the whole thread.
            meta.UpdatedAt = DateTime.UtcNow.ToString("O");
            meta.Feedback.Add(new FeedbackEntry
            {
                At = meta.UpdatedAt, By = by, Kind = "comment", Text = text,
            });
            SaveMeta(meta);
            UpdateIndexEntry(meta);
            WriteJson(ctx.Response, 200, new { ok = true, id, feedback = meta.Feedback });
        }
        return true;
    }

    private static bool Pin(HTTPCtx ctx, string id)
    {
        var body = KebabHttp.ParseJsonBody(ctx);
        // Only a JSON true pins. False, a missing field or the string "true" all unpin. Pinning
        // changes UpdatedAt but adds no thread entry.
        var pinned = body.GetPropertyOrDefault("pinned").ValueKind == JsonValueKind.True;

        lock (Sync)
        {
            var meta = LoadMeta(id);
            if (meta == null)
            { WriteJson(ctx.Response, 404, new { ok = false, error = "delivery not found", id }); return true; }
            meta.Pinned = pinned;
            meta.UpdatedAt = DateTime.UtcNow.ToString("O");
            SaveMeta(meta);
            UpdateIndexEntry(meta);
            WriteJson(ctx.Response, 200, new { ok = true, id, pinned });
        }
        return true;
    }

    /// <summary>
    /// PUT /api/deliveries/{id}/files/{path...} — write an uploaded file into the delivery folder.
    /// The request body is stored as raw bytes.
    /// </summary>
    private static bool PutFile(HTTPCtx ctx, string id, string rel)
    {
        if (!IsSafeRel(rel))
        { WriteJson(ctx.Response, 400, new { ok = false, error = "invalid path" }); return true; }

        // Size is checked before taking the lock; 52,428,800 bytes is 50 × 1024 × 1024. A missing
        // body stores a zero-byte file.
        var bytes = ctx.Request.Body ?? Array.Empty<byte>();
        if (bytes.Length > 52_428_800) { WriteJson(ctx.Response, 413, new { ok = false, error = "delivery file exceeds 50 MB" }); return true; }

        lock (Sync)
        {
            // Uploads go only into deliveries with a loadable meta.json, of either type.
            var meta = LoadMeta(id);
            if (meta == null)
            { WriteJson(ctx.Response, 404, new { ok = false, error = "delivery not found", id }); return true; }

            var dir = Path.Combine(Root, id);
            var full = Path.GetFullPath(Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar)));
            var dirFull = Path.GetFullPath(dir);
            if (!full.StartsWith(dirFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            { WriteJson(ctx.Response, 400, new { ok = false, error = "path traversal blocked" }); return true; }

            // Creates nested folders for paths like "assets/img/a.png"; GetDirectoryName can't be
            // null because full lies strictly inside dirFull.
            var parent = Path.GetDirectoryName(full)!;
            Directory.CreateDirectory(parent);
            // The bytes are written before the meta is saved, so if SaveMeta throws, the file
            // stays on disk with no files entry.
            File.WriteAllBytes(full, bytes);

            // Re-uploading a path, matched case-insensitively, overwrites the bytes and updates
            // the existing entry's size and type instead of adding a second one; the stored Path
            // keeps the first upload's casing.
            var existing = meta.Files.FirstOrDefault(f => string.Equals(f.Path, rel, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                existing = new FileEntry { Path = rel };
                meta.Files.Add(existing);
            }
            existing.Size = bytes.Length;
            existing.ContentType = GuessContentType(rel);
            meta.UpdatedAt = DateTime.UtcNow.ToString("O");
            SaveMeta(meta);
            // UpdateIndexEntry recomputes FileCount and SizeBytes from the updated files list.
            UpdateIndexEntry(meta);

            WriteJson(ctx.Response, 200, new { ok = true, id, file = rel, size = bytes.Length, contentType = existing.ContentType });
        }
        return true;
    }

    /// <summary>
    /// GET /api/deliveries/{id}/files/{path...} — serve a file as an attachment with the right Content-Type.
    /// GET /api/deliveries/{id}/preview/{path...} — alias used by the dialog iframe; serves the file inline.
    /// </summary>
    private static bool GetFile(HTTPCtx ctx, string id, string rel, bool inline)
    {
        // No lock and no meta lookup: files are read straight from disk, so both website and file
        // deliveries are served here, and archived deliveries still serve because soft delete
        // leaves the folder in place.
        if (!IsSafeRel(rel))
        { WriteJson(ctx.Response, 400, new { ok = false, error = "invalid path" }); return true; }

        var dir = Path.Combine(Root, id);
        var full = Path.GetFullPath(Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar)));
        var dirFull = Path.GetFullPath(dir);
        if (!full.StartsWith(dirFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        { WriteJson(ctx.Response, 400, new { ok = false, error = "path traversal blocked" }); return true; }
        if (!File.Exists(full))
        { WriteJson(ctx.Response, 404, new { ok = false, error = "file not found", id, file = rel }); return true; }

        var bytes = File.ReadAllBytes(full);
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = GuessContentType(rel);
        if (!inline)
        {
            // Only the files/ route sets attachment. The filename is the last path segment with
            // double quotes replaced by "_", so a"b.txt becomes a_b.txt.
            ctx.Response.Headers["Content-Disposition"] = $"attachment; filename=\"{Path.GetFileName(rel).Replace('"', '_')}\"";
        }
        // Unlike TryHandleStaticServe, non-scriptable types get no CSP header here.
        if (IsScriptableContent(ctx.Response.ContentType))
        {
            ctx.Response.Headers["Content-Security-Policy"] = DeliverySandboxPolicy;
        }
        // TryHandle routes only GET to this method, so there is no HEAD branch.
        ctx.Response.Write(bytes, 0, bytes.Length);
        return true;
    }

    // ---------- helpers ----------

    private static bool IsSafeId(string id)
    {
        // Allows 1 to 64 characters of letters, digits, '-' and '_'. char.IsLetterOrDigit also
        // accepts non-ASCII letters. The 12 hex characters from NewId always pass.
        if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
        foreach (var ch in id) if (!char.IsLetterOrDigit(ch) && ch != '-' && ch != '_') return false;
        return true;
    }

    private static bool IsSafeRel(string rel)
    {
        // At most 512 characters, forward slashes only, relative, no drive letter. Each segment
        // must be non-empty and not "." or "..", so "a//b", "a/", "./x" and "x/../y" fail while
        // "site/index.html" passes.
        if (string.IsNullOrEmpty(rel) || rel.Length > 512) return false;
        if (rel.Contains("\\")) return false;
        if (rel.StartsWith("/")) return false;       // must be a relative path
        // "C:x" and "c:/x" both fail here because the second character is a colon.
        if (rel.Length >= 2 && rel[1] == ':') return false;  // drive letter
        foreach (var s in rel.Split('/')) if (s.Length == 0 || s == "." || s == "..") return false;
        return true;
    }

    private static string NewId()
    {
        // Six random bytes from the cryptographic generator become 12 lowercase hex characters,
        // two per byte; bytes 0x0a and 0xff contribute "0aff".
        Span<byte> bytes = stackalloc byte[6];
        RandomNumberGenerator.Fill(bytes);
        var sb = new StringBuilder(12);
        foreach (var b in bytes) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    private static IndexFileShape LoadIndex()
    {
        // A missing file and one that fails to parse both give an empty index, so a corrupt
        // deliveries.json makes List return no entries rather than an error.
        Directory.CreateDirectory(Config.DataDir);
        if (!File.Exists(IndexFile)) return new IndexFileShape();
        try
        {
            var raw = File.ReadAllText(IndexFile);
            var parsed = JsonSerializer.Deserialize<IndexFileShape>(raw);
            return parsed ?? new IndexFileShape();
        }
        catch { return new IndexFileShape(); }
    }

    private static void SaveIndex(IndexFileShape idx)
    {
        Directory.CreateDirectory(Config.DataDir);
        // The JSON goes to a .tmp sibling first and is then moved over the target, so the index is
        // replaced only once the full text is on disk. If the move throws, it copies instead and
        // tries to remove the temp file. UTF8Encoding(false) writes no byte-order mark.
        var json = JsonSerializer.Serialize(idx, JsonFile.Indented);
        var tmp = IndexFile + ".tmp";
        File.WriteAllText(tmp, json, new UTF8Encoding(false));
        try { File.Move(tmp, IndexFile, overwrite: true); }
        catch { File.Copy(tmp, IndexFile, overwrite: true); try { File.Delete(tmp); } catch { } }
    }

    private static Meta? LoadMeta(string id)
    {
        var path = Path.Combine(Root, id, "meta.json");
        // Both a missing and an unparsable meta.json return null, and each handler turns null into
        // a 404.
        if (!File.Exists(path)) return null;
        try
        {
            var raw = File.ReadAllText(path);
            return JsonSerializer.Deserialize<Meta>(raw);
        }
        catch { return null; }
    }

    private static void SaveMeta(Meta meta)
    {
        // Same temp-then-move write as SaveIndex, with the temp file next to meta.json; the
        // delivery folder is created if it's missing.
        Directory.CreateDirectory(Path.Combine(Root, meta.Id));
        var path = Path.Combine(Root, meta.Id, "meta.json");
        var json = JsonSerializer.Serialize(meta, JsonFile.Indented);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, json, new UTF8Encoding(false));
        try { File.Move(tmp, path, overwrite: true); }
        catch { File.Copy(tmp, path, overwrite: true); try { File.Delete(tmp); } catch { } }
    }

    private static void UpdateIndexEntry(Meta meta)
    {
        // Upsert by id, case-insensitive. It replaces the row in place, keeping its position, or
        // appends one when the index has none for this id. Callers already hold Sync.
        var idx = LoadIndex();
        var i = idx.Deliveries.FindIndex(d => string.Equals(d.Id, meta.Id, StringComparison.OrdinalIgnoreCase));
        var entry = IndexEntryFromMeta(meta);
        if (i >= 0) idx.Deliveries[i] = entry;
        else idx.Deliveries.Add(entry);
        SaveIndex(idx);
    }

    private static IndexEntry IndexEntryFromMeta(Meta meta)
    {
        // SizeBytes sums the recorded sizes, not sizes read from disk; files of 1200 and 300 bytes
        // give FileCount 2 and SizeBytes 1500.
        long size = 0;
        foreach (var f in meta.Files) size += f.Size;
        return new IndexEntry
        {
            Id = meta.Id, Type = meta.Type, Title = meta.Title, Description = meta.Description,
            SourceAgentName = meta.SourceAgentName, Status = meta.Status,
            CreatedAt = meta.CreatedAt, UpdatedAt = meta.UpdatedAt, Entrypoint = meta.Entrypoint,
            FileCount = meta.Files.Count, SizeBytes = size, Pinned = meta.Pinned,
        };
    }

    private static string GuessContentType(string rel)
    {
        // Only the final extension counts, lowercased: "Page.HTML" gives text/html, "a.tar.gz"
        // looks up "gz" and gets octet-stream, and a name with no dot looks up "" and also gets
        // octet-stream. Textual types other than SVG carry charset=utf-8.
        var ext = Path.GetExtension(rel).TrimStart('.').ToLowerInvariant();
        return ext switch
        {
            "html" or "htm" => "text/html; charset=utf-8",
            "js" => "application/javascript; charset=utf-8",
            "css" => "text/css; charset=utf-8",
            "json" => "application/json; charset=utf-8",
            "md" => "text/markdown; charset=utf-8",
            "txt" or "log" => "text/plain; charset=utf-8",
            "svg" => "image/svg+xml",
            "png" => "image/png",
            "jpeg" or "jpg" => "image/jpeg",
            "gif" => "image/gif",
            "webp" => "image/webp",
            "ico" => "image/x-icon",
            "pdf" => "application/pdf",
            "csv" => "text/csv; charset=utf-8",
            "xml" => "application/xml; charset=utf-8",
            _ => "application/octet-stream",
        };
    }
}
