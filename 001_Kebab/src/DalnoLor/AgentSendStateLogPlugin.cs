/*
 * Appends agent send and state-switch records as JSON lines to one file per UTC day under the data
 * directory's logs folder, and reads those files back for history and count queries. TryHandle
 * maps two URL prefixes onto the same Append, History and Count handlers, passing the file prefix
 * "agent-send" or "agent-state-switch"; only the send log applies query filters. Writes come
 * either from the HTTP append or from AppendInternal for in-process callers. Reads list the dated
 * files, parse every line and walk from the newest file and line backwards. The Sync lock
 * serializes appends and whole-file reads within this process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Kebab.DalnoLor;

namespace Kebab.DalnoLor;

/// <summary>
/// Agent 发送/切换日志 · 服务器侧 jsonl（/api/plugins/agent-send-log/append 等）。
///
/// 日志落点 logs/agent-{send,state-switch}-YYYY-MM-DD.jsonl。
///
/// URL：
///   POST /api/plugins/agent-send-log/append          body: { entry: {...} }
///   GET  /api/plugins/agent-send-log/history?agentName=&sourcePlugin=&senderName=&jobId=&limit=&offset=
///   GET  /api/plugins/agent-send-log/count?agentName=&sourcePlugin=&senderName=&jobId=
///   POST /api/plugins/agent-state-switch-log/append
///   GET  /api/plugins/agent-state-switch-log/history?limit=&offset=
///   GET  /api/plugins/agent-state-switch-log/count
/// </summary>
internal static class AgentSendStateLogPlugin
{
    /// <summary>
    /// Held only around each AppendAllText and ReadAllLines, so a read here never sees half of an
    /// append from this process; directory creation and JSON parsing happen outside it.
    /// </summary>
    private static readonly object Sync = new object();

    /// <summary>
    /// 日志存放目录：数据目录下的 logs/。
    /// </summary>
    private static string LogDir
    {
        // Recomputed from Config.DataDir on each access.
        get { return Path.Combine(Config.DataDir, "logs"); }
    }

    /// <summary>插件 HTTP 分发。返回 false 表示未命中前缀。</summary>
    public static bool TryHandle(KebabHttp.HTTPCtx ctx)
    {
        var path = ctx.Request.LocalPath ?? "";
        var method = ctx.Request.Method ?? "GET";

        // Only the prefix match ignores case; the sub-path and method must match exactly.
        if (path.StartsWith("/api/plugins/agent-send-log/", StringComparison.OrdinalIgnoreCase))
        {
            var rest = path.Substring("/api/plugins/agent-send-log/".Length);
            if (rest == "append" && method == "POST") return Append(ctx, "agent-send");
            if (rest == "history" && method == "GET") return History(ctx, "agent-send", filterSendFields: true);
            if (rest == "count" && method == "GET") return Count(ctx, "agent-send", filterSendFields: true);
            return false;
        }
        if (path.StartsWith("/api/plugins/agent-state-switch-log/", StringComparison.OrdinalIgnoreCase))
        {
            var rest = path.Substring("/api/plugins/agent-state-switch-log/".Length);
            if (rest == "append" && method == "POST") return Append(ctx, "agent-state-switch");
            if (rest == "history" && method == "GET") return History(ctx, "agent-state-switch", filterSendFields: false);
            if (rest == "count" && method == "GET") return Count(ctx, "agent-state-switch", filterSendFields: false);
            return false;
        }
        return false;
    }

    private static bool Append(KebabHttp.HTTPCtx ctx, string prefix)
    {
        JsonElement body = KebabHttp.ParseJsonBody(ctx);
        JsonElement entryEl;
        // The body must be an object whose entry is an object; that entry's raw JSON text is
        // appended unchanged, with no timestamp added.
        if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("entry", out entryEl) || entryEl.ValueKind != JsonValueKind.Object)
        {
            KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "body.entry (object) required" });
            return true;
        }
        try
        {
            // Only the UTC date part of this timestamp is used, to pick the day file.
            var ts = DateTime.UtcNow.ToString("O");
            var filePath = BuildLogFilePath(prefix, ts);
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            lock (Sync)
            {
                File.AppendAllText(filePath, entryEl.GetRawText() + "\n", Encoding.UTF8);
            }
            // The response carries the full path of the file that was written.
            KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, filePath = filePath });
        }
        catch (Exception ex)
        {
            // Any failure while creating the directory or appending is reported as 500 with the
            // exception message.
            KebabHttp.WriteJson(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
        return true;
    }

    private static bool History(KebabHttp.HTTPCtx ctx, string prefix, bool filterSendFields)
    {
        // This ParseIntQuery does not reject zero or negative values, so they are clamped here:
        // limit 0 becomes 1 and offset -5 becomes 0; limit has no upper bound.
        int limit = ParseIntQuery(ctx, "limit", 80);
        int offset = ParseIntQuery(ctx, "offset", 0);
        if (limit < 1) limit = 1;
        if (offset < 0) offset = 0;

        // default(Filters) has null fields, so IsEmpty is true and every line matches;
        // state-switch history therefore ignores filter queries.
        var filters = filterSendFields
            ? new Filters
            {
                AgentName = KebabHttp.QueryGet(ctx, "agentName") ?? "",
                SourcePlugin = KebabHttp.QueryGet(ctx, "sourcePlugin") ?? "",
                SenderName = KebabHttp.QueryGet(ctx, "senderName") ?? "",
                JobId = KebabHttp.QueryGet(ctx, "jobId") ?? "",
            }
            : default(Filters);
        var items = ReadHistory(prefix, limit, offset, filters);
        KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, log = items });
        return true;
    }

    private static bool Count(KebabHttp.HTTPCtx ctx, string prefix, bool filterSendFields)
    {
        var filters = filterSendFields
            ? new Filters
            {
                AgentName = KebabHttp.QueryGet(ctx, "agentName") ?? "",
                SourcePlugin = KebabHttp.QueryGet(ctx, "sourcePlugin") ?? "",
                SenderName = KebabHttp.QueryGet(ctx, "senderName") ?? "",
                JobId = KebabHttp.QueryGet(ctx, "jobId") ?? "",
            }
            : default(Filters);
        int count = CountHistory(prefix, filters);
        KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, count = count });
        return true;
    }

    private static string BuildLogFilePath(string prefix, string timestamp)
    {
        // The first ten characters of the round-trip timestamp are its YYYY-MM-DD date.
        var ymd = string.IsNullOrEmpty(timestamp) || timestamp.Length < 10 ? "unknown-date" : timestamp.Substring(0, 10);
        return Path.Combine(LogDir, prefix + "-" + ymd + ".jsonl");
    }

    private static List<string> ListLogFiles(string prefix)
    {
        if (!Directory.Exists(LogDir)) return new List<string>();
        // The wildcard pattern is broad, so the regex keeps only exact prefix-date names; the
        // ordinal sort on zero-padded dates puts them in chronological order.
        var pattern = prefix + "-*.jsonl";
        return Directory.EnumerateFiles(LogDir, pattern, SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileName)
            .Where(n => Regex.IsMatch(n, "^" + Regex.Escape(prefix) + "-\\d{4}-\\d{2}-\\d{2}\\.jsonl$", RegexOptions.IgnoreCase))
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>倒序拼装日志条目（跨文件从新到旧），应用 limit/offset。</summary>
    private static List<JsonElement> ReadHistory(string prefix, int limit, int offset, Filters filters)
    {
        var outList = new List<JsonElement>();
        var files = ListLogFiles(prefix);
        int remainingOffset = offset;
        // The newest file is last in the sorted list, so the loop runs backwards. Offset counts
        // only matching lines: with limit 2, offset 1 and newest matches A, B, C, A is skipped and
        // B, C are returned. Older files are not read once the limit is reached.
        for (int fi = files.Count - 1; fi >= 0 && outList.Count < limit; fi--)
        {
            var filePath = Path.Combine(LogDir, files[fi]);
            var lines = ReadJsonLines(filePath);
            for (int li = lines.Count - 1; li >= 0 && outList.Count < limit; li--)
            {
                var item = lines[li];
                if (!MatchesFilter(item, filters)) continue;
                if (remainingOffset > 0) { remainingOffset--; continue; }
                outList.Add(item);
            }
        }
        return outList;
    }

    private static int CountHistory(string prefix, Filters filters)
    {
        int count = 0;
        var files = ListLogFiles(prefix);
        // Unlike ReadHistory, this reads and parses every file completely, so its cost grows with
        // the total log size.
        for (int fi = files.Count - 1; fi >= 0; fi--)
        {
            var filePath = Path.Combine(LogDir, files[fi]);
            var lines = ReadJsonLines(filePath);
            for (int li = lines.Count - 1; li >= 0; li--)
            {
                if (!MatchesFilter(lines[li], filters)) continue;
                count++;
            }
        }
        return count;
    }

    private static List<JsonElement> ReadJsonLines(string filePath)
    {
        var outList = new List<JsonElement>();
        if (!File.Exists(filePath)) return outList;
        string[] rawLines;
        lock (Sync)
        {
            // The whole file is read at once under the lock; parsing below runs outside it.
            rawLines = File.ReadAllLines(filePath, Encoding.UTF8);
        }
        foreach (var raw in rawLines)
        {
            var line = raw.Trim();
            // Blank lines are skipped, and lines that fail to parse are dropped, so they appear in
            // neither history nor count.
            if (line.Length == 0) continue;
            try
            {
                using var doc = JsonDocument.Parse(line);
                // 必须 deep clone；RootElement 引用即将被 doc 释放的缓冲区。
                outList.Add(doc.RootElement.Clone());
            }
            catch { /* 损坏行：静默跳过 */ }
        }
        return outList;
    }

    private struct Filters
    {
        public string AgentName;
        public string SourcePlugin;
        public string SenderName;
        public string JobId;
        public bool IsEmpty { get { return string.IsNullOrEmpty(AgentName) && string.IsNullOrEmpty(SourcePlugin) && string.IsNullOrEmpty(SenderName) && string.IsNullOrEmpty(JobId); } }
    }

    private static bool MatchesFilter(JsonElement entry, Filters f)
    {
        // An empty filter accepts every parsed line, even one that is not a JSON object.
        if (f.IsEmpty) return true;
        if (entry.ValueKind != JsonValueKind.Object) return false;
        if (!StringFieldEquals(entry, "agentName", f.AgentName)) return false;
        if (!StringFieldEquals(entry, "sourcePlugin", f.SourcePlugin)) return false;
        if (!StringFieldEquals(entry, "senderName", f.SenderName)) return false;
        if (!StringFieldEquals(entry, "jobId", f.JobId)) return false;
        return true;
    }

    private static bool StringFieldEquals(JsonElement entry, string field, string expected)
    {
        // A blank expected value disables this field. Otherwise the field must be a JSON string
        // equal after trimming, ignoring case: " Bot " matches "bot", but a numeric jobId 42 never
        // matches.
        if (string.IsNullOrEmpty(expected)) return true;
        JsonElement el;
        if (!entry.TryGetProperty(field, out el) || el.ValueKind != JsonValueKind.String) return false;
        var actual = el.GetString();
        return string.Equals(actual?.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static int ParseIntQuery(KebabHttp.HTTPCtx ctx, string key, int fallback)
    {
        var raw = KebabHttp.QueryGet(ctx, key);
        if (string.IsNullOrEmpty(raw)) return fallback;
        if (!int.TryParse(raw, out var v)) return fallback;
        return v;
    }

    /// <summary>
    /// 自动记录一条 Agent 发送日志（agent-send-log），供进程内模块调用。
    /// 写入逻辑与 HTTP `/append` 等价，保持 jsonl 格式兼容。
    /// </summary>
    internal static void AppendAgentSendLog(object entry)
    {
        AppendInternal("agent-send", entry);
    }

    /// <summary>供进程内模块写 agent-state-switch 历史日志（jsonl 与 /append 一致）。</summary>
    internal static void AppendAgentStateSwitchLog(object entry)
    {
        AppendInternal("agent-state-switch", entry);
    }

    private static void AppendInternal(string prefix, object entry)
    {
        // A null entry writes nothing.
        if (entry == null) return;
        // Any failure in serializing, creating the directory or appending is swallowed, so callers
        // get no signal that the line was not written.
        try
        {
            var ts = DateTime.UtcNow.ToString("O");
            var filePath = BuildLogFilePath(prefix, ts);
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            // Serialized with default JsonSerializer options outside the lock; the object becomes
            // a single line that is appended like an HTTP entry.
            var line = JsonSerializer.Serialize(entry);
            lock (Sync)
            {
                File.AppendAllText(filePath, line + "\n", Encoding.UTF8);
            }
        }
        catch { /* 写日志失败不影响主流程 */ }
    }
}
