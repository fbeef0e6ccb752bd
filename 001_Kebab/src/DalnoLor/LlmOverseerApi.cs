/*
 * Exposes the Large Model service and the host overseer over HTTP by mapping each known path and
 * method pair to a small handler. Every handler reads the query string or the JSON body, calls
 * into `LargeModelService.Default`, `Overseer.Default` or `AgentComposerPlugin`, and writes one
 * response through the shared `Json` helper. The only exception is the PNG route, which writes raw
 * image bytes. Handlers hold no state of their own, so every request reads the current overseer
 * configuration and live state afresh. `PostSettings` is the only handler that changes and saves
 * configuration.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Kebab.DalnoLor.Plugins;
using Kebab.Shared.Json;
using static Kebab.DalnoLor.KebabHttp;

namespace Kebab.DalnoLor;

/// <summary>Thin HTTP route adapter for the Large Model service and host overseer.
/// It parses requests, serializes existing objects, and writes responses; model selection/clients,
/// overseer policies/state/patrols, and fleet operations remain in their existing service implementations.</summary>
internal static class LlmOverseerApi
{
    /// <summary>
    /// IncludeFields makes the serializer also write public fields of any object passed through to
    /// a payload; without it, only properties would appear in the output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        IncludeFields = true,
    };

    /// <summary>Handle one LLM/overseer route (the /api/llm/* and /api/overseer/* names, plus the /api/floorwalker/* aliases).
    /// Leaves the response untouched when the path is not one ours owns.</summary>
    public static bool TryHandle(HTTPCtx ctx)
    {
        // A missing path becomes the empty string, which matches no case, so the request falls
        // through with false.
        string path = ctx.Request.LocalPath ?? "";
        // A missing method is treated as GET, so bodiless read routes still match.
        string method = ctx.Request.Method ?? "GET";
        // A path that matches but has the wrong method also reaches the default arm. For example,
        // GET /api/llm/chat returns false and leaves the response for another handler.
        switch (path)
        {
            case "/api/llm/models" when method == "GET": return Models(ctx);
            case "/api/llm/chat" when method == "POST": return LlmChat(ctx);
            // The when guard applies to the whole or-pattern, so both the overseer path and its
            // floorwalker alias require GET.
            case "/api/overseer/state" or "/api/floorwalker/state" when method == "GET": return State(ctx);
            case "/api/overseer/settings" when method == "GET": return GetSettings(ctx);
            case "/api/overseer/settings" when method == "POST": return PostSettings(ctx);
            case "/api/overseer/run" or "/api/floorwalker/run" when method is "POST": return Run(ctx);
            // Pause and resume share one handler and differ only in the enabled flag passed in.
            case "/api/overseer/pause" or "/api/floorwalker/pause" when method == "POST": return SetEnabled(ctx, false);
            case "/api/overseer/resume" or "/api/floorwalker/resume" when method == "POST": return SetEnabled(ctx, true);
            case "/api/overseer/chat" when method == "GET": return ChatGet(ctx);
            case "/api/overseer/chat/send" when method == "POST": return ChatSend(ctx);
            case "/api/overseer/chat/clear" when method == "POST": return ChatClear(ctx);
            case "/api/overseer/journal" when method == "GET": return Journal(ctx);
            case "/api/overseer/patrol-log" when method == "GET": return PatrolLog(ctx);
            case "/api/overseer/agents" when method == "GET": return Agents(ctx);
            case "/api/overseer/tui-png" when method == "GET": return TuiPng(ctx);
            case "/api/overseer/test-api" when method == "POST": return TestApi(ctx);
            default: return false;
        }
    }

    /// <summary>GET /api/llm/models - the configured Large Model service tiers (resolved models + availability).</summary>
    private static bool Models(HTTPCtx ctx)
    {
        // Every value of the ModelType enum gets one row, so a new tier appears here with no
        // change to this handler.
        LargeModelService svc = LargeModelService.Default;
        var rows = Enum.GetValues<ModelType>().Select(t =>
        {
            // Only whether an API key is present is reported, never the key itself.
            LargeModelEndpoint ep = svc.Endpoint(t);
            return new
            {
                tier = t.ToString(),
                model = ep.Model,
                baseUrl = ep.BaseUrl,
                vision = ep.SupportsVision,
                keyConfigured = !string.IsNullOrEmpty(ep.ApiKey),
                configured = ep.IsConfigured,
            };
        });
        // Always 200, even when some tiers are unconfigured; callers read the per-row configured
        // flag.
        Json(ctx, 200, new { ok = true, models = rows });
        return true;
    }

    /// <summary>POST /api/llm/chat {messages:[{role,content}], model? "bigText|bigVl|smallText|smallVl"} - a plain
    /// proxied chat completion on the tier's Large Model service.</summary>
    private static bool LlmChat(HTTPCtx ctx)
    {
        JsonElement body = Parse(ctx);
        // A missing or non-string model field falls back to "bigText", and ParseTier maps it to
        // ModelType.BigText.
        ModelType tier = ParseTier(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "model"), "bigText"));
        var messages = new JsonArray();
        // Each message is rebuilt with only role and content, so any other fields the client sends
        // are dropped before the request is proxied.
        JsonElement rawMessages = JsonHelper.GetPropertyOrDefault(body, "messages");
        if (rawMessages.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement m in rawMessages.EnumerateArray())
            {
                // A message with no role becomes "user" and one with no content becomes "", so it
                // still counts toward the non-empty check below.
                messages.Add(new JsonObject
                {
                    ["role"] = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(m, "role"), "user"),
                    ["content"] = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(m, "content"), ""),
                });
            }
        }
        // A missing messages field, a non-array value or an empty array all end here with 400.
        if (messages.Count == 0) { Json(ctx, 400, new { ok = false, error = "messages required" }); return true; }
        LLMResponse resp = LargeModelService.Default.Complete(tier, messages, false, null, 6);
        // A failed completion still returns HTTP 200; the failure is carried in ok and error. The
        // model field echoes the tier name, not the resolved model.
        Json(ctx, 200, new { ok = resp.Ok, text = resp.Text, finishReason = resp.FinishReason, error = resp.Error, model = tier.ToString() });
        return true;
    }

    // ---------- /api/overseer ----------

    /// <summary>Settings panel payload; resolvedModel is the effective model (the Config.Model override, or the shared selection).</summary>
    private static object SettingsPayload(Overseer ov) => new
    {
        enabled = ov.Config.Enabled,
        name = ov.Config.Name,
        apiBaseUrl = ov.Config.ApiBaseUrl,
        apiKeyConfigured = !string.IsNullOrWhiteSpace(ov.Config.ApiKey),
        model = ov.Config.Model,
        resolvedModel = ov.ResolveModel(),
        dashboardUrl = ov.Config.DashboardUrl,
        skillsApiUrl = ov.Config.SkillsApiUrl,
        iterIntervalSeconds = ov.Config.IterIntervalSeconds,
        useVision = ov.Config.UseVision,
        autoActions = ov.Config.AutoActions,
        autoResume = ov.Config.AutoResume,
        autoDecideEnabled = ov.Config.AutoDecideEnabled,
        autoDecideTimeoutSeconds = ov.Config.AutoDecideTimeoutSeconds,
        disableThinking = ov.Config.DisableThinking,
        temperature = ov.Config.Temperature,
        maxTokens = ov.Config.MaxTokens,
        maxToolRounds = ov.Config.MaxToolRounds,
        patrolPrompt = ov.Config.PatrolPrompt,
        systemPrompt = ov.Config.SystemPrompt,
        patrolPromptDefault = "You are the Overseer doing a maintenance check on ONE terminal agent of the dalnolor fleet. You are given the agent's classified state plus its TUI screen (text, and a rendered screenshot if attached).\nDecide the agent's real condition and the maintenance action. Reply with STRICT JSON only, no prose, no code fence:\n{\"status\":\"working|idle|awaiting_input|broken|crashed|unknown\",\"broken_type\":\"none|need_login|usage_limit|forbidden|bad_network|server_busy|other\",\"action\":\"none|wait|send_continue|send_message|send_key|type_text|escalate\",\"action_arg\":\"\",\"note\":\"<=120 chars: what is this agent doing right now\"}\nGuidance: actively streaming/working => action none. Finished with an empty prompt => none (status idle). Never choose an approval key or arbitrary message for a command permission prompt: the host applies a narrow deterministic read-only/cancel policy. Transport/network/server-busy error banner => send_continue. A usage-limit banner whose stated reset/try-again time has already passed and the agent is just sitting idle => send_continue (the host may already have handled this deterministically before you see it). A usage-limit banner still in effect (reset time not yet reached) => escalate, since nothing can be done until it resets. Login required or anything else requiring the owner's judgment => escalate with a clear note. If a non-Claude-permission prompt is visibly waiting on a specific answer and you know the right reply, action=send_message with action_arg set to the exact text to send — keep this secondary to send_continue. If a response must be typed slowly, use action=type_text with action_arg as full text; type each char with about 100ms spacing, then submit only if no trailing newline is present.",
        systemPromptDefault = "You are the Overseer of this dalnolor host — the computer owner's trusted representative running on a local, trustworthy model.\nYour duty: keep the dalnolor working agents (claude/codex/... terminal agents) healthy and productive, and execute the owner's commands on this host.\nUse your tools to inspect agents (list_agents, read_agent_tui), maintain them (send_message, send_key, run_patrol), manage the fleet (create_agent, stop_agent), and check history (read_journal).\nNever guess agent state — check with tools first. Act decisively, then report succinctly what you observed and what you did.",
        tools = ov.Tools.Select(t => new { name = t.Name, description = t.Description, enabled = ov.ToolEnabled(t) }).ToArray(),
        toolInstructionsAppendix = ov.ToolInstructionBlock(false),
    };

    /// <summary>GET /api/overseer/state - enabled/running/busy/patrol flags, started/ended timestamps, last report, journal tail, fleet states, delivery queue metrics.</summary>
    private static bool State(HTTPCtx ctx)
    {
        // Builds the dashboard's full status snapshot from the overseer flags, the settings
        // payload, the last 60 journal entries and the composer plugin's delivery-queue counters.
        Overseer ov = Overseer.Default;
        // The metrics are read once into a local, so every deliveryQueue field in this response
        // comes from the same snapshot.
        var delivery = AgentComposerPlugin.DeliveryQueueMetrics();
        Json(ctx, 200, new
        {
            ok = true,
            enabled = ov.Config.Enabled,
            running = ov.IsRunning,
            chatBusy = ov.ChatBusy,
            patrolRunning = ov.PatrolRunning,
            patrolStartedAt = ov.PatrolStartedAt,
            patrolEndedAt = ov.PatrolEndedAt,
            lastRunAt = ov.LastRunAt,
            lastError = ov.LastError,
            settings = SettingsPayload(ov),
            reports = ov.LastReports,
            journal = ov.JournalTail(60, null),
            agents = ov.AgentStates,
            deliveryQueue = new
            {
                pending = delivery.Pending,
                inflight = delivery.Inflight,
                deadLetter = delivery.DeadLetter,
                overflowed = delivery.Overflowed,
                deadLettersPruned = delivery.DeadLettersPruned,
                activeLimit = delivery.ActiveLimit,
                deadLetterLimit = delivery.DeadLetterLimit,
                oldestQueuedAt = delivery.OldestQueuedAt,
                terminalIds = delivery.TerminalIds,
                retryEnabled = AgentComposerPlugin.DeliveryRetryEnabled(),
                durability = "broker-local-nondurable-not-bridged",
            },
        });
        // The response is always 200; overseer errors are surfaced through lastError rather than
        // the status code.
        return true;
    }

    /// <summary>GET /api/overseer/settings - the overseer settings panel payload (patrol/system prompt, model override, dashboard/skills URLs, tool toggles).</summary>
    private static bool GetSettings(HTTPCtx ctx)
    {
        // Uses the same payload builder as State and PostSettings, so all three routes report
        // settings in one shape.
        Json(ctx, 200, new { ok = true, settings = SettingsPayload(Overseer.Default) });
        return true;
    }

    /// <summary>POST /api/overseer/settings - update the overseer settings panel. Meaningful fields:
    /// patrolPrompt, systemPrompt, apiBaseUrl, apiKey, model (any), dashboardUrl, skillsApiUrl,
    /// iterIntervalSeconds, useVision, autoActions, autoResume, autoDecideEnabled (CLI param decider),
    /// autoDecideTimeoutSeconds (30-3600), disableThinking, temperature (0-2), maxTokens, maxToolRounds,
    /// enabled (patrol pause), and tools {toolName: bool} to toggle agent-control tools.</summary>
    private static bool PostSettings(HTTPCtx ctx)
    {
        // Updates the live config field by field, then saves and echoes the result. Any field that
        // is absent or has the wrong JSON type keeps its current value.
        Overseer ov = Overseer.Default;
        JsonElement body = Parse(ctx);
        // Str returns the current value unless the field is a JSON string, so a JSON null or a
        // number in the body leaves the setting unchanged.
        string? Str(string name, string? cur) { JsonElement v = JsonHelper.GetPropertyOrDefault(body, name); return v.ValueKind == JsonValueKind.String ? v.GetString() : cur; }
        // Only literal true or false change a flag; a string such as "true" is ignored.
        bool Bool(string name, bool cur) { JsonElement v = JsonHelper.GetPropertyOrDefault(body, name); return v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.ValueKind == JsonValueKind.True : cur; }
        // Int reads through GetInt32, so the value must be a JSON number that fits in an int.
        int Int(string name, int cur) { JsonElement v = JsonHelper.GetPropertyOrDefault(body, name); return v.ValueKind == JsonValueKind.Number ? v.GetInt32() : cur; }
        double Dbl(string name, double cur) { JsonElement v = JsonHelper.GetPropertyOrDefault(body, name); return v.ValueKind == JsonValueKind.Number ? v.GetDouble() : cur; }

        OverseerConfig cfg = ov.Config;
        // The posted URL is trimmed. If the current value is also used as the fallback, that value
        // is kept untrimmed.
        cfg.ApiBaseUrl = Str("apiBaseUrl", cfg.ApiBaseUrl)?.Trim() ?? cfg.ApiBaseUrl;
        // The key is read with a null fallback, so a missing, null or blank apiKey never
        // overwrites the stored key. An empty field in the panel therefore keeps the existing
        // secret.
        string? key = Str("apiKey", null);
        if (!string.IsNullOrWhiteSpace(key)) cfg.ApiKey = key.Trim();
        // The model is trimmed, and a null result is stored as "", so posting "  " clears the
        // model override.
        cfg.Model = Str("model", cfg.Model)?.Trim() ?? "";
        cfg.DashboardUrl = Str("dashboardUrl", cfg.DashboardUrl);
        cfg.SkillsApiUrl = Str("skillsApiUrl", cfg.SkillsApiUrl);
        // Clamped to 10–3600 seconds, so a posted 5 becomes 10 and 9999 becomes 3600.
        cfg.IterIntervalSeconds = Math.Clamp(Int("iterIntervalSeconds", cfg.IterIntervalSeconds), 10, 3600);
        cfg.UseVision = Bool("useVision", cfg.UseVision);
        cfg.AutoActions = Bool("autoActions", cfg.AutoActions);
        cfg.AutoResume = Bool("autoResume", cfg.AutoResume);
        cfg.AutoDecideEnabled = Bool("autoDecideEnabled", cfg.AutoDecideEnabled);
        // Clamped to 30–3600 seconds, for example 10 becomes 30.
        cfg.AutoDecideTimeoutSeconds = Math.Clamp(Int("autoDecideTimeoutSeconds", cfg.AutoDecideTimeoutSeconds), 30, 3600);
        cfg.DisableThinking = Bool("disableThinking", cfg.DisableThinking);
        // Temperature is held within 0–2, so 3.5 is stored as 2 and -1 as 0.
        cfg.Temperature = Math.Clamp(Dbl("temperature", cfg.Temperature), 0, 2);
        // Tokens are held within 256–32000, so a posted 100 becomes 256.
        cfg.MaxTokens = Math.Clamp(Int("maxTokens", cfg.MaxTokens), 256, 32000);
        // Tool rounds are held within 1–24, so 0 becomes 1.
        cfg.MaxToolRounds = Math.Clamp(Int("maxToolRounds", cfg.MaxToolRounds), 1, 24);
        cfg.PatrolPrompt = Str("patrolPrompt", cfg.PatrolPrompt);
        cfg.SystemPrompt = Str("systemPrompt", cfg.SystemPrompt);
        // A blank patrol prompt, whether posted or already stored, is reset to the built-in
        // default. This default text must match patrolPromptDefault in SettingsPayload.
        if (string.IsNullOrWhiteSpace(cfg.PatrolPrompt)) cfg.PatrolPrompt = "You are the Overseer doing a maintenance check on ONE terminal agent of the dalnolor fleet. You are given the agent's classified state plus its TUI screen (text, and a rendered screenshot if attached).\nDecide the agent's real condition and the maintenance action. Reply with STRICT JSON only, no prose, no code fence:\n{\"status\":\"working|idle|awaiting_input|broken|crashed|unknown\",\"broken_type\":\"none|need_login|usage_limit|forbidden|bad_network|server_busy|other\",\"action\":\"none|wait|send_continue|send_message|send_key|type_text|escalate\",\"action_arg\":\"\",\"note\":\"<=120 chars: what is this agent doing right now\"}\nGuidance: actively streaming/working => action none. Finished with an empty prompt => none (status idle). Never choose an approval key or arbitrary message for a command permission prompt: the host applies a narrow deterministic read-only/cancel policy. Transport/network/server-busy error banner => send_continue. A usage-limit banner whose stated reset/try-again time has already passed and the agent is just sitting idle => send_continue (the host may already have handled this deterministically before you see it). A usage-limit banner still in effect (reset time not yet reached) => escalate, since nothing can be done until it resets. Login required or anything else requiring the owner's judgment => escalate with a clear note. If a non-Claude-permission prompt is visibly waiting on a specific answer and you know the right reply, action=send_message with action_arg set to the exact text to send — keep this secondary to send_continue. If a response must be typed slowly, use action=type_text with action_arg as full text; type each char with about 100ms spacing, then submit only if no trailing newline is present.";
        // The same reset applies to the system prompt, with text that must match
        // systemPromptDefault.
        if (string.IsNullOrWhiteSpace(cfg.SystemPrompt)) cfg.SystemPrompt = "You are the Overseer of this dalnolor host — the computer owner's trusted representative running on a local, trustworthy model.\nYour duty: keep the dalnolor working agents (claude/codex/... terminal agents) healthy and productive, and execute the owner's commands on this host.\nUse your tools to inspect agents (list_agents, read_agent_tui), maintain them (send_message, send_key, run_patrol), manage the fleet (create_agent, stop_agent), and check history (read_journal).\nNever guess agent state — check with tools first. Act decisively, then report succinctly what you observed and what you did.";
        // Only tool names present in the body with a boolean value are written. Other stored
        // toggles are untouched, and names not yet stored are added.
        JsonElement tools = JsonHelper.GetPropertyOrDefault(body, "tools");
        if (tools.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty p in tools.EnumerateObject())
                if (p.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    cfg.ToolToggles[p.Name] = p.Value.ValueKind == JsonValueKind.True;
        // The patrol switch goes through ov.SetEnabled rather than a direct config write. The
        // second argument differs from the pause and resume routes, which pass true.
        JsonElement enabled = JsonHelper.GetPropertyOrDefault(body, "enabled");
        if (enabled.ValueKind is JsonValueKind.True or JsonValueKind.False)
            ov.SetEnabled(enabled.ValueKind == JsonValueKind.True, false);
        // The config is saved after every field, including the enabled switch, has been applied.
        // The response is then built from the saved state.
        cfg.Save();
        Json(ctx, 200, new { ok = true, settings = SettingsPayload(ov) });
        return true;
    }

    /// <summary>POST /api/overseer/run - fire a maintenance pass now.</summary>
    private static bool Run(HTTPCtx ctx)
    {
        // TriggerPass returns false when a pass could not be started. The response reports that as
        // alreadyRunning, still with HTTP 200.
        Overseer ov = Overseer.Default;
        bool started = ov.TriggerPass();
        Json(ctx, 200, new { ok = true, started, alreadyRunning = !started, patrolRunning = ov.PatrolRunning });
        return true;
    }

    /// <summary>GET /api/overseer/patrol-log?n=200&amp;after=PASS - patrol lifecycle events, optionally after a given pass.</summary>
    private static bool PatrolLog(HTTPCtx ctx)
    {
        // The query is parsed with the same flags as in Journal and TuiPng.
        Dictionary<string, string> q = KebabHttp.ParseQuery(ctx.Request.Query ?? "", false, true);
        // A missing or non-numeric n falls back to 200, so ?n=abc behaves like no n.
        int n = q.TryGetValue("n", out string? nStr) && int.TryParse(nStr, out int nv) ? nv : 200;
        // A missing or invalid after becomes -1, which is passed straight to PatrolLog as the "no
        // pass filter" value.
        long after = q.TryGetValue("after", out string? aStr) && long.TryParse(aStr, out long av) ? av : -1;
        Overseer ov = Overseer.Default;
        Json(ctx, 200, new
        {
            ok = true,
            patrolRunning = ov.PatrolRunning,
            patrolStartedAt = ov.PatrolStartedAt,
            patrolEndedAt = ov.PatrolEndedAt,
            currentPass = ov.CurrentPass,
            events = ov.PatrolLog(n, after),
        });
        return true;
    }

    /// <summary>POST /api/overseer/pause (enabled=false) or POST /api/overseer/resume (enabled=true) - the PATROL enable switch.</summary>
    private static bool SetEnabled(HTTPCtx ctx, bool enabled)
    {
        // Uses true as the second argument, unlike the settings route, which applies enabled with
        // false.
        Overseer ov = Overseer.Default;
        ov.SetEnabled(enabled, true);
        // Reports the stored enabled flag after the change. patrolRunning here is read from
        // IsRunning, whereas the other routes use PatrolRunning.
        Json(ctx, 200, new { ok = true, enabled = ov.Config.Enabled, patrolRunning = ov.IsRunning });
        return true;
    }

    /// <summary>GET /api/overseer/chat - the shared conversation messages and the busy flag.</summary>
    private static bool ChatGet(HTTPCtx ctx)
    {
        // Returns the shared conversation together with the busy flag, so a client can poll this
        // route and see whether a reply is still being produced.
        Overseer ov = Overseer.Default;
        Json(ctx, 200, new { ok = true, busy = ov.ChatBusy, messages = ov.ChatMessages });
        return true;
    }

    /// <summary>POST /api/overseer/chat/send {text} (or {message}) - post one user message to the Overseer chat.</summary>
    private static bool ChatSend(HTTPCtx ctx)
    {
        // Accepts either a text or a message field; text is preferred, and an empty string is used
        // when neither is present.
        JsonElement body = Parse(ctx);
        string? text = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "text"),
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "message"), ""));
        // A text made only of whitespace is rejected with 400 before anything is posted.
        if (string.IsNullOrWhiteSpace(text))
        {
            Json(ctx, 400, new { ok = false, error = "text required" });
            return true;
        }
        // Only the trimmed text is posted. The stored message object is returned so the client can
        // show it at once.
        OverseerChatMessage msg = Overseer.Default.PostUserMessage(text.Trim());
        // busy is always reported as true here rather than read back from the overseer.
        Json(ctx, 200, new { ok = true, message = msg, busy = true });
        return true;
    }

    /// <summary>POST /api/overseer/chat/clear - reset the conversation.</summary>
    private static bool ChatClear(HTTPCtx ctx)
    {
        // Clears the conversation through the overseer and always answers 200 with no payload
        // beyond ok.
        Overseer.Default.ClearChat();
        Json(ctx, 200, new { ok = true });
        return true;
    }

    /// <summary>GET /api/overseer/journal?n=200&amp;agent= - journal slice, optionally filtered by agent name.</summary>
    private static bool Journal(HTTPCtx ctx)
    {
        // Same query parsing as PatrolLog; a missing or bad n gives a 200-entry tail.
        Dictionary<string, string> q = KebabHttp.ParseQuery(ctx.Request.Query ?? "", false, true);
        int n = q.TryGetValue("n", out string? nStr) && int.TryParse(nStr, out int v) ? v : 200;
        // Without an agent parameter, null is passed and the journal is not filtered.
        string? agent = q.TryGetValue("agent", out string? a) ? a : null;
        Json(ctx, 200, new { ok = true, journal = Overseer.Default.JournalTail(n, agent) });
        return true;
    }

    /// <summary>GET /api/overseer/agents - fleet states for the maintenance agents view, plus each
    /// terminal's awaiting-input queue counts from the live shared broker and its last journal note.</summary>
    private static bool Agents(HTTPCtx ctx)
    {
        // Joins the composer plugin's fleet snapshot with the overseer journal to build one row
        // per agent.
        Overseer ov = Overseer.Default;
        // The 200-entry journal tail is fetched once and scanned for every agent, rather than
        // queried per agent.
        IReadOnlyList<OverseerJournalEntry> journal = ov.JournalTail(200, null);
        // Each snapshot row is copied field by field into a camelCase object. A field added to the
        // snapshot must also be added here before it appears in the response.
        var agents = AgentComposerPlugin.SnapshotForOverseer()
            .Select(a => new
            {
                name = a.Name,
                kind = a.Kind,
                terminalId = a.TerminalId,
                state = a.State,
                reason = a.Reason,
                awaitingOrder = a.AwaitingOrder,
                undeliverable = a.Undeliverable,
                awaitingCount = a.AwaitingCount,
                awaitingInflightCount = a.AwaitingInflightCount,
                awaitingDeadLetterCount = a.AwaitingDeadLetterCount,
                awaitingOverflowed = a.AwaitingOverflowed,
                awaitingDeadLettersPruned = a.AwaitingDeadLettersPruned,
                awaitingOldestAt = a.AwaitingOldestAt,
                awaitingTerminalIds = a.AwaitingTerminalIds,
                workdir = a.Workdir,
                lastNote = journal.LastOrDefault(j => string.Equals(j.Agent, a.Name, StringComparison.OrdinalIgnoreCase))?.Note ?? "",
            });
        // The agents sequence is lazy, so the journal lookups run while the serializer writes the
        // response.
        Json(ctx, 200, new { ok = true, agents });
        return true;
    }

    /// <summary>GET /api/overseer/tui-png?agent=NAME - a rendered PNG of the agent's TUI (dashboard thumbnail).</summary>
    private static bool TuiPng(HTTPCtx ctx)
    {
        // Needs only the agent parameter; the other parsing flags match the other query routes.
        Dictionary<string, string> q = KebabHttp.ParseQuery(ctx.Request.Query ?? "", false, true);
        // If the parameter is absent, agent stays null and the blank check below rejects it.
        q.TryGetValue("agent", out string? agent);
        // A missing or whitespace-only agent name ends with 400 before any rendering is attempted.
        if (string.IsNullOrWhiteSpace(agent)) { Json(ctx, 400, new { ok = false, error = "agent query param required" }); return true; }
        // RenderAgentPng returns null on failure and explains the reason in status.
        byte[]? png = Overseer.Default.RenderAgentPng(agent, out string status);
        // When rendering fails, the reason is sent back with 404 as JSON instead of an image.
        if (png is null) { Json(ctx, 404, new { ok = false, error = status }); return true; }
        // Raw PNG bytes are written directly; this is the only route that bypasses the Json
        // helper.
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "image/png";
        ctx.Response.Write(png, 0, png.Length);
        return true;
    }

    /// <summary>POST /api/overseer/test-api - the Overseer's API connectivity check.</summary>
    private static bool TestApi(HTTPCtx ctx)
    {
        (bool ok, string msg) = Overseer.Default.TestApi();
        // The check's own ok flag is returned with HTTP 200 whatever the outcome, so callers must
        // read ok rather than the status code.
        Json(ctx, 200, new { ok, message = msg });
        return true;
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, and any unknown or empty value falls back to
    /// BigText. For example, " Small_VL " becomes "small_vl", which maps to SmallVl, and "vision"
    /// maps to BigVl.
    /// </summary>
    private static ModelType ParseTier(string? s) => (s ?? "").Trim().ToLowerInvariant() switch
    {
        "smalltext" or "small_text" or "small" => ModelType.SmallText,
        "bigtext" or "big_text" or "big" => ModelType.BigText,
        "smallvl" or "small_vl" => ModelType.SmallVl,
        "bigvl" or "big_vl" or "vision" or "vl" => ModelType.BigVl,
        _ => ModelType.BigText,
    };

    // ---------- shared helpers ----------

    private static JsonElement Parse(HTTPCtx ctx) => KebabHttp.ParseJsonBody(ctx);

    /// <summary>
    /// Every JSON response goes through this helper: it sets the status and UTF-8 content type
    /// before writing, then sends the serialized body in one write.
    /// </summary>
    private static void Json(HTTPCtx ctx, int status, object payload)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        // Serializes with JsonOpts so public fields are included.
        byte[] b = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload, JsonOpts));
        ctx.Response.Write(b, 0, b.Length);
    }
}
