/*
 * Keeps a fixed, kind-sorted table of agent profiles and uses it to work out which agent is
 * running, either from terminal output or from a process listing. DetectTuiKind strips ANSI escape
 * sequences and runs every profile's strong-signal predicate over growing windows of the newest
 * lines. DisambiguateTuiKinds then resolves known overlaps and accepts only a single surviving
 * kind. DetectKindByProcessTree tokenizes process lines from last to first and matches the tokens
 * against binary names. HasWorkingSignal applies a profile's working regex line by line. The table
 * is built once in a static initializer, and ControlProfiles and Resolve both read from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Kebab.Shared.AgentTui;
using Kebab.Shared.Models;

namespace Kebab.Shared.AgentComposer;

public static class AgentUtilities
{
    /// <summary>
    /// Every profile predicate goes through this helper, so all matching is case-insensitive, and
    /// null text is treated as empty.
    /// </summary>
    private static bool Rx(string text, string pattern) =>
        Regex.IsMatch(text ?? "", pattern, RegexOptions.IgnoreCase);

    /// <summary>
    /// Builds a profile, replacing missing predicates with never-match or empty-state defaults.
    /// SupportsTui is not set here, so it keeps its default of true for every entry.
    /// </summary>
    private static AgentProfile P(
        string kind,
        string display,
        string[] binaries,
        string[]? env = null,
        Func<string, bool>? strong = null,
        Func<string, bool>? ready = null,
        string queueSubmitKey = "enter",
        string chunking = "none",
        bool recognizesProgress = false,
        string promptGlyphs = "",
        string workingPattern = "",
        Func<string, string>? interactionState = null) =>
        new()
        {
            Kind = kind,
            DisplayName = display,
            QueueSubmitKey = queueSubmitKey,
            Chunking = chunking,
            RecognizesProgress = recognizesProgress,
            BinaryNames = binaries ?? [],
            AuthEnvironment = env ?? [],
            HasStrongTuiSignal = strong ?? (_ => false),
            MatchesReadyPrompt = ready ?? (_ => false),
            PromptGlyphs = promptGlyphs,
            WorkingTuiPattern = workingPattern,
            InteractionPromptState = interactionState ?? (_ => ""),
        };

    /// <summary>
    /// Sorting by kind fixes the order in which profiles are tried. Within one process line, the
    /// alphabetically first profile with a matching binary wins. Profiles without a strong
    /// predicate can never be returned by TUI detection, but they can still match by process name.
    /// </summary>
    private static IReadOnlyList<AgentProfile> Profiles { get; } = new[]
    {
        P("aider", "Aider", ["aider"], ["OPENAI_API_KEY", "ANTHROPIC_API_KEY", "DEEPSEEK_API_KEY"],
            s => Rx(s, @"\bAider\b") && (Rx(s, @"\b(?:repo-map|tokens|architect|coder|editor|model|main model)\b") || Rx(s, @"https://aider\.chat") || Rx(s, @"/help")),
            s => Rx(s, @"(?m)^\s*ask>\s*(?:👉)?\s*$") || Rx(s, @"\bAider v\d") && Rx(s, @"\bModel:\b|\bRepo-map:\b|/help")),
        P("amazonq", "Amazon Q", ["q"], ["AWS_PROFILE", "AWS_ACCESS_KEY_ID"]),
        P("amp", "Amp", ["amp"],
            strong: s => Rx(s, @"\bAmp\b") && (Rx(s, @"\b(?:thread|model|tool|permission|enter to send|ctrl\+j|esc|approval)\b") || Rx(s, @"\? for shortcuts"))),
        P("antigravity", "Antigravity", ["agy", "antigravity", "antigravity-cli"], ["GOOGLE_API_KEY", "GEMINI_API_KEY"],
            strong: s => Rx(s, @"\b(?:Google\s+)?Antigravity\b") && Rx(s, @"\b(?:agent|cli|model|session|approval|workspace|tool)\b")),
        P("claude", "Claude Code", ["claude"], ["ANTHROPIC_API_KEY"],
            strong: s => Rx(s, @"\? for shortcuts") || Rx(s, @"/remote-control is active") ||
                Rx(s, @"shift\+tab to cycle.*esc to interrupt") || Rx(s, @"bypass permissions"),
            queueSubmitKey: "enter", chunking: "claude", recognizesProgress: true, promptGlyphs: "❯",
            workingPattern: @"esc to interrupt|whirlpooling|accomplishing|running…|running\.\.\.|\(ctrl\+b to run in background\)",
            interactionState: s => AgentTuiClassifier.HasClaudePermissionInteractionPrompt(s ?? "") ? "claude-permission" : ""),
        P("cline", "Cline", ["cline"], ["OPENAI_API_KEY", "ANTHROPIC_API_KEY"]),
        P("codex", "Codex", ["codex"], ["OPENAI_API_KEY"],
            strong: s => Rx(s, @"working \([^)]*esc to interrupt") || Rx(s, @"input disabled until setup completes") ||
                Rx(s, @"run /review on my current changes") || Rx(s, @"openai codex \(v") || Rx(s, @"context \d+% left") ||
                Rx(s, @"model interrupted to submit steer instructions") || Rx(s, @"messages to be submitted after next tool call") ||
                Rx(s, @"(?m)^\s*gpt-\d[\w.\-]*\s+(?:max|high|medium|low|minimal)\b.*·"),
            queueSubmitKey: "tab", chunking: "codex", recognizesProgress: true, promptGlyphs: "›>",
            workingPattern: @"^(?:•\s*)?working\b.*esc to interrupt|^(?:•\s*)?working\s*\([^)]*\)",
            interactionState: s => HasCodexYesInteractionPrompt(s ?? "") ? "codex-yes-confirmation" : ""),
        P("continue", "Continue", ["cn", "continue"], ["OPENAI_API_KEY", "ANTHROPIC_API_KEY", "DEEPSEEK_API_KEY", "CONTINUE_API_KEY"],
            ready: s => Rx(s, @"Ask anything,\s*@\s*for context") && Rx(s, @"\bContinue CLI\b|\bConfig:")),
        P("copilot", "GitHub Copilot", ["copilot", "github-copilot"], ["COPILOT_GITHUB_TOKEN", "GH_TOKEN", "GITHUB_TOKEN"],
            strong: s => Rx(s, @"\b(?:GitHub\s+)?Copilot(?:\s+CLI)?\b") && Rx(s, @"\b(?:agent|cli|model|session|approval|terminal|prompt)\b|-p\b")),
        P("cursor", "Cursor", ["cursor-agent", "cursor", "agent"], ["CURSOR_API_KEY"],
            strong: s => Rx(s, @"\bCursor Agent v\d") ||
                Rx(s, @"\bCursor Agent\b") && Rx(s, @"\b(?:v20\d{2}|press any key to log in|authenticate|login|log in)\b") ||
                Rx(s, @"/\s*commands\s*·\s*@\s*files\s*·\s*!\s*shell") ||
                Rx(s, @"Plan,\s*search,\s*build anything")),
        P("deepseek", "DeepSeek", ["deepseek"], ["DEEPSEEK_API_KEY"]),
        P("devin", "Devin", ["devin"], ["DEVIN_API_KEY"]),
        P("gemini", "Gemini CLI", ["gemini"], ["GEMINI_API_KEY", "GOOGLE_API_KEY"],
            strong: s => Rx(s, @"Type your message or @path/to/file") || Rx(s, @"Sign in with Google") && Rx(s, @"Gemini(?: API Key| CLI)?|Vertex AI") ||
                Rx(s, @"\bgemini-\d") && (Rx(s, @"\? for shortcuts") || Rx(s, @"press tab twice for more")) ||
                Rx(s, @"\bGemini CLI\b") && (Rx(s, @"\? for shortcuts") || Rx(s, @"approval mode"))),
        P("goose", "Goose", ["goose"], ["OPENAI_API_KEY", "ANTHROPIC_API_KEY", "GOOGLE_API_KEY"]),
        P("hermes", "Hermes", ["hermes", "hermes-agent"], ["OPENAI_API_KEY", "ANTHROPIC_API_KEY", "DEEPSEEK_API_KEY"],
            strong: s => Rx(s, @"\bHermes(?:\s+Agent)?\b") && Rx(s, @"\b(?:agent|cli|model|session|approval|tool|gateway)\b"),
            ready: s => Rx(s, @"\bHermes(?:\s+Agent)?\b") && Rx(s, @"\b(?:model|provider|chat|session|message)\b")),
        P("kiro", "Kiro", ["kiro"], ["KIRO_API_KEY", "AWS_PROFILE"]),
        P("openclaw", "OpenClaw", ["openclaw"], ["OPENAI_API_KEY", "ANTHROPIC_API_KEY", "DEEPSEEK_API_KEY"],
            strong: s => Rx(s, @"\bOpenClaw\b") && Rx(s, @"\b(?:agent|cli|model|session|approval|tool|message|local)\b"),
            ready: s => Rx(s, @"\bOpenClaw\b") && Rx(s, @"\b(?:message|session|agent|model)\b")),
        P("opencode", "OpenCode", ["opencode"], ["ANTHROPIC_API_KEY", "OPENAI_API_KEY", "DEEPSEEK_API_KEY", "OPENCODE_SERVER_PASSWORD"],
            strong: s => Rx(s, @"\bopencode\b") && (Rx(s, @"\? for shortcuts") || Rx(s, @"\b(?:provider|model|session|permission|approval)\b") || Rx(s, @"\b(?:esc|ctrl\+c|enter)\b")),
            ready: s => Rx(s, @"Ask anything\.\.\.") && Rx(s, @"\b(?:tab agents|ctrl\+p commands|Build\s+·)\b")),
        P("openhands", "OpenHands", ["openhands"], ["OPENAI_API_KEY", "ANTHROPIC_API_KEY"]),
        P("qwen", "Qwen Code", ["qwen"], ["OPENAI_API_KEY", "OPENAI_BASE_URL", "DASHSCOPE_API_KEY", "DEEPSEEK_API_KEY"],
            strong: s => Rx(s, @"\bQwen Code\b") || Rx(s, @"\bqwen(?:\d+(?:\.\d+)?)?[-_\s]") && (Rx(s, @"\? for shortcuts") || Rx(s, @"press tab twice for more") || Rx(s, @"Type your message or @path/to/file")),
            ready: s => Rx(s, @"Type your message or @path/to/file") && Rx(s, @"\bQwen Code\b|\bAPI Key\b|\? for shortcuts")),
        P("roo", "Roo Code", ["roo", "roocode"], ["OPENAI_API_KEY", "ANTHROPIC_API_KEY"]),
        P("swe-agent", "SWE-agent", ["sweagent", "swe-agent"], ["OPENAI_API_KEY", "ANTHROPIC_API_KEY"]),
        P("trae", "Trae", ["trae-cli", "trae"], ["OPENAI_API_KEY", "OPENAI_BASE_URL", "ANTHROPIC_API_KEY", "DEEPSEEK_API_KEY"],
            strong: s => Rx(s, @"\b(?:Trae\s+Agent|trae-cli|Trae)\b") && Rx(s, @"\b(?:agent|cli|model|session|workspace|tool|run)\b"),
            ready: s => Rx(s, @"(?m)^\s*Task:\s*$|\bTrae Agent\b")),
        P("windsurf", "Windsurf", ["windsurf"], ["WINDSURF_API_KEY"]),
    }.OrderBy(p => p.Kind, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Grouping by kind and keeping the first of each group lets ToDictionary run without a
    /// duplicate-key exception. The resulting dictionary is looked up case-insensitively.
    /// </summary>
    public static IReadOnlyDictionary<string, AgentControlProfile> ControlProfiles { get; } = Profiles
        .Select(p => p.ToControlProfile())
        .GroupBy(p => p.Kind, StringComparer.OrdinalIgnoreCase)
        .Select(g => g.First())
        .ToDictionary(p => p.Kind, p => p, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null, blank or unknown kinds give null. The lookup ignores case, so "Claude" finds "claude".
    /// </summary>
    public static AgentProfile? Resolve(string? kind) =>
        string.IsNullOrWhiteSpace(kind) ? null : Profiles.FirstOrDefault(p => string.Equals(p.Kind, kind, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns "" for empty input, or when no window produces exactly one kind.
    /// </summary>
    public static string DetectTuiKind(string? tail)
    {
        if (string.IsNullOrWhiteSpace(tail)) return "";
        // Blank lines are dropped after escapes are removed, so each window counts only visible
        // lines.
        var recent = SplitLines(tail!).Select(CleanTuiLine).Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
        // TakeLast returns every line when fewer than n exist, so a short tail just repeats the
        // same text at each size.
        string Join(int n) => string.Join("\n", recent.TakeLast(n));
        // Smaller windows come first so the newest screen content decides. For example, if the
        // last 3 lines show only Codex markers but older lines also contain Claude text, "codex"
        // is returned at size 3.
        foreach (var lineCount in new[] { 3, 8, 15 })
        {
            // Zero matches, or several that survive disambiguation, give "", and the next larger
            // window is tried.
            var winner = DisambiguateTuiKinds(DetectAllTuiKinds(Join(lineCount)).ToList());
            if (!string.IsNullOrEmpty(winner))
            {
                return winner;
            }
        }
        // Whole-buffer fallback, consulted only when no bounded tail already decided.
        return DisambiguateTuiKinds(DetectAllTuiKinds(tail).ToList());
    }

    static string DisambiguateTuiKinds(List<string> matches)
    {
        if (matches.Contains("qwen", StringComparer.OrdinalIgnoreCase))
        {
            matches.RemoveAll(k => string.Equals(k, "gemini", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(k, "claude", StringComparison.OrdinalIgnoreCase));
        }
        else if (matches.Contains("gemini", StringComparer.OrdinalIgnoreCase))
        {
            matches.RemoveAll(k => string.Equals(k, "claude", StringComparison.OrdinalIgnoreCase));
        }
        return matches.Count == 1 ? matches[0] : "";
    }

    /// <summary>
    /// Runs every TUI-capable profile's strong predicate over the whole text given and returns the
    /// matching kinds in table order.
    /// </summary>
    private static IReadOnlyList<string> DetectAllTuiKinds(string? tail)
    {
        if (string.IsNullOrWhiteSpace(tail)) return [];
        return Profiles
            .Where(p => p.SupportsTui && p.HasStrongTuiSignal(tail!))
            .Select(p => p.Kind)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// '-' does not split a name: "cursor-agent" stays whole and also yields its first part
    /// "cursor", so "hermes-agent" or "ssh-agent" never yield the bare "agent" that names cursor.
    /// </summary>
    private static readonly char[] ProcLineSeparators = [' ', '\t', '/', '\\', '#', '(', ')', '"', '\'', ':', '>', '<', '—', '│', '└', '├', '─', '[', ']', ','];

    /// <summary>
    /// Walks from the last line back, so a later process line decides before an earlier one. A null
    /// or empty list returns "". For example, "node /usr/lib/claude/cli.js" yields the token
    /// "claude" and returns "claude".
    /// </summary>
    public static string DetectKindByProcessTree(IReadOnlyList<string>? processLines)
    {
        if (processLines is null || processLines.Count == 0) return "";
        for (var i = processLines.Count - 1; i >= 0; i--)
        {
            var tokens = TokenizeProcessLine(processLines[i]);
            // Whitespace-only lines, or lines made only of separators, produce no tokens and are
            // skipped.
            if (tokens.Count == 0) continue;
            foreach (var profile in Profiles)
            {
                if (!profile.SupportsTui) continue;
                foreach (var binary in profile.BinaryNames ?? [])
                {
                    // Membership is tested against the case-insensitive token set. Blank binary
                    // entries are ignored, so they never match.
                    if (!string.IsNullOrWhiteSpace(binary) && tokens.Contains(binary)) return profile.Kind;
                }
            }
        }
        return "";
    }

    /// <summary>
    /// Each token is cut at its first dot, e.g. "claude.exe" becomes "claude" and "1.2" becomes
    /// "1"; a leading dot keeps the whole token. A hyphenated token adds the part before its first
    /// hyphen, e.g. "gemini-cli" adds "gemini"; a leading hyphen (an option) adds nothing.
    /// </summary>
    private static HashSet<string> TokenizeProcessLine(string? line)
    {
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(line)) return tokens;
        foreach (var raw in line.Split(ProcLineSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            var token = raw.Trim().ToLowerInvariant();
            var dot = token.IndexOf('.');
            if (dot > 0) token = token[..dot];
            if (token.Length > 0) tokens.Add(token);
            var hyphen = token.IndexOf('-');
            // The hyphen is searched after the dot cut, so "gemini-cli.js" first becomes
            // "gemini-cli" and then also adds "gemini".
            if (hyphen > 0) tokens.Add(token[..hyphen]);
        }
        return tokens;
    }

    /// <summary>
    /// Returns false for a null profile or an empty pattern. The regex is built on each call, and
    /// an invalid pattern makes the Regex constructor throw.
    /// </summary>
    public static bool HasWorkingSignal(AgentProfile? profile, string? tuiText)
    {
        var rawPattern = profile?.WorkingTuiPattern ?? "";
        if (string.IsNullOrEmpty(rawPattern))
        {
            return false;
        }
        var re = new Regex(rawPattern, RegexOptions.IgnoreCase);
        // Each line is stripped of escapes, has the bullets ◦ and ● rewritten to •, and is
        // trimmed, so a ^ anchor applies per line. For example, "◦ Working (3s • esc to
        // interrupt)" becomes "• Working (…)" and matches Codex's "^(?:•\s*)?working\s*\(" branch.
        return SplitLines(tuiText ?? "").Any(line =>
            re.IsMatch(CleanTuiLine(line).Replace('◦', '•').Replace('●', '•').Trim()));
    }

    /// <summary>
    /// Cleans and lowercases the whole tail as one string, then reports whether any of four
    /// confirmation phrasings appears.
    /// </summary>
    private static bool HasCodexYesInteractionPrompt(string tailText)
    {
        var text = CleanTuiLine(tailText ?? "").ToLowerInvariant();
        return (new[]
        {
            @"\b(?:y/n|yes/no)\b",
            @"\bpress\s+y\b",
            @"\benter\s+to\s+confirm\b",
            @"\b(?:do you want|are you sure).{0,80}\b(?:continue|proceed|apply|run|execute)\b",
        }).Any(pattern => System.Text.RegularExpressions.Regex.IsMatch(text, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase));
    }

    /// <summary>
    /// Removing every CR makes CRLF text split into the same lines as LF text.
    /// </summary>
    private static IEnumerable<string> SplitLines(string text) => (text ?? "").Replace("\r", "").Split('\n');
    /// <summary>
    /// Removes CSI sequences: ESC [ followed by parameter bytes, intermediate bytes and one final
    /// byte. Other escape kinds pass through.
    /// </summary>
    private static string CleanTuiLine(string value) => Regex.Replace(value ?? "", "\\u001B\\[[0-?]*[ -/]*[@-~]", "");
}
