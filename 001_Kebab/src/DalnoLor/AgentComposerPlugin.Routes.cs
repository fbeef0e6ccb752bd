/*
 * Routes HTTP requests under the agent-composer prefix, or its ai-loop-console alias, to handler
 * methods, and holds helpers those handlers share: attachment and MIME mapping, default agent
 * launch commands, live terminal agent-kind resolution and a short-lived overseer verdict cache.
 * TryHandle strips the prefix and an optional "ai/" segment, which becomes the self flag passed on
 * to mutating handlers. It then matches the remaining path and HTTP method in a fixed order and
 * returns false when nothing matches. ApplyOverseerVerdict writes overseer verdicts into the
 * OverseerVerdicts map, keyed by terminal id and by agent name, and TryGetOverseerVerdict reads
 * them back and evicts expired entries as it meets them. The internal ...ForTest wrappers parse
 * JSON text and call the private logic directly.
 */
using System.Collections.Concurrent;

namespace Kebab.DalnoLor;

#pragma warning disable CS0168, CS0169, CS0219, CS8321, SYSLIB0014
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Kebab.Shared;
using Kebab.Shared.Json;
using Kebab.Shared.Models;

internal static partial class AgentComposerPlugin
{
    /// <summary>
    /// Any one of three signals is enough: a Kind of "image" in any case, a MIME type starting with
    /// "image/", or one of six raster extensions in the name. A null attachment gives false because
    /// every check falls back to an empty string. The extension list has no ".svg", so an SVG with
    /// no kind or MIME is not treated as an image here, although MimeFromName maps it to
    /// image/svg+xml.
    /// </summary>
    private static bool IsImageAttachment(AgentAttachment a) =>
        string.Equals(a?.Kind, "image", StringComparison.OrdinalIgnoreCase)
        || (a?.MimeType ?? "").StartsWith("image/", StringComparison.OrdinalIgnoreCase)
        || new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp" }.Contains(Path.GetExtension(a?.Name ?? ""), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps on the lower-cased extension only, so "Photo.JPG" gives image/jpeg. A name with no
    /// extension, or an unknown one, falls to application/octet-stream.
    /// </summary>
    private static string MimeFromName(string name) => Path.GetExtension(name ?? "").ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        ".svg" => "image/svg+xml",
        ".md" => "text/markdown",
        ".txt" => "text/plain",
        ".json" => "application/json",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// Covers the same types as MimeFromName in the other direction. image/jpeg always comes back
    /// as ".jpg", so a ".jpeg" name round-trips as ".jpg". Unknown or null MIME types get ".bin".
    /// </summary>
    private static string ExtensionForMime(string mime) => (mime ?? "").ToLowerInvariant() switch
    {
        "image/png" => ".png",
        "image/jpeg" => ".jpg",
        "image/gif" => ".gif",
        "image/webp" => ".webp",
        "image/bmp" => ".bmp",
        "image/svg+xml" => ".svg",
        "text/markdown" => ".md",
        "text/plain" => ".txt",
        "application/json" => ".json",
        _ => ".bin"
    };

    private static string SafeFileName(string name)
    {
        // Each character the platform disallows in file names becomes an underscore rather than
        // being dropped, so length is kept; e.g. "a/b.txt" becomes "a_b.txt", since '/' is invalid
        // on every platform.
        var invalid = Path.GetInvalidFileNameChars();
        var chars = (name ?? "attachment").Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray();
        var clean = new string(chars).Trim();
        // A name that is empty or only whitespace after trimming falls back to "attachment", the
        // same value a null name starts from.
        return string.IsNullOrWhiteSpace(clean) ? "attachment" : clean;
    }

    /// <summary>
    /// Returns the extra flags a kind is launched with in autonomous mode. Only "codex" and
    /// "claude" have flags, matched after trim and lower-casing; any other kind, or autonomous set
    /// to false, gets an empty array.
    /// </summary>
    private static string[] AgentBypassArgs(string kind, bool autonomous = true)
    {
        if (!autonomous) return Array.Empty<string>();
        return (kind ?? "").Trim().ToLowerInvariant() switch
        {
            "codex" => new[] { "--yolo" },
            "claude" => new[] { "--dangerously-skip-permissions" },
            _ => Array.Empty<string>()
        };
    }

