/*
 * Serves the artifact HTTP routes: Markdown pages and web-page topics with replies, plus starting,
 * stopping and proxying a local server for each topic. Every read rebuilds the full topic list by
 * replaying an append-only SQLite event log in sequence order (Load, ApplyEvent). Every change is
 * written as one more event (AppendEvent, InsertEvent) rather than by updating rows. Request
 * handlers hold the shared Sync lock across load, change and append, and the same lock guards the
 * static Servers map of live processes, which exists only in memory. Init must run first: it
 * copies legacy storage to the new names and sets the paths the storage helpers read, and the
 * first schema check can import the legacy JSON file as events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Kebab.Shared.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using static Kebab.Shared.Json.JsonHelper;

namespace Kebab.DalnoLor;

/// <summary>
/// Artifact plugin facade. The server is a thin command/query router: all
/// persistence lives in Artifact-owned SQLite tables, with the legacy JSON file
/// retained only as a one-time migration source for older installs.
/// </summary>
internal static class ArtifactPlugin
{
    /// <summary>
    /// URL prefix matched case-insensitively; the rest of the path after it is the route that
    /// TryHandle dispatches on.
    /// </summary>
    private const string Prefix = "/api/plugins/artifact/";
    /// <summary>
    /// Second accepted prefix; it resolves to exactly the same sub-routes as Prefix.
    /// </summary>
    private const string LegacyPrefix = "/api/plugins/bulletin/";
    /// <summary>
    /// Serializes every load-modify-append sequence and every access to Servers. Monitor locks are
    /// reentrant, so IsServerRunning can take it again while a handler already holds it.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// One client shared by every proxied request; a forwarded call that takes longer than 60
    /// seconds fails and is answered with 502.
    /// </summary>
    private static readonly HttpClient ProxyHttp = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Maps a topic id to the process started for it, compared case-insensitively like topic ids
    /// elsewhere. It is held only in this process, so after a restart every topic reads as not
    /// running whatever its stored status.
    /// </summary>
    private static readonly Dictionary<string, Process> Servers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Legacy JSON store; it is read only by MigrateLegacyJsonIfNeeded, and only while the event
    /// table is empty.
    /// </summary>
    private static string? FilePath;
    /// <summary>
    /// SQLite event log path; OpenDb falls back to DataDir/artifact.sqlite when it is unset.
    /// </summary>
    private static string? DbPath;
    private static string? DataDir;
    /// <summary>
    /// Parent of the per-topic folders that RegisterTopic and StartServer create.
    /// </summary>
    private static string? TopicsDir;

    /// <summary>
    /// Shape of the legacy JSON file; Load also returns its replayed topic list in this wrapper,
    /// and Version is never read here.
    /// </summary>
    public sealed class Store
    {
        [JsonPropertyName("version")] public int Version { get; set; } = 3;
        [JsonPropertyName("topics")] public List<Topic> Topics { get; set; } = new();
    }

    /// <summary>
    /// One page or app. The JSON names serve both the legacy file and the event payloads, so
    /// renaming one breaks replay of stored events. Kind is "md" or "webpage" and decides whether a
    /// server can be started; Type is "page" or "app" and only affects listing.
    /// </summary>
    public sealed class Topic
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("title")] public string Title { get; set; } = "";
        [JsonPropertyName("md")] public string Markdown { get; set; } = "";
        [JsonPropertyName("kind")] public string Kind { get; set; } = "md";
        [JsonPropertyName("type")] public string Type { get; set; } = "page";
        [JsonPropertyName("stopCommand")] public string StopCommand { get; set; } = "";
        [JsonPropertyName("startCommand")] public string StartCommand { get; set; } = "";
        [JsonPropertyName("folderPath")] public string FolderPath { get; set; } = "";
        [JsonPropertyName("markdownPath")] public string MarkdownPath { get; set; } = "";
        [JsonPropertyName("entryPath")] public string EntryPath { get; set; } = "";
        /// <summary>
        /// Zero means no port yet; StartServer and RegisterTopic allocate one for webpage topics
        /// that need it.
        /// </summary>
        [JsonPropertyName("port")] public int Port { get; set; }
        /// <summary>
        /// Last recorded process id; liveness is judged from Servers, not from this value.
        /// </summary>
        [JsonPropertyName("processId")] public int ProcessId { get; set; }
        /// <summary>
        /// Stored status such as "stopped", "running" or "error"; TopicSummary reports "running"
        /// only while a live process is tracked.
        /// </summary>
        [JsonPropertyName("serverStatus")] public string ServerStatus { get; set; } = "";
        [JsonPropertyName("serverUrl")] public string ServerUrl { get; set; } = "";
        [JsonPropertyName("fromKind")] public string FromKind { get; set; } = "human";
        [JsonPropertyName("from")] public string From { get; set; } = "human";
        [JsonPropertyName("createdAt")] public string CreatedAt { get; set; } = "";
        [JsonPropertyName("updatedAt")] public string UpdatedAt { get; set; } = "";
        /// <summary>
        /// Replies as of the event that last wrote this topic; replay adds later reply_added events
        /// on top.
        /// </summary>
        [JsonPropertyName("replies")] public List<Reply> Replies { get; set; } = new();
    }

    /// <summary>
    /// A reply under a topic; an empty ParentId means top level, otherwise it names another reply
    /// of the same topic.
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
    /// Validated fields for a plain Markdown topic, filled by ResolveTopicInput.
    /// </summary>
    public sealed class TopicInput
    {
        public string Title { get; init; } = "";
        public string Markdown { get; init; } = "";
        public string FromKind { get; init; } = "human";
        public string From { get; init; } = "human";
    }

    /// <summary>
    /// Fields for register-md and register-webpage, filled by ResolveRegisterInput with Kind and
    /// Type already normalized.
    /// </summary>
    public sealed class RegisterInput
    {
        public string Title { get; init; } = "";
        public string Markdown { get; init; } = "";
        public string Kind { get; init; } = "md";
        public string Type { get; init; } = "page";
        public string StopCommand { get; init; } = "";
        public string StartCommand { get; init; } = "";
        public string FileName { get; init; } = "";
        public int Port { get; init; }
        public string FromKind { get; init; } = "human";
        public string From { get; init; } = "human";
    }

    /// <summary>
    /// Reply fields filled by ResolveReplyInput; ParentId is already filtered by CleanId.
    /// </summary>
    public sealed class ReplyInput
    {
        public string ParentId { get; init; } = "";
        public string Markdown { get; init; } = "";
        public string FromKind { get; init; } = "human";
        public string From { get; init; } = "human";
    }

    /// <summary>
    /// Must run before any route is served, because the storage helpers depend on DataDir, DbPath
    /// and TopicsDir. Migration comes first since it works from dataDir alone and has to copy files
    /// before the new database is opened.
    /// </summary>
    public static void Init(string dataDir)
    {
        // One-shot migration from the legacy `bulletin` / `bulletin.sqlite`
        // names to `artifact` / `artifact.sqlite`. The URLs keep
        // `/api/plugins/bulletin/` as an alias.
        MigrateLegacyStorage(dataDir);

        // These paths match the targets MigrateLegacyStorage copies to, so a migrated install
        // opens the copied database.
        FilePath = Path.Combine(dataDir, "artifact.json");
        DataDir = Path.Combine(dataDir, "artifact");
        DbPath = Path.Combine(DataDir, "artifact.sqlite");
        TopicsDir = Path.Combine(DataDir, "topics");
        // Creates artifact/ and artifact/topics up front, so registering a topic never meets a
        // missing parent folder.
        EnsureDirs();
    }

    /// <summary>
    /// Returns false only when the path has neither prefix, so other handlers can try it; every
    /// matched path is answered here, with 404 for an unknown route. Example: POST
    /// /api/plugins/bulletin/ai/topics/at-x/replies gives sub "ai/topics/at-x/replies", sets isAi,
    /// strips it to "topics/at-x/replies", then yields id "at-x" and action "replies".
    /// </summary>
    [KebabPluginDoc("artifact", "Artifact", "Pages and apps.")]
    [KebabSkillDoc("plugin:artifact", "GET", "/api/plugins/artifact/state", "List Artifact pages and apps, newest updated first.")]
    [KebabSkillDoc("plugin:artifact", "GET", "/api/plugins/artifact/topics/{id}", "Read one Artifact page or app.")]
    [KebabSkillDoc("plugin:artifact", "DELETE", "/api/plugins/artifact/topics/{id}", "Delete an Artifact page or app by appending a tombstone event.")]
    [KebabSkillDoc("plugin:artifact", "POST", "/api/plugins/artifact/topics", "Create a simple Markdown page.", Body = "{title, md|markdown|text, fromKind?:\"human\"}")]
    [KebabSkillDoc("plugin:artifact", "POST", "/api/plugins/artifact/register-md", "Register a Markdown page backed by a data-folder Markdown file.", Body = "{title, fileName?, md|markdown|text?, fromKind?, agentName?}")]
    [KebabSkillDoc("plugin:artifact", "POST", "/api/plugins/artifact/register-webpage", "Register an html page, or an app when stopCommand is supplied.", Body = "{title, port?:0, type?:\"page|app\", stopCommand?(required for app), startCommand?, fromKind?, agentName?}")]
    [KebabSkillDoc("plugin:artifact", "POST", "/api/plugins/artifact/topics/{id}/server/start", "Start a webpage Artifact topic server and expose it through the Kebab-authenticated proxy.")]
    [KebabSkillDoc("plugin:artifact", "POST", "/api/plugins/artifact/topics/{id}/server/stop", "Stop a running webpage Artifact topic server.")]
    [KebabSkillDoc("plugin:artifact", "POST", "/api/plugins/artifact/topics/{id}/replies", "Add a human-authored reply.", Body = "{md|markdown|text, parentId?, fromKind?:\"human\"}")]
    [KebabSkillDoc("plugin:artifact", "POST", "/api/plugins/artifact/ai/topics", "Create an agent-authored Markdown Artifact topic.", Body = "{senderName, title, md|markdown|text}")]
    [KebabSkillDoc("plugin:artifact", "POST", "/api/plugins/artifact/ai/register-md", "Register an agent-authored Markdown page.", Body = "{senderName, title, fileName?, md|markdown|text?}")]
    [KebabSkillDoc("plugin:artifact", "POST", "/api/plugins/artifact/ai/register-webpage", "Register an agent-authored html page, or an app when stopCommand is supplied.", Body = "{senderName, title, port?:0, type?:\"page|app\", stopCommand?(required for app), startCommand?}")]
    [KebabSkillDoc("plugin:artifact", "POST", "/api/plugins/artifact/ai/topics/{id}/replies", "Add an agent-authored reply.", Body = "{senderName, md|markdown|text, parentId?}")]
    public static bool TryHandle(KebabHttp.HTTPCtx ctx)
    {
        var path = ctx.Request.LocalPath ?? "";
        if (!TryResolveSubPath(path, out var sub)) return false;

        // Methods are compared with ==, so they must arrive in upper case to match a route.
        var method = ctx.Request.Method ?? "GET";
        var isAi = sub.StartsWith("ai/", StringComparison.OrdinalIgnoreCase);
        // The ai/ segment only changes authorship; the remaining route is matched against the same
        // table.
        if (isAi) sub = sub[3..];

        if (sub == "state" && method == "GET") return State(ctx);
        if (sub == "topics" && method == "POST") return CreateTopic(ctx, isAi);
        if (sub == "register-md" && method == "POST") return RegisterTopic(ctx, isAi, "md");
        if (sub == "register-webpage" && method == "POST") return RegisterTopic(ctx, isAi, "webpage");

        if (sub.StartsWith("topics/", StringComparison.OrdinalIgnoreCase))
        {
            // The id ends at the first slash; everything after it is the action, which for the
            // proxy can carry further path segments.
            var rest = sub["topics/".Length..];
            var slash = rest.IndexOf('/');
            var id = slash < 0 ? rest : rest[..slash];
            var action = slash < 0 ? "" : rest[(slash + 1)..];
            if (action == "" && method == "GET") return ReadTopic(ctx, id);
            // Delete is accepted as DELETE on the topic itself and as POST or DELETE on
            // .../delete.
            if ((action == "" && method == "DELETE") || (action == "delete" && (method == "POST" || method == "DELETE"))) return DeleteTopic(ctx, id);
            if (action == "replies" && method == "POST") return AddReply(ctx, id, isAi);
            if (action == "server/start" && method == "POST") return StartServer(ctx, id);
            if (action == "server/stop" && method == "POST") return StopServer(ctx, id);
            // Any method and any deeper path under server/proxy is forwarded, so this check comes
            // last.
            if (action.StartsWith("server/proxy", StringComparison.OrdinalIgnoreCase)) return ProxyServer(ctx, id, action);
        }

        KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "unknown artifact route" });
        return true;
    }

    /// <summary>
    /// Tries the current prefix before the legacy one; subPath is left empty whenever false is
    /// returned.
    /// </summary>
    internal static bool TryResolveSubPath(string path, out string subPath)
    {
        subPath = "";
        if (string.IsNullOrWhiteSpace(path)) return false;
        if (path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            subPath = path[Prefix.Length..];
            return true;
        }
        if (path.StartsWith(LegacyPrefix, StringComparison.OrdinalIgnoreCase))
        {
            subPath = path[LegacyPrefix.Length..];
            return true;
        }
        return false;
    }

    /// <summary>
    /// Copies rather than moves and never overwrites. Files already under artifact/ win, and the
    /// legacy directory and file are left in place, so repeating the call after a copy changes
    /// nothing.
    /// </summary>
    internal static void MigrateLegacyStorage(string dataDir)
    {
        if (string.IsNullOrWhiteSpace(dataDir)) return;
        var legacyDir = Path.Combine(dataDir, "bulletin");
        var artifactDir = Path.Combine(dataDir, "artifact");
        if (Directory.Exists(legacyDir))
        {
            Directory.CreateDirectory(artifactDir);
            CopyDirectoryContents(legacyDir, artifactDir);
            // Bring the SQLite file over under its new name without losing
            // the original. Only do this if the new artifact.sqlite doesn't
            // already exist.
            var legacySqlite = Path.Combine(artifactDir, "bulletin.sqlite");
            // The old database name is looked up inside artifact/ after the directory copy, so it
            // comes from the copied tree.
            var newSqlite = Path.Combine(artifactDir, "artifact.sqlite");
            if (File.Exists(legacySqlite) && !File.Exists(newSqlite))
                File.Copy(legacySqlite, newSqlite, overwrite: false);
        }
        var legacyFile = Path.Combine(dataDir, "bulletin.json");
        var newFile = Path.Combine(dataDir, "artifact.json");
        // The legacy JSON is copied under the new name only when no artifact.json exists yet.
        if (File.Exists(legacyFile) && !File.Exists(newFile))
            File.Copy(legacyFile, newFile, overwrite: false);
    }

    /// <summary>
    /// Recreates the whole directory tree first, empty folders included, then copies each file that
    /// is not already at its relative target path.
    /// </summary>
    private static void CopyDirectoryContents(string sourceDir, string targetDir)
    {
        foreach (var dir in Directory.EnumerateDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(sourceDir, dir);
            Directory.CreateDirectory(Path.Combine(targetDir, rel));
        }
        foreach (var file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(sourceDir, file);
            var target = Path.Combine(targetDir, rel);
            // Makes sure the file's parent exists, falling back to the target root when there is
            // no parent.
            Directory.CreateDirectory(Path.GetDirectoryName(target) ?? targetDir);
            if (!File.Exists(target)) File.Copy(file, target, overwrite: false);
        }
    }

    /// <summary>
    /// Lists all topics newest-updated first; a topic whose UpdatedAt does not parse gets
    /// DateTime.MinValue and sorts last. Pages and apps are split by IsApp, and the combined list
    /// is repeated under topics.
    /// </summary>
    private static bool State(KebabHttp.HTTPCtx ctx)
    {
        Store store;
        // Only the load is locked; summaries are built afterwards from this call's own copy.
        lock (Sync) store = Load();

        var topics = store.Topics.OrderByDescending(t => ParseUtc(t.UpdatedAt)).ToList();
        var pages = topics.Where(t => !IsApp(t)).Select(TopicSummary).ToList();
        var apps = topics.Where(IsApp).Select(TopicSummary).ToList();

        KebabHttp.WriteJson(ctx.Response, 200, new
        {
            ok = true,
            pageCount = pages.Count,
            appCount = apps.Count,
            topicCount = topics.Count,
            pages,
            apps,
            topics = topics.Select(TopicSummary).ToList(),
        });
        return true;
    }

    /// <summary>
    /// A topic is an app when Type is "app", or when it has a positive port and its Type is
    /// anything but "page". Example: Type "" with Port 8000 counts as an app; Type "page" with Port
    /// 8000 does not.
    /// </summary>
    internal static bool IsApp(Topic t) => string.Equals(t?.Type, "app", StringComparison.OrdinalIgnoreCase) || ((t?.Port ?? 0) > 0 && !string.Equals(t?.Type, "page", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Looks the id up case-insensitively in a fresh replay; a 404 echoes the requested id.
    /// </summary>
    private static bool ReadTopic(KebabHttp.HTTPCtx ctx, string id)
    {
        Topic? topic;
        lock (Sync)
        {
            var store = Load();
            topic = store.Topics.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
        }
        if (topic == null)
        {
            KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "topic not found", id });
            return true;
        }
        KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, topic = TopicSummary(topic) });
        return true;
    }

    /// <summary>
    /// Validates title and Markdown before taking the lock, then persists a single topic_added
    /// event. Adding to store.Topics only changes this call's copy; later loads see the topic
    /// through the event.
    /// </summary>
    private static bool CreateTopic(KebabHttp.HTTPCtx ctx, bool isAi)
    {
        try
        {
            var input = ResolveTopicInput(KebabHttp.ParseJsonBody(ctx), isAi);
            if (string.IsNullOrWhiteSpace(input.Title))
            { KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "title required" }); return true; }
            if (string.IsNullOrWhiteSpace(input.Markdown))
            { KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "md required" }); return true; }

            lock (Sync)
            {
                var store = Load();
                // Round-trip UTC text; all stored timestamps use this form, which the ordinal
                // comparison in ApplyEvent depends on.
                var now = DateTime.UtcNow.ToString("O");
                var topic = new Topic
                {
                    Id = "at-" + Ids.NewShort(),
                    Title = input.Title,
                    Markdown = input.Markdown,
                    Kind = "md",
                    FromKind = input.FromKind,
                    From = input.From,
                    CreatedAt = now,
                    UpdatedAt = now,
                };
                store.Topics.Add(topic);
                // The event stores the whole topic, so replay recreates it exactly as returned
                // here.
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
    /// Creates a folder named from a new id and a slug of the title, adds a starter file if none
    /// exists, and records one topic_added event. The kind comes from the route and selects the
    /// webpage or the Markdown branch.
    /// </summary>
    private static bool RegisterTopic(KebabHttp.HTTPCtx ctx, bool isAi, string kind)
    {
        try
        {
            var input = ResolveRegisterInput(KebabHttp.ParseJsonBody(ctx), isAi, kind);
            if (string.IsNullOrWhiteSpace(input.Title))
            { KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "title required" }); return true; }

            // Type is already "app" or "page"; an app must have a stopCommand, and this is checked
            // before any folder is created.
            var isApp = string.Equals(input.Type, "app", StringComparison.OrdinalIgnoreCase);
            if (isApp && string.IsNullOrWhiteSpace(input.StopCommand))
            { KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "stopCommand required when registering an app" }); return true; }

            lock (Sync)
            {
                EnsureDirs();
                var store = Load();
                var now = DateTime.UtcNow.ToString("O");
                var id = "at-" + Ids.NewShort();
                // Example: id "at-x" with title "Hello, World!" gives the folder
                // "at-x-hello-world" under TopicsDir.
                var folder = Path.Combine(TopicsDir!, id + "-" + SafeSlug(input.Title));
                Directory.CreateDirectory(folder);

                var markdownPath = "";
                var entryPath = "";
                var port = input.Port;
                var markdown = input.Markdown;
                Topic topic;
                if (input.Kind == "webpage")
                {
                    // A port of zero or less is replaced by a loopback port chosen by the
                    // operating system.
                    if (port <= 0) port = AllocateLoopbackPort();
                    // Searches the folder tree for server.py or app.py, shortest path first, and
                    // defaults to server.py at the top of the folder.
                    entryPath = FindFirstFile(folder, "server.py", "app.py") ?? Path.Combine(folder, "server.py");
                    if (!File.Exists(entryPath))
                        WriteSampleWebpage(folder, entryPath, input.Title, port);
                    if (string.IsNullOrWhiteSpace(markdown))
                        markdown = $"# {input.Title}\n\nWebpage result folder: `{folder}`\n\nUse Start server to publish this topic through Kebab.";
                }
                else
                {
                    // The requested name is reduced to a bare file name with a .md ending,
                    // defaulting to README.md.
                    var fileName = SafeFileName(input.FileName, "README.md", forceMarkdown: true);
                    // An existing Markdown file in the folder takes precedence over the requested
                    // name.
                    markdownPath = FindFirstMarkdown(folder) ?? Path.Combine(folder, fileName);
                    if (!File.Exists(markdownPath))
                    {
                        // Content for a new file: the supplied Markdown trimmed and ended with one
                        // newline, or a short template when none was given.
                        var content = string.IsNullOrWhiteSpace(input.Markdown)
                            ? $"# {input.Title}\n\nWrite the result, links, credentials, or notes here.\n"
                            : input.Markdown.Trim() + "\n";
                        File.WriteAllText(markdownPath, content, Encoding.UTF8);
                    }
                    if (string.IsNullOrWhiteSpace(markdown))
                        markdown = ReadSmallText(markdownPath, 128 * 1024);
                }

                topic = new Topic
                {
                    Id = id,
                    Title = input.Title,
                    Markdown = markdown.Trim(),
                    Kind = input.Kind,
                    Type = isApp ? "app" : "page",
                    StopCommand = input.StopCommand,
                    StartCommand = input.StartCommand,
                    FolderPath = folder,
                    MarkdownPath = markdownPath,
                    EntryPath = entryPath,
                    Port = port,
                    ServerStatus = input.Kind == "webpage" ? "stopped" : "",
                    FromKind = input.FromKind,
                    From = input.From,
                    CreatedAt = now,
                    UpdatedAt = now,
                };
                store.Topics.Add(topic);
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
    /// Requires Markdown, an existing topic and, when a parentId is given, a reply with that id
    /// already on the topic; all lookups ignore case. Only the reply is stored as an event.
    /// </summary>
    private static bool AddReply(KebabHttp.HTTPCtx ctx, string topicId, bool isAi)
    {
        try
        {
            var input = ResolveReplyInput(KebabHttp.ParseJsonBody(ctx), isAi);
            if (string.IsNullOrWhiteSpace(input.Markdown))
            { KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "md required" }); return true; }

            lock (Sync)
            {
                var store = Load();
                var topic = store.Topics.FirstOrDefault(t => string.Equals(t.Id, topicId, StringComparison.OrdinalIgnoreCase));
                if (topic == null)
                { KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "topic not found", id = topicId }); return true; }
                if (!string.IsNullOrEmpty(input.ParentId) && !topic.Replies.Any(r => string.Equals(r.Id, input.ParentId, StringComparison.OrdinalIgnoreCase)))
                { KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "parent reply not found", parentId = input.ParentId }); return true; }

                var now = DateTime.UtcNow.ToString("O");
                var reply = new Reply
                {
                    Id = "ar-" + Ids.NewShort(),
                    ParentId = input.ParentId,
                    Markdown = input.Markdown,
                    FromKind = input.FromKind,
                    From = input.From,
                    CreatedAt = now,
                    UpdatedAt = now,
                };
                topic.Replies.Add(reply);
                // This bump is not persisted by itself; replay recomputes UpdatedAt from the
                // reply's CreatedAt in ApplyEvent.
                topic.UpdatedAt = now;
                AppendEvent("reply_added", topic.Id, reply, now);
                // Returns both the new reply and the refreshed topic summary.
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
    /// Only webpage topics can start, and a topic that is already running comes back unchanged with
    /// 200. With a startCommand the command is launched through the shell and tracked as it is;
    /// otherwise the topic's Python entry script is run with --port. Each successful or failed
    /// launch ends by appending a topic_snapshot of the updated topic.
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
                { KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "topic not found", id = topicId }); return true; }
                if (!string.Equals(topic.Kind, "webpage", StringComparison.OrdinalIgnoreCase))
                { KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "topic is not a webpage", id = topicId }); return true; }
                // IsServerRunning also drops an exited process from Servers, so a crashed server
                // can be started again.
                if (IsServerRunning(topic.Id))
                { KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, topic = TopicSummary(topic) }); return true; }
                if (!string.IsNullOrWhiteSpace(topic.StartCommand))
                {
                    // The tracked process is the shell running the command, and no early-exit
                    // check is made on this path.
                    var started = StartLifecycleProcess(topic.StartCommand, topic.FolderPath);
                    // Replaces any earlier entry for this id, which IsServerRunning has just found
                    // dead.
                    Servers[topic.Id] = started;
                    topic.ProcessId = started.Id;
                    topic.ServerStatus = "running";
                    // Without a port the URL stays empty, and ProxyServer answers 409 for this
                    // topic.
                    topic.ServerUrl = topic.Port > 0 ? $"http://127.0.0.1:{topic.Port}/" : "";
                    topic.UpdatedAt = DateTime.UtcNow.ToString("O");
                    AppendEvent("topic_snapshot", topic.Id, topic, topic.UpdatedAt);
                    KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, topic = TopicSummary(topic), mode = "startCommand" });
                    return true;
                }

                // Fills in the port, folder and entry script for topics registered without them,
                // so a sparse webpage topic can still be served.
                if (topic.Port <= 0) topic.Port = AllocateLoopbackPort();
                if (string.IsNullOrWhiteSpace(topic.FolderPath))
                    topic.FolderPath = Path.Combine(TopicsDir!, topic.Id + "-" + SafeSlug(topic.Title));
                Directory.CreateDirectory(topic.FolderPath);
                if (string.IsNullOrWhiteSpace(topic.EntryPath))
                    topic.EntryPath = Path.Combine(topic.FolderPath, "server.py");
                // Writes index.html if it is missing, plus the sample server script at the entry
                // path.
                if (!File.Exists(topic.EntryPath))
                    WriteSampleWebpage(topic.FolderPath, topic.EntryPath, topic.Title, topic.Port);

                var psi = new ProcessStartInfo
                {
                    FileName = PythonExecutable(),
                    WorkingDirectory = topic.FolderPath,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                // ArgumentList passes each value as its own argument, so paths with spaces need no
                // quoting; the script receives, for example, "server.py --port 51234".
                psi.ArgumentList.Add(topic.EntryPath);
                psi.ArgumentList.Add("--port");
                psi.ArgumentList.Add(topic.Port.ToString());
                var process = Process.Start(psi) ?? throw new InvalidOperationException("server process did not start");
                // Gives the interpreter 150 ms to fail fast, for instance on a missing python or a
                // port already in use; a later crash is noticed only through IsServerRunning.
                Thread.Sleep(150);
                if (process.HasExited)
                {
                    // The error status is stored with the exited process id, and the process is
                    // not added to Servers.
                    topic.ServerStatus = "error";
                    topic.ProcessId = process.Id;
                    topic.UpdatedAt = DateTime.UtcNow.ToString("O");
                    AppendEvent("topic_snapshot", topic.Id, topic, topic.UpdatedAt);
                    KebabHttp.WriteJson(ctx.Response, 500, new { ok = false, error = "server process exited immediately", topic = TopicSummary(topic) });
                    return true;
                }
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
    /// Runs a stop command and waits at most 10 seconds for it. A failure to start is written to
    /// standard error and not rethrown, so StopServer still marks the topic stopped.
    /// </summary>
    private static void RunLifecycleCommand(string command, string workingDir)
    {
        if (string.IsNullOrWhiteSpace(command)) return;
        try
        {
            using var process = StartLifecycleProcess(command, workingDir);
            try { process.WaitForExit(10000); } catch { }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[artifact] lifecycle command failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Hands the whole command string to cmd.exe /c on Windows or to /bin/sh -c elsewhere, escaping
    /// embedded double quotes with backslashes for the sh form. The working directory is applied
    /// only when it exists, and an exception is thrown when no process is returned.
    /// </summary>
    private static Process StartLifecycleProcess(string command, string workingDir)
    {
        var psi = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe", "/c " + command)
            : new ProcessStartInfo("/bin/sh", "-c \"" + command.Replace("\"", "\\\"") + "\"");
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        if (!string.IsNullOrWhiteSpace(workingDir) && Directory.Exists(workingDir)) psi.WorkingDirectory = workingDir;
        return Process.Start(psi) ?? throw new InvalidOperationException("start command did not start");
    }

    /// <summary>
    /// Kills the tracked process tree, if there is one, then runs the stop command when nothing was
    /// tracked or when the topic uses a startCommand; a tracked Python server on its own is stopped
    /// only by the kill. Status, URL and process id are then cleared and saved as a snapshot.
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
                { KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "topic not found", id = topicId }); return true; }
                if (Servers.TryGetValue(topic.Id, out var existing))
                {
                    // Kill and Dispose errors are swallowed, since the process may already be
                    // gone.
                    try { if (!existing.HasExited) existing.Kill(entireProcessTree: true); } catch { }
                    try { existing.Dispose(); } catch { }
                    // After removal, existing still tells the condition below whether a process
                    // had been tracked.
                    Servers.Remove(topic.Id);
                }
                // A start command's process is killed, and its stop command still runs for what it started.
                if ((existing == null || !string.IsNullOrWhiteSpace(topic.StartCommand)) && !string.IsNullOrWhiteSpace(topic.StopCommand))
                {
                    RunLifecycleCommand(topic.StopCommand, topic.FolderPath);
                }
                // Saved even when no process was found, which resets topics whose stored status
                // says running but which have no tracked process, as after a restart.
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
    /// Kills any tracked server, then appends a topic_deleted tombstone. The topic folder and its
    /// earlier events stay, and replay hides the topic from then on.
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
                { KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "topic not found", id = topicId }); return true; }

                if (Servers.TryGetValue(topic.Id, out var existing))
                {
                    try { if (!existing.HasExited) existing.Kill(entireProcessTree: true); } catch { }
                    try { existing.Dispose(); } catch { }
                    Servers.Remove(topic.Id);
                }

                var now = DateTime.UtcNow.ToString("O");
                // Replay reads only target_id for this kind; the payload is informational.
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

    private static bool ProxyServer(KebabHttp.HTTPCtx ctx, string topicId, string action)
    {
        Topic? topic;
        lock (Sync)
        {
            var store = Load();
            topic = store.Topics.FirstOrDefault(t => string.Equals(t.Id, topicId, StringComparison.OrdinalIgnoreCase));
        }
        if (topic == null)
        { KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "topic not found", id = topicId }); return true; }
        if (!IsServerRunning(topic.Id) || topic.Port <= 0)
        { KebabHttp.WriteJson(ctx.Response, 409, new { ok = false, error = "artifact server is not running", id = topicId }); return true; }

        // Maps the tail of the action to the target path: "server/proxy/assets/app.css" becomes
        // "/assets/app.css", and a bare "server/proxy" becomes "/".
        var innerPath = action.Length > "server/proxy".Length ? action["server/proxy".Length..] : "/";
        if (string.IsNullOrEmpty(innerPath)) innerPath = "/";
        // A tail without a leading slash still becomes an absolute path.
        if (!innerPath.StartsWith("/", StringComparison.Ordinal)) innerPath = "/" + innerPath;
        // The token query keys are the user's credential too, so they are not handed on.
        var query = QueryString.Create(ctx.Underlying.Request.Query.Where(q => !q.Key.Equals("token", StringComparison.OrdinalIgnoreCase)
            && !q.Key.Equals("access_token", StringComparison.OrdinalIgnoreCase))).Value ?? "";
        var target = $"http://127.0.0.1:{topic.Port}{innerPath}{query}";
        try
        {
            // The incoming method is reused as it is, whatever it is.
            using var request = new HttpRequestMessage(new HttpMethod(ctx.Request.Method), target);
            foreach (var header in ctx.Underlying.Request.Headers)
            {
                var key = header.Key;
                // Host, Content-Length, Connection and Transfer-Encoding describe the incoming
                // connection; HttpClient produces its own for the new request.
                if (key.Equals("Host", StringComparison.OrdinalIgnoreCase)) continue;
                if (key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
                if (key.Equals("Connection", StringComparison.OrdinalIgnoreCase)) continue;
                if (key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) continue;
                // The user's session stays here, so the agent-written server gets no credentials.
                if (key.Equals("Cookie", StringComparison.OrdinalIgnoreCase)) continue;
                if (key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)) continue;
                if (key.Equals("X-Kebab-Token", StringComparison.OrdinalIgnoreCase)) continue;
                // TryAddWithoutValidation refuses content headers such as Content-Type on request
                // headers, which is why the content type is set on the content below.
                request.Headers.TryAddWithoutValidation(key, header.Value.ToArray());
            }
            var body = ctx.Request.Body ?? Array.Empty<byte>();
            // A body is attached when one arrived or when the method normally carries one, so an
            // empty POST still sends an empty body.
            if (body.Length > 0 || ctx.Request.Method == "POST" || ctx.Request.Method == "PUT" || ctx.Request.Method == "PATCH")
            {
                request.Content = new ByteArrayContent(body);
                if (!string.IsNullOrWhiteSpace(ctx.Request.ContentType))
                    request.Content.Headers.TryAddWithoutValidation("Content-Type", ctx.Request.ContentType);
            }
            // Blocks this request thread until the forwarded call completes or ProxyHttp times
            // out.
            using var response = ProxyHttp.SendAsync(request).GetAwaiter().GetResult();
            var responseBody = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var header in response.Headers)
            {
                // Transfer-Encoding is dropped because the body is passed on whole from the
                // buffered bytes.
                if (header.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) continue;
                headers[header.Key] = string.Join(",", header.Value);
            }
            foreach (var header in response.Content.Headers)
            {
                // Content-Length and Content-Type are not copied; the type is handed to
                // KebabHttp.Bytes on its own.
                if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                headers[header.Key] = string.Join(",", header.Value);
            }
            // Falls back to application/octet-stream when the server sends no content type.
            var contentType = response.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
            // The server's status code is passed through unchanged, error codes included.
            KebabHttp.Bytes(ctx.Response, (int)response.StatusCode, contentType, responseBody, headers);
        }
        catch (Exception ex)
        {
            KebabHttp.WriteJson(ctx.Response, 502, new { ok = false, error = "artifact proxy failed: " + ex.Message });
        }
        return true;
    }

    /// <summary>
    /// The title is one line capped at 160 characters. The Markdown comes from md, falling back to
    /// markdown and then to text, and is trimmed; missing fields end up as empty strings, which
    /// callers reject.
    /// </summary>
    internal static TopicInput ResolveTopicInput(JsonElement body, bool isAi)
    {
        var title = CleanOneLine(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "title"), ""));
        var md = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "md"), JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "markdown"), JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "text"), ""))) ?? "").Trim();
        var (fallbackKind, fallbackFrom) = ResolveAuthor(body, isAi);
        return new TopicInput { Title = title, Markdown = md, FromKind = fallbackKind, From = fallbackFrom };
    }

    /// <summary>
    /// Reuses ResolveTopicInput for title, Markdown and author, then reads fileName (or filename),
    /// port, both commands and type. A missing type becomes "app" when a stopCommand is given and
    /// "page" otherwise, and any requested type other than "app" becomes "page". A route kind other
    /// than "webpage" becomes "md".
    /// </summary>
    internal static RegisterInput ResolveRegisterInput(JsonElement body, bool isAi, string kind)
    {
        var topic = ResolveTopicInput(body, isAi);
        var normalizedKind = string.Equals(kind, "webpage", StringComparison.OrdinalIgnoreCase) ? "webpage" : "md";
        var fileName = CleanOneLine(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "fileName"), JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "filename"), "")));
        // The port defaults to 0, which RegisterTopic replaces with an allocated port for
        // webpages.
        var port = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(body, "port"), 0);
        var stopCommand = CleanOneLine(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "stopCommand"), ""));
        var startCommand = CleanOneLine(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "startCommand"), ""));
        var requestedType = CleanOneLine(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "type"), ""));
        if (string.IsNullOrWhiteSpace(requestedType)) requestedType = string.IsNullOrWhiteSpace(stopCommand) ? "page" : "app";
        var isApp = string.Equals(requestedType, "app", StringComparison.OrdinalIgnoreCase);
        return new RegisterInput
        {
            Title = topic.Title,
            Markdown = topic.Markdown,
            Kind = normalizedKind,
            Type = isApp ? "app" : "page",
            StopCommand = stopCommand,
            StartCommand = startCommand,
            FileName = fileName,
            Port = port,
            FromKind = topic.FromKind,
            From = topic.From,
        };
    }

    internal static ReplyInput ResolveReplyInput(JsonElement body, bool isAi)
    {
        // The parent id keeps only letters, digits, '-' and '_'; for example " ar-ab c! " becomes
        // "ar-abc".
        var parentId = CleanId(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "parentId"), ""));
        var md = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "md"), JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "markdown"), JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "text"), ""))) ?? "").Trim();
        var (fallbackKind, fallbackFrom) = ResolveAuthor(body, isAi);
        return new ReplyInput { ParentId = parentId, Markdown = md, FromKind = fallbackKind, From = fallbackFrom };
    }

    /// <summary>
    /// A request counts as an agent's when it came through /ai/, names a senderName or agentName,
    /// or sets fromKind (or kind) to "agent". The agent name is the first non-blank of senderName,
    /// agentName and from, else "agent". Anything else yields ("human", "human") and ignores any
    /// from value.
    /// </summary>
    private static (string Kind, string From) ResolveAuthor(JsonElement body, bool isAi)
    {
        var explicitSender = CleanOneLine(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "senderName"), ""));
        var explicitAgent = CleanOneLine(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "agentName"), ""));
        var explicitFrom = CleanOneLine(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "from"), ""));
        var explicitKind = CleanOneLine(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "fromKind"), JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "kind"), "")));
        // Tolerate `fromKind: "agent"` even on the bare endpoint, so agents
        // that post outside the /ai/ namespace are still attributed as agents.
        if (isAi || !string.IsNullOrEmpty(explicitSender) || !string.IsNullOrEmpty(explicitAgent)
            || string.Equals(explicitKind, "agent", StringComparison.OrdinalIgnoreCase))
        {
            var name = FirstNonEmpty(explicitSender, explicitAgent, explicitFrom, "agent");
            return ("agent", name);
        }
        return ("human", "human");
    }

    /// <summary>
    /// Rebuilds every topic from scratch by replaying all events in seq order, so the result
    /// reflects the log at the moment of the call. Topics come back in CreatedAt order, and changes
    /// made to them are lost unless they are written as events.
    /// </summary>
    private static Store Load()
    {
        // Also creates the table and imports the legacy JSON on first use.
        EnsureSchema();
        var topics = new Dictionary<string, Topic>(StringComparer.OrdinalIgnoreCase);
        var deleted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var connection = OpenDb();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT kind, target_id, payload_json FROM bulletin_events ORDER BY seq ASC";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var kind = reader.GetString(0);
            // A null target id reads as empty; ApplyEvent ignores tombstones and replies that have
            // no target.
            var targetId = reader.IsDBNull(1) ? "" : reader.GetString(1);
            var payload = reader.GetString(2);
            ApplyEvent(topics, deleted, kind, targetId, payload);
        }
        // Ascending creation order; State re-sorts the list by UpdatedAt.
        return new Store { Topics = topics.Values.OrderBy(t => ParseUtc(t.CreatedAt)).ToList() };
    }

    /// <summary>
    /// Folds one event into the running state. A tombstone removes the topic and blocks any later
    /// added or snapshot event for that id. topic_added and topic_snapshot replace the whole topic,
    /// replies included. reply_added appends a reply to a live topic once per reply id and moves
    /// the topic's UpdatedAt forward.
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

        if (string.Equals(kind, "topic_added", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "topic_snapshot", StringComparison.OrdinalIgnoreCase))
        {
            var topic = DeserializeEvent<Topic>(payload);
            // Undecodable payloads, blank ids and tombstoned ids are skipped, so one bad event
            // does not fail the whole load.
            if (topic == null || string.IsNullOrWhiteSpace(topic.Id) || deleted.Contains(topic.Id)) return;
            NormalizeTopic(topic);
            // A later snapshot replaces the earlier object, so the last event for an id wins.
            topics[topic.Id] = topic;
            return;
        }

        if (string.Equals(kind, "reply_added", StringComparison.OrdinalIgnoreCase))
        {
            var reply = DeserializeEvent<Reply>(payload);
            if (reply == null || string.IsNullOrWhiteSpace(reply.Id) || string.IsNullOrWhiteSpace(targetId) || deleted.Contains(targetId)) return;
            // A reply whose topic is not present at this point in the replay is dropped.
            if (!topics.TryGetValue(targetId, out var topic)) return;
            topic.Replies ??= new List<Reply>();
            if (!topic.Replies.Any(r => string.Equals(r.Id, reply.Id, StringComparison.OrdinalIgnoreCase)))
                topic.Replies.Add(reply);
            // UpdatedAt only moves forward; both strings use the round-trip UTC format, so their
            // ordinal order is their time order.
            topic.UpdatedAt = string.CompareOrdinal(topic.UpdatedAt ?? "", reply.CreatedAt ?? "") < 0 ? reply.CreatedAt : topic.UpdatedAt;
        }
    }

    /// <summary>
    /// Returns null for malformed JSON instead of throwing.
    /// </summary>
    private static T? DeserializeEvent<T>(string json) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json ?? "", JsonFile.IndentedNoNull);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fills a blank Kind with "md" and a null reply list with an empty one, so later code can skip
    /// those checks.
    /// </summary>
    private static void NormalizeTopic(Topic topic)
    {
        if (topic == null) return;
        if (string.IsNullOrWhiteSpace(topic.Kind)) topic.Kind = "md";
        topic.Replies ??= new List<Reply>();
    }

    /// <summary>
    /// Opens its own connection and commits one event in its own transaction, so the change is
    /// committed before the handler writes its response. Callers hold Sync, so events from
    /// concurrent requests get seq values in call order.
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
    /// Runs on every load and every append: it creates the directories, then the table and its
    /// indexes when they are missing, then checks for a legacy import.
    /// </summary>
    private static void EnsureSchema()
    {
        EnsureDirs();
        Directory.CreateDirectory(DataDir!);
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
    /// Imports only into an empty event table and only when the legacy file exists; a file that
    /// fails to read is skipped silently. Each topic becomes one topic_added event, dated by
    /// CreatedAt, else UpdatedAt, else now, with its replies inside the payload. Once any event
    /// exists, this does nothing.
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
            InsertEvent(connection, transaction, "topic_added", topic.Id, topic, FirstNonEmpty(topic.CreatedAt, topic.UpdatedAt, DateTime.UtcNow.ToString("O")));
        }
        transaction.Commit();
    }

    /// <summary>
    /// The AUTOINCREMENT seq fixes replay order. Each event gets a fresh "ae-" id, and INSERT OR
    /// IGNORE silently drops a row whose id already exists. A null kind or target becomes an empty
    /// string, and a blank time becomes now.
    /// </summary>
    private static void InsertEvent(SqliteConnection connection, SqliteTransaction transaction, string kind, string targetId, object payload, string at = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT OR IGNORE INTO bulletin_events (id, kind, target_id, at, payload_json)
VALUES ($id, $kind, $target_id, $at, $payload_json)
""";
        command.Parameters.AddWithValue("$id", "ae-" + Ids.NewShort());
        command.Parameters.AddWithValue("$kind", kind ?? "");
        command.Parameters.AddWithValue("$target_id", targetId ?? "");
        command.Parameters.AddWithValue("$at", FirstNonEmpty(at, DateTime.UtcNow.ToString("O")));
        command.Parameters.AddWithValue("$payload_json", JsonSerializer.Serialize(payload, JsonFile.IndentedNoNull));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Opens a new connection on every call; the caller disposes it.
    /// </summary>
    private static SqliteConnection OpenDb()
    {
        var path = string.IsNullOrWhiteSpace(DbPath) ? Path.Combine(DataDir ?? ".", "artifact.sqlite") : DbPath!;
        var builder = new SqliteConnectionStringBuilder { DataSource = path };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Builds the client view of a topic. status is empty for md topics; for webpages it is
    /// "running" while a live process is tracked, otherwise the stored status, with a blank or a
    /// stale "running" shown as "stopped", so "error" survives. url and pid are filled only while
    /// running, and latestReplyAt is null when there are no replies.
    /// </summary>
    private static object TopicSummary(Topic topic)
    {
        var running = IsServerRunning(topic.Id);
        var normalizedKind = string.Equals(topic.Kind, "webpage", StringComparison.OrdinalIgnoreCase) ? "webpage" : "md";
        return new
        {
            id = topic.Id,
            title = topic.Title,
            md = topic.Markdown,
            kind = normalizedKind,
            type = IsApp(topic) ? "app" : "page",
            stopCommand = topic.StopCommand,
            startCommand = topic.StartCommand,
            canStart = !string.IsNullOrWhiteSpace(topic.StartCommand) || normalizedKind == "webpage",
            canStop = !string.IsNullOrWhiteSpace(topic.StopCommand) || normalizedKind == "webpage",
            folderPath = topic.FolderPath,
            markdownPath = topic.MarkdownPath,
            entryPath = topic.EntryPath,
            port = topic.Port,
            status = normalizedKind == "webpage" ? (running ? "running" : string.IsNullOrWhiteSpace(topic.ServerStatus) ? "stopped" : topic.ServerStatus == "running" ? "stopped" : topic.ServerStatus) : "",
            url = running && topic.Port > 0 ? $"http://127.0.0.1:{topic.Port}/" : "",
            proxyPath = normalizedKind == "webpage" ? $"/api/plugins/artifact/topics/{Uri.EscapeDataString(topic.Id)}/server/proxy/" : "",
            pid = running && Servers.TryGetValue(topic.Id, out var process) ? process.Id : 0,
            fromKind = topic.FromKind,
            from = topic.From,
            createdAt = topic.CreatedAt,
            updatedAt = topic.UpdatedAt,
            replyCount = topic.Replies?.Count ?? 0,
            latestReplyAt = (topic.Replies ?? new List<Reply>()).OrderByDescending(r => ParseUtc(r.CreatedAt)).FirstOrDefault()?.CreatedAt,
            replies = topic.Replies ?? new List<Reply>(),
        };
    }

    private static void WriteSampleWebpage(string folder, string entryPath, string title, int port)
    {
        Directory.CreateDirectory(folder);
        var html = Path.Combine(folder, "index.html");
        // Keeps the script's default port positive when this is called with 0.
        var safePort = Math.Max(1, port);
        var safeTitle = CleanOneLine(title);
        if (!File.Exists(html))
        {
            // The title is HTML-encoded before it goes into both the title tag and the heading.
            var encodedTitle = WebUtility.HtmlEncode(safeTitle);
            var htmlContent =
                "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>"
                + encodedTitle
                + "</title><style>body{font:15px system-ui;margin:32px;max-width:760px}pre{background:#111;color:#ddd;padding:12px;overflow:auto}</style></head><body><h1>"
                + encodedTitle
                + "</h1><p>Replace this page with the published result.</p></body></html>\n";
            File.WriteAllText(html, htmlContent, Encoding.UTF8);
        }

        var script =
            "import argparse\n" +
            "from http.server import ThreadingHTTPServer, SimpleHTTPRequestHandler\n\n" +
            $"parser = argparse.ArgumentParser()\n" +
            $"parser.add_argument('--port', type=int, default={safePort})\n" +
            "args = parser.parse_args()\n\n" +
            "class Handler(SimpleHTTPRequestHandler):\n" +
            "    def end_headers(self):\n" +
            "        self.send_header('Cache-Control', 'no-store')\n" +
            "        super().end_headers()\n\n" +
            "server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)\n" +
            "print(f'Artifact server listening on 127.0.0.1:{args.port}', flush=True)\n" +
            "server.serve_forever()\n";
        File.WriteAllText(entryPath, script, Encoding.UTF8);
    }

    /// <summary>
    /// A process counts as live only while it is tracked and has not exited. An exited or
    /// unreadable one is disposed and removed, so checking status also prunes Servers.
    /// </summary>
    private static bool IsServerRunning(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;
        lock (Sync)
        {
            if (!Servers.TryGetValue(id, out var process)) return false;
            try { if (!process.HasExited) return true; } catch { }
            try { process.Dispose(); } catch { }
            Servers.Remove(id);
            return false;
        }
    }

    /// <summary>
    /// Binds port 0 on the loopback address so the operating system picks a free port, reads that
    /// port, then stops the listener before returning.
    /// </summary>
    private static int AllocateLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Depends on this interpreter name being found on PATH.
    /// </summary>
    private static string PythonExecutable()
    {
        return OperatingSystem.IsWindows() ? "python" : "python3";
    }

    /// <summary>
    /// Searches recursively and prefers the shortest full path, so folder/README.md wins over
    /// folder/docs/a.md. Returns null when the folder is missing or holds no Markdown file.
    /// </summary>
    private static string FindFirstMarkdown(string dir)
    {
        if (!Directory.Exists(dir)) return null;
        return Directory.EnumerateFiles(dir, "*.md", SearchOption.AllDirectories)
            .OrderBy(p => p.Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// Same shortest-path rule, matching file names case-insensitively against the given list.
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
    /// Returns "" for a missing or unreadable file; longer text is cut to maxChars and marked with
    /// a trailing "...".
    /// </summary>
    private static string ReadSmallText(string path, int maxChars)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return "";
            var text = File.ReadAllText(path, Encoding.UTF8);
            return text.Length <= maxChars ? text : text[..maxChars] + "\n\n...";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Recursive copy that overwrites existing target files, unlike CopyDirectoryContents.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string targetDir)
    {
        Directory.CreateDirectory(targetDir);
        foreach (var file in Directory.EnumerateFiles(sourceDir))
            File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
        foreach (var dir in Directory.EnumerateDirectories(sourceDir))
            CopyDirectory(dir, Path.Combine(targetDir, Path.GetFileName(dir)));
    }

    // ── helpers ─────────────────────────────────────────────────────────

    private static void EnsureDirs()
    {
        // Does nothing until Init has set the paths.
        if (!string.IsNullOrWhiteSpace(DataDir)) Directory.CreateDirectory(DataDir!);
        if (!string.IsNullOrWhiteSpace(TopicsDir)) Directory.CreateDirectory(TopicsDir!);
    }

    /// <summary>
    /// Empty or unparseable text maps to DateTime.MinValue, so sorting never throws.
    /// </summary>
    private static DateTime ParseUtc(string value)
        => DateTime.TryParse(value, out var dt) ? dt.ToUniversalTime() : DateTime.MinValue;

    /// <summary>
    /// Skips null and whitespace-only values and returns "" when all of them are blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

    /// <summary>
    /// Drops every character other than letters, digits, '-' and '_'.
    /// </summary>
    private static string CleanId(string value)
        => new string((value ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray()).Trim();

    private static string CleanOneLine(string value)
    {
        // CR and LF become spaces before trimming, and the result is capped at 160 characters.
        var s = (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        return s.Length <= 160 ? s : s[..160];
    }

    /// <summary>
    /// Example: "Hello, World!" lowercases to "hello, world!", non-alphanumerics turn it into
    /// "hello--world-", and trimming edges and collapsing runs gives "hello-world". Blank input
    /// gives "topic", and anything over 48 characters is cut and trimmed again.
    /// </summary>
    private static string SafeSlug(string value)
    {
        var chars = CleanOneLine(value).ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray();
        var s = new string(chars).Trim('-');
        while (s.Contains("--", StringComparison.Ordinal)) s = s.Replace("--", "-");
        if (string.IsNullOrWhiteSpace(s)) s = "topic";
        return s.Length <= 48 ? s : s[..48].Trim('-');
    }

    private static string SafeFileName(string value, string fallback, bool forceMarkdown)
    {
        // Path.GetFileName drops any directory part, so "../notes/plan" becomes "plan" and then
        // "plan.md".
        var name = Path.GetFileName(CleanOneLine(value));
        if (string.IsNullOrWhiteSpace(name)) name = fallback;
        // Invalid file-name characters are replaced with '_', and a name left blank falls back to
        // the default.
        foreach (var bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '_');
        if (forceMarkdown && !name.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) name += ".md";
        return string.IsNullOrWhiteSpace(name) ? fallback : name;
    }
}
