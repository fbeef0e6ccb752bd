/*
 * Serves read-only JSON views of Markdown reports kept in a "reports" folder, merging in comment
 * threads from sibling ".thread.json" files. Requests come either through TryHandle, which handles
 * a live GET context, or through HandleNativeRead, which takes a path and query string; both reach
 * NativeState for filtered, paged listings or NativeReadOne for one report. The context path then
 * copies the returned result onto the response. Every request rebuilds records from disk by
 * parsing front matter, deriving a title and reading the thread file. Init must run first so that
 * Root points at the folder.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Kebab.DalnoLor;

internal static class TaskCenterReports {
  private const int DefaultPageSize = 50;
  private const int MaxPageSize = 200;

  /// <summary>
  /// Stays null until Init runs; every report and thread path is combined under it.
  /// </summary>
  private static string Root;

  public static void Init(string dataDir) {
    Root = System.IO.Path.Combine(dataDir, "reports");
    System.IO.Directory.CreateDirectory(Root);
  }

  /// <summary>
  /// Parsed form of one Markdown file; meta keeps every front-matter key, not only those copied
  /// into named fields.
  /// </summary>
  private sealed class ReportDocument {
    public string id = "";
    public string title = "";
    public string createdAt = "";
    public string updatedAt = "";
    public string author = "";
    public string status = "";
    public string taskName = "";
    public Dictionary<string, string> meta = new();
    public string body = "";
  }

  /// <summary>
  /// Defaults stand for a report with no thread file or an unreadable one.
  /// </summary>
  private sealed class ThreadState {
    public bool collapsed = false;
    public List<CommentRecord> comments = new();
  }

  /// <summary>
  /// Shape sent in JSON replies; comments and content are filled only for a single-report read and
  /// stay empty in listings.
  /// </summary>
  public sealed class ReportRecord {
    public string id { get; set; } = "";
    public string title { get; set; } = "";
    public string createdAt { get; set; } = "";
    public string updatedAt { get; set; } = "";
    public string author { get; set; } = "";
    public string status { get; set; } = "";
    public string taskName { get; set; } = "";
    public string filename { get; set; } = "";
    public bool collapsed { get; set; }
    public int commentsCount { get; set; }
    public int contentLength { get; set; }
    public string contentPreview { get; set; } = "";
    public List<CommentRecord> comments { get; set; } = new();
    public string content { get; set; } = "";
  }

  public sealed class CommentRecord {
    public string id { get; set; } = "";
    public string author { get; set; } = "";
    public string content { get; set; } = "";
    public string createdAt { get; set; } = "";
    public string updatedAt { get; set; } = "";
  }

  /// <summary>
  /// Returning false lets other handlers take non-GET requests and unmatched paths. "reports/state"
  /// is tested first so it is never read as a report id; an id containing '/' is refused so nested
  /// paths are not claimed.
  /// </summary>
  public static bool TryHandle(KebabHttp.HTTPCtx ctx, string actionPath, string method) {
    if (method != "GET") return false;
    if (actionPath == "reports/state") return State(ctx);
    if (actionPath.StartsWith("reports/", StringComparison.Ordinal)) {
      var id = actionPath.Substring("reports/".Length);
      if (string.IsNullOrEmpty(id) || id.Contains('/')) return false;
      return ReadOne(ctx, id);
    }
    return false;
  }

  /// <summary>
  /// Always yields a result, 404 when unmatched. An "id" route value takes precedence over the tail
  /// of the path.
  /// </summary>
  internal static BrokerProxyResult HandleNativeRead(
    string path,
    string query,
    IReadOnlyDictionary<string, string>? routeValues = null) {
    if (!TryGetTaskCenterReportReadSubPath(path, out var sub)) {
      return KebabHttp.JsonResult(404, new { ok = false, error = "unknown task-center reports route" });
    }

    // The guard accepts "reports/state" in any case, but this test is ordinal, so "REPORTS/STATE"
    // matches neither branch and ends at the final 404.
    if (sub == "reports/state") return NativeState(query);
    if (sub.StartsWith("reports/", StringComparison.Ordinal)) {
      var id = KebabHttp.GetNativeRouteValue(routeValues, "id") ?? sub.Substring("reports/".Length);
      if (string.IsNullOrEmpty(id) || id.Contains('/')) {
        return KebabHttp.JsonResult(404, new { ok = false, error = "report id missing" });
      }
      return NativeReadOne(id);
    }

    return KebabHttp.JsonResult(404, new { ok = false, error = "unknown task-center reports route" });
  }

  internal static BrokerProxyResult InternalHandleNativeReadForTest(
    string path,
    string query,
    IReadOnlyDictionary<string, string>? routeValues = null) {
    return HandleNativeRead(path, query, routeValues);
  }

  static bool State(KebabHttp.HTTPCtx ctx) {
    var result = NativeState(ctx.Request.Query);
    WriteResult(ctx.Response, result);
    return true;
  }

  /// <summary>
  /// Pipeline: parse query, clamp paging, load every report without bodies, sort, filter by task
  /// name, filter by text, then slice. Example: limit=500 and offset=190 with 250 matches gives
  /// limit 200, a page of 60 and hasMore false, since 190 + 60 is not below 250.
  /// </summary>
  static BrokerProxyResult NativeState(string queryString) {
    try {
      var query = KebabHttp.ParseQuery(queryString ?? "", false, true);
      var q = query.TryGetValue("query", out var qv) ? qv : "";
      var taskName = query.TryGetValue("taskName", out var tv) ? tv : "";
      var limit = TaskCenterHelpers.ToPositiveInt(
        query.TryGetValue("limit", out var limRaw) ? limRaw : "",
        DefaultPageSize);
      if (limit > MaxPageSize) limit = MaxPageSize;
      // A negative or unparsable offset becomes 0.
      var offset = ToNonNegativeInt(query.TryGetValue("offset", out var offRaw) ? offRaw : "", 0);

      var all = ListMarkdownFiles();
      var reports = all.Select(p => BuildReportRecord(p, includeContent: false)).ToList();
      var sorted = SortReports(reports);
      var nTask = NormalizeTaskName(taskName);
      var taskFiltered = string.IsNullOrEmpty(nTask)
        ? sorted
        : sorted.Where(r => NormalizeTaskName(r.taskName) == nTask).ToList();

      // The text filter is case-insensitive and searches the 220-character preview rather than the
      // full body, plus each comment's author and summary; the thread file is read again for every
      // report tested.
      var nQuery = NormalizeText(q).ToLowerInvariant();
      var filtered = string.IsNullOrEmpty(nQuery)
        ? taskFiltered.ToList()
        : taskFiltered.Where(r => {
            var haystack = string.Join("\n", new[]{
              r.id,
              r.title,
              r.author,
              r.status,
              r.taskName,
              r.contentPreview,
              string.Join("\n", ReadThread(r.id).comments.Select(c => c.author + "\n" + SummarizeMarkdown(c.content)))
            }).ToLowerInvariant();
            return haystack.Contains(nQuery);
          }).ToList();
      var pageReports = filtered.Skip(offset).Take(limit).ToList();
      // Counted over the whole filtered set, not just the returned page.
      var collapsedCount = filtered.Count(r => r.collapsed);
      var hasMore = offset + pageReports.Count < filtered.Count;

      return KebabHttp.JsonResult(200, new {
        ok = true,
        query = NormalizeText(q),
        taskName = nTask,
        totalUnfiltered = all.Count,
        totalFiltered = filtered.Count,
        pageReports = pageReports.Count,
        collapsedCount,
        limit,
        offset,
        hasMore,
        reports = pageReports
      });
    } catch (Exception ex) {
      // Any failure in parsing, file access or filtering becomes a 400 carrying the exception
      // message.
      return KebabHttp.JsonResult(400, new { ok = false, error = ex.Message ?? "failed" });
    }
  }

  static bool ReadOne(KebabHttp.HTTPCtx ctx, string id) {
    var result = NativeReadOne(id);
    WriteResult(ctx.Response, result);
    return true;
  }

  /// <summary>
  /// An id that sanitizes to empty or has no matching file also gets a 400 with "report not found".
  /// </summary>
  static BrokerProxyResult NativeReadOne(string id) {
    try {
      var path = GetReportPath(id);
      if (path == null) return KebabHttp.JsonResult(400, new { ok = false, error = "report not found: " + id });

  var report = BuildReportRecord(path, includeContent: true);
      return KebabHttp.JsonResult(200, new { ok = true, report });
    } catch (Exception ex) {
      return KebabHttp.JsonResult(400, new { ok = false, error = ex.Message ?? "failed" });
    }
  }

  /// <summary>
  /// Both prefixes are matched case-insensitively and map to the same sub path, so either route
  /// reaches the same reports.
  /// </summary>
  static bool TryGetTaskCenterReportReadSubPath(string path, out string sub) {
    sub = "";
    path ??= "";
    if (path.StartsWith("/api/plugins/task-center/", StringComparison.OrdinalIgnoreCase)) {
      sub = path.Substring("/api/plugins/task-center/".Length);
    } else if (path.StartsWith("/api/plugins/checklists/", StringComparison.OrdinalIgnoreCase)) {
      sub = path.Substring("/api/plugins/checklists/".Length);
    } else {
      return false;
    }
    return IsTaskCenterReportReadSubPath(sub);
  }

  static bool IsTaskCenterReportReadSubPath(string sub) {
    if (string.Equals(sub, "reports/state", StringComparison.OrdinalIgnoreCase)) return true;
    if (!sub.StartsWith("reports/", StringComparison.Ordinal)) return false;
    var rest = sub.Substring("reports/".Length);
    // The id segment must be non-empty and a single segment.
    return !string.IsNullOrEmpty(rest) && !rest.Contains('/');
  }

  /// <summary>
  /// Sanitizing keeps only letters, digits, '-' and '_', so "../a b" looks up "ab.md"; the file
  /// must already exist.
  /// </summary>
  static string? GetReportPath(string id) {
    var safe = SanitizeReportId(id);
    if (string.IsNullOrEmpty(safe)) return null;
    var file = System.IO.Path.Combine(Root, safe + ".md");
    if (!System.IO.File.Exists(file)) return null;
    return file;
  }

  /// <summary>
  /// Only top-level "*.md" files are listed, so ".thread.json" sidecars never count as reports.
  /// </summary>
  static List<string> ListMarkdownFiles() {
    if (!System.IO.Directory.Exists(Root)) return new List<string>();
    return System.IO.Directory.EnumerateFiles(Root, "*.md").ToList();
  }

  /// <summary>
  /// updatedAt is compared as an ordinal string, so newest-first holds only while timestamps share
  /// one format such as the "O" round-trip form; ties go to title in ascending order.
  /// </summary>
  static List<ReportRecord> SortReports(IEnumerable<ReportRecord> reports) {
    return reports
      .OrderByDescending(r => r.updatedAt ?? "", StringComparer.Ordinal)
      .ThenBy(r => r.title ?? "", StringComparer.Ordinal)
      .ToList();
  }

  /// <summary>
  /// Preview, length and comment count are always computed; comments and full body are copied only
  /// when includeContent is set.
  /// </summary>
  static ReportRecord BuildReportRecord(string reportPath, bool includeContent) {
    var doc = ReadReportDocument(reportPath);
    var state = ReadThread(doc.id);
    return new ReportRecord {
      id = doc.id,
      title = doc.title,
      createdAt = doc.createdAt,
      updatedAt = doc.updatedAt,
      author = doc.author,
      status = doc.status,
      taskName = doc.taskName,
      filename = System.IO.Path.GetFileName(reportPath),
      collapsed = state.collapsed,
      commentsCount = state.comments.Count,
      contentLength = doc.body.Length,
      contentPreview = SummarizeMarkdown(doc.body),
      comments = includeContent ? state.comments : new List<CommentRecord>(),
      content = includeContent ? doc.body : ""
    };
  }

  /// <summary>
  /// The id comes from the sanitized file name, not from front matter. Title precedence: first
  /// level-one heading in the body, then the front-matter title, then the id. Missing timestamps
  /// fall back to file times, and createdAt uses the last write time when the creation time is the
  /// default value.
  /// </summary>
  static ReportDocument ReadReportDocument(string reportPath) {
    var raw = System.IO.File.ReadAllText(reportPath);
    var parsed = ParseMarkdownFrontMatter(raw);
    var meta = parsed.meta;
    var body = parsed.body;
    var st = new System.IO.FileInfo(reportPath);
    var id = SanitizeReportId(System.IO.Path.GetFileNameWithoutExtension(reportPath));
    var mdTitle = meta.TryGetValue("title", out var mt) ? mt : id;
    var title = ExtractMarkdownTitle(body, mdTitle);

    return new ReportDocument {
      id = id,
      meta = meta,
      body = body,
      title = string.IsNullOrEmpty(title) ? id : title,
      createdAt = NormalizeText(meta.TryGetValue("createdAt", out var ca)
        ? ca
        : (st.CreationTimeUtc != default ? st.CreationTimeUtc : st.LastWriteTimeUtc).ToString("O")),
      updatedAt = NormalizeText(meta.TryGetValue("updatedAt", out var ua) ? ua : st.LastWriteTimeUtc.ToString("O")),
      author = NormalizeText(meta.TryGetValue("author", out var sa) ? sa : ""),
      status = NormalizeText(meta.TryGetValue("status", out var rs) ? rs : ""),
      taskName = NormalizeTaskName(meta.TryGetValue("taskName", out var tn) ? tn : "")
    };
  }

  /// <summary>
  /// Reads one of two layouts: a lowercase "comments" array takes precedence; otherwise "Entries"
  /// items whose Kind is "comment" map Text to content and At to createdAt, with updatedAt left
  /// empty. collapsed is set only by a literal JSON true, and non-string fields become empty
  /// strings.
  /// </summary>
  static ThreadState ReadThread(string id) {
    var p = System.IO.Path.Combine(Root, id + ".thread.json");
    var state = new ThreadState();
    if (!System.IO.File.Exists(p)) return state;
    try {
      using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(p));
      var root = doc.RootElement;
      if (root.ValueKind != JsonValueKind.Object) return state;
      if (root.TryGetProperty("collapsed", out var cEl) && cEl.ValueKind == JsonValueKind.True) {
        state.collapsed = true;
      }
      if (root.TryGetProperty("comments", out var cArr) && cArr.ValueKind == JsonValueKind.Array) {
        foreach (var item in cArr.EnumerateArray()) {
          state.comments.Add(new CommentRecord {
            id = item.TryGetProperty("id", out var iId) && iId.ValueKind == JsonValueKind.String ? iId.GetString() ?? "" : "",
            author = NormalizeText(item.TryGetProperty("author", out var iAuthor) && iAuthor.ValueKind == JsonValueKind.String ? iAuthor.GetString() ?? "" : ""),
            content = item.TryGetProperty("content", out var iContent) && iContent.ValueKind == JsonValueKind.String ? iContent.GetString() ?? "" : "",
            createdAt = item.TryGetProperty("createdAt", out var iCreated) && iCreated.ValueKind == JsonValueKind.String ? iCreated.GetString() ?? "" : "",
            updatedAt = item.TryGetProperty("updatedAt", out var iUpdated) && iUpdated.ValueKind == JsonValueKind.String ? iUpdated.GetString() ?? "" : ""
          });
        }
      } else if (root.TryGetProperty("Entries", out var entries) && entries.ValueKind == JsonValueKind.Array) {
        foreach (var item in entries.EnumerateArray()) {
          var kind = item.TryGetProperty("Kind", out var kEl) && kEl.ValueKind == JsonValueKind.String ? kEl.GetString() ?? "" : "";
          if (kind != "comment") continue;
          state.comments.Add(new CommentRecord {
            id = item.TryGetProperty("Id", out var iId) && iId.ValueKind == JsonValueKind.String ? iId.GetString() ?? "" : "",
            author = NormalizeText(item.TryGetProperty("Author", out var iAuthor) && iAuthor.ValueKind == JsonValueKind.String ? iAuthor.GetString() ?? "" : ""),
            content = item.TryGetProperty("Text", out var iText) && iText.ValueKind == JsonValueKind.String ? iText.GetString() ?? "" : "",
            createdAt = item.TryGetProperty("At", out var iAt) && iAt.ValueKind == JsonValueKind.String ? iAt.GetString() ?? "" : "",
            updatedAt = ""
          });
        }
      }
    } catch {
      // sidecar malformed; treat as absent
    }
    return state;
  }

  /// <summary>
  /// Front matter must open on the first line with "---". Each following line up to the closing
  /// "---" splits at its first colon, and a later duplicate key overwrites an earlier one. Example:
  /// "---\ntitle: A: B\n---\nHi" gives title "A: B" and body "Hi". Without a closing marker every
  /// line is read as metadata and the body is empty.
  /// </summary>
  static (Dictionary<string, string> meta, string body) ParseMarkdownFrontMatter(string source) {
    var raw = source ?? "";
    var meta = new Dictionary<string, string>();
    if (!raw.StartsWith("---\n", StringComparison.Ordinal) &&
        !raw.StartsWith("---\r\n", StringComparison.Ordinal)) {
      return (meta, raw);
    }

    // Trailing carriage returns are stripped before joining, so the body is returned with "\n"
    // line endings only.
    var lines = raw.Split('\n');
    for (var i = 0; i < lines.Length; i++) {
      if (lines[i].EndsWith("\r", StringComparison.Ordinal)) {
        lines[i] = lines[i].Substring(0, lines[i].Length - 1);
      }
    }
    if (lines[0].Trim() != "---") return (meta, raw);

    var idx = 1;
    for (; idx < lines.Length; idx++) {
      var line = lines[idx];
      if (line.Trim() == "---") {
        idx++;
        break;
      }
      var sep = line.IndexOf(':');
      if (sep > 0) {
        var key = line.Substring(0, sep).Trim();
        var value = line.Substring(sep + 1).Trim();
        if (!string.IsNullOrEmpty(key)) {
          meta[key] = value;
        }
      }
    }

    var body = string.Join("\n", lines.Skip(idx));
    return (meta, body);
  }

  /// <summary>
  /// Builds a one-line plain-text preview, cut to 220 characters. Example: "## Intro\nSee
  /// [docs](x)" becomes "Intro See docs".
  /// </summary>
  static string SummarizeMarkdown(string value) {
    var raw = value ?? "";
    var sb = new StringBuilder();
    foreach (var line in raw.Split('\n')) {
      var processed = line;
      // drop leading heading hash markers
      var i = 0;
      while (i < processed.Length && processed[i] == '#') i++;
      // A run of '#' is dropped only when a space follows it, so "#tag" stays as written.
      if (i > 0 && i < processed.Length && processed[i] == ' ') processed = processed.Substring(i + 1);
      sb.Append(processed);
      sb.Append('\n');
    }
    var text = sb.ToString();
    // Images are removed before links are unwrapped; otherwise the link pattern would leave "!"
    // plus the alt text behind.
    text = System.Text.RegularExpressions.Regex.Replace(text, @"!\[[^\]]*\]\([^)]+\)", "");
    text = System.Text.RegularExpressions.Regex.Replace(text, @"\[([^\]]+)\]\([^)]+\)", "$1");
    text = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
    if (text.Length > 220) {
      text = text.Substring(0, 220);
    }
    return text;
  }

  static string ExtractMarkdownTitle(string markdown, string fallback) {
    foreach (var line in (markdown ?? "").Split('\n')) {
      var trimmed = line.TrimEnd('\r');
      // Only a level-one heading matches, since "## X" has '#' rather than whitespace after the
      // first hash; the first match wins.
      var m = System.Text.RegularExpressions.Regex.Match(trimmed, @"^#\s+(.+?)\s*$");
      if (m.Success) return NormalizeText(m.Groups[1].Value);
    }
    return NormalizeText(fallback ?? "");
  }

  static string NormalizeText(string v) => (v ?? "").Trim();
  /// <summary>
  /// Task names are matched exactly after trimming, so comparison is case-sensitive.
  /// </summary>
  static string NormalizeTaskName(string v) => (v ?? "").Trim();
  static int ToNonNegativeInt(string raw, int fallback) {
    // "-5" and "abc" both give the fallback.
    if (int.TryParse(raw, out var parsed) && parsed >= 0) return parsed;
    return fallback;
  }

  static string SanitizeReportId(string id) {
    var raw = (id ?? "").Trim();
    var b = new StringBuilder();
    foreach (var ch in raw) {
      if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_') b.Append(ch);
    }
    return b.ToString();
  }

  static void Json(KebabHttp.HTTPResponse res, int status, object payload) {
    KebabHttp.WriteJson(res, status, payload);
  }

  /// <summary>
  /// A null content type defaults to UTF-8 JSON, and a null body writes zero bytes.
  /// </summary>
  static void WriteResult(KebabHttp.HTTPResponse res, BrokerProxyResult result) {
    res.StatusCode = result.StatusCode;
    res.ContentType = result.ContentType ?? "application/json; charset=utf-8";
    var body = result.Body ?? Array.Empty<byte>();
    res.Write(body, 0, body.Length);
  }
}
