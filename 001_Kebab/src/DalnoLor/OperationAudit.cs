using System.Text;
using System.Text.Json;
using static Kebab.DalnoLor.KebabHttp;
using Microsoft.AspNetCore.Http;

namespace Kebab.DalnoLor;

// ── OperationAudit: append-only "flight recorder" of operations ──
// Every entry carries both the MODULE (terminal, files, brokers, …) and the
// ACTOR (resolved principal: agent:<name> | client:<claim> | process:<pid>
// | operator@<address> | system), so the log can be read by feature or by
// who pulled the trigger.
//
// Two write paths, one file:
//   1. RecordHttp: mutating /api/* requests (POST/PUT/PATCH/DELETE), with
//      module, actor, outcome and duration derived from the request.
//   2. Record: direct calls where the caller knows the intent better than
//      the URL (e.g. llm:key:create); needs no HttpContext.
//
// Storage: JSONL under <dataDir>/audit/operations.jsonl, with a bounded
// memory window for queries.
internal static class OperationAudit
{
    private static readonly object Sync = new();
    private static readonly List<OperationAuditEntry> Entries = new();
    private const int MemoryCap = 4000;

    // Seeded so the module list always includes the known subsystems even
    // on a fresh node (merged with whatever actually shows up in the log).
    private static readonly string[] SeedModules =
    {
        "agent-composer", "auth", "brokers", "cockpits", "files",
        "llm", "overseer", "reception", "reverse-proxy", "task-center", "terminal",
    };

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static string _path = "";

    // Resolves a caller pid to an agent name.  Leaving it null disables
    // agent resolution.
    internal static Func<int, string>? AgentResolver { get; set; }

