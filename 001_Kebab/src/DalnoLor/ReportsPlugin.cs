/*
 * Serves a built-in reports API that stores each report as a Markdown file under dataDir/reports,
 * with a {id}.thread.json sidecar holding its comments and replies. Init must run first to set
 * Root. TryHandle splits the path after /api/plugins/reports/ and sends it to one handler per
 * route. Handlers that take an id build their paths through ReportPath, which refuses ids that
 * resolve outside Root. The thread handlers load, change and save the sidecar inside the Sync
 * lock, so two posts in this process cannot drop each other's entries.
 */
using System.Text.Json;
using Kebab.Shared.Json;
using static Kebab.DalnoLor.KebabHttp;

namespace Kebab.DalnoLor;

internal static class ReportsPlugin {
  /// <summary>
  /// Set by Init; ReportPath combines ids with it and checks that the result stays inside it.
  /// </summary>
  private static string Root;
  /// <summary>
  /// Serializes report writes and each load-change-save of a thread file.
  /// </summary>
  private static readonly object Sync = new();

  public static void Init(string dataDir) {
    Root = Path.Combine(dataDir, "reports");
    Directory.CreateDirectory(Root);
  }

  [KebabPluginDoc("reports", "Reports", "Markdown reports with comment/reply sidecars.")]
  [KebabSkillDoc("plugin:reports", "GET", "/api/plugins/reports/state", "List reports.")]
  [KebabSkillDoc("plugin:reports", "POST", "/api/plugins/reports/reports", "Create a report.", Body = "{id?, content}")]
  [KebabSkillDoc("plugin:reports", "GET", "/api/plugins/reports/reports/{id}", "Read a report and its thread.")]
  [KebabSkillDoc("plugin:reports", "POST", "/api/plugins/reports/reports/{id}", "Update a report.", Body = "{content}")]
  [KebabSkillDoc("plugin:reports", "POST", "/api/plugins/reports/reports/{id}/comments", "Add a report comment.", Body = "{text|md|content}")]
  [KebabSkillDoc("plugin:reports", "POST", "/api/plugins/reports/reports/{id}/reply", "Reply to a report thread item.", Body = "{parentId?, text|md|content}")]
  [KebabSkillDoc("plugin:reports", "POST", "/api/plugins/reports/reports/{id}/collapse", "Set report thread collapse state.", Body = "{commentId, collapsed}")]
  public static bool TryHandle(HTTPCtx ctx) {
    var path = ctx.Request.LocalPath ?? "";
    // Any other path is left to other handlers by returning false.
    if (!path.StartsWith("/api/plugins/reports/", StringComparison.OrdinalIgnoreCase)) return false;
    var rest = path["/api/plugins/reports/".Length..];
    // Methods are compared case-sensitively below, so only upper-case GET and POST match.
    var method = ctx.Request.Method ?? "GET";

    if (rest == "state" && method == "GET") return State(ctx);
    if (rest == "reports" && method == "POST") return CreateOrUpdate(ctx, null);
    // The split happens at the first slash after reports/: 'reports/abc/comments' gives id 'abc'
    // and sub 'comments'. 'reports/abc/x/y' gives sub 'x/y', which matches nothing and falls
    // through to false. An empty id from 'reports/' still reaches the handlers.
    if (rest.StartsWith("reports/")) {
      var rest2 = rest["reports/".Length..];
      var slash = rest2.IndexOf('/');
      var id = slash < 0 ? rest2 : rest2[..slash];
      var sub = slash < 0 ? "" : rest2[(slash + 1)..];
      if (sub == "" && method == "GET") return Read(ctx, id);
      if (sub == "" && method == "POST") return CreateOrUpdate(ctx, id);
      if (sub == "comments" && method == "POST") return AddComment(ctx, id);
      if (sub == "reply" && method == "POST") return Reply(ctx, id);
      if (sub == "collapse" && method == "POST") return Collapse(ctx, id);
    }
    return false;
  }

