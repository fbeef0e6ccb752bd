/*
 * Supervises terminal-backed agents in the background: a loop thread calls RunOnce about every
 * IterIntervalSeconds (never less than 10). RunOnce snapshots the agents, reads each terminal
 * screen, and settles some cases by fixed rules: moving "working" screens, Claude permission
 * prompts, and usage limits whose reset time has passed. Everything else goes to an
 * OpenAI-compatible chat endpoint for a JSON verdict, whose action may then be carried out. A
 * separate chat thread answers owner messages with the same endpoint, letting the model call the
 * registered tools. Patrol events, journal, chat and per-agent state each live under their own
 * lock, are trimmed to a one-day window, and are written to files in the overseer directory that
 * the constructor reloads. Escalations wait until the owner replies or a timeout lets the model
 * decide.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Kebab.Shared;
using Kebab.Shared.Json;
using Kebab.Shared.AgentTui;
using Jint;
namespace Kebab.DalnoLor;

/// <summary>
/// dalnolor Overseer: patrols terminal agents, keeps an activity journal,
/// runs in the background. LLM calls go through owner-configured OpenAI-compatible endpoints.
/// </summary>
public sealed class Overseer
{
    /// <summary>
    /// Invoked only by the stop_agent tool with (terminalId, Config.Name, reason text); when no
    /// hook is assigned that tool reports "[kill hook missing]" instead of stopping anything.
    /// </summary>
    public static Func<string, string, string, (int Status, string Detail)>? KillTerminalHook;

    /// <summary>
    /// Shared instance built on first access; Lazy&lt;T&gt; in its default mode builds it once even
    /// if several threads ask at the same moment.
    /// </summary>
    public static Overseer Default => _default.Value;
    private static readonly Lazy<Overseer> _default = new(() => new Overseer());

    /// <summary>
    /// IncludeFields lets the field-based record types round-trip through the JSON files;
    /// case-insensitive names let reads match whatever casing the files were written with.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { IncludeFields = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// One client for every request here, so the four-minute timeout covers model listing, chat
    /// completions and the skills call alike.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(4) };
    /// <summary>
    /// Window used for the patrol log, journal and chat: entries older than one day are dropped on
    /// every append and on reload.
    /// </summary>
    private static readonly TimeSpan DebugLogRetention = TimeSpan.FromDays(1);

    public readonly OverseerConfig Config;
    private Thread? _loop;
    private Thread? _chatWorker;
    private volatile bool _running;
    private volatile bool _chatBusy;     // LLM answering a chat message
    private volatile bool _patrolRunning; // patrol pass in progress
    /// <summary>
    /// 0/1 flag flipped with Interlocked in RunOnce; it is the real guard against overlapping
    /// passes from the loop thread, TriggerPass and the run_patrol tool.
    /// </summary>
    private int _passActive;
    private long _patrolSeq;             // monotonically increasing id per patrol debug event
    private long _patrolPass;            // current/most-recent patrol pass number
    // Cross-restart resume: the agents present at shutdown, snapshotted by dalnolor-state.json.
    private Dictionary<string, DalnoLorAgentState>? _previousRunState;
    /// <summary>
    /// Set at the start of ResumeCheckOnce, so the resume check runs once per process even if it
    /// throws.
    /// </summary>
    private bool _resumeChecked;
    private volatile bool _promptToolMode; // true once the backend rejected native tool_choice; fall back to prompt-based tools
    public bool ChatBusy => _chatBusy;
    public bool PatrolRunning => _patrolRunning;
    /// <summary>
    /// Read under the same lock that writes it, because reads of a 64-bit field are not guaranteed
    /// atomic in C#.
    /// </summary>
    public long CurrentPass { get { lock (_patrolGate) return _patrolPass; } }
    public bool IsRunning => _running;
    public IReadOnlyList<OverseerTool> Tools => _tools;
    /// <summary>
    /// Replaced as a whole at the end of each completed pass; an overlapping RunOnce call returns
    /// this list unchanged.
    /// </summary>
    public List<OverseerReport> LastReports = new();
    public string LastRunAt = "";
    /// <summary>
    /// Overwritten by the loop, model discovery and escalation checks; discovery clears it only
    /// when the text it holds came from discovery.
    /// </summary>
    public string LastError = "";
    public string PatrolStartedAt = "", PatrolEndedAt = "";

    /// <summary>
    /// Wakes the chat worker as soon as a message is posted; the worker also polls every five
    /// seconds without it.
    /// </summary>
    private readonly AutoResetEvent _chatSignal = new(false);
    /// <summary>
    /// Each lock guards one collection: chat list, journal ring, agent state, patrol log and
    /// counters, and the permission-key history.
    /// </summary>
    private readonly object _chatGate = new(), _journalGate = new(), _stateGate = new(), _patrolGate = new(), _permissionGate = new();
    private readonly List<OverseerChatMessage> _chat = new();
    private readonly List<OverseerJournalEntry> _journalRing = new();
    private readonly List<OverseerPatrolEvent> _patrolLog = new();

    // Overseer's long-term per-agent state, persisted to dalnolor-state.json and
    // seeded from _previousRunState on load.
    private Dictionary<string, DalnoLorAgentState> _agentState = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last (note, state) journaled per agent, read by JournalIfChanged to skip repeats; it is
    /// touched only inside a patrol pass, and _passActive keeps passes from overlapping.
    /// </summary>
    private readonly Dictionary<string, (string Note, string State)> _lastJournaled = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per agent (name, or name@terminalId), the hash of the screen tail and how many passes in a
    /// row it stayed the same. string.GetHashCode differs between processes, so these values only
    /// mean something in memory.
    /// </summary>
    private readonly Dictionary<string, (int Hash, int Stuck)> _tailTrack = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed terminalId@key: the screen hash and time of the last deterministic key, used to
    /// suppress the same key on the same screen within 30 seconds.
    /// </summary>
    private readonly Dictionary<string, (int Hash, DateTime When)> _permissionActions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Agent name to the usage-limit reset time for which "continue" was already sent, so each
    /// reset time triggers at most one automatic resume.
    /// </summary>
    private readonly Dictionary<string, DateTime> _usageLimitResumeSent = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _usageLimitGate = new();
    // Escalations deferred for the "Decide to choose for user" timer; cleared
    // whenever the owner replies in the chat.
    private readonly Dictionary<string, (string Note, string Kind, string TerminalId, DateTime At)> _pendingEscalations = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _escalationGate = new();
    /// <summary>
    /// Filled once by BuildTools; which tools the model sees is decided per call by ToolEnabled.
    /// </summary>
    private readonly List<OverseerTool> _tools = new();
    /// <summary>
    /// Model id discovered from /models when none is configured, reused for ten minutes from
    /// _modelResolvedAt.
    /// </summary>
    private string _resolvedModel = "";
    private DateTime _modelResolvedAt = DateTime.MinValue;
    /// <summary>
    /// Ids of user chat messages already covered by an answer; read and written only under
    /// _chatGate.
    /// </summary>
    private readonly HashSet<string> _answered = new(StringComparer.Ordinal);

    /// <summary>
    /// Loads the saved config when none is passed, registers the tools, then reloads persisted logs
    /// and state; no thread starts until Start.
    /// </summary>
    public Overseer(OverseerConfig? config = null)
    {
        Config = config ?? OverseerConfig.Load();
        BuildTools();
        LoadPersisted();
    }

    /// <summary>
    /// The fully qualified name is needed because the instance field Config hides the Config type
    /// inside this class. The directory is created on every call so later file writes do not fail
    /// on a missing folder.
    /// </summary>
    private static string OverseerDir()
    {
        var d = Path.Combine(global::Kebab.DalnoLor.Config.DataDir, "overseer");
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// Round-trip ISO 8601 in UTC; IsWithinDebugLogWindow parses these stamps back when ageing
    /// entries out.
    /// </summary>
    private static string NowIso() => DateTime.UtcNow.ToString("O");

    /// <summary>
    /// Appended to every system prompt so the model can compare reset, retry and cooldown times on
    /// screen against both local time with its offset and UTC.
    /// </summary>
    private static string CurrentTimePrompt()
    {
        var now = DateTimeOffset.Now;
        var utc = now.UtcDateTime;
        return $"Current time: {now:yyyy-MM-dd HH:mm:ss zzz} ({TimeZoneInfo.Local.Id}). UTC time: {utc:yyyy-MM-dd HH:mm:ss}Z. Use this clock when evaluating reset, retry, cooldown, and scheduled times.";
    }

    /// <summary>
    /// A null prompt yields just the clock line; trailing whitespace is trimmed so exactly one
    /// newline separates the two.
    /// </summary>
    private static string PromptWithCurrentTime(string? prompt) =>
        (prompt ?? "").TrimEnd() + "\n" + CurrentTimePrompt();

    /// <summary>
    /// Blank stamps count as outside the window and get dropped. Unparseable stamps count as
    /// inside, so they are never aged out. Example: with a cutoff of now minus one day, an entry
    /// stamped 25 hours ago returns false.
    /// </summary>
    private static bool IsWithinDebugLogWindow(string? at, DateTime cutoffUtc)
    {
        if (string.IsNullOrWhiteSpace(at)) return false;
        if (!DateTimeOffset.TryParse(at, out var parsed)) return true;
        return parsed.UtcDateTime >= cutoffUtc;
    }

    /// <summary>
    /// A null or short string is returned as is (null becomes ""); longer text keeps n characters
    /// plus an ellipsis, so the result can be n+1 long. Example: Cut("abcdef", 3) gives "abc…".
    /// </summary>
    private static string Cut(string? s, int n) => string.IsNullOrEmpty(s) || s.Length <= n ? s ?? "" : s[..n] + "…";

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 screen text; passed with a conditional key press to
    /// identify the exact screen the decision was made on.
    /// </summary>
    private static string TuiSnapshotHash(string? tui) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(tui ?? ""))).ToLowerInvariant();

    // Strip reasoning traces: tolerant handling of <think> blocks, handling missing opening tags (common for local models).
    internal static string StripThink(string? text)
    {
        var t = text ?? "";
        // Uses the last closing tag, so several reasoning blocks are all removed:
        // "<think>a</think>x<think>b</think> ok" yields "ok".
        var idx = t.LastIndexOf("</think>", StringComparison.OrdinalIgnoreCase);
        if (idx >= 0) return t[(idx + "</think>".Length)..].Trim();
        // An opening tag at position 0 with no closing tag means the reply is still all reasoning,
        // so nothing usable is returned; otherwise the whole text is kept.
        if (t.IndexOf("<think>", StringComparison.OrdinalIgnoreCase) == 0) return "";
        return t.Trim();
    }

    /// <summary>
    /// Returns the reasoning text for the thinking log: everything before the last closing tag,
    /// minus any first opening tag. "x&lt;think&gt;a&lt;/think&gt;b" gives "a"; with no closing tag
    /// it gives "".
    /// </summary>
    private static string ExtractThink(string? text)
    {
        var t = text ?? "";
        var idx = t.LastIndexOf("</think>", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return "";
        var before = t[..idx];
        var openIdx = before.IndexOf("<think>", StringComparison.OrdinalIgnoreCase);
        if (openIdx >= 0) before = before[(openIdx + "<think>".Length)..];
        return before.Trim();
    }

    /// <summary>Start the background maintenance loop if enabled and wire AI agent reactivity.</summary>
    public void Start()
    {
        // The delivery pump, agent hooks and chat worker are set up on every call, even when the
        // overseer is disabled, so chat and agent decisions work without the patrol loop.
        AgentComposerPlugin.StartDeliveryPump();
        // Wire the AI agent decision handler, event notifier and chat worker.
        AbstractTUIAgent.DecisionHandler = agent => { try { return DecideForAgent(agent); } catch { return ""; } };
        AbstractTUIAgent.HumanNotifier = (agent, reason, info) =>
        {
            try { AppendEvent($"agent `{agent?.Name}` stopped ({reason}){(string.IsNullOrWhiteSpace(info) ? "" : ": " + Cut(info, 200))}"); }
            catch { }
        };
        EnsureChatWorker();
        // Only the patrol loop and the runtime maintainer depend on Enabled; the _running check
        // keeps a second Start from spawning another loop thread.
        if (!Config.Enabled) return;
        AgentRuntime.StartMaintainer();
        if (_running) return;
        _running = true;
        _loop = new Thread(() =>
        {
            while (_running)
            {
                // The resume check runs on the loop thread before the first pass, so its 15-second
                // wait delays that pass.
                try { if (!_resumeChecked) ResumeCheckOnce(); } catch { }
                try { RunOnce(false); }
                catch (Exception ex) { LastError = ex.Message; }
                // Sleeps at least ten seconds: an interval of 5 waits 10, an interval of 30 waits
                // 30.
                Thread.Sleep(TimeSpan.FromSeconds(Math.Max(10, Config.IterIntervalSeconds)));
            }
        }) { IsBackground = true, Name = "overseer" };
        _loop.Start();
    }

    /// <summary>
    /// Only clears the flag; the loop leaves after its current sleep, and the chat worker and hooks
    /// stay active.
    /// </summary>
    public void Stop() => _running = false;

    /// <summary>
    /// Starts or stops the loop first and saves the config afterwards when asked to persist.
    /// </summary>
    public void SetEnabled(bool enabled, bool persist = true)
    {
        Config.Enabled = enabled;
        if (enabled) Start(); else Stop();
        if (persist) Config.Save();
    }

    // ===== LLM / tools =====

    public string ResolveModel()
    {
        if (!string.IsNullOrWhiteSpace(Config.Model)) return Config.Model;
        if (!string.IsNullOrWhiteSpace(_resolvedModel) && DateTime.UtcNow - _modelResolvedAt < TimeSpan.FromMinutes(10))
            return _resolvedModel;
        try
        {
            // Trimming the trailing slash lets base URLs be configured with or without one.
            using var modelReq = new HttpRequestMessage(HttpMethod.Get, Config.ApiBaseUrl.TrimEnd('/') + "/models");
            if (!string.IsNullOrWhiteSpace(Config.ApiKey))
                modelReq.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Config.ApiKey);
            // The status code is not checked here; an error body that is not JSON throws and lands
            // in LastError.
            using var resp = Http.Send(modelReq, HttpCompletionOption.ResponseHeadersRead);
            using var doc = JsonDocument.Parse(resp.Content.ReadAsStream());
            var data = doc.RootElement.GetPropertyOrDefault("data");
            if (data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0)
            {
                _resolvedModel = data[0].GetPropertyOrDefault("id").GetStringOrDefault("") ?? "";
                _modelResolvedAt = DateTime.UtcNow;
                if (_resolvedModel.Length > 0 && LastError.StartsWith("model discovery:", StringComparison.Ordinal))
                    LastError = "";
            }
        }
        catch (Exception ex) { LastError = "model discovery: " + ex.Message; }
        return _resolvedModel;
    }

    /// <summary>
    /// Like discovery, but reports the HTTP status with up to 300 characters of body on failure,
    /// and lists every model id on success.
    /// </summary>
    public (bool Ok, string Text) TestApi()
    {
        try
        {
            using var testReq = new HttpRequestMessage(HttpMethod.Get, Config.ApiBaseUrl.TrimEnd('/') + "/models");
            if (!string.IsNullOrWhiteSpace(Config.ApiKey))
                testReq.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Config.ApiKey);
            using var resp = Http.Send(testReq, HttpCompletionOption.ResponseHeadersRead);
            var text = new StreamReader(resp.Content.ReadAsStream(), Encoding.UTF8).ReadToEnd();
            if (!resp.IsSuccessStatusCode) return (false, $"HTTP {(int)resp.StatusCode}: {Cut(text, 300)}");
            using var doc = JsonDocument.Parse(text);
            var names = new List<string>();
            var data = doc.RootElement.GetPropertyOrDefault("data");
            if (data.ValueKind == JsonValueKind.Array)
                foreach (var m in data.EnumerateArray()) names.Add(m.GetPropertyOrDefault("id").GetStringOrDefault(""));
            return (true, "models: " + string.Join(", ", names));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>Run a chat completion with the overseer model; handles tool calls when useTools.</summary>
    private LLMResponse Chat(JsonArray messages, bool useTools, List<string>? toolLog = null, List<string>? thinkLog = null)
    {
        var model = ResolveModel();
        if (string.IsNullOrWhiteSpace(model))
            return new LLMResponse { Ok = false, Error = "overseer model unavailable (endpoint down? set model in settings)" };

        // Tool toggles are evaluated on every call, so a toggle change applies to the next message
        // without rebuilding anything.
        var enabled = useTools ? _tools.Where(ToolEnabled).ToList() : new List<OverseerTool>();

        // Once a backend has refused native tool choice, prompt mode stays on for the rest of the
        // process.
        if (enabled.Count > 0 && _promptToolMode)
            return ChatPromptTools(model, messages, enabled, toolLog);

        for (int round = 0; round < Math.Max(1, Config.MaxToolRounds); round++)
        {
            // Parameters are deep-cloned because a JsonNode can have only one parent and the
            // schema objects are reused on every round.
            JsonArray? toolsJson = enabled.Count == 0 ? null : new JsonArray(enabled.Select(t => (JsonNode)new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = t.Name,
                    ["description"] = t.Description,
                    ["parameters"] = t.Parameters?.DeepClone() ?? new JsonObject()
                }
            }).ToArray());

            // The messages are cloned for the same single-parent reason: RawComplete attaches the
            // array to the request body.
            var (ok, err, root) = RawComplete(model, messages.DeepClone().AsArray(), toolsJson);
            if (!ok)
            {
                // Only an error mentioning "tool choice" switches modes; the same messages are
                // then retried with prompt-based tools.
                if (enabled.Count > 0 && err.Contains("tool choice", StringComparison.OrdinalIgnoreCase))
                {
                    _promptToolMode = true;
                    return ChatPromptTools(model, messages, enabled, toolLog);
                }
                return new LLMResponse { Ok = false, Error = err };
            }

            var choices = root.GetPropertyOrDefault("choices");
            if (choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
                return new LLMResponse { Ok = false, Error = "no choices" };
            var msg = choices[0].GetPropertyOrDefault("message");
            var finish = choices[0].GetPropertyOrDefault("finish_reason").GetStringOrDefault("");
            var toolCalls = msg.GetPropertyOrDefault("tool_calls");

            if (enabled.Count > 0 && toolCalls.ValueKind == JsonValueKind.Array && toolCalls.GetArrayLength() > 0)
            {
                // The assistant message with its tool_calls must precede the tool messages, whose
                // tool_call_id values refer to it.
                messages.Add(JsonNode.Parse(msg.GetRawText()));
                foreach (var call in toolCalls.EnumerateArray())
                {
                    var fn = call.GetPropertyOrDefault("function");
                    var name = fn.GetPropertyOrDefault("name").GetStringOrDefault("");
                    var argsRaw = fn.GetPropertyOrDefault("arguments").GetStringOrDefault("{}");
                    var result = RunTool(enabled, name, argsRaw);
                    toolLog?.Add($"{name}({Cut(argsRaw, 160)}) → {Cut(result, 220)}");
                    messages.Add(new JsonObject
                    {
                        ["role"] = "tool",
                        ["tool_call_id"] = call.GetPropertyOrDefault("id").GetStringOrDefault(""),
                        ["name"] = name,
                        ["content"] = result
                    });
                }
                continue;
            }

            // Reasoning is moved to thinkLog and stripped from Text, so callers parse only the
            // final answer.
            var content = msg.GetPropertyOrDefault("content").GetStringOrDefault("") ?? "";
            var think = ExtractThink(content);
            if (thinkLog != null && think.Length > 0) thinkLog.Add(think);
            var resp = new LLMResponse { Ok = true, Text = StripThink(content), FinishReason = finish };
            if (toolLog != null) resp.ToolCallsExecuted.AddRange(toolLog);
            return resp;
        }
        return new LLMResponse { Ok = false, Error = "tool-call loop exceeded max rounds" };
    }

    // ===== prompt-mode tool calling (fallback when the backend rejects native tool_choice) =====

    private (bool Ok, string Err, JsonElement Root) RawComplete(string model, JsonArray messages, JsonArray? toolsJson)
    {
        var body = new JsonObject
        {
            ["model"] = model,
            ["messages"] = messages,
            ["temperature"] = Config.Temperature,
            ["max_tokens"] = Math.Max(256, Config.MaxTokens)
        };
        if (toolsJson != null) body["tools"] = toolsJson;
        if (Config.DisableThinking)
            body["chat_template_kwargs"] = new JsonObject { ["enable_thinking"] = false };
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Config.ApiBaseUrl.TrimEnd('/') + "/chat/completions");
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            if (!string.IsNullOrWhiteSpace(Config.ApiKey))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Config.ApiKey);
            using var resp = Http.Send(req, HttpCompletionOption.ResponseHeadersRead);
            var respText = new StreamReader(resp.Content.ReadAsStream(), Encoding.UTF8).ReadToEnd();
            if (!resp.IsSuccessStatusCode)
                return (false, $"HTTP {(int)resp.StatusCode}: {Cut(respText, 400)}", default);
            using var doc = JsonDocument.Parse(respText);
            // Clone detaches the root from the JsonDocument, which is disposed when this method
            // returns.
            return (true, "", doc.RootElement.Clone());
        }
        catch (Exception ex) { return (false, ex.Message, default); }
    }

    /// <summary>Describe the tools the model can call when tool calls are run in prompt mode. <c>schema</c> = full JSON schema;
    /// false = compact one-liner per tool.</summary>
    public string ToolInstructionBlock(bool schema = true)
    {
        var list = _tools.Where(ToolEnabled).ToList();
        var lines = string.Join("\n", list.Select(t => schema
            ? $"- {t.Name}: {t.Description} | args schema: {t.Parameters?.ToJsonString() ?? "{}"}"
            : $"- {t.Name}: {t.Description}"));
        return
            "[TOOLS]\nYou can use these tools:\n" + lines +
            "\nTo call a tool, reply with ONLY one JSON object and nothing else (no prose, no code fence): {\"tool\":\"<name>\",\"args\":{...}}" +
            "\nAfter each tool result you may call another tool the same way, or answer the user with normal text (never wrap a final answer in the tool JSON format).";
    }

    /// <summary>
    /// Works on a copy, so unlike the native path the caller's messages are left unchanged. Each
    /// round the reply is checked for a bare tool-call JSON object. If it is one, the tool runs,
    /// and the reply plus a user message carrying the result are appended. Otherwise the reply is
    /// the answer. It uses the same round cap as Chat.
    /// </summary>
    private LLMResponse ChatPromptTools(string model, JsonArray messages, List<OverseerTool> tools, List<string>? toolLog)
    {
        var msgs = new JsonArray(messages.Select(n => n?.DeepClone()!).ToArray());
        // Inject (or append to) the system message.
        var block = "\n\n" + ToolInstructionBlock(true);
        // The tool instructions are added to an existing leading system message, or become a new
        // first system message.
        if (msgs.Count > 0 && msgs[0] is JsonObject sys && sys["role"]?.GetValue<string>() == "system")
            sys["content"] = sys["content"]?.GetValue<string>() + block;
        else
            msgs.Insert(0, new JsonObject { ["role"] = "system", ["content"] = block.TrimStart() });

        for (int round = 0; round < Math.Max(1, Config.MaxToolRounds); round++)
        {
            // A fresh deep copy each round, since a node can belong to only one request body.
            var (ok, err, root) = RawComplete(model, new JsonArray(msgs.Select(n => n?.DeepClone()!).ToArray()), null);
            if (!ok) return new LLMResponse { Ok = false, Error = err };
            var choices = root.GetPropertyOrDefault("choices");
            if (choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
                return new LLMResponse { Ok = false, Error = "no choices" };
            var content = StripThink(choices[0].GetPropertyOrDefault("message").GetPropertyOrDefault("content").GetStringOrDefault("") ?? "");
            var (isTool, name, args) = TryParseToolCall(content);
            if (!isTool)
            {
                var resp = new LLMResponse { Ok = true, Text = content,
                    FinishReason = choices[0].GetPropertyOrDefault("finish_reason").GetStringOrDefault("") };
                if (toolLog != null) resp.ToolCallsExecuted.AddRange(toolLog);
                return resp;
            }
            var result = RunTool(tools, name, args);
            toolLog?.Add($"{name}({Cut(args, 160)}) → {Cut(result, 220)}");
            msgs.Add(new JsonObject { ["role"] = "assistant", ["content"] = content });
            msgs.Add(new JsonObject { ["role"] = "user", ["content"] = $"[tool result: {name}]\n{result}\n\nContinue: call another tool if needed, or answer the user now in plain text." });
        }
        return new LLMResponse { Ok = false, Error = "tool-call loop exceeded max rounds" };
    }

    /// <summary>Parse pure-JSON tool call output; rejects replies with meaningful surrounding prose.</summary>
    private static (bool IsTool, string ToolName, string ArgsJson) TryParseToolCall(string? text)
    {
        try
        {
            var t = StripThink(text);
            // Strips backticks and whitespace from both ends; a language tag such as "json" after
            // the fence only shifts the first brace a few characters.
            if (t.StartsWith("```")) t = t.Trim('`', '\n', '\r', ' ');
            var first = t.IndexOf('{');
            var last = t.LastIndexOf('}');
            if (first < 0 || last <= first) return (false, "", "");
            // Anchored detection only: the JSON object must be (near) the whole reply.
            if (first > 40 || t.Length - last > 40) return (false, "", "");
            using var doc = JsonDocument.Parse(t[first..(last + 1)]);
            var name = doc.RootElement.GetPropertyOrDefault("tool").GetStringOrDefault("");
            if (string.IsNullOrWhiteSpace(name)) return (false, "", "");
            var args = doc.RootElement.GetPropertyOrDefault("args");
            return (true, name, args.ValueKind == JsonValueKind.Object ? args.GetRawText() : "{}");
        }
        catch { return (false, "", ""); }
    }

    /// <summary>
    /// Looks up the name, ignoring case, among the tools enabled for this call only. Unknown names,
    /// bad argument JSON and handler exceptions come back as bracketed text that the model sees as
    /// the result, so one bad call never aborts the conversation.
    /// </summary>
    private string RunTool(List<OverseerTool> enabled, string name, string argsRaw)
    {
        var tool = enabled.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        if (tool?.Handler == null) return "[unknown or disabled tool: " + name + "]";
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(argsRaw) ? "{}" : argsRaw);
            return tool.Handler(doc.RootElement.Clone()) ?? "";
        }
        catch (Exception ex) { return "[tool error: " + ex.Message + "]"; }
    }

    /// <summary>
    /// Evaluate a task-center queue agent with the patrol prompt. Returns true when a verdict was reached;
    /// <paramref name="result"/> is set when the verdict blocks delivery.
    /// </summary>
    internal bool TryEvaluateTaskCenterQueueVerdict(JsonElement agent, out TaskCenterPrompts.DeliveryResult? result)
    {
        result = null;
        if (!Config.Enabled || agent.ValueKind != JsonValueKind.Object) return false;
        try
        {
            // Field fallbacks: agentKind then kind, terminalId then id.
            var snap = new OverseerAgentSnapshot
            {
                Name = agent.GetPropertyOrDefault("name").GetStringOrDefault(""),
                Kind = agent.GetPropertyOrDefault("agentKind").GetStringOrDefault(agent.GetPropertyOrDefault("kind").GetStringOrDefault("")),
                TerminalId = agent.GetPropertyOrDefault("terminalId").GetStringOrDefault(agent.GetPropertyOrDefault("id").GetStringOrDefault("")),
                State = BuildTaskCenterAgentState(agent),
                Reason = BuildTaskCenterAgentReason(agent)
            };
            var kind = string.IsNullOrWhiteSpace(snap.Kind) ? "agent" : snap.Kind;
            var awaitingCount = agent.GetPropertyOrDefault("awaitingCount").GetInt32OrDefault(0);
            var awaitingInflightCount = agent.GetPropertyOrDefault("awaitingInflightCount").GetInt32OrDefault(0);
            var awaitingDeadLetterCount = agent.GetPropertyOrDefault("awaitingDeadLetterCount").GetInt32OrDefault(0);
            var awaitingOldestAt = agent.GetPropertyOrDefault("awaitingOldestAt").GetStringOrDefault("");
            string tuiText;
            List<string> tuiLines;
            int cursorRow;
            int cursorCol;
            // With no terminal, or an empty screen, the combined reason text stands in for the TUI
            // tail.
            if (!string.IsNullOrWhiteSpace(snap.TerminalId))
            {
                (tuiText, tuiLines, cursorRow, cursorCol) = ReadTui(snap.TerminalId);
            }
            else
            {
                tuiText = snap.Reason ?? "";
                tuiLines = new List<string>();
                cursorRow = -1;
                cursorCol = -1;
            }
            if (string.IsNullOrWhiteSpace(tuiText)) tuiText = snap.Reason;

            var contextBuilder = new StringBuilder();
            contextBuilder.Append("agent=").Append(snap.Name).Append(" terminalId=").Append(snap.TerminalId).Append(" kind=").Append(kind)
                .Append(" classifiedState=").Append(snap.State).Append(" reason=").Append(Cut(snap.Reason, 200));
            contextBuilder.Append('\n');
            contextBuilder.Append("deliveryQueue: pending=").Append(awaitingCount).Append(" inflight=").Append(awaitingInflightCount)
                .Append(" deadLetter=").Append(awaitingDeadLetterCount).Append(" oldest=").Append(awaitingOldestAt);
            contextBuilder.Append('\n');
            contextBuilder.Append("TUI text (tail):\n");
            contextBuilder.Append(Cut(tuiText, 3000));
            var context = contextBuilder.ToString();

            // Tools are off for verdicts; the model must answer with the patrol JSON alone.
            var msgs = new JsonArray { new JsonObject { ["role"] = "system", ["content"] = PromptWithCurrentTime(Config.PatrolPrompt) } };
            byte[]? png = null;
            // The screenshot is optional: a rendering failure just falls back to a text-only
            // message.
            if (Config.UseVision && tuiLines.Count > 0)
            {
                try { png = TuiPngRenderer.Render(tuiLines, cursorRow, cursorCol); } catch { }
            }

            if (png != null)
                msgs.Add(new JsonObject
                {
                    ["role"] = "user",
                    ["content"] = new JsonArray(new JsonNode[] {
                        new JsonObject { ["type"] = "text", ["text"] = context },
                        new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = "data:image/png;base64," + Convert.ToBase64String(png) } }
                    })
                });
            else
                msgs.Add(new JsonObject { ["role"] = "user", ["content"] = context });

            var thinkLog = new List<string>();
            var r = Chat(msgs, false, null, thinkLog);
            foreach (var th in thinkLog) PatrolEvent(snap.Name, "thinking", Cut(th, 1200));
            if (!r.Ok)
            {
                PatrolEvent(snap.Name, "error", "task-center verdict failed: " + r.Error);
                return false;
            }

            // The verdict is handed to the plugin before any action runs, whatever the action
            // turns out to be.
            var (status, broken, act, actArg, note) = ParsePatrolVerdict(r.Text);
            AgentComposerPlugin.ApplyOverseerVerdict(snap.Name, snap.TerminalId, status, broken, act, note);
            var decision = Cut((r.Text ?? "").Trim(), 1400);
            PatrolEvent(snap.Name, "verdict", $"task-center: {decision}");
            var action = (act ?? "").Trim().ToLowerInvariant();
            var actionArg = actArg ?? "";
            var actionResult = "";
            // Only these three actions can run here; any other action skips execution and ends in
            // a blocked result below.
            if (action is "send_continue" or "send_message" or "type_text")
                actionResult = Config.AutoActions ? ExecutePatrolAction(snap, (status, broken, act, actArg, note)) : "suppressed (autoActions off)";
            var actionSummary = "action=" + action + (string.IsNullOrWhiteSpace(actionArg) ? "" : " arg=" + Cut(actionArg, 100)) +
                (string.IsNullOrWhiteSpace(actionResult) ? "" : " | " + actionResult);
            PatrolEvent(snap.Name, "action", $"task-center: {actionSummary}");
            AppendEvent($"overseer task-center verdict `{snap.Name}`: status={status}/{broken}, {actionSummary}, note={Cut(note, 120)}");

            // Passes (null result) for no action, or for a delivery action whose result text
            // counts as effective. Example: send_continue with broken_type "none" returns
            // "suppressed: continue is limited…", which is not effective, so a blocked result with
            // Verdict "overseer_send_continue" is produced. escalate and wait also end up blocked.
            if (action is "" or "none" or "send_continue" or "send_message" or "type_text")
            {
                if (!IsActionResultEffective(action, actionResult))
                {
                    result = BuildTaskCenterOverseerBlocked(snap.Name, status, broken, action, actArg, note, actionResult, decision);
                    return true;
                }
                if (action is "send_continue" or "send_message" or "type_text" && !string.IsNullOrWhiteSpace(actionResult))
                {
                    AppendEvent("overseer task-center action `" + snap.Name + "`: " + actionResult);
                }
                return true;
            }

            result = BuildTaskCenterOverseerBlocked(snap.Name, status, broken, action, actArg, note, actionResult, decision);
            return true;
        }
        catch (Exception ex)
        {
            // Uses JsonHelper directly, so the name lookup itself does not throw while the error
            // is recorded.
            PatrolEvent(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(agent, "name"), ""), "error", ex.Message);
            return false;
        }
    }

    // ===== tools =====
    public bool ToolEnabled(OverseerTool? t) =>
        Config.Enabled && t != null && (Config.ToolToggles != null && Config.ToolToggles.TryGetValue(t.Name, out var v) ? v : t.DefaultEnabled);

    /// <summary>
    /// Verdict is "overseer_" plus the lower-cased action, or "overseer_no_action". Reason is the
    /// note cut to 200 characters, else the action result, else a fixed text. Debug keeps the full
    /// parsed verdict and the raw reply as JSON.
    /// </summary>
    private static TaskCenterPrompts.DeliveryResult BuildTaskCenterOverseerBlocked(
        string? agentName,
        string status,
        string brokenType,
        string action,
        string actionArg,
        string note,
        string actionResult,
        string raw)
    {
        var normalizedAction = (action ?? "").Trim().ToLowerInvariant();
        var safe = Cut(note ?? "", 200);
        var safeArg = Cut(actionArg ?? "", 200);
        return new TaskCenterPrompts.DeliveryResult
        {
            Success = false,
            Verdict = "overseer_" + (normalizedAction.Length > 0 ? normalizedAction : "no_action"),
            Reason = string.IsNullOrWhiteSpace(safe) ? string.IsNullOrWhiteSpace(actionResult) ? "blocked by overseer verdict" : actionResult : safe,
            Debug = JsonSerializer.Serialize(new
            {
                source = "overseer",
                status,
                brokenType,
                action = normalizedAction,
                actionArg = safeArg,
                actionResult,
                raw,
                at = NowIso()
            }, JsonOpts),
            Extra = new Dictionary<string, object?>
            {
                ["overseer"] = new Dictionary<string, object?>
                {
                    ["status"] = status ?? "",
                    ["brokenType"] = brokenType ?? "",
                    ["action"] = normalizedAction,
                    ["actionArg"] = safeArg
                }
            }
        };
    }

    /// <summary>
    /// No action counts as effective. An empty result counts as effective only for the three
    /// delivery actions, so escalate, whose result is "", is not. Otherwise the result text
    /// decides: "not delivered (busy)" fails, "delivered (ok)" passes, and "type_text typed 5
    /// chars, but submit failed…" fails on its "submit failed" part.
    /// </summary>
    private static bool IsActionResultEffective(string action, string? actionResult)
    {
        if (string.IsNullOrWhiteSpace(action) || action == "none")
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(actionResult))
        {
            return action is "send_continue" or "send_message" or "type_text";
        }

        var lowered = actionResult!.ToLowerInvariant();
        return !(lowered.StartsWith("suppressed") || lowered.StartsWith("skipped") || lowered.StartsWith("failed")
            || lowered.StartsWith("delivery error") || lowered.StartsWith("delivery unavailable") || lowered.StartsWith("not delivered")
            || lowered.StartsWith("blocked") || lowered.StartsWith("type_text failed") || lowered.Contains("submit failed"));
    }

    /// <summary>
    /// Uses the first non-blank of "state" and "agentState", trimmed and lower-cased.
    /// </summary>
    private static string BuildTaskCenterAgentState(JsonElement agent)
    {
        var state = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(agent, "state"), "");
        if (!string.IsNullOrWhiteSpace(state)) return state.Trim().ToLowerInvariant();
        return JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(agent, "agentState"), "").Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Joins every non-empty reason field and line with " | " after trimming, dropping exact
    /// duplicates. Example: reason "busy", rawReason "busy", lastLine "&gt; " gives "busy | &gt;".
    /// </summary>
    private static string BuildTaskCenterAgentReason(JsonElement agent)
    {
        var pieces = new List<string>
        {
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(agent, "reason"), ""),
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(agent, "rawReason"), ""),
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(agent, "auxReason"), ""),
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(agent, "outputReason"), ""),
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(agent, "agentReason"), ""),
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(agent, "agentRawReason"), ""),
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(agent, "agentAuxReason"), ""),
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(agent, "bufferOccupiedReason"), ""),
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(agent, "stuckSourceReason"), ""),
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(agent, "lastLine"), "")
        };
        if (agent.TryGetProperty("recentLines", out var recent) && recent.ValueKind == JsonValueKind.Array)
            foreach (var item in recent.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String) pieces.Add(item.GetString() ?? "");
        if (agent.TryGetProperty("lastLines", out var lines) && lines.ValueKind == JsonValueKind.Array)
            foreach (var item in lines.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String) pieces.Add(item.GetString() ?? "");
        return string.Join(" | ", pieces.Select(p => (p ?? "").Trim()).Where(p => p.Length > 0).Distinct());
    }

    /// <summary>
    /// Prefers the plugin snapshot (null becomes an empty list). If that call throws, it builds
    /// snapshots from the runtime's TUI agents, using their last four history actions as Recent.
    /// </summary>
    private List<OverseerAgentSnapshot> Agents()
    {
        try { return AgentComposerPlugin.SnapshotForOverseer() ?? new(); } catch { }
        return AgentRuntime.TuiAgents.Select(a => new OverseerAgentSnapshot
        {
            Name = a.Name, Kind = a.Kind, TerminalId = a.TerminalId,
            State = a.StateText, Reason = a.ReasonText,
            Recent = string.Join("\n", a.HistoryActions.TakeLast(4).Select(x => x.Text))
        }).ToList();
    }

    /// <summary>
    /// The provider returns JSON with "lines", a cursor given as rows from the bottom plus a
    /// column, and an optional "tui" text. The cursor row is converted to a top-based index: with
    /// 60 lines, rowfromtail 0 gives 59 and 2 gives 57; out of range gives -1. A missing "tui"
    /// falls back to the joined lines. Any failure yields an empty snapshot.
    /// </summary>
    private (string Tui, List<string> Lines, int CursorRow, int CursorCol) ReadTui(string terminalId, int n = 60)
    {
        try
        {
            var tv = AgentComposerPlugin.AiTerminalTuiProvider?.Invoke(terminalId);
            if (tv is not { ValueKind: JsonValueKind.Object }) return ("", new(), -1, -1);
            var lines = new List<string>();
            var lv = tv.Value.GetPropertyOrDefault("lines");
            if (lv.ValueKind == JsonValueKind.Array)
                foreach (var l in lv.EnumerateArray())
                    if (l.ValueKind == JsonValueKind.String) lines.Add(l.GetString() ?? "");
            var cur = tv.Value.GetPropertyOrDefault("cursor");
            var fromTail = cur.GetPropertyOrDefault("rowfromtail").GetInt32OrDefault(0);
            var col = cur.GetPropertyOrDefault("col").GetInt32OrDefault(-1);
            var idx = lines.Count > 0 && fromTail >= 0 && fromTail < lines.Count ? lines.Count - 1 - fromTail : -1;
            var tui = tv.Value.GetPropertyOrDefault("tui").GetStringOrDefault(string.Join("\n", lines))!;
            return (tui, lines, idx, col);
        }
        catch { return ("", new(), -1, -1); }
    }

    /// <summary>Render an agent's current terminal snapshot as PNG bytes.</summary>
    public byte[]? RenderAgentPng(string agentName, out string error)
    {
        error = "";
        var snap = Agents().FirstOrDefault(a => string.Equals(a.Name, agentName, StringComparison.OrdinalIgnoreCase));
        if (snap == null) { error = "agent not found: " + agentName; return null; }
        if (string.IsNullOrWhiteSpace(snap.TerminalId)) { error = "agent has no terminal: " + agentName; return null; }
        var (_, lines, idx, col) = ReadTui(snap.TerminalId);
        if (lines.Count == 0) { error = "no TUI snapshot for " + agentName; return null; }
        return TuiPngRenderer.Render(lines, idx, col);
    }

    /// <summary>Trigger a patrol pass on demand on a background thread.</summary>
    public bool TriggerPass()
    {
        if (_patrolRunning) return false;
        new Thread(() => { try { RunOnce(true); } catch (Exception ex) { LastError = ex.Message; } })
        { IsBackground = true, Name = "overseer-manual-pass" }.Start();
        return true;
    }

    /// <summary>Read patrol debug events. <paramref name="afterSeq"/> = Seq high-water mark from the last read; only
    /// events with a greater Seq are returned.</summary>
    public IReadOnlyList<OverseerPatrolEvent> PatrolLog(int n = 200, long afterSeq = -1)
    {
        lock (_patrolGate) return _patrolLog.Where(e => e.Seq > afterSeq).TakeLast(Math.Clamp(n, 1, 10000)).ToList();
    }

    /// <summary>
    /// Seq is assigned under the lock, so it strictly increases and readers can poll with a
    /// high-water mark. Each event carries the current pass number. Aged entries are removed, then
    /// the file is written. Ordinary events are appended as one JSON line; "pass-end" rewrites the
    /// whole file from memory, which also drops aged lines. So the file grows during a pass and is
    /// compacted at its end.
    /// </summary>
    private void PatrolEvent(string? agent, string kind, string text)
    {
        var ev = new OverseerPatrolEvent { At = NowIso(), Agent = agent ?? "", Kind = kind ?? "", Text = text ?? "" };
        lock (_patrolGate)
        {
            ev.Seq = ++_patrolSeq;
            ev.Pass = _patrolPass;
            _patrolLog.Add(ev);
            var cutoff = DateTime.UtcNow.Subtract(DebugLogRetention);
            for (var i = 0; i < _patrolLog.Count; i++)
            {
                if (!IsWithinDebugLogWindow(_patrolLog[i].At, cutoff))
                {
                    _patrolLog.RemoveAt(i);
                    i--;
                }
            }
            try
            {
                if (string.Equals(ev.Kind, "pass-end", StringComparison.Ordinal))
                    PersistPatrolLogLocked();
                else
                    File.AppendAllText(Path.Combine(OverseerDir(), "patrol-log.jsonl"),
                        JsonSerializer.Serialize(ev, JsonOpts) + Environment.NewLine);
            }
            catch { }
        }
    }

    /// <summary>
    /// The caller must hold _patrolGate; the list is read without further locking.
    /// </summary>
    private void PersistPatrolLogLocked()
    {
        var lines = _patrolLog.Select(e => JsonSerializer.Serialize(e, JsonOpts)).ToArray();
        File.WriteAllLines(Path.Combine(OverseerDir(), "patrol-log.jsonl"), lines);
    }

    // ===== maintenance patrol =====
    public List<OverseerReport> RunOnce(bool force = false)
    {
        if (!Config.Enabled) return new();
        if (Interlocked.CompareExchange(ref _passActive, 1, 0) == 1) return LastReports;
        _patrolRunning = true;
        PatrolStartedAt = NowIso();
        var at = NowIso();
        var reports = new List<OverseerReport>();
        try
        {
            var agents = Agents();
            // Incremented before the pass-start event so that event already carries the new pass
            // number.
            lock (_patrolGate) _patrolPass++;
            PatrolEvent(null, "pass-start", $"patrol pass started — {agents.Count} agent(s){(Config.UseVision ? ", vision on" : "")}");
            foreach (var a in agents)
            {
                OverseerReport r;
                try { r = CheckAgent(a, force); }
                catch (Exception ex) { r = new OverseerReport { AgentName = a.Name, State = a.State, Reason = a.Reason, Verdict = "ERROR " + ex.Message, At = at }; PatrolEvent(a.Name, "error", ex.Message); }
                r.At = at;
                reports.Add(r);
                UpdateAgentState(a, r);
                // Prefers the report's state and note, falling back to the snapshot state and a
                // 120-character reason.
                JournalIfChanged(a.Name, r.State.Length > 0 ? r.State : a.State, r.Note.Length > 0 ? r.Note : Cut(a.Reason, 120), r.Action);
            }
            // Counts as acted on a report with a non-empty action result whose action is not none,
            // wait or empty.
            PatrolEvent(null, "pass-end", $"patrol pass complete — {reports.Count} checked, {reports.Count(x => !string.IsNullOrWhiteSpace(x.ActionResult) && x.Action is not ("none" or "wait" or ""))} acted on");
            // Expired escalations are decided only here, so an auto-decision can come up to one
            // patrol interval after its timeout.
            try { CheckPendingEscalationTimeouts(); }
            catch (Exception ex) { LastError = "escalation timeout check: " + ex.Message; }
            SaveAgentState();
            LastReports = reports;
            LastRunAt = at;
            return reports;
        }
        finally
        {
            PatrolEndedAt = NowIso();
            _patrolRunning = false;
            Interlocked.Exchange(ref _passActive, 0);
        }
    }

    /// <summary>
    /// Checks run in a fixed order, and the first match returns: a cheap skip for moving "working"
    /// screens; a Claude permission prompt with a deterministic key; a permission prompt needing a
    /// human; another Claude decision; a usage limit whose reset time has passed. Only after all of
    /// these is the model asked for a verdict.
    /// </summary>
    private OverseerReport CheckAgent(OverseerAgentSnapshot a, bool force)
    {
        var (tui, lines, idx, col) = !string.IsNullOrWhiteSpace(a.TerminalId) ? ReadTui(a.TerminalId) : (string.Empty, new List<string>(), -1, -1);
        // Without a screen, the snapshot's Recent text is what gets hashed, matched and shown to
        // the model.
        var tailText = !string.IsNullOrWhiteSpace(tui) ? tui : a.Recent;

        var usageHits = UsageLimitRegex.IsMatch(tailText ?? "");
        var tailHash = (tailText ?? "").GetHashCode();
        var trackKey = string.IsNullOrWhiteSpace(a.TerminalId) ? a.Name : a.Name + "@" + a.TerminalId;
        var prev = _tailTrack.TryGetValue(trackKey, out var t) ? t : default;
        // Same hash as last pass adds one, any change resets to 0. A screen identical over four
        // passes counts 0, 1, 2, 3; at 3 the cheap skip stops and the model sees a stuck note.
        var tracked = prev.Hash == tailHash ? (Hash: tailHash, Stuck: prev.Stuck + 1) : (Hash: tailHash, Stuck: 0);
        _tailTrack[trackKey] = tracked;

        var typedWorking = string.Equals(a.State, "working", StringComparison.OrdinalIgnoreCase);
        // A forced pass or a usage-limit match sends even a moving working agent to the full
        // check.
        if (typedWorking && tracked.Stuck < 3 && !force && !usageHits)
        {
            PatrolEvent(a.Name, "observe", $"[{a.State}] screen moving — skipped LLM check (cheap path)");
            return new OverseerReport { AgentName = a.Name, State = a.State, Reason = a.Reason, Verdict = "OK working", Note = Cut(a.Reason, 120), Action = "none" };
        }

        PatrolEvent(a.Name, "observe", $"classified={a.State} · {Cut(a.Reason, 100)}{(Config.UseVision && lines.Count > 0 ? " · +screenshot" : "")}\n{Cut(tailText, 500)}");

        // A non-empty key means the classifier settled the prompt: "enter" for read-only, "esc"
        // for side effects. This key is sent without asking the model.
        var permissionKey = DeterministicClaudePermissionKeyForTui(tailText);
        if (!string.IsNullOrWhiteSpace(permissionKey))
        {
            var safety = AgentTuiClassifier.ClassifyClaudePermissionSafety(tailText);
            var verdict = safety == ClaudePermissionSafety.SafeReadOnly
                ? "accepted simple read-only Claude command"
                : "cancelled unsafe Claude write/side-effect request";
            var result = Config.AutoActions
                ? ExecuteDeterministicClaudePermissionAction(a.Name, a.TerminalId, permissionKey)
                : "suppressed (autoActions off)";
            PatrolEvent(a.Name, "action", verdict + " → " + result);
            return new OverseerReport
            {
                AgentName = a.Name,
                State = "decision",
                Reason = a.Reason,
                Verdict = verdict,
                Note = verdict,
                Action = "send_key",
                ActionResult = result
            };
        }

        // An ambiguous permission prompt is escalated without the model and recorded so the
        // auto-decide timer can cancel it later.
        if (AgentTuiClassifier.ClassifyClaudePermissionSafety(tailText) == ClaudePermissionSafety.RequiresHuman)
        {
            PatrolEvent(a.Name, "escalate", "Claude command permission is not safely classifiable; owner decision required");
            AppendEvent("⚠ patrol escalation for `" + a.Name + "`: Claude command permission is not safely classifiable; owner decision required");
            RecordPendingEscalation(a.Name, "permission", a.TerminalId, "Claude command permission is not safely classifiable; owner decision required");
            return new OverseerReport
            {
                AgentName = a.Name,
                State = "decision",
                Reason = a.Reason,
                Verdict = "Claude command permission is not safely classifiable; owner decision required",
                Note = "Claude command permission is not safely classifiable; owner decision required",
                Action = "escalate"
            };
        }

        // Other Claude decision screens are escalated too; the model is never asked to answer
        // them.
        if (IsClaudeDecision(a, tailText))
        {
            PatrolEvent(a.Name, "escalate", "Claude decision is outside the deterministic permission policy; owner decision required");
            AppendEvent("⚠ patrol escalation for `" + a.Name + "`: Claude decision is outside the deterministic permission policy; owner decision required");
            RecordPendingEscalation(a.Name, "permission", a.TerminalId, "Claude decision is outside the deterministic permission policy; owner decision required");
            return new OverseerReport
            {
                AgentName = a.Name,
                State = "decision",
                Reason = a.Reason,
                Verdict = "Claude decision is outside the deterministic permission policy; owner decision required",
                Note = "Claude decision is outside the deterministic permission policy; owner decision required",
                Action = "escalate"
            };
        }

        // A screen whose usage-limit reset time has passed gets "continue" once per reset time. If
        // that resume was already sent for the same reset time, the agent falls through to the
        // model check instead.
        if (usageHits)
        {
            var resetAt = CodexTUIAgent.ParseUsageLimitResetLocal(tailText);
            if (resetAt.HasValue && CodexTUIAgent.UsageLimitResetPassed(tailText))
            {
                bool resumeAlreadyForReset;
                lock (_usageLimitGate)
                {
                    resumeAlreadyForReset = _usageLimitResumeSent.TryGetValue(a.Name, out var sentAt) && sentAt == resetAt.Value;
                    if (!resumeAlreadyForReset) _usageLimitResumeSent[a.Name] = resetAt.Value;
                }
                if (!resumeAlreadyForReset)
                {
                    var verdict = "usage-limit reset time has passed; auto-resumed with continue";
                    var result = Config.AutoActions ? DeliverText(a, "continue") : "suppressed (autoActions off)";
                    PatrolEvent(a.Name, "action", verdict + " → " + result);
                    return new OverseerReport { AgentName = a.Name, State = "idle", Reason = a.Reason, Verdict = verdict, Note = verdict, Action = "send_continue", ActionResult = result };
                }
            }
        }

        // The user message carries the classification, delivery-queue counters, any stuck note and
        // up to 3000 characters of screen tail, with a PNG when vision is on.
        var msgs = new JsonArray { new JsonObject { ["role"] = "system", ["content"] = PromptWithCurrentTime(Config.PatrolPrompt) } };
        var textBlock = $"agent={a.Name} terminalId={a.TerminalId} kind={a.Kind} classifiedState={a.State} reason={Cut(a.Reason, 200)}\n" +
            $"deliveryQueue: pending={a.AwaitingCount} inflight={a.AwaitingInflightCount} deadLetter={a.AwaitingDeadLetterCount} oldest={a.AwaitingOldestAt}\n";
        var stuckNote = tracked.Stuck >= 3 ? $"NOTE: screen unchanged for {tracked.Stuck} checks while classified '{a.State}'.\n" : "";
        var text = textBlock + stuckNote + "TUI text (tail):\n" + Cut(tailText, 3000);
        byte[]? png = null;
        if (Config.UseVision && lines.Count > 0)
        {
            try { png = TuiPngRenderer.Render(lines, idx, col); }
            catch { png = null; }
        }
        if (png != null)
            msgs.Add(new JsonObject
            {
                ["role"] = "user",
                ["content"] = new JsonArray(new JsonNode[] {
                    new JsonObject { ["type"] = "text", ["text"] = text },
                    new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = "data:image/png;base64," + Convert.ToBase64String(png) } }
                })
            });
        else
            msgs.Add(new JsonObject { ["role"] = "user", ["content"] = text });

        var thinkLog = new List<string>();
        var r = Chat(msgs, false, null, thinkLog);
        foreach (var th in thinkLog) PatrolEvent(a.Name, "thinking", Cut(th, 1200));
        if (!r.Ok)
        {
            PatrolEvent(a.Name, "error", r.Error);
            return new OverseerReport { AgentName = a.Name, State = a.State, Reason = a.Reason, Verdict = "ERROR " + r.Error, Action = "none" };
        }
        // A reply that is not valid JSON yields action "none", with the reply text as the note.
        var (status, broken, act, actArg, note) = ParsePatrolVerdict(r.Text);
        AgentComposerPlugin.ApplyOverseerVerdict(a.Name, a.TerminalId, status, broken, act, note);
        PatrolEvent(a.Name, "verdict", Cut((r.Text ?? "").Trim(), 700));
        var rep = new OverseerReport
        {
            AgentName = a.Name,
            State = status.Length > 0 ? status : a.State,
            BrokenType = broken,
            Reason = a.Reason,
            Verdict = Cut((r.Text ?? "").Trim(), 400),
            Note = note,
            Action = act
        };
        // With AutoActions off, real actions are marked suppressed; none, wait and empty stay
        // without a result.
        if (Config.AutoActions) rep.ActionResult = ExecutePatrolAction(a, (status, broken, act, actArg, note));
        else if (act is not ("none" or "wait" or "")) rep.ActionResult = "suppressed (autoActions off)";
        var actionSummary = "action=" + act + (string.IsNullOrWhiteSpace(actArg) ? "" : " arg=" + Cut(actArg, 80)) +
            (string.IsNullOrWhiteSpace(rep.ActionResult) ? "" : " → " + rep.ActionResult);
        PatrolEvent(a.Name, act == "escalate" ? "escalate" : "action", actionSummary);
        // Escalations are posted to chat and recorded for the auto-decide timer;
        // RecordPendingEscalation keeps the first one per agent.
        if (act == "escalate")
        {
            AppendEvent($"⚠ patrol escalation for `{a.Name}` ({status}/{broken}): {note}");
            RecordPendingEscalation(a.Name, "patrol", a.TerminalId, note);
        }
        return rep;
    }

    // ===== "Decide to choose for user" (auto-decide a standing escalation after a timeout) =====

    private void RecordPendingEscalation(string agentName, string kind, string terminalId, string note)
    {
        lock (_escalationGate)
        {
            if (_pendingEscalations.ContainsKey(agentName)) return;
            _pendingEscalations[agentName] = (note ?? "", kind, terminalId ?? "", DateTime.UtcNow);
        }
        _ = OverseerNotifications.NotifyOwnerAsync("Overseer escalation: " + agentName, note ?? "");
    }

    /// <summary>
    /// Runs only when AutoDecideEnabled, with a timeout of at least ten seconds. Expired entries
    /// are taken out under the lock and decided outside it, so slow model calls do not hold the
    /// lock. A failed decision is reported in chat.
    /// </summary>
    private void CheckPendingEscalationTimeouts()
    {
        if (!Config.AutoDecideEnabled) return;
        var timeout = TimeSpan.FromSeconds(Math.Max(10, Config.AutoDecideTimeoutSeconds));
        List<(string Name, string Note, string Kind, string TerminalId)> expired;
        lock (_escalationGate)
        {
            var now = DateTime.UtcNow;
            expired = _pendingEscalations
                .Where(kv => now - kv.Value.At >= timeout)
                .Select(kv => (kv.Key, kv.Value.Note, kv.Value.Kind, kv.Value.TerminalId))
                .ToList();
            foreach (var e in expired) _pendingEscalations.Remove(e.Name);
        }
        foreach (var (name, note, kind, terminalId) in expired)
        {
            try { AutoDecideEscalation(name, note, kind, terminalId); }
            catch (Exception ex)
            {
                AppendEvent($"overseer: decide to choose for user — `{name}`: auto-decide failed ({ex.Message}).");
            }
        }
    }

    /// <summary>
    /// Any owner message clears every pending escalation, not only the one about the agent it
    /// mentions.
    /// </summary>
    private void ClearPendingEscalationsOnOwnerReply()
    {
        lock (_escalationGate) _pendingEscalations.Clear();
    }

    /// <summary>
    /// minutes is the timeout in whole minutes, at least 1: 90 seconds shows 1, 300 shows 5.
    /// Permission escalations are cancelled with esc without the model. Others re-read the agent
    /// and ask the model to pick an action without escalating. If the model fails, the action is
    /// "none" and the original note is kept.
    /// </summary>
    private void AutoDecideEscalation(string agentName, string note, string kind, string terminalId)
    {
        var minutes = Math.Max(1, Config.AutoDecideTimeoutSeconds / 60);
        if (kind == "permission")
        {
            // esc is accepted on an ambiguous prompt through the exception in
            // ExecuteDeterministicClaudePermissionAction.
            var keyResult = Config.AutoActions ? ExecuteDeterministicClaudePermissionAction(agentName, terminalId, "esc") : "suppressed (autoActions off)";
            AppendEvent($"overseer: decide to choose for user — `{agentName}`: no response in {minutes} min on an ambiguous Claude permission prompt ({note}); defaulting to cancel (esc). {keyResult}");
            Journal(agentName, "decision", $"auto-decided: cancelled unanswered permission prompt after {minutes} min", "escalate-timeout");
            return;
        }

        var snap = Agents().FirstOrDefault(x => string.Equals(x.Name, agentName, StringComparison.OrdinalIgnoreCase));
        if (snap == null)
        {
            AppendEvent($"overseer: decide to choose for user — `{agentName}`: no longer present, nothing to decide.");
            return;
        }
        var (tui, _, _, _) = !string.IsNullOrWhiteSpace(snap.TerminalId) ? ReadTui(snap.TerminalId) : (string.Empty, new List<string>(), -1, -1);
        var msgs = new JsonArray
        {
            new JsonObject { ["role"] = "system", ["content"] = PromptWithCurrentTime(Config.PatrolPrompt) + $"\n\nThe owner did not respond to this escalation within {minutes} minutes. Decide now — you must pick a concrete action (or none if the agent has since resolved itself); do not escalate again." },
            new JsonObject { ["role"] = "user", ["content"] = $"agent={snap.Name} terminalId={snap.TerminalId} kind={snap.Kind} classifiedState={snap.State} reason={Cut(snap.Reason, 200)}\nOriginal escalation note: {note}\nTUI text (tail):\n{Cut(tui, 3000)}" }
        };
        var r = Chat(msgs, false);
        // An "escalate" answer reaches ExecutePatrolAction, which returns "" for it, so no action
        // runs and no new escalation is recorded here.
        var (status, broken, act, actArg, verdict) = r.Ok ? ParsePatrolVerdict(r.Text) : ("", "none", "none", "", note);
        var result = Config.AutoActions ? ExecutePatrolAction(snap, (status, broken, act, actArg, verdict)) : "suppressed (autoActions off)";
        AppendEvent($"overseer: decide to choose for user — `{agentName}`: no response in {minutes} min; {(r.Ok ? verdict : "model unavailable, kept original note")}. Chose action={act}{(string.IsNullOrWhiteSpace(result) ? "" : " → " + result)}");
        Journal(agentName, "decision", $"auto-decided after {minutes} min unanswered: {act}", "escalate-timeout");
    }

    /// <summary>
    /// Matched, ignoring case, against the screen tail. \b429\b matches "HTTP 429" but not "4290".
    /// </summary>
    private static readonly Regex UsageLimitRegex = new(
        @"usage limit|session limit|rate limit|quota exceeded|too many requests|\b429\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Parses the span from the first "{" to the last "}", so surrounding prose is tolerated.
    /// Missing fields default to "" or "none", and the note is cut to 160 characters. Example:
    /// "Verdict: {\"status\":\"idle\",\"action\":\"none\"}" gives ("idle", "none", "none", "", "").
    /// </summary>
    private (string Status, string BrokenType, string Action, string ActionArg, string Note) ParsePatrolVerdict(string? text)
    {
        try
        {
            var cleaned = StripThink(text);
            var first = cleaned.IndexOf('{');
            var last = cleaned.LastIndexOf('}');
            if (first >= 0 && last > first) cleaned = cleaned[first..(last + 1)];
            using var doc = JsonDocument.Parse(cleaned);
            var r = doc.RootElement;
            return (
                r.GetPropertyOrDefault("status").GetStringOrDefault("")!,
                r.GetPropertyOrDefault("broken_type").GetStringOrDefault("none")!,
                r.GetPropertyOrDefault("action").GetStringOrDefault("none")!,
                r.GetPropertyOrDefault("action_arg").GetStringOrDefault("")!,
                Cut(r.GetPropertyOrDefault("note").GetStringOrDefault(""), 160));
        }
        catch { return ("", "none", "none", "", Cut(StripThink(text), 160)); }
    }

    /// <summary>
    /// Exposes the private key policy for tests.
    /// </summary>
    internal static string InternalDeterministicClaudePermissionKeyForTest(string? tuiText) =>
        DeterministicClaudePermissionKeyForTui(tuiText);

    /// <summary>Policy half of the pre-LLM permission branch: simple read-only accepts, destructive/ambiguous rejects when safely decided.</summary>
    private static string DeterministicClaudePermissionKeyForTui(string? tuiText) =>
        DeterministicClaudePermissionKey(AgentTuiClassifier.ClassifyClaudePermissionSafety(tuiText));

    /// <summary>
    /// Only these two classifications have a fixed key; RequiresHuman and any other value yield "",
    /// meaning no deterministic action.
    /// </summary>
    private static string DeterministicClaudePermissionKey(ClaudePermissionSafety safety) => safety switch
    {
        ClaudePermissionSafety.SafeReadOnly => "enter",
        ClaudePermissionSafety.UnsafeSideEffect => "esc",
        _ => ""
    };

    /// <summary>
    /// True when the screen shows a Claude permission prompt. Otherwise true only when the agent is
    /// classified "decision" and looks like Claude by kind, by reason text or by strong screen
    /// signals.
    /// </summary>
    private static bool IsClaudeDecision(OverseerAgentSnapshot agent, string? tuiText)
    {
        if (AgentTuiClassifier.HasClaudePermissionInteractionPrompt(tuiText))
            return true;
        return string.Equals(agent?.State, "decision", StringComparison.OrdinalIgnoreCase) &&
               (string.Equals(agent?.Kind, "claude", StringComparison.OrdinalIgnoreCase) ||
                (agent?.Reason ?? "").Contains("claude", StringComparison.OrdinalIgnoreCase) ||
                AgentTuiClassifier.HasStrongClaudeTuiSignal(tuiText));
    }

    // Re-verify the current screen through the same classifier and suppress the same key on an unchanged
    // screen within 30 seconds.
    private string ExecuteDeterministicClaudePermissionAction(string? agentName, string? terminalId, string? key)
    {
        if (!Config.Enabled) return "blocked: Overseer paused";
        if (string.IsNullOrWhiteSpace(terminalId)) return "skipped: no terminal";
        if (string.IsNullOrWhiteSpace(key)) return "skipped: no deterministic permission action";
        // Decisions are re-made on a fresh read so a screen that changed since the patrol read
        // gets no stale key.
        var (currentTui, _, _, _) = ReadTui(terminalId!, 80);
        if (string.IsNullOrWhiteSpace(currentTui)) return "suppressed: no current terminal snapshot";
        var currentSafety = AgentTuiClassifier.ClassifyClaudePermissionSafety(currentTui);
        var currentKey = DeterministicClaudePermissionKey(currentSafety);
        // An ambiguous prompt has no deterministic key, but cancelling it (esc) is still allowed:
        // that is what an unanswered escalation of it defaults to.
        if (!string.Equals(key, currentKey, StringComparison.Ordinal)
            && !(key == "esc" && currentSafety == ClaudePermissionSafety.RequiresHuman))
            return "suppressed: permission screen no longer matches deterministic key policy";
        var currentHash = currentTui.GetHashCode();
        var actionKey = terminalId + "@" + key;
        var now = DateTime.UtcNow;
        lock (_permissionGate)
        {
            // The history entry is written before the key is sent, so a repeat on the same screen
            // within 30 seconds is suppressed whatever the first send returned.
            if (_permissionActions.TryGetValue(actionKey, out var previous)
                && previous.Hash == currentHash
                && now - previous.When < TimeSpan.FromSeconds(30))
                return "suppressed: duplicate permission action";
            _permissionActions[actionKey] = (currentHash, now);
        }
        var sender = AgentComposerPlugin.SendAiKeyIfTuiHash;
        if (sender == null) return "skipped: conditional key hook missing";
        // The sender gets the hash of the screen this decision was checked against.
        var (status, detail) = sender(terminalId!, key!, TuiSnapshotHash(currentTui), Config.Name, "overseer deterministic permission policy");
        var verdict = key == "esc" ? "cancelled" : "accepted";
        // The journal entry is written whatever status the hook returned.
        Journal(agentName, "permission", $"overseer {verdict} deterministic Claude permission prompt", "send_key");
        return $"key '{key}' → HTTP {status}";
    }

    /// <summary>
    /// Chat-tool key presses: the key name is trimmed and lower-cased. On a Claude decision screen
    /// only the policy key is accepted and goes through the deterministic path. For example, "y" on
    /// a read-only prompt whose policy key is "enter" is refused, and on an ambiguous prompt every
    /// key is refused because the policy key is "". Other screens get the raw key through
    /// SendAiKey.
    /// </summary>
    private string SendConversationKey(OverseerAgentSnapshot? agent, string? requestedKey)
    {
        if (!Config.Enabled) return "[blocked: Overseer paused]";
        if (agent == null) return "[agent not found]";
        if (string.IsNullOrWhiteSpace(agent.TerminalId)) return "[agent has no terminal]";
        var key = (requestedKey ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(key)) return "[key required]";
        var (tui, _, _, _) = ReadTui(agent.TerminalId!);
        if (IsClaudeDecision(agent, tui))
        {
            var expected = DeterministicClaudePermissionKeyForTui(tui);
            if (!string.Equals(key, expected, StringComparison.Ordinal))
                return "[suppressed: Claude decision keys must match the deterministic permission policy]";
            return ExecuteDeterministicClaudePermissionAction(agent.Name, agent.TerminalId, key);
        }
        var hook = AgentComposerPlugin.SendAiKey;
        var r = hook?.Invoke(agent.TerminalId!, key, Config.Name, "overseer conversation");
        Journal(agent.Name, "key", "overseer pressed " + key, "send_key");
        return r.HasValue ? $"HTTP {r.Value.Item1}: {Cut(r.Value.Item2, 200)}" : "[key hook missing]";
    }

    /// <summary>
    /// Action names are matched exactly, so case must agree.
    /// </summary>
    private string ExecutePatrolAction(OverseerAgentSnapshot a, (string Status, string BrokenType, string Action, string ActionArg, string Note) v)
    {
        if (!Config.Enabled) return "blocked: Overseer paused";
        switch (v.Action)
        {
            case "send_continue":
                // continue is sent only for the two transient failure types; any other broken_type
                // returns a suppressed result.
                if (v.BrokenType is not ("bad_network" or "server_busy"))
                    return "suppressed: continue is limited to transient network/server recovery";
                return DeliverText(a, "continue");
            case "send_message":
                if (string.IsNullOrWhiteSpace(v.ActionArg)) return "suppressed: send_message requires action_arg text";
                return DeliverText(a, v.ActionArg);
            case "type_text":
                if (string.IsNullOrWhiteSpace(v.ActionArg)) return "suppressed: type_text requires action_arg text";
                return ExecuteTypeText(v.ActionArg, a.TerminalId);
            // Patrol verdicts never press keys; only the deterministic permission path sends them.
            case "send_key":
                return "suppressed: keys are limited to deterministic Claude permission policy";
            case "escalate":
            case "wait":
            case "none":
            case "":
                return "";
            default:
                return "skipped: unknown action " + v.Action;
        }
    }

    /// <summary>Type text one char at a time into the agent's terminal, then submit with Enter unless it already ends with a line break.</summary>
    private string ExecuteTypeText(string text, string? terminalId)
    {
        if (!Config.Enabled) return "blocked: Overseer paused";
        if (string.IsNullOrWhiteSpace(terminalId)) return "skipped: no terminal";
        var hook = AgentComposerPlugin.SendAiInput;
        if (hook == null) return "skipped: input hook missing";

        var charsSent = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i].ToString();
            var (status, detail) = hook.Invoke(terminalId!, ch, Config.Name, "overseer patrol", "overseer", "patrol.type_text");
            if (status is < 200 or >= 300) return $"type_text failed at char {i + 1}/{text.Length}: HTTP {status}";
            charsSent++;
            Thread.Sleep(100);
        }
        // Text already ending in a line break is not submitted again with a carriage return.
        var endsWithReturn = text.EndsWith("\n") || text.EndsWith("\r");
        if (!endsWithReturn)
        {
            var (submitStatus, submitDetail) = hook.Invoke(terminalId!, "\r", Config.Name, "overseer patrol", "overseer", "patrol.type_text.submit");
            if (submitStatus is < 200 or >= 300) return $"type_text typed {charsSent} chars, but submit failed: HTTP {submitStatus}";
        }
        return "typed " + charsSent + " chars" + (endsWithReturn ? "" : " and submitted");
    }

    /// <summary>Deliver continue/message to the agent: queue → only writes after upstream indicates it is safe to inject.</summary>
    private string DeliverText(OverseerAgentSnapshot a, string text)
    {
        try
        {
            var d = AgentComposerPlugin.DeliverFromOverseer(a.Name, Config.Name, "overseer patrol", text, "queue", a.TerminalId);
            return d == null ? "delivery unavailable" : (d.Success ? "delivered" : "not delivered") + " (" + d.Verdict + ")";
        }
        catch (Exception ex) { return "delivery error: " + ex.Message; }
    }

    /// <summary>Decide what an agent stuck on a decision prompt should do. Return a single-line reply, or "" meaning human-judged.</summary>
    public string DecideForAgent(AbstractTUIAgent agent)
    {
        // "" means a human decides. That is returned when the overseer is disabled, auto actions
        // are off, there is no screen, or a Claude prompt was found; a deterministic permission
        // key is pressed here directly instead of being returned.
        if (!Config.Enabled || !Config.AutoActions || agent == null) return "";
        string tui;
        List<string> lines;
        int idx, col;
        if (!string.IsNullOrWhiteSpace(agent.TerminalId))
        {
            (tui, lines, idx, col) = ReadTui(agent.TerminalId);
        }
        else
        {
            tui = string.Empty; lines = new(); idx = -1; col = -1;
        }
        if (string.IsNullOrWhiteSpace(tui)) return "";

        var permissionKey = DeterministicClaudePermissionKeyForTui(tui);
        if (!string.IsNullOrWhiteSpace(permissionKey))
        {
            ExecuteDeterministicClaudePermissionAction(agent.Name, agent.TerminalId, permissionKey);
            return "";
        }
        var safety = AgentTuiClassifier.ClassifyClaudePermissionSafety(tui);
        if (safety == ClaudePermissionSafety.RequiresHuman)
        {
            Journal(agent.Name, "permission", "Claude permission prompt requires an owner decision", "escalate");
            return "";
        }
        // Claude decisions outside the permission policy are journaled for the owner rather than
        // answered by the model.
        if (string.Equals(agent.Kind, "claude", StringComparison.OrdinalIgnoreCase))
        {
            Journal(agent.Name, "decision", "Claude decision is outside the deterministic permission policy", "escalate");
            return "";
        }

        var msgs = new JsonArray { new JsonObject { ["role"] = "system", ["content"] = PromptWithCurrentTime("You are the Overseer. A terminal agent is stuck waiting on a decision prompt. Read its TUI and reply with EXACTLY the text/answer to type into the terminal (single line, no explanation). If a human must decide, reply with an empty string.") } };
        byte[]? png = null;
        if (Config.UseVision && lines.Count > 0)
        {
            try { png = TuiPngRenderer.Render(lines, idx, col); }
            catch { png = null; }
        }
        var body = $"agent={agent.Name} kind={agent.Kind}\nTUI:\n{Cut(tui, 3000)}";
        if (png != null)
            msgs.Add(new JsonObject { ["role"] = "user", ["content"] = new JsonArray(new JsonNode[] {
                new JsonObject { ["type"] = "text", ["text"] = body },
                new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = "data:image/png;base64," + Convert.ToBase64String(png) } }
            }) });
        else msgs.Add(new JsonObject { ["role"] = "user", ["content"] = body });
        var r = Chat(msgs, false);
        var ans = r.Ok ? (r.Text ?? "").Trim() : "";
        // Answers over 200 characters are discarded, since a reply that long is not a single
        // prompt answer.
        if (ans.Length > 200) ans = "";
        if (!string.IsNullOrWhiteSpace(ans)) Journal(agent.Name, "decision", "overseer answered decision prompt: " + Cut(ans, 100), "decision");
        return ans;
    }

    // ===== journal =====
    public IReadOnlyList<OverseerJournalEntry> JournalTail(int n = 200, string? agent = null)
    {
        lock (_journalGate)
            return _journalRing.Where(e => string.IsNullOrWhiteSpace(agent) || string.Equals(e.Agent, agent, StringComparison.OrdinalIgnoreCase))
                .TakeLast(Math.Clamp(n, 1, 500)).ToList();
    }

    /// <summary>
    /// Skips an entry only when note and state match the last one and no action is given. Any
    /// non-blank action, including "none", counts as an action, so such reports are journaled on
    /// every pass.
    /// </summary>
    private void JournalIfChanged(string? agentName, string state, string note, string action)
    {
        var key = agentName ?? "";
        if (_lastJournaled.TryGetValue(key, out var prev) && prev.Note == note && prev.State == state &&
            string.IsNullOrWhiteSpace(action)) return;
        _lastJournaled[key] = (note, state);
        Journal(agentName, state, note, action);
    }

    /// <summary>
    /// Ages out entries older than the window, caps the ring at 500, then rewrites journal.jsonl
    /// from memory on every entry.
    /// </summary>
    private void Journal(string? agentName, string state, string note, string action)
    {
        var e = new OverseerJournalEntry { At = NowIso(), Agent = agentName ?? "", State = state ?? "", Note = note ?? "", Action = action ?? "" };
        lock (_journalGate)
        {
            _journalRing.Add(e);
            var cutoff = DateTime.UtcNow.Subtract(DebugLogRetention);
            for (var i = 0; i < _journalRing.Count; i++)
            {
                if (!IsWithinDebugLogWindow(_journalRing[i].At, cutoff))
                {
                    _journalRing.RemoveAt(i);
                    i--;
                }
            }
            while (_journalRing.Count > 500) _journalRing.RemoveAt(0);
            try { PersistJournalLocked(); } catch { }
        }
    }

    private void PersistJournalLocked()
    {
        var lines = _journalRing.Select(e => JsonSerializer.Serialize(e, JsonOpts)).ToArray();
        File.WriteAllLines(Path.Combine(OverseerDir(), "journal.jsonl"), lines);
    }

    // ===== agent state & restart/resume =====
    public IReadOnlyList<DalnoLorAgentState> AgentStates { get { lock (_stateGate) return _agentState.Values.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList(); } }

    /// <summary>Merge the live agent snapshot + the last patrol report into the persistent agent state (survives restarts).</summary>
    private void UpdateAgentState(OverseerAgentSnapshot a, OverseerReport r)
    {
        lock (_stateGate)
        {
            if (!_agentState.TryGetValue(a.Name, out var st)) _agentState[a.Name] = st = new DalnoLorAgentState { Name = a.Name };
            st.Kind = string.IsNullOrWhiteSpace(a.Kind) ? st.Kind : a.Kind;
            st.TerminalId = string.IsNullOrWhiteSpace(a.TerminalId) ? st.TerminalId : a.TerminalId;
            st.Workdir = string.IsNullOrWhiteSpace(a.Workdir) ? st.Workdir : a.Workdir;
            if (a.Command is { Length: > 0 }) st.Command = a.Command;
            st.LastState = r.State.Length > 0 ? r.State : a.State;
            if (!string.IsNullOrWhiteSpace(r.Note)) st.LastNote = r.Note;
            st.UpdatedAt = NowIso();
        }
    }

    /// <summary>Write the in-memory agent state to dalnolor-state.json in the overseer data directory.</summary>
    private void SaveAgentState()
    {
        try
        {
            lock (_stateGate)
            {
                var json = JsonSerializer.Serialize(_agentState.Values.ToList(), new JsonSerializerOptions { IncludeFields = true, WriteIndented = true });
                File.WriteAllText(Path.Combine(OverseerDir(), "dalnolor-state.json"), json);
            }
        }
        catch { }
    }

    /// <summary>Restore the overseer's remembered agents (dalnolor-state.json), patrol log, chat log and journal.</summary>
    private void LoadPersisted()
    {
        try
        {
            var stateFile = Path.Combine(OverseerDir(), "dalnolor-state.json");
            if (File.Exists(stateFile))
            {
                var saved = JsonSerializer.Deserialize<List<DalnoLorAgentState>>(File.ReadAllText(stateFile), JsonOpts) ?? new();
                _previousRunState = saved.Where(s => !string.IsNullOrWhiteSpace(s.Name)).ToDictionary(s => s.Name, s => s, StringComparer.OrdinalIgnoreCase);
                _agentState = new Dictionary<string, DalnoLorAgentState>(_previousRunState, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch { }
        // Restore the complete debug window.
        try
        {
            var patrolFile = Path.Combine(OverseerDir(), "patrol-log.jsonl");
            if (File.Exists(patrolFile))
            {
                var cutoff = DateTime.UtcNow.Subtract(DebugLogRetention);
                lock (_patrolGate)
                {
                    foreach (var line in File.ReadLines(patrolFile))
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        try
                        {
                            var ev = JsonSerializer.Deserialize<OverseerPatrolEvent>(line, JsonOpts);
                            if (ev == null || !IsWithinDebugLogWindow(ev.At, cutoff)) continue;
                            _patrolLog.Add(ev);
                            // Counters resume from the highest values on disk, so new events keep
                            // increasing Seq and pass numbers across restarts.
                            _patrolSeq = Math.Max(_patrolSeq, ev.Seq);
                            _patrolPass = Math.Max(_patrolPass, ev.Pass);
                        }
                        catch { }
                    }
                    PersistPatrolLogLocked();
                }
            }
        }
        catch { }
        try
        {
            var chatFile = Path.Combine(OverseerDir(), "conversation.json");
            if (File.Exists(chatFile))
            {
                var messages = JsonSerializer.Deserialize<List<OverseerChatMessage>>(File.ReadAllText(chatFile), JsonOpts) ?? new();
                var cutoff = DateTime.UtcNow.Subtract(DebugLogRetention);
                var retained = messages.Where(m => IsWithinDebugLogWindow(m.At, cutoff)).TakeLast(400).ToList();
                lock (_chatGate)
                {
                    _chat.Clear();
                    _chat.AddRange(retained);
                    PersistChat();
                }
            }
        }
        catch { }
        try
        {
            var f = Path.Combine(OverseerDir(), "journal.jsonl");
            if (File.Exists(f))
            {
                var cutoff = DateTime.UtcNow.Subtract(DebugLogRetention);
                lock (_journalGate)
                {
                    // Only the last 500 lines are read, matching the ring's cap.
                    foreach (var line in File.ReadLines(f).TakeLast(500))
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        try
                        {
                            var e = JsonSerializer.Deserialize<OverseerJournalEntry>(line, JsonOpts);
                            if (e == null || !IsWithinDebugLogWindow(e.At, cutoff)) continue;
                            _journalRing.Add(e);
                        }
                        catch { }
                    }
                    while (_journalRing.Count > 500) _journalRing.RemoveAt(0);
                    try { PersistJournalLocked(); } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>After boot, once the agent restore window has had time to relaunch known agents, check which are still missing.</summary>
    private void ResumeCheckOnce()
    {
        _resumeChecked = true;
        var previous = _previousRunState;
        // Cleared before any work, so the resume list is consumed even if this method throws.
        _previousRunState = null;
        if (previous == null || previous.Count == 0) return;
        Thread.Sleep(TimeSpan.FromSeconds(15));
        var live = new HashSet<string>(Agents().Select(x => x.Name), StringComparer.OrdinalIgnoreCase);

        var staleCutoff = DateTime.UtcNow.AddDays(-7);
        foreach (var st in previous.Values)
        {
            if (live.Contains(st.Name) || string.Equals(st.Name, Config.Name, StringComparison.OrdinalIgnoreCase)) continue;
            // Don't auto-respawn agents that haven't had any activity in a week: they were
            // intentionally abandoned, not crashed.
            if (DateTime.TryParse(st.UpdatedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var lastTouched) && lastTouched < staleCutoff) continue;
            if (!Config.AutoResume || string.IsNullOrWhiteSpace(st.Kind))
            {
                AppendEvent($"dalnolor agent `{st.Name}` ({st.Kind}) is gone after restart; last activity: {Cut(st.LastNote, 140)} — autoResume {(Config.AutoResume ? "has no launch info" : "is off")}, not relaunching.");
                Journal(st.Name, "missing", "not relaunched after restart", "resume-skipped");
                continue;
            }

            try
            {
                var result = AgentComposerPlugin.LaunchAgentForOverseer(st.Name, st.Kind, st.Workdir, st.Command, 120, 30, 15000);
                Journal(st.Name, "resume", $"relaunched after restart ({st.Kind} @ {st.Workdir})", "resume");
                AppendEvent($"↻ resumed dalnolor agent `{st.Name}` ({st.Kind}) after restart: {Cut(result, 160)}");
                if (!string.IsNullOrWhiteSpace(st.LastNote))
                    DeliverText(new OverseerAgentSnapshot { Name = st.Name, TerminalId = "" }, $"Kebab host restarted. You are `{st.Name}`; your last observed activity: {st.LastNote}. Please pick up where you left off.");
            }
            catch (Exception ex)
            {
                Journal(st.Name, "resume-failed", ex.Message, "resume");
                AppendEvent("✗ failed to resume `" + st.Name + "` after restart: " + ex.Message);
            }
        }
    }

    // ===== chat =====
    public IReadOnlyList<OverseerChatMessage> ChatMessages { get { lock (_chatGate) return _chat.ToList(); } }

    public void ClearChat()
    {
        lock (_chatGate)
        {
            _chat.Clear();
            PersistChat();
        }
    }

    /// <summary>
    /// The owner's reply cancels pending auto-decisions before the worker is woken, so none fires
    /// on an escalation the owner has since seen.
    /// </summary>
    public OverseerChatMessage PostUserMessage(string text)
    {
        var msg = Append("user", "human", text);
        ClearPendingEscalationsOnOwnerReply();
        EnsureChatWorker();
        _chatSignal.Set();
        return msg;
    }

    public void AppendEvent(string text) => Append("event", Config.Name, text);

    /// <summary>
    /// Adds the message, drops ones older than the window, caps the list at 400 and rewrites
    /// conversation.json, all under the chat lock.
    /// </summary>
    private OverseerChatMessage Append(string role, string sender, string text)
    {
        var m = new OverseerChatMessage { Id = Ids.NewShort(), At = NowIso(), Role = role, Sender = sender, Text = text ?? "" };
        lock (_chatGate)
        {
            _chat.Add(m);
            var cutoff = DateTime.UtcNow.Subtract(DebugLogRetention);
            for (var i = 0; i < _chat.Count; i++)
            {
                if (!IsWithinDebugLogWindow(_chat[i].At, cutoff))
                {
                    _chat.RemoveAt(i);
                    i--;
                }
            }
            while (_chat.Count > 400) _chat.RemoveAt(0);
            PersistChat();
        }
        return m;
    }

    private void PersistChat()
    {
        try { File.WriteAllText(Path.Combine(OverseerDir(), "conversation.json"), JsonSerializer.Serialize(_chat, new JsonSerializerOptions { IncludeFields = true })); } catch { }
    }

    /// <summary>
    /// Starts the single chat thread if none is alive; the thread loops for the life of the
    /// process. It wakes on a signal or every five seconds and answers the newest unanswered user
    /// message. Since that answer reads the whole recent history, two messages posted quickly get
    /// one reply.
    /// </summary>
    private void EnsureChatWorker()
    {
        if (_chatWorker is { IsAlive: true }) return;
        _chatWorker = new Thread(() =>
        {
            while (true)
            {
                _chatSignal.WaitOne(TimeSpan.FromSeconds(5));
                OverseerChatMessage? pending;
                lock (_chatGate)
                {
                    pending = _chat.LastOrDefault(m => m.Role == "user" && !_answered.Contains(m.Id));
                    // The answer reads the whole recent history, so every user message so far is
                    // answered by it, not only the last.
                    if (pending != null)
                        foreach (var m in _chat) if (m.Role == "user") _answered.Add(m.Id);
                }
                if (pending != null)
                {
                    _chatBusy = true;
                    // _chatBusy is cleared in finally so the UI flag resets even after an error
                    // reply.
                    try { AnswerUser(); }
                    catch (Exception ex) { Append("assistant", Config.Name, "[overseer error: " + ex.Message + "]"); }
                    finally { _chatBusy = false; }
                }
            }
        }) { IsBackground = true, Name = "overseer-chat" };
        _chatWorker.Start();
    }

    /// <summary>
    /// Builds the system prompt from the configured prompt, the live agent list and the loop
    /// status, then replays the last 30 messages. Events become prefixed user messages and tool
    /// traces are left out. Tool trace lines are posted before the final answer; an empty answer
    /// becomes a pointer to that trace.
    /// </summary>
    private void AnswerUser()
    {
        List<OverseerChatMessage> history;
        lock (_chatGate) history = _chat.TakeLast(30).ToList();
        var agents = Agents();
        var agentsBlock = string.Join("\n", agents.Select(a => $"- {a.Name} [{a.Kind}] {a.State}: {Cut(a.Reason, 100)}"));
        var msgs = new JsonArray
        {
            new JsonObject
            {
                ["role"] = "system",
                ["content"] = PromptWithCurrentTime(Config.SystemPrompt) + "\n\nCurrent dalnolor agents (live snapshot):\n" +
                              (agentsBlock.Length > 0 ? agentsBlock : "(none)") +
                              $"\nPatrol loop: {(Config.Enabled && _running ? $"running every {Config.IterIntervalSeconds}s" : "paused")}. Time (UTC): {NowIso()}"
            }
        };
        foreach (var m in history)
        {
            switch (m.Role)
            {
                case "user": msgs.Add(new JsonObject { ["role"] = "user", ["content"] = m.Text }); break;
                case "assistant": msgs.Add(new JsonObject { ["role"] = "assistant", ["content"] = m.Text }); break;
                case "event": msgs.Add(new JsonObject { ["role"] = "user", ["content"] = "[overseer event log] " + Cut(m.Text, 300) }); break;
            }
        }
        var toolLog = new List<string>();
        var r = Chat(msgs, true, toolLog);
        foreach (var line in toolLog) Append("tool", Config.Name, line);
        Append("assistant", Config.Name, r.Ok ? (string.IsNullOrWhiteSpace(r.Text) ? "(done — see tool trace)" : r.Text) : "[overseer error: " + r.Error + "]");
    }

    // ===== tool registry =====

    private void BuildTools()
    {
        _tools.Add(new OverseerTool { Name = "list_agents", Description = "List all dalnolor agents with kind, state, reason and last journal note.",
            Handler = _ =>
            {
                // The last journal note per agent is taken from the newest 100 entries only.
                var journal = JournalTail(100);
                var data = Agents().Select(a => new
                {
                    name = a.Name, kind = a.Kind, state = a.State, reason = Cut(a.Reason, 160),
                    terminalId = a.TerminalId, awaitingOrder = a.AwaitingOrder, undeliverable = a.Undeliverable, workdir = a.Workdir,
                    lastJournal = journal.LastOrDefault(j => string.Equals(j.Agent, a.Name, StringComparison.OrdinalIgnoreCase))?.Note ?? ""
                });
                return JsonSerializer.Serialize(data, JsonOpts);
            } });
        _tools.Add(new OverseerTool { Name = "read_agent_tui", Description = "Read the current TUI screen text of one agent (what its terminal shows right now).",
            Parameters = MkSchema(("agentName", "string", "agent name from list_agents", true)),
            Handler = a =>
            {
                var name = a.GetPropertyOrDefault("agentName").GetStringOrDefault("")!;
                var snap = Agents().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (snap == null) return "[agent not found: " + name + "]";
                if (string.IsNullOrWhiteSpace(snap.TerminalId)) return "[agent has no terminal]";
                var (tui, _, _, _) = ReadTui(snap.TerminalId!);
                return string.IsNullOrWhiteSpace(tui) ? "[no TUI snapshot]" : Cut(tui, 6000);
            } });
        _tools.Add(new OverseerTool { Name = "send_message", Description = "Send a text message to an agent's terminal (typed + submitted). mode=queue waits until the agent is ready; mode=interrupt sends immediately.",
            Parameters = MkSchema(("agentName", "string", "target agent", true), ("message", "string", "text to send", true), ("mode", "string", "queue|interrupt (default queue)", false)),
            Handler = a =>
            {
                var name = a.GetPropertyOrDefault("agentName").GetStringOrDefault("")!;
                var msg = a.GetPropertyOrDefault("message").GetStringOrDefault("")!;
                var mode = a.GetPropertyOrDefault("mode").GetStringOrDefault("queue")!;
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(msg)) return "[agentName and message required]";
                // Any mode other than "interrupt" is sent as queue; the terminal id is left empty,
                // so the plugin resolves the agent by name.
                var d = AgentComposerPlugin.DeliverFromOverseer(name, Config.Name, "overseer conversation", msg, mode == "interrupt" ? "interrupt" : "queue", "");
                Journal(name, "message", "overseer sent: " + Cut(msg, 100), "send_message");
                return JsonSerializer.Serialize(new { d.Success, d.Verdict, d.Truth, d.Response }, JsonOpts);
            } });
        _tools.Add(new OverseerTool { Name = "send_key", Description = "Press a single key in an agent's terminal: enter, esc, up, down, left, right, tab, space, y, n, ctrl-c.",
            Parameters = MkSchema(("agentName", "string", "target agent", true), ("key", "string", "key name", true)),
            Handler = a =>
            {
                var name = a.GetPropertyOrDefault("agentName").GetStringOrDefault("")!;
                var key = a.GetPropertyOrDefault("key").GetStringOrDefault("")!;
                var snap = Agents().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (snap == null) return "[agent not found: " + name + "]";
                return SendConversationKey(snap, key);
            } });
        _tools.Add(new OverseerTool { Name = "create_agent", Description = "Create and launch a new terminal-backed agent (e.g. kind=codex or kind=claude) with a given name and optional working directory. Returns launch + readiness info.",
            Parameters = MkSchema(("kind", "string", "agent kind: codex|claude|gemini|...", true), ("name", "string", "unique agent name", true), ("workdir", "string", "working directory (defaults to host cwd)", false)),
            Handler = a =>
            {
                var kind = a.GetPropertyOrDefault("kind").GetStringOrDefault("")!;
                var name = a.GetPropertyOrDefault("name").GetStringOrDefault("")!;
                var workdir = a.GetPropertyOrDefault("workdir").GetStringOrDefault("")!;
                if (string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(name)) return "[kind and name required]";
                if (Agents().Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) return "[agent '" + name + "' already exists]";
                // The same fixed launch numbers are used when resuming agents after a restart.
                var result = AgentComposerPlugin.LaunchAgentForOverseer(name, kind, workdir, Array.Empty<string>(), 120, 30, 15000);
                Journal(name, "created", $"overseer created {kind} agent", "create_agent");
                AppendEvent($"＋ created agent `{name}` ({kind})");
                return result;
            } });
        _tools.Add(new OverseerTool { Name = "stop_agent", Description = "Kill an agent's terminal process (destructive; the agent stops immediately).",
            Parameters = MkSchema(("agentName", "string", "target agent", true)),
            Handler = a =>
            {
                var name = a.GetPropertyOrDefault("agentName").GetStringOrDefault("")!;
                var snap = Agents().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (snap == null) return "[agent not found: " + name + "]";
                if (string.IsNullOrWhiteSpace(snap.TerminalId)) return "[agent has no terminal]";
                // The overseer name and reason are passed along; the journal and chat events are
                // written whether or not the kill succeeded.
                var kill = KillTerminalHook?.Invoke(snap.TerminalId!, Config.Name, "overseer stop_agent");
                Journal(name, "stopped", "overseer stopped agent", "stop_agent");
                AppendEvent($"■ stopped agent `{name}`");
                return kill.HasValue ? $"HTTP {kill.Value.Status}: {Cut(kill.Value.Detail, 200)}" : "[kill hook missing]";
            } });
        _tools.Add(new OverseerTool { Name = "read_journal", Description = "Read the overseer's activity journal (what each dalnolor agent has been doing).",
            Parameters = MkSchema(("agentName", "string", "filter to one agent", false), ("n", "integer", "max entries (default 50)", false)),
            Handler = a =>
            {
                var name = a.GetPropertyOrDefault("agentName").GetStringOrDefault("")!;
                var n = a.GetPropertyOrDefault("n").GetInt32OrDefault(50);
                // n defaults to 50 and is capped at 500 by JournalTail.
                return JsonSerializer.Serialize(JournalTail(n, string.IsNullOrWhiteSpace(name) ? null : name), JsonOpts);
            } });
        _tools.Add(new OverseerTool { Name = "run_patrol", Description = "Run one maintenance patrol pass over all agents right now and return the reports.",
            Handler = _ => JsonSerializer.Serialize(RunOnce(true), JsonOpts) });
        _tools.Add(new OverseerTool { Name = "exec_shell", Description = "Run a shell command on the host, return combined stdout/stderr (60s timeout).",
            Parameters = MkSchema(("command", "string", "shell command", true)),
            Handler = a => RunShell(a.GetPropertyOrDefault("command").GetStringOrDefault("")!) });
        _tools.Add(new OverseerTool { Name = "kebab_skills", Description = "List the kebab skills directory (available HTTP APIs on this host).", DefaultEnabled = false,
            Handler = _ =>
            {
                try
                {
                    // Called without the API key; the body is cut to 6000 characters.
                    using var skillsReq = new HttpRequestMessage(HttpMethod.Get, Config.SkillsApiUrl);
                    using var resp = Http.Send(skillsReq, HttpCompletionOption.ResponseHeadersRead);
                    return $"HTTP {(int)resp.StatusCode}\n" + Cut(new StreamReader(resp.Content.ReadAsStream(), Encoding.UTF8).ReadToEnd(), 6000);
                }
                catch (Exception ex) { return "[kebab_skills error: " + ex.Message + "]"; }
            } });
    }

    /// <summary>
    /// Example: MkSchema(("agentName","string","target agent",true)) gives
    /// {"type":"object","properties":{"agentName":{"type":"string","description":"target
    /// agent"}},"required":["agentName"]}; "required" is omitted when no parameter needs it.
    /// </summary>
    internal static JsonObject MkSchema(params (string name, string type, string desc, bool required)[] ps)
    {
        var props = new JsonObject();
        var req = new JsonArray();
        foreach (var p in ps)
        {
            props[p.name] = new JsonObject { ["type"] = p.type, ["description"] = p.desc };
            if (p.required) req.Add(p.name);
        }
        var schema = new JsonObject { ["type"] = "object", ["properties"] = props };
        if (req.Count > 0) schema["required"] = req;
        return schema;
    }

    /// <summary>
    /// Runs the command through cmd.exe /c or /bin/sh -c in the current directory. ArgumentList
    /// hands the whole command over as one argument. Stdout is returned with stderr under a
    /// "[stderr]" marker, trimmed, and cut at 8000 characters.
    /// </summary>
    private static string RunShell(string command, int timeoutSeconds = 60)
    {
        if (string.IsNullOrWhiteSpace(command)) return "[exec_shell: empty]";
        var windows = OperatingSystem.IsWindows();
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = windows ? "cmd.exe" : "/bin/sh",
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            CreateNoWindow = true, WorkingDirectory = Environment.CurrentDirectory
        };
        psi.ArgumentList.Add(windows ? "/c" : "-c");
        psi.ArgumentList.Add(command);
        try
        {
            using var p = System.Diagnostics.Process.Start(psi)!;
            // Both pipes are read while the timed wait runs, so a full pipe or a command that
            // never exits cannot block the tool.
            var soRead = p.StandardOutput.ReadToEndAsync();
            var seRead = p.StandardError.ReadToEndAsync();
            // The timeout is at least one second; on expiry the whole process tree is killed.
            if (!p.WaitForExit(Math.Max(1, timeoutSeconds) * 1000))
            {
                try { p.Kill(true); } catch { }
                return "[exec_shell: timed out]";
            }
            var so = soRead.GetAwaiter().GetResult();
            var se = seRead.GetAwaiter().GetResult();
            var outText = (so + (se.Length > 0 ? "\n[stderr]\n" + se : "")).Trim();
            return outText.Length > 8000 ? outText[..8000] + "\n…[truncated]" : outText;
        }
        catch (Exception ex) { return "[exec_shell error: " + ex.Message + "]"; }
    }
}
