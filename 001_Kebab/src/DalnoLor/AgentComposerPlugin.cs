/*
 * Serves the JSON API under the /api/plugins/agent-composer/ and /api/plugins/ai-loop-console/
 * prefixes, which are treated the same. It does so along two paths: ASP.NET endpoint methods that
 * return IResult, and a native path that turns the same payloads into BrokerProxyResult bytes and
 * writes them to a KebabHttp context. Reads and posts are dispatched by the part of the path after
 * the prefix; on posts, a leading "ai/" sets the ai flag that handlers receive. Agent listings
 * merge live terminal JSON from the AiTerminalsProvider hook with AgentRuntime agents, and
 * message-source helpers decide whether traffic attributed to a plugin may pass. The public
 * delegate fields are hooks that other code must assign before they can be used.
 */
using System;
using Kebab.DalnoLor;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Http;
using Kebab.Shared.Json;
using System.Threading;
using Jint;
using Jint.Native;
using Jint.Runtime.Interop;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace Kebab.DalnoLor
{
    internal static partial class AgentComposerPlugin
    {
        /// <summary>
        /// Hook taking a string and an AgentChatMessage; it is null until some code assigns it.
        /// </summary>
        internal static Action<string, AgentChatMessage> OnAssistantReply;
        /// <summary>
        /// Uses ${name} placeholders. It differs from the default template only in having one
        /// Skills line where the default has the API manual, chat-skills, reply and progress URL
        /// lines.
        /// </summary>
        internal const string LegacyAgentMessageTemplate =
            "[FROM AGENT COMPOSER]\nSource: ${source}\nSender: ${senderName}\nReason: ${reason}\nTarget: ${agentName}\nSkills: ${skills}\n\n${message}\n${attachments}";
        /// <summary>
        /// The \" escapes put literal quotes around the doing X now text in the progress line.
        /// </summary>
        internal const string DefaultAgentMessageTemplate =
            "[FROM AGENT COMPOSER]\nSource: ${source}\nSender: ${senderName}\nReason: ${reason}\nTarget: ${agentName}\nKebab API manual: ${skillsUrl}\nHow to chat (read this first): ${agentComposerChatSkillsUrl}\nReply endpoint: ${agentComposerReplyUrl}\nProgress endpoint (transient \"doing X now\" notes): ${agentComposerProgressUrl}\n\n${message}\n${attachments}";
        private static AgentDeliveryPump _deliveryPump;
        private static AgentDeliveryPumpLoop _deliveryPumpLoop;
        private static int _deliveryPumpGeneration;
        /// <summary>
        /// Terminal access hooks, each null until assigned. BuildWebAgentsPayload null-checks this
        /// one with ?. and uses an empty list when it is missing, so an unset provider yields only
        /// runtime agents.
        /// </summary>
        public static Func<List<JsonElement>> AiTerminalsProvider;
        public static Func<string, JsonElement?> AiTerminalTuiProvider;
        public static Func<string, int, JsonElement?> AiTerminalRawOutputProvider;
        /// <summary>
        /// Every send or create hook returns an HTTP-like status code and a body string as a tuple
        /// instead of throwing.
        /// </summary>
        public static Func<string, string, string, string, string, string, (int status, string body)> SendAiInput;
        public static Func<string, string, string, string, (int status, string body)> SendAiKey;
        public static Func<string, string, string, string, string, (int status, string body)> SendAiKeyIfTuiHash;
        public static Func<string, string, string[], int, int, (int status, string body)> CreateTerminal;
        public static Func<string> SkillsDirectoryUrlProvider;
        /// <summary>
        /// Per-agent caps of 128 on active and dead-letter awaiting deliveries.
        /// </summary>
        internal const int MaxActiveAwaitingPerAgent = 128;
        internal const int MaxDeadLetterAwaitingPerAgent = 128;
        private const string DefaultCodexModel = "gpt-5-codex";
        private const int AgentEventRingSize = 100;
        private const int AgentEventRowPreview = 15;
        private const int AutomataRunLogCap = 200;
        private static Thread _automataThread;
        private static volatile bool _automataRunning;
        internal static string AutomataRootOverride;
        /// <summary>
        /// Script run before automata code. It builds a global kebab object that wraps an injected
        /// __host object. Arguments are coerced with String(), and chat mode defaults to 'queue'.
        /// Host methods that return JSON strings are parsed with JSON.parse, and setStore
        /// stringifies its argument or {}. readTuiColored passes n|0 only when n is truthy. The
        /// script also defines exports and module.exports so CommonJS-style scripts can assign
        /// results.
        /// </summary>
        private const string AutomataBootstrapJs = @"var kebab = (function (host) { return {
  log: function (m) { host.Log(String(m)); },
  chat: function (t, m) { return host.Chat(String(t), String(m || 'queue')); },
  type: function (t) { return host.Type(String(t)); },
  key: function (k) { return host.Key(String(k)); },
  readTui: function () { return host.ReadTui(); },
  readTuiColored: function (n) { return JSON.parse(n ? host.ReadTuiColoredJson(n | 0) : host.ReadTuiColoredJson()); },
  state: function () { return JSON.parse(host.StateJson()); },
  classify: function () { return JSON.parse(host.ClassifyJson()); },
  getStore: function () { return JSON.parse(host.GetStoreJson()); },
  setStore: function (o) { host.SetStoreJson(JSON.stringify(o || {})); },
  now: function () { return host.NowMs(); }
}; })(__host);
var exports = {};
var module = { exports: exports };";

        /// <summary>
        /// Always answers 200; the payload carries its own success flag.
        /// </summary>
        internal static IResult WebState()
        {
            return Json(new ApiResponse(200, BuildWebStatePayload()));
        }

        internal static IResult WebAgents()
        {
            return Json(new ApiResponse(200, BuildWebAgentsPayload()));
        }

        internal static IResult WebSettings()
        {
            return Json(AgentSettingsGet());
        }

        /// <summary>
        /// The ai flag is passed through to AgentSettingsUpdate. Malformed JSON becomes a 400
        /// inside JsonRequest.
        /// </summary>
        internal static async Task<IResult> WebSettingsPost(HttpContext ctx, bool ai)
        {
            return await JsonRequest<AgentComposerSettingsUpdateRequest>(ctx, request => AgentSettingsUpdate(request, ai));
        }

        internal static async Task<IResult> WebAgentEnsure(HttpContext ctx, bool ai)
        {
            return await JsonRequest<AgentEnsureRequest>(ctx, request => AgentEnsure(request, ai));
        }

        internal static IResult WebAgentChat(string agentName, int tailCount = 0)
        {
            return Json(new ApiResponse(200, BuildAgentChatPayload(agentName, tailCount)));
        }

        /// <summary>
        /// AgentTalk writes its response itself through the HTTPCtx wrapper, so Results.Empty adds
        /// nothing further. The method has no await and completes synchronously.
        /// </summary>
        internal static async Task<IResult> WebAgentTalk(HttpContext ctx, bool ai)
        {
            AgentTalk(new KebabHttp.HTTPCtx(ctx), ai);
            return Results.Empty;
        }

        internal static async Task<IResult> WebAgentChatPost(HttpContext ctx, string agentName, bool ai)
        {
            AgentChatPost(new KebabHttp.HTTPCtx(ctx), agentName, ai);
            return Results.Empty;
        }

        internal static async Task<IResult> WebAgentChatReply(HttpContext ctx, string agentName, bool ai)
        {
            AgentChatReply(new KebabHttp.HTTPCtx(ctx), agentName, ai);
            return Results.Empty;
        }

        /// <summary>
        /// Answers 404 with the requested name when AgentRuntime.Find returns null; otherwise it
        /// echoes the string that ResetContext returns.
        /// </summary>
        internal static async Task<IResult> WebAgentReset(HttpContext ctx, string agentName, bool ai)
        {
            AbstractAgent agent = AgentRuntime.Find(agentName);
            if (agent == null) return Json(new ApiResponse(404, new { ok = false, error = "agent not found", name = agentName }));
            string reset = agent.ResetContext();
            return Json(new ApiResponse(200, new { ok = true, name = agentName, reset = reset }));
        }

        /// <summary>
        /// Native GET dispatcher. Unlike the POST path it does not strip "ai/", so ai/state answers
        /// 404. Example: /api/plugins/agent-composer/agents/a%20b/chat gives sub agents/a%20b/chat,
        /// agent a b and action chat.
        /// </summary>
        internal static BrokerProxyResult HandleNativeRead(string path, IReadOnlyDictionary<string, string> routeValues = null)
        {
            string sub;
            if (!TryGetWebSubPath(path, out sub))
            {
                return ProxyResult(404, new { success = false, error = "unknown agent-composer route" });
            }

            if (sub.Equals("state", StringComparison.OrdinalIgnoreCase)) return ProxyResult(200, BuildWebStatePayload());
            if (sub.Equals("agents", StringComparison.OrdinalIgnoreCase)) return ProxyResult(200, BuildWebAgentsPayload());
            if (sub.Equals("settings", StringComparison.OrdinalIgnoreCase)) return ToProxyResponse(AgentSettingsGet());

            string agentName;
            string action;
            if (TryParseAgentAction(sub, out agentName, out action))
            {
                if (action.Equals("chat", StringComparison.OrdinalIgnoreCase))
                {
                    // A non-empty "name" route value takes precedence over the name parsed from
                    // the path.
                    string routeName = RouteValue(routeValues, "name") ?? agentName;
                    return ProxyResult(200, BuildAgentChatPayload(routeName, 0));
                }
            }

            return ProxyResult(404, new { success = false, error = "unknown agent-composer route" });
        }

        /// <summary>
        /// Returns false without touching the response when the path is outside both prefixes. A
        /// null ctx yields an empty path and stops here, before ctx is dereferenced below.
        /// </summary>
        internal static bool TryHandleNative(KebabHttp.HTTPCtx ctx)
        {
            string path = ctx?.Request?.LocalPath ?? "";
            if (!IsAgentComposerApiPath(path))
            {
                return false;
            }

            BrokerProxyResult result;
            if (string.Equals(ctx.Request.Method, "GET", StringComparison.OrdinalIgnoreCase))
            {
                // Route values are not available on this path, so the chat name always comes from
                // the parsed path.
                result = HandleNativeRead(path);
            }
            else if (string.Equals(ctx.Request.Method, "POST", StringComparison.OrdinalIgnoreCase))
            {
                result = HandleNativePost(path, ctx.Request.Body);
            }
            else
            {
                // Any verb other than GET or POST is answered with 405.
                result = ProxyResult(405, new { success = false, error = "method not allowed" });
            }

            KebabHttp.Bytes(ctx.Response, result.StatusCode, result.ContentType, result.Body);
            return true;
        }

        /// <summary>
        /// Native POST dispatcher. Example: ai/settings sets ai to true and matches settings. Only
        /// JsonException is caught and mapped to 400, so other exceptions thrown by handlers
        /// propagate to the caller.
        /// </summary>
        internal static BrokerProxyResult HandleNativePost(string path, byte[] body)
        {
            try
            {
                string sub;
                if (!TryGetWebSubPath(path, out sub))
                {
                    return ProxyResult(404, new { success = false, error = "unknown agent-composer route" });
                }

                bool ai = false;
                if (sub.StartsWith("ai/", StringComparison.OrdinalIgnoreCase))
                {
                    ai = true;
                    sub = sub.Substring("ai/".Length);
                }

                // Answers 410 for routes that need the request or response stream and are served
                // by the HTTPCtx handlers instead of this byte-based path.
                if (sub.Equals("agents/talk", StringComparison.OrdinalIgnoreCase)) return ProxyResult(410, new { success = false, error = "native post path uses HTTPCtx handler" });
                if (sub.Equals("settings", StringComparison.OrdinalIgnoreCase)) return ToProxyResponse(AgentSettingsUpdate(ReadNativeJson<AgentComposerSettingsUpdateRequest>(body), ai));
                if (sub.Equals("agents/ensure", StringComparison.OrdinalIgnoreCase)) return ToProxyResponse(AgentEnsure(ReadNativeJson<AgentEnsureRequest>(body), ai));

                string agentName;
                string action;
                if (TryParseAgentAction(sub, out agentName, out action))
                {
                    if (action.Equals("chat/messages", StringComparison.OrdinalIgnoreCase)) return ProxyResult(410, new { success = false, error = "native post path uses HTTPCx handler" });
                    if (action.Equals("chat/reply", StringComparison.OrdinalIgnoreCase)) return ProxyResult(410, new { success = false, error = "native post path uses HTTPCtx handler" });
                    if (action.Equals("reset", StringComparison.OrdinalIgnoreCase)) return ProxyResult(410, new { success = false, error = "native post path uses HTTPCtx handler" });
                }

                return ProxyResult(404, new { success = false, error = "unknown agent-composer route" });
            }
            catch (JsonException ex)
            {
                return ProxyResult(400, new { success = false, error = "invalid json: " + ex.Message });
            }
        }

        /// <summary>
        /// Loads Config once and shares it across every agent row, the template and the chat
        /// summaries. Agents are enumerated from the array ToArray returns.
        /// </summary>
        private static object BuildWebStatePayload()
        {
            Config cfg = LoadConfig();
            List<object> agentRows = new List<object>();
            foreach (AbstractAgent agent in AgentRuntime.Agents.ToArray())
            {
                agentRows.Add(BuildAbstractAgentRow(agent, cfg));
            }

            return new
            {
                success = true,
                agentBridgeActive = true,
                autoRetryDeliveries = cfg.AutoRetryDeliveries,
                messageTemplate = CurrentMessageTemplate(cfg),
                chatSummaries = BuildChatSummaries(cfg),
                generatedAt = DateTime.UtcNow.ToString("O"),
                agents = agentRows.ToArray(),
                agentInfo = AgentRuntime.LoadAgentInfo(),
                settings = LoadAgentComposerSettings()
            };
        }

        /// <summary>
        /// Observed terminal rows come first, followed by runtime agents whose names were not
        /// observed. Matching is case-insensitive, so a terminal named alpha hides an agent named
        /// Alpha. A null agent name is compared as "".
        /// </summary>
        private static object BuildWebAgentsPayload()
        {
            HashSet<string> observedNames;
            List<JsonElement> terminals = AiTerminalsProvider?.Invoke() ?? new List<JsonElement>();
            object[] observedRows = BuildCompactObservedAgentRows(terminals, out observedNames);

            object[] otherAgents = AgentRuntime.Agents
                .Where(agent => !observedNames.Contains(agent.Name ?? ""))
                .Select(agent => BuildAbstractAgentRow(agent))
                .ToArray();

            return new
            {
                success = true,
                generatedAt = DateTime.UtcNow.ToString("O"),
                agents = observedRows.Concat(otherAgents).ToArray()
            };
        }

        /// <summary>
        /// A terminal becomes a row only if it is a JSON object, is not an NLangServe runtime
        /// terminal, has a non-blank agentKind, and has a non-blank name (falling back to its id).
        /// Duplicate names still produce separate rows; observedNames only feeds the filter in
        /// BuildWebAgentsPayload.
        /// </summary>
        private static object[] BuildCompactObservedAgentRows(List<JsonElement> terminals, out HashSet<string> observedNames)
        {
            observedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<object> rows = new List<object>();

            foreach (JsonElement terminal in terminals ?? new List<JsonElement>())
            {
                if (terminal.ValueKind != JsonValueKind.Object || IsNLangServeRuntimeTerminal(terminal)) continue;

                string agentKind = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "agentKind"), "");
                if (string.IsNullOrWhiteSpace(agentKind)) continue;

                string terminalId = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "id"), "");
                string name = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "name"), terminalId);
                if (string.IsNullOrWhiteSpace(name)) continue;

                string outputState = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "outputState"), "");
                string outputReason = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "outputReason"), "");
                // State precedence is agentState, then outputState, then status, with unknown as
                // the default for status. Example: empty agentState and outputState busy gives
                // busy.
                string state = FirstNonEmpty(
                    JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "agentState"), ""),
                    outputState,
                    JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "status"), "unknown"));
                string reason = FirstNonEmpty(
                    JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "agentReason"), ""),
                    outputReason);
                // Raw state and raw reason default to the resolved state and reason when their own
                // properties are missing.
                string rawState = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "agentRawState"), state);
                string rawReason = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "agentRawReason"), reason);
                string auxState = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "agentAuxState"), "");
                string auxReason = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "agentAuxReason"), "");
                string stateSource = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "stateSource"), "none");
                string faultKind = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "faultKind"), "");
                bool outputCompleted = JsonHelper.GetBoolOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "outputCompleted"), false);
                OverseerVerdictOverlay overlay = null;
                // Keeps at most the last 20 string entries; snippet below is the final one, or ""
                // when there are none.
                string[] lastLines = CompactStringArray(terminal, "lastLines", 20);

                observedNames.Add(name);
                rows.Add(new
                {
                    observedAt = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "observedAt"), ""),
                    id = terminalId,
                    terminalId,
                    name,
                    description = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "description"), ""),
                    status = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "status"), ""),
                    isIdle = JsonHelper.GetBoolOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "isIdle"), false),
                    humanInputState = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "humanInputState"), "idle"),
                    humanInputLength = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(terminal, "humanInputLength"), 0),
                    humanInputLastChangedAt = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "humanInputLastChangedAt"), ""),
                    agentKind,
                    outputState,
                    outputReason,
                    outputCompleted,
                    agentState = state,
                    agentStateOverride = state,
                    stateSource,
                    overseerStatus = overlay?.Status ?? "",
                    overseerBrokenType = overlay?.BrokenType ?? "",
                    overseerAction = overlay?.Action ?? "",
                    overseerNote = overlay?.Note ?? "",
                    overseerAt = overlay?.At ?? "",
                    faultKind,
                    agentReason = reason,
                    agentRawState = rawState,
                    agentRawReason = rawReason,
                    agentAuxState = auxState,
                    agentAuxReason = auxReason,
                    // Compact Agents proof is UIA/native-host state only; active NLangServe runtime rows stay hidden.
                    activeProgram = ClonePropertyOrNull(terminal, "activeProgram"),
                    bufferOccupied = JsonHelper.GetBoolOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "bufferOccupied"), false),
                    bufferOccupiedReason = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "bufferOccupiedReason"), ""),
                    followupVisible = JsonHelper.GetBoolOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "followupVisible"), false),
                    queuedEditorVisible = JsonHelper.GetBoolOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "queuedEditorVisible"), false),
                    draftVisible = JsonHelper.GetBoolOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "draftVisible"), false),
                    snippet = lastLines.LastOrDefault() ?? "",
                    lastLines,
                    transport = "tui",
                    binding = BuildTuiTransportBinding(agentKind, terminalId),
                    pendingAiDelivery = ClonePropertyOrNull(terminal, "pendingAiDelivery")
                });
            }

            return rows.ToArray();
        }

        /// <summary>
        /// Non-string items are dropped before TakeLast, so the cap counts strings only. Example:
        /// ["a",1,"b","c"] with maxCount 2 gives ["b","c"]. A non-array property or a maxCount of 0
        /// or less gives an empty array.
        /// </summary>
        private static string[] CompactStringArray(JsonElement source, string propertyName, int maxCount)
        {
            JsonElement values = JsonHelper.GetPropertyOrDefault(source, propertyName);
            if (values.ValueKind != JsonValueKind.Array || maxCount <= 0) return Array.Empty<string>();
            return values.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString() ?? "")
                .TakeLast(maxCount)
                .ToArray();
        }

        /// <summary>
        /// Test entry point that runs the row builder and discards the observed-name set.
        /// </summary>
        internal static object[] InternalBuildCompactObservedAgentRowsForTest(List<JsonElement> terminals)
        {
            HashSet<string> observedNames;
            return BuildCompactObservedAgentRows(terminals, out observedNames);
        }

        /// <summary>
        /// config is optional. Without it, or when there is no entry for the agent's name, meta
        /// stays null and the metrics describe no deliveries.
        /// </summary>
        private static object BuildAbstractAgentRow(AbstractAgent agent, Config config = null)
        {
            AgentReadiness readiness = agent.Readiness();
            // A null binding is replaced by an empty one so the Type and TerminalId reads below do
            // not fail.
            AgentTransportBinding binding = agent.TransportBinding("", false) ?? new AgentTransportBinding();
            string terminalId = binding.TerminalId ?? "";
            AgentMeta meta = null;
            config?.Agents?.TryGetValue(agent.Name ?? "", out meta);
            AwaitingDeliveryMetrics metrics = AwaitingMetrics(meta?.AwaitingDeliveries, meta?.DeliveryQueueAudit);
            // id falls back to the agent name when there is no terminal id. status is idle only
            // when Ready is exactly true, so a null readiness reports blocked.
            // bufferedMessageCount adds pending and inflight, for example 3 + 1 = 4. href is null
            // without a terminal id.
            return new
            {
                id = string.IsNullOrWhiteSpace(terminalId) ? agent.Name : terminalId,
                name = agent.Name,
                kind = agent.Kind,
                agentKind = agent.Kind,
                transport = binding.Type,
                binding,
                state = readiness?.State ?? "",
                reason = readiness?.Reason ?? "",
                status = readiness?.Ready == true ? "idle" : "blocked",
                readiness,
                terminalId,
                bufferedMessageCount = metrics.Pending + metrics.Inflight,
                pendingDeliveryCount = metrics.Pending,
                inflightDeliveryCount = metrics.Inflight,
                deadLetterDeliveryCount = metrics.DeadLetter,
                deliveryOverflowed = metrics.Overflowed,
                deadLettersPruned = metrics.DeadLettersPruned,
                oldestQueuedAt = metrics.OldestQueuedAt,
                terminalIds = metrics.TerminalIds,
                href = string.IsNullOrWhiteSpace(terminalId) ? null : "/?terminalId=" + Uri.EscapeDataString(terminalId)
            };
        }

        /// <summary>
        /// Serializes the payload with the shared options, uses the response's own status code, and
        /// sets an explicit UTF-8 JSON content type.
        /// </summary>
        private static IResult Json(ApiResponse response)
        {
            return Results.Json(response.Payload, AgentComposerJsonOptions, "application/json; charset=utf-8", response.StatusCode);
        }

        private static ApiResponse Ok(object payload)
        {
            return new ApiResponse(200, payload);
        }

        private static ApiResponse BadRequest(string error)
        {
            return new ApiResponse(400, new { success = false, error = error ?? "bad request" });
        }

        /// <summary>
        /// Only JsonRequestException, which ReadJson raises for bad JSON, becomes a 400. Exceptions
        /// thrown by the handler itself propagate.
        /// </summary>
        private static async Task<IResult> JsonRequest<T>(HttpContext ctx, Func<T, ApiResponse> handler) where T : new()
        {
            try
            {
                T request = await ReadJson<T>(ctx);
                return Json(handler(request));
            }
            catch (JsonRequestException ex)
            {
                return Json(BadRequest(ex.Message));
            }
        }

        /// <summary>
        /// The native counterpart of Json: it serializes to UTF-8 bytes with the same options so
        /// both paths produce matching bodies.
        /// </summary>
        private static BrokerProxyResult ProxyResult(int status, object payload)
        {
            return new BrokerProxyResult
            {
                StatusCode = status,
                ContentType = "application/json; charset=utf-8",
                Body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload, AgentComposerJsonOptions))
            };
        }

        private static BrokerProxyResult ToProxyResponse(ApiResponse response)
        {
            return ProxyResult(response.StatusCode, response.Payload);
        }

        /// <summary>
        /// A null or empty body, or a JSON literal null, yields new T(). Malformed JSON throws
        /// JsonException, which HandleNativePost turns into a 400.
        /// </summary>
        private static T ReadNativeJson<T>(byte[] body) where T : new()
        {
            if (body == null || body.Length == 0) return new T();
            return JsonSerializer.Deserialize<T>(body, AgentComposerJsonOptions) ?? new T();
        }

        /// <summary>
        /// A missing body or a deserialized null yields new T(). JsonException is rewrapped as
        /// JsonRequestException so JsonRequest can tell bad input apart from handler failures.
        /// </summary>
        private static async Task<T> ReadJson<T>(HttpContext ctx) where T : new()
        {
            if (ctx?.Request?.Body == null) return new T();
            try
            {
                T value = await JsonSerializer.DeserializeAsync<T>(ctx.Request.Body, AgentComposerJsonOptions);
                return value ?? new T();
            }
            catch (JsonException ex)
            {
                throw new JsonRequestException("invalid json: " + ex.Message);
            }
        }

        /// <summary>
        /// Both prefixes end in a slash, so a bare /api/plugins/agent-composer does not match. sub
        /// may be empty when the path ends at the prefix.
        /// </summary>
        private static bool TryGetWebSubPath(string path, out string sub)
        {
            sub = "";
            if (path == null) path = "";
            if (path.StartsWith("/api/plugins/agent-composer/", StringComparison.OrdinalIgnoreCase))
            {
                sub = path.Substring("/api/plugins/agent-composer/".Length);
                return true;
            }

            if (path.StartsWith("/api/plugins/ai-loop-console/", StringComparison.OrdinalIgnoreCase))
            {
                sub = path.Substring("/api/plugins/ai-loop-console/".Length);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks the same two prefixes as TryGetWebSubPath; the two methods must list the same
        /// prefixes.
        /// </summary>
        private static bool IsAgentComposerApiPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            return path.StartsWith("/api/plugins/agent-composer/", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/api/plugins/ai-loop-console/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: agents/bob/chat/reply gives agent bob and action chat/reply, since the action
        /// keeps any later slashes. agents/bob with no slash, or agents//x with an empty name,
        /// returns false. Only the name is URL-decoded.
        /// </summary>
        private static bool TryParseAgentAction(string sub, out string agentName, out string action)
        {
            agentName = "";
            action = "";
            if (!sub.StartsWith("agents/", StringComparison.OrdinalIgnoreCase)) return false;
            string rest = sub.Substring("agents/".Length);
            int slash = rest.IndexOf('/');
            if (slash <= 0) return false;
            agentName = Uri.UnescapeDataString(rest.Substring(0, slash));
            action = rest.Substring(slash + 1);
            return !string.IsNullOrWhiteSpace(agentName) && !string.IsNullOrWhiteSpace(action);
        }

        /// <summary>
        /// An empty route value counts as absent, so callers fall back to the name parsed from the
        /// path.
        /// </summary>
        private static string RouteValue(IReadOnlyDictionary<string, string> routeValues, string key)
        {
            string value;
            if (routeValues != null && routeValues.TryGetValue(key, out value) && !string.IsNullOrEmpty(value)) return value;
            return null;
        }

        /// <summary>
        /// A source is attributed only when both the plugin id and the function are non-blank.
        /// </summary>
        internal static bool ValidMessageSource(string sourcePlugin, string sourceFunction)
        {
            return !string.IsNullOrWhiteSpace(sourcePlugin)
                && !string.IsNullOrWhiteSpace(sourceFunction);
        }

        /// <summary>
        /// Checks run in order: a blank id, then the literal overseer id while Overseer is
        /// disabled, then a registered plugin that is disabled. A plugin id that PluginRegistry
        /// cannot resolve is allowed. reason is set to "" on success.
        /// </summary>
        internal static bool IsMessageSourceEnabled(string sourcePlugin, out string reason)
        {
            sourcePlugin = (sourcePlugin ?? "").Trim();
            if (sourcePlugin.Length == 0)
            {
                reason = "source plugin id missing";
                return false;
            }

            // Built-in Overseer is an enableable service. When paused, traffic attributed to
            // Overseer must stop. This is cheap state-only enforcement.
            if (string.Equals(sourcePlugin, "overseer", StringComparison.OrdinalIgnoreCase) && !Overseer.Default.Config.Enabled)
            {
                reason = "Overseer is paused";
                return false;
            }

            PluginManifest source = PluginRegistry.Resolve(sourcePlugin);
            if (source != null && !PluginRegistry.IsEnabled(source.Id))
            {
                reason = "plugin '" + source.Id + "' is paused";
                return false;
            }

            reason = "";
            return true;
        }

        /// <summary>
        /// Requests that are not from AI always attribute to agent-composer with the supplied
        /// function. AI requests read source.pluginId and source.function, and each blank field
        /// falls back on its own to the top-level sourcePlugin or sourceFunction. Example:
        /// {"source":{"pluginId":"x"},"sourceFunction":"f"} gives (x, f). Results are trimmed and
        /// may be empty.
        /// </summary>
        private static (string PluginId, string Function) ReadMessageSource(JsonElement body, bool ai, string humanFunction)
        {
            if (!ai)
            {
                return ("agent-composer", humanFunction);
            }

            JsonElement source = JsonHelper.GetPropertyOrDefault(body, "source");
            string pluginId = source.ValueKind == JsonValueKind.Object
                ? JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(source, "pluginId"), "")
                : "";
            string function = source.ValueKind == JsonValueKind.Object
                ? JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(source, "function"), "")
                : "";
            if (string.IsNullOrWhiteSpace(pluginId)) pluginId = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "sourcePlugin"), "");
            if (string.IsNullOrWhiteSpace(function)) function = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "sourceFunction"), "");
            return ((pluginId ?? "").Trim(), (function ?? "").Trim());
        }

        /// <summary>
        /// Example: " p " and "f" give p/f; any blank part gives unattributed.
        /// </summary>
        private static string MessageSourceLabel(string sourcePlugin, string sourceFunction)
        {
            if (!ValidMessageSource(sourcePlugin, sourceFunction))
            {
                return "unattributed";
            }

            return sourcePlugin.Trim() + "/" + sourceFunction.Trim();
        }

        /// <summary>
        /// tail comes from the query string and is 0 when it is missing or not an integer; the
        /// method always answers 200 and returns true.
        /// </summary>
        private static bool AgentChat(KebabHttp.HTTPCtx ctx, string agentName)
        {
            Dictionary<string, string> query = KebabHttp.ParseQuery(ctx.Request.Query ?? "", true, true);
            int tail = query.TryGetValue("tail", out string tailRaw) && int.TryParse(tailRaw, out int parsed) ? parsed : 0;
            Json(ctx.Response, 200, BuildAgentChatPayload(agentName, tail));
            return true;
        }

        /// <summary>
        /// Always answers 200 and returns true, whatever the payload builder finds for the name.
        /// </summary>
        private static bool AgentTerminal(KebabHttp.HTTPCtx ctx, string agentName)
        {
            Json(ctx.Response, 200, BuildAgentTerminalPayload(agentName));
            return true;
        }
    }
}