  private static bool State(HTTPCtx ctx) {
    var items = new List<object>();
    if (Directory.Exists(Root))
      foreach (var f in Directory.EnumerateFiles(Root, "*.md").OrderByDescending(File.GetLastWriteTimeUtc)) {
        var id = Path.GetFileNameWithoutExtension(f);
        var fi = new FileInfo(f);
        items.Add(new {id, path = f, bytes = fi.Length, modified = fi.LastWriteTimeUtc.ToString("O")});
      }
    KebabHttp.WriteJson(ctx.Response, 200, new {ok = true, reports = items});
    return true;
  }

  private static bool Read(HTTPCtx ctx, string id) {
    string md;
    // An id that escapes Root gets a 400 before any file is touched.
    try { md = ReportPath(id, ".md"); }
    catch (ArgumentException e) { KebabHttp.WriteJson(ctx.Response, 400, new {ok = false, error = e.Message}); return true; }
    if (!File.Exists(md)) { KebabHttp.WriteJson(ctx.Response, 404, new {ok = false, error = "not found"}); return true; }
    var thread = LoadThread(id);
    KebabHttp.WriteJson(ctx.Response, 200,
      new {ok = true, id, content = File.ReadAllText(md), thread});
    return true;
  }

  /// <summary>
  /// An id from the URL takes precedence over the body's id, so POST /reports/{id} always writes
  /// that id. Posting to an existing id overwrites its content, and a missing content field writes
  /// an empty file.
  /// </summary>
  private static bool CreateOrUpdate(HTTPCtx ctx, string idHint) {
    try {
      var root = KebabHttp.ParseJsonBody(ctx);
      // Without an id, one is made from UTC time to the second plus a short unique part, shaped like
      // "yyyyMMdd-HHmmss-{short}-report".
      var id = idHint ?? JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(root, "id"),
        DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Ids.NewShort() + "-report");
      var content = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(root, "content"), "");
      // Computed before the lock, so an invalid id ends in the 400 branch without touching disk.
      var path = ReportPath(id, ".md");
      lock (Sync) {
        Directory.CreateDirectory(Root);
        File.WriteAllText(path, content);
      }
      KebabHttp.WriteJson(ctx.Response, 200, new {ok = true, id, path, bytes = new FileInfo(path).Length});
    } catch (ArgumentException e) {
      KebabHttp.WriteJson(ctx.Response, 400, new {ok = false, error = e.Message});
    } catch (Exception e) {
      KebabHttp.WriteJson(ctx.Response, 500, new {ok = false, error = e.Message});
    }
    return true;
  }

  /// <summary>
  /// Stored as the report's .thread.json sidecar. Comments and replies share one flat list, and a
  /// reply points to its parent only through ParentId.
  /// </summary>
  private sealed class Thread { public List<ThreadEntry> Entries { get; set; } = []; }

  private sealed class ThreadEntry {
    public string Id { get; set; }
    public string Kind { get; set; }
    public string ParentId { get; set; }
    public string Author { get; set; }
    public string Text { get; set; }
    public string At { get; set; }
    public bool Collapsed { get; set; }
  }

  private static bool AddComment(HTTPCtx ctx, string id) {
    try {
      var root = KebabHttp.ParseJsonBody(ctx);
      var author = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(root, "author"), "");
      var text = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(root, "text"), "");
      // Text falls back from text to md to content, and the first non-empty value wins. Only the
      // generic catch wraps this method, so an invalid report id answers 500 here, not 400.
      if (string.IsNullOrEmpty(text)) text = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(root, "md"), "");
      if (string.IsNullOrEmpty(text)) text = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(root, "content"), "");
      if (string.IsNullOrEmpty(text)) { KebabHttp.WriteJson(ctx.Response, 400, new {ok = false, error = "text required"}); return true; }
      lock (Sync) {
        // Loading inside the lock keeps the read, append and write as one step against other
        // thread updates.
        var thread = LoadThread(id);
        // A comment may be added to an id that has no .md file; saving creates the sidecar anyway.
        var entry = new ThreadEntry {Id = Ids.NewShort(), Kind = "comment", Author = author, Text = text,
          At = DateTime.UtcNow.ToString("O")};
        thread.Entries.Add(entry);
        SaveThread(id, thread);
        KebabHttp.WriteJson(ctx.Response, 200, new {ok = true, entry});
      }
    } catch (Exception e) {
      KebabHttp.WriteJson(ctx.Response, 500, new {ok = false, error = e.Message});
    }
    return true;
  }

  private static bool Reply(HTTPCtx ctx, string id) {
    try {
      var root = KebabHttp.ParseJsonBody(ctx);
      // parentId is stored as given, with no check that such an entry exists. Text uses the same
      // fallback as AddComment but is not required, so the reply text may be empty.
      var parentId = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(root, "parentId"), "");
      var author = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(root, "author"), "");
      var text = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(root, "text"), "");
      if (string.IsNullOrEmpty(text)) text = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(root, "md"), "");
      if (string.IsNullOrEmpty(text)) text = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(root, "content"), "");
      lock (Sync) {
        var thread = LoadThread(id);
        var entry = new ThreadEntry {Id = Ids.NewShort(), Kind = "reply", ParentId = parentId, Author = author, Text = text,
          At = DateTime.UtcNow.ToString("O")};
        thread.Entries.Add(entry);
        SaveThread(id, thread);
        KebabHttp.WriteJson(ctx.Response, 200, new {ok = true, entry});
      }
    } catch (Exception e) {
      KebabHttp.WriteJson(ctx.Response, 500, new {ok = false, error = e.Message});
    }
    return true;
  }

  private static bool Collapse(HTTPCtx ctx, string id) {
    try {
      var root = KebabHttp.ParseJsonBody(ctx);
      var entryId = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(root, "entryId"), "");
      // entryId is read first, then commentId. Only a JSON true sets collapsed, so a missing field
      // or the string "true" sets it to false.
      if (string.IsNullOrEmpty(entryId)) entryId = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(root, "commentId"), "");
      var collapsed = JsonHelper.GetPropertyOrDefault(root, "collapsed").ValueKind == JsonValueKind.True;
      lock (Sync) {
        var thread = LoadThread(id);
        var e = thread.Entries.FirstOrDefault(x => x.Id == entryId);
        // An unknown entry leaves the file untouched and answers 404.
        if (e == null) { KebabHttp.WriteJson(ctx.Response, 404, new {ok = false, error = "entry not found"}); return true; }
        e.Collapsed = collapsed;
        SaveThread(id, thread);
        KebabHttp.WriteJson(ctx.Response, 200, new {ok = true, entry = e});
      }
    } catch (Exception ex) {
      KebabHttp.WriteJson(ctx.Response, 500, new {ok = false, error = ex.Message});
    }
    return true;
  }

  /// <summary>
  /// Goes through ReportPath, so an invalid id throws ArgumentException here too.
  /// </summary>
  private static Thread LoadThread(string id) =>
    JsonFile.ReadOrNew<Thread>(ReportPath(id, ".thread.json"));

  private static string ReportPath(string id, string suffix) {
    var path = Path.Combine(Root, (id ?? "") + suffix);
    // Both paths are made absolute before comparing, so '..' segments are resolved: id '../x'
    // gives rel '../x.md' and is refused, while 'a/../b' stays inside as 'b.md'. A rooted rel
    // comes up when the two paths share no root, such as a different drive.
    var rel = Path.GetRelativePath(Path.GetFullPath(Root), Path.GetFullPath(path));
    if (rel == ".." || rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
        rel.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(rel))
      throw new ArgumentException("invalid report id");
    return path;
  }

  private static void SaveThread(string id, Thread t) {
    var p = ReportPath(id, ".thread.json");
    // Replaces the whole sidecar with indented JSON; every caller holds Sync.
    File.WriteAllText(p, JsonSerializer.Serialize(t, JsonFile.Indented));
  }
}
