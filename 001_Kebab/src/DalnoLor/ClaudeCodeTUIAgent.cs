/*
 * Drives a Claude Code session running in a terminal as a TUI agent. Text is pasted in with
 * bracketed-paste escapes and then submitted, /clear resets the context, and status is looked up
 * through AgentHooks by agent name. A module initializer registers the "claude" factory with
 * AgentRuntime, which builds instances from a TerminalRef's delegates. Private helpers classify
 * screen text into login, usage-limit, provider-rate-limit or transport faults in a fixed
 * precedence. Other helpers test for prompt-glyph lines and spot background tool processes in a
 * process list.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Kebab.Shared.AgentComposer;

namespace Kebab.DalnoLor;

public sealed class ClaudeCodeTUIAgent : AbstractTUIAgent
{
    private readonly Func<string> _readTuiTail;
    private readonly Func<IReadOnlyList<string>> _readProcessTree;
    private readonly Action<string> _sendInput;

    /// <summary>
    /// A blank name becomes "claude", and null delegates are replaced with empty or no-op ones so
    /// later calls need no null checks.
    /// </summary>
    public ClaudeCodeTUIAgent(
        string name,
        Func<string> readTuiTail,
        Func<IReadOnlyList<string>> readProcessTree,
        Action<string> sendInput)
    {
        Name = string.IsNullOrWhiteSpace(name) ? "claude" : name;
        _readTuiTail = readTuiTail ?? (() => "");
        _readProcessTree = readProcessTree ?? Array.Empty<string>;
        _sendInput = sendInput ?? (_ => { });
    }

    /// <summary>
    /// Runs at module initialization, so the "claude" factory is registered before AgentRuntime
    /// looks any kind up.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterTuiFactory()
    {
        AgentRuntime.RegisterTuiFactory("claude", t => new ClaudeCodeTUIAgent(t.Name, t.ReadTuiTail, t.ReadProcessTree, t.SendInput));
    }

    public override string Kind => "claude";

    protected override StatusResult TestStatus() => AgentHooks.StatusForName(Name);

    /// <summary>
    /// Empty text sends nothing at all, not even Enter.
    /// </summary>
    protected override void ActualSendMessage(string sender, string text, IReadOnlyList<AgentAttachment> attachments, bool force)
    {
        if (string.IsNullOrEmpty(text))
            return;
        // With force, a lone ESC is sent ahead of the text.
        if (force)
            _sendInput("\x1b");
        // Bracketed-paste markers wrap the text, so embedded newlines arrive as pasted content
        // rather than as separate Enter presses.
        _sendInput("\x1b[200~" + text + "\x1b[201~");
        // An 80 ms pause separates the paste from the submitting CR; it blocks the calling thread.
        Thread.Sleep(80);
        _sendInput("\r");
    }

    /// <summary>
    /// Types /clear and Enter. The returned text only reports that the keys were sent, not that the
    /// clear took effect.
    /// </summary>
    public override string ResetContext()
    {
        _sendInput("/clear");
        _sendInput("\r");
        return "sent /clear";
    }

    /// <summary>
    /// The profile's glyphs become one regex character class. A line matches when, after leading
    /// whitespace, it starts with a glyph followed by whitespace or the end of the line. For
    /// example, glyphs "&gt;" match "  &gt; " but not "&gt;foo". No glyphs means false.
    /// </summary>
    private static bool HasPromptGlyph(AgentProfile? profile, string tui)
    {
        var glyphs = profile?.PromptGlyphs ?? "";
        if (string.IsNullOrEmpty(glyphs))
            return false;
        var glyphClass = "[" + Regex.Escape(glyphs) + "]";
        return SplitLines(tui).Any(line =>
            Regex.IsMatch(line ?? "", "^\\s*" + glyphClass + "(?:\\s|$)"));
    }

    private static IEnumerable<string> SplitLines(string text)
        => (text ?? "").Replace("\r", "").Split('\n');
    /// <summary>
    /// True when any line names one of the listed tools and does not also name claude or
    /// claude.exe. For example, "python build.py" gives true, while a line with both bash and
    /// claude is skipped.
    /// </summary>
    private static bool HasBackgroundActivity(IReadOnlyList<string> processLines)
    {
        foreach (var line in processLines ?? Array.Empty<string>())
        {
            var text = (line ?? "");
            if (!Regex.IsMatch(text, "\\b(?:sleep|timeout|curl|wget|python|python3|py|pwsh|powershell|bash|cmd|git|npm|npx)\\b", RegexOptions.IgnoreCase))
                continue;
            // Claude Code's own runtime process is not blocking work by itself.
            if (Regex.IsMatch(text, "\\bclaude(?:\\.exe)?\\b", RegexOptions.IgnoreCase))
                continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// An immutable fault description. Private init means only the shared None instance and
    /// BrokenFault can build one.
    /// </summary>
    private sealed class AgentFault
    {
        public static readonly AgentFault None = new() { Found = false };

        public bool Found { get; private init; }
        public BrokenType Broken { get; private init; }
        public string FaultKind { get; private init; } = "";
        public string MainReason { get; private init; } = "";
        public string Reason { get; private init; } = "";
        public bool OutputCompleted { get; private init; }

        public static AgentFault BrokenFault(BrokenType broken, string faultKind, string mainReason, string reason, bool outputCompleted)
        {
            return new AgentFault
            {
                Found = true,
                Broken = broken,
                FaultKind = faultKind,
                MainReason = mainReason,
                Reason = reason,
                OutputCompleted = outputCompleted
            };
        }
    }

    /// <summary>
    /// Checks are ordered: login first, then usage limit, then provider rate limit, then transport
    /// errors. The first match wins, and text with none of them gives None.
    /// </summary>
    private static ClaudeCodeTUIAgent.AgentFault DetectFault(string tui)
    {
        var text = NormalizeFaultText(tui);
        if (string.IsNullOrWhiteSpace(text))
            return AgentFault.None;

        if (Any(text,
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
            @"press any key to log in"))
        {
            return AgentFault.BrokenFault(
                BrokenType.NeedLogin,
                "auth-login",
                "claude login required",
                "auth/login required",
                outputCompleted: true);
        }

        // The text is already lowercased, so these Contains checks use lowercase phrases.
        var providerRateLimitVisible = Regex.IsMatch(text,
            @"\brate\s*limited\b|\brate[- ]?limit(?:ed)?\b",
            RegexOptions.IgnoreCase)
            && (text.Contains("not your usage limit")
                || text.Contains("temporarily limiting requests")
                || text.Contains("server is temporarily limiting requests"));
        var usageLimitVisible =
            text.Contains("/rate-limit-options")
            || text.Contains("stop and wait for limit to reset")
            || (text.Contains("what do you want to do") && text.Contains("limit to reset"));
        // The explicit usage-limit menu always wins. The generic limit patterns count only when no
        // provider rate-limit message is visible. For example, "rate limited ... not your usage
        // limit ... limit reached" falls through to ServerBusy.
        if (usageLimitVisible || (!providerRateLimitVisible && Any(text,
            @"you(?:'|’|`)?ve\s+(?:hit|reached)\s+(?:your\s+)?(?:usage\s+)?limit",
            @"\b(?:usage|rate|weekly|daily|monthly|message|token)?\s*limit\s+(?:reached|exceeded|exhausted)\b",
            @"\b(?:reached|exceeded|exhausted)\s+(?:your\s+)?(?:usage\s+)?(?:limit|quota)\b",
            @"\bquota\s+(?:exceeded|reached|exhausted)\b",
            @"\b0\s*%\s*(?:left|remaining)\b")))
        {
            return AgentFault.BrokenFault(
                BrokenType.UsageLimit,
                "usage-limit",
                "claude usage limit reached",
                "usage limit reached; wait for reset or plan/login action",
                outputCompleted: true);
        }

        if (providerRateLimitVisible)
        {
            return AgentFault.BrokenFault(
                BrokenType.ServerBusy,
                "provider-rate-limit",
                "claude temporary provider rate limit",
                "temporary provider rate limit; retry after cooldown",
                outputCompleted: false);
        }

        // Transport patterns apply only when no auth or usage-limit marker is present. That keeps,
        // for example, "api error: 401" classified as login rather than as a network fault.
        if (!Any(text,
            @"api error:\s*401",
            @"authentication_error",
            @"invalid authentication credentials",
            @"please run\s+\/login",
            "usage limit",
            "rate-limit-options")
            && Any(text,
            // Anchored transport/protocol failures only; avoid plain status labels
            // such as "transport: websocket" which can be a normal agent profile.
            "stream disconnected before completion",
            "error sending request for url",
            @"\bapi error\b",
            @"\b(?:connection|transport|socket|websocket)\s+(?:closed|lost|broken|reset|failed|refused|aborted)\b",
            @"\b(?:econnreset|econnrefused|enotfound|etimedout|socket hang up|broken pipe|epipe|fetch failed)\b",
            @"\b(?:bad gateway|service unavailable|gateway timeout|internal server error|server error)\b",
            @"\b(?:502|503|504|529)\b"))
        {
            return AgentFault.BrokenFault(
                BrokenType.BadNetwork,
                "connection-broken",
                "claude transport/connection broken",
                "connection/transport error visible; recovery required",
                outputCompleted: false);
        }

        return AgentFault.None;
    }

    /// <summary>
    /// Strips OSC sequences ended by BEL or ESC \ and CSI escape sequences, turns non-breaking
    /// spaces into spaces, and lowercases, so patterns see plain text.
    /// </summary>
    private static string NormalizeFaultText(string value)
    {
        var text = value ?? "";
        text = Regex.Replace(text, @"\x1B\][^\x07\x1B]*(?:\x07|\x1B\\)", "");
        text = Regex.Replace(text, @"\x1B\[[0-?]*[ -/]*[@-~]", "");
        return text.Replace('\u00a0', ' ').ToLowerInvariant();
    }

    /// <summary>
    /// True when any pattern matches, ignoring case. Null text is treated as empty.
    /// </summary>
    private static bool Any(string text, params string[] patterns)
    {
        return patterns.Any(pattern => Regex.IsMatch(text ?? "", pattern, RegexOptions.IgnoreCase));
    }
}
