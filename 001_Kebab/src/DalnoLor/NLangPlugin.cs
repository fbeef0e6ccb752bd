/*
 * Serves an HTTP API under both /api/plugins/nlang/ and /api/nlang/ for creating and driving
 * program-runtime instances. The instances live in a static dictionary guarded by Sync and are
 * persisted to instances.json under the data directory. Init must run first: it sets Root, reloads
 * the saved instances and installs this class's open and dispatch callbacks on NLangRuntimeService
 * unless others are already set. Each route handler looks up its instance under the lock, applies
 * body options, calls NLangRuntimeService, saves all instances and writes the instance back as
 * JSON. Role agents are opened and fed through AgentComposerPlugin hooks, and
 * AgentSnapshotProvider supplies the current agent list.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Kebab.DalnoLor;

internal static class NLangPlugin
{
    /// <summary>
    /// Upper bound on a program file's size in bytes, 512 * 1024 = 524288; a larger file makes
    /// CreateInstance answer 413 without reading it.
    /// </summary>
    private const long MaxProgramBytes = 512 * 1024;
    /// <summary>
    /// Every read or write of Instances, and every save to disk, happens while holding this lock.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Keyed by instance id with case-sensitive comparison, so "A1" and "a1" are separate
    /// instances.
    /// </summary>
    private static readonly Dictionary<string, NLangInstance> Instances = new(StringComparer.Ordinal);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Stays empty until Init runs, so InstancesPath would resolve against the current directory
    /// before then.
    /// </summary>
    private static string Root = "";
    /// <summary>
    /// Assigned from outside this class; each returned element is read for the string properties
    /// "name", "id", "state" and "agentKind", and a null provider counts as an empty list.
    /// </summary>
    public static Func<List<JsonElement>>? AgentSnapshotProvider;
    private static string InstancesPath => Path.Combine(Root, "instances.json");

    /// <summary>
    /// Loading clears any instances already held, so calling Init again replaces memory with the
    /// file contents. The ??= assignments keep any opener or dispatcher that was installed earlier.
    /// </summary>
    public static void Init(string dataDir)
    {
        Root = Path.Combine(dataDir, "nlang");
        Directory.CreateDirectory(Root);
        LoadInstances();
        NLangRuntimeService.AgentOpener ??= OpenRoleAgent;
        NLangRuntimeService.AgentDispatcher ??= DispatchRoleAgent;
    }

    /// <summary>
    /// Returns false only when the path has neither prefix, so other handlers can try it; any
    /// matching path that fits no route gets a 404 here and returns true. The prefix check ignores
    /// case, but the HTTP method and the route words after it must match exactly. Example: POST
    /// /api/nlang/instances/abc/run gives sub "instances/abc/run", then parts ["abc","run"], then
    /// RunInstance.
    /// </summary>
    public static bool TryHandle(KebabHttp.HTTPCtx ctx)
    {
        var path = ctx.Request.LocalPath ?? "";
        var method = ctx.Request.Method ?? "GET";
        string sub;
        if (path.StartsWith("/api/plugins/nlang/", StringComparison.OrdinalIgnoreCase))
            sub = path["/api/plugins/nlang/".Length..];
        else if (path.StartsWith("/api/nlang/", StringComparison.OrdinalIgnoreCase))
            sub = path["/api/nlang/".Length..];
        else
            return false;

        if (sub == "state" && method == "GET") return State(ctx);
        if (sub == "agents" && method == "GET") return Agents(ctx);
        if (sub == "instances" && method == "GET") return ListInstances(ctx);
        if (sub == "instances" && method == "POST") return CreateInstance(ctx);
        if (sub.StartsWith("instances/", StringComparison.OrdinalIgnoreCase))
        {
            var rest = sub["instances/".Length..];
            // Empty segments are dropped, so "instances//abc/" still yields the single part "abc"
            // and routes to GetInstance for GET.
            var parts = rest.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 1 && method == "GET") return GetInstance(ctx, parts[0]);
            if (parts.Length == 2 && method == "POST" && parts[1] == "agents") return UpdateAgents(ctx, parts[0]);
            if (parts.Length == 2 && method == "POST" && parts[1] == "open-agents") return OpenAgents(ctx, parts[0]);
            if (parts.Length == 2 && method == "POST" && parts[1] == "step") return StepInstance(ctx, parts[0]);
            if (parts.Length == 2 && method == "POST" && parts[1] == "run") return RunInstance(ctx, parts[0]);
        }

        KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "nlang route not found" });
        return true;
    }

    private static bool State(KebabHttp.HTTPCtx ctx)
    {
        List<NLangInstance> list;
        // The list is built inside the lock so the dictionary is not enumerated while another
        // request adds to it.
        lock (Sync) list = Instances.Values.Select(Snapshot).ToList();
        KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, agents = AgentOptions(), instances = list, root = Root });
        return true;
    }

    private static bool Agents(KebabHttp.HTTPCtx ctx)
    {
        KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, agents = AgentOptions() });
        return true;
    }

    private static bool ListInstances(KebabHttp.HTTPCtx ctx)
    {
        List<NLangInstance> list;
        lock (Sync) list = Instances.Values.Select(Snapshot).ToList();
        KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, instances = list });
        return true;
    }

    private static bool GetInstance(KebabHttp.HTTPCtx ctx, string id)
    {
        lock (Sync)
        {
            if (!Instances.TryGetValue(id, out var instance))
            {
                KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "nlang instance not found", id });
                return true;
            }

            KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, instance = Snapshot(instance) });
        }

        return true;
    }

    /// <summary>
    /// Validation failures answer 400 when no path is given, 404 when the file is missing and 413
    /// when it is too large. Any exception, including failures inside NLangRuntimeService, becomes
    /// a 500 carrying the exception message. The relative path is resolved against the process's
    /// current directory.
    /// </summary>
    private static bool CreateInstance(KebabHttp.HTTPCtx ctx)
    {
        try
        {
            var body = ParseBody(ctx);
            var path = JsonString(body, "path");
            if (string.IsNullOrWhiteSpace(path))
            {
                KebabHttp.WriteJson(ctx.Response, 400, new { ok = false, error = "path required" });
                return true;
            }

            var fullPath = Path.GetFullPath(path);
            if (!File.Exists(fullPath))
            {
                KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "program file not found", path = fullPath });
                return true;
            }

            var info = new FileInfo(fullPath);
            if (info.Length > MaxProgramBytes)
            {
                KebabHttp.WriteJson(ctx.Response, 413, new { ok = false, error = "program file too large", maxBytes = MaxProgramBytes });
                return true;
            }

            var program = File.ReadAllText(fullPath);
            // The name falls back from "name" to "displayName". The dispatch mode, agent kind and
            // sender default to "queue", "codex" and "nlang-runtime", and the workdir defaults to
            // the program file's folder.
            var options = new NLangRuntimeOptions
            {
                InstanceId = JsonString(body, "instanceId"),
                Name = FirstNonEmpty(JsonString(body, "name"), JsonString(body, "displayName")),
                CompilerAgent = JsonString(body, "compilerAgent"),
                ExecutingAgent = JsonString(body, "executingAgent"),
                ValidatingAgent = JsonString(body, "validatingAgent"),
                AgentCooperationEnabled = JsonBool(body, "agentCooperation") || JsonBool(body, "agentCooperationEnabled"),
                OpenAgents = JsonBool(body, "openAgents"),
                AgentDispatchMode = FirstNonEmpty(JsonString(body, "agentDispatchMode"), "queue"),
                AgentKind = FirstNonEmpty(JsonString(body, "agentKind"), "codex"),
                SenderName = FirstNonEmpty(JsonString(body, "senderName"), "nlang-runtime"),
                Workdir = FirstNonEmpty(JsonString(body, "workdir"), Path.GetDirectoryName(fullPath) ?? Environment.CurrentDirectory)
            };
            // The instance is created, its agents opened and, when autoRun is set, run for the
            // value 100 before it is stored. A failure in any of these steps leaves nothing
            // registered or saved.
            var instance = NLangRuntimeService.CreateInstance(fullPath, program, options);
            if (options.OpenAgents)
                    NLangRuntimeService.OpenRoleAgents(instance);
            if (JsonBool(body, "autoRun"))
                NLangRuntimeService.Run(instance, 100);

            lock (Sync)
            {
                // An instance id that already exists is overwritten by the new instance.
                Instances[instance.Id] = instance;
                SaveInstancesLocked();
            }
            KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, instance = Snapshot(instance) });
        }
        catch (Exception ex)
        {
            KebabHttp.WriteJson(ctx.Response, 500, new { ok = false, error = ex.Message });
        }

        return true;
    }

    /// <summary>
    /// Turns cooperation on before opening, and the flag stays on afterwards even if opening fails.
    /// </summary>
    private static bool OpenAgents(KebabHttp.HTTPCtx ctx, string id)
    {
        lock (Sync)
        {
            if (!Instances.TryGetValue(id, out var instance))
            {
                KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "nlang instance not found", id });
                return true;
            }

            instance.AgentCooperationEnabled = true;
            NLangRuntimeService.OpenRoleAgents(instance);
            SaveInstancesLocked();
            KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, instance = Snapshot(instance) });
        }
        return true;
    }

    /// <summary>
    /// The body is parsed before taking the lock; missing role fields reach UpdateAgents as empty
    /// strings.
    /// </summary>
    private static bool UpdateAgents(KebabHttp.HTTPCtx ctx, string id)
    {
        var body = ParseBody(ctx);
        lock (Sync)
        {
            if (!Instances.TryGetValue(id, out var instance))
            {
                KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "nlang instance not found", id });
                return true;
            }

            NLangRuntimeService.UpdateAgents(
                instance,
                JsonString(body, "compilerAgent"),
                JsonString(body, "executingAgent"),
                JsonString(body, "validatingAgent"));
            SaveInstancesLocked();
            KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, instance = Snapshot(instance) });
        }
        return true;
    }

    private static bool StepInstance(KebabHttp.HTTPCtx ctx, string id)
    {
        lock (Sync)
        {
            if (!Instances.TryGetValue(id, out var instance))
            {
                KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "nlang instance not found", id });
                return true;
            }

            // Unlike UpdateAgents, this parses the body while the lock is held.
            var body = ParseBody(ctx);
            ApplyRuntimeControlOptions(instance, body);
            NLangRuntimeService.Step(instance);
            SaveInstancesLocked();
            KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, instance = Snapshot(instance) });
        }
        return true;
    }

    private static bool RunInstance(KebabHttp.HTTPCtx ctx, string id)
    {
        lock (Sync)
        {
            if (!Instances.TryGetValue(id, out var instance))
            {
                KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "nlang instance not found", id });
                return true;
            }

            var body = ParseBody(ctx);
            ApplyRuntimeControlOptions(instance, body);
            // The same value 100 is passed here as in CreateInstance's auto-run.
            NLangRuntimeService.Run(instance, 100);
            SaveInstancesLocked();
            KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, instance = Snapshot(instance) });
        }

        return true;
    }

    /// <summary>
    /// Each field changes only when the body supplies a non-blank value, and cooperation can only
    /// be switched on here, never off. openAgents also forces cooperation on before opening.
    /// </summary>
    private static void ApplyRuntimeControlOptions(NLangInstance instance, JsonElement body)
    {
        if (JsonBool(body, "agentCooperation") || JsonBool(body, "agentCooperationEnabled"))
            instance.AgentCooperationEnabled = true;
        var dispatchMode = JsonString(body, "agentDispatchMode");
        if (!string.IsNullOrWhiteSpace(dispatchMode))
            instance.AgentDispatchMode = dispatchMode;
        var senderName = JsonString(body, "senderName");
        if (!string.IsNullOrWhiteSpace(senderName))
            instance.SenderName = senderName;
        var agentKind = JsonString(body, "agentKind");
        if (!string.IsNullOrWhiteSpace(agentKind))
            instance.AgentKind = agentKind;
        var workdir = JsonString(body, "workdir");
        if (!string.IsNullOrWhiteSpace(workdir))
            instance.Workdir = workdir;
        if (JsonBool(body, "openAgents"))
        {
            instance.AgentCooperationEnabled = true;
            NLangRuntimeService.OpenRoleAgents(instance);
        }
    }

    /// <summary>
    /// Registered as NLangRuntimeService.AgentOpener. It reports "already-open" with the existing
    /// terminal id when an agent of that exact name exists. Otherwise it creates a terminal running
    /// DefaultAgentCommand in the request's workdir, falling back to the current directory. Any 2xx
    /// status from CreateTerminal counts as "opened", and any other status returns the response
    /// body as the error.
    /// </summary>
    private static NLangAgentOpenResult OpenRoleAgent(NLangAgentOpenRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.AgentName))
            return new NLangAgentOpenResult { Success = false, Verdict = "missing-agent-name" };
        var existing = FindAgentByName(request.AgentName);
        if (existing != null)
            return new NLangAgentOpenResult { Success = true, Verdict = "already-open", TerminalId = JsonString(existing.Value, "id") };
        if (AgentComposerPlugin.CreateTerminal == null)
            return new NLangAgentOpenResult { Success = false, Verdict = "create-terminal-missing", Error = "Agent Composer terminal create hook missing" };
        var agentKind = string.IsNullOrWhiteSpace(request.AgentKind) ? "codex" : request.AgentKind.Trim();
        var workdir = string.IsNullOrWhiteSpace(request.Workdir) ? Environment.CurrentDirectory : request.Workdir;
        var result = AgentComposerPlugin.CreateTerminal(request.AgentName, workdir, DefaultAgentCommand(agentKind), 120, 30);
        return new NLangAgentOpenResult
        {
            Success = result.status >= 200 && result.status < 300,
            Verdict = result.status >= 200 && result.status < 300 ? "opened" : "open-failed",
            Error = result.status >= 200 && result.status < 300 ? "" : result.body,
            TerminalId = ExtractTerminalId(result.body)
        };
    }

    /// <summary>
    /// Registered as NLangRuntimeService.AgentDispatcher. It types the prompt into the named
    /// agent's terminal and, only if that succeeds, submits it with an Enter key, or with a CRLF
    /// input when no key hook exists. The result reflects the submit step, or the first step when
    /// that one failed.
    /// </summary>
    private static NLangAgentDispatchResult DispatchRoleAgent(NLangAgentDispatchRequest request)
    {
        var existing = FindAgentByName(request.AgentName);
        if (existing == null)
            return new NLangAgentDispatchResult { Success = false, Verdict = "not-found", Error = "agent terminal not found" };
        var id = JsonString(existing.Value, "id");
        if (string.IsNullOrWhiteSpace(id))
            return new NLangAgentDispatchResult { Success = false, Verdict = "no-terminal-id", Error = "agent terminal has no id" };
        if (AgentComposerPlugin.SendAiInput == null)
            return new NLangAgentDispatchResult { Success = false, Verdict = "send-input-missing", TerminalId = id, Error = "Agent Composer input hook missing" };
        var senderName = string.IsNullOrWhiteSpace(request.SenderName) ? "nlang-runtime" : request.SenderName;
        // Trim removes only the outer spaces. With Action "run", InstanceId "i1" and an empty
        // StepId the reason is "nlang run i1".
        var reason = $"nlang {request.Action} {request.InstanceId} {request.StepId}".Trim();
        var (status, body) = AgentComposerPlugin.SendAiInput(id, request.Prompt, senderName, reason, "nlang", "dispatch");
        var submitStatus = status;
        var submitBody = body ?? "";
        if (status >= 200 && status < 300)
        {
            var submit = AgentComposerPlugin.SendAiKey != null
                ? AgentComposerPlugin.SendAiKey(id, "enter", senderName, reason)
                : AgentComposerPlugin.SendAiInput(id, "\r\n", senderName, reason, "nlang", "dispatch.submit");
            submitStatus = submit.status;
            // A null body from the submit call keeps the body returned by the prompt call.
            submitBody = submit.body ?? submitBody;
        }
        return new NLangAgentDispatchResult
        {
            Success = submitStatus >= 200 && submitStatus < 300,
            Verdict = submitStatus >= 200 && submitStatus < 300 ? "sent" : "send-failed",
            Error = submitStatus >= 200 && submitStatus < 300 ? "" : submitBody,
            TerminalId = id,
            ResponseText = LooksLikeAgentJson(submitBody) ? submitBody : ""
        };
    }

    /// <summary>
    /// Returns the first agent whose "name" matches case-sensitively. A provider that throws is
    /// treated the same as finding no agent.
    /// </summary>
    private static JsonElement? FindAgentByName(string name)
    {
        try
        {
            foreach (var agent in AgentSnapshotProvider?.Invoke() ?? new List<JsonElement>())
            {
                if (string.Equals(JsonString(agent, "name"), name, StringComparison.Ordinal))
                    return agent;
            }
        }
        catch
        {
            // ignore
        }

        return null;
    }

    /// <summary>
    /// Known kinds map to fixed command lines, and an empty kind maps to the same line as "codex".
    /// Any other kind is lowercased and run as a shell command itself, so "MyTool --x" becomes
    /// "mytool --x". The command is wrapped in cmd.exe /d /c on Windows and in bash -lc elsewhere.
    /// </summary>
    private static string[] DefaultAgentCommand(string kind)
    {
        var windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        var clean = (kind ?? "").Trim().ToLowerInvariant();
        var shellCommand = clean switch
        {
            "claude" => "claude --dangerously-skip-permissions",
            "codex" => "codex --yolo",
            "" => "codex --yolo",
            _ => clean
        };
        return windows
            ? new[] { "cmd.exe", "/d", "/c", shellCommand }
            : new[] { "bash", "-lc", shellCommand };
    }

    /// <summary>
    /// Accepts either a top-level "id" or "terminal.id". Blank or unparsable bodies, and bodies
    /// with neither field, give an empty string.
    /// </summary>
    private static string ExtractTerminalId(string? body)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = doc.RootElement;
            var direct = JsonString(root, "id");
            if (!string.IsNullOrWhiteSpace(direct)) return direct;
            if (root.TryGetProperty("terminal", out var terminal))
            {
                var nested = JsonString(terminal, "id");
                if (!string.IsNullOrWhiteSpace(nested)) return nested;
            }
        }
        catch
        {
            // ignore
        }

        return "";
    }

    private static void LoadInstances()
    {
        lock (Sync)
        {
            // Clearing happens first, so a missing or unreadable file leaves the dictionary empty
            // rather than partly loaded.
            Instances.Clear();
            try
            {
                if (!File.Exists(InstancesPath)) return;
                var loaded = JsonSerializer.Deserialize<List<NLangInstance>>(File.ReadAllText(InstancesPath), JsonOptions) ?? new List<NLangInstance>();
                foreach (var item in loaded)
                {
                    // Entries that are null or have a blank id are skipped; when ids repeat, the
                    // later entry wins.
                    if (!string.IsNullOrWhiteSpace(item?.Id))
                        Instances[item.Id] = item;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[nlang] failed to load persisted instances: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// The caller must already hold Sync. Data is written to a .tmp file and then moved over the
    /// old file, so a failed write leaves the previous file in place. Errors are only logged, so
    /// the handlers still answer 200 when saving fails.
    /// </summary>
    private static void SaveInstancesLocked()
    {
        try
        {
            Directory.CreateDirectory(Root);
            var tmp = InstancesPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Instances.Values.ToList(), JsonOptions));
            if (File.Exists(InstancesPath)) File.Delete(InstancesPath);
            File.Move(tmp, InstancesPath);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[nlang] failed to persist instances: " + ex.Message);
        }
    }

    private static bool LooksLikeAgentJson(string? text)
    {
        var trimmed = (text ?? "").Trim();
        return trimmed.StartsWith("{", StringComparison.Ordinal) && trimmed.EndsWith("}", StringComparison.Ordinal);
    }

    /// <summary>
    /// The three built-in roles come first, followed by every named agent from the provider.
    /// Grouping by name ignores case and keeps the first entry, so a provider agent called
    /// "Compiler_Agent" is dropped in favour of the built-in role. Errors from the provider are
    /// ignored, leaving just the built-ins.
    /// </summary>
    private static List<object> AgentOptions()
    {
        var agents = new List<object>
        {
            new { name = "compiler_agent", kind = "kebab", role = "compiler", state = "ready" },
            new { name = "executing_agent", kind = "kebab", role = "executor", state = "ready" },
            new { name = "validating_agent", kind = "kebab", role = "validator", state = "ready" }
        };
        try
        {
            foreach (var item in AgentSnapshotProvider?.Invoke() ?? new List<JsonElement>())
            {
                var name = JsonString(item, "name");
                if (!string.IsNullOrWhiteSpace(name))
                    agents.Add(new { name, kind = "agent-composer", role = "agent", state = JsonString(item, "state"), agentKind = JsonString(item, "agentKind") });
            }
        }
        catch { }
        // The entries are anonymous types, so their name is read back through reflection.
        return agents.GroupBy(agent => ReadAnonString(agent, "name"), StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
    }

    /// <summary>
    /// Returns the instance it is given; responses serialize that live object.
    /// </summary>
    private static NLangInstance Snapshot(NLangInstance instance) => instance;

    /// <summary>
    /// An empty body, a whitespace-only body or invalid JSON all become an empty object, so the
    /// readers below then see every field as missing.
    /// </summary>
    private static JsonElement ParseBody(KebabHttp.HTTPCtx ctx)
    {
        try
        {
            var text = ctx.Request.Body is { Length: > 0 } ? Encoding.UTF8.GetString(ctx.Request.Body) : "{}";
            return JsonSerializer.Deserialize<JsonElement>(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        }
        catch
        {
            return JsonSerializer.Deserialize<JsonElement>("{}");
        }
    }

    /// <summary>
    /// Non-string values such as numbers or null are treated as absent and give an empty string.
    /// </summary>
    private static string JsonString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object) return "";
        if (!element.TryGetProperty(name, out var value)) return "";
        if (value.ValueKind != JsonValueKind.String) return "";
        return value.GetString() ?? "";
    }

    /// <summary>
    /// Accepts the JSON literal true or the string "true" in any case; "1", 1 or "yes" all give
    /// false.
    /// </summary>
    private static bool JsonBool(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object) return false;
        if (!element.TryGetProperty(name, out var value)) return false;
        return value.ValueKind == JsonValueKind.True ||
               (value.ValueKind == JsonValueKind.String && string.Equals(value.GetString(), "true", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whitespace-only values are skipped like empty ones; with no usable value the result is an
    /// empty string.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";

    /// <summary>
    /// A missing property or a null value gives an empty string.
    /// </summary>
    private static string ReadAnonString(object value, string propertyName)
    {
        var prop = value.GetType().GetProperty(propertyName);
        return prop?.GetValue(value)?.ToString() ?? "";
    }

}
