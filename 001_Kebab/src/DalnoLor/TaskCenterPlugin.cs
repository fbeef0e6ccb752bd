/*
 * Serves the task-center HTTP API and stores each task list as a JSON file in a "checklists"
 * folder under the data directory that Init sets. TryHandle routes raw requests under either of
 * two path prefixes and strips a leading "ai/" segment into a flag for agent-facing handlers. The
 * HandleNative* methods route broker calls the same way but return BrokerProxyResult values, and
 * they take the list name, item id, agent name or entry id from route values before falling back
 * to parsing the path. File names starting with "_" (the shared settings file) are left out of
 * every list enumeration. Saves and task-loop evaluation run under the Sync lock, and Init must
 * run before any member that builds a path from Root.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Kebab.DalnoLor;
using Kebab.Shared.Json;
using JsonHelper = Kebab.Shared.Json.JsonHelper;

namespace Kebab.DalnoLor;

internal static partial class TaskCenterPlugin
{
    /// <summary>
    /// Supplies the terminal descriptions that InternalCheckTaskLoopNow turns into an agent map;
    /// while it is unset, an empty list is used, so the map is built from no terminals.
    /// </summary>
    public static Func<List<JsonElement>> AiTerminalsProvider;
    /// <summary>
    /// Null until Init runs; every path here is built with Path.Combine on it, and Path.Combine
    /// throws on a null segment, so no path can be built before Init.
    /// </summary>
    static string Root;
    private const string AdvisorSelfCheckItemText = "self-check done";
    private const string AdvisorSelfCheckTag = "self-check";
    private const int DefaultTaskLoopIntervalSeconds = 30;
    /// <summary>
    /// 10,000 ms, that is 10 seconds.
    /// </summary>
    private const long TaskLoopCompletedStableMs = 10_000;
    /// <summary>
    /// 15 × 60 × 1000 = 900,000 ms, or 15 minutes; the L suffixes keep the product in long
    /// arithmetic.
    /// </summary>
    private const long TaskLoopUsageLimitRetryCooldownMs = 15L * 60L * 1000L;
    /// <summary>
    /// 30,000 ms, that is 30 seconds.
    /// </summary>
    private const long TaskLoopUsageLimitPostResetGraceMs = 30_000;
    /// <summary>
    /// 30 × 60 × 1000 = 1,800,000 ms, or 30 minutes.
    /// </summary>
    private const long TaskLoopUsageLimitUnknownResetRecheckMs = 30L * 60L * 1000L;
    /// <summary>
    /// 3 × 60 × 1000 = 180,000 ms, or 3 minutes.
    /// </summary>
    private const long TaskLoopTransientProviderRateLimitRecheckMs = 3L * 60L * 1000L;
    /// <summary>
    /// Loads without taking Sync, unlike InternalSave on the next line.
    /// </summary>
    internal static TaskList InternalLoad(string name) => LoadList(name);
    internal static void InternalSave(TaskList l) { lock (Sync) SaveList(l); }
    /// <summary>
    /// Only checks that the list file exists; its content is not read or validated.
    /// </summary>
    internal static bool InternalExists(string name) => File.Exists(ListPath(name));
    internal static List<string> InternalAllowedAgents(TaskList l) => GetTaskInvolvedAgentNames(l);
    internal static TaskList InternalSetTaskAdvisorAgent(string name, string agentName) => SetTaskAdvisorAgent(name, agentName);
    /// <summary>
    /// Runs one task-loop evaluation on demand: it builds the agent map, then evaluates the current
    /// list under Sync. currentMs defaults to NowMs(), and liveNowMs is passed through unchanged.
    /// </summary>
    internal static Dictionary<string, object> InternalCheckTaskLoopNow(string name, long? currentMs = null, Func<long> liveNowMs = null)
    {
        // A missing list surfaces as an exception to the caller, not as a result value.
        if (!File.Exists(ListPath(name))) throw new Exception("list not found");
        // The provider is called and the map built before Sync is taken, so that call does not run
        // while the lock is held.
        var endpointAgents = BuildAgentMap(AiTerminalsProvider?.Invoke() ?? new());
        // The list is loaded inside the lock, so the evaluation sees the latest saved state rather
        // than a copy read before another writer finished.
        lock (Sync) return EvaluateTaskLoopLocked(LoadList(name), endpointAgents, currentMs ?? NowMs(), liveNowMs);
    }
    /// <summary>
    /// The leading underscore keeps this file out of the "*.json" scans that build the list of
    /// tasks.
    /// </summary>
    static string SettingsPath => Path.Combine(Root, "_settings.json");
    static TaskCenterSettings LoadSettings()
    {
        // A missing file, an unreadable or malformed file, or a JSON null all yield default
        // settings, because every exception is swallowed.
        try { if (File.Exists(SettingsPath)) return JsonSerializer.Deserialize<TaskCenterSettings>(File.ReadAllText(SettingsPath)) ?? new(); } catch { }
        return new();
    }
    static void SaveSettings(TaskCenterSettings s)
    {
        // Recreates the folder in case it was removed after Init, so the write does not fail on a
        // missing directory.
        Directory.CreateDirectory(Root);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(s, JsonFile.Indented));
    }
    /// <summary>
    /// Partial update of the three instruction fields. A field changes only when the body has that
    /// property as a JSON string, and an empty string clears it. A non-object body, an absent
    /// property or a non-string value leaves the current value unchanged.
    /// </summary>
    static void MergeSettings(TaskCenterSettings s, JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object) return;
        if (body.TryGetProperty("issuePromptInstructions", out var v) && v.ValueKind == JsonValueKind.String)
            s.IssuePromptInstructions = v.GetString() ?? "";
        if (body.TryGetProperty("autoMessageInstructions", out var a) && a.ValueKind == JsonValueKind.String)
            s.AutoMessageInstructions = a.GetString() ?? "";
        if (body.TryGetProperty("taskChatInstructions", out var tc) && tc.ValueKind == JsonValueKind.String)
            s.TaskChatInstructions = tc.GetString() ?? "";
    }
    /// <summary>
    /// Lazily yields the chat group id of each list file. Files that cannot be read or parsed, or
    /// that parse to null, are skipped. Duplicate ids are not removed. Because this is an iterator,
    /// the directory check runs only when enumeration starts.
    /// </summary>
    internal static IEnumerable<string> InternalAllChatGroupIds()
    {
        if (!Directory.Exists(Root)) yield break;
        foreach (var p in Directory.EnumerateFiles(Root, "*.json").Where(p => !Path.GetFileName(p).StartsWith("_")))
        {
            TaskList? l;
            // Deserializes the file directly rather than going through LoadList, so one bad file
            // is skipped without affecting the others.
            try { l = JsonSerializer.Deserialize<TaskList>(File.ReadAllText(p)); } catch { continue; }
            if (l == null) continue;
            // Trimming drops whitespace-only ids and strips surrounding spaces from the id that is
            // yielded.
            var cg = (l.ChatGroupId ?? "").Trim();
            if (!string.IsNullOrEmpty(cg)) yield return cg;
        }
    }
    /// <summary>
    /// Rereads the settings file on every call, so edits saved through the settings route take
    /// effect right away.
    /// </summary>
    internal static string InternalCurrentTaskChatInstructions()
        => (LoadSettings()?.TaskChatInstructions ?? "").Trim();
    /// <summary>
    /// Must be called before any other member here, because it sets Root, which every path depends
    /// on; it also makes sure the folder exists.
    /// </summary>
    public static void Init(string dataDir)
    {
        Root = Path.Combine(dataDir, "checklists");
        Directory.CreateDirectory(Root);
    }
    /// <summary>
    /// These attributes only document the API; routing is done in TryHandle. The "checklists" alias
    /// matches the second path prefix that TryHandle accepts.
    /// </summary>
    [KebabPluginDoc("task-center", "Task Center", "Task lists run by a head agent: status, checklist items, whiteboard, dos and don'ts, work log, task chat and the task loop.",
        Aliases = "checklists")]
    [KebabSkillDoc("plugin:task-center", "GET", "/api/plugins/task-center/state", "Read every task list with its status, agents and item counts.")]
    [KebabSkillDoc("plugin:task-center", "GET", "/api/plugins/task-center/lists/{name}", "Read one task: status, checklist items, whiteboard lines, dos and don'ts and work log.")]
    [KebabSkillDoc("plugin:task-center", "GET", "/api/plugins/task-center/lists/{name}/items", "Read the checklist items.", Body = "query: ?includeRemoved=true")]
    [KebabSkillDoc("plugin:task-center", "POST", "/api/plugins/task-center/ai/lists/{name}/status", "Set the task status as an agent: running while you work, finished with evidence when done, stuck with the real blocker.", Body = "{senderName, status: running|finished|stuck, evidence?, note|reason?, doNotCallBeforeAt?}", Notes = "finished needs evidence and every checklist item done; stuck needs a reason. Without ai/ only a human resume (running) is taken.")]
    [KebabSkillDoc("plugin:task-center", "POST", "/api/plugins/task-center/lists/{name}/items/{itemId}/finish", "Mark a checklist item done.", Body = "{evidence, completionDetail?}", Notes = "evidence is required: a screenshot, TUI result or log file link.")]
    [KebabSkillDoc("plugin:task-center", "POST", "/api/plugins/task-center/lists/{name}/items/{itemId}/reopen", "Reopen a checklist item (clears its evidence).")]
    [KebabSkillDoc("plugin:task-center", "POST", "/api/plugins/task-center/lists/{name}/whiteboard/lines", "Add a whiteboard line (or update the line with that lineId).", Body = "{content, lineId?, senderName?}")]
    [KebabSkillDoc("plugin:task-center", "PUT", "/api/plugins/task-center/lists/{name}/whiteboard/lines/{lineId}", "Write a whiteboard line.", Body = "{content, senderName?}")]
    [KebabSkillDoc("plugin:task-center", "DELETE", "/api/plugins/task-center/lists/{name}/whiteboard/lines/{lineId}", "Remove a whiteboard line.")]
    [KebabSkillDoc("plugin:task-center", "GET", "/api/plugins/task-center/ai/lists/{name}/dos-and-donts", "Read the task's dos and don'ts.", Body = "query: ?senderName=<a task agent>")]
    [KebabSkillDoc("plugin:task-center", "POST", "/api/plugins/task-center/ai/lists/{name}/dos-and-donts", "Add a do or a don't.", Body = "{senderName, kind: do|dont, text}")]
    [KebabSkillDoc("plugin:task-center", "DELETE", "/api/plugins/task-center/ai/lists/{name}/dos-and-donts/{id}", "Remove a do or a don't.", Body = "{senderName} or ?senderName=<a task agent>")]
    [KebabSkillDoc("plugin:task-center", "GET", "/api/plugins/task-center/ai/lists/{name}/work-log", "Read the work log.", Body = "query: ?senderName=<a task agent>&query=&limit=")]
    [KebabSkillDoc("plugin:task-center", "POST", "/api/plugins/task-center/ai/lists/{name}/work-log", "Append to the work log.", Body = "{senderName, text|message}")]
    [KebabSkillDoc("plugin:task-center", "GET", "/api/plugins/task-center/lists/{name}/chat", "Read the task chat.", Body = "query: ?limit=&from=&to=&beforeChatNumber=&aroundChatNumber=")]
    [KebabSkillDoc("plugin:task-center", "GET", "/api/plugins/task-center/lists/{name}/chat/members", "List the task chat's members.")]
    [KebabSkillDoc("plugin:task-center", "POST", "/api/plugins/task-center/lists/{name}/chat/messages", "Post to the task chat.", Body = "{speaker|senderName?, text|message, imagePath?|imagePaths?|imageUrl?|imageUrls?}")]
    public static bool TryHandle(KebabHttp.HTTPCtx ctx)
    {
        // A null path becomes empty, matches neither prefix, and returns false.
        var path = ctx.Request.LocalPath ?? "";
        string sub;
        // The prefixes are matched case-insensitively, but every later segment is compared with
        // exact, case-sensitive equality.
        if (path.StartsWith("/api/plugins/task-center/", StringComparison.OrdinalIgnoreCase))
            sub = path.Substring("/api/plugins/task-center/".Length);
        else if (path.StartsWith("/api/plugins/checklists/", StringComparison.OrdinalIgnoreCase))
            sub = path.Substring("/api/plugins/checklists/".Length);
        else
            return false;
        // The method is compared exactly as sent, so a lowercase "post" matches no route here,
        // whereas the native handlers uppercase it first.
        var method = ctx.Request.Method ?? "GET";
        // For example, "ai/lists/x/status" becomes sub "lists/x/status" with ai set to true. The
        // same routes are then matched, and handlers that take the flag can treat agent callers
        // differently.
        var ai = sub.StartsWith("ai/");
        if (ai) sub = sub.Substring(3);
        if (sub == "state" && method == "GET") return State(ctx);
        if (sub == "lists" && method == "POST") return CreateList(ctx);
        if (sub == "settings" && method == "GET") { Json(ctx.Response, 200, new { ok = true, settings = LoadSettings() }); return true; }
        if (sub == "settings" && method == "POST") return WriteResult(ctx, UpdateSharedSettingsResult(ParseBody(ctx)));
        // When TaskCenterReports declines, control falls through; a "reports/" path never starts
        // with "lists/", so the method ends by returning false.
        if ((sub == "reports/state" || sub.StartsWith("reports/", StringComparison.Ordinal)) && TaskCenterReports.TryHandle(ctx, sub, method)) return true;
        if (sub.StartsWith("lists/"))
        {
            var rest = sub.Substring("lists/".Length);
            var slash = rest.IndexOf('/');
            // For "lists/My%20Task/items/7/finish", key is "My Task" and action is
            // "items/7/finish". Only the key is unescaped here; action is kept raw.
            var key = Uri.UnescapeDataString(slash < 0 ? rest : rest.Substring(0, slash));
            var action = slash < 0 ? "" : rest.Substring(slash + 1);
            // Catches paths such as "lists/" or "lists//items", where the segment before the first
            // slash is empty.
            if (string.IsNullOrEmpty(key)) { Json(ctx.Response, 404, new { ok = false, error = "list name missing" }); return true; }
            if (action == "" && method == "GET") return GetList(ctx, key);
            if (action == "" && method == "DELETE") return DeleteList(ctx, key);
            if (action == "items" && method == "GET") return GetItems(ctx, key);
            if (action == "items" && method == "POST") return AddItem(ctx, key);
            if (action == "status" && method == "POST") return UpdateStatus(ctx, key, ai);
            if (action == "settings" && method == "POST") return UpdateSettings(ctx, key, ai);
            if (action == "head" && method == "POST") return SetHead(ctx, key);
            if (action == "emergency" && method == "POST") return SetEmergency(ctx, key);
            if (action == "advisor" && method == "POST") return SetAdvisor(ctx, key);
            if (action == "agents" && method == "POST") return AddAgent(ctx, key);
            // The agent name is unescaped separately, because action is still raw at this point.
            if (action.StartsWith("agents/") && method == "DELETE") return RemoveAgent(ctx, key, Uri.UnescapeDataString(action.Substring("agents/".Length)));
            if (action == "rename" && method == "POST") return Rename(ctx, key);
            if (action == "harness/resume" && method == "POST") return HarnessResume(ctx, key);
            if (action == "harness/stop" && method == "POST") return HarnessStop(ctx, key);
            // Pause and stop both go to HarnessStop, so there is no separate pause behaviour on
            // this route.
            if (action == "harness/pause" && method == "POST") return HarnessStop(ctx, key);
            if (action == "issue/preview" && method == "POST") return PreviewIssueTask(ctx, key);
            if (action == "loop/preview" && method == "POST") return PreviewTaskLoop(ctx, key);
            if (action == "issue" && method == "POST") return IssueTask(ctx, key);
            if (action == "delivery-queue" && method == "GET") return GetDeliveryQueue(ctx, key);
            if (action == "delivery-queue/flush" && method == "POST") return FlushDeliveryQueue(ctx, key, ai);
            if (action == "delivery-queue" && method == "DELETE") return ClearDeliveryQueue(ctx, key, ai);
            if (action == "loop/check" && method == "POST") return CheckTaskLoopNow(ctx, key);
            if (action == "work-log" && method == "GET") return GetWorkLog(ctx, key, ai);
            if (action == "work-log" && method == "POST") return AppendWorkLog(ctx, key, ai);
            // Per-task dos & don'ts (guardrails), alongside the work log.
            if (action == "dos-and-donts" && method == "GET") return GetDos(ctx, key, ai);
            if (action == "dos-and-donts" && method == "POST") return AddDo(ctx, key, ai);
            // Task chat: the Chat tab reads "chat" and "chat/members"; messages are posted to "chat/messages".
            if ((action == "chat" || action == "chat/members") && method == "GET"
                && TaskCenterChat.TryHandle(ctx, key, action, method)) return true;
            if (action == "chat/messages" && method == "POST"
                && TaskCenterChat.TryHandle(ctx, key, action, method)) return true;
            // The dos-and-don'ts id is passed raw, without unescaping.
            if (action.StartsWith("dos-and-donts/") && method == "DELETE") return RemoveDo(ctx, key, action.Substring("dos-and-donts/".Length), ai);
            if (action == "whiteboard/lines" && method == "POST") return AddWhiteboardLine(ctx, key, ai);
            // The line id after "whiteboard/lines/" is passed raw, both here and on the DELETE
            // route below.
            if (action.StartsWith("whiteboard/lines/") && method == "PUT") return UpsertWhiteboardLine(ctx, key, action.Substring("whiteboard/lines/".Length), ai);
            if (action.StartsWith("whiteboard/lines/") && method == "DELETE") return DeleteWhiteboardLine(ctx, key, action.Substring("whiteboard/lines/".Length));
            if (action.StartsWith("items/"))
            {
                var irest = action.Substring("items/".Length);
                var islash = irest.IndexOf('/');
                // For "items/42/finish", id is "42" and iaction is "finish"; a bare "items/42"
                // only matches a DELETE, which is a hard delete. The id is not unescaped, unlike
                // in HandleNativeItemMutation.
                var id = islash < 0 ? irest : irest.Substring(0, islash);
                var iaction = islash < 0 ? "" : irest.Substring(islash + 1);
                if (iaction == "finish" && method == "POST") return FinishItem(ctx, key, id);
                if (iaction == "reopen" && method == "POST") return ReopenItem(ctx, key, id);
                if (iaction == "remove" && method == "POST") return RemoveItem(ctx, key, id);
                if (iaction == "" && method == "DELETE") return HardDeleteItem(ctx, key, id);
                if (iaction == "revise" && method == "POST") return ReviseItem(ctx, key, id);
                if (iaction == "reject" && method == "POST") return RejectItem(ctx, key, id);
            }
        }
        // Returning false lets the host try other handlers for this request.
        return false;
    }
    static bool State(KebabHttp.HTTPCtx ctx) => KebabHttp.WriteJsonOk(ctx, BuildStatePayload());

    /// <summary>
    /// Read-only counterpart of the GET routes in TryHandle for broker calls. An unmatched path
    /// returns a 404 result, not false.
    /// </summary>
    internal static BrokerProxyResult HandleNativeCoreRead(string path, string query, IReadOnlyDictionary<string, string>? routeValues = null)
    {
        if (!TryGetTaskCenterCoreReadSubPath(path, out var sub))
            return KebabHttp.JsonResult(404, new { ok = false, error = "unknown task-center route" });
        if (sub == "state") return KebabHttp.JsonResult(200, BuildStatePayload());
        if (sub == "settings") return KebabHttp.JsonResult(200, new { ok = true, settings = LoadSettings() });
        if (sub.StartsWith("lists/", StringComparison.Ordinal))
        {
            var rest = sub.Substring("lists/".Length);
            var slash = rest.IndexOf('/');
            // The route value wins. The path segment is used only when the route value is null, so
            // an empty route value, if one is returned, is not replaced and leads to the 404
            // below.
            string? key = KebabHttp.GetNativeRouteValue(routeValues, "name");
            if (key == null) key = Uri.UnescapeDataString(slash < 0 ? rest : rest.Substring(0, slash));
            var action = slash < 0 ? "" : rest.Substring(slash + 1);
            if (string.IsNullOrEmpty(key)) return KebabHttp.JsonResult(404, new { ok = false, error = "list name missing" });
            if (action == "") return NativeGetList(key);
            if (action == "items") return NativeGetItems(key, query);
            if (action == "work-log") return NativeGetWorkLog(key, query);
            if (action == "dos-and-donts") return NativeGetDosAndDonts(key);
        }
        return KebabHttp.JsonResult(404, new { ok = false, error = "unknown task-center route" });
    }

    /// <summary>
    /// Agent reads go through three gates in order: the sender named in the query, then whether the
    /// list file exists, then whether that sender is a member of the task. Each gate returns its
    /// own error result. Only the work-log and dos-and-don'ts actions follow.
    /// </summary>
    internal static BrokerProxyResult HandleNativeAiRead(string path, string query, IReadOnlyDictionary<string, string>? routeValues = null)
    {
        if (!TryGetTaskCenterAiReadSubPath(path, out var sub))
            return KebabHttp.JsonResult(404, new { ok = false, error = "unknown task-center ai-read route" });
        // The subpath is sliced as if it begins with "lists/"; this method has no separate lists/
        // check.
        var rest = sub.Substring("lists/".Length);
        var slash = rest.IndexOf('/');
        string? key = KebabHttp.GetNativeRouteValue(routeValues, "name");
        if (key == null) key = Uri.UnescapeDataString(slash < 0 ? rest : rest.Substring(0, slash));
        var action = slash < 0 ? "" : rest.Substring(slash + 1);
        if (string.IsNullOrEmpty(key)) return KebabHttp.JsonResult(404, new { ok = false, error = "list name missing" });

        var q = KebabHttp.ParseQuery(query ?? "", false, true);
        var gate = NativeGateAiSender(q);
        if (gate != null) return gate;
        if (!File.Exists(ListPath(key))) return KebabHttp.JsonResult(404, new { ok = false, error = "list not found" });
        // The loaded list is used only for the membership gate; the read handlers below take the
        // key and load the list again themselves.
        var l = LoadList(key);
        var taskGate = NativeGateTaskMember(l, q);
        if (taskGate != null) return taskGate;

        if (action == "work-log") return NativeGetWorkLog(key, query);
        if (action == "dos-and-donts") return NativeGetDosAndDonts(key);
        return KebabHttp.JsonResult(404, new { ok = false, error = "unknown task-center ai-read route" });
    }

    internal static BrokerProxyResult HandleNativeListMutation(string method, string path, string query, byte[] bodyBytes, string contentType, IReadOnlyDictionary<string, string>? routeValues = null)
    {
        // Uppercasing lets "post" and "Post" match the route comparisons in this method.
        method = (method ?? "").ToUpperInvariant();
        if (!TryGetTaskCenterListMutationSubPath(method, path, out var sub))
            return KebabHttp.JsonResult(404, new { ok = false, error = "unknown task-center list mutation route" });

        // Only POST bodies are parsed; a DELETE gets default(JsonElement), whose ValueKind is
        // Undefined.
        var body = method == "POST" ? ParseBody(bodyBytes) : default;
        // The shared settings and list creation routes are matched before the "lists/" branch,
        // because they carry no list name.
        if (method == "POST" && sub == "settings") return UpdateSharedSettingsResult(body);
        if (method == "POST" && sub == "lists") return CreateListResult(body);
        if (sub.StartsWith("lists/", StringComparison.Ordinal))
        {
            var rest = sub.Substring("lists/".Length);
            var slash = rest.IndexOf('/');
            string? key = KebabHttp.GetNativeRouteValue(routeValues, "name");
            if (key == null) key = Uri.UnescapeDataString(slash < 0 ? rest : rest.Substring(0, slash));
            var action = slash < 0 ? "" : rest.Substring(slash + 1);
            if (string.IsNullOrEmpty(key)) return KebabHttp.JsonResult(404, new { ok = false, error = "list name missing" });
            if (method == "DELETE" && action == "") return DeleteListResult(key);
            if (method == "POST" && action == "rename") return RenameResult(key, body);
            // Head and emergency agent both go through SimpleFieldResult with a setter that stores
            // null as an empty string.
            if (method == "POST" && action == "head") return SimpleFieldResult(key, body, "agentName", (l, v) => l.HeadAgentName = v ?? "");
            if (method == "POST" && action == "emergency") return SimpleFieldResult(key, body, "agentName", (l, v) => l.EmergencyAgentName = v ?? "");
            if (method == "POST" && action == "settings") return UpdateSettingsResult(key, body);
            if (method == "POST" && action == "agents") return AddAgentResult(key, body);
            if (method == "DELETE" && action.StartsWith("agents/", StringComparison.Ordinal))
            {
                // The agent name comes from the route value when present; otherwise the path tail
                // after "agents/" is unescaped.
                var agentName = KebabHttp.GetNativeRouteValue(routeValues, "agentName") ?? Uri.UnescapeDataString(action.Substring("agents/".Length));
                return RemoveAgentResult(key, agentName);
            }
        }
        return KebabHttp.JsonResult(404, new { ok = false, error = "unknown task-center list mutation route" });
    }

    /// <summary>
    /// Accepts only POST. It checks that the list exists before the body is parsed, so a missing
    /// list returns 404 without reading the body.
    /// </summary>
    internal static BrokerProxyResult HandleNativeStatusHarnessMutation(string method, string path, string query, byte[] bodyBytes, string contentType, IReadOnlyDictionary<string, string>? routeValues = null)
    {
        method = (method ?? "").ToUpperInvariant();
        if (!string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase)
            || !TryGetTaskCenterStatusHarnessMutationSubPath(path, out var sub))
            return KebabHttp.JsonResult(404, new { ok = false, error = "unknown task-center status/harness route" });

        var rest = sub.Substring("lists/".Length);
        var slash = rest.IndexOf('/');
        string? key = KebabHttp.GetNativeRouteValue(routeValues, "name");
        if (key == null) key = Uri.UnescapeDataString(slash < 0 ? rest : rest.Substring(0, slash));
        var action = slash < 0 ? "" : rest.Substring(slash + 1);
        if (string.IsNullOrEmpty(key)) return KebabHttp.JsonResult(404, new { ok = false, error = "list name missing" });
        if (!File.Exists(ListPath(key))) return KebabHttp.JsonResult(404, new { ok = false, error = "list not found" });

        var body = ParseBody(bodyBytes);
        // The third argument is false here; this route reads no "ai/" prefix.
        if (action == "status") return UpdateStatusResult(key, body, false);
        if (action == "harness/resume") return HarnessResumeResult(key, body);
        // As in TryHandle, pause is handled exactly like stop.
        if (action == "harness/stop" || action == "harness/pause") return HarnessStopResult(key, body);
        return KebabHttp.JsonResult(404, new { ok = false, error = "unknown task-center status/harness route" });
    }

    /// <summary>
    /// Adding and finishing items check that the list exists here; the other item actions go
    /// straight to their result methods.
    /// </summary>
    internal static BrokerProxyResult HandleNativeItemMutation(string method, string path, string query, byte[] bodyBytes, string contentType, IReadOnlyDictionary<string, string>? routeValues = null)
    {
        method = (method ?? "").ToUpperInvariant();
        if (!TryGetTaskCenterItemMutationSubPath(method, path, out var sub))
            return KebabHttp.JsonResult(404, new { ok = false, error = "unknown task-center item mutation route" });
        var rest = sub.Substring("lists/".Length);
        var slash = rest.IndexOf('/');
        string? key = KebabHttp.GetNativeRouteValue(routeValues, "name");
        if (key == null) key = Uri.UnescapeDataString(slash < 0 ? rest : rest.Substring(0, slash));
        var action = slash < 0 ? "" : rest.Substring(slash + 1);
        if (string.IsNullOrEmpty(key)) return KebabHttp.JsonResult(404, new { ok = false, error = "list name missing" });
        if (method == "POST" && action == "items")
        {
            if (!File.Exists(ListPath(key))) return KebabHttp.JsonResult(404, new { ok = false, error = "list not found" });
            return AddItemResult(key, ParseBody(bodyBytes));
        }
        if (action.StartsWith("items/", StringComparison.Ordinal))
        {
            var itemRest = action.Substring("items/".Length);
            var itemSlash = itemRest.IndexOf('/');
            string? id = KebabHttp.GetNativeRouteValue(routeValues, "itemId");
            // Unlike TryHandle, this path unescapes the item id, so an encoded id such as "a%2Fb"
            // arrives as "a/b".
            if (id == null) id = Uri.UnescapeDataString(itemSlash < 0 ? itemRest : itemRest.Substring(0, itemSlash));
            var itemAction = itemSlash < 0 ? "" : itemRest.Substring(itemSlash + 1);
            if (string.IsNullOrEmpty(id)) return KebabHttp.JsonResult(404, new { ok = false, error = "item id missing" });
            if (method == "POST" && itemAction == "finish")
            {
                if (!File.Exists(ListPath(key))) return KebabHttp.JsonResult(404, new { ok = false, error = "list not found" });
                return FinishItemResult(key, id, ParseBody(bodyBytes));
            }
            if (method == "POST" && itemAction == "reopen") return ReopenItemResult(key, id);
            if (method == "POST" && itemAction == "remove") return RemoveItemResult(key, id);
            if (method == "POST" && itemAction == "revise") return ReviseItemResult(key, id, ParseBody(bodyBytes));
            if (method == "POST" && itemAction == "reject") return RejectItemResult(key, id, ParseBody(bodyBytes));
            // Hard delete is the DELETE on the bare item path; a POST to "remove" goes to
            // RemoveItemResult instead.
            if (method == "DELETE" && itemAction == "") return HardDeleteItemResult(key, id);
        }
        return KebabHttp.JsonResult(404, new { ok = false, error = "unknown task-center item mutation route" });
    }

    /// <summary>
    /// Any exception thrown inside the try, including from the core methods, becomes a 400 result
    /// carrying its message. Unknown routes fall out of the try and return 404.
    /// </summary>
    internal static BrokerProxyResult HandleNativeGuardLogWriteMutation(string method, string path, string query, byte[] bodyBytes, string contentType, IReadOnlyDictionary<string, string>? routeValues = null)
    {
        method = (method ?? "").ToUpperInvariant();
        if (!TryGetTaskCenterGuardLogWriteMutationSubPath(method, path, out var sub))
            return KebabHttp.JsonResult(404, new { ok = false, error = "unknown task-center guard/log write route" });
        try
        {
            var body = ParseBody(bodyBytes);
            var q = KebabHttp.ParseQuery(query ?? "", false, true);
            var rest = sub.Substring("lists/".Length);
            var slash = rest.IndexOf('/');
            string? key = KebabHttp.GetNativeRouteValue(routeValues, "name");
            if (key == null) key = Uri.UnescapeDataString(slash < 0 ? rest : rest.Substring(0, slash));
            var action = slash < 0 ? "" : rest.Substring(slash + 1);
            if (string.IsNullOrEmpty(key)) return KebabHttp.JsonResult(404, new { ok = false, error = "list name missing" });
            if (method == "POST" && action == "work-log")
            {
                // The entry text is the first non-empty value among "text", "message" and "entry",
                // sanitized with line breaks kept.
                var text = PersistenceTextSafety.Sanitize(FirstNonEmpty(
                    JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "text"), ""),
                    JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "message"), ""),
                    JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "entry"), "")), preserveLineBreaks: true);
                // Sender priority is body senderName, then query senderName, then body updatedBy,
                // then "human". The sender is sanitized as a single line.
                var sender = PersistenceTextSafety.Sanitize(FirstNonEmpty(
                    JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "senderName"), ""),
                    q.TryGetValue("senderName", out var qsenderName) ? qsenderName : "",
                    JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "updatedBy"), ""),
                    "human"), preserveLineBreaks: false);
                // The result carries the updated task, the new entry and the full text, all three
                // of which are returned to the caller.
                var result = AppendTaskWorkLogCore(key, text, sender);
                return KebabHttp.JsonResult(200, new { ok = true, task = BuildTaskClientShape(result.Task), entry = result.Entry, fullText = result.FullText });
            }
            if (method == "POST" && action == "dos-and-donts")
            {
                // The kind can come from "kind", "type" or "category". Validating it is left to
                // CreateTaskDosAndDontCore. Unlike the work log, nothing here is sanitized.
                var kind = FirstNonEmpty(
                    JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "kind"), ""),
                    JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "type"), ""),
                    JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "category"), ""));
                var txt = FirstNonEmpty(
                    JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "text"), ""),
                    JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "content"), ""));
                // Same sender fallback as the work log, with body addedBy tried before updatedBy.
                var sender = FirstNonEmpty(
                    JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "senderName"), ""),
                    q.TryGetValue("senderName", out var qsenderName) ? qsenderName : "",
                    JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "addedBy"), ""),
                    JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "updatedBy"), ""),
                    "human");
                var result = CreateTaskDosAndDontCore(key, kind, txt, sender);
                return KebabHttp.JsonResult(200, new { ok = true, task = BuildTaskClientShape(result.Task), entry = result.Entry });
            }
            if (method == "DELETE" && action.StartsWith("dos-and-donts/", StringComparison.Ordinal))
            {
                // The entry id comes from the route value, or else from the unescaped path tail
                // after "dos-and-donts/".
                var entryId = KebabHttp.GetNativeRouteValue(routeValues, "entryId") ?? Uri.UnescapeDataString(action.Substring("dos-and-donts/".Length));
                var sender = FirstNonEmpty(
                    JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "senderName"), ""),
                    q.TryGetValue("senderName", out var qsenderName) ? qsenderName : "",
                    JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "updatedBy"), ""),
                    "human");
                var result = DeleteTaskDosAndDontCore(key, entryId, sender);
                return KebabHttp.JsonResult(200, new { ok = true, task = BuildTaskClientShape(result.Task), entry = result.Entry });
            }
        }
        catch (Exception ex)
        {
            // A null message falls back to "failed".
            return KebabHttp.JsonResult(400, new { ok = false, error = ex.Message ?? "failed" });
        }
        return KebabHttp.JsonResult(404, new { ok = false, error = "unknown task-center guard/log write route" });
    }

    /// <summary>
    /// Test entry point that calls the real handler directly; the mutation wrappers below pass an
    /// empty query (except where one is given) and a fixed JSON content type.
    /// </summary>
    internal static BrokerProxyResult InternalHandleNativeCoreReadForTest(string path, string query, IReadOnlyDictionary<string, string>? routeValues = null)
        => HandleNativeCoreRead(path, query, routeValues);

    internal static BrokerProxyResult InternalHandleNativeAiReadForTest(string path, string query, IReadOnlyDictionary<string, string>? routeValues = null)
        => HandleNativeAiRead(path, query, routeValues);

    internal static BrokerProxyResult InternalHandleNativeListMutationForTest(string method, string path, byte[] bodyBytes, IReadOnlyDictionary<string, string>? routeValues = null)
        => HandleNativeListMutation(method, path, "", bodyBytes, "application/json; charset=utf-8", routeValues);

    internal static BrokerProxyResult InternalHandleNativeStatusHarnessMutationForTest(string method, string path, byte[] bodyBytes, IReadOnlyDictionary<string, string>? routeValues = null)
        => HandleNativeStatusHarnessMutation(method, path, "", bodyBytes, "application/json; charset=utf-8", routeValues);

    internal static BrokerProxyResult InternalHandleNativeItemMutationForTest(string method, string path, byte[] bodyBytes, IReadOnlyDictionary<string, string>? routeValues = null)
        => HandleNativeItemMutation(method, path, "", bodyBytes, "application/json; charset=utf-8", routeValues);

    internal static BrokerProxyResult InternalHandleNativeGuardLogWriteMutationForTest(string method, string path, byte[] bodyBytes, IReadOnlyDictionary<string, string>? routeValues = null, string query = "")
        => HandleNativeGuardLogWriteMutation(method, path, query, bodyBytes, "application/json; charset=utf-8", routeValues);

    /// <summary>
    /// Builds the summary returned by both state routes. It enumerates Root directly, so the folder
    /// must exist.
    /// </summary>
    private static object BuildStatePayload()
    {
        var lists = new List<object>();
        foreach (var p in Directory.EnumerateFiles(Root, "*.json").Where(p => !Path.GetFileName(p).StartsWith("_")))
        {
            // The list name passed to LoadList is the file name without ".json". An unreadable or
            // malformed list file is skipped rather than failing the whole listing.
            TaskList l;
            try { l = LoadList(Path.GetFileNameWithoutExtension(p)); } catch { continue; }
            // Only "open" and "done" are counted separately; an item with any other status counts
            // only toward total. For example, 2 open, 2 done and 1 of another status give open 2,
            // done 2, total 5.
            var open = l.Items.Count(i => i.Status == "open");
            var done = l.Items.Count(i => i.Status == "done");
            // Anonymous members without an explicit name take the property name, for example Name
            // or Status, in the serialized object.
            lists.Add(new { l.Name, l.Status, l.Brief, l.HeadAgentName, l.EmergencyAgentName, l.AdvisorAgentName, agentNames = l.AgentNames, l.JobKeepingMessage, counts = new { open, done, total = l.Items.Count }, whiteboardCount = l.WhiteboardLines.Count, dosCount = l.DosAndDonts.Count, workLogCount = l.WorkLog.Count, l.CreatedAt, l.UpdatedAt });
        }
        return new { ok = true, lists };
    }
}
