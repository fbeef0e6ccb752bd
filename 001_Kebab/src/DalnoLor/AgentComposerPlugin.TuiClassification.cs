/*
 * Reads terminal screen snapshots and works out which coding agent runs in each terminal. Lookup
 * goes from explicit fields, to program and command names, to patterns in the screen text. It
 * turns hook-reported fields into an output state and decides whether a listed agent counts as
 * idle. It also handles HTTP routes for settings, processor toggles and agent messages; for AI
 * callers each route first requires senderName and reason. Settings and toggle changes load,
 * modify and save the config while holding Sync. Message anchors kept per terminal under
 * _anchorLock let a later delivery report other senders' recent messages that show up on its
 * screen.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Jint;
using Jint.Native;
using Jint.Native.Function;
using static Kebab.DalnoLor.KebabHttp;
using Kebab.Shared.AgentTui;
using Kebab.Shared.Json;

namespace Kebab.DalnoLor;

internal static partial class AgentComposerPlugin
{
    /// <summary>
    /// Holds one screen read: cleaned lines, those lines joined with "\n", the cursor object if one
    /// was found, and a line count taken from the server when it sends one and otherwise from the
    /// lines kept.
    /// </summary>
    internal sealed class TuiSnapshot
    {
        public string Text = "";
        public List<string> Lines = new();
        public JsonElement? Cursor;
        public int? LineCount;
    }

    /// <summary>
    /// Tries the remote provider first, using the terminal's id. A blank id, no provider, a
    /// non-object reply or a thrown error all fall back to reading the terminal element itself. The
    /// terminal is passed as the second argument in both calls so a cursor missing from the remote
    /// payload can still come from the terminal.
    /// </summary>
    private static TuiSnapshot LoadTuiSnapshot(JsonElement terminal)
    {
        var snapshot = new TuiSnapshot();
        var terminalId = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "id"), "");
        if (!string.IsNullOrWhiteSpace(terminalId) && AiTerminalTuiProvider != null)
        {
            try
            {
                var remoteTui = AiTerminalTuiProvider(terminalId);
                if (remoteTui.HasValue && remoteTui.Value.ValueKind == JsonValueKind.Object)
                    return ReadTuiSnapshot(remoteTui.Value, terminal);
            }
            catch
            {
                // Remote TUI fetch failure degrades the local runtime to the
                // same "TUI unavailable" path as a local fetch failure.
            }
        }
        return ReadTuiSnapshot(terminal, terminal);
    }

    /// <summary>
    /// Lines come from the "lines" array, else from "lastLines", else from the "tui" string split
    /// on newlines. Non-string array items are dropped. Example: with no arrays and "tui" =
    /// "a\r\nb", Lines becomes ["a","b"] and Text becomes "a\nb".
    /// </summary>
    private static TuiSnapshot ReadTuiSnapshot(JsonElement source, JsonElement terminal)
    {
        var snapshot = new TuiSnapshot();
        var lines = JsonHelper.GetPropertyOrDefault(source, "lines");
        if (lines.ValueKind != JsonValueKind.Array)
            lines = JsonHelper.GetPropertyOrDefault(source, "lastLines");
        if (lines.ValueKind == JsonValueKind.Array)
        {
            foreach (var line in lines.EnumerateArray())
            {
                if (line.ValueKind == JsonValueKind.String)
                    snapshot.Lines.Add(CleanTuiLine(line.GetString()));
            }
        }
        // The "tui" string is used whenever no string lines were collected, including when an
        // array exists but is empty.
        if (snapshot.Lines.Count == 0)
        {
            var text = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(source, "tui"), "");
            if (!string.IsNullOrWhiteSpace(text))
                snapshot.Lines.AddRange(text.Replace("\r\n", "\n").Split('\n').Select(CleanTuiLine));
        }
        snapshot.Text = string.Join("\n", snapshot.Lines);
        var cursor = JsonHelper.GetPropertyOrDefault(source, "cursor");
        if (cursor.ValueKind != JsonValueKind.Object)
            cursor = JsonHelper.GetPropertyOrDefault(terminal, "cursor");
        if (cursor.ValueKind == JsonValueKind.Object)
            snapshot.Cursor = cursor.Clone();
        var lineCount = JsonHelper.GetPropertyOrDefault(source, "lineCount");
        // A missing, fractional or out-of-range lineCount falls back to the number of kept lines,
        // so LineCount is always set when this method returns.
        if (lineCount.ValueKind == JsonValueKind.Number && lineCount.TryGetInt32(out var serverLineCount))
            snapshot.LineCount = serverLineCount;
        else
            snapshot.LineCount = snapshot.Lines.Count;
        return snapshot;
    }

    /// <summary>
    /// The checks run in a fixed order and the first hit wins. Explicit agentKind values on the
    /// terminal or its activeProgram are returned trimmed but otherwise as sent. Next come name,
    /// display and command through the program-name table, then the shared classifier, then the
    /// local screen patterns. Null means nothing matched.
    /// </summary>
    private static string? DetectAgentKind(JsonElement terminal, TuiSnapshot? tui)
    {
        var agentKind = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "agentKind"), "");
        if (!string.IsNullOrWhiteSpace(agentKind))
            return agentKind.Trim();
        var activeProgram = JsonHelper.GetPropertyOrDefault(terminal, "activeProgram");
        var programKind = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(activeProgram, "agentKind"), "");
        if (!string.IsNullOrWhiteSpace(programKind))
            return programKind.Trim();
        foreach (var candidate in new[]
        {
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(activeProgram, "name"), ""),
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(activeProgram, "display"), ""),
            DetectKindFromCommandValue(JsonHelper.GetPropertyOrDefault(terminal, "command"))
        })
        {
            var kind = DetectKindFromProgramName(candidate);
            if (!string.IsNullOrEmpty(kind))
                return kind;
        }
        // tui may be null here, in which case the classifier and the patterns below all see no
        // screen text.
        var classified = AgentTuiClassifier.ClassifyByTui(tui?.Text);
        if (!string.IsNullOrEmpty(classified))
            return classified;
        var screen = tui?.Text ?? "";
        // Pattern order decides ties: a screen showing both "gpt-4" and "Claude" yields "codex"
        // because that test runs first.
        if (Regex.IsMatch(screen, "\\bOpenAI Codex\\b|\\bgpt-\\d|use /skills|summarize recent commits", RegexOptions.IgnoreCase))
            return "codex";
        if (Regex.IsMatch(screen, "\\bClaude\\b|\\? for shortcuts|shift\\+tab to cycle", RegexOptions.IgnoreCase))
            return "claude";
        if (Regex.IsMatch(screen, "\\b(?:Google\\s+)?Antigravity\\b", RegexOptions.IgnoreCase))
            return "antigravity";
        if (Regex.IsMatch(screen, "\\b(?:GitHub\\s+)?Copilot(?:\\s+CLI)?\\b", RegexOptions.IgnoreCase))
            return "copilot";
        if (Regex.IsMatch(screen, "\\bCursor Agent\\b", RegexOptions.IgnoreCase))
            return "cursor";
        if (Regex.IsMatch(screen, "\\bGemini CLI\\b", RegexOptions.IgnoreCase))
            return "gemini";
        if (Regex.IsMatch(screen, "\\b(?:Trae\\s+Agent|trae-cli)\\b", RegexOptions.IgnoreCase))
            return "trae";
        if (Regex.IsMatch(screen, "\\bHermes(?:\\s+Agent)?\\b", RegexOptions.IgnoreCase))
            return "hermes";
        return null;
    }

    /// <summary>
    /// For an array command, each string element is tried in turn and the first one that yields a
    /// kind wins; non-string elements are ignored. Any other value is tested as its string or its
    /// raw JSON text.
    /// </summary>
    private static string? DetectKindFromCommandValue(JsonElement command)
    {
        if (command.ValueKind == JsonValueKind.Array)
        {
            return command.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => DetectKindFromCommandText(item.GetString()))
                .FirstOrDefault(kind => !string.IsNullOrEmpty(kind));
        }
        return DetectKindFromCommandText(command.ValueKind == JsonValueKind.String ? command.GetString() : command.ToString());
    }

    /// <summary>
    /// The whole value is first tried as a program name, which only looks at its first word. Each
    /// CommandKindPatterns entry is then spliced in as a regex fragment. The fragment must sit at
    /// the start or after a slash, backslash, quote or whitespace, and end at the end, a quote or
    /// whitespace. A .exe, .cmd, .bat or .ps1 suffix is allowed, so a kind can be found in a later
    /// argument.
    /// </summary>
    private static string? DetectKindFromCommandText(string? value)
    {
        var kind = DetectKindFromProgramName(value);
        if (!string.IsNullOrEmpty(kind))
            return kind;
        var text = value ?? "";
        foreach (var (pattern, patternKind) in CommandKindPatterns)
        {
            if (Regex.IsMatch(text, "(?i)(^|[\\\\/\"'\\s])" + pattern + "(?:\\.(?:exe|cmd|bat|ps1))?($|[\"'\\s])"))
                return patternKind;
        }
        return null;
    }

    /// <summary>
    /// Maps a normalized program name to a canonical kind; note that a bare "agent" counts as
    /// cursor, and unlisted names give null.
    /// </summary>
    private static string? DetectKindFromProgramName(string? value)
    {
        return NormalizeProgramName(value) switch
        {
            "agent" or "cursor" or "cursor-agent" => "cursor",
            "claude" => "claude",
            "codex" => "codex",
            "gemini" => "gemini",
            "opencode" => "opencode",
            "antigravity" or "antigravity-cli" => "antigravity",
            "copilot" or "github-copilot" => "copilot",
            "trae-cli" or "trae" => "trae",
            "hermes" or "hermes-agent" => "hermes",
            "qwen" => "qwen",
            "aider" => "aider",
            "amp" => "amp",
            _ => null
        };
    }

    /// <summary>
    /// The steps run in order: trim, keep text before the first space, then before '#', turn
    /// backslashes into slashes, keep text after the last slash, lowercase, and strip .exe, .cmd
    /// and .bat. Example: "C:\Tools\Claude.EXE --resume" → "C:\Tools\Claude.EXE" →
    /// "C:/Tools/Claude.EXE" → "Claude.EXE" → "claude.exe" → "claude".
    /// </summary>
    private static string NormalizeProgramName(string? value)
    {
        var name = (value ?? "").Trim();
        if (string.IsNullOrEmpty(name))
            return "";
        var space = name.IndexOf(' ');
        if (space >= 0)
            name = name.Substring(0, space);
        var hash = name.IndexOf('#');
        if (hash >= 0)
            name = name.Substring(0, hash);
        name = name.Replace('\\', '/');
        var slash = name.LastIndexOf('/');
        if (slash >= 0)
            name = name.Substring(slash + 1);
        // Lowercasing comes before the extension loop so the ordinal EndsWith also catches
        // upper-case suffixes.
        name = name.ToLowerInvariant();
        foreach (var extension in new[] { ".exe", ".cmd", ".bat" })
        {
            if (name.EndsWith(extension, StringComparison.Ordinal))
                name = name.Substring(0, name.Length - extension.Length);
        }
        return name;
    }

    /// <summary>
    /// Lifecycle state is taken only when stateSource is exactly "hook". Otherwise the result is
    /// "unknown" with a reason asking for the hook. agentKind and the screen are not consulted.
    /// With the hook, a missing agentState stays "unknown", and OutputCompleted is true only for
    /// "completed".
    /// </summary>
    private static OutputState ClassifyOutput(string agentKind, JsonElement terminal, TuiSnapshot tui)
    {
        var agentState = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "agentState"), "unknown");
        var stateSource = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "stateSource"), "");
        if (stateSource != "hook")
            return new OutputState { State = "unknown", Reason = "Apply hook to receive agent lifecycle events" };
        return new OutputState
        {
            State = agentState,
            OutputCompleted = agentState == "completed",
            Reason = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "agentReason"), "Agent hook"),
            AuxState = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "agentAuxState"), "")
        };
    }

    private static (bool Occupied, string Reason, string Text) DetectInputBuffer(string agentKind, TuiSnapshot tui)
    {
        return (false, "", "");
    }

    private static string ApplyHumanOrBufferState(OutputState? output, (bool Occupied, string Reason, string Text) buffer, string humanInputState, int humanInputLength, out string reason)
    {
        reason = output?.Reason ?? "";
        return output?.State ?? "unknown";
    }

    /// <summary>
    /// Anything showing activity wins over the reported idle flag: an occupied buffer, a typing or
    /// type-stale human with text, "working", or a state in NonIdleVisibleStates. "ready" and
    /// "completed" force idle. Only other states fall through to isIdle. Example: state "completed"
    /// with human "typing" and length 3 gives false.
    /// </summary>
    private static bool DeriveListedAgentIdle(bool isIdle, string agentState, bool bufferOccupied, string humanInputState, int humanInputLength)
    {
        var state = Norm(agentState);
        var humanState = Norm(humanInputState);
        if (bufferOccupied)
            return false;
        if ((humanState == "typing" || humanState == "type-stale") && humanInputLength > 0)
            return false;
        if (state == "working" || NonIdleVisibleStates.Contains(state))
            return false;
        if (state == "ready" || state == "completed")
            return true;
        return isIdle;
    }

    /// <summary>
    /// Hollow and filled bullets become "•" first so one pattern covers every bullet style.
    /// Example: "◦ Working (12s • esc to interrupt)" becomes "• Working (12s • esc to interrupt)",
    /// which matches both alternatives.
    /// </summary>
    private static bool IsCodexWorkingBannerLine(string value)
    {
        var line = CleanTuiLine(value).Replace('◦', '•').Replace('●', '•').Trim();
        return Regex.IsMatch(line, "^(?:•\\s*)?working\\b.*esc to interrupt", RegexOptions.IgnoreCase)
            || Regex.IsMatch(line, "^(?:•\\s*)?working\\s*\\([^)]*\\)", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Each message counts only at the start of a line, after optional whitespace and "■". The same
    /// words quoted in the middle of a line do not trigger.
    /// </summary>
    private static bool HasVisibleTransportError(string? text)
    {
        return Regex.IsMatch(text ?? "", "(?:^|\\n)\\s*(?:■\\s*)?stream disconnected before completion:|(?:^|\\n)\\s*(?:■\\s*)?error sending request for url\\b", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// For most kinds a ready screen needs both the input placeholder and a second confirming
    /// marker. trae accepts either signal. aider accepts an empty "ask&gt;" line alone, or its
    /// version banner plus a details line. Kinds not listed always give false.
    /// </summary>
    private static bool HasReadyPromptForKind(string kind, string? text)
    {
        var screen = text ?? "";
        return Norm(kind) switch
        {
            "opencode" => Regex.IsMatch(screen, "Ask anything\\.\\.\\.", RegexOptions.IgnoreCase)
                && Regex.IsMatch(screen, "\\b(?:tab agents|ctrl\\+p commands|Build\\s+·)\\b", RegexOptions.IgnoreCase),
            "qwen" => Regex.IsMatch(screen, "Type your message or @path/to/file", RegexOptions.IgnoreCase)
                && Regex.IsMatch(screen, "\\bQwen Code\\b|\\bAPI Key\\b|\\? for shortcuts", RegexOptions.IgnoreCase),
            "continue" => Regex.IsMatch(screen, "Ask anything,\\s*@\\s*for context", RegexOptions.IgnoreCase)
                && Regex.IsMatch(screen, "\\bContinue CLI\\b|\\bConfig:", RegexOptions.IgnoreCase),
            "trae" => Regex.IsMatch(screen, "(?m)^\\s*Task:\\s*$|\\bTrae Agent\\b", RegexOptions.IgnoreCase),
            "aider" => Regex.IsMatch(screen, "(?m)^\\s*ask>\\s*(?:👉)?\\s*$", RegexOptions.IgnoreCase)
                || (Regex.IsMatch(screen, "\\bAider v\\d", RegexOptions.IgnoreCase)
                    && Regex.IsMatch(screen, "\\bModel:\\b|\\bRepo-map:\\b|/help", RegexOptions.IgnoreCase)),
            "hermes" => Regex.IsMatch(screen, "\\bHermes(?:\\s+Agent)?\\b", RegexOptions.IgnoreCase)
                && Regex.IsMatch(screen, "\\b(?:model|provider|chat|session|message)\\b", RegexOptions.IgnoreCase),
            _ => false
        };
    }

    /// <summary>
    /// Scans from the bottom, cleaning and trimming each line, and returns the first non-blank one;
    /// null or all-blank input gives "".
    /// </summary>
    private static string FindLastNonEmptyLine(IEnumerable<string>? lines)
    {
        foreach (var line in (lines ?? Array.Empty<string>()).Reverse())
        {
            var cleaned = CleanTuiLine(line).Trim();
            if (!string.IsNullOrEmpty(cleaned))
                return cleaned;
        }
        return "";
    }

    /// <summary>
    /// Collects non-blank lines from the bottom and inserts each at the front, so the result keeps
    /// screen order. Example: ["a","","b","c"] with count 2 gives ["b","c"].
    /// </summary>
    private static string[] ExtractRecentLines(IEnumerable<string>? lines, int count)
    {
        var recent = new List<string>();
        foreach (var line in (lines ?? Array.Empty<string>()).Reverse())
        {
            var cleaned = CleanTuiLine(line).Trim();
            if (string.IsNullOrEmpty(cleaned))
                continue;
            recent.Insert(0, cleaned);
            if (recent.Count >= count)
                break;
        }
        return recent.ToArray();
    }

    /// <summary>
    /// Returns the provider's raw "lines", each followed by "\n". There is no escape cleaning, no
    /// cursor, and no "lastLines" or "tui" fallback. Two lines "a" and "b" give "a\nb\n". A blank
    /// id, no provider, a non-object reply, no array or any exception all give "".
    /// </summary>
    internal static string FetchTuiTextWithCursor(string terminalId)
    {
        if (string.IsNullOrWhiteSpace(terminalId) || AiTerminalTuiProvider == null)
            return "";
        try
        {
            var tui = AiTerminalTuiProvider(terminalId);
            if (tui == null || tui.Value.ValueKind != JsonValueKind.Object)
                return "";
            var lines = JsonHelper.GetPropertyOrDefault(tui.Value, "lines");
            if (lines.ValueKind != JsonValueKind.Array)
                return "";
            var sb = new StringBuilder();
            foreach (var line in lines.EnumerateArray())
            {
                if (line.ValueKind == JsonValueKind.String)
                    sb.Append(line.GetString()).Append('\n');
            }
            return sb.ToString();
        }
        catch
        {
            return "";
        }
    }

    private static string CleanTuiLine(string? value)
    {
        var cleaned = (value ?? "").Replace("👉", "");
        cleaned = Regex.Replace(cleaned, "\\u001B\\][^\\u0007]*(?:\\u0007|\\u001B\\\\)", "");
        cleaned = Regex.Replace(cleaned, "\\u001B\\[[0-?]*[ -/]*[@-~]", "");
        return cleaned.Replace('\u00A0', ' ');
    }

    /// <summary>
    /// Returns a detached clone boxed as object so it can be serialized later; a missing property
    /// gives null rather than an undefined element.
    /// </summary>
    private static object? ClonePropertyOrNull(JsonElement source, string name)
    {
        var value = JsonHelper.GetPropertyOrDefault(source, name);
        if (value.ValueKind != JsonValueKind.Undefined)
            return value.Clone();
        return null;
    }

    /// <summary>
    /// Returns true on every path, meaning the request was answered; AI callers get a 400 without
    /// senderName or reason. The config is loaded, changed and saved inside Sync so concurrent
    /// updates do not overwrite each other.
    /// </summary>
    private static bool UpdateSettings(HTTPCtx ctx, bool ai)
    {
        var body = ParseBody(ctx);
        if (ai && string.IsNullOrEmpty(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "senderName"), "")))
        {
            Err400(ctx, "senderName required");
            return true;
        }
        if (ai && string.IsNullOrEmpty(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "reason"), "")))
        {
            Err400(ctx, "reason required");
            return true;
        }
        lock (Sync)
        {
            var config = LoadConfig();
            // Only JSON true or false literals change overallEnabled; a missing value or any other
            // kind leaves it as it was.
            if (JsonHelper.GetPropertyOrDefault(body, "overallEnabled").ValueKind == JsonValueKind.True)
                config.OverallEnabled = true;
            if (JsonHelper.GetPropertyOrDefault(body, "overallEnabled").ValueKind == JsonValueKind.False)
                config.OverallEnabled = false;
            // The reset is applied before the explicit template, so a body carrying both ends with
            // the supplied messageTemplate.
            if (JsonHelper.GetPropertyOrDefault(body, "resetMessageTemplate").ValueKind == JsonValueKind.True)
                config.MessageTemplate = DefaultAgentMessageTemplate;
            if (JsonHelper.GetPropertyOrDefault(body, "messageTemplate").ValueKind == JsonValueKind.String)
                config.MessageTemplate = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "messageTemplate"), DefaultAgentMessageTemplate);
            SaveConfig(config);
            Json(ctx.Response, 200, new
            {
                ok = true,
                overallEnabled = config.OverallEnabled,
                messageTemplate = CurrentMessageTemplate(config)
            });
        }
        return true;
    }

    /// <summary>
    /// Any request that is not a POST to a path ending in "/toggle" returns false so other routes
    /// can take it. The id is the unescaped, trimmed prefix, so "review%20bot/toggle" gives "review
    /// bot". It is checked case-insensitively against known descriptors before the body is read.
    /// </summary>
    private static bool ProcessorAction(HTTPCtx ctx, string rest, string method, bool ai)
    {
        if (!rest.EndsWith("/toggle", StringComparison.OrdinalIgnoreCase) || method != "POST")
            return false;
        var id = Uri.UnescapeDataString(rest.Substring(0, rest.Length - "/toggle".Length)).Trim();
        if (!ProcessorDescriptors.Any(descriptor => string.Equals(descriptor.Id, id, StringComparison.OrdinalIgnoreCase)))
        {
            Err400(ctx, "unknown processor id");
            return true;
        }
        var body = ParseBody(ctx);
        if (ai)
        {
            if (string.IsNullOrEmpty(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "senderName"), "")))
            {
                Err400(ctx, "senderName required");
                return true;
            }
            if (string.IsNullOrEmpty(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "reason"), "")))
            {
                Err400(ctx, "reason required");
                return true;
            }
        }
        // Only an explicit JSON false disables; a missing "enabled" or any other value enables the
        // processor.
        var enabled = JsonHelper.GetPropertyOrDefault(body, "enabled").ValueKind != JsonValueKind.False;
        lock (Sync)
        {
            var config = LoadConfig();
            config.ProcessorToggles ??= new Dictionary<string, bool>();
            // The toggle is stored under the id exactly as the caller wrote it, even though the
            // descriptor lookup above ignored case.
            config.ProcessorToggles[id] = enabled;
            SaveConfig(config);
            // After saving, the full agent and processor state is rebuilt from the current
            // terminals so the reply reflects the new toggle; with no provider the agent list is
            // built from an empty list.
            var terminals = AiTerminalsProvider?.Invoke() ?? new List<JsonElement>();
            var agents = BuildAgentRows(terminals, config);
            var snapshot = BuildProcessorsSnapshot(agents, config);
            Json(ctx.Response, 200, new
            {
                ok = true,
                processor = snapshot.Processors.FirstOrDefault(processor =>
                    JsonSerializer.Serialize<object>(processor).Contains("\"id\":\"" + id + "\"", StringComparison.OrdinalIgnoreCase)),
                state = new
                {
                    ok = true,
                    overallEnabled = config.OverallEnabled,
                    agents,
                    processors = snapshot.Processors,
                    history = snapshot.History
                }
            });
        }
        return true;
    }

    /// <summary>
    /// Splits on "\n", strips a trailing "\r" and trims; null, empty or all-blank text gives "".
    /// </summary>
    private static string FirstNonEmptyLine(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        foreach (var line in text.Split('\n'))
        {
            var trimmed = line.TrimEnd('\r').Trim();
            if (trimmed.Length > 0)
                return trimmed;
        }
        return "";
    }

    /// <summary>
    /// Records the message's first non-empty line as an anchor for the terminal. The screen
    /// captured after delivery is then checked for anchors that other senders left within
    /// AnchorTtl. afterTui is serialized and re-parsed so any object with a "lines" array works.
    /// Parse failures leave the screen empty: no anomalies, but the anchor is still registered. An
    /// empty terminalId does neither.
    /// </summary>
    private static List<object> RegisterAndDetectAnomalies(string terminalId, string sender, string agentName, string message, object? afterTui)
    {
        var anomalies = new List<object>();
        if (string.IsNullOrEmpty(terminalId))
            return anomalies;
        var anchor = FirstNonEmptyLine(message);
        var now = DateTime.UtcNow;
        var screenLines = new List<string>();
        if (afterTui != null)
        {
            try
            {
                var json = JsonSerializer.Serialize<object>(afterTui);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
                {
                    foreach (var line in lines.EnumerateArray())
                    {
                        if (line.ValueKind == JsonValueKind.String)
                            screenLines.Add(line.GetString() ?? "");
                    }
                }
            }
            catch
            {
            }
        }
        lock (_anchorLock)
        {
            if (!_inFlightByTerminal.TryGetValue(terminalId, out var inFlight))
            {
                inFlight = new List<InFlightAnchor>();
                _inFlightByTerminal[terminalId] = inFlight;
            }
            // Expired entries are removed before the scan so only recent in-flight messages can
            // produce anomalies.
            inFlight.RemoveAll(entry => now - entry.RegisteredAt > AnchorTtl);
            foreach (var entry in inFlight)
            {
                // Entries from the same sender (ignoring case) and entries with empty anchors are
                // skipped; matching is a case-sensitive substring test.
                if (string.Equals(entry.Sender, sender, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(entry.Anchor))
                    continue;
                var matchedAnchors = new List<string>();
                var matchedLines = new List<string>();
                foreach (var line in screenLines)
                {
                    if (!string.IsNullOrEmpty(line) && line.Contains(entry.Anchor, StringComparison.Ordinal))
                    {
                        matchedAnchors.Add(entry.Anchor);
                        matchedLines.Add(line);
                        // Stopping at the first matching line means each anomaly carries exactly
                        // one anchor and one line.
                        break;
                    }
                }
                if (matchedAnchors.Count > 0)
                {
                    anomalies.Add(new
                    {
                        sender = entry.Sender,
                        agentName = entry.AgentName,
                        anchors = matchedAnchors,
                        lines = matchedLines
                    });
                }
            }
            // The current message is added after the scan so it is never compared with itself.
            inFlight.Add(new InFlightAnchor { Sender = sender, AgentName = agentName, Anchor = anchor, RegisteredAt = now });
        }
        return anomalies;
    }

    /// <summary>
    /// Validation runs in this order: for AI callers senderName, reason and a valid source plugin
    /// and function. Then, for every caller, agentName and either message text or at least one
    /// attachment. mode defaults to "queue", and the delivery result is returned with status 200.
    /// </summary>
    private static bool AgentTalk(HTTPCtx ctx, bool ai)
    {
        var body = ParseBody(ctx);
        var senderName = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "senderName"), "");
        var reason = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "reason"), "");
        var agentName = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "agentName"), "");
        var message = ReadMessageMarkdown(body);
        var mode = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "mode"), "queue");
        var source = ReadMessageSource(body, ai, "human-talk");
        var attachments = ReadAttachments(body);
        if (ai && string.IsNullOrEmpty(senderName))
        {
            Err400(ctx, "senderName required");
            return true;
        }
        if (ai && string.IsNullOrEmpty(reason))
        {
            Err400(ctx, "reason required");
            return true;
        }
        if (ai && !ValidMessageSource(source.PluginId, source.Function))
        {
            Err400(ctx, "source.pluginId + source.function required");
            return true;
        }
        if (string.IsNullOrEmpty(agentName))
        {
            Err400(ctx, "agentName required");
            return true;
        }
        if (string.IsNullOrEmpty(message) && attachments.Count == 0)
        {
            Err400(ctx, "message required");
            return true;
        }
        var delivery = DeliverAgentMessage(LoadConfig(), agentName, senderName, reason, message, mode, ai, attachments,
            true, "", null, null, null, 1500, "", "", null, 150, source.PluginId, source.Function);
        Json(ctx.Response, 200, new { ok = true, delivery });
        return true;
    }
}