    /// <summary>
    /// Resolve the default TUI launch command for an agent kind: the first
    /// binary name of its <see cref="AgentControlProfiles"/> entry plus the
    /// autonomous flags, wrapped in the OS-appropriate shell.
    /// </summary>
    private static string[] DefaultAgentCommand(string kind)
    {
        // The kind is normalized once, so the profile lookup, the flag choice and the codex-only
        // model option all see the same value.
        var k = (kind ?? "").Trim().ToLowerInvariant();
        var profile = AgentControlProfiles.Resolve(k);
        // Takes the first non-blank binary name from the profile. With no profile or no usable
        // names the normalized kind itself is the binary, and a blank kind ends up as "codex".
        var binary = profile?.BinaryNames?.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? k;
        if (string.IsNullOrWhiteSpace(binary)) binary = "codex";
        // Binary, flags and options are joined with single spaces into one shell line; e.g. a
        // codex kind whose first binary name is "codex" gives "codex --yolo -c model=gpt-5-codex".
        var line = string.Join(" ", new[] { binary }
            .Concat(AgentBypassArgs(k, autonomous: true))
            .Concat(k == "codex" ? new[] { "-c", "model=gpt-5-codex" } : Array.Empty<string>()));
        // On Windows the line runs through cmd.exe with /d, which skips AutoRun commands, and /c;
        // elsewhere bash -lc runs it as a login shell, so the user's profile and PATH apply when
        // the binary is looked up.
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? new[] { "cmd.exe", "/d", "/c", line }
            : new[] { "bash", "-lc", line };
    }

