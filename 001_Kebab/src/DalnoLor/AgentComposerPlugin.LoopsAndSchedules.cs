/*
 * HTTP handlers for three kinds of records kept in the "agent-composer" plugin config: loops, iip
 * jobs and scheduled messages. Each Create handler parses the JSON body outside the lock, builds a
 * record, then under Sync loads the config, replaces any record with the same id, saves and echoes
 * the record. Each Action handler splits the path into an id and a sub-action, finds the record
 * under Sync and dispatches on sub-action and HTTP method. The ai flag marks callers subject to
 * the aiClosable guard and to the senderName/reason requirement. The rest of the file maps a
 * process id to an AI terminal by walking parent pids, and serves native read routes and overseer
 * snapshots.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using static Kebab.DalnoLor.KebabHttp;
using Kebab.Shared.Json;

namespace Kebab.DalnoLor;

internal static partial class AgentComposerPlugin
{
    /* ---------- loops ---------- */
    private static bool CreateLoop(HTTPCtx ctx, bool ai)
    {
        var body = ParseBody(ctx);
        // For AI callers, both senderName and reason must be non-empty strings, otherwise a 400 is
        // written before anything is stored; non-AI callers skip this check.
        if (ai && (string.IsNullOrEmpty(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "senderName"), "")) || string.IsNullOrEmpty(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "reason"), ""))))
        { Err400(ctx, "senderName + reason required"); return true; }

        // Defaults differ by field: Enabled is true only for a JSON true literal, so a missing
        // value or the string "true" gives false, while AiClosable is true unless the body holds a
        // JSON false. Example: {"aiClosable":"no"} leaves AiClosable true, because its kind is
        // String, not False.
        var loop = new Loop
        {
            Id = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "id"), NewId()),
            Enabled = JsonHelper.GetPropertyOrDefault(body, "enabled").ValueKind == JsonValueKind.True,
            AiClosable = JsonHelper.GetPropertyOrDefault(body, "aiClosable").ValueKind != JsonValueKind.False,
            IntervalSeconds = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(body, "intervalSeconds"), 30),
            TargetAgentName = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "targetAgentName"), ""),
            ComplaintAgentName = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "complaintAgentName"), "floorwalker"),
            Message = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "message"), ""),
            CreatedAt = DateTime.UtcNow.ToString("O"), UpdatedAt = DateTime.UtcNow.ToString("O"),
        };
        // Non-string and empty entries are dropped, so ["a", 3, "", "b"] becomes ["a","b"];
        // without an array the loop keeps its initial WatchAgentNames.
        if (JsonHelper.GetPropertyOrDefault(body, "watchAgentNames").ValueKind == JsonValueKind.Array)
            loop.WatchAgentNames = body.GetProperty("watchAgentNames").EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!)
                .Where(s => !string.IsNullOrEmpty(s)).ToList();

        // Holding Sync across load, modify and save keeps two requests from loading the same
        // config and having the later save drop the earlier change.
        lock (Sync)
        {
            var c = LoadConfig();
            // An AI caller cannot overwrite an existing loop that has AiClosable false; a non-AI
            // caller can, and the replacement takes its AiClosable from the new body.
            if (ai && c.Loops.Any(x => x.Id == loop.Id && !x.AiClosable)) { Json(ctx.Response, 403, new { ok = false, reason = "aiClosable=false" }); return true; }
            // Create is an upsert that replaces the old loop wholesale, so any field left out of
            // the body falls back to its default rather than keeping the old value.
            c.Loops.RemoveAll(x => x.Id == loop.Id);
            c.Loops.Add(loop);
            SaveConfig(c);
            Json(ctx.Response, 200, new { ok = true, loop });
        }
        return true;
    }

    private static bool LoopAction(HTTPCtx ctx, string actionPath, string method, bool ai)
    {
        // Splits at the first slash: "abc/toggle" gives id "abc" and sub "toggle", "abc" gives sub
        // "", and "abc/x/y" gives sub "x/y", which matches no branch.
        var slashIdx = actionPath.IndexOf('/');
        var id = slashIdx < 0 ? actionPath : actionPath[..slashIdx];
        var sub = slashIdx < 0 ? "" : actionPath[(slashIdx + 1)..];
        var body = ParseBody(ctx);

        lock (Sync)
        {
            var c = LoadConfig();
            var loop = c.Loops.FirstOrDefault(x => x.Id == id);
            // An unknown id yields 404 before the method is looked at, so it returns true even for
            // a sub-action no branch handles.
            if (loop is null) { Json(ctx.Response, 404, new { ok = false, reason = "loop not found" }); return true; }

            if (sub == "" && method == "PATCH")
            {
                // PATCH changes only fields present with the expected JSON kind; everything else
                // keeps its stored value.
                if (JsonHelper.GetPropertyOrDefault(body, "message").ValueKind == JsonValueKind.String)
                    loop.Message = body.GetProperty("message").GetString()!;
                // The number must fit an Int32; a value such as 1.5 makes GetInt32 throw.
                if (JsonHelper.GetPropertyOrDefault(body, "intervalSeconds").ValueKind == JsonValueKind.Number)
                    loop.IntervalSeconds = body.GetProperty("intervalSeconds").GetInt32();
                // Setting aiClosable to true is reserved for non-AI callers, but any caller can
                // set it to false; once false, AI callers can no longer delete or disable the
                // loop.
                if (!ai && JsonHelper.GetPropertyOrDefault(body, "aiClosable").ValueKind == JsonValueKind.True)
                    loop.AiClosable = true;
                if (JsonHelper.GetPropertyOrDefault(body, "aiClosable").ValueKind == JsonValueKind.False)
                    loop.AiClosable = false;
                loop.UpdatedAt = DateTime.UtcNow.ToString("O");
                SaveConfig(c);
                Json(ctx.Response, 200, new { ok = true, loop });
                return true;
            }

            if (sub == "" && method == "DELETE")
            {
                // Same guard as creation: AI callers may only delete loops that are AiClosable.
                if (ai && !loop.AiClosable) { Json(ctx.Response, 403, new { ok = false, reason = "aiClosable=false" }); return true; }
                c.Loops.Remove(loop);
                SaveConfig(c);
                Json(ctx.Response, 200, new { ok = true });
                return true;
            }

            if (sub == "toggle" && method == "POST")
            {
                // Anyone may enable; only disabling is guarded. A body without a boolean "enabled"
                // still bumps UpdatedAt and saves.
                if (JsonHelper.GetPropertyOrDefault(body, "enabled").ValueKind == JsonValueKind.True) loop.Enabled = true;
                if (JsonHelper.GetPropertyOrDefault(body, "enabled").ValueKind == JsonValueKind.False)
                {
                    if (ai && !loop.AiClosable) { Json(ctx.Response, 403, new { ok = false, reason = "aiClosable=false" }); return true; }
                    loop.Enabled = false;
                }
                loop.UpdatedAt = DateTime.UtcNow.ToString("O");
                SaveConfig(c);
                Json(ctx.Response, 200, new { ok = true, loop });
                return true;
            }

            if (sub == "complain" && method == "POST")
            {
                // Replies with the loop's ComplaintAgentName and changes no stored state.
                Json(ctx.Response, 200, new { ok = true, complained = true, agent = loop.ComplaintAgentName, reason = "complain handled (paused logic is a follow-up)" });
                return true;
            }

            if (sub == "preview" && method == "POST")
            {
                // Returns the stored message as is, with no template substitution.
                Json(ctx.Response, 200, new { ok = true, preview = loop.Message });
                return true;
            }

            if (sub == "check" && method == "POST")
            {
                // Replies with a note only; nothing is read from the body or saved.
                Json(ctx.Response, 200, new { ok = true, note = "loop check is fire-and-forget; tick scheduler is M11+ follow-up" });
                return true;
            }
        }
        // False signals that no sub-action/method pair matched, leaving the response to the
        // caller.
        return false;
    }

    /* ---------- iips ---------- */
    private static bool CreateIip(HTTPCtx ctx, bool ai)
    {
        var body = ParseBody(ctx);
        // CustomPrompt comes from customPrompt, else prompt, else "": {"prompt":"hi"} gives "hi",
        // and when both are present customPrompt wins. Unlike loop creation, no senderName or
        // reason is required here.
        var job = new IipJob
        {
            Id = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "id"), NewId()),
            AgentName = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "agentName"), ""),
            CustomPrompt = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "customPrompt"), JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "prompt"), "")),
            CreatedAt = DateTime.UtcNow.ToString("O"), UpdatedAt = DateTime.UtcNow.ToString("O"),
        };
        // Upsert under Sync, replacing any iip job with the same id.
        lock (Sync)
        {
            var c = LoadConfig();
            c.Iip.RemoveAll(x => x.Id == job.Id);
            c.Iip.Add(job);
            SaveConfig(c);
            Json(ctx.Response, 200, new { ok = true, iip = job });
        }
        return true;
    }

    private static bool IipAction(HTTPCtx ctx, string actionPath, string method, bool ai)
    {
        var slashIdx = actionPath.IndexOf('/');
        var id = slashIdx < 0 ? actionPath : actionPath[..slashIdx];
        var sub = slashIdx < 0 ? "" : actionPath[(slashIdx + 1)..];
        var body = ParseBody(ctx);

        lock (Sync)
        {
            var c = LoadConfig();
            var job = c.Iip.FirstOrDefault(x => x.Id == id);
            if (job is null) { Json(ctx.Response, 404, new { ok = false, reason = "iip not found" }); return true; }

            if (sub == "" && method == "PATCH")
            {
                // When both customPrompt and prompt are present, prompt is applied second and
                // wins, the reverse of the precedence used at creation.
                if (JsonHelper.GetPropertyOrDefault(body, "customPrompt").ValueKind == JsonValueKind.String)
                    job.CustomPrompt = body.GetProperty("customPrompt").GetString()!;
                if (JsonHelper.GetPropertyOrDefault(body, "prompt").ValueKind == JsonValueKind.String)
                    job.CustomPrompt = body.GetProperty("prompt").GetString()!;
                if (JsonHelper.GetPropertyOrDefault(body, "agentName").ValueKind == JsonValueKind.String)
                    job.AgentName = body.GetProperty("agentName").GetString()!;
                job.UpdatedAt = DateTime.UtcNow.ToString("O");
                SaveConfig(c);
                Json(ctx.Response, 200, new { ok = true, iip = job });
                return true;
            }

            if (sub == "" && method == "DELETE")
            {
                // Iip jobs have no aiClosable flag, so any caller may delete them.
                c.Iip.Remove(job);
                SaveConfig(c);
                Json(ctx.Response, 200, new { ok = true });
                return true;
            }

            if (sub == "preview" && method == "POST")
            {
                Json(ctx.Response, 200, new { ok = true, preview = job.CustomPrompt });
                return true;
            }

            if (sub == "send" && method == "POST")
            {
                string senderName = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "senderName"), "");
                string reason = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "reason"), "");
                // Only AI callers must supply senderName and reason; others may send with both
                // empty.
                if (ai && (string.IsNullOrEmpty(senderName) || string.IsNullOrEmpty(reason)))
                { Err400(ctx, "senderName + reason required"); return true; }

                // Resolve agent terminal id via AI terminal snapshot.
                var terminals = AiTerminalsProvider?.Invoke() ?? new List<JsonElement>();
                // Takes the first terminal whose name equals AgentName exactly (case-sensitive). A
                // null AiTerminalsProvider gives an empty list and so a not_found result.
                var agentTerm = terminals.FirstOrDefault(t => t.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String && n.GetString() == job.AgentName);
                // FirstOrDefault on JsonElement returns a default element whose ValueKind is
                // Undefined, so a missing match shows as a kind other than Object.
                if (agentTerm.ValueKind != JsonValueKind.Object)
                {
                    // No matching live terminal — treat as graceful unavailable result.
                    Json(ctx.Response, 200, new { ok = true, sent = new { ok = false, reason = "not_found" } });
                    // HTTP 200 with outer ok true; the failure is reported only in the nested sent
                    // object.
                    return true;
                }
                // Expects the matched terminal to have a string id; GetProperty throws if it is
                // missing.
                string agentTermId = agentTerm.GetProperty("id").GetString()!;

                // Attempt delivery via the host-registered AI-aware sender (if available).
                var sender = SendAiInput;
                // Copying SendAiInput to a local means the null check and the call use the same
                // delegate. With no sender the code is taken as 502, and only 200 counts as sent.
                // Delivery runs while Sync is held, so other config handlers wait for it.
                var (httpCode, _) = sender is not null
                    ? sender(agentTermId, job.CustomPrompt, senderName, reason, "agent-composer", "iip-send")
                    : (502, "");

                Json(ctx.Response, 200, new { ok = true, sent = new { ok = httpCode == 200, reason = httpCode == 200 ? "sent" : "fail" } });
                return true;
            }
        }
        return false;
    }

    /* ---------- scheduled-messages ---------- */
    private static bool CreateSched(HTTPCtx ctx, bool ai)
    {
        var body = ParseBody(ctx);
        // Unlike loops, Enabled defaults to true unless the body holds a JSON false. Mode defaults
        // to "queue", and SendAt is stored as the raw string without being parsed or validated.
        var s = new ScheduledMessage
        {
            Id = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "id"), NewId()),
            Enabled = JsonHelper.GetPropertyOrDefault(body, "enabled").ValueKind != JsonValueKind.False,
            Message = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "message"), ""),
            SendAt = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "sendAt"), ""),
            Mode = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "mode"), "queue"),
            CreatedAt = DateTime.UtcNow.ToString("O"), UpdatedAt = DateTime.UtcNow.ToString("O"),
        };
        // Same filtering as watchAgentNames: only non-empty strings are kept.
        if (JsonHelper.GetPropertyOrDefault(body, "agentNames").ValueKind == JsonValueKind.Array)
            s.AgentNames = body.GetProperty("agentNames").EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!)
                .Where(x => !string.IsNullOrEmpty(x)).ToList();
        lock (Sync)
        {
            var c = LoadConfig();
            // Upsert under Sync, replacing any scheduled message with the same id.
            c.ScheduledMessages.RemoveAll(x => x.Id == s.Id);
            c.ScheduledMessages.Add(s);
            SaveConfig(c);
            Json(ctx.Response, 200, new { ok = true, scheduled = s });
        }
        return true;
    }

    private static bool SchedAction(HTTPCtx ctx, string actionPath, string method, bool ai)
    {
        var slashIdx = actionPath.IndexOf('/');
        var id = slashIdx < 0 ? actionPath : actionPath[..slashIdx];
        var sub = slashIdx < 0 ? "" : actionPath[(slashIdx + 1)..];
        var body = ParseBody(ctx);

        lock (Sync)
        {
            var c = LoadConfig();
            var s = c.ScheduledMessages.FirstOrDefault(x => x.Id == id);
            if (s is null) { Json(ctx.Response, 404, new { ok = false, reason = "scheduled message not found" }); return true; }

            if (sub == "" && method == "PATCH")
            {
                // PATCH covers sendAt, message and agentNames only; Enabled and Mode can be
                // changed only by re-creating with the same id.
                if (JsonHelper.GetPropertyOrDefault(body, "sendAt").ValueKind == JsonValueKind.String) s.SendAt = body.GetProperty("sendAt").GetString()!;
                if (JsonHelper.GetPropertyOrDefault(body, "message").ValueKind == JsonValueKind.String) s.Message = body.GetProperty("message").GetString()!;
                if (JsonHelper.GetPropertyOrDefault(body, "agentNames").ValueKind == JsonValueKind.Array)
                    s.AgentNames = body.GetProperty("agentNames").EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).Where(x => !string.IsNullOrEmpty(x)).ToList();
                s.UpdatedAt = DateTime.UtcNow.ToString("O");
                SaveConfig(c);
                Json(ctx.Response, 200, new { ok = true, scheduled = s });
                return true;
            }

            if (sub == "" && method == "DELETE")
            {
                c.ScheduledMessages.Remove(s);
                SaveConfig(c);
                Json(ctx.Response, 200, new { ok = true });
                return true;
            }

            // Reached only after the id lookup, so a missing id yields 404 and an existing one
            // gets the fixed list.
            if (sub == "template-variables" && method == "GET")
            {
                Json(ctx.Response, 200, BuildTemplateVariablesPayload());
                return true;
            }
        }
        return false;
    }

    private static object BuildTemplateVariablesPayload()
    {
        // A fixed list that does not depend on the message; this route and the native read route
        // share it.
        return new { ok = true, variables = new[] { "${agentName}", "${now}", "${sendAt}" } };
    }


    private static bool ResolveSelf(HTTPCtx ctx)
    {
        // Status and payload both come from the shared builder, so this route and the native
        // resolve-self route answer alike.
        var result = BuildResolveSelfPayload(ctx.Request.Query);
        Json(ctx.Response, result.Status, result.Payload);
        return true;
    }

    private static (int Status, object Payload) BuildResolveSelfPayload(string? query)
    {
        // A missing, non-numeric or non-positive pid yields 400 before any terminal lookup.
        int pid = ParsePidQuery(query ?? "");
        if (pid <= 0) return (400, new { ok = false, reason = "pid required" });

        var terminals = AiTerminalsProvider?.Invoke() ?? new List<JsonElement>();

        // Build ancestor chain by checking OS process tree (platform best-effort).
        int cur = pid;
        // The chain starts with the pid itself and adds at most 8 parents, so it holds up to 9
        // entries. It stops early when the lookup returns 0 (no such process, a failure, or a
        // platform other than Linux) or a process names itself as parent.
        var chain = new List<int> { cur };
        for (int hop = 0; hop < 8; hop++)
        {
            int parentPid = TryGetParent(cur);
            if (parentPid <= 0 || parentPid == cur) break;
            cur = parentPid;
            chain.Add(cur);
        }

        // Entries are checked in chain order, so the pid itself or its nearest ancestor with a
        // terminal wins. Example: for chain [500, 420, 1] with a terminal at pid 420, matchedPid
        // is 420.
        foreach (int ancestorPid in chain)
        {
            var t = terminals.FirstOrDefault(t2 => t2.TryGetProperty("pid", out var p) && p.ValueKind == JsonValueKind.Number && p.GetInt32() == ancestorPid);
            if (t.ValueKind == JsonValueKind.Object)
            {
                return (200, new
                {
                    ok = true,
                    pid,
                    matchedPid = ancestorPid,
                    chain,
                    terminal = new { id = t.GetProperty("id").GetString()!, name = t.GetProperty("name").GetString()! },
                });
            }
        }

        // No match is still 200 with terminal null, so callers must check terminal rather than the
        // status.
        return (200, new { ok = true, pid, chain, terminal = (object?)null, note = "no matching terminal" });
    }

    /// <summary>
    /// Same walk as resolve-self, but each pid is checked before its parent is looked up, so the
    /// walk stops at the first hit. Up to 8 pids are checked. Returns the terminal name, else its
    /// id, else "".
    /// </summary>
    internal static string ResolveAgentNameForPid(int pid)
    {
        if (pid <= 0) return "";

        var terminals = AiTerminalsProvider?.Invoke() ?? new List<JsonElement>();
        int cur = pid;
        for (int hop = 0; hop < 8 && cur > 0; hop++)
        {
            // TryGetInt32 skips terminals whose pid is not an Int32 instead of throwing.
            var t = terminals.FirstOrDefault(t2 => t2.TryGetProperty("pid", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var found) && found == cur);
            if (t.ValueKind == JsonValueKind.Object)
                return JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(t, "name"), JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(t, "id"), ""));

            int parentPid = TryGetParent(cur);
            if (parentPid <= 0 || parentPid == cur) break;
            cur = parentPid;
        }
        return "";
    }

    private static int ParsePidQuery(string? query)
    {
        // Pairs are split on '&' and at the first '='; the key is case-insensitive and there is no
        // URL decoding. The first value that parses wins: "a=1&PID=42&pid=7" gives 42,
        // "pid=x&pid=9" gives 9, and no usable pair gives 0.
        foreach (var kv in (query ?? "").Split('&'))
        {
            var pieces = kv.Split('=', 2);
            if (pieces.Length == 2 && pieces[0].Equals("pid", StringComparison.OrdinalIgnoreCase))
                if (int.TryParse(pieces[1], out int pid)) return pid;
        }
        return 0;
    }

    /// <summary>Try to get the parent PID of a given process. Returns 0 if unavailable.</summary>
    private static int TryGetParent(int pid)
    {
        try
        {
            // GetProcessById throws for a pid with no running process, which the catch turns into
            // 0, so the parent lookup runs only for live pids.
            var proc = Process.GetProcessById(pid);
            return LookupParentPid(pid);
        }
        catch { return 0; }
    }

    /// <summary>Platform-specific parent-PID lookup. Best-effort; returns 0 on unsupported platform.</summary>
    private static int LookupParentPid(int pid)
    {
        // Only Linux is handled; elsewhere 0 is returned, which ends every ancestor walk after the
        // starting pid.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            try
            {
                string statPath = $"/proc/{pid}/stat";
                string stat = File.ReadAllText(statPath);
                // A /proc stat line reads "pid (comm) state ppid ...", and comm may contain spaces
                // or ')'. Splitting after the last ')' makes token 0 the state and token 1 the
                // ppid: "1234 (my app) S 987 ..." gives 987.
                int start = stat.LastIndexOf(')');
                if (start > 0)
                {
                    var tokens = stat[(start + 1)..].Trim().Split(' ');
                    if (tokens.Length >= 2 && int.TryParse(tokens[1], out int ppid)) return ppid;
                }
            }
            catch { /* fallthrough */ }
        }
        return 0;
    }

    /* ---------- config ---------- */
    private static Config LoadConfig() => PluginConfig.Load<Config>("agent-composer");
    private static void SaveConfig(Config c) => PluginConfig.Save<Config>("agent-composer", c, true);
    private static JsonElement ParseBody(HTTPCtx ctx) => ParseJsonBody(ctx);
    private static void Json(HTTPResponse res, int status, object payload) => WriteJson(res, status, payload);

    /* ---------- Native Kestrel Web API routes ---------- */

    internal static BrokerProxyResult HandleNativeRead(
        string path,
        string query,
        IReadOnlyDictionary<string, string>? routeValues = null)
    {
        // Paths that TryGetSubPath rejects get the same 404 as unmatched sub-paths.
        if (!TryGetSubPath(path, out var subPath))
            return JsonResult(404, new { ok = false, reason = "unknown agent-composer route" });

        // GET /state
        if (subPath.Equals("state", StringComparison.OrdinalIgnoreCase))
        {
            return JsonResult(200, BuildStatePayload());
        }

        // GET /agents
        if (subPath.Equals("agents", StringComparison.OrdinalIgnoreCase))
        {
            return JsonResult(200, BuildWebAgentsPayload());
        }

        // GET /resolve-self
        if (subPath.Equals("resolve-self", StringComparison.OrdinalIgnoreCase))
        {
            var (status, payload) = BuildResolveSelfPayload(query);
            return JsonResult(status, payload);
        }

        // GET /agents/{name}/sdk
        if (IsAgentSdkSubPath(subPath, out var sdkName))
        {
            // A route value supplied by the host takes precedence over the name parsed from the
            // sub-path.
            string name = GetRouteValue(routeValues, "name") ?? sdkName;
            return JsonResult(200, BuildAgentSdkPayload(name));
        }

        // GET /agents/{name}/chat?tail=N
        if (IsAgentNamedSubPath(subPath, "/chat", out var chatName))
        {
            string name = GetRouteValue(routeValues, "name") ?? chatName;
            var parsed = KebabHttp.ParseQuery(query ?? "", true, true);
            // A missing or non-numeric tail becomes 0; a negative number is passed through
            // unchanged.
            int tail = parsed.TryGetValue("tail", out var tStr) && int.TryParse(tStr, out int t) ? t : 0;
            return JsonResult(200, BuildAgentChatPayload(name, tail));
        }

        // GET /agents/{name}/terminal
        if (IsAgentNamedSubPath(subPath, "/terminal", out var termName))
        {
            string name = GetRouteValue(routeValues, "name") ?? termName;
            return JsonResult(200, BuildAgentTerminalPayload(name));
        }

        // GET /scheduled-messages/{id}/template-variables
        if (IsTemplateVariablesSubPath(subPath, out var tvId))
        {
            // The existence check runs under Sync, matching the HTTPCtx route, before the fixed
            // variable list is returned.
            string id = GetRouteValue(routeValues, "id") ?? tvId;
            lock (Sync)
            {
                var c = LoadConfig();
                var s = c.ScheduledMessages.FirstOrDefault(x => x.Id == id);
                if (s is null) return JsonResult(404, new { ok = false, reason = "scheduled message not found" });
                return JsonResult(200, BuildTemplateVariablesPayload());
            }
        }

        return JsonResult(404, new { ok = false, reason = "unknown agent-composer route" });
    }

    internal static BrokerProxyResult InternalHandleNativeReadForTest(
        string path,
        string query,
        IReadOnlyDictionary<string, string>? routeValues = null)
        => HandleNativeRead(path, query, routeValues);

    internal static List<OverseerAgentSnapshot> SnapshotForOverseer()
    {
        // Loads the config and takes the terminal snapshot without holding Sync.
        var config = LoadConfig();
        return BuildOverseerSnapshots(AiTerminalsProvider?.Invoke() ?? new(), config);
    }

    private static List<OverseerAgentSnapshot> BuildOverseerSnapshots(List<JsonElement> terminals, Config config)
    {
        // Rows built from the terminals and config are serialized to JSON elements, so each field
        // below is read by name.
        var rows = BuildAgentRows(terminals ?? new List<JsonElement>(), config ?? new Config());
        var snapshots = new List<OverseerAgentSnapshot>();
        foreach (var agent in SerializeRows(rows))
        {
            var name = JsonString(agent, "name");
            // meta stays null when no config entry matches the name, and the null-conditional
            // reads then give empty awaiting data, workdir and command.
            config.Agents.TryGetValue(name, out var meta);
            var awaiting = AwaitingMetrics(meta?.AwaitingDeliveries, meta?.DeliveryQueueAudit);
            snapshots.Add(new OverseerAgentSnapshot
            {
                Name = name,
                Kind = JsonString(agent, "agentKind"),
                TerminalId = JsonString(JsonHelper.GetPropertyOrDefault(agent, "tui"), "terminalId"),
                State = JsonString(agent, "state"),
                Reason = FirstNonEmptyProcessorText(new[] { JsonString(agent, "reason"), JsonString(agent, "rawReason"), JsonString(agent, "lastLine") }),
                Recent = BuildAgentTailText(agent),
                AwaitingOrder = JsonBool(agent, "awaitingOrder"),
                Undeliverable = JsonBool(agent, "undeliverable"),
                AwaitingCount = awaiting.Pending,
                AwaitingInflightCount = awaiting.Inflight,
                AwaitingDeadLetterCount = awaiting.DeadLetter,
                AwaitingOverflowed = awaiting.Overflowed,
                AwaitingDeadLettersPruned = awaiting.DeadLettersPruned,
                AwaitingOldestAt = awaiting.OldestQueuedAt,
                AwaitingTerminalIds = awaiting.TerminalIds,
                Workdir = meta?.Tui?.Workdir ?? "",
                Command = meta?.Tui?.Command?.ToArray() ?? Array.Empty<string>(),
            });
        }
        return snapshots;
    }
}
