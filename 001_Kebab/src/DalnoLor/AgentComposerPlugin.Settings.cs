/*
 * Stores the agent composer's default-agent settings and provisions agents from them; it also
 * holds route-parsing helpers, test hooks and the lifecycle and metrics of the delivery pump.
 * Settings live as JSON under the data directory, are read and written under one lock, and are
 * normalized on every load and save, so callers always get a lower-case kind, a canonical workdir
 * policy and clamped terminal sizes. AgentEnsure connects these pieces. It reuses a runtime agent
 * with the requested name, or else binds a terminal that already has that name. Only when neither
 * exists does it split the configured command, resolve a working directory and create a new
 * terminal. The delivery pump is started and stopped under its own gate, and each restart builds a
 * fresh pump with a generation-numbered loop.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using System.Linq;
using Kebab.DalnoLor;
using static Kebab.DalnoLor.KebabHttp;

namespace Kebab.DalnoLor;

static partial class AgentComposerPlugin
{
    /// <summary>
    /// Picks the plugin function from the reason. Any reason containing "conversation", in any
    /// case, maps to "conversation.send_message". Every other reason, including null, maps to
    /// "patrol". The config is loaded once and the same instance is used for both formatting and
    /// delivery.
    /// </summary>
    internal static AgentSendResult DeliverFromOverseer(string agentName, string sender, string reason, string message, string mode, string terminalId = "")
    {
        var pluginFunction = (reason ?? "").Contains("conversation", StringComparison.OrdinalIgnoreCase)
            ? "conversation.send_message"
            : "patrol";
        var cfg = LoadConfig();
        var formatted = FormatAgentMessage(cfg, agentName, sender, reason, message, new(), new(), "overseer", pluginFunction);
        // The trailing arguments are positional and closely match the pump's call in
        // StartDeliveryPump, though the ninth argument is true here and false there. A change to
        // DeliverAgentMessage's parameter order must be made in both places.
        return DeliverAgentMessage(cfg, agentName, sender, reason, formatted, mode, true, new(), true, terminalId, null, null, null, 1500, "", "", null, 150, "overseer", pluginFunction);
    }

    /// <summary>
    /// Test hook. Each JSON string is parsed into its own document and its root is cloned, because
    /// the element would be unusable once the document is disposed at the end of the iteration. A
    /// null sequence yields no terminals, and malformed JSON throws from JsonDocument.Parse.
    /// </summary>
    internal static object[] InternalBuildAgentRowsForTest(IEnumerable<string> terminalJson, Config? config = null)
    {
        var terminals = new List<JsonElement>();
        foreach (var json in terminalJson ?? Array.Empty<string>())
        {
            using var doc = JsonDocument.Parse(json);
            terminals.Add(doc.RootElement.Clone());
        }
        return BuildAgentRows(terminals, config ?? new Config());
    }

    /// <summary>
    /// Same parsing as the row test hook, but it feeds BuildOverseerSnapshots instead. A null
    /// config is replaced by a default Config.
    /// </summary>
    internal static List<OverseerAgentSnapshot> InternalBuildOverseerSnapshotsForTest(IEnumerable<string> terminalJson, Config? config = null)
    {
        var terminals = new List<JsonElement>();
        foreach (var json in terminalJson ?? Array.Empty<string>())
        {
            using var doc = JsonDocument.Parse(json);
            terminals.Add(doc.RootElement.Clone());
        }
        return BuildOverseerSnapshots(terminals, config ?? new Config());
    }

    /// <summary>
    /// With a null config, the row hook and this method each create their own default Config, so
    /// rows and processors are built from two separate but equal instances.
    /// </summary>
    internal static object InternalBuildProcessorsForTest(IEnumerable<string> terminalJson, Config? config = null)
    {
        var rows = InternalBuildAgentRowsForTest(terminalJson, config);
        var safeConfig = config ?? new Config();
        return BuildProcessorsSnapshot(rows, safeConfig);
    }

    /// <summary>
    /// Serializing through the object type writes the runtime type's properties rather than only
    /// those of the declared return type.
    /// </summary>
    internal static string InternalRedactSdkJsonForTest(Kebab.Shared.AgentComposer.SdkAgentConfig sdk)
        => JsonSerializer.Serialize<object>(RedactSdk(sdk));

    /// <summary>
    /// Accepts either of two prefixes, compared case-insensitively, and returns the remainder. For
    /// example, "/api/plugins/ai-loop-console/agents/x/sdk" gives sub "agents/x/sdk". A null path
    /// returns false with an empty sub.
    /// </summary>
    static bool TryGetSubPath(string path, out string sub)
    {
        sub = "";
        path ??= "";
        if (path.StartsWith("/api/plugins/agent-composer/", StringComparison.OrdinalIgnoreCase))
        {
            sub = path["/api/plugins/agent-composer/".Length..];
            return true;
        }
        if (path.StartsWith("/api/plugins/ai-loop-console/", StringComparison.OrdinalIgnoreCase))
        {
            sub = path["/api/plugins/ai-loop-console/".Length..];
            return true;
        }
        return false;
    }

    static bool IsAgentSdkSubPath(string sub, out string agentName)
        => IsAgentNamedSubPath(sub, "/sdk", out agentName);

    /// <summary>
    /// The length check requires at least one character between "agents/" and the suffix, so
    /// "agents//sdk" (11 = 7 + 4) is rejected. "agents/my%20bot/sdk" with suffix "/sdk" yields the
    /// encoded "my%20bot", which unescapes to "my bot". Only the prefix and suffix are checked, so
    /// the name may itself contain slashes.
    /// </summary>
    static bool IsAgentNamedSubPath(string sub, string suffix, out string agentName)
    {
        agentName = "";
        if (!sub.StartsWith("agents/", StringComparison.OrdinalIgnoreCase)
            || !sub.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
            || sub.Length <= "agents/".Length + suffix.Length)
            return false;
        var encoded = sub.Substring("agents/".Length, sub.Length - "agents/".Length - suffix.Length);
        agentName = Uri.UnescapeDataString(encoded);
        return true;
    }

    /// <summary>
    /// Same shape as IsAgentNamedSubPath, but the id is returned as it appears in the path, without
    /// URL-unescaping.
    /// </summary>
    static bool IsTemplateVariablesSubPath(string sub, out string id)
    {
        id = "";
        if (!sub.StartsWith("scheduled-messages/", StringComparison.OrdinalIgnoreCase)
            || !sub.EndsWith("/template-variables", StringComparison.OrdinalIgnoreCase)
            || sub.Length <= "scheduled-messages/".Length + "/template-variables".Length)
            return false;
        id = sub.Substring("scheduled-messages/".Length, sub.Length - "scheduled-messages/".Length - "/template-variables".Length);
        return true;
    }

    /// <summary>
    /// A null dictionary, a missing key and an empty value all return null, so callers can treat
    /// the three cases alike.
    /// </summary>
    static string? GetRouteValue(IReadOnlyDictionary<string, string> routeValues, string key)
        => routeValues != null && routeValues.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value) ? value : null;

    static void Err400(HTTPCtx ctx, string msg) => Json(ctx.Response, 400, new { ok = false, msg });

    /// <summary>
    /// Produces lower-case hex, two characters per byte, which gives 64 characters for SHA-256. A
    /// null input hashes the empty byte array.
    /// </summary>
    static string ComputeSha256Hex(byte[] bytes)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(bytes ?? Array.Empty<byte>());
        var sb = new StringBuilder(hash.Length * 2);
        for (var i = 0; i < hash.Length; i++)
            sb.Append(hash[i].ToString("x2"));
        return sb.ToString();
    }

    static string NewId() => Ids.NewShort();

    /// <summary>
    /// Takes the same gate as SaveAgentComposerSettings, so a load in this process never reads a
    /// half-written file. Any failure (missing file, I/O error or bad JSON) returns normalized
    /// defaults instead of throwing. A corrupt file therefore behaves as defaults and is replaced
    /// on the next save.
    /// </summary>
    internal static AgentComposerSettings LoadAgentComposerSettings()
    {
        lock (AgentComposerSettingsGate)
        {
            try
            {
                var path = AgentComposerSettingsPath();
                if (!File.Exists(path)) return NormalizeSettings(new AgentComposerSettings());
                var raw = File.ReadAllText(path);
                var loaded = JsonSerializer.Deserialize<AgentComposerSettings>(raw, AgentComposerJsonOptions);
                return NormalizeSettings(loaded ?? new AgentComposerSettings());
            }
            catch { return NormalizeSettings(new AgentComposerSettings()); }
        }
    }

    private static ApiResponse AgentSettingsGet() => Ok(BuildSettingsPayload());

    /// <summary>
    /// AI callers must supply senderName and reason. The nested DefaultAgent patch is applied first
    /// and the top-level fields second, so a field given in both places takes its top-level value.
    /// Null fields in either patch keep the stored value.
    /// </summary>
    private static ApiResponse AgentSettingsUpdate(AgentComposerSettingsUpdateRequest? request, bool ai)
    {
        request ??= new AgentComposerSettingsUpdateRequest();
        if (ai && string.IsNullOrWhiteSpace(request.SenderName))
            return BadRequest("senderName required");
        if (ai && string.IsNullOrWhiteSpace(request.Reason))
            return BadRequest("reason required");

        var settings = LoadAgentComposerSettings();
        ApplyDefaultAgentPatch(settings.DefaultAgent, request.DefaultAgent);
        ApplyDefaultAgentPatch(settings.DefaultAgent, new AgentComposerDefaultAgentSettingsPatch
        {
            Enabled = request.Enabled,
            Kind = request.Kind,
            Command = request.Command,
            WorkdirPolicy = request.WorkdirPolicy,
            Workdir = request.Workdir,
            Cols = request.Cols,
            Rows = request.Rows
        });
        // Normalizing here makes the response show the clamped, canonical values.
        // SaveAgentComposerSettings normalizes again before writing.
        settings = NormalizeSettings(settings);
        SaveAgentComposerSettings(settings);
        return Ok(new { ok = true, settings });
    }

    /// <summary>
    /// Returns 409 when the default agent is disabled, and 400 when the kind does not resolve to a
    /// profile that supports a TUI. After those checks it tries three outcomes in order: an
    /// existing runtime agent ("exists"), an existing terminal with that name bound as a TUI agent
    /// ("ready", or "pending" if binding returns null), or a newly created terminal.
    /// </summary>
    private static ApiResponse AgentEnsure(AgentEnsureRequest? request, bool ai)
    {
        request ??= new AgentEnsureRequest();
        if (ai && string.IsNullOrWhiteSpace(request.SenderName))
            return BadRequest("senderName required");
        if (ai && string.IsNullOrWhiteSpace(request.Reason))
            return BadRequest("reason required");
        var name = (request.Name ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name)) return BadRequest("name required");

        var settings = LoadAgentComposerSettings();
        var def = settings.DefaultAgent ?? new AgentComposerDefaultAgentSettings();
        if (!def.Enabled)
            return new ApiResponse(409, new { ok = false, msg = "default agent disabled", settings });
        var profile = Kebab.Shared.AgentComposer.AgentUtilities.Resolve(def.Kind);
        if (profile == null || !profile.SupportsTui)
            return BadRequest("unsupported default agent kind: " + FirstNonEmpty(def.Kind, "(empty)"));

        AgentRuntime.Keep();
        var existing = AgentRuntime.Find(name);
        if (existing != null)
            return Ok(new { ok = true, created = false, status = "exists", row = BuildAbstractAgentRow(existing, null), settings = LoadAgentComposerSettings() });

        // Terminal names are matched case-insensitively, and the first match is used.
        var snapshot = FindTerminalSnapshotByName(name);
        if (snapshot != null)
        {
            var id = JsonString(snapshot.Value, "id");
            var bound = AgentRuntime.BindTerminalAsTuiAgent(id, def.Kind, name);
            if (bound != null)
            {
                bound.Readiness();
                return Ok(new { ok = true, created = false, status = "ready", agentName = name, row = BuildAbstractAgentRow(bound, null), terminal = snapshot.Value, settings });
            }
            return Ok(new { ok = true, created = false, status = "pending", agentName = name, terminal = snapshot.Value, settings });
        }

        // If the command splits into no arguments, the kind alone becomes the command, so terminal
        // creation never receives an empty argument list.
        var args = SplitDefaultAgentCommand(def.Command);
        if (args.Length == 0) args = new[] { def.Kind };
        var workdir = ResolveDefaultAgentWorkdir(def, request.Workdir, name);
        var created = AgentRuntime.CreateTerminal(name, workdir, args, def.Cols, def.Rows);
        var create = ParseTerminalCreateResponse(created.body);
        // A failure is either a non-2xx status or a JSON body with "ok": false. Upstream statuses
        // of 400 or above are passed through. Anything else, such as a 2xx with ok false or a 3xx,
        // is reported as 502.
        if (created.status < 200 || created.status >= 300 || TerminalCreateResponseIsFailure(create))
        {
            var status = created.status >= 400 ? created.status : 502;
            return new ApiResponse(status, new { ok = false, msg = "terminal create failed", status = created.status, create, settings });
        }

        AgentRuntime.Keep();
        var terminalId = TerminalCreateResponseString(create, "id");
        // If binding returns null, the agent is looked up by name. If that also finds nothing, the
        // status is "pending" and row is null.
        var createdAgent = AgentRuntime.BindTerminalAsTuiAgent(terminalId, def.Kind, name) ?? AgentRuntime.Find(name);
        return Ok(new { ok = true, created = true, status = createdAgent == null ? "pending" : "ready", agentName = name, row = createdAgent == null ? null : BuildAbstractAgentRow(createdAgent, null), terminal = create, workdir, command = args, settings });
    }

    private static object BuildSettingsPayload() => new { ok = true, settings = LoadAgentComposerSettings() };

    /// <summary>
    /// The directory is created before writing, falling back to DataDir when the path has no
    /// directory part. Because it normalizes again here, the file on disk is normalized even if the
    /// caller skipped that step.
    /// </summary>
    private static void SaveAgentComposerSettings(AgentComposerSettings settings)
    {
        lock (AgentComposerSettingsGate)
        {
            var path = AgentComposerSettingsPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? Kebab.DalnoLor.Config.DataDir);
            File.WriteAllText(path, JsonSerializer.Serialize(NormalizeSettings(settings), AgentComposerJsonOptions));
        }
    }

    /// <summary>
    /// Mutates the given instance and returns it; no copy is made.
    /// </summary>
    private static AgentComposerSettings NormalizeSettings(AgentComposerSettings settings)
    {
        settings ??= new AgentComposerSettings();
        settings.DefaultAgent = NormalizeDefaultAgent(settings.DefaultAgent);
        return settings;
    }

    /// <summary>
    /// Kind defaults to "codex" and is trimmed and lower-cased. Command defaults to the kind, is
    /// trimmed, and then gets the codex model check. The workdir policy is mapped to its canonical
    /// name and the workdir is trimmed.
    /// </summary>
    private static AgentComposerDefaultAgentSettings NormalizeDefaultAgent(AgentComposerDefaultAgentSettings? value)
    {
        value ??= new AgentComposerDefaultAgentSettings();
        value.Kind = FirstNonEmpty(value.Kind, "codex").Trim().ToLowerInvariant();
        value.Command = EnsureDefaultCodexModel(value.Kind, FirstNonEmpty(value.Command, value.Kind).Trim());
        value.WorkdirPolicy = CanonicalWorkdirPolicy(value.WorkdirPolicy);
        value.Workdir = (value.Workdir ?? "").Trim();
        // Cols falls back to 120 within 40..300, and rows to 30 within 10..120. For example, Cols
        // 0 becomes 120, Cols 20 becomes 40 and Cols 500 becomes 300.
        value.Cols = Clamp(value.Cols, 40, 300, 120);
        value.Rows = Clamp(value.Rows, 10, 120, 30);
        return value;
    }

    /// <summary>
    /// Only affects the codex kind. The regex looks for -m or --model as its own token, followed by
    /// whitespace or '='. "codex --model=x" is left unchanged, while "codex" becomes "codex -m
    /// gpt-5-codex". "codex -mfoo" does not match, so the flag is still appended.
    /// </summary>
    private static string EnsureDefaultCodexModel(string kind, string command)
    {
        if (!string.Equals(kind, "codex", StringComparison.OrdinalIgnoreCase))
            return command;
        command = string.IsNullOrWhiteSpace(command) ? "codex" : command;
        if (!Regex.IsMatch(command, @"(^|\s)(-m|--model)(\s|=)"))
            return command + " -m gpt-5-codex";
        return command;
    }

    /// <summary>
    /// Only non-null patch values overwrite the target. Values are copied as given; trimming and
    /// lower-casing happen later in NormalizeSettings.
    /// </summary>
    private static void ApplyDefaultAgentPatch(AgentComposerDefaultAgentSettings target, AgentComposerDefaultAgentSettingsPatch? patch)
    {
        if (target == null || patch == null) return;
        if (patch.Enabled.HasValue) target.Enabled = patch.Enabled.Value;
        if (patch.Kind != null) target.Kind = patch.Kind;
        if (patch.Command != null) target.Command = patch.Command;
        if (patch.WorkdirPolicy != null) target.WorkdirPolicy = patch.WorkdirPolicy;
        if (patch.Workdir != null) target.Workdir = patch.Workdir;
        if (patch.Cols.HasValue) target.Cols = patch.Cols.Value;
        if (patch.Rows.HasValue) target.Rows = patch.Rows.Value;
    }

    /// <summary>
    /// Cloning makes the returned element independent of any document behind the snapshot. Entries
    /// that are not objects are skipped.
    /// </summary>
    private static JsonElement? FindTerminalSnapshotByName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        foreach (var terminal in AgentRuntime.TerminalSnapshots())
        {
            if (terminal.ValueKind != JsonValueKind.Object) continue;
            var termName = JsonString(terminal, "name");
            if (string.Equals(termName, name, StringComparison.OrdinalIgnoreCase))
                return terminal.Clone();
        }
        return null;
    }

    /// <summary>
    /// Normalizing first guarantees the switch sees a canonical policy; note that it also mutates
    /// the settings object passed in. The "request" policy tries the request's workdir, then the
    /// configured workdir, then the per-agent data directory.
    /// </summary>
    private static string ResolveDefaultAgentWorkdir(AgentComposerDefaultAgentSettings settings, string? requestWorkdir, string agentName)
    {
        settings = NormalizeDefaultAgent(settings);
        var candidate = settings.WorkdirPolicy switch
        {
            "current" => Environment.CurrentDirectory,
            "data-dir" => Kebab.DalnoLor.Config.DataDir,
            "fixed" => settings.Workdir,
            "request" => FirstNonEmpty(requestWorkdir, settings.Workdir, AgentDataWorkdir(agentName)),
            _ => AgentDataWorkdir(agentName)
        };
        // An empty candidate, such as "fixed" with no Workdir set, falls back to the per-agent
        // data directory.
        candidate = ResolveWorkdirPath(FirstNonEmpty(candidate, AgentDataWorkdir(agentName)));
        // A failure to create the directory is ignored, and the path is still returned for
        // terminal creation.
        try { Directory.CreateDirectory(candidate); } catch { }
        return candidate;
    }

    /// <summary>
    /// Relative paths are resolved against the process's current directory; for example, "work"
    /// with current directory /srv becomes /srv/work. An empty or whitespace path gives DataDir.
    /// </summary>
    private static string ResolveWorkdirPath(string path)
    {
        path = (path ?? "").Trim();
        if (string.IsNullOrWhiteSpace(path)) return Kebab.DalnoLor.Config.DataDir;
        return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(Environment.CurrentDirectory, path));
    }

    /// <summary>
    /// Each agent's default directory is DataDir/agent-composer/agents/&lt;segment&gt;, where the
    /// segment comes from SafePathSegment.
    /// </summary>
    private static string AgentDataWorkdir(string agentName)
        => Path.Combine(Kebab.DalnoLor.Config.DataDir, "agent-composer", "agents", SafePathSegment(agentName));

    /// <summary>
    /// Each run of invalid file-name or path characters becomes one underscore, and so does each
    /// run of whitespace. For example, "my bot/1" becomes "my_bot_1". An empty input, or one that
    /// ends up blank, yields "agent".
    /// </summary>
    private static string SafePathSegment(string value)
    {
        value = FirstNonEmpty(value, "agent").Trim();
        var invalid = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
        var pattern = "[" + Regex.Escape(invalid) + "]+";
        value = Regex.Replace(value, pattern, "_");
        value = Regex.Replace(value, @"\s+", "_");
        return string.IsNullOrWhiteSpace(value) ? "agent" : value;
    }

    /// <summary>
    /// Lower-cases the policy and turns underscores into hyphens before matching, so "Request_Dir"
    /// becomes "request-dir" and then "request". Empty or unknown values map to "agent-data".
    /// </summary>
    private static string CanonicalWorkdirPolicy(string? policy)
    {
        var p = (policy ?? "").Trim().ToLowerInvariant().Replace('_', '-');
        return p switch
        {
            "current" or "process" or "process-current" => "current",
            "datadir" or "data" or "data-dir" => "data-dir",
            "fixed" or "custom" or "custom-dir" => "fixed",
            "request" or "request-workdir" or "request-dir" => "request",
            _ => "agent-data"
        };
    }

    /// <summary>
    /// Splits the command the way a shell would. Whitespace separates arguments outside quotes,
    /// quote characters are removed, and a backslash escapes only a double quote, a single quote or
    /// a backslash; any other backslash is kept as is. For example, codex -c "a b" 'x"y' \"z gives
    /// codex, -c, a b, x"y and "z. An unterminated quote runs to the end of the string.
    /// </summary>
    private static string[] SplitDefaultAgentCommand(string? command)
    {
        command ??= "";
        var parts = new List<string>();
        var current = new StringBuilder();
        var inSingle = false;
        var inDouble = false;
        for (var i = 0; i < command.Length; i++)
        {
            var c = command[i];
            if (c == '\\' && i + 1 < command.Length && (command[i + 1] == '"' || command[i + 1] == '\'' || command[i + 1] == '\\'))
            {
                current.Append(command[i + 1]);
                i++;
                continue;
            }
            if (c == '"' && !inSingle) { inDouble = !inDouble; continue; }
            if (c == '\'' && !inDouble) { inSingle = !inSingle; continue; }
            if (char.IsWhiteSpace(c) && !inSingle && !inDouble)
            {
                FlushCommandPart(parts, current);
                continue;
            }
            current.Append(c);
        }
        FlushCommandPart(parts, current);
        return parts.ToArray();
    }

    /// <summary>
    /// Skips an empty buffer, so repeated spaces and empty quoted strings such as "" add no
    /// argument.
    /// </summary>
    private static void FlushCommandPart(List<string> parts, StringBuilder current)
    {
        if (current.Length == 0) return;
        parts.Add(current.ToString());
        current.Clear();
    }

    /// <summary>
    /// Returns a cloned JsonElement when the body is valid JSON, and otherwise an anonymous object
    /// holding the raw text. A blank body gives raw "". Callers must handle both shapes, which is
    /// why the next two helpers test the type.
    /// </summary>
    private static object ParseTerminalCreateResponse(string? body)
    {
        body ??= "";
        if (string.IsNullOrWhiteSpace(body)) return new { raw = "" };
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.Clone();
        }
        catch
        {
            return new { raw = body };
        }
    }

    /// <summary>
    /// Only a JSON object whose "ok" is literally false counts as a failure. A missing ok, ok true,
    /// or the raw-text fallback does not.
    /// </summary>
    private static bool TerminalCreateResponseIsFailure(object response)
    {
        if (response is JsonElement el && el.ValueKind == JsonValueKind.Object)
        {
            if (el.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
                return true;
        }
        return false;
    }

    /// <summary>
    /// For the raw-text fallback, the object is round-tripped through JSON to read the property.
    /// That object holds only "raw", so asking for "id" returns "" and the bind step then gets an
    /// empty terminal id.
    /// </summary>
    private static string TerminalCreateResponseString(object response, string propertyName)
    {
        if (response is JsonElement el) return JsonString(el, propertyName);
        try
        {
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(response, AgentComposerJsonOptions));
            return JsonString(doc.RootElement, propertyName);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Returns "" for a non-object element, a missing property or a non-string value, so a numeric
    /// id also reads as "".
    /// </summary>
    private static string JsonString(JsonElement element, string propertyName)
    {
        if (element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty(propertyName, out var p) &&
            p.ValueKind == JsonValueKind.String)
            return p.GetString() ?? "";
        return "";
    }

    /// <summary>
    /// Zero or negative values return the fallback, not min, which lets an unset size pick up its
    /// default.
    /// </summary>
    private static int Clamp(int value, int min, int max, int fallback)
    {
        if (value <= 0) return fallback;
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    private static string AgentComposerSettingsPath()
        => Path.Combine(Kebab.DalnoLor.Config.DataDir, "agent-composer", "settings.json");

    internal static string[] InternalSplitDefaultAgentCommandForTest(string? command)
        => SplitDefaultAgentCommand(command);

    internal static string InternalCanonicalWorkdirPolicyForTest(string? policy)
        => CanonicalWorkdirPolicy(policy);

    /// <summary>
    /// Does nothing while the current loop is alive. A dead previous loop is joined, waiting up to
    /// 30 seconds, before it is replaced. Each queued entry is delivered with a freshly loaded
    /// config; mode defaults to "queue", and the message falls back to the prompt.
    /// </summary>
    internal static void StartDeliveryPump()
    {
        lock (DeliveryPumpLifecycleGate)
        {
            if (_deliveryPumpLoop?.IsAlive == true) return;
            _deliveryPumpLoop?.StopAndJoin(TimeSpan.FromSeconds(30));
            var pump = new AgentDeliveryPump(
                Sync,
                LoadConfig,
                SaveConfig,
                entry => DeliverAgentMessage(
                    LoadConfig(),
                    entry.TargetAgentName,
                    entry.SenderName,
                    entry.Reason,
                    FirstNonEmpty(entry.Message, entry.Prompt),
                    FirstNonEmpty(entry.Mode, "queue"),
                    true,
                    new(),
                    false,
                    entry.TerminalId,
                    null,
                    null,
                    null,
                    1500,
                    entry.Transport,
                    entry.ExpectedAgentName,
                    null,
                    150,
                    entry.SourcePlugin,
                    entry.SourceFunction));
            _deliveryPump = pump;
            // The generation counter gives each restarted loop a distinct name.
            var generation = ++_deliveryPumpGeneration;
            _deliveryPumpLoop = new AgentDeliveryPumpLoop(
                () => pump.Tick(DateTime.UtcNow, 4),
                TimeSpan.FromSeconds(10),
                "agent-delivery-pump-" + generation);
            _deliveryPumpLoop.Start();
        }
    }

    /// <summary>
    /// Joins the loop and clears both fields under the same gate used by StartDeliveryPump, so the
    /// next start builds a new pump and loop.
    /// </summary>
    internal static void StopDeliveryPump()
    {
        lock (DeliveryPumpLifecycleGate)
        {
            _deliveryPumpLoop?.StopAndJoin(TimeSpan.FromSeconds(30));
            _deliveryPumpLoop = null;
            _deliveryPump = null;
        }
    }

    /// <summary>
    /// Any failure while loading the config turns retry off instead of throwing.
    /// </summary>
    internal static bool DeliveryRetryEnabled()
    {
        try { return LoadConfig().AutoRetryDeliveries; }
        catch { return false; }
    }

    /// <summary>
    /// Holds Sync while reading the config, the same object handed to the pump. It computes metrics
    /// over every agent's awaiting entries, then replaces the audit totals with sums across agents.
    /// On any failure it returns zeroed metrics.
    /// </summary>
    internal static AwaitingDeliveryMetrics DeliveryQueueMetrics()
    {
        try
        {
            lock (Sync)
            {
                var cfg = LoadConfig();
                var entries = (cfg.Agents ?? new()).Values.Where(meta => meta != null).ToList();
                var metrics = AwaitingMetrics(entries.Where(meta => meta.AwaitingDeliveries != null)
                    .SelectMany(meta => meta.AwaitingDeliveries));
                metrics.Overflowed = entries.Sum(meta => meta.DeliveryQueueAudit?.Overflowed ?? 0);
                metrics.DeadLettersPruned = entries.Sum(meta => meta.DeliveryQueueAudit?.DeadLettersPruned ?? 0);
                return metrics;
            }
        }
        catch
        {
            return new AwaitingDeliveryMetrics();
        }
    }

    internal static AwaitingDelivery? CloneAwaitingForPump(AwaitingDelivery entry)
        => CloneAwaiting(entry);

    /// <summary>
    /// Dead letters are counted over all entries but excluded from Pending and Inflight. Any
    /// non-dead entry whose state is not "inflight" (case-insensitive) counts as pending. For
    /// example, one inflight entry, one dead letter and one queued entry give 1, 1 and 1.
    /// OldestQueuedAt uses ordinal string order, and TerminalIds also includes the terminals of
    /// dead letters.
    /// </summary>
    internal static AwaitingDeliveryMetrics AwaitingMetrics(
        IEnumerable<AwaitingDelivery>? entries,
        DeliveryQueueAudit? audit = null)
    {
        var all = (entries ?? Array.Empty<AwaitingDelivery>()).Where(entry => entry != null).ToList();
        var nonDead = all.Where(entry => !IsDeadLetter(entry)).ToList();
        var metrics = new AwaitingDeliveryMetrics
        {
            Pending = nonDead.Count(entry => !string.Equals(entry.State, "inflight", StringComparison.OrdinalIgnoreCase)),
            Inflight = nonDead.Count(entry => string.Equals(entry.State, "inflight", StringComparison.OrdinalIgnoreCase)),
            DeadLetter = all.Count(IsDeadLetter),
            Overflowed = audit?.Overflowed ?? 0,
            DeadLettersPruned = audit?.DeadLettersPruned ?? 0,
            OldestQueuedAt = nonDead.Select(entry => entry.QueuedAt).Where(value => !string.IsNullOrWhiteSpace(value))
                .OrderBy(value => value, StringComparer.Ordinal)
                .FirstOrDefault() ?? "",
            TerminalIds = all.Select(entry => entry.TerminalId).Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal).ToArray()
        };
        return metrics;
    }

    /// <summary>
    /// The override takes precedence; otherwise the root is PluginsRoot/automata.
    /// </summary>
    static string AutomataRoot() => AutomataRootOverride ?? Path.Combine(Kebab.DalnoLor.Config.PluginsRoot, "automata");
}