    /// <summary>
    /// Returns a kind, "" when the foreground program is recognised as a plain shell or the broker,
    /// or null when nothing identifies an agent, so callers can tell "known not to be an agent"
    /// from "unknown".
    /// </summary>
    private static string ResolveLiveTerminalAgentKind(JsonElement terminal)
    {
        var activeProgram = JsonHelper.GetPropertyOrDefault(terminal, "activeProgram");
        // Explicit signals are tried in priority order: the active program's agentKind, the
        // terminal's agentKind, then kinds detected from the program name, its display text and
        // the launch command. The first non-blank value wins.
        foreach (var candidate in new[]
        {
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(activeProgram, "agentKind"), ""),
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "agentKind"), ""),
            DetectKindFromProgramName(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(activeProgram, "name"), "")),
            DetectKindFromProgramName(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(activeProgram, "display"), "")),
            DetectKindFromCommandValue(JsonHelper.GetPropertyOrDefault(terminal, "command"))
        })
        {
            if (!string.IsNullOrWhiteSpace(candidate)) return candidate;
        }

        // Run the shared classifier over the TUI tail before falling back
        // to the agent's binding.
        var tui = LoadTuiSnapshot(terminal);
        // A missing snapshot passes null text to the classifier, and a blank result moves on to
        // the configured binding.
        var guessed = Kebab.Shared.AgentTui.AgentTuiClassifier.ClassifyByTui(tui?.Text);
        if (!string.IsNullOrWhiteSpace(guessed)) return guessed;

        var agentName = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "name"), "");
        if (!string.IsNullOrWhiteSpace(agentName))
        {
            // Config is loaded only when the terminal carries a name. The binding's kind is used
            // only if TuiBindingMatchesTerminal accepts its TUI section for this terminal, and it
            // is passed through NormalizeTuiKind first.
            var cfg = LoadConfig();
            if (cfg.Agents.TryGetValue(agentName, out var binding) && TuiBindingMatchesTerminal(binding?.Tui, terminal))
                return NormalizeTuiKind(binding.Tui.Kind);
        }

        // Name and display are concatenated and lower-cased, so one substring test catches e.g.
        // "PowerShell" in either field.
        var foregroundHint = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(activeProgram, "name"), "") + " " +
                              JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(activeProgram, "display"), "")).ToLowerInvariant();
        if (foregroundHint.Contains("powershell") || foregroundHint.Contains("cmd.exe") || foregroundHint.Contains("kebab_broker"))
            return "";

        // null here means no signal of any kind, distinct from the "" returned above for a
        // recognised shell.
        return null;
    }

    /// <summary>
    /// Returns a JsonElement when the body parses as JSON, else the raw text. Clone is required
    /// because the document is disposed when the using scope ends, which would leave the root
    /// element unusable. Blank bodies give "" without parsing.
    /// </summary>
    private static object JsonOrText(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return "";
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.Clone();
        }
        catch { return body; }
    }

    /// <summary>
    /// Passes "" for the two trailing FormatAgentMessage arguments.
    /// </summary>
    internal static string InternalFormatAgentMessageForTest(Config c, string agentName, string sender, string reason, string text, List<string> skills, List<AgentAttachment> attachments) =>
        FormatAgentMessage(c, agentName, sender, reason, text, skills, attachments, "", "");

    /// <summary>
    /// Agents on the SDK transport get the raw text and all others get the formatted message.
    /// </summary>
    internal static string InternalSelectDeliveryMessageForTest(Config c, string agentName, string raw, string formatted) =>
        UsesSdkTransport(c, agentName) ? raw : formatted;

    /// <summary>
    /// These wrappers parse literal JSON into a document that lives only for the call; invalid JSON
    /// throws JsonException rather than returning a default.
    /// </summary>
    internal static bool InternalResolveChatBufferOnFailureForTest(string bodyJson, bool ai)
    {
        using var doc = JsonDocument.Parse(bodyJson);
        return ResolveChatBufferOnFailure(doc.RootElement, ai);
    }

    internal static object? InternalBuildAgentChatThreadPayloadForTest(AgentChatThread thread, int tailCount) =>
        BuildAgentChatThreadPayload(thread, tailCount);

    internal static string? InternalResolveLiveTerminalAgentKindForTest(string terminalJson)
    {
        using var doc = JsonDocument.Parse(terminalJson);
        return ResolveLiveTerminalAgentKind(doc.RootElement);
    }

    /// <summary>
    /// The kind is resolved first and then passed with the terminal's id, blank when absent, into
    /// EvaluateTuiDeliveryReadiness; only the verdict string is returned.
    /// </summary>
    internal static string InternalEvaluateTuiDeliveryReadinessVerdictForTest(string terminalJson)
    {
        using var doc = JsonDocument.Parse(terminalJson);
        var terminal = doc.RootElement;
        var kind = ResolveLiveTerminalAgentKind(terminal);
        var readiness = EvaluateTuiDeliveryReadiness(terminal, kind, JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "id"), ""));
        return readiness.Verdict;
    }


    /// <summary>
    /// Null-safe trim and lower-case used to put overseer fields into one canonical form.
    /// </summary>
    private static string Norm(string? s) => (s ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Status and broken type also turn hyphens into underscores, so "Awaiting-Input" becomes
    /// "awaiting_input" and matches AppliedOverseerState. A blank status drops the verdict without
    /// storing anything.
    /// </summary>
    internal static void ApplyOverseerVerdict(string? agentName, string? terminalId, string? status, string? brokenType, string? action, string? note)
    {
        var normalizedStatus = Norm(status).Replace('-', '_');
        if (string.IsNullOrWhiteSpace(normalizedStatus)) return;
        // Each overlay expires five minutes after it is applied. Expiry is enforced only when a
        // lookup meets the entry, not by a timer.
        var overlay = new OverseerVerdictOverlay
        {
            AgentName = agentName ?? "",
            TerminalId = terminalId ?? "",
            Status = normalizedStatus,
            BrokenType = Norm(brokenType).Replace('-', '_'),
            Action = Norm(action),
            Note = (note ?? "").Trim(),
            At = DateTime.UtcNow.ToString("O"),
            ExpiresAtUtc = DateTime.UtcNow.AddMinutes(5)
        };
        // One overlay object is stored under a name key and a terminal key when both are given, so
        // a later lookup by either finds it. A verdict with neither identifier is built but never
        // stored.
        if (!string.IsNullOrWhiteSpace(overlay.AgentName)) OverseerVerdicts["name:" + overlay.AgentName] = overlay;
        if (!string.IsNullOrWhiteSpace(overlay.TerminalId)) OverseerVerdicts["terminal:" + overlay.TerminalId] = overlay;
    }

    /// <summary>
    /// The terminal key is checked before the name key, so a verdict filed for the terminal wins
    /// over one filed by agent name.
    /// </summary>
    private static bool TryGetOverseerVerdict(string? agentName, string? terminalId, out OverseerVerdictOverlay? overlay)
    {
        overlay = null;
        foreach (var key in new[]
        {
            string.IsNullOrWhiteSpace(terminalId) ? "" : "terminal:" + terminalId,
            string.IsNullOrWhiteSpace(agentName) ? "" : "name:" + agentName
        })
        {
            // A blank identifier produces an empty key, which is skipped.
            if (key.Length == 0 || !OverseerVerdicts.TryGetValue(key, out var v)) continue;
            // An expired entry is removed under the key just read and the search moves on. A copy
            // of the same overlay under the other key stays until a lookup reaches it.
            if (v.ExpiresAtUtc <= DateTime.UtcNow)
            {
                OverseerVerdicts.TryRemove(key, out _);
                continue;
            }
            // A verdict tied to another terminal is ignored when the caller supplies a terminal
            // id; e.g. a name-keyed overlay stored for "t1" and asked for with "t2" does not
            // match. Case is ignored in this comparison.
            if (!string.IsNullOrWhiteSpace(v.TerminalId) && !string.IsNullOrWhiteSpace(terminalId) &&
                !string.Equals(v.TerminalId, terminalId, StringComparison.OrdinalIgnoreCase)) continue;
            overlay = v;
            return true;
        }
        return false;
    }

    /// <summary>
    /// A fault is a status of broken or crashed, or any broken type other than "" or "none"; so
    /// status "working" with broken type "stuck" still counts as a fault. A null overlay is never a
    /// fault.
    /// </summary>
    private static bool IsOverseerFault(OverseerVerdictOverlay? overlay) =>
        overlay is not null && (overlay.Status == "broken" || overlay.Status == "crashed" || overlay.BrokenType is not ("" or "none"));

    /// <summary>
    /// The fault check comes first and overrides the status. Otherwise idle and awaiting_input both
    /// map to "completed", and any status not listed, including null, gives "unknown".
    /// </summary>
    private static string AppliedOverseerState(OverseerVerdictOverlay overlay)
    {
        if (IsOverseerFault(overlay)) return "broken";
        return overlay?.Status switch
        {
            "working" => "working",
            "idle" or "awaiting_input" => "completed",
            "broken" or "crashed" => "broken",
            _ => "unknown"
        };
    }

    /// <summary>
    /// The documentation attributes list the main public routes; TryHandle also serves routes not
    /// listed here, such as resolve-self, automata, processors, loops, iip and scheduled-messages.
    /// </summary>
    [KebabPluginDoc("agent-composer", "Agent Composer", "Inspect live agents, send chat prompts, launch terminal-backed agents, and let agents reply with markdown/files.",
        Aliases = "ai-loop-console")]
    [KebabSkillDoc("plugin:agent-composer", "GET", "/api/plugins/agent-composer/state", "Read observed agents, chat summaries, settings, loops, schedules, and event state.")]
    [KebabSkillDoc("plugin:agent-composer", "GET", "/api/plugins/agent-composer/settings", "Read Agent Composer settings and supported template variables.")]
    [KebabSkillDoc("plugin:agent-composer", "POST", "/api/plugins/agent-composer/settings", "Update Agent Composer settings.", Body = "{messageTemplate?}|{resetMessageTemplate:true}")]
    [KebabSkillDoc("plugin:agent-composer", "POST", "/api/plugins/agent-composer/classify", "Classify an agent TUI tail by known agent markers.", Body = "{tailText}")]
    [KebabSkillDoc("plugin:agent-composer", "POST", "/api/plugins/agent-composer/classify-state", "Classify a TUI tail into delivery/buffer/fault state.", Body = "{tailText, agentKind?}")]
    [KebabSkillDoc("plugin:agent-composer", "POST", "/api/plugins/agent-composer/launch-template", "Build the default terminal launch command for an agent kind.", Body = "{kind, workdir?}")]
    [KebabSkillDoc("plugin:agent-composer", "POST", "/api/plugins/agent-composer/agents/talk", "Send a markdown message to one agent.", Body = "{agentName, message|md|text, senderName, reason, mode?}")]
    [KebabSkillDoc("plugin:agent-composer", "POST", "/api/plugins/agent-composer/agents/broadcast", "Send a markdown message to multiple agents.", Body = "{agentNames:[...], message|md|text, senderName, reason, mode?}")]
    [KebabSkillDoc("plugin:agent-composer", "GET", "/api/plugins/agent-composer/agents/{agentName}/chat", "Read a human-agent chat thread.")]
    [KebabSkillDoc("plugin:agent-composer", "GET", "/api/plugins/agent-composer/agents/{agentName}/chat/export", "Download a chat thread as a markdown audit dump.")]
    [KebabSkillDoc("plugin:agent-composer", "POST", "/api/plugins/agent-composer/agents/{agentName}/chat/messages", "Queue or interrupt a chat message to an agent.", Body = "{md, mode:\"queue|interrupt\", senderName, reason, attachments?}")]
    [KebabSkillDoc("plugin:agent-composer", "POST", "/api/plugins/agent-composer/ai/agents/{agentName}/chat/reply", "Post an agent-authored reply to the human chat.", Body = "{senderName, reason, md, attachments?}")]
    [KebabSkillDoc("plugin:agent-composer", "POST", "/api/plugins/agent-composer/ai/agents/{agentName}/chat/progress", "Post a transient 'doing this now' note (tmp word). Shown under the latest agent bubble with a spinner; never audited, cleared when the agent posts a real reply.", Body = "{senderName, md, clear?}")]
    [KebabSkillDoc("plugin:agent-composer", "GET", "/api/plugins/agent-composer/agents/{agentName}/terminal", "Read the terminal binding for an agent.")]
    [KebabSkillDoc("plugin:agent-composer", "POST", "/api/plugins/agent-composer/agents/{agentName}/launch", "Launch or bind a terminal-backed TUI agent and optionally wait until it is awaiting orders.", Body = "{kind, name?, workdir?, command?, cols?, rows?, reuseTerminal?, waitReady?, waitReadyMs?}")]
    public static bool TryHandle(KebabHttp.HTTPCtx ctx)
    {
        var p = ctx.Request.LocalPath ?? "";
        string rest;
        // Both prefixes lead to the same route table, compared without regard to case. Any other
        // path returns false, meaning this plugin did not handle the request.
        if (p.StartsWith("/api/plugins/agent-composer/", StringComparison.OrdinalIgnoreCase))
            rest = p.Substring("/api/plugins/agent-composer/".Length);
        else if (p.StartsWith("/api/plugins/ai-loop-console/", StringComparison.OrdinalIgnoreCase))
            rest = p.Substring("/api/plugins/ai-loop-console/".Length);
        else return false;

        // A missing method counts as GET. Methods are compared case-sensitively, so only
        // upper-case verbs match any route.
        var method = ctx.Request.Method ?? "GET";
        // A leading "ai/" sets self and is stripped once, so "ai/agents/x/chat/reply" routes like
        // "agents/x/chat/reply" with self true.
        var self = rest.StartsWith("ai/");
        if (self) rest = rest.Substring(3);

        if (rest == "state" && method == "GET") return State(ctx);
        if (rest == "settings" && method == "GET") return Settings(ctx);
        if (rest == "settings" && method == "POST") return UpdateSettings(ctx, self);
        if (rest == "ai/history" && method == "GET")
        {
            Json(ctx.Response, 200, new { ok = true, history = Array.Empty<object>(), note = "agent-composer history is not yet persisted" });
            return true;
        }
        // Returns the primary kind and every matching kind for the posted tail text; a missing
        // tailText is classified as an empty string.
        if (rest == "classify" && method == "POST")
        {
            var input = KebabHttp.ParseJson(ctx);
            var text = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(input, "tailText"), "");
            var primary = Kebab.Shared.AgentTui.AgentTuiClassifier.ClassifyByTui(text);
            var all = Kebab.Shared.AgentTui.AgentTuiClassifier.AllMatches(text);
            Json(ctx.Response, 200, new { ok = true, kind = primary, allMatches = all });
            return true;
        }
        if (rest == "classify-state" && method == "POST")
        {
            var input = KebabHttp.ParseJson(ctx);
            var text = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(input, "tailText"), "");
            var kindHint = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(input, "agentKind"), "");
            var tui = new TuiSnapshot
            {
                Text = text,
                Lines = SplitLines(text).ToList()
            };
            // No live terminal exists for this route, so a neutral live status is built: not idle,
            // no human typing and zero input length, consistent with the "idle" and 0 passed to
            // ApplyHumanOrBufferState below.
            var liveStatus = JsonDocument.Parse("""{"isIdle":false,"humanInputState":"idle","humanInputLength":0}""").RootElement;
            var output = ClassifyOutput(kindHint, liveStatus, tui);
            var buffer = DetectInputBuffer(kindHint, tui);
            string resolved;
            string humanState;
            // Merges the output classification with the detected input buffer into one resolved
            // state and sets humanState through the out parameter.
            resolved = ApplyHumanOrBufferState(output, buffer, "idle", 0, out humanState);
            Json(ctx.Response, 200, BuildClassifyStatePayload(kindHint, output, buffer, resolved, humanState));
            return true;
        }
        if (rest == "launch-template" && method == "POST")
        {
            return AgentLaunchTemplate(ctx);
        }

        if (rest == "resolve-self" && method == "GET") return ResolveSelf(ctx);

        // Automata paths go to AutomataHttp first; if it declines, routing continues and the path
        // may still end unmatched.
        if (rest.StartsWith("automata/", StringComparison.OrdinalIgnoreCase) && AutomataHttp(ctx, rest, method, self)) return true;

        // The exact agents, agents/talk and agents/broadcast routes must be tested before the
        // generic agents/ prefix below, which would otherwise read "talk" and "broadcast" as agent
        // names and match no sub-route.
        if (rest == "agents" && method == "GET") return KebabHttp.WriteJsonOk(ctx, BuildWebAgentsPayload());
        if (rest == "agents/talk" && method == "POST") return AgentTalk(ctx, self);
        if (rest == "agents/broadcast" && method == "POST") return AgentBroadcast(ctx, self);
        if (rest.StartsWith("processors/")) return ProcessorAction(ctx, rest.Substring("processors/".Length), method, self);

        if (rest.StartsWith("agents/"))
        {
            // The first segment after agents/ is the URL-unescaped agent name and the rest is the
            // sub-route; e.g. "agents/my%20bot/chat/export" gives name "my bot" and sub
            // "chat/export". An unmatched sub-route falls out of this block to the checks below.
            var r = rest.Substring("agents/".Length);
            var slash = r.IndexOf('/');
            var name = Uri.UnescapeDataString(slash < 0 ? r : r.Substring(0, slash));
            var sub = slash < 0 ? "" : r.Substring(slash + 1);
            if (sub == "description" && method == "PATCH") return SetAgentField(ctx, name, "description", self);
            if (sub == "resources-pad" && method == "PATCH") return SetAgentField(ctx, name, "resourcesPad", self);
            if (sub == "focus" && method == "PATCH") return SetAgentFocus(ctx, name, self);
            if (sub == "sdk" && method == "PATCH") return SetAgentSdk(ctx, name, self);
            if (sub == "sdk" && method == "GET") return GetAgentSdk(ctx, name);
            if (sub == "sdk" && method == "DELETE") return DeleteAgentSdk(ctx, name, self);
            if (sub == "chat" && method == "GET") return AgentChat(ctx, name);
            if (sub == "chat/export" && method == "GET") return AgentChatExport(ctx, name);
            if (sub == "chat/messages" && method == "POST") return AgentChatPost(ctx, name, self);
            if (sub == "chat/reply" && method == "POST") return AgentChatReply(ctx, name, self);
            if (sub == "chat/progress" && method == "POST") return AgentChatProgress(ctx, name, self);
            if (sub == "chat/skills" && method == "GET") return AgentChatSkills(ctx, name);
            if (sub == "terminal" && method == "GET") return AgentTerminal(ctx, name);
            if (sub == "launch" && method == "POST") return AgentLaunch(ctx, name, self);
            if (sub == "awaiting-send" && method == "GET") return GetAwaitingSend(ctx, name);
            if (sub == "awaiting-send" && method == "PATCH") return SetAwaitingSend(ctx, name, self);
            if (sub == "awaiting-send/flush" && method == "POST") return FlushAwaitingSend(ctx, name, self);
            if (sub == "events" && method == "GET") return GetAgentEvents(ctx, name);
            if (sub == "events" && method == "DELETE") return ClearAgentEvents(ctx, name, self);
        }

        // These two self-only routes match only when the request came through the ai/ segment.
        if (rest == "focus" && method == "POST" && self) return SetSelfFocus(ctx);
        if (rest == "resources-pad" && method == "POST" && self) return SetSelfResourcesPad(ctx);

        if (rest == "loops" && method == "POST") return CreateLoop(ctx, self);
        // Prefix routes for loops, iip and scheduled messages hand the remaining path and the
        // method to their handlers and return whatever those handlers return.
        if (rest.StartsWith("loops/")) return LoopAction(ctx, rest.Substring("loops/".Length), method, self);
        if (rest == "iip" && method == "POST") return CreateIip(ctx, self);
        if (rest.StartsWith("iip/")) return IipAction(ctx, rest.Substring("iip/".Length), method, self);
        if (rest == "scheduled-messages" && method == "POST") return CreateSched(ctx, self);
        if (rest.StartsWith("scheduled-messages/")) return SchedAction(ctx, rest.Substring("scheduled-messages/".Length), method, self);

        return false;
    }

    private static bool State(KebabHttp.HTTPCtx ctx)
    {
        return KebabHttp.WriteJsonOk(ctx, BuildStatePayload());
    }

    private static object BuildStatePayload()
    {
        // Config is loaded once and used for every part of the payload, and the same agent rows
        // feed the processors snapshot, so agents and processors in one response come from the
        // same data. A null terminals provider yields an empty list.
        var c = LoadConfig();
        var aiTerminals = AiTerminalsProvider?.Invoke() ?? new List<JsonElement>();
        var agents = BuildAgentRows(aiTerminals, c);
        var proc = BuildProcessorsSnapshot(agents, c);
        return new
        {
            ok = true,
            enabled = c.OverallEnabled,
            autoRetry = c.AutoRetryDeliveries,
            messageTemplate = CurrentMessageTemplate(c),
            settings = LoadAgentComposerSettings(),
            chats = BuildChatSummaries(c),
            agentTypes = BuildAgentTypeRows(),
            updatedAt = DateTime.UtcNow.ToString("O"),
            agents,
            loops = c.Loops,
            iip = c.Iip,
            scheduledMessages = c.ScheduledMessages,
            processors = proc.Processors,
            history = proc.History
        };
    }

    /// Every agent type from <see cref="AgentControlProfiles"/>, ordered by
    /// kind, with its launch options.
    private static object[] BuildAgentTypeRows() =>
        AgentControlProfiles.All.Values
            .OrderBy(p => p.Kind, StringComparer.OrdinalIgnoreCase)
            .Select(p => new
            {
                Kind = p.Kind,
                ClassName = p.ClassName,
                DisplayName = p.DisplayName,
                IconKey = p.IconKey,
                SupportsTui = p.SupportsTui,
                SupportsSdk = p.SupportsSdk,
                LaunchModes = p.LaunchModes,
                BinaryNames = p.BinaryNames,
                HeadlessCommand = p.HeadlessCommand,
                SourceUrl = p.SourceUrl,
                InstallCommand = p.InstallCommand,
                LaunchOptions = (p.LaunchOptions ?? Array.Empty<AgentLaunchOption>())
                    .Select(o => new
                    {
                        Key = o.Key,
                        Label = o.Label,
                        Type = o.Type,
                        Required = o.Required,
                        Default = o.DefaultValue,
                        Placeholder = o.Placeholder,
                        Description = o.Description,
                        Options = o.Options
                    })
                    .ToArray()
            })
            .ToArray();
}
