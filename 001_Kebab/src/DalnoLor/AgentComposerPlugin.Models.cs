/*
 * Declares the JSON shapes the agent composer stores and exchanges, plus a parser for
 * ANSI-coloured terminal text. Config is the root document. Its agent and chat dictionaries match
 * keys case-insensitively and are filled in place on load. Its lists default to empty, so a
 * missing key reads as no entries. Types without JsonPropertyName attributes take their JSON names
 * from whatever serializer options the caller passes. TuiColor.Parse turns terminal text into
 * Lines of Spans, carrying foreground, background and bold across SGR escapes and across lines,
 * and Xterm256 maps palette indexes to hex colours.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Kebab.Shared.AgentComposer;

namespace Kebab.DalnoLor;

// The agent composer's own model types. They are saved as the "agent-composer" plugin config
// and read by the page, so every property carries its camelCase JSON name.
internal static partial class AgentComposerPlugin
{
    internal sealed class Config
    {
        /// <summary>
        /// Populate makes the deserializer add entries to the dictionary created here instead of
        /// building a new one. The OrdinalIgnoreCase comparer therefore survives loading. A new
        /// dictionary would use the default case-sensitive comparer, so "Alpha" and "alpha" would
        /// become separate agents.
        /// </summary>
        [JsonPropertyName("agents"), JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public Dictionary<string, AgentMeta> Agents { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Chat threads are populated in place for the same reason, so lookups by agent name ignore
        /// case after a load too.
        /// </summary>
        [JsonPropertyName("chats"), JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public Dictionary<string, AgentChatThread> Chats { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These lists start empty rather than null, so a config saved before a key existed loads
        /// with an empty list and callers can enumerate without null checks.
        /// </summary>
        [JsonPropertyName("loops")] public List<Loop> Loops { get; set; } = new();
        [JsonPropertyName("iip")] public List<IipJob> Iip { get; set; } = new();
        [JsonPropertyName("scheduledMessages")] public List<ScheduledMessage> ScheduledMessages { get; set; } = new();
        [JsonPropertyName("automata")] public List<AutomataBinding> Automata { get; set; } = new();
        /// <summary>
        /// Unlike Agents and Chats, this dictionary has the default comparer and no Populate, so
        /// toggle keys are matched case-sensitively.
        /// </summary>
        [JsonPropertyName("processorToggles")] public Dictionary<string, bool> ProcessorToggles { get; set; } = new();
        /// <summary>
        /// When the key is absent from the saved JSON, the initializer's true is kept, so an older
        /// config counts as enabled. AutoRetryDeliveries, by contrast, stays false when absent.
        /// </summary>
        [JsonPropertyName("overallEnabled")] public bool OverallEnabled { get; set; } = true;
        [JsonPropertyName("autoRetryDeliveries")] public bool AutoRetryDeliveries { get; set; }
        /// <summary>
        /// Null when never set, as distinct from an empty template.
        /// </summary>
        [JsonPropertyName("messageTemplate")] public string? MessageTemplate { get; set; }
    }

    internal sealed class AgentMeta
    {
        [JsonPropertyName("description")] public string? Description { get; set; }
        [JsonPropertyName("resourcesPad")] public string? ResourcesPad { get; set; }
        /// <summary>
        /// Focus, Sdk and Tui are optional sections and stay null when the saved agent has none of
        /// them.
        /// </summary>
        [JsonPropertyName("focus")] public Focus? Focus { get; set; }
        [JsonPropertyName("sdk")] public SdkAgentConfig? Sdk { get; set; }
        [JsonPropertyName("tui")] public AgentTuiConfig? Tui { get; set; }
        /// <summary>
        /// Defaults to an empty queue, so an agent without the key has nothing awaiting.
        /// </summary>
        [JsonPropertyName("awaitingDeliveries")] public List<AwaitingDelivery> AwaitingDeliveries { get; set; } = new();
        [JsonPropertyName("deliveryQueueAudit")] public DeliveryQueueAudit? DeliveryQueueAudit { get; set; }
    }

    internal sealed class AgentTuiConfig
    {
        [JsonPropertyName("enabled")] public bool Enabled { get; set; }
        /// <summary>
        /// Every string here defaults to "" rather than null, so a partly saved TUI section reads
        /// as empty values.
        /// </summary>
        [JsonPropertyName("kind")] public string Kind { get; set; } = "";
        [JsonPropertyName("terminalId")] public string TerminalId { get; set; } = "";
        [JsonPropertyName("workdir")] public string Workdir { get; set; } = "";
        /// <summary>
        /// The command is held as a list of strings, not one joined string.
        /// </summary>
        [JsonPropertyName("command")] public List<string> Command { get; set; } = new();
        [JsonPropertyName("createdAt")] public string CreatedAt { get; set; } = "";
        [JsonPropertyName("updatedAt")] public string UpdatedAt { get; set; } = "";
    }

    internal sealed class AgentChatThread
    {
        [JsonPropertyName("agentName")] public string AgentName { get; set; } = "";
        /// <summary>
        /// A new thread starts at 1, not 0.
        /// </summary>
        [JsonPropertyName("nextChatNumber")] public int NextChatNumber { get; set; } = 1;
        [JsonPropertyName("messages")] public List<AgentChatMessage> Messages { get; set; } = new();
    }

    internal sealed class AgentChatMessage
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("clientMessageId")] public string ClientMessageId { get; set; } = "";
        [JsonPropertyName("chatNumber")] public int ChatNumber { get; set; }
        [JsonPropertyName("at")] public string At { get; set; } = "";
        [JsonPropertyName("role")] public string Role { get; set; } = "";
        [JsonPropertyName("senderName")] public string SenderName { get; set; } = "";
        [JsonPropertyName("sourcePlugin")] public string SourcePlugin { get; set; } = "";
        [JsonPropertyName("sourceFunction")] public string SourceFunction { get; set; } = "";
        [JsonPropertyName("reason")] public string Reason { get; set; } = "";
        [JsonPropertyName("mode")] public string Mode { get; set; } = "";
        [JsonPropertyName("text")] public string Text { get; set; } = "";
        [JsonPropertyName("formattedText")] public string FormattedText { get; set; } = "";
        [JsonPropertyName("skills")] public List<string> Skills { get; set; } = new();
        [JsonPropertyName("attachments")] public List<AgentAttachment> Attachments { get; set; } = new();
        /// <summary>
        /// Delivery is the one nullable member; every other string and list defaults to empty.
        /// </summary>
        [JsonPropertyName("delivery")] public AgentSendResult? Delivery { get; set; }
    }

    /// <summary>One message waiting in an agent's awaiting-send queue.</summary>
    internal sealed class AwaitingDelivery
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("targetAgentName")] public string TargetAgentName { get; set; } = "";
        [JsonPropertyName("senderName")] public string SenderName { get; set; } = "";
        [JsonPropertyName("sourcePlugin")] public string SourcePlugin { get; set; } = "";
        [JsonPropertyName("sourceFunction")] public string SourceFunction { get; set; } = "";
        [JsonPropertyName("reason")] public string Reason { get; set; } = "";
        [JsonPropertyName("message")] public string Message { get; set; } = "";
        [JsonPropertyName("prompt")] public string Prompt { get; set; } = "";
        [JsonPropertyName("mode")] public string Mode { get; set; } = "";
        [JsonPropertyName("verdict")] public string Verdict { get; set; } = "";
        [JsonPropertyName("verdictReason")] public string VerdictReason { get; set; } = "";
        [JsonPropertyName("retryAfterAt")] public string RetryAfterAt { get; set; } = "";
        /// <summary>
        /// Zero for a delivery that was saved without an attempt count.
        /// </summary>
        [JsonPropertyName("attempts")] public int Attempts { get; set; }
        [JsonPropertyName("queuedAt")] public string QueuedAt { get; set; } = "";
        [JsonPropertyName("updatedAt")] public string UpdatedAt { get; set; } = "";
        [JsonPropertyName("terminalId")] public string TerminalId { get; set; } = "";
        [JsonPropertyName("transport")] public string Transport { get; set; } = "";
        [JsonPropertyName("expectedAgentName")] public string ExpectedAgentName { get; set; } = "";
        [JsonPropertyName("state")] public string State { get; set; } = "";
        [JsonPropertyName("claimId")] public string ClaimId { get; set; } = "";
        [JsonPropertyName("claimedAt")] public string ClaimedAt { get; set; } = "";
        [JsonPropertyName("expiresAt")] public string ExpiresAt { get; set; } = "";
        [JsonPropertyName("lastAttemptAt")] public string LastAttemptAt { get; set; } = "";
        [JsonPropertyName("deadLetterAt")] public string DeadLetterAt { get; set; } = "";
        [JsonPropertyName("deadLetterReason")] public string DeadLetterReason { get; set; } = "";
        [JsonPropertyName("supersededBy")] public string SupersededBy { get; set; } = "";
    }

    /// <summary>
    /// The counters are long, so they do not overflow over a long-lived queue.
    /// </summary>
    internal sealed class DeliveryQueueAudit
    {
        [JsonPropertyName("overflowed")] public long Overflowed { get; set; }
        [JsonPropertyName("deadLettersPruned")] public long DeadLettersPruned { get; set; }
        [JsonPropertyName("lastOverflowAt")] public string LastOverflowAt { get; set; } = "";
        [JsonPropertyName("lastOverflowReason")] public string LastOverflowReason { get; set; } = "";
    }

    /// <summary>
    /// Has no JSON attributes, so its names follow the caller's serializer options. A fresh result
    /// holds status 200, no error, an empty queue and Changed false until code sets them.
    /// </summary>
    internal sealed class AwaitingMutationResult
    {
        public int StatusCode { get; set; } = 200;
        public string Error { get; set; } = "";
        public List<AwaitingDelivery> Queue { get; set; } = new();
        public bool Changed { get; set; }
    }

    /// <summary>
    /// Has no JSON attributes. Debug is typed object, so System.Text.Json writes whatever runtime
    /// type is stored there.
    /// </summary>
    internal sealed class TuiDeliveryReadiness
    {
        public bool Ready { get; set; }
        public string Verdict { get; set; } = "";
        public string State { get; set; } = "";
        public string Reason { get; set; } = "";
        public string RawState { get; set; } = "";
        public string RawReason { get; set; } = "";
        public string AuxState { get; set; } = "";
        public string AuxReason { get; set; } = "";
        public string AgentKind { get; set; } = "";
        public bool BufferOccupied { get; set; }
        public string BufferReason { get; set; } = "";
        public string BufferText { get; set; } = "";
        public string HumanInputState { get; set; } = "";
        public int HumanInputLength { get; set; }
        public string FaultVerdict { get; set; } = "";
        public object? Debug { get; set; }
    }

    internal sealed class TuiLaunchReadiness
    {
        [JsonPropertyName("awaitingOrder")] public bool AwaitingOrder { get; set; }
        [JsonPropertyName("verdict")] public string Verdict { get; set; } = "";
        [JsonPropertyName("state")] public string State { get; set; } = "";
        [JsonPropertyName("reason")] public string Reason { get; set; } = "";
        [JsonPropertyName("agentKind")] public string AgentKind { get; set; } = "";
        [JsonPropertyName("terminalId")] public string TerminalId { get; set; } = "";
        [JsonPropertyName("observedAt")] public string ObservedAt { get; set; } = "";
        /// <summary>
        /// An int count of milliseconds, 0 when absent.
        /// </summary>
        [JsonPropertyName("timeoutMs")] public int TimeoutMs { get; set; }
    }

    /// <summary>
    /// All members are nullable, so a field missing from the request stays null and can be told
    /// apart from an empty string.
    /// </summary>
    internal sealed class AgentEnsureRequest
    {
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("senderName")] public string? SenderName { get; set; }
        [JsonPropertyName("reason")] public string? Reason { get; set; }
        [JsonPropertyName("workdir")] public string? Workdir { get; set; }
    }

    /// <summary>
    /// Every member is nullable, so a field left out of the JSON stays null and is distinguishable
    /// from false, zero or an empty string.
    /// </summary>
    internal sealed class AgentComposerDefaultAgentSettingsPatch
    {
        [JsonPropertyName("enabled")] public bool? Enabled { get; set; }
        [JsonPropertyName("kind")] public string? Kind { get; set; }
        [JsonPropertyName("command")] public string? Command { get; set; }
        [JsonPropertyName("workdirPolicy")] public string? WorkdirPolicy { get; set; }
        [JsonPropertyName("workdir")] public string? Workdir { get; set; }
        [JsonPropertyName("cols")] public int? Cols { get; set; }
        [JsonPropertyName("rows")] public int? Rows { get; set; }
    }

    /// <summary>
    /// The same default-agent fields can arrive either at the top level or nested under
    /// defaultAgent; both deserialize, and each stays null when not sent.
    /// </summary>
    internal sealed class AgentComposerSettingsUpdateRequest
    {
        [JsonPropertyName("senderName")] public string? SenderName { get; set; }
        [JsonPropertyName("reason")] public string? Reason { get; set; }
        [JsonPropertyName("defaultAgent")] public AgentComposerDefaultAgentSettingsPatch? DefaultAgent { get; set; }
        [JsonPropertyName("enabled")] public bool? Enabled { get; set; }
        [JsonPropertyName("kind")] public string? Kind { get; set; }
        [JsonPropertyName("command")] public string? Command { get; set; }
        [JsonPropertyName("workdirPolicy")] public string? WorkdirPolicy { get; set; }
        [JsonPropertyName("workdir")] public string? Workdir { get; set; }
        [JsonPropertyName("cols")] public int? Cols { get; set; }
        [JsonPropertyName("rows")] public int? Rows { get; set; }
    }

    /// <summary>
    /// Has no JSON attributes. RegisteredAt is DateTime.MinValue until it is set.
    /// </summary>
    internal sealed class InFlightAnchor
    {
        public string AgentName { get; set; } = "";
        public string Anchor { get; set; } = "";
        public string Sender { get; set; } = "";
        public DateTime RegisteredAt { get; set; }
    }

    internal sealed class ProgressNote
    {
        [JsonPropertyName("text")] public string Text { get; set; } = "";
        [JsonPropertyName("atUtc")] public DateTime AtUtc { get; set; }
        /// <summary>
        /// Null while no end time has been recorded.
        /// </summary>
        [JsonPropertyName("endUtc")] public DateTime? EndUtc { get; set; }
    }

    internal sealed class OverseerVerdictOverlay
    {
        [JsonPropertyName("agentName")] public string AgentName { get; set; } = "";
        [JsonPropertyName("terminalId")] public string TerminalId { get; set; } = "";
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("brokenType")] public string BrokenType { get; set; } = "";
        [JsonPropertyName("action")] public string Action { get; set; } = "";
        [JsonPropertyName("note")] public string Note { get; set; } = "";
        [JsonPropertyName("at")] public string At { get; set; } = "";
        /// <summary>
        /// A DateTime rather than a string, unlike At above.
        /// </summary>
        [JsonPropertyName("expiresAtUtc")] public DateTime ExpiresAtUtc { get; set; }
    }

    internal sealed class OutputState
    {
        public string State { get; set; } = "";
        public string Reason { get; set; } = "";
        public string RawState { get; set; } = "";
        public string RawReason { get; set; } = "";
        public string AuxState { get; set; } = "";
        public string AuxReason { get; set; } = "";
        public string FaultKind { get; set; } = "";
        public string ProcessorId { get; set; } = "";
        public bool OutputCompleted { get; set; }
    }

    /// <summary>
    /// Both arrays default to empty, so the snapshot serializes as [] rather than null.
    /// </summary>
    internal sealed class ProcessorSnapshot
    {
        [JsonPropertyName("processors")] public object[] Processors { get; set; } = Array.Empty<object>();
        [JsonPropertyName("history")] public object[] History { get; set; } = Array.Empty<object>();
    }

    internal sealed class AutomataBinding
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("agentName")] public string AgentName { get; set; } = "";
        [JsonPropertyName("plugin")] public string Plugin { get; set; } = "";
        [JsonPropertyName("func")] public string Func { get; set; } = "";
        /// <summary>
        /// Automata bindings default to enabled, whereas Loop below defaults to disabled.
        /// </summary>
        [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
        [JsonPropertyName("intervalSeconds")] public int IntervalSeconds { get; set; } = 30;
        /// <summary>
        /// The binding's settings stay as raw JSON in a JsonElement, so any shape round-trips
        /// unparsed. The value is null when the key is absent.
        /// </summary>
        [JsonPropertyName("config")] public JsonElement? Config { get; set; }
        [JsonPropertyName("createdAt")] public string CreatedAt { get; set; } = "";
        [JsonPropertyName("updatedAt")] public string UpdatedAt { get; set; } = "";
    }

    internal sealed class Loop
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("enabled")] public bool Enabled { get; set; }
        /// <summary>
        /// A new loop is AI-closable by default but not enabled, and it fires every 30 seconds
        /// unless set otherwise.
        /// </summary>
        [JsonPropertyName("aiClosable")] public bool AiClosable { get; set; } = true;
        [JsonPropertyName("intervalSeconds")] public int IntervalSeconds { get; set; } = 30;
        [JsonPropertyName("targetAgentName")] public string TargetAgentName { get; set; } = "";
        [JsonPropertyName("complaintAgentName")] public string ComplaintAgentName { get; set; } = "";
        /// <summary>
        /// An empty list, not null, when no agents are watched.
        /// </summary>
        [JsonPropertyName("watchAgentNames")] public List<string> WatchAgentNames { get; set; } = new();
        [JsonPropertyName("message")] public string Message { get; set; } = "";
        [JsonPropertyName("createdAt")] public string CreatedAt { get; set; } = "";
        [JsonPropertyName("updatedAt")] public string UpdatedAt { get; set; } = "";
    }

    internal sealed class IipJob
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("agentName")] public string AgentName { get; set; } = "";
        [JsonPropertyName("customPrompt")] public string CustomPrompt { get; set; } = "";
        [JsonPropertyName("createdAt")] public string CreatedAt { get; set; } = "";
        [JsonPropertyName("updatedAt")] public string UpdatedAt { get; set; } = "";
    }

    internal sealed class ScheduledMessage
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
        [JsonPropertyName("message")] public string Message { get; set; } = "";
        [JsonPropertyName("sendAt")] public string SendAt { get; set; } = "";
        /// <summary>
        /// A scheduled message without a mode is treated as "queue".
        /// </summary>
        [JsonPropertyName("mode")] public string Mode { get; set; } = "queue";
        [JsonPropertyName("agentNames")] public List<string> AgentNames { get; set; } = new();
        [JsonPropertyName("createdAt")] public string CreatedAt { get; set; } = "";
        [JsonPropertyName("updatedAt")] public string UpdatedAt { get; set; } = "";
    }

    /// <summary>
    /// Carries only a message string.
    /// </summary>
    internal sealed class JsonRequestException : Exception
    {
        public JsonRequestException(string message) : base(message) { }
    }

    /// <summary>Splits terminal text with ANSI colour codes into lines of coloured spans.</summary>
    internal static class TuiColor
    {
        internal sealed class Span
        {
            [JsonPropertyName("text")] public string Text { get; set; } = "";
            [JsonPropertyName("fg")] public string Fg { get; set; } = "";
            [JsonPropertyName("bg")] public string Bg { get; set; } = "";
            [JsonPropertyName("bold")] public bool Bold { get; set; }
        }

        internal sealed class Line
        {
            [JsonPropertyName("text")] public string Text { get; set; } = "";
            [JsonPropertyName("spans")] public List<Span> Spans { get; set; } = new();
        }

        /// <summary>
        /// Captures the parameter list of a Select Graphic Rendition escape (ESC [ params m). For
        /// example, ESC[1;31m captures "1;31", and ESC[m captures "".
        /// </summary>
        static readonly Regex Sgr = new("\u001b\\[([0-9;]*)m", RegexOptions.Compiled);
        /// <summary>
        /// Strips escapes other than SGR before colour parsing. These are CSI sequences whose final
        /// letter is not 'm' (the class skips m), OSC sequences ended by BEL, and charset
        /// selections such as ESC ( B. Because 'm' is excluded, SGR escapes survive for Sgr to
        /// read.
        /// </summary>
        static readonly Regex OtherEscape = new("\u001b(\\[[0-9;?]*[A-Za-ln-z]|\\][^\u0007]*\u0007|[()][A-Za-z0-9])", RegexOptions.Compiled);
        /// <summary>
        /// Index i is the colour for SGR code 30+i (foreground) or 40+i (background), and for xterm
        /// palette entries 0 to 7.
        /// </summary>
        static readonly string[] Basic = { "#000000", "#cd3131", "#0dbc79", "#e5e510", "#2472c8", "#bc3fbc", "#11a8cd", "#e5e5e5" };
        /// <summary>
        /// Index i serves SGR 90+i and 100+i, and xterm palette entries 8 to 15.
        /// </summary>
        static readonly string[] Bright = { "#666666", "#f14c4c", "#23d18b", "#f5f543", "#3b8eea", "#d670d6", "#29b8db", "#ffffff" };

        /// <summary>One Line per text line; the colour state carries over from line to line.</summary>
        public static List<Line> Parse(string text)
        {
            var lines = new List<Line>();
            string fg = "", bg = "";
            var bold = false;
            // Null input becomes "". Carriage returns are removed so CRLF text splits like LF
            // text.
            var raw = (text ?? "").Replace("\r", "");
            // One trailing newline is dropped so it does not yield an extra empty line. "a\n"
            // gives one Line, while "a\n\n" gives two, the second empty.
            if (raw.EndsWith('\n')) raw = raw[..^1];
            // Each segment becomes a Line even when empty, and an empty Line has no spans and
            // empty Text.
            foreach (var src in raw.Split('\n'))
            {
                var line = new Line();
                // Removing the other escapes first keeps their bytes out of span text and out of
                // the Sgr match positions.
                var s = OtherEscape.Replace(src, "");
                var pos = 0;
                foreach (Match m in Sgr.Matches(s))
                {
                    // The text before an escape is emitted with the state in force before that
                    // escape changes it.
                    Add(line, s[pos..m.Index], fg, bg, bold);
                    // An empty parameter list means reset, so ESC[m gives [0]. Any piece that is
                    // not a number, including an empty piece as in "1;;31", also becomes 0, which
                    // resets the state at that point.
                    var codes = m.Groups[1].Value.Length == 0 ? new[] { 0 } : m.Groups[1].Value.Split(';').Select(x => int.TryParse(x, out var n) ? n : 0).ToArray();
                    for (var i = 0; i < codes.Length; i++)
                    {
                        var c = codes[i];
                        // Codes apply left to right, so "0;1;32" first resets, then sets bold,
                        // then sets fg to Basic[2]. Codes not listed are ignored.
                        if (c == 0) { fg = ""; bg = ""; bold = false; }
                        else if (c == 1) bold = true;
                        else if (c == 22) bold = false;
                        else if (c >= 30 && c <= 37) fg = Basic[c - 30];
                        else if (c >= 90 && c <= 97) fg = Bright[c - 90];
                        else if (c == 39) fg = "";
                        else if (c >= 40 && c <= 47) bg = Basic[c - 40];
                        else if (c >= 100 && c <= 107) bg = Bright[c - 100];
                        else if (c == 49) bg = "";
                        else if ((c == 38 || c == 48) && i + 1 < codes.Length)
                        {
                            // Extended colours consume their extra parameters by advancing i, so
                            // the parameters are not read again as codes.
                            string color = "";
                            // 256-colour form: for 38;5;196, Xterm256(196) gives #ff0000 and i
                            // moves past the two extra parameters.
                            if (codes[i + 1] == 5 && i + 2 < codes.Length) { color = Xterm256(codes[i + 2]); i += 2; }
                            else if (codes[i + 1] == 2 && i + 4 < codes.Length) { color = $"#{codes[i + 2] & 255:x2}{codes[i + 3] & 255:x2}{codes[i + 4] & 255:x2}"; i += 4; }
                            if (c == 38) fg = color; else bg = color;
                        }
                    }
                    // The next plain-text piece starts right after this escape.
                    pos = m.Index + m.Length;
                }
                // The text after the last escape, or the whole line when there is none, is emitted
                // with the final state.
                Add(line, s[pos..], fg, bg, bold);
                // Text is the line with every escape removed, built from the spans so it matches
                // them exactly.
                line.Text = string.Concat(line.Spans.Select(x => x.Text));
                lines.Add(line);
            }
            return lines;
        }

        static void Add(Line line, string text, string fg, string bg, bool bold)
        {
            // Adjacent escapes or an escape at the line start produce empty pieces, which are
            // dropped so no empty spans appear.
            if (text.Length == 0) return;
            line.Spans.Add(new Span { Text = text, Fg = fg, Bg = bg, Bold = bold });
        }

        static string Xterm256(int n)
        {
            // Masking keeps indexes in 0 to 255; for example, 256 wraps to 0.
            n &= 255;
            if (n < 8) return Basic[n];
            // Entries 16 to 231 fall through to the 6x6x6 colour cube below.
            if (n < 16) return Bright[n - 8];
            // Grey ramp: 232 gives 8 (#080808), and each step adds 10, up to 255 giving 238
            // (#eeeeee).
            if (n >= 232) { var g = 8 + (n - 232) * 10; return $"#{g:x2}{g:x2}{g:x2}"; }
            n -= 16;
            // Cube levels 0 to 5 map to 0, 95, 135, 175, 215 and 255.
            int Level(int v) => v == 0 ? 0 : 55 + v * 40;
            // Example: 196 minus 16 is 180, which gives red 180/36=5 (255), green 30%6=0, blue 0,
            // so #ff0000.
            return $"#{Level(n / 36):x2}{Level(n / 6 % 6):x2}{Level(n % 6):x2}";
        }
    }
}

internal static partial class AgentComposerPlugin
{
    private sealed partial class AutomataRunRecord
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("durationMs")] public long DurationMs { get; set; }
    }

    sealed partial record ApiResponse
    {
        /// <summary>
        /// Exposes the record's Text as an untyped object.
        /// </summary>
        public object Payload => Text;
    }

    /// <summary>
    /// Reads the string at "name" of a terminal JSON object through JsonString; GetId reads "id"
    /// the same way.
    /// </summary>
    private static string GetName(JsonElement terminal) => JsonString(terminal, "name");
    private static string GetId(JsonElement terminal) => JsonString(terminal, "id");
}

internal static partial class AgentComposerPlugin
{
    /// <summary>The parent of a process, 0 when it is unknown.</summary>
    internal static int ParentPid(int pid) => TryGetParent(pid);
}
