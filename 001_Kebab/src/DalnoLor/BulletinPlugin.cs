/*
 * Serves an HTTP API for a Markdown message board whose topics and threaded replies are kept as an
 * append-only event log in a SQLite table, and every read of board state replays that whole log
 * into a fresh Store. TryHandle routes requests under the prefix to handlers. Mutating handlers
 * take the Sync lock, call Load to rebuild state, change a topic, and then call AppendEvent to
 * persist a topic_added, reply_added, topic_snapshot or topic_deleted row. Webpage topics own a
 * folder that is filled from a template or a generated Python script; StartServer launches it as a
 * child process, tracked in Servers, and ProxyServer forwards requests to it on 127.0.0.1. Init
 * must run first, because the path fields it sets are used by schema creation, folder creation and
 * template listing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Text.Json.Serialization;
using Kebab.Shared.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace Kebab.DalnoLor;

// Bulletin is an event-sourced Markdown BBS hosted inside Kebab.
// State lives in the Kebab data folder as bulletin/bulletin.sqlite.
//
//   GET    /api/plugins/bulletin/state
//   GET    /api/plugins/bulletin/topics/{id}
//   DELETE /api/plugins/bulletin/topics/{id}
//   POST   /api/plugins/bulletin/topics       { title, md|markdown|text }
//   POST   /api/plugins/bulletin/register-md  { title, fileName?, template?, md? }
//   POST   /api/plugins/bulletin/register-webpage { title, port?, template? }
//   POST   /api/plugins/bulletin/topics/{id}/server/start
//   POST   /api/plugins/bulletin/topics/{id}/server/stop
//   POST   /api/plugins/bulletin/topics/{id}/replies { md|markdown|text, parentId? }
//   POST   /api/plugins/bulletin/ai/topics    { senderName, title, md|markdown|text }
//   POST   /api/plugins/bulletin/ai/topics/{id}/replies { senderName, md|markdown|text, parentId? }
internal static class BulletinPlugin
{
    /// <summary>
    /// Routes are matched after this prefix, ignoring case; everything after it becomes the "rest"
    /// that TryHandle dispatches on.
    /// </summary>
    private const string Prefix = "/api/plugins/bulletin/";
    /// <summary>
    /// Guards each Load-modify-AppendEvent sequence and the Servers dictionary. Monitor locks are
    /// reentrant, so IsServerRunning and TopicSummary can take it again from inside handlers that
    /// already hold it.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// One shared client is used for every proxied request. A backend that takes longer than 60
    /// seconds makes SendAsync throw, which ProxyServer turns into a 502.
    /// </summary>
    private static readonly HttpClient ProxyHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(60)
    };
    /// <summary>
    /// Maps topic id to the child process started by this running instance. It lives only in
    /// memory, so after a restart no topic counts as running until StartServer is called again.
    /// </summary>
    private static readonly Dictionary<string, Process> Servers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Path of the legacy bulletin.json; only MigrateLegacyJsonIfNeeded reads it.
    /// </summary>
    private static string FilePath;
    /// <summary>
    /// Empty until Init runs; OpenDb falls back to a path built from DataDir in that case.
    /// </summary>
    private static string DbPath;
    private static string DataDir;
    private static string TopicsDir;
    private static string TemplatesDir;

    /// <summary>
    /// Sets the path fields and creates the folders but does not open the database; the schema is
    /// created on the first Load or AppendEvent.
    /// </summary>
    public static void Init(string dataDir)
    {
        FilePath = Path.Combine(dataDir, "bulletin.json");
        DataDir = Path.Combine(dataDir, "bulletin");
        DbPath = Path.Combine(DataDir, "bulletin.sqlite");
        TopicsDir = Path.Combine(DataDir, "topics");
        TemplatesDir = Path.Combine(DataDir, "templates");
        EnsureDirs();
    }

    /// <summary>
    /// Returns false only when the path is outside the prefix, so the caller can try other
    /// handlers. Every path under the prefix gets a response and true, including a 404 for unknown
    /// routes. The attributes feed route documentation and do not affect dispatch.
    /// </summary>
    [KebabPluginDoc("bulletin", "Bulletin", "Markdown BBS topics, webpage result servers, reusable templates, and threaded replies authored by human or agent.")]
    [KebabSkillDoc("plugin:bulletin", "GET", "/api/plugins/bulletin/state", "List Bulletin topics, template summaries, reply counts, and recent update order.")]
    [KebabSkillDoc("plugin:bulletin", "GET", "/api/plugins/bulletin/templates", "List Bulletin templates available under the Kebab data bulletin/templates folder.")]
    [KebabSkillDoc("plugin:bulletin", "GET", "/api/plugins/bulletin/topics/{id}", "Read one Bulletin topic and its threaded replies.")]
    [KebabSkillDoc("plugin:bulletin", "DELETE", "/api/plugins/bulletin/topics/{id}", "Delete a Bulletin topic by appending a tombstone event.")]
    [KebabSkillDoc("plugin:bulletin", "POST", "/api/plugins/bulletin/topics", "Create a simple Markdown BBS topic.", Body = "{title, md|markdown|text, fromKind?:\"human\"}")]
    [KebabSkillDoc("plugin:bulletin", "POST", "/api/plugins/bulletin/register-md", "Register a Markdown Bulletin topic backed by a data-folder Markdown file.", Body = "{title, fileName?, template?, md|markdown|text?, fromKind?, agentName?}")]
    [KebabSkillDoc("plugin:bulletin", "POST", "/api/plugins/bulletin/register-webpage", "Register a webpage Bulletin topic backed by a generated or templated Python server folder.", Body = "{title, port?:0, template?, fromKind?, agentName?}")]
    [KebabSkillDoc("plugin:bulletin", "POST", "/api/plugins/bulletin/topics/{id}/server/start", "Start a webpage Bulletin topic server and expose it through the Kebab-authenticated proxy.")]
    [KebabSkillDoc("plugin:bulletin", "POST", "/api/plugins/bulletin/topics/{id}/server/stop", "Stop a running webpage Bulletin topic server.")]
    [KebabSkillDoc("plugin:bulletin", "POST", "/api/plugins/bulletin/topics/{id}/replies", "Add a human-authored reply.", Body = "{md|markdown|text, parentId?, fromKind?:\"human\"}")]
    [KebabSkillDoc("plugin:bulletin", "POST", "/api/plugins/bulletin/ai/topics", "Create an agent-authored Markdown BBS topic.", Body = "{senderName, title, md|markdown|text}")]
    [KebabSkillDoc("plugin:bulletin", "POST", "/api/plugins/bulletin/ai/register-md", "Register an agent-authored Markdown Bulletin topic backed by a data-folder Markdown file.", Body = "{senderName, title, fileName?, template?, md|markdown|text?}")]
    [KebabSkillDoc("plugin:bulletin", "POST", "/api/plugins/bulletin/ai/register-webpage", "Register an agent-authored webpage Bulletin topic backed by a generated or templated server folder.", Body = "{senderName, title, port?:0, template?}")]
    [KebabSkillDoc("plugin:bulletin", "POST", "/api/plugins/bulletin/ai/topics/{id}/replies", "Add an agent-authored reply.", Body = "{senderName, md|markdown|text, parentId?}")]
    public static bool TryHandle(KebabHttp.HTTPCtx ctx)
    {
        var path = ctx.Request.LocalPath ?? "";
        if (!path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
        // Example: "/api/plugins/bulletin/ai/topics/bt-1/replies" gives rest
        // "ai/topics/bt-1/replies"; the ai check below sets isAi and leaves "topics/bt-1/replies".
        var rest = path[Prefix.Length..];
        // Methods are compared with == below, which is case-sensitive, so only upper-case method
        // names match a route.
        var method = ctx.Request.Method ?? "GET";
        var isAi = rest.StartsWith("ai/", StringComparison.OrdinalIgnoreCase);
        // The "ai/" segment only changes authorship; because it is stripped before dispatch, any
        // route, even "ai/state", is reachable under it.
        if (isAi) rest = rest[3..];

        if (rest == "state" && method == "GET") return State(ctx);
        if (rest == "templates" && method == "GET") return Templates(ctx);
        if (rest == "topics" && method == "POST") return CreateTopic(ctx, isAi);
        if (rest == "register-md" && method == "POST") return RegisterTopic(ctx, isAi, "md");
        if (rest == "register-webpage" && method == "POST") return RegisterTopic(ctx, isAi, "webpage");

        if (rest.StartsWith("topics/", StringComparison.OrdinalIgnoreCase))
        {
            var tail = rest["topics/".Length..];
            // The id runs up to the first slash, and the remainder names the action. Example:
            // "bt-1/server/proxy/css/a.css" gives id "bt-1" and child "server/proxy/css/a.css".
            var slash = tail.IndexOf('/');
            var id = slash < 0 ? tail : tail[..slash];
            var child = slash < 0 ? "" : tail[(slash + 1)..];
            if (child == "" && method == "GET") return ReadTopic(ctx, id);
            // A topic can be deleted with DELETE on the topic itself, or with POST or DELETE on
            // its "delete" child.
            if ((child == "" && method == "DELETE") || (child == "delete" && (method == "POST" || method == "DELETE")))
                return DeleteTopic(ctx, id);
            if (child == "replies" && method == "POST") return AddReply(ctx, id, isAi);
            if (child == "server/start" && method == "POST") return StartServer(ctx, id);
            if (child == "server/stop" && method == "POST") return StopServer(ctx, id);
            // Matched by prefix and for every method, so the proxied server sees GET, POST and any
            // other verb along with its deeper paths.
            if (child.StartsWith("server/proxy", StringComparison.OrdinalIgnoreCase)) return ProxyServer(ctx, id, child);
        }

        // Reached both for unknown paths and for known paths with an unsupported method, such as
        // PUT on "topics".
        KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "unknown bulletin route" });
        return true;
    }

    /// <summary>
    /// Loads under the lock, then builds summaries outside it, ordered by UpdatedAt with the newest
    /// first. It also reports the topic count, the total reply count and the template list.
    /// </summary>
    private static bool State(KebabHttp.HTTPCtx ctx)
    {
        Store store;
        lock (Sync) store = Load();
        // TopicSummary consults Servers for live server status, so this response reflects
        // processes that have exited since the last snapshot.
        var topics = store.Topics.OrderByDescending(t => ParseUtc(t.UpdatedAt)).Select(TopicSummary).ToList();
        KebabHttp.WriteJson(ctx.Response, 200, new
        {
            ok = true,
            topics = topics.Count,
            replies = store.Topics.Sum(t => t.Replies?.Count ?? 0),
            summaries = topics,
            templates = ListTemplates()
        });
        return true;
    }

    private static bool Templates(KebabHttp.HTTPCtx ctx)
    {
        // Also returns the templates folder path so a client knows where to place new template
        // folders or zip files.
        KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, templates = ListTemplates(), templatesPath = TemplatesDir });
        return true;
    }

    private static bool ReadTopic(KebabHttp.HTTPCtx ctx, string id)
    {
        Topic topic;
        // Topic ids are matched ignoring case; the summary includes the full reply list.
        lock (Sync) topic = Load().Topics.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
        if (topic == null)
        {
            KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "topic not found", id });
            return true;
        }
        KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, topic = TopicSummary(topic) });
        return true;
    }

    /// <summary>
    /// Creates a plain "md" topic with no folder and no server. Validation runs before the lock.
    /// Any exception, including a body that does not parse, is reported as a 500 with its message.
    /// </summary>
    private static bool CreateTopic(KebabHttp.HTTPCtx ctx, bool isAi)
    {
        try
        {
            var body = KebabHttp.ParseJsonBody(ctx);
            var input = ResolveTopicInput(body, isAi);
            if (string.IsNullOrWhiteSpace(input.Title))
            {
                KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "title required" });
                return true;
            }
            if (string.IsNullOrWhiteSpace(input.Markdown))
            {
                KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "md required" });
                return true;
            }

            lock (Sync)
            {
                var store = Load();
                // Round-trip "O" format of UTC time. ApplyEvent compares these strings ordinally
                // and ParseUtc parses them for sorting.
                var now = DateTime.UtcNow.ToString("O");
                var topic = new Topic
                {
                    Id = "bt-" + Ids.NewShort(),
                    Title = input.Title,
                    Markdown = input.Markdown,
                    Kind = "md",
                    FromKind = input.FromKind,
                    From = input.From,
                    CreatedAt = now,
                    UpdatedAt = now
                };
                store.Topics.Add(topic);
                // The event payload is the whole Topic; Load rebuilds the board from these
                // payloads, so this insert is what makes the topic persist.
                AppendEvent("topic_added", topic.Id, topic, now);
                KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, topic = TopicSummary(topic) });
            }
        }
        catch (Exception ex)
        {
            KebabHttp.WriteJson(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
        return true;
    }

    /// <summary>
    /// Creates a folder-backed topic of the kind chosen by the route, "md" or "webpage". A template
    /// that cannot be found makes ApplyTemplate throw, which becomes a 500, and in that case no
    /// event is appended.
    /// </summary>
    private static bool RegisterTopic(KebabHttp.HTTPCtx ctx, bool isAi, string kind)
    {
        try
        {
            var body = KebabHttp.ParseJsonBody(ctx);
            var input = ResolveRegisterInput(body, isAi, kind);
            if (string.IsNullOrWhiteSpace(input.Title))
            {
                KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "title required" });
                return true;
            }

            lock (Sync)
            {
                // Ensures TopicsDir exists before the topic folder is created inside it.
                EnsureDirs();
                var store = Load();
                var now = DateTime.UtcNow.ToString("O");
                var id = "bt-" + Ids.NewShort();
                // Example: title "My Result!" becomes slug "my-result", so the folder is named
                // "bt-<short id>-my-result" under TopicsDir.
                var folder = Path.Combine(TopicsDir, id + "-" + SafeSlug(input.Title));
                Directory.CreateDirectory(folder);
                // The template is copied before the code looks for entry or Markdown files, so
                // files it supplies take precedence over the defaults created below.
                ApplyTemplate(input.Template, folder);

                string markdownPath = "";
                string entryPath = "";
                int port = input.Port;
                string markdown = input.Markdown;

                if (input.Kind == "webpage")
                {
                    // A port of zero or below asks for a free loopback port now, and that port is
                    // stored with the topic and reused by StartServer.
                    if (port <= 0) port = AllocateLoopbackPort();
                    // The search is recursive and the shortest path wins, so a top-level server.py
                    // or app.py is preferred over a nested one; otherwise the default is server.py
                    // at the folder root.
                    entryPath = FindFirstFile(folder, "server.py", "app.py") ?? Path.Combine(folder, "server.py");
                    // The sample script is written only when no entry file exists, so a template's
                    // server is never overwritten.
                    if (!File.Exists(entryPath))
                        WriteSampleWebpage(folder, entryPath, input.Title, port);
                    if (string.IsNullOrWhiteSpace(markdown))
                        markdown = $"# {input.Title}\n\nWebpage result folder: `{folder}`\n\nUse Start server to publish this topic through Kebab.";
                }
                else
                {
                    // The requested fileName is used only when the folder holds no .md file.
                    // Example: "notes" becomes "notes.md", and an empty name becomes "README.md".
                    var mdName = SafeFileName(input.FileName, "README.md", forceMarkdown: true);
                    markdownPath = FindFirstMarkdown(folder) ?? Path.Combine(folder, mdName);
                    // An existing file, for example from a template, is kept as is, even when the
                    // request carries Markdown of its own.
                    if (!File.Exists(markdownPath))
                    {
                        var content = string.IsNullOrWhiteSpace(input.Markdown)
                            ? $"# {input.Title}\n\nWrite the result, links, credentials, or notes here.\n"
                            : input.Markdown.Trim() + "\n";
                        File.WriteAllText(markdownPath, content, Encoding.UTF8);
                    }
                    // Without Markdown in the request, the topic body is the file's content,
                    // capped at 128K characters.
                    if (string.IsNullOrWhiteSpace(markdown))
                        markdown = ReadSmallText(markdownPath, 128 * 1024);
                }

                // For "md" topics, EntryPath stays empty; for webpage topics, MarkdownPath stays
                // empty. Only webpage topics start with a "stopped" status.
                var topic = new Topic
                {
                    Id = id,
                    Title = input.Title,
                    Markdown = markdown.Trim(),
                    Kind = input.Kind,
                    Template = input.Template,
                    FolderPath = folder,
                    MarkdownPath = markdownPath,
                    EntryPath = entryPath,
                    Port = port,
                    ServerStatus = input.Kind == "webpage" ? "stopped" : "",
                    FromKind = input.FromKind,
                    From = input.From,
                    CreatedAt = now,
                    UpdatedAt = now
                };
                store.Topics.Add(topic);
                AppendEvent("topic_added", topic.Id, topic, now);
                KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, topic = TopicSummary(topic), templatesPath = TemplatesDir });
            }
        }
        catch (Exception ex)
        {
            KebabHttp.WriteJson(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
        return true;
    }

    /// <summary>
    /// Replies form a tree only through ParentId; the topic keeps them in one flat list in creation
    /// order, and an empty parentId makes a top-level reply.
    /// </summary>
    private static bool AddReply(KebabHttp.HTTPCtx ctx, string topicId, bool isAi)
    {
        try
        {
            var body = KebabHttp.ParseJsonBody(ctx);
            var input = ResolveReplyInput(body, isAi);
            if (string.IsNullOrWhiteSpace(input.Markdown))
            {
                KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "md required" });
                return true;
            }

            lock (Sync)
            {
                var store = Load();
                var topic = store.Topics.FirstOrDefault(t => string.Equals(t.Id, topicId, StringComparison.OrdinalIgnoreCase));
                if (topic == null)
                {
                    KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "topic not found", id = topicId });
                    return true;
                }
                // ParentId was already reduced by CleanId to letters, digits, '-' and '_', and it
                // must name a reply of this same topic.
                if (!string.IsNullOrEmpty(input.ParentId) && !topic.Replies.Any(r => string.Equals(r.Id, input.ParentId, StringComparison.OrdinalIgnoreCase)))
                {
                    KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "parent reply not found", parentId = input.ParentId });
                    return true;
                }

                var now = DateTime.UtcNow.ToString("O");
                var reply = new Reply
                {
                    Id = "br-" + Ids.NewShort(),
                    ParentId = input.ParentId,
                    Markdown = input.Markdown,
                    FromKind = input.FromKind,
                    From = input.From,
                    CreatedAt = now,
                    UpdatedAt = now
                };
                topic.Replies.Add(reply);
                // This value is only for the response. On replay, ApplyEvent derives UpdatedAt
                // from the reply's CreatedAt instead.
                topic.UpdatedAt = now;
                // The reply event is keyed by topic id, which is how ApplyEvent finds the topic it
                // belongs to.
                AppendEvent("reply_added", topic.Id, reply, now);
                KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, reply, topic = TopicSummary(topic) });
            }
        }
        catch (Exception ex)
        {
            KebabHttp.WriteJson(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
        return true;
    }

    /// <summary>
    /// Launches the webpage topic's Python script with "--port", all under the lock, including the
    /// startup wait. A topic already running returns 200 without a restart. Missing port, folder or
    /// entry path are filled in first, so topics stored without them can still start.
    /// </summary>
    private static bool StartServer(KebabHttp.HTTPCtx ctx, string topicId)
    {
        try
        {
            lock (Sync)
            {
                var store = Load();
                var topic = store.Topics.FirstOrDefault(t => string.Equals(t.Id, topicId, StringComparison.OrdinalIgnoreCase));
                if (topic == null)
                {
                    KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "topic not found", id = topicId });
                    return true;
                }
                if (!string.Equals(topic.Kind, "webpage", StringComparison.OrdinalIgnoreCase))
                {
                    KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "topic is not a webpage", id = topicId });
                    return true;
                }
                if (IsServerRunning(topic.Id))
                {
                    KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, topic = TopicSummary(topic) });
                    return true;
                }
                // The newly chosen port lands in the snapshot below, so later starts reuse it.
                if (topic.Port <= 0) topic.Port = AllocateLoopbackPort();
                if (string.IsNullOrWhiteSpace(topic.FolderPath))
                    topic.FolderPath = Path.Combine(TopicsDir, topic.Id + "-" + SafeSlug(topic.Title));
                Directory.CreateDirectory(topic.FolderPath);
                if (string.IsNullOrWhiteSpace(topic.EntryPath))
                    topic.EntryPath = Path.Combine(topic.FolderPath, "server.py");
                if (!File.Exists(topic.EntryPath))
                    WriteSampleWebpage(topic.FolderPath, topic.EntryPath, topic.Title, topic.Port);

                var psi = new ProcessStartInfo
                {
                    FileName = PythonExecutable(),
                    WorkingDirectory = topic.FolderPath,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // ArgumentList passes each argument separately, so paths with spaces need no
                // quoting.
                psi.ArgumentList.Add(topic.EntryPath);
                psi.ArgumentList.Add("--port");
                psi.ArgumentList.Add(topic.Port.ToString());

                var process = Process.Start(psi) ?? throw new InvalidOperationException("server process did not start");
                // Gives the script a short window to fail fast, for example on a bad script or a
                // taken port. A crash after this window shows up only through IsServerRunning.
                Thread.Sleep(150);
                // A process that exits immediately is not added to Servers; its "error" status is
                // persisted and the request gets a 500.
                if (process.HasExited)
                {
                    topic.ServerStatus = "error";
                    topic.ProcessId = process.Id;
                    topic.UpdatedAt = DateTime.UtcNow.ToString("O");
                    AppendEvent("topic_snapshot", topic.Id, topic, topic.UpdatedAt);
                    KebabHttp.WriteJson(ctx.Response, 500, new { ok = false, error = "server process exited immediately", topic = TopicSummary(topic) });
                    return true;
                }

                // Servers keeps the Process object for later Kill and Dispose. The snapshot
                // records status, pid and URL, but TopicSummary recomputes those from Servers
                // anyway.
                Servers[topic.Id] = process;
                topic.ProcessId = process.Id;
                topic.ServerStatus = "running";
                topic.ServerUrl = $"http://127.0.0.1:{topic.Port}/";
                topic.UpdatedAt = DateTime.UtcNow.ToString("O");
                AppendEvent("topic_snapshot", topic.Id, topic, topic.UpdatedAt);
                KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, topic = TopicSummary(topic) });
            }
        }
        catch (Exception ex)
        {
            KebabHttp.WriteJson(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
        return true;
    }

    /// <summary>
    /// Kills the whole process tree if this instance tracks one. A "stopped" snapshot is written
    /// even when none is tracked, which clears a stale "running" or "error" status.
    /// </summary>
    private static bool StopServer(KebabHttp.HTTPCtx ctx, string topicId)
    {
        try
        {
            lock (Sync)
            {
                var store = Load();
                var topic = store.Topics.FirstOrDefault(t => string.Equals(t.Id, topicId, StringComparison.OrdinalIgnoreCase));
                if (topic == null)
                {
                    KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "topic not found", id = topicId });
                    return true;
                }
                if (Servers.TryGetValue(topic.Id, out var process))
                {
                    try
                    {
                        if (!process.HasExited) process.Kill(true);
                    }
                    catch
                    {
                        // Ignore already-exited processes and platform-specific process-tree limits.
                    }
                    try { process.Dispose(); } catch { }
                    Servers.Remove(topic.Id);
                }

                topic.ServerStatus = "stopped";
                topic.ServerUrl = "";
                topic.ProcessId = 0;
                topic.UpdatedAt = DateTime.UtcNow.ToString("O");
                AppendEvent("topic_snapshot", topic.Id, topic, topic.UpdatedAt);
                KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, topic = TopicSummary(topic) });
            }
        }
        catch (Exception ex)
        {
            KebabHttp.WriteJson(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
        return true;
    }

    /// <summary>
    /// Stops any tracked server, then appends a tombstone. The topic's folder under TopicsDir is
    /// left on disk.
    /// </summary>
    private static bool DeleteTopic(KebabHttp.HTTPCtx ctx, string topicId)
    {
        try
        {
            lock (Sync)
            {
                var store = Load();
                var topic = store.Topics.FirstOrDefault(t => string.Equals(t.Id, topicId, StringComparison.OrdinalIgnoreCase));
                if (topic == null)
                {
                    KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "topic not found", id = topicId });
                    return true;
                }
                if (Servers.TryGetValue(topic.Id, out var process))
                {
                    try
                    {
                        if (!process.HasExited) process.Kill(true);
                    }
                    catch
                    {
                        // Ignore already-exited processes and platform-specific process-tree limits.
                    }
                    try { process.Dispose(); } catch { }
                    Servers.Remove(topic.Id);
                }
                var now = DateTime.UtcNow.ToString("O");
                // Once ApplyEvent sees this event, it drops the topic and ignores every later
                // snapshot or reply event for the same id.
                AppendEvent("topic_deleted", topic.Id, new { id = topic.Id, deletedAt = now }, now);
                KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, deleted = true, id = topic.Id });
            }
        }
        catch (Exception ex)
        {
            KebabHttp.WriteJson(ctx.Response, 500, new { ok = false, error = ex.Message });
        }
        return true;
    }

    /// <summary>
    /// Forwards one request to the topic's local server and relays the status, body and most
    /// headers. It answers 409 when no tracked process is alive and 502 when forwarding throws.
    /// </summary>
    private static bool ProxyServer(KebabHttp.HTTPCtx ctx, string topicId, string action)
    {
        Topic topic;
        lock (Sync) topic = Load().Topics.FirstOrDefault(t => string.Equals(t.Id, topicId, StringComparison.OrdinalIgnoreCase));
        if (topic == null)
        {
            KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "topic not found", id = topicId });
            return true;
        }
        if (!IsServerRunning(topic.Id) || topic.Port <= 0)
        {
            KebabHttp.WriteJson(ctx.Response, 409, new { ok = false, error = "bulletin server is not running", id = topicId });
            return true;
        }

        // Path after "server/proxy". Example: "server/proxy" and "server/proxy/" both give "/",
        // and "server/proxy/a/b.css" gives "/a/b.css".
        var suffix = action.Length > "server/proxy".Length ? action["server/proxy".Length..] : "/";
        if (string.IsNullOrEmpty(suffix)) suffix = "/";
        if (!suffix.StartsWith("/", StringComparison.Ordinal)) suffix = "/" + suffix;
        // The ASP.NET query string value carries its leading "?", so it can be appended directly
        // to the path.
        var query = ctx.Underlying?.Request?.QueryString.Value ?? "";
        var url = $"http://127.0.0.1:{topic.Port}{suffix}{query}";
        try
        {
            using var req = new HttpRequestMessage(new HttpMethod(ctx.Request.Method), url);
            foreach (var h in ctx.Underlying.Request.Headers)
            {
                var name = h.Key;
                // Host and the connection-level headers are left for HttpClient to set for the new
                // hop; Content-Length is recomputed from the new content.
                if (name.Equals("Host", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("Connection", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Content headers such as Content-Type are not accepted on the request header
                // collection, so TryAdd returns false for them and Content-Type is set on the
                // content below.
                req.Headers.TryAddWithoutValidation(name, (IEnumerable<string>)h.Value.ToArray());
            }
            var body = ctx.Request.Body ?? System.Array.Empty<byte>();
            // A body is attached when bytes are present or the method normally carries one, so an
            // empty POST still sends zero-length content.
            if (body.Length > 0 || ctx.Request.Method is "POST" or "PUT" or "PATCH")
            {
                req.Content = new ByteArrayContent(body);
                if (!string.IsNullOrWhiteSpace(ctx.Request.ContentType))
                    req.Content.Headers.TryAddWithoutValidation("Content-Type", ctx.Request.ContentType);
            }

            // Blocks the request thread until the backend answers and its whole body is buffered.
            using var resp = ProxyHttp.SendAsync(req).GetAwaiter().GetResult();
            var bytes = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            // The body is fully buffered, so Transfer-Encoding is dropped. Content-Length and
            // Content-Type are omitted here because the status, content type and bytes go to
            // KebabHttp.Bytes separately.
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in resp.Headers)
                if (!h.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                    headers[h.Key] = string.Join(",", h.Value);
            foreach (var h in resp.Content.Headers)
                if (!h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                    && !h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    headers[h.Key] = string.Join(",", h.Value);
            var contentType = resp.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
            // The backend's status code passes through unchanged, so a 404 from the Python server
            // stays a 404.
            KebabHttp.Bytes(ctx.Response, (int)resp.StatusCode, contentType, bytes, headers);
        }
        catch (Exception ex)
        {
            KebabHttp.WriteJson(ctx.Response, 502, new { ok = false, error = "bulletin proxy failed: " + ex.Message });
        }
        return true;
    }

    /// <summary>
    /// The title is reduced to one line of at most 160 characters. The nested defaults let "md" win
    /// over "markdown" and "markdown" win over "text"; the Markdown result is trimmed.
    /// </summary>
    internal static TopicInput ResolveTopicInput(System.Text.Json.JsonElement body, bool isAi)
    {
        var title = CleanOneLine(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "title"), ""));
        var markdown = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "md"),
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "markdown"),
                JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "text"), ""))) ?? "").Trim();
        var (fromKind, from) = ResolveAuthor(body, isAi);
        return new TopicInput { Title = title, Markdown = markdown, FromKind = fromKind, From = from };
    }

    /// <summary>
    /// The topic kind comes from the route, never from the body. The body may give "fileName" or
    /// "filename", a template name filtered by CleanTemplateName, and a port, where 0 means
    /// allocate one later.
    /// </summary>
    internal static RegisterInput ResolveRegisterInput(System.Text.Json.JsonElement body, bool isAi, string kind)
    {
        var topicInput = ResolveTopicInput(body, isAi);
        var requestedKind = string.Equals(kind, "webpage", StringComparison.OrdinalIgnoreCase) ? "webpage" : "md";
        var template = CleanTemplateName(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "template"), ""));
        var fileName = CleanOneLine(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "fileName"),
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "filename"), "")));
        var port = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(body, "port"), 0);
        return new RegisterInput
        {
            Title = topicInput.Title,
            Markdown = topicInput.Markdown,
            Kind = requestedKind,
            Template = template,
            FileName = fileName,
            Port = port,
            FromKind = topicInput.FromKind,
            From = topicInput.From
        };
    }

    /// <summary>
    /// Uses the same md, markdown, text precedence as topics, and passes parentId through CleanId
    /// before it is checked against existing replies.
    /// </summary>
    internal static ReplyInput ResolveReplyInput(System.Text.Json.JsonElement body, bool isAi)
    {
        var parentId = CleanId(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "parentId"), ""));
        var markdown = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "md"),
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "markdown"),
                JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "text"), ""))) ?? "").Trim();
        var (fromKind, from) = ResolveAuthor(body, isAi);
        return new ReplyInput { ParentId = parentId, Markdown = markdown, FromKind = fromKind, From = from };
    }

    /// <summary>
    /// Decides authorship. The agent branch is taken on the ai route, when senderName or agentName
    /// is set, or when fromKind or kind is "agent". The name is then the first non-empty of
    /// senderName, agentName, from and "agent". Example: {kind:"agent", from:"builder"} gives
    /// ("agent","builder"). Otherwise the result is ("human","human") and any "from" value is
    /// ignored.
    /// </summary>
    private static (string fromKind, string from) ResolveAuthor(System.Text.Json.JsonElement body, bool isAi)
    {
        var senderName = CleanOneLine(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "senderName"), ""));
        var agentName = CleanOneLine(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "agentName"), ""));
        var from = CleanOneLine(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "from"), ""));
        var kind = CleanOneLine(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "fromKind"),
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "kind"), "")));
        if (isAi || !string.IsNullOrEmpty(senderName) || !string.IsNullOrEmpty(agentName) || string.Equals(kind, "agent", StringComparison.OrdinalIgnoreCase))
        {
            var author = FirstNonEmpty(senderName, agentName, from, "agent");
            return ("agent", author);
        }
        return ("human", "human");
    }

    /// <summary>
    /// Replays every event in seq order into a new Store each time it is called, so its cost grows
    /// with the log. Topics come back ordered by CreatedAt, oldest first.
    /// </summary>
    private static Store Load()
    {
        EnsureSchema();
        var topics = new Dictionary<string, Topic>(StringComparer.OrdinalIgnoreCase);
        var deleted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var connection = OpenDb();
        using var command = connection.CreateCommand();
        // Order by seq matters: a tombstone only hides events that come after it, and a snapshot
        // replaces whatever state came before it.
        command.CommandText = "SELECT kind, target_id, payload_json FROM bulletin_events ORDER BY seq ASC";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var kind = reader.GetString(0);
            // The schema declares target_id NOT NULL, and the null check maps any null that does
            // appear to an empty string.
            var targetId = reader.IsDBNull(1) ? "" : reader.GetString(1);
            var payload = reader.GetString(2);
            ApplyEvent(topics, deleted, kind, targetId, payload);
        }

        return new Store { Topics = topics.Values.OrderBy(t => ParseUtc(t.CreatedAt)).ToList() };
    }

    /// <summary>
    /// Applies one event to the replay state. topic_added and topic_snapshot both replace the whole
    /// topic, including the reply list carried in the payload. reply_added appends to an existing
    /// topic. Unknown kinds are ignored, and ids in "deleted" stay dead for the rest of the replay.
    /// </summary>
    private static void ApplyEvent(Dictionary<string, Topic> topics, HashSet<string> deleted, string kind, string targetId, string payload)
    {
        if (string.Equals(kind, "topic_deleted", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(targetId))
            {
                topics.Remove(targetId);
                deleted.Add(targetId);
            }
            return;
        }

        if (string.Equals(kind, "topic_added", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(kind, "topic_snapshot", StringComparison.OrdinalIgnoreCase))
        {
            var topic = DeserializeEvent<Topic>(payload);
            // Payloads that do not deserialize, lack an id, or belong to a deleted topic are
            // skipped rather than failing the whole Load.
            if (topic == null || string.IsNullOrWhiteSpace(topic.Id) || deleted.Contains(topic.Id)) return;
            NormalizeTopic(topic);
            topics[topic.Id] = topic;
            return;
        }

        if (string.Equals(kind, "reply_added", StringComparison.OrdinalIgnoreCase))
        {
            var reply = DeserializeEvent<Reply>(payload);
            if (reply == null || string.IsNullOrWhiteSpace(reply.Id) || string.IsNullOrWhiteSpace(targetId) || deleted.Contains(targetId)) return;
            if (!topics.TryGetValue(targetId, out var topic)) return;
            topic.Replies ??= new();
            // A reply id already present is not added again, and the first copy is kept.
            if (!topic.Replies.Any(r => string.Equals(r.Id, reply.Id, StringComparison.OrdinalIgnoreCase)))
                topic.Replies.Add(reply);
            // With same-shaped round-trip UTC strings, ordinal order matches time order, so
            // UpdatedAt moves forward to the reply's creation time and never back.
            topic.UpdatedAt = string.CompareOrdinal(topic.UpdatedAt ?? "", reply.CreatedAt ?? "") < 0 ? reply.CreatedAt : topic.UpdatedAt;
        }
    }

    private static T DeserializeEvent<T>(string json) where T : class
    {
        // Any exception during deserialization becomes null, which ApplyEvent treats as a row to
        // skip.
        try { return System.Text.Json.JsonSerializer.Deserialize<T>(json ?? "", JsonFile.IndentedNoNull); }
        catch { return null; }
    }

    /// <summary>
    /// Payloads from older rows or the legacy file may lack a kind or a reply list; this fills "md"
    /// and an empty list so later code can Add without null checks.
    /// </summary>
    private static void NormalizeTopic(Topic topic)
    {
        if (topic == null) return;
        if (string.IsNullOrWhiteSpace(topic.Kind)) topic.Kind = "md";
        topic.Replies ??= new();
    }

    /// <summary>
    /// Each event opens its own connection and commits its single insert in a transaction. When
    /// "at" is null, InsertEvent stamps the current time.
    /// </summary>
    private static void AppendEvent(string kind, string targetId, object payload, string at = null)
    {
        EnsureSchema();
        using var connection = OpenDb();
        using var transaction = connection.BeginTransaction();
        InsertEvent(connection, transaction, kind, targetId, payload, at);
        transaction.Commit();
    }

    /// <summary>
    /// Runs on every Load and AppendEvent. CREATE ... IF NOT EXISTS makes the repeats no-ops, and
    /// each call also runs the migration's row count.
    /// </summary>
    private static void EnsureSchema()
    {
        EnsureDirs();
        Directory.CreateDirectory(DataDir);
        using var connection = OpenDb();
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS bulletin_events (
                seq INTEGER PRIMARY KEY AUTOINCREMENT,
                id TEXT NOT NULL UNIQUE,
                kind TEXT NOT NULL,
                target_id TEXT NOT NULL,
                at TEXT NOT NULL,
                payload_json TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_bulletin_events_target ON bulletin_events(target_id, seq);
            CREATE INDEX IF NOT EXISTS idx_bulletin_events_kind ON bulletin_events(kind, seq);
            """;
        command.ExecuteNonQuery();
        MigrateLegacyJsonIfNeeded(connection);
    }

    /// <summary>
    /// Imports the legacy JSON only while the event table is empty and the file exists, writing one
    /// topic_added event per topic with its replies embedded, all in one transaction. If the file
    /// cannot be read, nothing is written, so the import is attempted again on the next call.
    /// </summary>
    private static void MigrateLegacyJsonIfNeeded(SqliteConnection connection)
    {
        using var count = connection.CreateCommand();
        count.CommandText = "SELECT COUNT(*) FROM bulletin_events";
        var existing = Convert.ToInt64(count.ExecuteScalar());
        if (existing > 0 || string.IsNullOrWhiteSpace(FilePath) || !File.Exists(FilePath)) return;

        Store legacy;
        try { legacy = JsonFile.ReadOrNew<Store>(FilePath); }
        catch { return; }
        if (legacy?.Topics == null || legacy.Topics.Count == 0) return;

        using var transaction = connection.BeginTransaction();
        foreach (var topic in legacy.Topics)
        {
            if (topic == null || string.IsNullOrWhiteSpace(topic.Id)) continue;
            NormalizeTopic(topic);
            // The event time falls back from CreatedAt to UpdatedAt to now.
            InsertEvent(connection, transaction, "topic_added", topic.Id, topic, FirstNonEmpty(topic.CreatedAt, topic.UpdatedAt, DateTime.UtcNow.ToString("O")));
        }
        transaction.Commit();
    }

    /// <summary>
    /// seq gives replay order and id is the unique key. INSERT OR IGNORE means a row whose
    /// generated id already exists is skipped without an error.
    /// </summary>
    private static void InsertEvent(SqliteConnection connection, SqliteTransaction transaction, string kind, string targetId, object payload, string at = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT OR IGNORE INTO bulletin_events (id, kind, target_id, at, payload_json)
            VALUES ($id, $kind, $target_id, $at, $payload_json)
            """;
        command.Parameters.AddWithValue("$id", "be-" + Ids.NewShort());
        command.Parameters.AddWithValue("$kind", kind ?? "");
        command.Parameters.AddWithValue("$target_id", targetId ?? "");
        command.Parameters.AddWithValue("$at", FirstNonEmpty(at, DateTime.UtcNow.ToString("O")));
        // The payload is serialized whole, so every property of the passed object, including a
        // topic's replies, lands in the row.
        command.Parameters.AddWithValue("$payload_json", System.Text.Json.JsonSerializer.Serialize(payload, JsonFile.IndentedNoNull));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// When DbPath is unset, the path falls back to DataDir, or to the current directory. The
    /// caller owns the returned open connection and must dispose it.
    /// </summary>
    private static SqliteConnection OpenDb()
    {
        var path = string.IsNullOrWhiteSpace(DbPath) ? Path.Combine(DataDir ?? ".", "bulletin.sqlite") : DbPath;
        var builder = new SqliteConnectionStringBuilder { DataSource = path };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Builds the client view of a topic, with live server state taken from Servers over the stored
    /// fields. Webpage serverStatus is "running" when a tracked process is alive. A stored
    /// "running" without a live process shows as "stopped", an empty stored value shows as
    /// "stopped", and other stored values such as "error" pass through. Markdown topics get "".
    /// </summary>
    private static object TopicSummary(Topic topic)
    {
        var running = IsServerRunning(topic.Id);
        var kind = string.Equals(topic.Kind, "webpage", StringComparison.OrdinalIgnoreCase) ? "webpage" : "md";
        return new
        {
            id = topic.Id,
            title = topic.Title,
            md = topic.Markdown,
            kind,
            template = topic.Template,
            folderPath = topic.FolderPath,
            markdownPath = topic.MarkdownPath,
            entryPath = topic.EntryPath,
            port = topic.Port,
            serverStatus = kind == "webpage" ? (running ? "running" : string.IsNullOrWhiteSpace(topic.ServerStatus) ? "stopped" : topic.ServerStatus == "running" ? "stopped" : topic.ServerStatus) : "",
            serverUrl = running && topic.Port > 0 ? $"http://127.0.0.1:{topic.Port}/" : "",
            serverProxyUrl = kind == "webpage" ? $"/api/plugins/bulletin/topics/{Uri.EscapeDataString(topic.Id)}/server/proxy/" : "",
            processId = running && Servers.TryGetValue(topic.Id, out var process) ? process.Id : 0,
            fromKind = topic.FromKind,
            from = topic.From,
            createdAt = topic.CreatedAt,
            updatedAt = topic.UpdatedAt,
            replyCount = topic.Replies?.Count ?? 0,
            lastReplyAt = topic.Replies?.OrderByDescending(r => ParseUtc(r.CreatedAt)).FirstOrDefault()?.CreatedAt,
            replies = topic.Replies ?? new List<Reply>()
        };
    }

    /// <summary>
    /// Lists folder templates first and zip templates second, each sorted by name ignoring case. A
    /// folder and a zip with the same name are both listed, but ApplyTemplate uses the folder.
    /// </summary>
    private static List<object> ListTemplates()
    {
        EnsureDirs();
        var list = new List<object>();
        foreach (var dir in Directory.EnumerateDirectories(TemplatesDir).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(dir);
            var kind = DetectTemplateKind(dir, zip: false);
            list.Add(new
            {
                id = name,
                name,
                kind,
                path = dir,
                type = "folder",
                description = TemplateDescription(dir, zip: false)
            });
        }
        foreach (var file in Directory.EnumerateFiles(TemplatesDir, "*.zip").OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            var kind = DetectTemplateKind(file, zip: true);
            list.Add(new
            {
                id = name,
                name,
                kind,
                path = file,
                type = "zip",
                description = "zip archive"
            });
        }
        return list;
    }

    /// <summary>
    /// Copies the named folder template, or else extracts the same-named zip, into the target,
    /// overwriting files with the same name. A name with no match throws FileNotFoundException.
    /// </summary>
    private static void ApplyTemplate(string template, string targetFolder)
    {
        if (string.IsNullOrWhiteSpace(template)) return;
        // The name is filtered again here. Example: "../web" keeps "..web", and trimming dots
        // leaves "web".
        var safe = CleanTemplateName(template);
        if (string.IsNullOrWhiteSpace(safe)) return;
        var folder = Path.Combine(TemplatesDir, safe);
        var zip = Path.Combine(TemplatesDir, safe + ".zip");
        if (Directory.Exists(folder))
        {
            CopyDirectory(folder, targetFolder);
            return;
        }
        if (File.Exists(zip))
        {
            ZipFile.ExtractToDirectory(zip, targetFolder, overwriteFiles: true);
            return;
        }
        throw new FileNotFoundException($"bulletin template not found: {safe}");
    }

    private static void WriteSampleWebpage(string folder, string entryPath, string title, int port)
    {
        Directory.CreateDirectory(folder);
        var safeTitle = CleanOneLine(title);
        var indexPath = Path.Combine(folder, "index.html");
        if (!File.Exists(indexPath))
            File.WriteAllText(indexPath,
                "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>" + WebUtility.HtmlEncode(safeTitle) + "</title>"
                + "<style>body{font:15px system-ui;margin:32px;max-width:760px}pre{background:#111;color:#ddd;padding:12px;overflow:auto}</style></head>"
                + "<body><h1>" + WebUtility.HtmlEncode(safeTitle) + "</h1><p>Replace this page with the published result.</p></body></html>\n",
                Encoding.UTF8);
        File.WriteAllText(entryPath,
            "import argparse\n"
            + "from http.server import ThreadingHTTPServer, SimpleHTTPRequestHandler\n"
            + "\n"
            + "parser = argparse.ArgumentParser()\n"
            + "parser.add_argument('--port', type=int, default=" + Math.Max(1, port).ToString() + ")\n"
            + "args = parser.parse_args()\n"
            + "\n"
            + "class Handler(SimpleHTTPRequestHandler):\n"
            + "    def end_headers(self):\n"
            + "        self.send_header('Cache-Control', 'no-store')\n"
            + "        super().end_headers()\n"
            + "\n"
            + "server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)\n"
            + "print(f'Bulletin server listening on 127.0.0.1:{args.port}', flush=True)\n"
            + "server.serve_forever()\n",
            Encoding.UTF8);
    }

    /// <summary>
    /// Reports whether a tracked process is still alive. An exited process is disposed and removed
    /// from Servers here, so stale entries are cleared lazily when they are next checked.
    /// </summary>
    private static bool IsServerRunning(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;
        lock (Sync)
        {
            if (!Servers.TryGetValue(id, out var process)) return false;
            try
            {
                if (!process.HasExited) return true;
            }
            catch
            {
                // Ignore transient process-state polling errors for stale entries.
            }
            try { process.Dispose(); } catch { }
            Servers.Remove(id);
            return false;
        }
    }

    /// <summary>
    /// Binding to port 0 makes the OS choose a free loopback port, which is read and then released
    /// for the Python server to bind.
    /// </summary>
    private static int AllocateLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }

    private static string PythonExecutable()
    {
        // The interpreter is named without a path, so it is resolved by the usual executable
        // search.
        return OperatingSystem.IsWindows() ? "python" : "python3";
    }

    /// <summary>
    /// Searches recursively, and the shortest full path wins. Example: "notes.md" at the top level
    /// beats "a/README.md" in a subfolder.
    /// </summary>
    private static string FindFirstMarkdown(string dir)
    {
        if (!Directory.Exists(dir)) return null;
        return Directory.EnumerateFiles(dir, "*.md", SearchOption.AllDirectories)
            .OrderBy(p => p.Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// Compares only file names, ignoring case, across all subfolders, and the shortest path wins.
    /// It returns null when the folder is missing or nothing matches.
    /// </summary>
    private static string FindFirstFile(string dir, params string[] names)
    {
        if (!Directory.Exists(dir)) return null;
        var set = new HashSet<string>(names ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
            .OrderBy(p => p.Length)
            .FirstOrDefault(p => set.Contains(Path.GetFileName(p)));
    }

    /// <summary>
    /// maxChars counts characters of the decoded text, not bytes. Longer text is cut and gets a "..."
    /// marker. A missing or unreadable file yields an empty string.
    /// </summary>
    private static string ReadSmallText(string path, int maxChars)
    {
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) return "";
            // The whole file is decoded before the cut, so the limit bounds the returned text, not
            // the amount read.
            var text = File.ReadAllText(path, Encoding.UTF8);
            return text.Length <= maxChars ? text : text[..maxChars] + "\n\n...";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Recursively copies the files and subfolders of the source into the target, overwriting files
    /// that already exist.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string targetDir)
    {
        Directory.CreateDirectory(targetDir);
        foreach (var file in Directory.EnumerateFiles(sourceDir))
            File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), overwrite: true);
        foreach (var dir in Directory.EnumerateDirectories(sourceDir))
            CopyDirectory(dir, Path.Combine(targetDir, Path.GetFileName(dir)));
    }

    /// <summary>
    /// A folder counts as "webpage" when it contains server.py, app.py or package.json at any
    /// depth, else "md" when it contains any .md file, else "folder". Zip archives are not opened
    /// and always report "zip".
    /// </summary>
    private static string DetectTemplateKind(string path, bool zip)
    {
        if (!zip)
        {
            if (FindFirstFile(path, "server.py", "app.py", "package.json") != null) return "webpage";
            if (FindFirstMarkdown(path) != null) return "md";
            return "folder";
        }
        return "zip";
    }

    /// <summary>
    /// Yields "markdown / webpage", "markdown", "webpage", or an empty string when a folder has
    /// neither kind of file.
    /// </summary>
    private static string TemplateDescription(string path, bool zip)
    {
        if (zip) return "zip archive";
        var md = FindFirstMarkdown(path);
        var web = FindFirstFile(path, "server.py", "app.py", "package.json");
        return string.Join(" / ", new[] { md != null ? "markdown" : "", web != null ? "webpage" : "" }.Where(x => x.Length > 0));
    }

    /// <summary>
    /// Unset paths are skipped, so a call before Init creates nothing.
    /// </summary>
    private static void EnsureDirs()
    {
        if (!string.IsNullOrWhiteSpace(DataDir)) Directory.CreateDirectory(DataDir);
        if (!string.IsNullOrWhiteSpace(TopicsDir)) Directory.CreateDirectory(TopicsDir);
        if (!string.IsNullOrWhiteSpace(TemplatesDir)) Directory.CreateDirectory(TemplatesDir);
    }

    /// <summary>
    /// Unparseable or empty values become DateTime.MinValue, which sorts as oldest. A parsed "O"
    /// UTC string comes back as local time, and ToUniversalTime restores UTC.
    /// </summary>
    private static DateTime ParseUtc(string value)
    {
        if (!DateTime.TryParse(value, out var parsed))
            return DateTime.MinValue;
        return parsed.ToUniversalTime();
    }

    /// <summary>
    /// Whitespace-only values count as empty; the result is "" when every value is empty.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

    /// <summary>
    /// Keeps only letters, digits, '-' and '_'. Example: "br-1/x" becomes "br-1x".
    /// </summary>
    private static string CleanId(string value)
    {
        return new string((value ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray()).Trim();
    }

    /// <summary>
    /// Keeps letters, digits, '-', '_' and '.', then trims dots and spaces from the ends.
    /// </summary>
    private static string CleanTemplateName(string value)
    {
        var raw = value ?? "";
        return new string(raw.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.').ToArray()).Trim('.', ' ', '/', '\\');
    }

    private static string CleanOneLine(string value)
    {
        // CR and LF become spaces before trimming, and the result is cut to 160 characters.
        var clean = (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        return clean.Length <= 160 ? clean : clean[..160];
    }

    /// <summary>
    /// Example: "Hello,  World!!" lowercases and maps to "hello---world--", trims to
    /// "hello---world", and the loop collapses the dashes to "hello-world". An empty result becomes
    /// "topic", and slugs are cut to 48 characters with trailing dashes trimmed again.
    /// </summary>
    private static string SafeSlug(string value)
    {
        var raw = new string(CleanOneLine(value).ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        while (raw.Contains("--", StringComparison.Ordinal)) raw = raw.Replace("--", "-");
        if (string.IsNullOrWhiteSpace(raw)) raw = "topic";
        return raw.Length > 48 ? raw[..48].Trim('-') : raw;
    }

    private static string SafeFileName(string value, string fallback, bool forceMarkdown)
    {
        // GetFileName drops any directory part, so "docs/notes" becomes "notes" and then
        // "notes.md".
        var name = Path.GetFileName(CleanOneLine(value));
        if (string.IsNullOrWhiteSpace(name)) name = fallback;
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        if (forceMarkdown && !name.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) name += ".md";
        return string.IsNullOrWhiteSpace(name) ? fallback : name;
    }

    /// <summary>
    /// The shape of the legacy bulletin.json read by the migration, and also the replayed state
    /// that Load returns.
    /// </summary>
    public sealed class Store
    {
        [JsonPropertyName("version")] public int Version { get; set; } = 3;
        [JsonPropertyName("topics")] public List<Topic> Topics { get; set; } = new();
    }

    /// <summary>
    /// Serialized whole into event payloads, so these JSON names are the stored format. Renaming
    /// one stops older rows from filling that property on replay.
    /// </summary>
    public sealed class Topic
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("title")] public string Title { get; set; } = "";
        [JsonPropertyName("md")] public string Markdown { get; set; } = "";
        [JsonPropertyName("kind")] public string Kind { get; set; } = "md";
        [JsonPropertyName("template")] public string Template { get; set; } = "";
        [JsonPropertyName("folderPath")] public string FolderPath { get; set; } = "";
        [JsonPropertyName("markdownPath")] public string MarkdownPath { get; set; } = "";
        [JsonPropertyName("entryPath")] public string EntryPath { get; set; } = "";
        /// <summary>
        /// Zero means no port has been chosen yet; RegisterTopic or StartServer assigns one.
        /// </summary>
        [JsonPropertyName("port")] public int Port { get; set; }
        [JsonPropertyName("processId")] public int ProcessId { get; set; }
        /// <summary>
        /// Holds "", "stopped", "running" or "error" as written by the handlers; TopicSummary
        /// overrides it with live state.
        /// </summary>
        [JsonPropertyName("serverStatus")] public string ServerStatus { get; set; } = "";
        [JsonPropertyName("serverUrl")] public string ServerUrl { get; set; } = "";
        [JsonPropertyName("fromKind")] public string FromKind { get; set; } = "human";
        [JsonPropertyName("from")] public string From { get; set; } = "human";
        [JsonPropertyName("createdAt")] public string CreatedAt { get; set; } = "";
        [JsonPropertyName("updatedAt")] public string UpdatedAt { get; set; } = "";
        [JsonPropertyName("replies")] public List<Reply> Replies { get; set; } = new();
    }

    /// <summary>
    /// An empty ParentId marks a top-level reply; otherwise it names another reply of the same
    /// topic.
    /// </summary>
    public sealed class Reply
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("parentId")] public string ParentId { get; set; } = "";
        [JsonPropertyName("md")] public string Markdown { get; set; } = "";
        [JsonPropertyName("fromKind")] public string FromKind { get; set; } = "human";
        [JsonPropertyName("from")] public string From { get; set; } = "human";
        [JsonPropertyName("createdAt")] public string CreatedAt { get; set; } = "";
        [JsonPropertyName("updatedAt")] public string UpdatedAt { get; set; } = "";
    }

    /// <summary>
    /// Request values after parsing and filtering, built by ResolveTopicInput and consumed by
    /// CreateTopic.
    /// </summary>
    public sealed class TopicInput
    {
        public string Title { get; init; } = "";
        public string Markdown { get; init; } = "";
        public string FromKind { get; init; } = "human";
        public string From { get; init; } = "human";
    }

    /// <summary>
    /// Built by ResolveRegisterInput; Kind is only "md" or "webpage", and a Port of 0 means
    /// allocate one.
    /// </summary>
    public sealed class RegisterInput
    {
        public string Title { get; init; } = "";
        public string Markdown { get; init; } = "";
        public string Kind { get; init; } = "md";
        public string Template { get; init; } = "";
        public string FileName { get; init; } = "";
        public int Port { get; init; }
        public string FromKind { get; init; } = "human";
        public string From { get; init; } = "human";
    }

    /// <summary>
    /// Built by ResolveReplyInput; an empty ParentId makes a top-level reply.
    /// </summary>
    public sealed class ReplyInput
    {
        public string ParentId { get; init; } = "";
        public string Markdown { get; init; } = "";
        public string FromKind { get; init; } = "human";
        public string From { get; init; } = "human";
    }
}
