/*
 * Keeps recent agent operation entries in process memory: one list for the kebab scope and one
 * list per terminal id, each capped at DefaultLimit by PushBounded so the oldest entries fall off
 * the front. TryHandle routes HTTP requests under the plugin prefix to the state, record, read and
 * count handlers. In-process callers use RecordTerminalInternal, RecordKebabInternal and
 * GetKebabEntries instead. Every read or write of the lists happens under the single Sync lock,
 * and every read returns a newest-first array built by ReadBounded, optionally filtered to AI or
 * MCP sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Kebab.DalnoLor;

namespace Kebab.DalnoLor;

/// <summary>
/// Agent 操作历史 · 服务器侧内存环（/api/plugins/agent-operation-history/*）。
///
/// URL：
///   GET  /api/plugins/agent-operation-history/state
///   POST /api/plugins/agent-operation-history/record
///        body: { scope:"kebab"|"terminal", action, source, detail?, terminalId?, terminalName? }
///   GET  /api/plugins/agent-operation-history/kebab?limit=N&aiOnly=true|false
///   GET  /api/plugins/agent-operation-history/terminal/:id?limit=N&aiOnly=true|false
///   GET  /api/plugins/agent-operation-history/terminal/:id/count?aiOnly=true|false
///
/// 说明：
/// - 环上限 100（`DefaultLimit`），溢出后从头部移除最旧条目。
/// - `aiOnly=true` 仅返回 source 以 `ai/` 开头、等于 `ai` 或以 `mcp` 开头的条目。
/// - 本插件纯内存环，不做磁盘持久化。
/// </summary>
internal static class AgentOperationHistoryPlugin
{
    /// <summary>
    /// Used both as the cap on each stored list and as the default and maximum for read limits.
    /// </summary>
    private const int DefaultLimit = 100;
    private const string KebabScope = "kebab";
    /// <summary>历史品牌名 scope（与客户端 scope 取舍保持一致，服务端兼容）。</summary>
    private static string LegacyKebabScope
    {
        // Accepted case-insensitively both as a record scope and as a read route, and stored as
        // "kebab".
        get { return "terminalman"; }
    }

    /// <summary>
    /// Filled either by NormalizeEntry from a request body or by the internal record methods, which
    /// always give meta an empty dictionary; the same object is stored and echoed back.
    /// </summary>
    public sealed class Entry
    {
        public string timestamp { get; set; }
        public string scope { get; set; }
        public string action { get; set; }
        public string source { get; set; }
        public string terminalId { get; set; }
        public string terminalName { get; set; }
        public string detail { get; set; }
        public Dictionary<string, object> meta { get; set; }
    }

    /// <summary>
    /// Guards KebabRing, TerminalRings and every list held inside TerminalRings.
    /// </summary>
    private static readonly object Sync = new object();
    private static readonly List<Entry> KebabRing = new List<Entry>();
    /// <summary>
    /// Keyed by terminal id with the default case-sensitive comparer; a list is created on the
    /// first record for an id and only ResetForTests removes it.
    /// </summary>
    private static readonly Dictionary<string, List<Entry>> TerminalRings =
        new Dictionary<string, List<Entry>>();

    /// <summary>
    /// 插件 HTTP 分发。返回 false 表示未命中本插件前缀，由宿主继续交给其他插件或 404。
    /// </summary>
    public static bool TryHandle(KebabHttp.HTTPCtx ctx)
    {
        var path = ctx.Request.LocalPath ?? "";
        // Only the prefix match ignores case; the comparisons below are exact, so "State" or
        // "Record" fall through to false.
        if (!path.StartsWith("/api/plugins/agent-operation-history/", StringComparison.OrdinalIgnoreCase))
            return false;

        var rest = path.Substring("/api/plugins/agent-operation-history/".Length);
        // The method is compared exactly, so it must be uppercase; a null method is treated as
        // GET.
        var method = ctx.Request.Method ?? "GET";

        if (rest == "state" && method == "GET") return State(ctx);
        if (rest == "record" && method == "POST") return Record(ctx);

        // 兼容路由：scope 仅保留 Kebab；/kebab 别名。历史 scope 名保留服务端兼容。
        if (rest == KebabScope || string.Equals(rest, LegacyKebabScope, StringComparison.OrdinalIgnoreCase))
        {
            // A non-GET request on this route falls through to the final return false.
            if (method == "GET") return ReadKebab(ctx);
        }

        if (rest.StartsWith("terminal/"))
        {
            // 剥掉组件前缀 terminal/ 后切 id 与后缀（/count）。
            var after = rest.Substring("terminal/".Length);
            // Splits on the first slash: "terminal/t1/count" gives id "t1" and suffix "count";
            // "terminal/t1/" gives suffix "" and reads t1; "terminal/" gives an empty id, which
            // the read handler answers with 400.
            var slash = after.IndexOf('/');
            string id = slash < 0 ? after : after.Substring(0, slash);
            string suffix = slash < 0 ? "" : after.Substring(slash + 1);
            if (suffix == "" && method == "GET") return ReadTerminal(ctx, id);
            if (suffix == "count" && method == "GET") return TerminalCount(ctx, id);
        }
        return false;
    }

    private static bool State(KebabHttp.HTTPCtx ctx)
    {
        lock (Sync)
        {
            // The counts are taken inside the lock so they match one moment in time; the terminals
            // order is the dictionary's enumeration order.
            var counts = TerminalRings
                .Select(kv => new { terminalId = kv.Key, count = kv.Value.Count })
                .ToArray();
            KebabHttp.WriteJson(ctx.Response, 200, new
            {
                ok = true,
                limit = DefaultLimit,
                kebabCount = KebabRing.Count,
                terminalCount = counts.Length,
                terminals = counts
            });
        }
        return true;
    }

    private static bool Record(KebabHttp.HTTPCtx ctx)
    {
        JsonElement body = KebabHttp.ParseJsonBody(ctx);
        // GetStringField yields null for a non-object body, a missing scope or a non-string scope,
        // so all of these end in the 400 below.
        var scope = GetStringField(body, "scope");
        // "KEBAB" or the legacy name becomes "kebab"; "terminal", by contrast, must already be
        // exactly lowercase.
        if (IsKebabScope(scope)) scope = KebabScope;
        if (scope != KebabScope && scope != "terminal")
        {
            KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "scope must be kebab or terminal" });
            return true;
        }

        var normalized = NormalizeEntry(body, scope);
        // Runs after normalization, so a whitespace-only terminalId has already become null and is
        // rejected here.
        if (scope == "terminal" && string.IsNullOrWhiteSpace(normalized.terminalId))
        {
            KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "terminalId required when scope=terminal" });
            return true;
        }

        lock (Sync)
        {
            if (scope == KebabScope)
            {
                PushBounded(KebabRing, normalized);
            }
            else
            {
                if (!TerminalRings.TryGetValue(normalized.terminalId, out var list))
                {
                    list = new List<Entry>();
                    TerminalRings[normalized.terminalId] = list;
                }
                PushBounded(list, normalized);
            }
        }
        // Echoes the stored entry, including the server-side timestamp and the defaults that
        // replaced missing fields.
        KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, entry = normalized });
        return true;
    }

    private static bool ReadKebab(KebabHttp.HTTPCtx ctx)
    {
        int limit = ParseIntQuery(ctx, "limit", DefaultLimit);
        bool aiOnly = ParseBoolQuery(ctx, "aiOnly", false);
        Entry[] rows;
        lock (Sync)
        {
            rows = ReadBounded(KebabRing, limit, aiOnly);
        }
        KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, log = rows });
        return true;
    }

    /// <summary>供进程内模块读取 Kebab 操作环（只读快照）。</summary>
    internal static Entry[] GetKebabEntries(int limit, bool aiOnly)
    {
        lock (Sync)
        {
            // The array is new, so callers can use it outside the lock, but the Entry objects in
            // it are the stored instances.
            return ReadBounded(KebabRing, limit, aiOnly);
        }
    }

    private static bool ReadTerminal(KebabHttp.HTTPCtx ctx, string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "id required" });
            return true;
        }
        int limit = ParseIntQuery(ctx, "limit", DefaultLimit);
        bool aiOnly = ParseBoolQuery(ctx, "aiOnly", false);
        Entry[] rows;
        lock (Sync)
        {
            // An id that was never recorded yields an empty log with status 200, not an error.
            rows = TerminalRings.TryGetValue(id, out var list)
                ? ReadBounded(list, limit, aiOnly)
                : Array.Empty<Entry>();
        }
        KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, log = rows });
        return true;
    }

    private static bool TerminalCount(KebabHttp.HTTPCtx ctx, string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "id required" });
            return true;
        }
        bool aiOnly = ParseBoolQuery(ctx, "aiOnly", false);
        int count;
        lock (Sync)
        {
            // Counts the whole stored list, which is at most DefaultLimit entries, and ignores any
            // limit query.
            if (!TerminalRings.TryGetValue(id, out var list)) count = 0;
            else count = aiOnly ? list.Count(e => IsAiSource(e.source)) : list.Count;
        }
        KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, count });
        return true;
    }

    // ────────── 内部工具 ──────────

    private static Entry NormalizeEntry(JsonElement body, string scope)
    {
        // The time is taken on the server in round-trip UTC form; the body has no way to set it.
        var ts = DateTime.UtcNow.ToString("O");
        // action and source are trimmed and default to "unknown"; terminalId and terminalName are
        // kept untrimmed but become null when blank; a missing or non-string detail becomes "".
        return new Entry
        {
            timestamp = ts,
            scope = scope,
            action = NullOrEmpty(GetStringField(body, "action")) ? "unknown" : GetStringField(body, "action").Trim(),
            source = NullOrEmpty(GetStringField(body, "source")) ? "unknown" : GetStringField(body, "source").Trim(),
            terminalId = NullOrEmpty(GetStringField(body, "terminalId")) ? null : GetStringField(body, "terminalId"),
            terminalName = NullOrEmpty(GetStringField(body, "terminalName")) ? null : GetStringField(body, "terminalName"),
            detail = GetStringField(body, "detail") ?? "",
            meta = ParseMeta(body),
        };
    }

    /// <summary>record 请求体里的 meta 是任意 JSON 对象；这里把它摊平成字典。</summary>
    private static Dictionary<string, object> ParseMeta(JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object) return new Dictionary<string, object>();
        if (!body.TryGetProperty("meta", out var metaEl) || metaEl.ValueKind != JsonValueKind.Object)
            return new Dictionary<string, object>();
        var d = new Dictionary<string, object>();
        foreach (var p in metaEl.EnumerateObject())
        {
            // Integers that fit in Int64 become long and other numbers become double, while nested
            // objects and arrays are kept as raw JSON text: {"n":3,"x":1.5,"o":{"a":1}} gives 3L,
            // 1.5 and "{\"a\":1}".
            d[p.Name] = p.Value.ValueKind switch
            {
                JsonValueKind.String => (object)p.Value.GetString(),
                JsonValueKind.Number => p.Value.TryGetInt64(out var lv) ? (object)lv : p.Value.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                _ => p.Value.GetRawText()
            };
        }
        return d;
    }

    private static void PushBounded(List<Entry> list, Entry e)
    {
        // The list stays oldest-first: with 100 entries, adding a 101st removes index 0.
        list.Add(e);
        while (list.Count > DefaultLimit)
            list.RemoveAt(0);
    }

    /// <summary>倒序读取（最新优先）；aiOnly 下只保留 source 以 ai/ 开头、等于 ai 或以 mcp 开头的条目。</summary>
    private static Entry[] ReadBounded(List<Entry> list, int limit, bool aiOnly)
    {
        // Clamps to 1..DefaultLimit: 0 or -3 becomes 100, and 500 becomes 100.
        if (limit <= 0) limit = DefaultLimit;
        if (limit > DefaultLimit) limit = DefaultLimit;
        IEnumerable<Entry> src = aiOnly
            ? list.Where(e => IsAiSource(e.source))
            : list;
        var arr = src.ToArray();
        // 截取最后 limit 条再倒序
        int start = Math.Max(0, arr.Length - limit);
        var tail = new Entry[arr.Length - start];
        Array.Copy(arr, start, tail, 0, tail.Length);
        Array.Reverse(tail);
        return tail;
    }

    private static bool IsAiSource(string source)
    {
        if (string.IsNullOrWhiteSpace(source)) return false;
        // The match is case-insensitive after trimming: "AI/chat", "ai" and "mcp-tool" match, but
        // "air" does not, and any string beginning with "mcp" matches.
        var s = source.Trim().ToLowerInvariant();
        return s.StartsWith("ai/") || s == "ai" || s.StartsWith("mcp");
    }

    private static string GetStringField(JsonElement body, string name)
    {
        // Returns null rather than throwing for a non-object body, a missing property or a
        // non-string value such as 5.
        if (body.ValueKind != JsonValueKind.Object) return null;
        if (!body.TryGetProperty(name, out var el)) return null;
        if (el.ValueKind != JsonValueKind.String) return null;
        return el.GetString();
    }

    private static bool NullOrEmpty(string s) { return string.IsNullOrWhiteSpace(s); }

    private static bool IsKebabScope(string scope)
    {
        return string.Equals(scope, KebabScope, StringComparison.OrdinalIgnoreCase)
            || string.Equals(scope, LegacyKebabScope, StringComparison.OrdinalIgnoreCase);
    }

    private static int ParseIntQuery(KebabHttp.HTTPCtx ctx, string key, int fallback)
    {
        var raw = KebabHttp.QueryGet(ctx, key);
        if (string.IsNullOrEmpty(raw)) return fallback;
        // Non-numeric, zero or negative values all fall back, so explicit limits are always
        // positive.
        if (!int.TryParse(raw, out var v) || v <= 0) return fallback;
        return v;
    }

    private static bool ParseBoolQuery(KebabHttp.HTTPCtx ctx, string key, bool fallback)
    {
        var raw = KebabHttp.QueryGet(ctx, key);
        if (string.IsNullOrEmpty(raw)) return fallback;
        // Any present value other than "true" (any case) or "1", such as "yes", gives false rather
        // than the fallback.
        return raw.Equals("true", StringComparison.OrdinalIgnoreCase) || raw == "1";
    }

    /// <summary>
    /// 供其他插件在不经过 HTTP 的情况下直接记录一条终端操作历史。
    /// </summary>
    internal static Entry RecordTerminalInternal(
        string terminalId,
        string action,
        string source,
        string detail = "",
        string terminalName = null)
    {
        // Returns null and stores nothing when the id is blank; otherwise the id is stored exactly
        // as given, without trimming.
        if (string.IsNullOrWhiteSpace(terminalId)) return null;
        var e = new Entry
        {
            timestamp = DateTime.UtcNow.ToString("O"),
            scope = "terminal",
            action = string.IsNullOrWhiteSpace(action) ? "unknown" : action.Trim(),
            source = string.IsNullOrWhiteSpace(source) ? "unknown" : source.Trim(),
            terminalId = terminalId,
            terminalName = terminalName,
            detail = detail ?? "",
            meta = new Dictionary<string, object>(),
        };
        lock (Sync)
        {
            if (!TerminalRings.TryGetValue(terminalId, out var list))
            {
                list = new List<Entry>();
                TerminalRings[terminalId] = list;
            }
            PushBounded(list, e);
        }
        return e;
    }

    /// <summary>与 RecordTerminalInternal 对偶，写 Kebab 操作历史。</summary>
    internal static Entry RecordKebabInternal(
        string action,
        string source,
        string detail = "",
        string terminalId = null,
        string terminalName = null)
    {
        // No terminal id is required here; the optional terminal fields are stored as passed.
        var e = new Entry
        {
            timestamp = DateTime.UtcNow.ToString("O"),
            scope = KebabScope,
            action = string.IsNullOrWhiteSpace(action) ? "unknown" : action.Trim(),
            source = string.IsNullOrWhiteSpace(source) ? "unknown" : source.Trim(),
            terminalId = terminalId,
            terminalName = terminalName,
            detail = detail ?? "",
            meta = new Dictionary<string, object>(),
        };
        lock (Sync)
        {
            PushBounded(KebabRing, e);
        }
        return e;
    }

    /// <summary>（测试辅助）清空内存环。</summary>
    internal static void ResetForTests()
    {
        // Clears both the kebab list and every terminal list at once.
        lock (Sync)
        {
            KebabRing.Clear();
            TerminalRings.Clear();
        }
    }
}
