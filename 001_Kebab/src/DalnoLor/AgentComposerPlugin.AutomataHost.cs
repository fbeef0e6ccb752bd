/*
 * Gives automata scripts a host object bound to one agent, one binding id and one plugin name, and
 * defines the JSON shape of a run record. Every terminal call first serializes the agent's live
 * status afresh and reads its terminal id from it, so no terminal id is cached between calls.
 * Terminal output comes through optional provider delegates, and input goes out through optional
 * sender delegates; when one of these is unset, the call returns an empty result or false. The
 * per-binding store is a shared dictionary keyed by binding id, and every read and write takes the
 * AutomataSync lock.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Kebab.Shared.AgentComposer;
using Jint;
using Kebab.Shared.Json;
using Kebab.Shared;
using Kebab.Shared.Models;

namespace Kebab.DalnoLor;

internal static partial class AgentComposerPlugin
{
    private sealed partial class AutomataRunRecord
    {
        /// <summary>
        /// Each property is written under the fixed key in its attribute, so stored records keep
        /// these names whatever naming policy the serializer options carry.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("at")]
        public string At { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("bindingId")]
        public string BindingId { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("address")]
        public string Address { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("agentName")]
        public string AgentName { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("result")]
        public string Result { get; set; } = "";
    }

    /// <summary>The host object an automata script sees: read-only views of one agent's state and terminal, plus chat, typing, key presses and a per-binding JSON store.</summary>
    public sealed class AutomataHostApi
    {
        private readonly string _agentName;
        private readonly string _bindingId;
        private readonly string _pluginName;

        public IReadOnlyList<string> LogLines => _log;

        /// <summary>
        /// Holds at most 50 entries; Log ignores any message past that.
        /// </summary>
        private readonly List<string> _log = new();

        /// <summary>
        /// Null arguments become empty strings, so the tags and channel names built later never
        /// hold null.
        /// </summary>
        public AutomataHostApi(string agentName, string bindingId, string pluginName)
        {
            _agentName = agentName ?? "";
            _bindingId = bindingId ?? "";
            _pluginName = pluginName ?? "";
        }

        /// <summary>
        /// Falls back to "" when the status has no usable "terminalId", and every terminal method
        /// then returns early.
        /// </summary>
        private string TerminalId()
        {
            JsonElement status = JsonSerializer.SerializeToElement<object>(LiveAgentStatus(_agentName), AgentComposerJsonOptions);
            return JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(status, "terminalId"), "");
        }

        public void Log(string message)
        {
            // Once 50 lines are logged, later messages are dropped with no error.
            if (_log.Count < 50)
                _log.Add(message ?? "");
        }

        public long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        public string StateJson()
            => JsonSerializer.Serialize<object>(LiveAgentStatus(_agentName), AgentComposerJsonOptions);

        /// <summary>
        /// Returns "" when the agent has no terminal, no TUI provider is set, or the provider's
        /// result has no "tui" string.
        /// </summary>
        public string ReadTui()
        {
            string terminalId = TerminalId();
            if (string.IsNullOrEmpty(terminalId))
                return "";
            JsonElement? output = AiTerminalTuiProvider?.Invoke(terminalId);
            return (output.HasValue
                ? JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(output.Value, "tui"), "")
                : null) ?? "";
        }

        public string ReadTuiColoredJson() => ReadTuiColoredJson(80);

        public string ReadTuiColoredJson(int lineCount)
        {
            string terminalId = TerminalId();
            if (string.IsNullOrEmpty(terminalId))
                return "[]";
            // The requested count is clamped to 1..500, so 0 becomes 1 and 1000 becomes 500.
            JsonElement? raw = AiTerminalRawOutputProvider?.Invoke(terminalId, Math.Clamp(lineCount, 1, 500));
            JsonElement lines = raw.HasValue
                ? JsonHelper.GetPropertyOrDefault(raw.Value, "lines")
                : default;
            if (lines.ValueKind != JsonValueKind.Array)
                return "[]";
            var text = new StringBuilder();
            // String entries are joined with a trailing '\n' each and other kinds are skipped,
            // giving TuiColor.Parse one text block to split back into colored lines.
            foreach (JsonElement line in lines.EnumerateArray())
            {
                if (line.ValueKind == JsonValueKind.String)
                    text.Append(line.GetString()).Append('\n');
            }
            return JsonSerializer.Serialize<List<TuiColor.Line>>(TuiColor.Parse(text.ToString()), AgentComposerJsonOptions);
        }

        public string ClassifyJson()
        {
            JsonElement status = JsonSerializer.SerializeToElement<object>(LiveAgentStatus(_agentName), AgentComposerJsonOptions);
            string agentKind = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(status, "agentKind"), "");
            string tui = ReadTui();
            var snapshot = new TuiSnapshot { Text = tui, Lines = SplitLines(tui).ToList() };
            // A fixed human-input state (not idle, input state "idle", length 0) is used, so the
            // result depends only on the terminal text and its detected input buffer.
            JsonElement humanState = JsonDocument.Parse("{\"isIdle\":false,\"humanInputState\":\"idle\",\"humanInputLength\":0}").RootElement;
            OutputState output = ClassifyOutput(agentKind, humanState, snapshot);
            (bool, string, string) buffer = DetectInputBuffer(agentKind, snapshot);
            string state = ApplyHumanOrBufferState(output, buffer, "idle", 0, out string detail);
            return JsonSerializer.Serialize<object>(BuildClassifyStatePayload(agentKind, output, buffer, state, detail), AgentComposerJsonOptions);
        }

        public bool Chat(string text, string mode)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;
            // The tag is "[pluginName]", or "[automata]" with no plugin name, and is added only if
            // the text does not already start with it, ignoring case; plugin "foo" turns "hi" into
            // "[foo] hi".
            string tag = "[" + (string.IsNullOrWhiteSpace(_pluginName) ? "automata" : _pluginName) + "]";
            if (!text.TrimStart().StartsWith(tag, StringComparison.OrdinalIgnoreCase))
                text = tag + " " + text;
            AgentChatMessage? message = DeliverChannelMessageToAgent(_agentName, "automata:" + _pluginName,
                "automata " + _bindingId, text, new List<AgentAttachment>(), "automata",
                "chat:" + _pluginName + ":" + _bindingId);
            // True only when the delivered message reports a successful delivery; a null message
            // or delivery gives false.
            return message?.Delivery?.Success == true;
        }

        public bool Type(string text)
        {
            string terminalId = TerminalId();
            if (string.IsNullOrEmpty(terminalId) || string.IsNullOrEmpty(text))
                return false;
            var sendInput = SendAiInput;
            (int status, _) = sendInput is null
                ? (503, "")
                : sendInput(terminalId, "\u001B[200~" + text + "\u001B[201~", "automata:" + _pluginName,
                    "automata " + _bindingId, "automata", "type:" + _pluginName + ":" + _bindingId);
            // A missing sender counts as status 503, so only a real 2xx reply returns true.
            return status >= 200 && status < 300;
        }

        public bool Key(string name)
        {
            string terminalId = TerminalId();
            if (string.IsNullOrEmpty(terminalId) || string.IsNullOrWhiteSpace(name))
                return false;
            var sendKey = SendAiKey;
            (int status, _) = sendKey is null
                ? (503, "")
                : sendKey(terminalId, name, "automata:" + _pluginName, "automata " + _bindingId);
            // Same 2xx rule as Type, and an unset key sender gives 503 and false.
            return status >= 200 && status < 300;
        }

        public string GetStoreJson()
        {
            lock (AutomataSync)
            {
                // A missing or whitespace-only entry reads as "{}", so a script always gets an
                // object literal to parse.
                return AutomataStores.TryGetValue(_bindingId, out string? json) && !string.IsNullOrWhiteSpace(json)
                    ? json
                    : "{}";
            }
        }

        public void SetStoreJson(string json)
        {
            lock (AutomataSync)
            {
                // The text is stored without checking that it is JSON; null is stored as "{}".
                AutomataStores[_bindingId] = json ?? "{}";
            }
        }
    }
}
