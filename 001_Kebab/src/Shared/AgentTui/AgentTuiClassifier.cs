/*
 * Classifies captured terminal pane text from coding-agent CLIs. It answers four questions: which
 * agent's TUI is on screen, whether a fault screen (login, usage or rate limit, transport, setup,
 * config) is showing, how risky a Claude permission prompt's command is, and whether a draft or
 * queued message sits in the composer. Every detector turns null into empty text and tests regexes
 * or substrings. The fault detectors first strip OSC/CSI escapes and lowercase through
 * NormalizeFaultText. ClassifyFaultState tries the fault checks in a fixed priority, and
 * BuildFault maps the first hit to states, reasons and a processor id; the only shared state is a
 * static compiled escape regex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Kebab.Shared.AgentTui;

/// <summary>
/// Strict visible-TUI agent classification.
/// Avoids weak one-word anchors that match transcript prose instead of the live UI chrome.
/// </summary>
public static class AgentTuiClassifier
{
    // Hidden marker for the composer/cursor row in narrow terminals.
    internal const string CursorMarker = "\U0001F449";

    /// <summary>
    /// Result of ClassifyFaultState. String members default to empty, so callers get "" rather than
    /// null, and a no-fault result carries only Found = false.
    /// </summary>
    public sealed class FaultClassification
    {
        public bool Found { get; set; }
        public string FaultKind { get; set; } = "";
        public string MainState { get; set; } = "";
        public string MainReason { get; set; } = "";
        public string AuxState { get; set; } = "";
        public string AuxReason { get; set; } = "";
        /// <summary>
        /// RawState comes from the caller of BuildFault, while RawReason is always set to the same
        /// text as MainReason.
        /// </summary>
        public string RawState { get; set; } = "";
        public string RawReason { get; set; } = "";
        public string ProcessorId { get; set; } = "";
        /// <summary>
        /// BuildFault derives MainState from this flag: "completed" when true, "working" when
        /// false.
        /// </summary>
        public bool OutputCompleted { get; set; }
    }

    /// <summary>
    /// Immutable result of the visible-buffer scan; the constructor turns null strings into empty
    /// ones.
    /// </summary>
    public readonly struct VisibleBuffer
    {
        /// <summary>
        /// Shared "nothing visible" value, returned when no draft is found or when the draft scan
        /// is skipped.
        /// </summary>
        public static readonly VisibleBuffer None = new VisibleBuffer(false, "", "", "", "");

        public VisibleBuffer(bool occupied, string state, string kind, string reason, string text)
        {
            Occupied = occupied;
            State = state ?? "";
            Kind = kind ?? "";
            Reason = reason ?? "";
            Text = text ?? "";
        }

        public bool Occupied { get; }
        public string State { get; }
        public string Kind { get; }
        public string Reason { get; }
        /// <summary>
        /// Holds the draft text only for draft results; queued-footer results leave it empty.
        /// </summary>
        public string Text { get; }
    }

    /// <summary>
    /// Codex native TUI: working spinner, disabled input during setup, or startup help strip.
    /// </summary>
    public static bool HasStrongCodexTuiSignal(string tailText)
    {
        string t = (tailText ?? "").ToLowerInvariant();
        // The spinner must read like "working (3s • esc to interrupt)", since the text between
        // "working (" and "esc to interrupt" may not contain a closing parenthesis.
        return Regex.IsMatch(t, @"working \([^)]*esc to interrupt", RegexOptions.IgnoreCase)
            || Regex.IsMatch(t, @"input disabled until setup completes", RegexOptions.IgnoreCase)
            // Help strip at startup (starter / empty composer state)
            || Regex.IsMatch(t, @"run /review on my current changes", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Claude Code TUI: live status chrome, remote-control line, or bypass footer.
    /// </summary>
    public static bool HasStrongClaudeTuiSignal(string tailText)
    {
        string t = tailText ?? "";
        // The shift+tab pattern uses '.', which does not cross newlines, so both phrases must sit
        // on the same line.
        return Regex.IsMatch(t, @"\? for shortcuts", RegexOptions.IgnoreCase)
            || Regex.IsMatch(t, @"/remote-control is active", RegexOptions.IgnoreCase)
            || Regex.IsMatch(t, @"shift\+tab to cycle.*esc to interrupt", RegexOptions.IgnoreCase)
            || Regex.IsMatch(t, @"bypass permissions", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Cursor Agent TUI: visible Cursor Agent/login banner or composer footer.
    /// </summary>
    public static bool HasStrongCursorTuiSignal(string tailText)
    {
        string t = tailText ?? "";
        // Accepts a versioned banner ("Cursor Agent v1..."), the bare name plus a v20xx version or
        // login wording anywhere in the tail, the composer footer "/ commands · @ files · ! shell"
        // with any spacing, or the empty-composer hint.
        return Regex.IsMatch(t, @"\bCursor Agent v\d", RegexOptions.IgnoreCase)
            || (Regex.IsMatch(t, @"\bCursor Agent\b", RegexOptions.IgnoreCase)
                && Regex.IsMatch(t, @"\b(?:v20\d{2}|press any key to log in|authenticate|login|log in)\b",
                    RegexOptions.IgnoreCase))
            || Regex.IsMatch(t, @"/\s*commands\s*·\s*@\s*files\s*·\s*!\s*shell",
                RegexOptions.IgnoreCase)
            || Regex.IsMatch(t, @"Plan,\s*search,\s*build anything", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Gemini CLI TUI: composer/submit footer, sign-in dialog, or launch banner with status or shortcuts footer.
    /// </summary>
    public static bool HasStrongGeminiTuiSignal(string tailText)
    {
        string t = tailText ?? "";
        // Composer hint text that HasStrongQwenTuiSignal also accepts, which is why ClassifyByTui
        // suppresses gemini when qwen matches.
        bool composer = Regex.IsMatch(t,
            @"Type your message or @path/to/file",
            RegexOptions.IgnoreCase);
        bool geminiCliBanner = Regex.IsMatch(t, @"\bGemini CLI\b", RegexOptions.IgnoreCase);
        // The Google sign-in phrase alone is not enough; a Gemini or Vertex AI mention must also
        // appear. The same phrase is a login fault in HasLoginRequiredPrompt.
        bool signInDialog = Regex.IsMatch(t, @"Sign in with Google", RegexOptions.IgnoreCase)
            && Regex.IsMatch(t, @"Gemini(?: API Key| CLI)?|Vertex AI", RegexOptions.IgnoreCase);
        // A model id such as "gemini-2.5-pro" counts only together with a shortcuts footer, and "?
        // for shortcuts" is also a Claude signal.
        bool launchBanner = Regex.IsMatch(t, @"\bgemini-\d", RegexOptions.IgnoreCase)
            && (Regex.IsMatch(t, @"\? for shortcuts", RegexOptions.IgnoreCase)
                || Regex.IsMatch(t, @"press tab twice for more", RegexOptions.IgnoreCase));
        return composer || signInDialog || launchBanner
            || (geminiCliBanner && (Regex.IsMatch(t, @"\? for shortcuts", RegexOptions.IgnoreCase) ||
                                    Regex.IsMatch(t, @"approval mode", RegexOptions.IgnoreCase)));
    }

    /// <summary>
    /// The name must appear as a whole word, and then any of many common words (provider, model,
    /// esc, enter...) completes the match. Nearly all the discrimination rests on the name.
    /// </summary>
    public static bool HasStrongOpenCodeTuiSignal(string tailText)
    {
        string t = tailText ?? "";
        return Regex.IsMatch(t, @"\bopencode\b", RegexOptions.IgnoreCase) &&
               (Regex.IsMatch(t, @"\? for shortcuts", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(t, @"\b(?:provider|model|session|permission|approval)\b", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(t, @"\b(?:esc|ctrl\+c|enter)\b", RegexOptions.IgnoreCase));
    }

    /// <summary>
    /// "Antigravity CLI" alone satisfies both patterns, because "cli" is in the second word list.
    /// </summary>
    public static bool HasStrongAntigravityTuiSignal(string tailText)
    {
        string t = tailText ?? "";
        return Regex.IsMatch(t, @"\b(?:Google\s+)?Antigravity\b", RegexOptions.IgnoreCase) &&
               Regex.IsMatch(t, @"\b(?:agent|cli|model|session|approval|workspace|tool)\b", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// The name regex and the keyword regex can be satisfied by the same words: "Copilot CLI" alone
    /// matches both. The "-p\b" branch accepts a "-p" flag in the tail.
    /// </summary>
    public static bool HasStrongCopilotTuiSignal(string tailText)
    {
        string t = tailText ?? "";
        return Regex.IsMatch(t, @"\b(?:GitHub\s+)?Copilot(?:\s+CLI)?\b", RegexOptions.IgnoreCase) &&
               (Regex.IsMatch(t, @"\b(?:agent|cli|model|session|approval|terminal|prompt)\b|-p\b", RegexOptions.IgnoreCase));
    }

    /// <summary>
    /// "trae-cli" alone matches both patterns, since the hyphen leaves a word boundary before
    /// "cli".
    /// </summary>
    public static bool HasStrongTraeTuiSignal(string tailText)
    {
        string t = tailText ?? "";
        return Regex.IsMatch(t, @"\b(?:Trae\s+Agent|trae-cli|Trae)\b", RegexOptions.IgnoreCase) &&
               Regex.IsMatch(t, @"\b(?:agent|cli|model|session|workspace|tool|run)\b", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// "Hermes Agent" alone matches both patterns through "agent".
    /// </summary>
    public static bool HasStrongHermesTuiSignal(string tailText)
    {
        string t = tailText ?? "";
        return Regex.IsMatch(t, @"\bHermes(?:\s+Agent)?\b", RegexOptions.IgnoreCase) &&
               Regex.IsMatch(t, @"\b(?:agent|cli|model|session|approval|tool|gateway)\b", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Either the "Qwen Code" banner, or a model id such as "qwen3-coder" or "qwen2.5 " (digits,
    /// then '-', '_' or space) together with a footer that Gemini CLI also shows.
    /// </summary>
    public static bool HasStrongQwenTuiSignal(string tailText)
    {
        string t = tailText ?? "";
        bool banner = Regex.IsMatch(t, @"\bQwen Code\b", RegexOptions.IgnoreCase);
        bool model = Regex.IsMatch(t, @"\bqwen(?:\d+(?:\.\d+)?)?[-_\s]", RegexOptions.IgnoreCase);
        return banner || (model && (Regex.IsMatch(t, @"\? for shortcuts", RegexOptions.IgnoreCase) ||
            Regex.IsMatch(t, @"press tab twice for more", RegexOptions.IgnoreCase) ||
            Regex.IsMatch(t, @"Type your message or @path/to/file", RegexOptions.IgnoreCase)));
    }

    /// <summary>
    /// "/help" matches anywhere, so the name plus any mention of /help is enough.
    /// </summary>
    public static bool HasStrongAiderTuiSignal(string tailText)
    {
        string t = tailText ?? "";
        return Regex.IsMatch(t, @"\bAider\b", RegexOptions.IgnoreCase) &&
               (Regex.IsMatch(t, @"\b(?:repo-map|tokens|architect|coder|editor|model|main model)\b", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(t, @"https://aider\.chat", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(t, @"/help", RegexOptions.IgnoreCase));
    }

    /// <summary>
    /// "Amp" must be a whole word; then any listed key hint or keyword completes the match.
    /// </summary>
    public static bool HasStrongAmpTuiSignal(string tailText)
    {
        string t = tailText ?? "";
        return Regex.IsMatch(t, @"\bAmp\b", RegexOptions.IgnoreCase) &&
               (Regex.IsMatch(t, @"\b(?:thread|model|tool|permission|enter to send|ctrl\+j|esc|approval)\b", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(t, @"\? for shortcuts", RegexOptions.IgnoreCase));
    }

    /// <summary>
    /// Returns a single agent kind only if exactly one TUI matches.
    /// </summary>
    /// <param name="tailText">Captured pane tail (stripped if escapes were removed before this call).</param>
    /// <returns>agentKind, or null if zero or multiple matches.</returns>
    public static string ClassifyByTui(string tailText)
    {
        // Overlaps are settled before counting. Qwen shares Gemini's footers, so qwen suppresses
        // gemini, and both suppress claude because "? for shortcuts" is in Claude's list. Example:
        // "gemini-2.5-pro" plus "? for shortcuts" fires Gemini and Claude, claude is dropped, and
        // the result is "gemini".
        bool geminiQwen = HasStrongQwenTuiSignal(tailText);
        bool gemini = HasStrongGeminiTuiSignal(tailText) && !geminiQwen;
        bool claude = HasStrongClaudeTuiSignal(tailText) && !gemini && !geminiQwen;
        var found = new List<string>();
        // Detectors without suppression still collide. "opencode" plus "? for shortcuts" fires
        // both OpenCode and Claude, so two entries land in the list and the method returns null.
        if (HasStrongOpenCodeTuiSignal(tailText)) found.Add("opencode");
        if (HasStrongAntigravityTuiSignal(tailText)) found.Add("antigravity");
        if (HasStrongCopilotTuiSignal(tailText)) found.Add("copilot");
        if (HasStrongTraeTuiSignal(tailText)) found.Add("trae");
        if (HasStrongHermesTuiSignal(tailText)) found.Add("hermes");
        if (geminiQwen) found.Add("qwen");
        if (HasStrongAiderTuiSignal(tailText)) found.Add("aider");
        if (HasStrongAmpTuiSignal(tailText)) found.Add("amp");
        if (HasStrongCursorTuiSignal(tailText)) found.Add("cursor");
        if (gemini) found.Add("gemini");
        if (claude) found.Add("claude");
        if (HasStrongCodexTuiSignal(tailText)) found.Add("codex");
        // Only the count matters, so the order of the Add calls above does not change the result.
        return found.Count == 1 ? found[0] : null;
    }

    /// <summary>
    /// Lists all strong TUI matches (for tests/diagnostics).
    /// </summary>
    public static IReadOnlyList<string> AllMatches(string tailText)
    {
        // Raw detector results without ClassifyByTui's qwen/gemini/claude suppression, so this can
        // list "gemini" and "claude" together where ClassifyByTui would return "gemini".
        var found = new List<string>();
        if (HasStrongCodexTuiSignal(tailText)) found.Add("codex");
        if (HasStrongClaudeTuiSignal(tailText)) found.Add("claude");
        if (HasStrongCursorTuiSignal(tailText)) found.Add("cursor");
        if (HasStrongGeminiTuiSignal(tailText)) found.Add("gemini");
        if (HasStrongOpenCodeTuiSignal(tailText)) found.Add("opencode");
        if (HasStrongAntigravityTuiSignal(tailText)) found.Add("antigravity");
        if (HasStrongCopilotTuiSignal(tailText)) found.Add("copilot");
        if (HasStrongTraeTuiSignal(tailText)) found.Add("trae");
        if (HasStrongHermesTuiSignal(tailText)) found.Add("hermes");
        if (HasStrongQwenTuiSignal(tailText)) found.Add("qwen");
        if (HasStrongAiderTuiSignal(tailText)) found.Add("aider");
        if (HasStrongAmpTuiSignal(tailText)) found.Add("amp");
        return found;
    }

    /// <summary>
    /// The checks run in fixed priority and the first hit wins; reordering them changes which fault
    /// is reported for text that matches several. For example, a 401 authentication error is
    /// reported as auth-login, not connection-broken.
    /// </summary>
    public static FaultClassification ClassifyFaultState(string agentKind, string tailText)
    {
        // Null or blank agent kinds become "agent", so BuildFault and ProcessorForFault always get
        // a non-empty, lowercased kind.
        string kind = NormalizeAgentKind(agentKind);
        string text = NormalizeFaultText(tailText);
        if (string.IsNullOrWhiteSpace(text))
        {
            return NoFault();
        }

        // Login is checked first. Its "sign in with google" pattern can therefore win over any
        // other fault text in the same tail.
        if (HasLoginRequiredPrompt(text))
        {
            return BuildFault(kind, "auth-login", true, "broken", "broken", "auth/login required");
        }

        if (HasUsageLimitPrompt(text))
        {
            return BuildFault(kind, "usage-limit", true, "broken", "broken",
                "usage limit reached; wait for reset or plan/login action");
        }

        // Reported with outputCompleted false, so MainState stays "working". HasUsageLimitPrompt
        // rejects this same text, so a transient limit is never reported as a usage limit.
        if (HasTransientProviderRateLimitPrompt(text))
        {
            return BuildFault(kind, "provider-rate-limit", false, "broken", "broken",
                "temporary provider rate limit; retry after cooldown");
        }

        // Checked before the transport check, whose broad patterns such as "api error" would
        // otherwise claim OpenAI 404 output.
        if (HasProviderEndpointUnsupportedPrompt(text))
        {
            return BuildFault(kind, "provider-endpoint-unsupported", true, "broken", "broken",
                "provider endpoint/API unsupported; configure a compatible provider base URL or API mode");
        }

        // Unlike the checks above, RawState is "stuck" while AuxState is "broken".
        if (HasTransportConnectionBrokenPrompt(text))
        {
            return BuildFault(kind, "connection-broken", false, "stuck", "broken",
                "connection/transport error visible; recovery required");
        }

        if (HasTerminalSetupOrUpdatePrompt(text))
        {
            return BuildFault(kind, "terminal-setup-blocked", false, "stuck", "broken",
                "terminal setup/update is blocking input; wait, skip, or restart before delivery");
        }

        // Last in priority: a config error is reported only when none of the earlier faults is
        // visible.
        if (HasCliStartupConfigError(text))
        {
            return BuildFault(kind, "startup-config", true, "broken", "broken",
                "CLI startup/config error visible; fix config or launch command and relaunch");
        }

        return NoFault();
    }

    /// <summary>
    /// Normalizes its own input, so it can be called directly on raw pane text as well as from
    /// ClassifyFaultState.
    /// </summary>
    public static bool HasCliStartupConfigError(string tailText)
    {
        string text = NormalizeFaultText(tailText);
        // "unknown variant" and "config" may appear anywhere in the tail, not necessarily
        // together.
        return Regex.IsMatch(text, @"error (?:loading|parsing|reading) config(?:\.toml)?") ||
               (text.Contains("unknown variant") && text.Contains("config")) ||
               Regex.IsMatch(text, @"'(?:codex|claude)' is not recognized as an internal or external command") ||
               Regex.IsMatch(text, @"(?:codex|claude): command not found");
    }

    public static bool HasQueuedFollowupFooter(string tailText)
    {
        string text = NormalizeFaultText(tailText);
        // Plain substring tests on lowercased, escape-stripped text; any one phrase is enough.
        return new[]
        {
            "queued follow-up messages",
            "queued follow-up inputs",
            "messages to be submitted after next tool call"
        }.Any(text.Contains);
    }

    public static bool HasQueuedEditorFooter(string tailText)
    {
        string text = NormalizeFaultText(tailText);
        // Covers both the spelled-out "up" and the arrow-glyph form of the Alt shortcut.
        return new[]
        {
            "press up to edit queued messages",
            "alt + up edit last queued message",
            "alt + ↑ edit last queued message"
        }.Any(text.Contains);
    }

    public static bool HasBackgroundTerminalWait(string tailText)
    {
        string text = NormalizeFaultText(tailText);
        // Very broad: a bare "run in background" or "to allowlist" anywhere in the tail matches.
        // The regexes add "run (once)" and phrases like "running command" or "waiting tool".
        return new[]
        {
            "ctrl+b to run in background",
            "run in background",
            "background terminal",
            "to allowlist",
            "auto-run everything"
        }.Any(text.Contains) ||
            Regex.IsMatch(text, @"\brun\s+\(once\)\b") ||
            Regex.IsMatch(text, @"\b(?:running|waiting)\s+(?:command|shell|tool)\b");
    }

    public static bool HasCodexYesInteractionPrompt(string tailText)
    {
        string text = NormalizeFaultText(tailText);
        // "[y/n]" matches the first pattern. The last pattern allows up to 80 characters on the
        // same line, so "do you want to run this command" matches through "run".
        return new[]
        {
            @"\b(?:y/n|yes/no)\b",
            @"\bpress\s+y\b",
            @"\benter\s+to\s+confirm\b",
            @"\b(?:do you want|are you sure).{0,80}\b(?:continue|proceed|apply|run|execute)\b"
        }.Any(p => Regex.IsMatch(text, p));
    }

    public static bool HasClaudePermissionInteractionPrompt(string tailText)
    {
        string text = tailText ?? "";
        // All three parts are required on the raw text: the question, a "1. yes" option and a "2.
        // no" or "3. no" option. A menu without a numbered no-option is not a permission prompt
        // here.
        return Regex.IsMatch(text, @"do you want to proceed\?", RegexOptions.IgnoreCase)
            && Regex.IsMatch(text, @"\b1\.\s*yes\b", RegexOptions.IgnoreCase)
            && Regex.IsMatch(text, @"\b(?:2|3)\.\s*no\b", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Verdicts are tested in order: no prompt gives NotClaudePermission, and a missing command
    /// gives RequiresHuman. Any side-effect token gives UnsafeSideEffect. Multi-line text or shell
    /// syntax gives RequiresHuman. Only a single line starting with an allowlisted read command
    /// returns SafeReadOnly.
    /// </summary>
    public static ClaudePermissionSafety ClassifyClaudePermissionSafety(string tailText)
    {
        if (!HasClaudePermissionInteractionPrompt(tailText))
        {
            return ClaudePermissionSafety.NotClaudePermission;
        }

        string command = ClaudePermissionCommandContext(tailText);
        if (string.IsNullOrWhiteSpace(command))
        {
            return ClaudePermissionSafety.RequiresHuman;
        }

        // Matches write, network, process-start and mutating git/package verbs as whole words
        // anywhere in the command; e.g. "git push origin" is UnsafeSideEffect. It also matches a
        // standalone --pre or --pre-glob option, '>' or '>>' not directly after <, >, = or ! (so
        // "=>" is not taken as redirection), and && or ||.
        if (Regex.IsMatch(command,
            @"(?:\b(?:add-content|set-content|clear-content|out-file|remove-item|move-item|copy-item|new-item|rename-item|writealltext|appendalltext|set-itemproperty|invoke-expression|iex|start-process|invoke-webrequest|curl|wget|git\s+(?:commit|reset|checkout|clean|push|merge|rebase)|dotnet\s+(?:publish|pack)|npm\s+(?:publish|install|uninstall)|pnpm\s+(?:add|remove|publish)|yarn\s+(?:add|remove|publish)|apply[_-]?patch)\b|(?<!\S)--pre(?:-glob)?\b|(?<![<>=!])>{1,2}|&&|\|\|)",
            RegexOptions.IgnoreCase))
        {
            return ClaudePermissionSafety.UnsafeSideEffect;
        }

        // Splits into trimmed lines and drops blank ones, so blank padding around a one-line
        // command does not count as extra lines.
        var lines = command.Replace("\r", "").Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToArray();
        // Any parenthesis, brace, '$', backtick, ';', '|' or '&', or a trailing backslash line
        // continuation, sends the command to a human. Example: "Get-Content $env:PATH" returns
        // RequiresHuman because of '$'.
        if (lines.Length != 1 || Regex.IsMatch(lines[0], @"(?:[(){}$]|`|;|\||&|\\$)", RegexOptions.IgnoreCase))
        {
            return ClaudePermissionSafety.RequiresHuman;
        }

        if (!Regex.IsMatch(lines[0],
            @"^\s*(?:get-content|get-childitem|select-string|test-path|resolve-path|get-item|get-filehash|get-process|rg|git\s+(?:status|diff|log|show))\b",
            RegexOptions.IgnoreCase))
        {
            return ClaudePermissionSafety.RequiresHuman;
        }

        return ClaudePermissionSafety.SafeReadOnly;
    }

    /// <summary>
    /// Extracts the command shown above the last "Do you want to proceed?". It strips OSC and CSI
    /// escapes, finds the last "PowerShell command" or "Shell command" heading before that prompt,
    /// and returns the trimmed text between the heading and the prompt.
    /// </summary>
    private static string ClaudePermissionCommandContext(string tailText)
    {
        string text = Regex.Replace(tailText ?? "", @"\x1b\][^\x07\x1b]*(?:\x07|\x1b\\)", "");
        text = Regex.Replace(text, @"\x1b\[[0-?]*[ -/]*[@-~]", "");
        var prompts = Regex.Matches(text, @"do you want to proceed\?", RegexOptions.IgnoreCase);
        if (prompts.Count == 0)
        {
            return "";
        }

        Match prompt = prompts[prompts.Count - 1];
        string beforePrompt = text.Substring(0, prompt.Index);
        // (?im) makes ^ and $ work per line, so the heading must stand alone on its own line.
        var headings = Regex.Matches(beforePrompt, @"(?im)^\s*(?:powershell|shell)\s+command\s*$");
        if (headings.Count == 0)
        {
            return "";
        }

        Match heading = headings[headings.Count - 1];
        string command = beforePrompt.Substring(heading.Index + heading.Length);
        // An earlier prompt between the heading and the last prompt means the heading belongs to
        // another dialog. Empty is returned so the caller falls back to RequiresHuman.
        if (Regex.IsMatch(command, @"do you want to proceed\?", RegexOptions.IgnoreCase))
        {
            return "";
        }
        return command.Trim();
    }

    public static VisibleBuffer DetectVisibleBufferForDelivery(string tailText)
    {
        // Strict placeholders mean that only exact known hint texts are dismissed. Generic
        // suggestion-like text counts as a real draft, so delivery treats the composer as
        // occupied.
        return DetectVisibleBuffer(tailText, draftScan: true, strictPlaceholders: true);
    }

    public static VisibleBuffer DetectVisibleBuffer(string tailText, bool draftScan = true)
    {
        // Lenient mode also treats short verb-plus-@mention lines as placeholders; see
        // IsPlaceholderPrompt.
        return DetectVisibleBuffer(tailText, draftScan, strictPlaceholders: false);
    }

    private static VisibleBuffer DetectVisibleBuffer(string tailText, bool draftScan, bool strictPlaceholders)
    {
        string text = tailText ?? "";
        // Queued footers are checked before the draftScan flag, so they are reported even when the
        // draft scan is turned off.
        if (HasQueuedEditorFooter(text))
            return new VisibleBuffer(true, "queued-editor-visible", "queued_editor_visible",
                "queued editor footer visible", "");
        if (HasQueuedFollowupFooter(text))
            return new VisibleBuffer(true, "queued-followup-visible", "queued_followup_visible",
                "queued follow-up footer visible", "");
        if (!draftScan)
        {
            return VisibleBuffer.None;
        }
        // While a turn is running, no draft is reported at all, even if the composer line holds
        // text.
        if (HasRunningTurnHint(text))
        {
            return VisibleBuffer.None;
        }

        // CRLF is normalized before splitting, and escapes are stripped per line so the
        // prompt-glyph regexes see plain characters.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        string[] clean = new string[lines.Length];
        for (int i = 0; i < lines.Length; i++)
            clean[i] = StripTerminalEscapes(lines[i]);
        // Index of the last non-blank line. A bare "> text" line counts as input only there or
        // inside a frame.
        int last = -1;
        for (int i = clean.Length - 1; i >= 0; i--)
        {
            if (!string.IsNullOrWhiteSpace(clean[i])) { last = i; break; }
        }
        // A line carrying CursorMarker is scanned even when it does not look like an input widget.
        int marker = -1;
        for (int i = clean.Length - 1; i >= 0; i--)
        {
            if ((clean[i] ?? "").Contains(CursorMarker)) { marker = i; break; }
        }
        // Only the bottom eight lines are searched, from the bottom up, and the first line that
        // yields real text wins.
        for (int i = clean.Length - 1; i >= Math.Max(0, clean.Length - 8); i--)
        {
            string line = clean[i] ?? "";
            if (!IsInputWidgetLine(line, i == last) && i != marker)
                continue;
            // Strips an optional frame bar and the prompt glyph, then a trailing bar and the
            // marker. Example: "│ › fix the build │" becomes "fix the build".
            string after = Regex.Replace(line, @"^\s*(?:[│┃|]\s*)?[›❯>]\s?", "").Trim();
            after = Regex.Replace(after, @"[│┃|]\s*$", "").Trim();
            after = after.Replace(CursorMarker, "").Trim();
            // Empty or placeholder text does not end the scan; the loop moves up to the next
            // candidate line.
            if (string.IsNullOrWhiteSpace(after) || IsPlaceholderPrompt(after, strictPlaceholders))
                continue;
            // A paste placeholder such as "[Pasted Content 1234 chars]" gets its own kind, so
            // callers can tell it apart from typed text.
            if (Regex.IsMatch(after, @"^\[pasted content \d+ chars\]$", RegexOptions.IgnoreCase))
                return new VisibleBuffer(true, "draft-visible", "pasted_content_visible",
                    "pasted content draft visible", after);
            return new VisibleBuffer(true, "draft-visible", "draft_prompt_visible",
                "draft prompt visible", after);
        }
        return VisibleBuffer.None;
    }

    /// <summary>
    /// Removes OSC strings ended by BEL or ST, DCS/SOS/PM/APC-style strings, CSI sequences with
    /// parameters, two-byte ESC sequences, and C0 control characters except tab, LF and CR, so line
    /// structure survives.
    /// </summary>
    private static readonly Regex TerminalEscapePattern = new Regex(
        @"\x1b\][^\x07\x1b]*(?:\x07|\x1b\\)|\x1b[P X\^_][^\x1b]*(?:\x1b\\)?|\x1b\[[0-9;:?]*[ -/]*[@-~]|\x1b[@-Z\\-_]|[\x00-\x08\x0b\x0c\x0e-\x1f\x7f]",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string StripTerminalEscapes(string text)
    {
        // Null or empty input yields "" without running the regex.
        return string.IsNullOrEmpty(text) ? "" : TerminalEscapePattern.Replace(text, "");
    }

    public static bool HasRunningTurnHint(string tailText)
    {
        // Matches on raw text, case-insensitively. Both the ellipsis character and three dots
        // count as "running".
        return Regex.IsMatch(tailText ?? "", @"esc to interrupt|ctrl\+b to run in background|whirlpooling|accomplishing|running…|running\.\.\.", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// A line with ›/❯ and text always counts as input. A line with '&gt;' and text counts only
    /// inside a │/┃/| frame or as the last non-blank line, so an earlier "&gt; quoted text" line in
    /// a transcript is rejected.
    /// </summary>
    private static bool IsInputWidgetLine(string line, bool isLastNonEmptyLine)
    {
        if (Regex.IsMatch(line ?? "", @"^\s*(?:[│┃|]\s*)?[›❯]\s+\S")) return true;
        if (!Regex.IsMatch(line ?? "", @"^\s*(?:[│┃|]\s*)?>\s+\S")) return false;
        bool frame = Regex.IsMatch(line ?? "", @"^\s*[│┃|]\s*>\s+\S");
        return frame || isLastNonEmptyLine;
    }

    public static bool IsPlaceholderPrompt(string text)
    {
        return IsPlaceholderPrompt(text, false);
    }

    public static bool IsPlaceholderPrompt(string text, bool strict)
    {
        // Input is trimmed and lowercased first, so the exact comparisons below are
        // case-insensitive.
        string t = (text ?? "").Trim().ToLowerInvariant();
        if (t.Length == 0) return true;
        if (t == "use /skills to list available skills") return true;
        if (t == "explain this codebase") return true;
        if (t == "find and fix a bug in @filename") return true;
        if (t == "run /review on my current changes") return true;
        if (t == "summarize recent commits") return true;
        if (t == "write tests for @filename") return true;
        if (t == "document @filename") return true;
        // Quoted "Try ..." hints (straight or curly quotes, 1–120 characters) and numbered yes/no
        // menu options are placeholders in both modes.
        if (Regex.IsMatch(t, @"^try\s+[\""“][^\""”\r\n]{1,120}[\""”]", RegexOptions.IgnoreCase)) return true;
        if (Regex.IsMatch(t, @"^\d+\.\s*(?:yes|no)\b", RegexOptions.IgnoreCase)) return true;
        // Strict mode stops here. Lenient mode also treats lines under 60 characters that start
        // with a common verb and contain an @mention or <angle> token as placeholders; e.g. "write
        // docs for @file" is a placeholder.
        if (strict) return false;
        return Regex.IsMatch(t, @"^(explain|find|fix|run|summarize|improve|review|list|describe|refactor|test|debug|search|implement|write|document|create|add|generate|optimize|analyze|build)\s", RegexOptions.IgnoreCase)
            && Regex.IsMatch(t, @"@\w|<[^>]{1,40}>")
            && t.Length < 60;
    }

    /// <summary>
    /// "followup" and "queue" come from the queued kinds, and "draft" from any other occupied
    /// buffer; then "broken" or "stuck" from auxState, case-insensitively. Example: a draft buffer
    /// with auxState "Broken" gives ["draft", "broken"].
    /// </summary>
    public static string[] BuildVisibleFlags(VisibleBuffer buffer, string auxState)
    {
        var flags = new List<string>();
        if (buffer.Kind == "queued_followup_visible") flags.Add("followup");
        if (buffer.Kind == "queued_editor_visible") flags.Add("queue");
        if (buffer.Occupied && buffer.Kind != "queued_followup_visible" &&
            buffer.Kind != "queued_editor_visible") flags.Add("draft");
        if (string.Equals(auxState, "broken", StringComparison.OrdinalIgnoreCase)) flags.Add("broken");
        if (string.Equals(auxState, "stuck", StringComparison.OrdinalIgnoreCase)) flags.Add("stuck");
        return flags.ToArray();
    }

    private static FaultClassification NoFault()
    {
        return new FaultClassification { Found = false };
    }

    /// <summary>
    /// Example: kind "claude" with "usage-limit" gives MainState "completed", MainReason "claude
    /// usage limit reached", and ProcessorId "claude-usage-limit-options".
    /// </summary>
    private static FaultClassification BuildFault(string kind, string faultKind, bool outputCompleted, string rawState, string auxState, string reason)
    {
        // Kind is already normalized by ClassifyFaultState, so the "agent" fallback applies only
        // to blank input.
        string agent = string.IsNullOrWhiteSpace(kind) ? "agent" : kind;
        string mainState = outputCompleted ? "completed" : "working";
        string mainReason;
        switch (faultKind)
        {
            case "auth-login":
                mainReason = agent + " login required";
                break;
            case "usage-limit":
                mainReason = agent + " usage limit reached";
                break;
            case "provider-rate-limit":
                mainReason = agent + " temporary provider rate limit";
                break;
            case "provider-endpoint-unsupported":
                mainReason = agent + " provider endpoint/API unsupported";
                break;
            case "connection-broken":
                mainReason = agent + " transport/connection broken";
                break;
            case "terminal-setup-blocked":
                mainReason = agent + " terminal setup/update blocked";
                break;
            // Fault kinds without a case, such as "startup-config", reuse the detailed reason as
            // MainReason.
            default:
                mainReason = reason;
                break;
        }

        return new FaultClassification
        {
            Found = true,
            FaultKind = faultKind,
            MainState = mainState,
            MainReason = mainReason,
            AuxState = auxState,
            AuxReason = reason,
            RawState = rawState,
            RawReason = mainReason,
            ProcessorId = ProcessorForFault(kind, faultKind),
            OutputCompleted = outputCompleted
        };
    }

    /// <summary>
    /// Returns "" when no recovery processor fits. Only terminal-setup-blocked maps to a processor
    /// for every agent kind; the other mappings are for claude or codex only.
    /// </summary>
    private static string ProcessorForFault(string kind, string faultKind)
    {
        if (faultKind == "usage-limit" && kind == "claude")
            return "claude-usage-limit-options";
        if ((faultKind == "connection-broken" || faultKind == "provider-rate-limit") && kind == "claude")
            return "claude-transport-recovery";
        if ((faultKind == "connection-broken" || faultKind == "provider-rate-limit") && kind == "codex")
            return "codex-transport-retry";
        if (faultKind == "terminal-setup-blocked")
            return "background-terminal-guard";
        return "";
    }

    private static string NormalizeAgentKind(string agentKind)
    {
        string kind = (agentKind ?? "").Trim().ToLowerInvariant();
        return string.IsNullOrWhiteSpace(kind) ? "agent" : kind;
    }

    /// <summary>
    /// Strips only OSC and CSI escapes (a narrower set than StripTerminalEscapes), turns
    /// non-breaking spaces into spaces and lowercases. This is why every fault pattern is written
    /// in lowercase.
    /// </summary>
    private static string NormalizeFaultText(string value)
    {
        string text = value ?? "";
        text = Regex.Replace(text, @"\x1b\][^\x07\x1b]*(?:\x07|\x1b\\)", "");
        text = Regex.Replace(text, @"\x1b\[[0-?]*[ -/]*[@-~]", "");
        return text.Replace('\u00A0', ' ').ToLowerInvariant();
    }

    private static bool HasLoginRequiredPrompt(string text)
    {
        string[] literalPatterns =
        {
            @"please\s+run\s+\/login",
            @"\b(?:need|needs|required|requires)\s+(?:to\s+)?(?:log\s*in|login)\b",
            @"\b(?:login|log\s*in)\s+(?:required|needed)\b",
            @"\bnot\s+logged\s+in\b",
            @"authentication_error",
            @"invalid authentication credentials",
            @"api error:\s*401",
            @"sign in with google",
            @"sign in again to continue",
            @"please set an auth method",
            @"manual authorization is required",
            @"\bapi\s+key\s+(?:is\s+)?(?:required|missing)\b",
            @"\bmissing\s+api\s+key\b",
            @"provide a gemini_api_key",
            @"must specify the gemini_api_key environment variable",
            @"waiting for authentication",
            @"press any key to log in"
        };
        // A bare "401" counts only when "authentication" also appears as a whole word somewhere in
        // the tail.
        return literalPatterns.Any(p => Regex.IsMatch(text, p)) ||
               (Regex.IsMatch(text, @"\b401\b") && Regex.IsMatch(text, @"\bauthentication\b"));
    }

    private static bool HasUsageLimitPrompt(string text)
    {
        // A transient provider rate limit is never reported as a usage limit, even when limit
        // wording is present.
        if (HasTransientProviderRateLimitPrompt(text))
        {
            return false;
        }
        // The explicit limit options menu decides the case before the generic phrase checks.
        bool usageLimitOptions = text.Contains("/rate-limit-options") ||
                                 text.Contains("stop and wait for limit to reset") ||
                                 (text.Contains("what do you want to do") && text.Contains("limit to reset"));
        if (usageLimitOptions)
        {
            return true;
        }
        // Generic phrasing: "you've hit your usage limit", "limit reached" with or without a
        // prefix, "quota exceeded", or a meter such as "0% left".
        bool literalLimit =
            Regex.IsMatch(text, @"you(?:'|’|`)?ve\s+(?:hit|reached)\s+(?:your\s+)?(?:usage\s+)?limit") ||
            Regex.IsMatch(text, @"\b(?:usage|rate|weekly|daily|monthly|message|token)?\s*limit\s+(?:reached|exceeded|exhausted)\b") ||
            Regex.IsMatch(text, @"\b(?:reached|exceeded|exhausted)\s+(?:your\s+)?(?:usage\s+)?(?:limit|quota)\b") ||
            Regex.IsMatch(text, @"\bquota\s+(?:exceeded|reached|exhausted)\b") ||
            Regex.IsMatch(text, @"\b0\s*%\s*(?:left|remaining)\b");
        return literalLimit;
    }

    private static bool HasTransientProviderRateLimitPrompt(string text)
    {
        // Requires rate-limit wording ("rate limited", "rate-limit", "ratelimit") plus a sign that
        // the server is limiting temporarily. The api-error-plus-server clause is disabled when
        // the usage options menu is visible.
        bool rateLimitText = Regex.IsMatch(text, @"\brate\s*limited\b|\brate[- ]?limit(?:ed)?\b");
        if (!rateLimitText)
        {
            return false;
        }
        return text.Contains("not your usage limit") ||
               text.Contains("server is temporarily limiting requests") ||
               text.Contains("temporarily limiting requests") ||
               (text.Contains("api error") && text.Contains("server") && !text.Contains("/rate-limit-options"));
    }

    private static bool HasTransportConnectionBrokenPrompt(string text)
    {
        // Auth, usage-limit and rate-limit-options text disqualifies this check on its own,
        // independent of the order in ClassifyFaultState.
        bool hasAuthOrUsageOrRateLimit =
            Regex.IsMatch(text, @"api error:\s*401|authentication_error|invalid authentication credentials|please run\s+\/login|usage limit|rate-limit-options");
        if (hasAuthOrUsageOrRateLimit)
        {
            return false;
        }

        // Bare status codes count as whole words anywhere, so "error 503" or "status 529" matches,
        // as does any "api error".
        return new[]
        {
            @"stream disconnected before completion",
            @"error sending request for url",
            @"\bapi error\b",
            @"\b(?:connection|transport|socket|websocket)\s+(?:closed|lost|broken|reset|failed|refused|aborted)\b",
            @"\b(?:econnreset|econnrefused|enotfound|etimedout|socket hang up|broken pipe|epipe|fetch failed)\b",
            @"\b(?:bad gateway|service unavailable|gateway timeout|internal server error|server error)\b",
            @"\b(?:502|503|504|529)\b"
        }.Any(p => Regex.IsMatch(text, p));
    }

    private static bool HasProviderEndpointUnsupportedPrompt(string text)
    {
        // A 404 counts only with OpenAI client context: the NotFoundError prefix, or "error code:
        // 404" together with responses.py, client.responses.create or "openai".
        return Regex.IsMatch(text, @"openai\.notfounderror:\s*error code:\s*404") ||
               (Regex.IsMatch(text, @"\berror code:\s*404\b") &&
                Regex.IsMatch(text, @"\bresponses\.py\b|\bclient\.responses\.create\b|\bopenai\b"));
    }

    public static bool HasTerminalSetupOrUpdatePrompt(string tailText)
    {
        string text = NormalizeFaultText(tailText);
        // Whitespace is collapsed so that "expansion is in progress" still matches when the
        // terminal wraps it across lines.
        string compact = Regex.Replace(text, @"\s+", "");
        return (text.Contains("update available") && (text.Contains("update now") || text.Contains("skip until next version"))) ||
               text.Contains("updating codex via") ||
               text.Contains("please restart codex") ||
               (text.Contains("expand-archive") && (text.Contains("expansion is in progress") || compact.Contains("expansionisinprogress"))) ||
               (text.Contains("cursor agent") && text.Contains("versions") && text.Contains(".zip") &&
                   text.Contains("progress")) ||
               (text.Contains("installing") && (text.Contains("cursor agent") || text.Contains("codex")));
    }
}