    // Open/attach the JSONL file under the data dir and load the tail.
    public static void Init(string dataDir)
    {
        // Init swaps the path and the window under the same lock that Record uses, so no write
        // lands between the clear and the reload.
        lock (Sync)
        {
            var dir = Path.Combine(dataDir ?? "", "audit");
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "operations.jsonl");
            Entries.Clear();
            if (!File.Exists(_path)) return;
            // Only the last MemoryCap lines are kept, but the whole file is still read.
            // Unparseable lines are dropped, so the window can start with fewer than 4000 entries.
            foreach (var line in File.ReadLines(_path).TakeLast(MemoryCap))
            {
                try
                {
                    var e = JsonSerializer.Deserialize<OperationAuditEntry>(line, JsonOptions);
                    // Lines without an Id are skipped.
                    if (e is not null && !String.IsNullOrWhiteSpace(e.Id)) Entries.Add(e);
                }
                catch { /* tolerate a torn tail line */ }
            }
        }
    }

    // #TESTS: fresh in-memory window with no resolver.
    internal static void InternalResetForTests(string dataDir)
    {
        // The resolver is cleared before Init so the reloaded window never uses a resolver from an
        // earlier test.
        AgentResolver = null;
        Init(dataDir);
    }

    // ── Classification ────────────────────────────────────────────
    // Only /api/* and only state-changing verbs: reads (GET) and other
    // routes are not part of this audit.
    public static bool ShouldRecord(string method, string path)
    {
        if (String.IsNullOrWhiteSpace(path) || !path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
            return false;
        return String.Equals(method, "POST", StringComparison.OrdinalIgnoreCase)
            || String.Equals(method, "PUT", StringComparison.OrdinalIgnoreCase)
            || String.Equals(method, "PATCH", StringComparison.OrdinalIgnoreCase)
            || String.Equals(method, "DELETE", StringComparison.OrdinalIgnoreCase);
    }

    // ── Automatic path ────────────────────────────────────────────
    // The actor comes from the caller headers (caller pid, parent pid,
    // claimed caller); without any of them, the remote address is used.
    public static void RecordHttp(HttpContext ctx, long durationMs, Exception? error = null)
    {
        if (ctx is null || !ShouldRecord(ctx.Request.Method, ctx.Request.Path.Value ?? "")) return;

        var path = ctx.Request.Path.Value ?? "/";
        var callerPid = HeaderInt(ctx, "X-DalnoLor-Caller-Pid");
        var parentPid = HeaderInt(ctx, "X-DalnoLor-Parent-Pid");
        var claimed = ctx.Request.Headers["X-DalnoLor-Caller"].ToString().Trim();
        var actor = ResolveActor(callerPid, parentPid, claimed);
        // An empty actor means no agent, claimed caller or pid was found. Without a remote address
        // the actor becomes "operator@local".
        if (String.IsNullOrWhiteSpace(actor))
            actor = "operator@" + (ctx.Connection.RemoteIpAddress?.ToString() ?? "local");

        // A thrown error is logged as 500 whatever status the response already holds. Any other
        // status is judged on its own: 2xx and 3xx count as "ok", everything else as "error".
        var status = error is null ? ctx.Response.StatusCode : StatusCodes.Status500InternalServerError;
        var module = DeriveModule(path);
        var operation = (ctx.Request.Method ?? "GET").ToUpperInvariant() + " " + path;
        var target = path;
        var outcome = status is >= 200 and < 400 ? "ok" : "error";
        var detail = error?.Message ?? "";
        Record(module, operation, target, outcome, actor, detail, status,
               durationMs, callerPid, parentPid, source: "http");
    }

    // ── Manual path (intent the URL doesn't carry) ────────────────
    // One statement, e.g. OperationAudit.Record("llm", "llm:key:create",
    // keyPrefix, actor: who).
    public static OperationAuditEntry Record(
        string? module,
        string? operation,
        string? target,
        string? outcome = "ok",
        string? actor = "system",
        string? detail = "",
        int status = StatusCodes.Status200OK,
        long durationMs = 0,
        int callerPid = 0,
        int parentPid = 0,
        string? source = "internal")
    {
        var entry = new OperationAuditEntry
        {
            Id = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..8],
            At = DateTime.UtcNow.ToString("O"),
            Module = Clean(module, 80, "core"),
            Operation = Clean(operation, 180, "operation"),
            Target = Clean(target, 300, ""),
            Actor = Clean(actor, 160, "system"),
            Source = Clean(source, 80, "internal"),
            Outcome = Clean(outcome, 40, "ok"),
            Status = status,
            DurationMs = Math.Max(0, durationMs),
            CallerPid = Math.Max(0, callerPid),
            ParentPid = Math.Max(0, parentPid),
            Detail = Clean(detail, 800, ""),
        };
        lock (Sync)
        {
            Entries.Add(entry);
            while (Entries.Count > MemoryCap) Entries.RemoveAt(0);
            // Before Init sets _path, entries live only in the memory window and nothing is
            // written to disk.
            if (!String.IsNullOrWhiteSpace(_path))
            {
                // The directory is created again on every write, so appending still works if the
                // audit folder disappears after Init.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // One serialized entry per line with no byte-order mark, so Init can parse every
                // line as plain JSON.
                File.AppendAllText(_path, JsonSerializer.Serialize(entry) + Environment.NewLine,
                    new UTF8Encoding(false));
            }
        }
        return entry;
    }

    // ── Queries ───────────────────────────────────────────────────
    // GET /api/audit?module=&actor=&limit=  → newest first.
    public static IReadOnlyList<OperationAuditEntry> Query(string module = "", string actor = "", int limit = 200)
    {
        // Zero or negative limits return one row, and limits over 1000 return at most 1000.
        limit = Math.Clamp(limit, 1, 1000);
        lock (Sync)
        {
            IEnumerable<OperationAuditEntry> q = Entries.AsEnumerable().Reverse();
            if (!String.IsNullOrWhiteSpace(module))
                q = q.Where(x => String.Equals(x.Module, module, StringComparison.OrdinalIgnoreCase));
            if (!String.IsNullOrWhiteSpace(actor))
                q = q.Where(x => String.Equals(x.Actor, actor, StringComparison.OrdinalIgnoreCase));
            return q.Take(limit).ToList();
        }
    }

    // Newest first: records tagged module "reception" and everything
    // attributed to actor agent:<name>.
    public static IReadOnlyList<OperationAuditEntry> QueryForReception(string? agentName, int limit = 100)
    {
        // With no agent name, only entries whose module is "reception" match.
        var receptionActor = String.IsNullOrWhiteSpace(agentName) ? "" : "agent:" + agentName.Trim();
        lock (Sync)
        {
            return Entries.AsEnumerable().Reverse()
                .Where(x => String.Equals(x.Module, "reception", StringComparison.OrdinalIgnoreCase)
                         || (!String.IsNullOrEmpty(receptionActor)
                             && String.Equals(x.Actor, receptionActor, StringComparison.OrdinalIgnoreCase)))
                .Take(Math.Clamp(limit, 1, 500)).ToList();
        }
    }

    // Exact route match for GET /api/audit.
    public static bool TryHandle(HTTPCtx ctx)
    {
        // A trailing slash is trimmed, so "/api/audit/" routes here too.
        var path = (ctx.Request.LocalPath ?? "").TrimEnd('/');
        if (!String.Equals(path, "/api/audit", StringComparison.OrdinalIgnoreCase) || ctx.Request.Method != "GET")
            return false;
        var qs = ParseQuery(ctx.Request.Query ?? "", true, true);
        qs.TryGetValue("module", out var module);
        qs.TryGetValue("actor", out var actor);
        // A missing or unparseable limit falls back to 200, and Query then clamps it.
        var limit = qs.TryGetValue("limit", out var ls) && Int32.TryParse(ls, out var l) ? l : 200;
        var rows = Query(module ?? "", actor ?? "", limit);
        string[] modules;
        lock (Sync)
        {
            // The module list is built from the whole memory window, not only the returned rows.
            // Names that differ only in case appear once.
            modules = SeedModules.Concat(Entries.Select(x => x.Module))
                .Where(x => !String.IsNullOrWhiteSpace(x))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        WriteJson(ctx.Response, 200, new { ok = true, module = module ?? "", actor = actor ?? "", count = rows.Count, modules, entries = rows });
        return true;
    }

    // ── Helpers: actor resolution ─────────────────────────────────

    private static int HeaderInt(HttpContext ctx, string name)
        => Int32.TryParse(ctx.Request.Headers[name].ToString(), out var v) && v > 0 ? v : 0;

    private static string ResolveActor(int callerPid, int parentPid, string claimed)
    {
        // Caller pid first, then its parent (a tool invoked by an agent
        // still attributes to the agent).
        foreach (var pid in new[] { callerPid, parentPid }.Where(x => x > 0).Distinct())
        {
            try
            {
                var name = AgentResolver?.Invoke(pid);
                if (!String.IsNullOrWhiteSpace(name)) return "agent:" + name.Trim();
            }
            catch { /* resolution is best-effort */ }
        }
        // A claimed caller name counts only after resolving by pid has failed. A bare pid is used
        // only when there is no claim either.
        if (!String.IsNullOrWhiteSpace(claimed)) return "client:" + claimed;
        if (callerPid > 0) return "process:" + callerPid;
        if (parentPid > 0) return "process:" + parentPid;
        return "";
    }

    // Best module from the request path alone.
    internal static string DeriveModule(string path)
    {
        // For example, "/api/plugins/Foo/run" gives "foo", "/api/ai/terminal-x" gives "terminal",
        // "/api/clipboard" gives "files" and "/api/version" gives "core".
        var segs = (path ?? "").Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // /api/plugins/<plugin>/... → that plugin's slug.
        if (segs.Length >= 3 && String.Equals(segs[0], "api", StringComparison.OrdinalIgnoreCase)
            && String.Equals(segs[1], "plugins", StringComparison.OrdinalIgnoreCase))
            return segs[2].ToLowerInvariant();
        if (segs.Length < 2) return "core";              // e.g. /api/version
        var area = segs[1].ToLowerInvariant();
        if (area == "ai" && segs.Length > 2 && segs[2].StartsWith("terminal", StringComparison.OrdinalIgnoreCase)) return "terminal";
        if (area.StartsWith("terminal", StringComparison.OrdinalIgnoreCase)) return "terminal";   // /api/terminal/*
        if (area == "file" || area == "clipboard") return "files";                                // /api/file/*
        return area;                                     // brokers, cockpits, overseer, llm, reception, …
    }

    private static string Clean(string? value, int max, string fallback)
    {
        var t = (value ?? "").Trim();
        if (String.IsNullOrEmpty(t)) return fallback;
        // Values over the limit are cut to max characters and then get "...", so a stored field
        // can be up to max+3 long: a 100-character module becomes 80 characters plus "...", 83 in
        // all.
        return t.Length <= max ? t : t[..max] + "...";
    }
}
