/*
 * Serves the chat attached to each Task Center list: it reads a window of messages, lists the chat
 * members and appends new messages, all kept in one group_chat.json file. Requests arrive through
 * two doors. TryHandle writes straight to an HTTP context, while HandleNativeRead and
 * HandleNativePost return a BrokerProxyResult; both route to handlers with the same logic. Each
 * handler first confirms the list exists and then calls EnsureGroupAndSync. That call creates the
 * list's group if it is missing, aligns its members with the list's allowed agents and refreshes
 * its reminder instructions. Every store access reloads the whole file inside the Sync lock, so
 * callers never hold a Store between calls.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Kebab.DalnoLor;
using Kebab.Shared.Json;

namespace Kebab.DalnoLor;

internal static class TaskCenterChat
{
    /// <summary>
    /// Fallback page size handed to ToPositiveInt when the request's limit is absent or unusable.
    /// </summary>
    private const int DefaultMessageLimit = 80;
    /// <summary>
    /// Serializes every load-modify-save of group_chat.json within this process, so two posts
    /// cannot both read the same message count.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// AsyncLocal keeps a test's data-directory override inside that test's async flow, so tests
    /// running in parallel each see their own file.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<string?> TestDataDir = new();

    // Supplies the current task chat instructions. Returns null/empty when unset.
    // Persisted into each group's ReminderInstructions so the value survives restarts.
    public static Func<string>? CurrentTaskChatInstructions;

    // Turns a supported image source into a shared image record (id / path / mime).
    public static Func<ImageSource, SharedImageRecord?>? ImportSharedImage;

    /// <summary>
    /// One image named in a post body, as a local path, an http(s) URL or both, with an optional
    /// MIME type; built by PushSource.
    /// </summary>
    public sealed class ImageSource
    {
        public string? Path;
        public string? Url;
        public string? MimeType;
    }

    /// <summary>
    /// Result of ImportSharedImage; BuildClipboardImageMessage prefers Id over Path when writing
    /// the restore hint.
    /// </summary>
    public sealed class SharedImageRecord
    {
        public string? Id;
        public string? Path;
        public long Size;
        public string? MimeType;
    }

    /// <summary>
    /// Re-evaluated on every access, so a test override set after startup takes effect immediately;
    /// a blank override falls back to Config.DataDir.
    /// </summary>
    private static string FilePath =>
        Path.Combine(string.IsNullOrWhiteSpace(TestDataDir.Value) ? Config.DataDir : TestDataDir.Value!, "group_chat.json");

    /// <summary>
    /// Points the store at dataDir until the returned scope is disposed, then restores whatever
    /// override was active before; null resolves to the current directory.
    /// </summary>
    internal static IDisposable InternalUseDataDirForTest(string dataDir)
    {
        var previous = TestDataDir.Value;
        TestDataDir.Value = Path.GetFullPath(dataDir ?? ".");
        return new RestoreScope(() => TestDataDir.Value = previous);
    }

    /// <summary>
    /// Reads the whole store from disk on every call, with no cache, so each operation sees the
    /// latest saved state.
    /// </summary>
    private static Store Load()
    {
        return JsonFile.ReadOrNew<Store>(FilePath);
    }

    /// <summary>
    /// Creates the data directory if needed, then overwrites the entire file with the serialized
    /// store.
    /// </summary>
    private static void Save(Store s)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(s, JsonFile.IndentedNoNull));
    }

    /// <summary>
    /// Holding the lock while reading keeps a load from interleaving with a save in progress inside
    /// this process.
    /// </summary>
    private static T WithStore<T>(Func<Store, T> reader)
    {
        lock (Sync) return reader(Load());
    }

    /// <summary>
    /// Load, mutate and save run under a single lock so concurrent mutations cannot overwrite each
    /// other; if the mutator throws, Save is skipped and the file stays unchanged.
    /// </summary>
    private static void MutateStore(Action<Store> mutator)
    {
        lock (Sync)
        {
            var s = Load();
            mutator(s);
            Save(s);
        }
    }

    /// <summary>
    /// Returns false only for unmatched method/action pairs so the caller can try other handlers;
    /// matched routes always return true, even after writing an error response.
    /// </summary>
    public static bool TryHandle(KebabHttp.HTTPCtx ctx, string listName, string action, string method)
    {
        if (method == "GET" && action == "chat") return Chat(ctx, listName);
        if (method == "GET" && action == "chat/members") return Members(ctx, listName);
        if (method == "POST" && action == "chat/messages") return PostMessage(ctx, listName);
        return false;
    }

    /// <summary>
    /// Example: "/api/plugins/task-center/lists/My%20List/chat" gives sub "lists/My%20List/chat",
    /// name "My List" and action "chat". A "name" route value, when present, replaces the parsed
    /// segment.
    /// </summary>
    internal static BrokerProxyResult HandleNativeRead(
        string path,
        string query,
        IReadOnlyDictionary<string, string?>? routeValues = null)
    {
        if (!TryGetTaskCenterChatReadSubPath(path, out var sub))
            return KebabHttp.JsonResult(404, new { ok = false, error = "unknown task-center chat route" });

        // The slice cannot fail because TryGetTaskCenterChatReadSubPath has already confirmed that
        // sub starts with "lists/".
        var tail = sub["lists/".Length..];
        var slash = tail.IndexOf('/');
        var name = KebabHttp.GetNativeRouteValue(routeValues, "name") ?? Uri.UnescapeDataString(slash < 0 ? tail : tail[..slash]);
        var action = slash < 0 ? "" : tail[(slash + 1)..];

        // The path check rejects an empty segment, so this catches an empty name supplied through
        // route values.
        if (string.IsNullOrEmpty(name))
            return KebabHttp.JsonResult(404, new { ok = false, error = "list name missing" });

        if (action == "chat") return NativeChat(name, query);
        if (action == "chat/members") return NativeMembers(name);
        return KebabHttp.JsonResult(404, new { ok = false, error = "unknown task-center chat route" });
    }

    /// <summary>
    /// Thin wrapper that exposes the private read dispatcher to tests without changing it.
    /// </summary>
    internal static BrokerProxyResult InternalHandleNativeReadForTest(
        string path,
        string query,
        IReadOnlyDictionary<string, string?>? routeValues = null)
    {
        return HandleNativeRead(path, query, routeValues);
    }

    /// <summary>
    /// Uses the same path rules as the read side but accepts only the "chat/messages" action. A
    /// body that is missing or not valid JSON parses to an undefined element, which
    /// PostMessageResult treats as having no text.
    /// </summary>
    internal static BrokerProxyResult HandleNativePost(
        string path,
        string query,
        byte[]? bodyBytes,
        string? contentType,
        IReadOnlyDictionary<string, string?>? routeValues = null)
    {
        if (!TryGetTaskCenterChatPostSubPath(path, out var sub))
            return KebabHttp.JsonResult(404, new { ok = false, error = "unknown task-center chat route" });

        var tail = sub["lists/".Length..];
        var slash = tail.IndexOf('/');
        var name = KebabHttp.GetNativeRouteValue(routeValues, "name") ?? Uri.UnescapeDataString(slash < 0 ? tail : tail[..slash]);
        var action = slash < 0 ? "" : tail[(slash + 1)..];

        if (string.IsNullOrEmpty(name))
            return KebabHttp.JsonResult(404, new { ok = false, error = "list name missing" });

        if (action == "chat/messages")
            return PostMessageResult(name, ParseBody(bodyBytes));

        return KebabHttp.JsonResult(404, new { ok = false, error = "unknown task-center chat route" });
    }

    /// <summary>
    /// Thin wrapper that exposes the private post dispatcher to tests without changing it.
    /// </summary>
    internal static BrokerProxyResult InternalHandleNativePostForTest(
        string path,
        string query,
        byte[]? bodyBytes,
        string? contentType,
        IReadOnlyDictionary<string, string?>? routeValues = null)
    {
        return HandleNativePost(path, query, bodyBytes, contentType, routeValues);
    }

    /// <summary>
    /// Returns a window of a group's messages. It first filters by the from/to timestamps, then
    /// picks one of three modes: a window around a chat number, the messages before a chat number,
    /// or the newest messages. Each mode returns at most limit messages.
    /// </summary>
    private static BrokerProxyResult NativeChat(string listName, string query)
    {
        try
        {
            if (!TaskCenterPlugin.InternalExists(listName))
                return KebabHttp.JsonResult(400, new { ok = false, error = "list not found" });

            // Syncing before reading means the first read of a list creates its group, and can
            // write group_chat.json and the list itself.
            var groupId = EnsureGroupAndSync(listName);
            var q = HTTPServer.ParseQuery(query ?? "", urlDecode: false);
            var limit = TaskCenterHelpers.ToPositiveInt(q.TryGetValue("limit", out var limitRaw) ? limitRaw : "", DefaultMessageLimit);
            var fromRaw = TaskCenterHelpers.NormalizeOptionalTimestamp(q.TryGetValue("from", out var fromValue) ? fromValue : "");
            var toRaw = TaskCenterHelpers.NormalizeOptionalTimestamp(q.TryGetValue("to", out var toValue) ? toValue : "");
            var beforeChatNumber = TaskCenterHelpers.ToPositiveInt(q.TryGetValue("beforeChatNumber", out var beforeRaw) ? beforeRaw : "", 0);
            var aroundChatNumber = TaskCenterHelpers.ToPositiveInt(q.TryGetValue("aroundChatNumber", out var aroundRaw) ? aroundRaw : "", 0);

            var (g, all) = WithStore(s =>
            {
                var gg = s.Groups.FirstOrDefault(x => x.Id == groupId);
                return gg == null ? (null, new List<Message>()) : (gg, gg.Messages.ToList());
            });
            if (g == null) return KebabHttp.JsonResult(400, new { ok = false, error = "group chat not found: " + groupId });

            // An empty bound is unbounded. A non-empty bound that fails to parse becomes NaN, and
            // because every comparison with NaN is false, no message passes the filter.
            var fromEpoch = string.IsNullOrEmpty(fromRaw) ? double.NegativeInfinity : ParseEpoch(fromRaw);
            var toEpoch = string.IsNullOrEmpty(toRaw) ? double.PositiveInfinity : ParseEpoch(toRaw);
            // Messages whose At field cannot be parsed are always left out of the range, and so
            // out of total as well.
            var inRange = all.Where(m =>
            {
                var am = ParseEpoch(m.At);
                return !double.IsNaN(am) && am >= fromEpoch && am <= toEpoch;
            }).ToList();

            List<Message> selected;
            // Example with limit 80 and 100 messages in range. If the target is at index 10, then
            // start=max(0,10-40)=0 and end=80. If it is at index 95, then start=55,
            // end=min(100,135)=100, and start is pulled back to 20. The window shifts to stay full
            // near either end.
            if (aroundChatNumber > 0 && inRange.Count > 0)
            {
                var idx = inRange.FindIndex(m => m.ChatNumber == aroundChatNumber);
                // An aroundChatNumber that was filtered out by from/to is reported as an error
                // rather than silently falling back to the latest messages.
                if (idx == -1) return KebabHttp.JsonResult(400, new { ok = false, error = $"chatNumber not found in this range: {aroundChatNumber}" });
                var start = Math.Max(0, idx - limit / 2);
                var end = Math.Min(inRange.Count, start + limit);
                start = Math.Max(0, end - limit);
                selected = inRange.Skip(start).Take(end - start).ToList();
            }
            else if (beforeChatNumber > 0)
            {
                // Takes the last limit messages numbered below beforeChatNumber; this is the "load
                // older" page.
                var older = inRange.Where(m => m.ChatNumber < beforeChatNumber).ToList();
                selected = older.Skip(Math.Max(0, older.Count - limit)).ToList();
            }
            else
            {
                // Default mode returns the newest limit messages in range.
                selected = inRange.Skip(Math.Max(0, inRange.Count - limit)).ToList();
            }

            // The hasOlder/hasNewer flags compare chat numbers at the edges, which assumes inRange
            // follows append order. Example: range 1..100 with 21..100 selected gives hasOlder
            // true and hasNewer false.
            var firstLoaded = inRange.Count > 0 ? inRange[0].ChatNumber : 0;
            var lastLoaded = inRange.Count > 0 ? inRange[^1].ChatNumber : 0;
            var firstSelected = selected.Count > 0 ? selected[0].ChatNumber : 0;
            var lastSelected = selected.Count > 0 ? selected[^1].ChatNumber : 0;
            return KebabHttp.JsonResult(200, new
            {
                ok = true,
                group = BuildGroupSummary(g, false),
                range = new { from = fromRaw, to = toRaw, limit, beforeChatNumber = beforeChatNumber > 0 ? beforeChatNumber.ToString() : "", aroundChatNumber = aroundChatNumber > 0 ? aroundChatNumber.ToString() : "" },
                total = inRange.Count,
                hasOlder = firstSelected > 0 && firstSelected > firstLoaded,
                hasNewer = lastSelected > 0 && lastSelected < lastLoaded,
                startChatNumber = firstSelected,
                endChatNumber = lastSelected,
                aroundChatNumber = aroundChatNumber > 0 ? aroundChatNumber : 0,
                messages = selected.Select(ToWireMessage).ToList()
            });
        }
        catch (Exception ex)
        {
            // Any exception, including one raised while loading or syncing the list, becomes a 400
            // carrying the exception message.
            return KebabHttp.JsonResult(400, new { ok = false, error = ex.Message ?? "failed" });
        }
    }

    /// <summary>
    /// Lists the group's members sorted by ordinal agent name, each enriched with live agent state
    /// from BuildAgentMap.
    /// </summary>
    private static BrokerProxyResult NativeMembers(string listName)
    {
        try
        {
            if (!TaskCenterPlugin.InternalExists(listName))
                return KebabHttp.JsonResult(400, new { ok = false, error = "list not found" });

            var groupId = EnsureGroupAndSync(listName);
            var (g, members) = WithStore(s =>
            {
                var gg = s.Groups.FirstOrDefault(x => x.Id == groupId);
                if (gg == null) return (g: (Group?)null, members: new List<Member>());
                // Ordinal sort is case-sensitive, so uppercase names come before lowercase ones.
                var ms = gg.Members.OrderBy(x => x.AgentName ?? "", StringComparer.Ordinal).ToList();
                return (g: gg, members: ms);
            });
            if (g == null) return KebabHttp.JsonResult(400, new { ok = false, error = "group chat not found: " + groupId });

            var agentMap = BuildAgentMap();
            var items = members.Select(m => BuildMemberSummary(m, agentMap)).ToList();
            return KebabHttp.JsonResult(200, new { ok = true, group = BuildGroupSummary(g, false), members = items });
        }
        catch (Exception ex)
        {
            return KebabHttp.JsonResult(400, new { ok = false, error = ex.Message ?? "failed" });
        }
    }

    /// <summary>
    /// Same selection logic as NativeChat, but it writes to ctx.Response and reports the route as
    /// handled; a change to one needs the same change in the other.
    /// </summary>
    private static bool Chat(KebabHttp.HTTPCtx ctx, string listName)
    {
        try
        {
            if (!TaskCenterPlugin.InternalExists(listName))
            {
                KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "list not found" });
                return true;
            }

            var groupId = EnsureGroupAndSync(listName);
            // The query string is parsed without URL-decoding, so encoded timestamps reach
            // NormalizeOptionalTimestamp exactly as sent.
            var q = HTTPServer.ParseQuery(ctx.Request.Query, urlDecode: false);
            var limit = TaskCenterHelpers.ToPositiveInt(q.TryGetValue("limit", out var limitRaw) ? limitRaw : "", DefaultMessageLimit);
            var fromRaw = TaskCenterHelpers.NormalizeOptionalTimestamp(q.TryGetValue("from", out var fromValue) ? fromValue : "");
            var toRaw = TaskCenterHelpers.NormalizeOptionalTimestamp(q.TryGetValue("to", out var toValue) ? toValue : "");
            var beforeChatNumber = TaskCenterHelpers.ToPositiveInt(q.TryGetValue("beforeChatNumber", out var beforeRaw) ? beforeRaw : "", 0);
            var aroundChatNumber = TaskCenterHelpers.ToPositiveInt(q.TryGetValue("aroundChatNumber", out var aroundRaw) ? aroundRaw : "", 0);

            var (g, all) = WithStore(s =>
            {
                var gg = s.Groups.FirstOrDefault(x => x.Id == groupId);
                return gg == null ? (null, new List<Message>()) : (gg, gg.Messages.ToList());
            });
            if (g == null)
            {
                KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "group chat not found: " + groupId });
                return true;
            }

            var fromEpoch = string.IsNullOrEmpty(fromRaw) ? double.NegativeInfinity : ParseEpoch(fromRaw);
            var toEpoch = string.IsNullOrEmpty(toRaw) ? double.PositiveInfinity : ParseEpoch(toRaw);
            var inRange = all.Where(m =>
            {
                var am = ParseEpoch(m.At);
                return !double.IsNaN(am) && am >= fromEpoch && am <= toEpoch;
            }).ToList();

            List<Message> selected;
            if (aroundChatNumber > 0 && inRange.Count > 0)
            {
                var idx = inRange.FindIndex(m => m.ChatNumber == aroundChatNumber);
                if (idx == -1)
                {
                    KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = $"chatNumber not found in this range: {aroundChatNumber}" });
                    return true;
                }

                var start = Math.Max(0, idx - limit / 2);
                var end = Math.Min(inRange.Count, start + limit);
                start = Math.Max(0, end - limit);
                selected = inRange.Skip(start).Take(end - start).ToList();
            }
            else if (beforeChatNumber > 0)
            {
                var older = inRange.Where(m => m.ChatNumber < beforeChatNumber).ToList();
                selected = older.Skip(Math.Max(0, older.Count - limit)).ToList();
            }
            else
            {
                selected = inRange.Skip(Math.Max(0, inRange.Count - limit)).ToList();
            }

            var firstLoaded = inRange.Count > 0 ? inRange[0].ChatNumber : 0;
            var lastLoaded = inRange.Count > 0 ? inRange[^1].ChatNumber : 0;
            var firstSelected = selected.Count > 0 ? selected[0].ChatNumber : 0;
            var lastSelected = selected.Count > 0 ? selected[^1].ChatNumber : 0;
            KebabHttp.WriteJson(ctx.Response, 200, new
            {
                ok = true,
                group = BuildGroupSummary(g, false),
                range = new { from = fromRaw, to = toRaw, limit, beforeChatNumber = beforeChatNumber > 0 ? beforeChatNumber.ToString() : "", aroundChatNumber = aroundChatNumber > 0 ? aroundChatNumber.ToString() : "" },
                total = inRange.Count,
                hasOlder = firstSelected > 0 && firstSelected > firstLoaded,
                hasNewer = lastSelected > 0 && lastSelected < lastLoaded,
                startChatNumber = firstSelected,
                endChatNumber = lastSelected,
                aroundChatNumber = aroundChatNumber > 0 ? aroundChatNumber : 0,
                messages = selected.Select(ToWireMessage).ToList()
            });
        }
        catch (Exception ex)
        {
            KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = ex.Message ?? "failed" });
        }
        return true;
    }

    /// <summary>
    /// Same logic as NativeMembers, but it writes the JSON directly to the response.
    /// </summary>
    private static bool Members(KebabHttp.HTTPCtx ctx, string listName)
    {
        try
        {
            if (!TaskCenterPlugin.InternalExists(listName))
            {
                KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "list not found" });
                return true;
            }

            var groupId = EnsureGroupAndSync(listName);
            var (g, members) = WithStore(s =>
            {
                var gg = s.Groups.FirstOrDefault(x => x.Id == groupId);
                if (gg == null) return (g: (Group?)null, members: new List<Member>());
                var ms = gg.Members.OrderBy(x => x.AgentName ?? "", StringComparer.Ordinal).ToList();
                return (g: gg, members: ms);
            });
            if (g == null)
            {
                KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "group chat not found: " + groupId });
                return true;
            }

            var agentMap = BuildAgentMap();
            var items = members.Select(m => BuildMemberSummary(m, agentMap)).ToList();
            KebabHttp.WriteJson(ctx.Response, 200, new
            {
                ok = true,
                group = BuildGroupSummary(g, false),
                members = items
            });
        }
        catch (Exception ex)
        {
            KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = ex.Message ?? "failed" });
        }

        return true;
    }

    /// <summary>
    /// Shares PostMessageResult with the native post path; WriteResult copies its status, content
    /// type and body onto the response.
    /// </summary>
    private static bool PostMessage(KebabHttp.HTTPCtx ctx, string listName)
    {
        WriteResult(ctx.Response, PostMessageResult(listName, ParseBody(ctx)));
        return true;
    }

    /// <summary>
    /// Resolves a speaker and message text from the body, appends any imported images, then adds
    /// the message under the lock. It also updates unread counters for every member of the group.
    /// </summary>
    private static BrokerProxyResult PostMessageResult(string listName, JsonElement body)
    {
        try
        {
            if (!TaskCenterPlugin.InternalExists(listName))
                return KebabHttp.JsonResult(400, new { ok = false, error = "list not found" });

            // Example: {"senderName":"bot"} gives "bot", {"speaker":"a","senderName":"b"} gives
            // "a", and a missing or non-object body gives "human".
            var speaker = "";
            if (body.ValueKind == JsonValueKind.Object)
            {
                var sp = body.GetPropertyOrDefault("speaker").GetStringOrDefault("");
                var sn = body.GetPropertyOrDefault("senderName").GetStringOrDefault("");
                speaker = !string.IsNullOrEmpty(sp) ? sp : !string.IsNullOrEmpty(sn) ? sn : "human";
            }
            else
            {
                speaker = "human";
            }
            // The fallback is applied again after sanitizing, so a name that sanitizes or trims to
            // empty still becomes "human".
            speaker = PersistenceTextSafety.Sanitize(speaker?.Trim() ?? "");
            if (string.IsNullOrEmpty(speaker)) speaker = "human";

            // A text or message property that is absent or null leaves textEl undefined, which
            // NormalizeMessageText turns into "".
            JsonElement textEl = default;
            if (body.ValueKind == JsonValueKind.Object)
            {
                var t = body.GetPropertyOrDefault("text");
                if (t.ValueKind != JsonValueKind.Undefined && t.ValueKind != JsonValueKind.Null)
                    textEl = t;
                else
                {
                    var msg = body.GetPropertyOrDefault("message");
                    if (msg.ValueKind != JsonValueKind.Undefined && msg.ValueKind != JsonValueKind.Null)
                        textEl = msg;
                }
            }
            var sourceText = NormalizeMessageText(textEl);
            string composedText;
            // An import failure returns 400 before any group is created or the store is touched.
            try
            {
                composedText = ComposeMessageTextWithImageSources(body, sourceText);
            }
            catch (Exception ex)
            {
                return KebabHttp.JsonResult(400, new { ok = false, error = ex.Message ?? "failed" });
            }
            if (string.IsNullOrEmpty(composedText))
                return KebabHttp.JsonResult(400, new { ok = false, error = "text is required" });

            sourceText = PersistenceTextSafety.Sanitize(composedText, preserveLineBreaks: true);

            // Syncing only after validation means a rejected post never creates a group.
            var groupId = EnsureGroupAndSync(listName);
            Message? added = null;
            MutateStore(s =>
            {
                var g = s.Groups.FirstOrDefault(x => x.Id == groupId);
                if (g == null) return;
                // The new number is count + 1. Example: a group with 3 messages gets message 4.
                // Numbers stay consecutive from 1 only while messages are appended and never
                // removed.
                var newNum = g.Messages.Count + 1;
                var m = new Message
                {
                    ChatNumber = newNum,
                    SenderName = speaker,
                    Text = sourceText,
                    At = DateTime.UtcNow.ToString("O")
                };
                g.Messages.Add(m);

                // The speaker's own member has its unread count cleared and is marked read up to
                // the new message; every other member gains one unread. Matching is ordinal, so
                // "Bot" and "bot" are different members.
                foreach (var member in g.Members)
                {
                    if (string.Equals(member.AgentName, speaker, StringComparison.Ordinal))
                    {
                        member.UnreadCount = 0;
                        member.LastReadChatNumber = newNum;
                    }
                    else
                    {
                        member.UnreadCount = member.UnreadCount + 1;
                    }
                }
                // Set inside the lambda; it stays null only if the group lookup failed inside the
                // mutation.
                added = m;
            });

            if (added == null)
                return KebabHttp.JsonResult(400, new { ok = false, error = "group chat not found: " + groupId });

            return KebabHttp.JsonResult(200, new { ok = true, chatMessage = ToWireMessage(added) });
        }
        catch (Exception ex)
        {
            return KebabHttp.JsonResult(400, new { ok = false, error = ex.Message ?? "failed" });
        }
    }

    /// <summary>
    /// Accepts either API prefix, case-insensitively, and returns what follows it; the later
    /// "lists/" check is case-sensitive.
    /// </summary>
    private static bool TryGetTaskCenterSubPath(string path, out string sub)
    {
        sub = "";
        path ??= "";
        if (path.StartsWith("/api/plugins/task-center/", StringComparison.OrdinalIgnoreCase))
        {
            sub = path["/api/plugins/task-center/".Length..];
            return true;
        }
        if (path.StartsWith("/api/plugins/checklists/", StringComparison.OrdinalIgnoreCase))
        {
            sub = path["/api/plugins/checklists/".Length..];
            return true;
        }
        return false;
    }

    private static bool TryGetTaskCenterChatReadSubPath(string path, out string sub)
    {
        return TryGetTaskCenterSubPath(path, out sub) && IsTaskCenterChatReadSubPath(sub);
    }

    /// <summary>
    /// Requires "lists/{name}/{action}" with a non-empty name; slash &lt;= 0 rejects both "lists/x"
    /// and "lists//chat". The action must match exactly, so a trailing slash fails.
    /// </summary>
    private static bool IsTaskCenterChatReadSubPath(string sub)
    {
        if (!sub.StartsWith("lists/", StringComparison.Ordinal)) return false;
        var tail = sub["lists/".Length..];
        if (string.IsNullOrEmpty(tail)) return false;
        var slash = tail.IndexOf('/');
        if (slash <= 0) return false;
        var action = tail[(slash + 1)..];
        return action == "chat" || action == "chat/members";
    }

    private static bool TryGetTaskCenterChatPostSubPath(string path, out string sub)
    {
        return TryGetTaskCenterSubPath(path, out sub) && IsTaskCenterChatPostSubPath(sub);
    }

    /// <summary>
    /// Same shape as the read check, but only "chat/messages" qualifies.
    /// </summary>
    private static bool IsTaskCenterChatPostSubPath(string sub)
    {
        if (!sub.StartsWith("lists/", StringComparison.Ordinal)) return false;
        var tail = sub["lists/".Length..];
        if (string.IsNullOrEmpty(tail)) return false;
        var slash = tail.IndexOf('/');
        if (slash <= 0) return false;
        var action = tail[(slash + 1)..];
        return action == "chat/messages";
    }

    private static string TrimText(string? v) => (v ?? "").Trim();

    /// <summary>
    /// Flattens loosely typed message content into plain text, recursing into nested values.
    /// Example: ["a", 2, {"content":"b"}] gives "a\n2\nb". An object without a usable key is
    /// returned as its raw JSON.
    /// </summary>
    private static string NormalizeMessageText(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Undefined || el.ValueKind == JsonValueKind.Null) return "";
        switch (el.ValueKind)
        {
            case JsonValueKind.String:
                return (el.GetString() ?? "").Trim();
            case JsonValueKind.Number:
            case JsonValueKind.True:
            case JsonValueKind.False:
                return el.GetRawText().Trim();
            case JsonValueKind.Array:
                var parts = new List<string>();
                foreach (var x in el.EnumerateArray())
                {
                    var s = NormalizeMessageText(x);
                    if (!string.IsNullOrEmpty(s)) parts.Add(s);
                }
                return string.Join("\n", parts).Trim();
            case JsonValueKind.Object:
                // Keys are tried in this order, and the first that produces non-empty text wins.
                foreach (var key in new[] { "text", "message", "content", "body", "markdown", "value" })
                    if (el.TryGetProperty(key, out var picked))
                    {
                        var s = NormalizeMessageText(picked);
                        if (!string.IsNullOrEmpty(s)) return s;
                    }
                return el.GetRawText();
        }
        return "";
    }

    private static bool IsHttpUrl(string? s) =>
        (s ?? "").Trim().StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        (s ?? "").Trim().StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A string entry becomes a URL or a path by its prefix. For an object, path falls back through
    /// localPath and sourcePath, and url falls back through remoteUrl and sourceUrl. An entry with
    /// neither is skipped.
    /// </summary>
    private static void PushSource(List<ImageSource> target, JsonElement entry)
    {
        if (entry.ValueKind == JsonValueKind.String)
        {
            var s = TrimText(entry.GetString());
            if (string.IsNullOrEmpty(s)) return;
            target.Add(IsHttpUrl(s) ? new ImageSource { Url = s } : new ImageSource { Path = s });
            return;
        }
        if (entry.ValueKind != JsonValueKind.Object) return;
        var path = TrimText(entry.GetPropertyOrDefault("path").GetStringOrDefault(entry.GetPropertyOrDefault("localPath").GetStringOrDefault(entry.GetPropertyOrDefault("sourcePath").GetStringOrDefault(""))));
        var url = TrimText(entry.GetPropertyOrDefault("url").GetStringOrDefault(entry.GetPropertyOrDefault("remoteUrl").GetStringOrDefault(entry.GetPropertyOrDefault("sourceUrl").GetStringOrDefault(""))));
        var mime = TrimText(entry.GetPropertyOrDefault("mimeType").GetStringOrDefault(""));
        if (string.IsNullOrEmpty(path) && string.IsNullOrEmpty(url)) return;
        target.Add(new ImageSource
        {
            Path = path,
            Url = url,
            MimeType = string.IsNullOrEmpty(mime) ? null : mime
        });
    }

    /// <summary>
    /// Gathers sources from six body properties in a fixed order; duplicates are kept, and a
    /// non-object body yields an empty list.
    /// </summary>
    private static List<ImageSource> NormalizeMessageImageSources(JsonElement body)
    {
        var list = new List<ImageSource>();
        if (body.ValueKind != JsonValueKind.Object) return list;
        if (body.TryGetProperty("imageSource", out var single)) PushSource(list, single);
        if (body.TryGetProperty("imageSources", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var e in arr.EnumerateArray()) PushSource(list, e);
        if (body.TryGetProperty("imagePath", out var singlePath)) PushSource(list, singlePath);
        if (body.TryGetProperty("imagePaths", out var arrPaths) && arrPaths.ValueKind == JsonValueKind.Array)
            foreach (var e in arrPaths.EnumerateArray()) PushSource(list, e);
        if (body.TryGetProperty("imageUrl", out var singleUrl)) PushSource(list, singleUrl);
        if (body.TryGetProperty("imageUrls", out var arrUrls) && arrUrls.ValueKind == JsonValueKind.Array)
            foreach (var e in arrUrls.EnumerateArray()) PushSource(list, e);
        return list;
    }

    /// <summary>
    /// A body with no image sources leaves the text as is and needs no importer. Sources the
    /// importer returns as null are dropped silently.
    /// </summary>
    private static string ComposeMessageTextWithImageSources(JsonElement body, string sourceText)
    {
        var sources = NormalizeMessageImageSources(body);
        if (sources.Count == 0) return sourceText;
        if (ImportSharedImage == null)
            throw new Exception("shared image import is unavailable");
        var imported = new List<SharedImageRecord>();
        foreach (var source in sources)
        {
            var rec = ImportSharedImage(source);
            if (rec != null) imported.Add(rec);
        }
        return BuildClipboardImageMessage(sourceText, imported);
    }

    /// <summary>
    /// Appends a numbered attachment block after a blank line. Example: Id "abc" with MIME type
    /// image/png gives "1. Shared image abc", a ClipboardImageLoad hint with {"id":"abc"} and a
    /// "Mime type" line. With no attachments the trimmed text is returned alone.
    /// </summary>
    private static string BuildClipboardImageMessage(string baseText, List<SharedImageRecord> attachments)
    {
        var text = (baseText ?? "").Trim();
        if (attachments == null || attachments.Count == 0) return text;
        var lines = new List<string> { "Clipboard image attachments:" };
        for (var i = 0; i < attachments.Count; i++)
        {
            var att = attachments[i];
            // With no Id the hint falls back to the path, even when that path is empty.
            var restore = !string.IsNullOrEmpty(att.Id) ? $"{{\"id\":\"{att.Id}\"}}" : $"{{\"path\":\"{att.Path}\"}}";
            var label = !string.IsNullOrEmpty(att.Id) ? att.Id : (!string.IsNullOrEmpty(att.Path) ? att.Path : "(unknown)");
            var imageLines = new List<string>
            {
                $"{i + 1}. Shared image {label}",
                $"   Use ClipboardImageLoad with {restore} to restore it into the system clipboard before pasting."
            };
            if (!string.IsNullOrEmpty(att.MimeType)) imageLines.Add("   Mime type: " + att.MimeType);
            if (!string.IsNullOrEmpty(att.Path)) imageLines.Add("   Path: " + att.Path);
            lines.Add(string.Join("\n", imageLines));
        }
        var attachmentText = string.Join("\n\n", lines);
        return string.IsNullOrEmpty(text) ? attachmentText : text + "\n\n" + attachmentText;
    }

    /// <summary>
    /// Any read or parse failure returns the default (undefined) element instead of throwing, so a
    /// malformed body behaves like an empty one.
    /// </summary>
    private static JsonElement ParseBody(KebabHttp.HTTPCtx ctx)
    {
        try
        {
            if (ctx.Request.Body == null || ctx.Request.Body.Length == 0) return default;
            var raw = Encoding.UTF8.GetString(ctx.Request.Body);
            if (string.IsNullOrWhiteSpace(raw)) return default;
            return JsonSerializer.Deserialize<JsonElement>(raw);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Byte-array form of the same lenient parse, used by the native post path.
    /// </summary>
    private static JsonElement ParseBody(byte[]? body)
    {
        try
        {
            if (body == null || body.Length == 0) return default;
            var raw = Encoding.UTF8.GetString(body);
            if (string.IsNullOrWhiteSpace(raw)) return default;
            return JsonSerializer.Deserialize<JsonElement>(raw);
        }
        catch
        {
            return default;
        }
    }

    // Task Center chat group management, stored in group_chat.json.
    internal static string SyncTaskChatMembers(string listName)
    {
        // Gives other code a way to sync a list's chat and get its group id without an HTTP
        // request; it may create the group.
        return EnsureGroupAndSync(listName);
    }

    // ---- models ----
    public sealed class Member
    {
        /// <summary>
        /// Key matched ordinally against both the desired agents and message speakers.
        /// </summary>
        [JsonPropertyName("agentName")] public string AgentName { get; set; } = "";
        /// <summary>
        /// Incremented for every message posted by someone else, and cleared only when this member
        /// posts.
        /// </summary>
        [JsonPropertyName("unreadCount")] public int UnreadCount { get; set; } = 0;
        /// <summary>
        /// Advanced only when this member posts a message.
        /// </summary>
        [JsonPropertyName("lastReadChatNumber")] public int LastReadChatNumber { get; set; } = 0;
    }

    public sealed class Message
    {
        /// <summary>
        /// Starts at 1 and follows append order within a group.
        /// </summary>
        [JsonPropertyName("chatNumber")] public int ChatNumber { get; set; } = 0;
        [JsonPropertyName("senderName")] public string SenderName { get; set; } = "";
        [JsonPropertyName("text")] public string Text { get; set; } = "";
        /// <summary>
        /// Written in the round-trip "O" format and read back by ParseEpoch for range filtering.
        /// </summary>
        [JsonPropertyName("at")] public string? At { get; set; }
        [JsonPropertyName("kind")] public string? Kind { get; set; }
    }

    public sealed class Group
    {
        /// <summary>
        /// New groups get "tc-" followed by a short generated id; the owning list records it in
        /// ChatGroupId.
        /// </summary>
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("createdAt")] public string? CreatedAt { get; set; }
        [JsonPropertyName("nextChatNumber")] public int NextChatNumber { get; set; } = 1;
        /// <summary>
        /// Left out of the JSON when null, so an empty instruction never appears in the file.
        /// </summary>
        [JsonPropertyName("reminderInstructions")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ReminderInstructions { get; set; }
        [JsonPropertyName("messages")] public List<Message> Messages { get; set; } = new();
        [JsonPropertyName("members")] public List<Member> Members { get; set; } = new();
    }

    private sealed class Store
    {
        /// <summary>
        /// The root of group_chat.json; it holds groups for every list.
        /// </summary>
        [JsonPropertyName("groups")] public List<Group> Groups { get; set; } = new();
    }

    // ---- core ----
    private static string EnsureGroupAndSync(string listName)
    {
        // The list and its allowed agents are loaded, and the instruction callback is run, before
        // the store lock is taken, so only the chat file is read and written under Sync.
        var list = TaskCenterPlugin.InternalLoad(listName);
        var desired = TaskCenterPlugin.InternalAllowedAgents(list);
        // A missing id, or one not found in the store, leads to a new group. A stale id is
        // therefore replaced rather than reported.
        var groupId = string.IsNullOrEmpty(list.ChatGroupId) ? "" : list.ChatGroupId;
        var taskChatInstructions = (CurrentTaskChatInstructions?.Invoke() ?? "").Trim();
        // Set only when a group is created, so the list file is rewritten only in that case.
        var persistTaskList = false;

        MutateStore(s =>
        {
            Group? g = null;
            if (!string.IsNullOrEmpty(groupId))
                g = s.Groups.FirstOrDefault(x => x.Id == groupId);

            if (g == null)
            {
                groupId = "tc-" + Ids.NewShort();
                g = new Group
                {
                    Id = groupId,
                    Name = listName,
                    CreatedAt = DateTime.UtcNow.ToString("O"),
                    NextChatNumber = 1,
                    ReminderInstructions = string.IsNullOrEmpty(taskChatInstructions) ? null : taskChatInstructions
                };
                s.Groups.Add(g);
                persistTaskList = true;
            }
            else
            {
                // Stored instructions are compared after trimming, and an empty value is stored as
                // null so the property drops out of the JSON.
                var currentRem = (g.ReminderInstructions ?? "").Trim();
                if (currentRem != taskChatInstructions)
                    g.ReminderInstructions = string.IsNullOrEmpty(taskChatInstructions) ? null : taskChatInstructions;
            }

            // Existing names are trimmed and blanks ignored; a HashSet also collapses duplicate
            // names from the desired agents.
            var current = new HashSet<string>(
                g.Members.Select(m => (m.AgentName ?? "").Trim()).Where(x => x.Length > 0),
                StringComparer.Ordinal);
            var desiredSet = new HashSet<string>(desired, StringComparer.Ordinal);

            // New members start with zero unread even when the group already has history.
            foreach (var a in desiredSet)
                if (!current.Contains(a))
                    g.Members.Add(new Member { AgentName = a, UnreadCount = 0, LastReadChatNumber = 0 });

            // Members not in the desired set are removed, so unread state is lost for an agent
            // that leaves and later rejoins.
            g.Members.RemoveAll(m =>
            {
                var name = (m.AgentName ?? "").Trim();
                return !desiredSet.Contains(name);
            });
        });

        // The list is saved after the store lock is released, so group_chat.json can briefly hold
        // a group the list does not reference yet.
        if (persistTaskList)
        {
            list.ChatGroupId = groupId;
            TaskCenterPlugin.InternalSave(list);
        }

        return groupId;
    }

    /// <summary>
    /// Pushes new instructions to every group that some task list references. Groups no list owns
    /// are left unchanged, and an empty ownership set skips the file write entirely.
    /// </summary>
    public static void SyncAllTaskChatReminders(string? newInstructions)
    {
        var taskChatInstructions = (newInstructions ?? "").Trim();
        var ownedIds = new HashSet<string>(TaskCenterPlugin.InternalAllChatGroupIds(), StringComparer.Ordinal);
        if (ownedIds.Count == 0) return;

        MutateStore(s =>
        {
            foreach (var g in s.Groups)
            {
                if (!ownedIds.Contains(g.Id ?? "")) continue;
                var currentRem = (g.ReminderInstructions ?? "").Trim();
                if (currentRem != taskChatInstructions)
                    g.ReminderInstructions = string.IsNullOrEmpty(taskChatInstructions) ? null : taskChatInstructions;
            }
        });
    }

    // ---- serializers ----
    private static object BuildGroupSummary(Group g, bool includeMembers)
    {
        // The time of the last appended message, or "" for an empty group.
        var last = (g.Messages.Count > 0 ? g.Messages[^1].At : null) ?? "";
        var hasRem = !string.IsNullOrEmpty(g.ReminderInstructions);

        // Two anonymous shapes are used so reminderInstructions appears only when set;
        // includeMembers adds a sorted members array.
        if (!includeMembers)
        {
            return hasRem
                ? new { id = g.Id, name = g.Name ?? "", title = g.Name ?? "", description = "Task Center chat for " + g.Name, createdAt = g.CreatedAt ?? "", messageCount = g.Messages.Count, lastMessageAt = last, reminderInstructions = g.ReminderInstructions }
                : new { id = g.Id, name = g.Name ?? "", title = g.Name ?? "", description = "Task Center chat for " + g.Name, createdAt = g.CreatedAt ?? "", messageCount = g.Messages.Count, lastMessageAt = last };
        }

        var agentMap = BuildAgentMap();
        var members = g.Members.OrderBy(m => m.AgentName ?? "", StringComparer.Ordinal)
            .Select(m => BuildMemberSummary(m, agentMap)).ToList();
        return hasRem
            ? new { id = g.Id, name = g.Name ?? "", title = g.Name ?? "", description = "Task Center chat for " + g.Name, createdAt = g.CreatedAt ?? "", messageCount = g.Messages.Count, lastMessageAt = last, reminderInstructions = g.ReminderInstructions, members }
            : new { id = g.Id, name = g.Name ?? "", title = g.Name ?? "", description = "Task Center chat for " + g.Name, createdAt = g.CreatedAt ?? "", messageCount = g.Messages.Count, lastMessageAt = last, members };
    }

    /// <summary>
    /// Agents with no live terminal snapshot still appear, with empty state, kind and description.
    /// </summary>
    private static object BuildMemberSummary(Member m, Dictionary<string, AgentInfo> agentMap)
    {
        agentMap.TryGetValue(m.AgentName ?? "", out var info);
        return new
        {
            agentName = m.AgentName ?? "",
            unreadCount = m.UnreadCount,
            hasUnread = m.UnreadCount > 0,
            state = info?.State ?? "",
            agentKind = info?.AgentKind ?? "",
            description = info?.Description ?? ""
        };
    }

    /// <summary>
    /// The wire form sends only number, sender, text and time, with nulls turned into "".
    /// </summary>
    private static object ToWireMessage(Message m) => new
    {
        chatNumber = m.ChatNumber,
        senderName = m.SenderName ?? "",
        text = m.Text ?? "",
        at = m.At ?? ""
    };

    /// <summary>
    /// Live details for one agent, taken from its terminal snapshot.
    /// </summary>
    private sealed class AgentInfo
    {
        public string State = "";
        public string AgentKind = "";
        public string Description = "";
    }

    /// <summary>
    /// Keys snapshots by their string "name" and skips entries that are not objects or have no
    /// name. A later snapshot with the same name replaces an earlier one.
    /// </summary>
    private static Dictionary<string, AgentInfo> BuildAgentMap()
    {
        var map = new Dictionary<string, AgentInfo>(StringComparer.Ordinal);
        foreach (var t in AgentRuntime.TerminalSnapshots())
        {
            if (t.ValueKind != JsonValueKind.Object) continue;
            var name = t.TryGetProperty("name", out var np) && np.ValueKind == JsonValueKind.String ? np.GetString() : "";
            if (string.IsNullOrEmpty(name)) continue;
            map[name] = new AgentInfo
            {
                State = t.TryGetProperty("state", out var sp) && sp.ValueKind == JsonValueKind.String ? sp.GetString() ?? "" : "",
                AgentKind = t.TryGetProperty("agentKind", out var kp) && kp.ValueKind == JsonValueKind.String ? kp.GetString() ?? "" : "",
                Description = t.TryGetProperty("description", out var dp) && dp.ValueKind == JsonValueKind.String ? dp.GetString() ?? "" : ""
            };
        }
        return map;
    }

    // ---- time ----
    private static double ParseEpoch(string? s)
    {
        // Returns milliseconds since the Unix epoch, floored; for example,
        // "1970-01-01T00:00:01.5Z" gives 1500. A string without an offset is read as local time,
        // and NaN marks anything unparseable.
        if (string.IsNullOrEmpty(s)) return double.NaN;
        if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            return Math.Floor((dt.UtcDateTime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds);
        return double.NaN;
    }

    // ---- misc helpers ----
    private static void WriteResult(KebabHttp.HTTPResponse res, BrokerProxyResult? result)
    {
        // A null result becomes a 500 with a fixed JSON error body.
        res.StatusCode = result?.StatusCode ?? 500;
        res.ContentType = result?.ContentType ?? "application/json; charset=utf-8";
        var body = result?.Body ?? Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"failed\"}");
        res.Write(body, 0, body.Length);
    }

    private sealed class RestoreScope : IDisposable
    {
        /// <summary>
        /// Set to null on first dispose, so the restore action cannot run twice.
        /// </summary>
        private Action? _restore;

        public RestoreScope(Action restore)
        {
            _restore = restore;
        }

        public void Dispose()
        {
            // Interlocked.Exchange lets only one of several Dispose calls, even concurrent ones,
            // take and run the restore action.
            Interlocked.Exchange(ref _restore, null)?.Invoke();
        }
    }
}
