/*
 * Serves an HTTP API under /api/plugins/coaching/ that stores books as one folder each (meta.json
 * plus an optional book.md) and keeps all coaches in a single JSON store. It also renders a coach
 * into a prompt preview. Init must run before any request so the storage paths are set. TryHandle
 * matches each request by path and method and sends it to a handler, which writes a JSON response
 * and returns true; it returns false when no route matches. Writes first turn the body into
 * explicit field values with ResolveBook or ResolveCoach, and only then touch disk.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kebab.DalnoLor;

/// Backend for the Coaching plugin. Books are stored as markdown (plus meta.json) under
/// <dataDir>/coaching/books/<id>/. Coaches are saved in coaches.json.
internal static class CoachingPlugin
{
    /// <summary>
    /// Guards the load-modify-save cycle in PutCoach so that two concurrent coach writes cannot
    /// overwrite each other's changes; book reads and writes and coach reads do not take this lock.
    /// </summary>
    private static readonly object Sync = new object();
    /// <summary>
    /// Null until Init runs, like CoachesPath and PromptTemplatePath.
    /// </summary>
    private static string BooksRoot;
    private static string CoachesPath;
    /// Template under <pluginsRoot>/coaching/, set by Init.
    private static string PromptTemplatePath;

    public sealed class BookMeta
    {
        public string id { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string updatedAt { get; set; }
    }

    public sealed class Coach
    {
        public string id { get; set; }
        public string name { get; set; }
        public List<string> bookIds { get; set; } = new List<string>();
        public string state { get; set; }
        public string createdAt { get; set; }
        public string updatedAt { get; set; }
    }

    public sealed class CoachStore
    {
        public List<Coach> coaches { get; set; } = new List<Coach>();
    }

    /// <summary>
    /// Only the books folder is created here; the folder holding coaches.json is created later by
    /// SaveCoaches on the first save.
    /// </summary>
    public static void Init(string dataDir, string pluginsRoot)
    {
        BooksRoot = Path.Combine(dataDir, "coaching", "books");
        CoachesPath = Path.Combine(dataDir, "coaching", "coaches.json");
        PromptTemplatePath = Path.Combine(pluginsRoot, "coaching", "prompt.md.template");
        Directory.CreateDirectory(BooksRoot);
    }

    public static bool TryHandle(KebabHttp.HTTPCtx ctx)
    {
        var path = ctx.Request.LocalPath ?? "";
        // The prefix test ignores case, but the sub-routes and methods below are compared exactly,
        // so a "books" POST with method "post" falls through and returns false.
        if (!path.StartsWith("/api/plugins/coaching/", StringComparison.OrdinalIgnoreCase)) return false;
        var sub = path.Substring("/api/plugins/coaching/".Length);
        var method = ctx.Request.Method ?? "GET";

        if (sub == "state" && method == "GET") return State(ctx);
        if (sub == "books" && method == "POST") return PutBook(ctx, null);
        // Example: "books/intro" gives rest "intro", no slash, id "intro" and tail "".
        // "books/intro/x" gives tail "x", matches nothing here and falls through to false.
        // "books/" gives an empty id.
        if (sub.StartsWith("books/"))
        {
            var rest = sub.Substring("books/".Length);
            var slash = rest.IndexOf('/');
            var id = slash < 0 ? rest : rest.Substring(0, slash);
            var tail = slash < 0 ? "" : rest.Substring(slash + 1);
            if (tail == "" && method == "GET") return ReadBook(ctx, id);
            if (tail == "" && method == "POST") return PutBook(ctx, id);
        }
        if (sub == "coaches" && method == "GET") return ListCoaches(ctx);
        if (sub == "coaches" && method == "POST") return PutCoach(ctx, null);
        if (sub.StartsWith("coaches/"))
        {
            var rest = sub.Substring("coaches/".Length);
            var slash = rest.IndexOf('/');
            var id = slash < 0 ? rest : rest.Substring(0, slash);
            var tail = slash < 0 ? "" : rest.Substring(slash + 1);
            if (tail == "" && method == "GET") return ReadCoach(ctx, id);
            if (tail == "" && method == "POST") return PutCoach(ctx, id);
            if (tail == "prompt-preview" && method == "POST") return PromptPreview(ctx, id);
        }
        return false;
    }

    private static bool State(KebabHttp.HTTPCtx ctx)
    {
        // Only the metadata of each book is returned; Item2, the book.md path, is dropped.
        var books = EnumerateBooks().Select(b => b.Item1).ToList();
        var coaches = LoadCoaches();
        KebabHttp.WriteJson(ctx.Response, 200, new
        {
            ok = true,
            books,
            coaches = coaches.coaches,
            promptTemplateAvailable = File.Exists(PromptTemplatePath),
        });
        return true;
    }

    // ---------------------------------------------------------------
    // Books
    // ---------------------------------------------------------------
    private static bool ReadBook(KebabHttp.HTTPCtx ctx, string id)
    {
        // Matches on the id inside meta.json (or the folder-name fallback from EnumerateBooks),
        // not on the route segment as a path. For a tuple, FirstOrDefault returns the default
        // tuple, whose null Item1 signals that no book matched.
        var entry = EnumerateBooks().FirstOrDefault(x => x.Item1.id == id);
        if (entry.Item1 == null) { KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "book not found" }); return true; }
        // A book whose folder has no book.md is still found and returns empty markdown.
        var markdown = File.Exists(entry.Item2) ? File.ReadAllText(entry.Item2) : "";
        KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, book = entry.Item1, markdown });
        return true;
    }

    /// Pure body resolver: maps route + body into explicit field values. The route id
    /// wins over the body's id.
    internal static (string Id, string Title, string Description, string Content) ResolveBook(
        JsonElement body, string? routeId)
    {
        // A body that is not a JSON object, such as an array or null, is treated as an empty
        // request.
        BookRequest? req = null;
        if (body.ValueKind == JsonValueKind.Object)
            req = JsonSerializer.Deserialize<BookRequest>(body.GetRawText());
        req ??= new BookRequest();
        // An empty route id from "books/" is not null, so it still wins over the body's id and
        // PutBook answers 400. Example: no route id and body {"id":"intro"} gives ("intro",
        // "intro", "", null).
        var id = routeId ?? req.Id ?? "";
        return (id, req.Title ?? id, req.Description ?? "", req.Content);
    }

    private static bool PutBook(KebabHttp.HTTPCtx ctx, string? id)
    {
        try
        {
            var resolved = ResolveBook(KebabHttp.ParseJsonBody(ctx), id);
            id = resolved.Id;
            var title = resolved.Title;
            var description = resolved.Description;
            var content = resolved.Content;
            if (string.IsNullOrEmpty(id)) { KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "id required" }); return true; }

            var root = Path.GetFullPath(BooksRoot);
            // Containment check: "../x" resolves outside the root and fails. "." resolves to the
            // root itself, which lacks the trailing separator in rootPrefix, so it fails too.
            var dir = Path.GetFullPath(Path.Combine(root, id));
            var rootPrefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
            if (!dir.StartsWith(rootPrefix, StringComparison.Ordinal))
            {
                KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "invalid id" });
                return true;
            }
            Directory.CreateDirectory(dir);
            // meta.json is rewritten in full on every POST, so omitting title resets it to the id
            // and omitting description resets it to "".
            var meta = new BookMeta { id = id, title = title, description = description, updatedAt = DateTime.UtcNow.ToString("O") };
            File.WriteAllText(Path.Combine(dir, "meta.json"), JsonSerializer.Serialize(meta, JsonFile.Indented));
            // A null content leaves any existing book.md as it was, so metadata can change without
            // resending the text.
            if (content != null) File.WriteAllText(Path.Combine(dir, "book.md"), content);
            KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, book = meta });
        }
        catch (JsonException ex) { KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = ex.Message }); }
        catch (Exception ex) { KebabHttp.WriteJson(ctx.Response, 500, new { ok = false, error = ex.Message }); }
        return true;
    }

    /// <summary>
    /// Lazy enumeration: it yields one entry per subfolder that has a meta.json, paired with the
    /// book.md path, which may not exist.
    /// </summary>
    private static IEnumerable<(BookMeta, string)> EnumerateBooks()
    {
        if (!Directory.Exists(BooksRoot)) yield break;
        foreach (var d in Directory.EnumerateDirectories(BooksRoot))
        {
            var metaPath = Path.Combine(d, "meta.json");
            if (!File.Exists(metaPath)) continue;   // no meta.json under <id>/ -> skip it
            BookMeta? meta = null;
            // An unreadable or invalid meta.json is swallowed; that folder then falls back to its
            // folder name for id and title instead of breaking the listing.
            try { meta = JsonSerializer.Deserialize<BookMeta>(File.ReadAllText(metaPath)); } catch { }
            if (meta == null) meta = new BookMeta { id = Path.GetFileName(d), title = Path.GetFileName(d) };
            // An empty id must also become the folder name, so this is an explicit check
            // (?? / ??= would keep the empty string).
            if (string.IsNullOrEmpty(meta.id)) meta.id = Path.GetFileName(d);
            yield return (meta, Path.Combine(d, "book.md"));
        }
    }

    // ---------------------------------------------------------------
    // Coaches
    // ---------------------------------------------------------------
    private static bool ListCoaches(KebabHttp.HTTPCtx ctx)
    {
        var store = LoadCoaches();
        KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, coaches = store.coaches });
        return true;
    }

    private static bool ReadCoach(KebabHttp.HTTPCtx ctx, string id)
    {
        var store = LoadCoaches();
        // Linear search; if ids repeat in the store, the first match wins.
        var c = store.coaches.FirstOrDefault(x => x.id == id);
        if (c == null) { KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "coach not found" }); return true; }
        KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, coach = c });
        return true;
    }

    /// <summary>
    /// Property names are mapped to the lowercase JSON keys because System.Text.Json matches names
    /// case-sensitively by default.
    /// </summary>
    private sealed class BookRequest
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("title")] public string? Title { get; set; }
        [JsonPropertyName("description")] public string? Description { get; set; }
        [JsonPropertyName("content")] public string? Content { get; set; }
    }

    private sealed class CoachRequest
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("bookIds")] public List<string>? BookIds { get; set; }
        [JsonPropertyName("state")] public string? State { get; set; }
    }

    /// Pure body resolver: maps route + body into explicit field values. The route id
    /// wins over the body's id. When no id is supplied at all (POST without id), a new
    /// one is generated, so the caller is on a create path.
    internal static (string Id, string Name, List<string> BookIds, string State) ResolveCoach(
        JsonElement body, string? routeId)
    {
        CoachRequest? req = null;
        if (body.ValueKind == JsonValueKind.Object)
            req = JsonSerializer.Deserialize<CoachRequest>(body.GetRawText());
        req ??= new CoachRequest();
        // Because the route id wins, a POST to "coaches/c1" always targets c1, whatever id the
        // body carries.
        var id = routeId ?? req.Id ?? Ids.NewShort();
        // Nulls and empty strings are dropped. Example: route "c1" and body
        // {"name":"A","bookIds":["x","",null]} give ("c1", "A", ["x"], "idle").
        var bookIds = (req.BookIds ?? new List<string>()).Where(s => !string.IsNullOrEmpty(s)).ToList();
        return (id, req.Name ?? id, bookIds, req.State ?? "idle");
    }

    private static bool PutCoach(KebabHttp.HTTPCtx ctx, string id)
    {
        try
        {
            var resolved = ResolveCoach(KebabHttp.ParseJsonBody(ctx), id);
            id = resolved.Id;
            var name = resolved.Name;
            var bookIds = resolved.BookIds;
            var state = resolved.State;
            lock (Sync)
            {
                // The store is loaded inside the lock so that the read, the change and SaveCoaches
                // act on one consistent snapshot.
                var store = LoadCoaches();
                var now = DateTime.UtcNow.ToString("O");
                var existing = store.coaches.FirstOrDefault(x => x.id == id);
                if (existing == null)
                {
                    // createdAt is set only when a coach is created, so later updates keep the
                    // original value.
                    existing = new Coach { id = id, createdAt = now };
                    store.coaches.Add(existing);
                }
                // Fields are replaced wholesale: an omitted name becomes the id, omitted bookIds
                // clear the list, and an omitted state becomes "idle".
                existing.name = name;
                existing.bookIds = bookIds;   // already filtered to non-empty strings by ResolveCoach
                existing.state = state;
                existing.updatedAt = now;
                SaveCoaches(store);
                KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, coach = existing });
            }
        }
        catch (JsonException ex) { KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = ex.Message }); }
        catch (Exception ex) { KebabHttp.WriteJson(ctx.Response, 500, new { ok = false, error = ex.Message }); }
        return true;
    }

    /// Live preview of how the coach would be rendered into the prompt. Nothing is written.
    private static bool PromptPreview(KebabHttp.HTTPCtx ctx, string id)
    {
        try
        {
            var store = LoadCoaches();
            var coach = store.coaches.FirstOrDefault(x => x.id == id);
            // Reads go through LoadCoaches without taking Sync.
            if (coach == null) { KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "coach not found" }); return true; }

            // Template lives in plugins/coaching/.
            // Absence falls back to an inline default so the UI still sees a preview.
            var tmpl = File.Exists(PromptTemplatePath)
                ? File.ReadAllText(PromptTemplatePath)
                : "Coach: ${coachName}\nBooks:\n${bookList}\n";
            // Lists book ids, not titles, one per line. Example: ["a","b"] gives "  - a\n  - b",
            // and an empty list gives "".
            var bookList = string.Join("\n", coach.bookIds.Select(b => "  - " + b));
            // Each Replace swaps every literal occurrence in order. Text inserted by an earlier
            // step, such as a name containing "${state}", is seen by the later steps. Placeholders
            // not listed here stay in the output unchanged.
            var rendered = tmpl
                .Replace("${coachName}", coach.name ?? "")
                .Replace("${coachId}", coach.id ?? "")
                .Replace("${bookList}", bookList)
                .Replace("${state}", coach.state ?? "");

            KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, prompt = rendered });
        }
        catch (Exception ex) { KebabHttp.WriteJson(ctx.Response, 500, new { ok = false, error = ex.Message }); }
        return true;
    }

    private static CoachStore LoadCoaches() => JsonFile.ReadOrNew<CoachStore>(CoachesPath);

    private static void SaveCoaches(CoachStore s)
    {
        // Needed because Init creates only the books folder. The whole store is serialized and
        // overwrites the file each time.
        Directory.CreateDirectory(Path.GetDirectoryName(CoachesPath)!);
        File.WriteAllText(CoachesPath, JsonSerializer.Serialize(s, JsonFile.Indented));
    }
}
