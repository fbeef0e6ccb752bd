/*
 * Connects Codex and Claude terminal agents to this process through lifecycle hook callbacks, and
 * reports their status back as terminal state. Install edits the agent's hook configuration so
 * each lifecycle event runs this executable with --agent-hook and the endpoint.json path. It also
 * writes endpoint.json with the loopback URL and token. Register binds a terminal id to a pid and
 * that process's start time. Receive matches each POSTed callback to a live binding, maps the
 * event name to a state and persists it. ApplyState and StatusForName read that state back.
 * Settings and States are shared and guarded by Gate, and Configure must run first because it sets
 * DirectoryPath and the port and token providers.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Kebab.DalnoLor;

static class AgentHooks
{
    /// <summary>
    /// Last known hook result for one terminal id. At is when this process received the event;
    /// SourceAt is the caller-supplied time used only to reject out-of-order callbacks.
    /// </summary>
    public sealed class HookState
    {
        public string State { get; set; } = "unknown";
        public string Event { get; set; } = "";
        public string At { get; set; } = "";
        public string Session { get; set; } = "";
        public string SourceAt { get; set; } = "";
    }
    /// <summary>
    /// Ties a terminal id to a process by pid plus UTC start ticks, so a later process that reuses
    /// the pid does not match. Register always writes RelayVersion 2; lower versions are matched by
    /// terminalId instead of ancestry.
    /// </summary>
    public sealed class Binding
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public int Pid { get; set; }
        public long StartTicks { get; set; }
        public string ConfigPath { get; set; } = "";
        public int RelayVersion { get; set; }
    }
    /// <summary>
    /// Persisted through PluginConfig under "agent-hooks", keyed by terminal id.
    /// </summary>
    public sealed class Config { public Dictionary<string, Binding> Bindings { get; set; } = new(); }
    /// <summary>
    /// Guards Settings, States and the states.json write that follows each change to States.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Mirrors states.json and is replaced wholesale when Configure loads it.
    /// </summary>
    static Dictionary<string, HookState> States = new();
    static Config Settings = new();
    static string DirectoryPath = "";
    static string EndpointPath => Path.Combine(DirectoryPath, "endpoint.json");
    /// <summary>
    /// Read at install time, not at Configure, so endpoint.json picks up the current port and token
    /// on every Install.
    /// </summary>
    static Func<int> Port = () => 0; static Func<string> Token = () => "";
    /// <summary>
    /// Codex installs also get an "Interrupt" entry appended to these five events.
    /// </summary>
    static readonly string[] Events = { "SessionStart", "UserPromptSubmit", "PermissionRequest", "Stop", "SessionEnd" };

    /// <summary>
    /// A missing or unreadable states.json is swallowed, leaving States as it was (empty on first
    /// call).
    /// </summary>
    internal static void Configure(string dataDir, Func<int> port, Func<string> token)
    {
        DirectoryPath = Path.Combine(dataDir, "agent-hooks"); Port = port; Token = token;
        Settings = PluginConfig.Load<Config>("agent-hooks");
        try { States = JsonSerializer.Deserialize<Dictionary<string, HookState>>(File.ReadAllText(Path.Combine(DirectoryPath, "states.json"))) ?? new(); } catch { }
    }
    /// <summary>
    /// Fails closed: if the pid lookup throws (process gone) the binding counts as dead, and a
    /// matching pid with a different start time is also rejected.
    /// </summary>
    static bool IsLive(Binding binding)
    {
        try { using var process = Process.GetProcessById(binding.Pid); return SameStart(process.StartTime.ToUniversalTime().Ticks, binding.StartTicks); }
        catch { return false; }
    }
    /// <summary>
    /// On Linux each process derives start times from its own reading of the boot time, so two
    /// processes see the same start up to a millisecond apart; a reused pid starts much later.
    /// </summary>
    static bool SameStart(long a, long b) => Math.Abs(a - b) < 10 * TimeSpan.TicksPerMillisecond;
    /// <summary>
    /// Overwrites the status fields of a terminal row using hook data only. For example, a live
    /// codex binding with state Stop at time X gives value "completed", reason "codex hook: Stop at
    /// X", outputCompleted true and hookStatus "connected".
    /// </summary>
    internal static void ApplyState(JsonObject row, JsonElement terminal, string kind)
    {
        string id = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(terminal, "id"), "");
        HookState? state = null; Binding? binding = null;
        // State is read only when the binding is live, so a binding whose process has exited is
        // reported exactly like no binding.
        lock (Gate) if (Settings.Bindings.TryGetValue(id, out var known) && IsLive(known)) { binding = known; States.TryGetValue(id, out state); }
        string value = state?.State ?? "unknown";
        // state is only assigned together with binding, so binding is non-null in the first
        // branch. Without state, the reason distinguishes not applied, applied at relay version 2+
        // but silent, and a pre-version-2 binding.
        string reason = state != null ? $"{binding!.Kind} hook: {state.Event} at {state.At}" : (binding == null ? "Apply hook to receive agent status" : (binding.RelayVersion >= 2 ? "Hook applied; waiting for a real lifecycle event. An existing agent session may need to reload hooks." : "Legacy hook configuration; reapply to upgrade"));
        foreach (string field in new[] { "agentState", "agentRawState", "rawState", "outputState" }) row[field] = value;
        foreach (string field in new[] { "agentReason", "agentRawReason", "rawReason", "outputReason" }) row[field] = reason;
        // Buffer, draft, fault and aux fields are reset to empty or false so that nothing but the
        // hook state is reported for the row.
        foreach (string field in new[] { "agentAuxState", "auxState", "agentAuxReason", "auxReason", "faultKind", "bufferText", "queuedText", "draftText", "draftReason", "bufferOccupiedReason" }) row[field] = "";
        foreach (string field in new[] { "bufferOccupied", "followupVisible", "queuedEditorVisible", "draftVisible" }) row[field] = false;
        row["outputCompleted"] = value == "completed";
        row["stateSource"] = state == null ? "none" : "hook";
        row["hookApplied"] = binding != null;
        row["hookStatus"] = binding == null ? "not-applied" : (state == null ? "waiting" : "connected");
        row["hookLastEventAt"] = state?.At ?? "";
        row["hookRelayVersion"] = binding?.RelayVersion ?? 0;
        row["hookSessionId"] = state?.Session ?? "";
        // A permission request is also exposed through the aux state fields.
        if (value == "decision")
        {
            row["agentAuxState"] = "decision";
            row["auxState"] = "decision";
        }
    }
    /// <summary>
    /// If several live bindings share the name, the first in dictionary order wins. A "stopped"
    /// state sets none of IsWorking, Ready or UserInteraction.
    /// </summary>
    internal static AbstractTUIAgent.StatusResult StatusForName(string name)
    {
        lock (Gate)
        {
            var binding = Settings.Bindings.Values.FirstOrDefault(b => b.Name == name && IsLive(b));
            if (binding == null || !States.TryGetValue(binding.Id, out var state))
                return new AbstractTUIAgent.StatusResult { State = "unknown", Reason = "Apply hook; waiting for explicit agent lifecycle event" };
            return new AbstractTUIAgent.StatusResult
            {
                State = state.State,
                Reason = $"Agent hook: {state.Event}",
                IsWorking = state.State == "working",
                Ready = state.State is "completed" or "ready",
                UserInteraction = state.State == "decision"
            };
        }
    }
    /// <summary>
    /// codex maps to ~/.codex/hooks.json; every other kind maps to ~/.claude/settings.json.
    /// </summary>
    static string ConfigPath(string kind) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), kind == "codex" ? ".codex" : ".claude", kind == "codex" ? "hooks.json" : "settings.json");
    /// <summary>
    /// Quotes the executable and endpoint paths with double quotes. IsOurHook still recognises this
    /// string, and RelayCommand returns it for claude.
    /// </summary>
    static string LegacyRelayCommand => $"\"{Environment.ProcessPath}\" --agent-hook \"{EndpointPath}\"";
    /// <summary>
    /// Makes a PowerShell single-quoted literal by doubling embedded quotes, e.g. O'Neil becomes
    /// 'O''Neil'.
    /// </summary>
    static string PowerShellLiteral(string value) => "'" + value.Replace("'", "''") + "'";
    /// <summary>
    /// The codex form uses the PowerShell call operator &amp; on the quoted executable path.
    /// </summary>
    static string RelayCommand(string kind) => kind == "claude"
        ? LegacyRelayCommand
        : $"& {PowerShellLiteral(Environment.ProcessPath!)} --agent-hook {PowerShellLiteral(EndpointPath)}";

    /// <summary>
    /// Builds the exact handler entry that IsPrepared and Install compare with JsonNode.DeepEquals.
    /// Any change to this shape makes existing installs look stale, and Install then replaces them.
    /// Claude gets the executable plus a separate args array, Codex a single command string.
    /// SessionEnd and Interrupt get a 3 second timeout and every other event 10.
    /// </summary>
    static JsonObject RelayHook(string kind, string ev)
    {
        var hook = new JsonObject
        {
            ["type"] = "command",
            ["command"] = kind == "claude" ? Environment.ProcessPath! : RelayCommand(kind),
            ["timeout"] = ev is "SessionEnd" or "Interrupt" ? 3 : 10
        };
        if (kind == "claude")
        {
            hook["args"] = new JsonArray("--agent-hook", EndpointPath);
        }
        return hook;
    }
    /// <summary>
    /// Identifies handlers this code owns so Install removes only those, leaving other hooks. It
    /// accepts the legacy and codex command strings and the executable-plus-args pair. It also
    /// accepts, case-insensitively, powershell.exe -File runs of a kebab-hook- script inside
    /// DirectoryPath.
    /// </summary>
    static bool IsOurHook(JsonNode? hook)
    {
        string command = hook?["command"]?.GetValue<string>() ?? "";
        if (command == LegacyRelayCommand || command == RelayCommand("codex")) return true;
        if (command == Environment.ProcessPath && hook?["args"] is JsonArray arguments && arguments.Count == 2 &&
            arguments[0]?.GetValue<string>() == "--agent-hook" && arguments[1]?.GetValue<string>() == EndpointPath) return true;
        return command.StartsWith("powershell.exe -NoProfile -File \"" + Path.Combine(DirectoryPath, "kebab-hook-"), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// TryHandle turns this exception into a 400 response, and IsPrepared turns it into false.
    /// </summary>
    static void ValidateKind(string kind)
    {
        if (!OperatingSystem.IsWindows() || (kind != "codex" && kind != "claude"))
            throw new InvalidOperationException("Hook setup supports local Windows Codex and Claude terminals");
    }
    /// <summary>
    /// True only when endpoint.json exists and every required event has some group holding a
    /// handler deep-equal to RelayHook. A missing or unparsable config file gives false.
    /// </summary>
    internal static bool IsPrepared(string kind)
    {
        try
        {
            ValidateKind(kind);
            var root = JsonNode.Parse(File.ReadAllText(ConfigPath(kind)));
            var hooks = root?["hooks"];
            if (!File.Exists(EndpointPath)) return false;
            return (kind == "codex" ? Events.Append("Interrupt") : Events).All(ev => hooks?[ev] is JsonArray groups && groups.Any(g => g?["hooks"] is JsonArray items &&
                items.Any(h => JsonNode.DeepEquals(h, RelayHook(kind, ev)))));
        }
        catch { return false; }
    }
    /// <summary>
    /// If the terminal id is not in the provider list, a default JsonElement is passed, so Register
    /// reads an empty id and pid 0.
    /// </summary>
    internal static void BindLaunched(string id, string kind)
    {
        var terminal = AgentComposerPlugin.AiTerminalsProvider?.Invoke()?.FirstOrDefault(t => Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(t, "id"), "") == id);
        Register(terminal ?? default, kind);
    }
    /// <summary>
    /// Replaces any existing binding for the same id. RelayVersion is set to 2 so Receive matches
    /// this binding by callback ancestry rather than terminalId.
    /// </summary>
    static void Register(JsonElement terminal, string kind)
    {
        string id = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(terminal, "id"), "");
        int pid = Kebab.Shared.Json.JsonHelper.GetInt32OrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(terminal, "pid"), 0);
        // The process lookup runs before the lock and before anything is saved. If the pid is not
        // running it throws, no binding is stored, and TryHandle reports the message as a 400.
        using var process = Process.GetProcessById(pid);
        lock (Gate)
        {
            Settings.Bindings[id] = new Binding
            {
                Id = id, Name = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(terminal, "name"), id), Kind = kind, Pid = pid,
                StartTicks = process.StartTime.ToUniversalTime().Ticks, ConfigPath = ConfigPath(kind), RelayVersion = 2
            };
            PluginConfig.Save("agent-hooks", Settings, false);
        }
        // The binding name is read back after the save; it falls back to the id when the terminal
        // row has no name.
        NotifyPlugin.Record(new NotifyPlugin.Item
        {
            Kind = "event",
            At = DateTime.UtcNow.ToString("O"),
            Source = "apply-hook",
            Title = Settings.Bindings[id].Name + " · Status callback registered",
            Body = ConfigPath(kind),
            Trigger = "Explicit hook setup. Registration is not a received lifecycle event; agent activation may still be required.",
            Url = "/?terminal=" + id
        });
    }
    /// <summary>
    /// Read-modify-write of the agent's hook file, called under Gate by TryHandle. Tool-use entries
    /// of ours are removed first. Then, for each lifecycle event, our handlers that differ from
    /// RelayHook are removed, emptied groups are dropped, and the desired handler is added in a new
    /// group if absent. Handlers not recognised by IsOurHook are kept.
    /// </summary>
    static void Install(string kind)
    {
        ValidateKind(kind);
        string path = ConfigPath(kind);
        // A missing file starts from an empty object. A file whose root is not an object yields
        // null and is rejected below, while invalid JSON throws from Parse.
        var root = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : new JsonObject();
        if (root is null) throw new InvalidOperationException("Existing settings must be a JSON object");
        var hooks = root["hooks"] as JsonObject ?? new JsonObject();
        if (root["hooks"] is null) root["hooks"] = hooks; else if (root["hooks"] is not JsonObject) throw new InvalidOperationException("Existing hooks must be a JSON object");
        // These tool-use events are also ignored by Receive, so any of our handlers left there are
        // cleared.
        foreach (string stale in new[] { "PreToolUse", "PostToolUse", "PostToolUseFailure" })
        {
            if (hooks[stale] is not JsonArray staleGroups) continue;
            // Snapshots with ToArray because items are removed from the same arrays while
            // iterating.
            foreach (var group in staleGroups.ToArray())
            {
                if (group?["hooks"] is not JsonArray handlers) continue;
                foreach (var handler in handlers.ToArray()) if (IsOurHook(handler)) handlers.Remove(handler);
                if (handlers.Count == 0) staleGroups.Remove(group);
            }
            if (staleGroups.Count == 0) hooks.Remove(stale);
        }
        foreach (string ev in kind == "codex" ? Events.Append("Interrupt") : Events)
        {
            var groups = hooks[ev] as JsonArray ?? new JsonArray();
            if (hooks[ev] is null) hooks[ev] = groups; else if (hooks[ev] is not JsonArray) throw new InvalidOperationException("Invalid hook event array: " + ev);
            var desired = RelayHook(kind, ev);
            foreach (var group in groups.ToArray())
            {
                if (group?["hooks"] is not JsonArray handlers) continue;
                foreach (var handler in handlers.ToArray()) if (IsOurHook(handler) && !JsonNode.DeepEquals(handler, desired)) handlers.Remove(handler);
                if (handlers.Count == 0) groups.Remove(group);
            }
            // Keeps exactly one desired handler: if it already exists in any group, nothing is
            // added.
            if (!groups.Any(g => g?["hooks"] is JsonArray items && items.Any(h => JsonNode.DeepEquals(h, desired))))
                groups.Add(new JsonObject { ["hooks"] = new JsonArray(desired) });
        }
        Directory.CreateDirectory(DirectoryPath);
        // Rewritten on every install so a changed port or token reaches the relay, which reads
        // this file through the path baked into each hook command.
        File.WriteAllText(Path.Combine(DirectoryPath, "endpoint.json"), JsonSerializer.Serialize(new { url = $"http://127.0.0.1:{Port()}/api/agent-hooks/event", token = Token() }));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        // The comparison is textual, so a file that differs only in formatting from the indented
        // output is rewritten once, with a backup.
        if (!File.Exists(path) || File.ReadAllText(path) != json)
        {
            // Backups go into DirectoryPath named by kind and a UTC yyyyMMddHHmmssfff stamp, so
            // repeated installs never overwrite an earlier backup.
            if (File.Exists(path)) File.Copy(path, Path.Combine(DirectoryPath, kind + "-hooks-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak"));
            // Writes UTF-8 without a BOM to a sibling temp file, then moves it over the original
            // so the config is never left half written.
            File.WriteAllText(path + ".kebab-new", json, new UTF8Encoding(false));
            File.Move(path + ".kebab-new", path, true);
        }
        NotifyPlugin.Record(new NotifyPlugin.Item { Kind = "event", At = DateTime.UtcNow.ToString("O"), Source = "apply-hook", Title = kind + " · Hook configuration saved", Body = path, Trigger = "User confirmed the hook setup preview. Existing unrelated hooks preserved. Agent trust was not changed." });
    }
    /// <summary>
    /// Routes every POST under /api/agent-hooks/ and returns false only for other paths. /event
    /// goes to Receive, /{id}/remove drops a binding, and /{id}/preview or /{id}/apply report or
    /// install. An id of "prepare" means no terminal, with kind taken from the body. Exceptions
    /// after parsing become 400 responses carrying the message.
    /// </summary>
    [KebabSkillDoc("terminal", "POST", "/api/agent-hooks/{id}/preview", "Preview manual hook setup and current callback diagnostics without changing configuration.")]
    [KebabSkillDoc("terminal", "POST", "/api/agent-hooks/{id}/apply", "Apply status hooks directly from the terminal toolbar and return current registration status.", Body = "{confirmed:true}")]
    [KebabSkillDoc("terminal", "POST", "/api/agent-hooks/{id}/remove", "Remove this terminal's hook binding. Shared configuration for other terminals is preserved.")]
    [KebabSkillDoc("terminal", "POST", "/api/agent-hooks/prepare/preview", "Preview hook setup before launching a new terminal agent.", Body = "{kind}")]
    [KebabSkillDoc("terminal", "POST", "/api/agent-hooks/prepare/apply", "Install reviewed shared callbacks before an opt-in agent launch.", Body = "{kind,confirmed:true}")]
    [KebabSkillDoc("terminal", "POST", "/api/agent-hooks/event", "Receive an explicit lifecycle callback. No TUI classification.")]
    internal static bool TryHandle(KebabHttp.HTTPCtx ctx)
    {
        string path = ctx.Request.LocalPath ?? "";
        if (!path.StartsWith("/api/agent-hooks/")) return false;
        if (ctx.Request.Method != "POST") { KebabHttp.WriteJson(ctx.Response, 405, new { ok = false }); return true; }
        var body = KebabHttp.ParseJsonBody(ctx);
        try
        {
            if (path == "/api/agent-hooks/event") { Receive(ctx, body); return true; }
            if (path.EndsWith("/remove"))
            {
                // For /api/agent-hooks/abc/remove, Split gives "", api, agent-hooks, abc, remove,
                // so index 3 is the terminal id.
                string removeId = path.Split('/')[3];
                // Only the binding and stored state are dropped. The agent's hook file is left
                // alone because other terminals share those handlers. States is persisted through
                // a temp file and a move.
                lock (Gate) { Settings.Bindings.Remove(removeId); States.Remove(removeId); PluginConfig.Save("agent-hooks", Settings, false);
                    Directory.CreateDirectory(DirectoryPath); File.WriteAllText(Path.Combine(DirectoryPath, "states.json.new"), JsonSerializer.Serialize(States)); File.Move(Path.Combine(DirectoryPath, "states.json.new"), Path.Combine(DirectoryPath, "states.json"), true); }
                KebabAspNetHost.NudgeBroadcast(); KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, applied = false, status = "not-applied" }); return true;
            }
            // Any other suffix under the prefix, such as /abc/foo, gets 404.
            bool preview = path.EndsWith("/preview"), apply = path.EndsWith("/apply"); if (!preview && !apply) { KebabHttp.WriteJson(ctx.Response, 404, new { ok = false }); return true; }
            string id = path.Split('/')[3];
            // An unknown terminal id yields a default element with no agentKind, so ValidateKind
            // throws and the caller gets 400.
            JsonElement terminal = id == "prepare" ? default : (AgentComposerPlugin.AiTerminalsProvider?.Invoke()?.FirstOrDefault(t => Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(t, "id"), "") == id) ?? default);
            string kind = (id == "prepare" ? Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "kind"), "") : Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(terminal, "agentKind"), "")).ToLowerInvariant();
            ValidateKind(kind);
            if (apply)
            {
                // Only a JSON true passes; the string "true" or a missing field is rejected before
                // any file is touched.
                if (Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "confirmed").ValueKind != JsonValueKind.True) { KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "Use Apply hook to install the status hook" }); return true; }
                // Install runs inside Gate. Register takes Gate itself, so it has to run after
                // this lock is released.
                lock (Gate) Install(kind);
                if (id != "prepare") Register(terminal, kind);
                KebabAspNetHost.NudgeBroadcast();
            }
            Binding? registration;
            HookState? currentState;
            // Snapshot taken under the lock; IsLive below runs outside it.
            lock (Gate) { Settings.Bindings.TryGetValue(id, out registration); States.TryGetValue(id, out currentState); }
            var steps = kind == "codex"
                ? new[] { "Save the configuration below, then open /hooks inside the target Codex terminal yourself.", "Review and trust the Kebab callback entries. If the running session does not load them, resume it in a new Codex process.", "After activation, use the agent normally. Status is connected only after a real lifecycle callback arrives." }
                : new[] { "Save the configuration below, then open /hooks inside the target Claude terminal yourself.", "Review the callback entries. Restart/resume Claude if its running session has not reloaded the configuration.", "Use the agent normally. Status is connected only after a real lifecycle callback arrives." };
            string relayLog = Path.Combine(DirectoryPath, "relay.jsonl");
            // "connected" needs a stored state plus a live registration; a registration without
            // state, or with a dead process, is "waiting". For "prepare" the lookup uses the
            // literal id, so it normally reports not-registered. relayDiagnostics returns the last
            // 12 lines of relay.jsonl.
            KebabHttp.WriteJson(ctx.Response, 200, new
            {
                ok = true, agentKind = kind, configPath = ConfigPath(kind), relayCommand = RelayCommand(kind),
                events = kind == "codex" ? Events.Append("Interrupt").ToArray() : Events, prepared = IsPrepared(kind),
                status = currentState != null && registration != null && IsLive(registration) ? "connected" : (registration == null ? "not-registered" : "waiting"),
                recent = currentState, steps, relayLog, relayDiagnostics = File.Exists(relayLog) ? File.ReadLines(relayLog).TakeLast(12).ToArray() : Array.Empty<string>(),
                warning = apply
                    ? "Configuration saved. Complete activation in the agent; no agent input or trust approval was sent."
                    : "Preview only; no settings changed."
            });
        }
        catch (Exception ex) { KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = ex.Message }); }
        return true;
    }
    /// <summary>
    /// Maps a callback to a state. SessionStart gives ready, UserPromptSubmit working,
    /// PermissionRequest decision, Stop completed, and SessionEnd or Interrupt stopped. Tool-use
    /// events are acknowledged with 200 and not stored.
    /// </summary>
    static void Receive(KebabHttp.HTTPCtx ctx, JsonElement body)
    {
        string ev = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "eventName"), "");
        if (ev == "PreToolUse" || ev == "PostToolUse" || ev == "PostToolUseFailure")
        {
            KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, ignored = "ToolUse hooks disabled" });
            return;
        }
        string session = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "sessionId"), "");
        // A callback without sourceAt is stamped with the current time, so it sorts after earlier
        // stored ones.
        string sourceAt = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "sourceAt"), DateTime.UtcNow.ToString("O"));
        string toolName = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "toolName"), "");
        string state = ev switch
        {
            "SessionStart" => "ready", "UserPromptSubmit" or "PreToolUse" or "PostToolUse" => "working",
            "PermissionRequest" => "decision", "Stop" => "completed", "SessionEnd" or "Interrupt" => "stopped", _ => ""
        };
        if (ev == "PreToolUse" && (toolName == "AskUserQuestion" || toolName == "request_user_input" || toolName.EndsWith("__request_user_input", StringComparison.Ordinal)))
            state = "decision";
        // An unmapped event name or an empty sessionId is rejected with 400 before any binding
        // lookup.
        if (state.Length == 0 || session.Length == 0)
        {
            KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "Valid lifecycle event and sessionId required" });
            return;
        }
        // Expected as an object keyed by pid string with start ticks as string values.
        var ancestry = Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "ancestors");
        string legacyId = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "terminalId"), "");
        lock (Gate)
        {
            // A callback belongs to a binding whose pid appears among the caller's ancestors with
            // the same start time; legacy bindings fall back to the terminalId sent in the body.
            var binding = Settings.Bindings.Values.FirstOrDefault(b => IsLive(b) && (ancestry.ValueKind == JsonValueKind.Object &&
                ancestry.TryGetProperty(b.Pid.ToString(), out var expected) && long.TryParse(Kebab.Shared.Json.JsonHelper.GetStringOrDefault(expected, ""), out var ticks) && SameStart(ticks, b.StartTicks) ||
                b.RelayVersion < 2 && b.Id == legacyId));
            if (binding == null) { KebabHttp.WriteJson(ctx.Response, 409, new { ok = false, error = "No registered live terminal in callback ancestry. Use Apply hook on the target terminal." }); return; }
            // Ordinal comparison of the sourceAt strings; with ISO 8601 round-trip values in the
            // same offset this follows time order. An equal sourceAt is accepted and replaces the
            // stored state, while an earlier one is acknowledged but dropped.
            if (States.TryGetValue(binding.Id, out var previous) && string.CompareOrdinal(sourceAt, previous.SourceAt) < 0)
            {
                KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, ignored = "older callback" });
                return;
            }
            string now = DateTime.UtcNow.ToString("O");
            States[binding.Id] = new HookState { State = state, Event = ev, At = now, Session = session, SourceAt = sourceAt };
            Directory.CreateDirectory(DirectoryPath);
            // Persisted through a temp file and an overwriting move while still holding Gate, so
            // concurrent callbacks cannot interleave writes.
            File.WriteAllText(Path.Combine(DirectoryPath, "states.json.new"), JsonSerializer.Serialize(States));
            File.Move(Path.Combine(DirectoryPath, "states.json.new"), Path.Combine(DirectoryPath, "states.json"), true);
            // Broadcast after the state is stored so clients refresh and ApplyState sees the new
            // value.
            KebabAspNetHost.NudgeBroadcast();
            NotifyPlugin.Record(new NotifyPlugin.Item { Kind = "event", At = now, Source = "hook:" + binding.Kind, Title = ev + (toolName.Length > 0 ? " · " + toolName : ""), Issuer = binding.Name, Body = "Status: " + state, Trigger = $"Explicit {binding.Kind} lifecycle callback; terminal {binding.Id}; session {session}; received {now}", Url = "/?terminal=" + binding.Id });
            KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, state, terminalId = binding.Id });
        }
    }
}
