/*
 * A Blazor page, reachable from two routes, fetches a JSON state snapshot from the agent-composer
 * API and shows it as a summary rail, an agents table, a status panel and a raw JSON view. It also
 * lets the user open a chat with one agent and post messages to it. Loading starts in
 * OnParametersSetAsync and runs again from the Refresh button through LoadAsync. Selecting an
 * agent runs LoadChatAsync, and sending posts through PostJsonAsync, then reloads the chat and the
 * state. The component owns the parsed documents in _state and _chat: each successful reload
 * disposes the previous document, and Dispose releases both. Every request targets the current
 * page's scheme and host, and a non-blank token travels as the X-Kebab-Token header.
 */
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Kebab.DalnoLor.Components.Pages;

/// <summary>
/// Both Route attributes map to this one component. RouteBadge inspects the current path to report
/// which of the two paths was used.
/// </summary>
[Route("/plugins/agent-composer")]
[Route("/plugins/ai-loop-console")]
public class AgentComposer : ComponentBase, IDisposable
{
    /// <summary>
    /// Holds the token value used by the last parameter-driven load. OnParametersSetAsync compares
    /// it ordinally with the incoming Token, and an absent token is stored as "".
    /// </summary>
    private string _lastToken = "";
    /// <summary>
    /// Holds the parsed state response, which is null until the first successful load. It is
    /// replaced only after a response parses, so a failed refresh leaves the previous snapshot on
    /// screen next to the error alert.
    /// </summary>
    private JsonDocument? _state;
    /// <summary>
    /// Holds the parsed chat response for the selected agent, which ChatMessages reads. It changes
    /// only after a successful chat load, so the previous thread's messages stay in view until a
    /// new one arrives.
    /// </summary>
    private JsonDocument? _chat;
    /// <summary>
    /// A non-empty value renders the red alert. It also suppresses the "no state loaded" message
    /// when no snapshot exists.
    /// </summary>
    private string _error = "";
    private string _loadedAt = "";
    private string _selectedAgentName = "";
    private string _composeText = "";
    private string _composeSkills = "";
    private string _composeImageUrl = "";
    private string _composeFilePath = "";
    /// <summary>
    /// Holds the one-line chat status under the selected agent's name: a progress word, an HTTP
    /// status code with a trimmed body, or an exception message.
    /// </summary>
    private string _chatStatus = "";
    /// <summary>
    /// While true, the Refresh button is disabled. When no state exists yet, the loading message is
    /// shown.
    /// </summary>
    private bool _loading;
    private bool _sending;
    /// <summary>
    /// Forces the first OnParametersSetAsync to load even when no token is given. Without it, ""
    /// would equal the initial _lastToken and nothing would load.
    /// </summary>
    private bool _loadedOnce;
    /// <summary>
    /// Collects files picked through InputFile, accumulating across selections. Only a successful
    /// send clears it.
    /// </summary>
    private readonly List<PendingAttachment> _pendingAttachments = new();
    /// <summary>
    /// Equals 384 * 1024 = 393,216 bytes. Files up to this size are read and base64-encoded; larger
    /// ones are queued with metadata only and an empty Base64.
    /// </summary>
    private const long AttachmentInlineLimit = 384 * 1024;

    /// <summary>
    /// Emitted as raw markup on every render. Below 820px width, the header, status rail and main
    /// grid collapse to fewer columns.
    /// </summary>
    private const string StyleMarkup = """
    <style>
        :root {
            color-scheme: dark;
        }

        body {
            margin: 0;
            background: #0B0C0A;
        }

        .ac-shell {
            min-height: 100vh;
            background: #0B0C0A;
            color: #F2F2F2;
            font-family: "IBM Plex Mono", "JetBrains Mono", "Berkeley Mono", Consolas, monospace;
            font-variant-numeric: tabular-nums;
            letter-spacing: 0;
        }

        .ac-top {
            display: grid;
            grid-template-columns: minmax(0, 1fr) auto;
            gap: 16px;
            align-items: start;
            padding: 18px 20px;
            border-bottom: 1px solid #262A26;
            background: #000000;
        }

        .ac-kicker {
            color: #00E676;
            font-size: 12px;
            line-height: 1.4;
            margin-bottom: 8px;
            word-break: break-word;
        }

        h1 {
            margin: 0;
            font-size: 28px;
            line-height: 1.1;
            font-weight: 700;
            letter-spacing: 0;
        }

        .ac-sub {
            color: #A7A7A7;
            margin-top: 8px;
            font-size: 13px;
            line-height: 1.5;
            max-width: 980px;
            word-break: break-word;
        }

        .ac-actions {
            display: flex;
            gap: 8px;
            align-items: center;
            flex-wrap: wrap;
            justify-content: flex-end;
        }

        button,
        .ac-link {
            border: 1px solid #3A403A;
            background: #111410;
            color: #F2F2F2;
            padding: 8px 12px;
            font: inherit;
            font-size: 12px;
            text-decoration: none;
            cursor: pointer;
        }

        button:hover,
        .ac-link:hover {
            border-color: #00E676;
        }

        button:disabled {
            color: #686D68;
            border-color: #262A26;
            cursor: default;
        }

        .ac-status-rail {
            display: grid;
            grid-template-columns: repeat(3, minmax(120px, 1fr));
            border-bottom: 1px solid #262A26;
            background: #0B0C0A;
        }

        .ac-stat {
            padding: 14px 16px;
            border-right: 1px solid #262A26;
            min-width: 0;
        }

        .ac-stat:last-child {
            border-right: 0;
        }

        .ac-stat-value {
            color: #00E676;
            font-size: 24px;
            line-height: 1;
            word-break: break-word;
        }

        .ac-stat-label {
            color: #A7A7A7;
            font-size: 11px;
            margin-top: 6px;
            word-break: break-word;
        }

        .ac-main {
            display: grid;
            grid-template-columns: minmax(0, 1.4fr) minmax(300px, 0.8fr);
            gap: 0;
            min-height: calc(100vh - 156px);
        }

        .ac-column {
            min-width: 0;
            border-right: 1px solid #262A26;
        }

        .ac-column:last-child {
            border-right: 0;
        }

        .ac-panel {
            border-bottom: 1px solid #262A26;
            padding: 16px;
            min-width: 0;
        }

        .ac-panel h2 {
            margin: 0 0 12px;
            font-size: 14px;
            color: #F2F2F2;
            letter-spacing: 0;
        }

        .ac-muted {
            color: #A7A7A7;
        }

        .ac-alert {
            margin: 16px;
            border: 1px solid #FF3B30;
            color: #F2F2F2;
            padding: 14px;
            background: #1A0807;
            white-space: pre-wrap;
            word-break: break-word;
        }

        .ac-empty {
            border: 1px solid #262A26;
            padding: 12px;
            color: #A7A7A7;
            background: #050604;
        }

        .ac-table-wrap {
            overflow-x: auto;
            border: 1px solid #262A26;
        }

        table {
            width: 100%;
            border-collapse: collapse;
            min-width: 620px;
        }

        th,
        td {
            padding: 9px 10px;
            border-bottom: 1px solid #262A26;
            text-align: left;
            vertical-align: top;
            font-size: 12px;
        }

        th {
            color: #A7A7A7;
            background: #050604;
            font-weight: 600;
        }

        td {
            color: #F2F2F2;
        }

        tr:last-child td {
            border-bottom: 0;
        }

        .ac-clip {
            display: block;
            max-width: 340px;
            white-space: nowrap;
            overflow: hidden;
            text-overflow: ellipsis;
        }

        .ac-badge {
            display: inline-block;
            border: 1px solid #3A403A;
            padding: 2px 6px;
            color: #F2F2F2;
            background: #111410;
        }

        .ac-badge-on {
            border-color: #00E676;
            color: #00E676;
        }

        .ac-list {
            display: grid;
            gap: 10px;
        }

        .ac-form {
            display: grid;
            gap: 8px;
        }

        .ac-input,
        textarea {
            width: 100%;
            box-sizing: border-box;
            border: 1px solid #3A403A;
            background: #050604;
            color: #F2F2F2;
            font: inherit;
            font-size: 12px;
            padding: 8px;
        }

        textarea {
            min-height: 110px;
            resize: vertical;
        }

        .ac-chat-list {
            display: grid;
            gap: 8px;
            max-height: 360px;
            overflow: auto;
            margin-bottom: 10px;
        }

        .ac-message {
            border: 1px solid #262A26;
            background: #050604;
            padding: 10px;
            white-space: pre-wrap;
            word-break: break-word;
        }

        .ac-message-human {
            border-color: #00E676;
        }

        .ac-item {
            border: 1px solid #262A26;
            padding: 12px;
            background: #050604;
            min-width: 0;
        }

        .ac-item-head {
            display: flex;
            align-items: baseline;
            gap: 10px;
            justify-content: space-between;
            min-width: 0;
        }

        .ac-item-title {
            font-size: 13px;
            color: #F2F2F2;
            word-break: break-word;
        }

        .ac-item-meta {
            color: #A7A7A7;
            font-size: 11px;
            margin-top: 8px;
            line-height: 1.5;
            word-break: break-word;
        }

        details {
            border: 1px solid #262A26;
            background: #050604;
        }

        summary {
            padding: 10px 12px;
            cursor: pointer;
            color: #00E676;
            border-bottom: 1px solid #262A26;
        }

        pre {
            margin: 0;
            padding: 12px;
            overflow: auto;
            color: #F2F2F2;
            font: inherit;
            font-size: 11px;
            line-height: 1.45;
            white-space: pre-wrap;
            word-break: break-word;
        }

        @media (max-width: 820px) {
            .ac-top {
                grid-template-columns: 1fr;
            }

            .ac-actions {
                justify-content: flex-start;
            }

            .ac-status-rail {
                grid-template-columns: repeat(2, minmax(0, 1fr));
            }

            .ac-main {
                grid-template-columns: 1fr;
            }

            .ac-column {
                border-right: 0;
            }

            h1 {
                font-size: 22px;
            }
        }
    </style>
    """;

    /// <summary>
    /// Supplies the current absolute URI, which is used both for route detection and as the base
    /// for every API request.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = default!;
    /// <summary>
    /// Bound from the "token" query parameter. A change in its value triggers a reload in
    /// OnParametersSetAsync.
    /// </summary>
    [SupplyParameterFromQuery(Name = "token")] public string? Token { get; set; }

    /// <summary>
    /// Performs a case-insensitive suffix check on the path. For example,
    /// "/plugins/AI-Loop-Console" yields the compat text, and any other path yields the canonical
    /// text.
    /// </summary>
    private string RouteBadge
    {
        get
        {
            var uri = new Uri(Nav.Uri);
            return uri.AbsolutePath.EndsWith("/ai-loop-console", StringComparison.OrdinalIgnoreCase)
                ? "compat route: /plugins/ai-loop-console"
                : "canonical route: /plugins/agent-composer";
        }
    }

    /// <summary>
    /// Builds the link to the raw state endpoint, carrying the token as an escaped query parameter.
    /// A plain browser link cannot attach the custom header the component's own requests use.
    /// </summary>
    private string ApiHref
    {
        get
        {
            var suffix = string.IsNullOrWhiteSpace(Token) ? "" : "?token=" + Uri.EscapeDataString(Token);
            return "/api/plugins/agent-composer/state" + suffix;
        }
    }

    /// <summary>
    /// Looks up the selected agent by ordinal name match in the current snapshot. FirstOrDefault on
    /// JsonElement yields a default element whose ValueKind is Undefined, so the Object check
    /// covers "not found", for example an agent missing after a refresh. In that case the link
    /// falls back to "/".
    /// </summary>
    private string SelectedTerminalHref
    {
        get
        {
            var item = GetArray("agents").FirstOrDefault(a => string.Equals(Value(a, "name"), _selectedAgentName, StringComparison.Ordinal));
            return item.ValueKind == JsonValueKind.Object ? TerminalHref(item) : "/";
        }
    }

    /// <summary>
    /// Walks root.thread.messages. Any missing level or wrong value kind yields an empty list, and
    /// each message is cloned so it does not depend on the live document.
    /// </summary>
    private IReadOnlyList<JsonElement> ChatMessages
    {
        get
        {
            if (_chat is null) return Array.Empty<JsonElement>();
            var root = _chat.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("thread", out var thread) || thread.ValueKind != JsonValueKind.Object || !thread.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array) return Array.Empty<JsonElement>();
            return messages.EnumerateArray().Select(x => x.Clone()).ToArray();
        }
    }

    /// <summary>
    /// The render tree is built by hand. Sequence numbers are fixed per call site so the diff can
    /// match frames between renders. Each helper opens a region so its own numbering can restart at
    /// 0 without clashing with these numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Agent Composer")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, StyleMarkup);

        builder.OpenElement(4, "main");
        builder.AddAttribute(5, "class", "ac-shell");
        RenderHeader(builder, 6);

        // The error alert is independent of the branches below, so a failed refresh shows it above
        // the still-loaded snapshot.
        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "ac-alert");
            builder.AddContent(9, _error);
            builder.CloseElement();
        }

        // Chooses among three cases. Loading with no snapshot shows the loading notice. No
        // snapshot, not loading and no error shows the "no state" notice. A snapshot present
        // renders the dashboard. When the snapshot is null and an error is set, only the error
        // alert appears.
        if (_state is null && _loading)
        {
            builder.AddMarkupContent(10, "<div class=\"ac-alert\">Loading Agent Composer state.</div>");
        }
        else if (_state is null && string.IsNullOrEmpty(_error))
        {
            builder.AddMarkupContent(11, "<div class=\"ac-alert\">No Agent Composer state has been loaded.</div>");
        }
        else if (_state is not null)
        {
            var agents = GetArray("agents");
            var chatSummaries = GetArray("chatSummaries");

            builder.OpenElement(12, "section");
            builder.AddAttribute(13, "class", "ac-status-rail");
            builder.AddAttribute(14, "aria-label", "Agent Composer summary");
            // Counts come from GetArray, so a missing or non-array property reads as 0 rather than
            // failing.
            RenderStat(builder, 15, agents.Count, "observed agents");
            RenderStat(builder, 16, chatSummaries.Count, "chat threads");
            RenderStat(builder, 17, FirstNonEmpty(_loadedAt, "-"), "loaded");
            builder.CloseElement();

            builder.OpenElement(18, "section");
            builder.AddAttribute(19, "class", "ac-main");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "ac-column");
            RenderAgentsPanel(builder, 22, agents);
            builder.CloseElement();

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "ac-column");
            RenderStatusPanel(builder, 25);
            RenderConversationPanel(builder, 26);
            RenderDebugPanel(builder, 27);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the route badge, title, description, Refresh button and links. The title and
    /// description use fixed markup; only the badge, the button's disabled flag and the API link
    /// vary.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "ac-top");

        builder.OpenElement(2, "div");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "ac-kicker");
        builder.AddContent(5, RouteBadge);
        builder.CloseElement();
        builder.AddMarkupContent(6, "<h1>Agent Composer</h1>");
        builder.AddMarkupContent(7, "<div class=\"ac-sub\">Live AbstractAgent state and audit-backed per-agent chat for the canonical <span class=\"ac-badge\">agent-composer</span> plugin. The <span class=\"ac-badge\">ai-loop-console</span> route is a compatibility alias for this same page.</div>");
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "ac-actions");
        builder.OpenElement(10, "button");
        // Refresh calls LoadAsync directly. The EventCallback re-renders the component when the
        // task completes, so the cleared loading flag and new data appear together.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddAttribute(12, "disabled", _loading);
        builder.AddContent(13, "Refresh");
        builder.CloseElement();
        builder.OpenElement(14, "a");
        builder.AddAttribute(15, "class", "ac-link");
        builder.AddAttribute(16, "href", ApiHref);
        builder.AddAttribute(17, "target", "_blank");
        builder.AddContent(18, "API state");
        builder.CloseElement();
        builder.AddMarkupContent(19, "<a class=\"ac-link\" href=\"/\">Dashboard</a>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Takes the value as object so both integer counts and strings pass through AddContent
    /// unchanged.
    /// </summary>
    private static void RenderStat(RenderTreeBuilder builder, int sequence, object value, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ac-stat");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ac-stat-value");
        builder.AddContent(4, value);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "ac-stat-label");
        builder.AddContent(7, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one table row per agent, or an empty notice when the list is empty. Sequence numbers
    /// inside the loop repeat on each iteration and no key is set, so rows are diffed by position.
    /// </summary>
    private void RenderAgentsPanel(RenderTreeBuilder builder, int sequence, IReadOnlyList<JsonElement> agents)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ac-panel");
        builder.AddMarkupContent(2, "<h2>Observed Agents</h2>");
        if (agents.Count == 0)
        {
            builder.AddMarkupContent(3, "<div class=\"ac-empty\">No agents are currently observed.</div>");
        }
        else
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "ac-table-wrap");
            builder.OpenElement(6, "table");
            builder.AddMarkupContent(7, "<thead><tr><th>Name</th><th>Kind</th><th>State</th><th>Reason</th><th>Action</th></tr></thead>");
            builder.OpenElement(8, "tbody");
            foreach (var agent in agents)
            {
                var terminalHref = TerminalHref(agent);
                builder.OpenElement(9, "tr");

                builder.OpenElement(10, "td");
                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "ac-clip");
                builder.AddContent(13, Value(agent, "name"));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(14, "td");
                builder.AddContent(15, Value(agent, "agentKind"));
                builder.CloseElement();

                builder.OpenElement(16, "td");
                // Badge returns a MarkupString that is inserted as raw HTML. Badge HTML-encodes
                // the state text itself before wrapping it.
                builder.AddContent(17, Badge(Value(agent, "state")));
                builder.CloseElement();

                builder.OpenElement(18, "td");
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "class", "ac-clip");
                builder.AddContent(21, Value(agent, "reason"));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(22, "td");
                builder.OpenElement(23, "button");
                // The lambda captures the cloned element for this row and reads its name when the
                // button is clicked.
                builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAgentAsync(Value(agent, "name"))));
                builder.AddContent(25, "Chat");
                builder.CloseElement();
                // The TUI link appears only when the agent has an href or a terminalId;
                // TerminalHref returns "" otherwise.
                if (!string.IsNullOrWhiteSpace(terminalHref))
                {
                    builder.OpenElement(26, "a");
                    builder.AddAttribute(27, "class", "ac-link");
                    builder.AddAttribute(28, "href", terminalHref);
                    builder.AddContent(29, "TUI");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows the local load time, the snapshot's generatedAt value as text, and the fixed endpoint
    /// path.
    /// </summary>
    private void RenderStatusPanel(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ac-panel");
        builder.AddMarkupContent(2, "<h2>Status</h2>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "ac-list");
        RenderStatusItem(builder, 5, "Loaded", FirstNonEmpty(_loadedAt, "not loaded"));
        RenderStatusItem(builder, 6, "Agents observed at", RootValue("generatedAt"));
        RenderStatusItem(builder, 7, "Endpoint", "/api/plugins/agent-composer/state");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderStatusItem(RenderTreeBuilder builder, int sequence, string title, string meta)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ac-item");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ac-item-title");
        builder.AddContent(4, title);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "ac-item-meta");
        builder.AddContent(7, meta);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows a prompt until an agent is chosen. Once one is, it shows that agent's header and
    /// status, its messages, the compose fields, the file picker, the pending file names and the
    /// Send button.
    /// </summary>
    private void RenderConversationPanel(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ac-panel");
        builder.AddMarkupContent(2, "<h2>Conversation</h2>");
        if (string.IsNullOrWhiteSpace(_selectedAgentName))
        {
            builder.AddMarkupContent(3, "<div class=\"ac-empty\">Select an agent to open its chat.</div>");
        }
        else
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "ac-item");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "ac-item-head");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "ac-item-title");
            builder.AddContent(10, _selectedAgentName);
            builder.CloseElement();
            builder.OpenElement(11, "a");
            builder.AddAttribute(12, "class", "ac-link");
            builder.AddAttribute(13, "href", SelectedTerminalHref);
            builder.AddContent(14, "TUI");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "ac-item-meta");
            builder.AddContent(17, _chatStatus);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "ac-chat-list");
            foreach (var message in ChatMessages)
            {
                var role = Value(message, "role");
                var attachmentText = AttachmentSummary(message);
                builder.OpenElement(20, "article");
                // Only role "user" gets the highlighted border. Every other role, including blank,
                // gets the plain style.
                builder.AddAttribute(21, "class", "ac-message " + (role == "user" ? "ac-message-human" : ""));
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "ac-item-meta");
                // Joins the fields with single spaces. Missing fields become empty strings, so a
                // message with only chatNumber 3 and role "user" shows "#3 user" followed by
                // trailing spaces.
                builder.AddContent(24, "#" + Value(message, "chatNumber") + " " + role + " " + Value(message, "senderName") + " " + Value(message, "at"));
                builder.CloseElement();
                builder.OpenElement(25, "div");
                builder.AddContent(26, Value(message, "text"));
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(attachmentText))
                {
                    builder.OpenElement(27, "div");
                    builder.AddAttribute(28, "class", "ac-item-meta");
                    builder.AddContent(29, attachmentText);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "ac-form");
            // The binders are attached to onchange, so each field is written back when the input
            // loses focus, not on every keystroke.
            RenderBoundField(builder, 32, "textarea", null, "Message", _composeText, value => _composeText = value);
            RenderBoundField(builder, 33, "input", "ac-input", "skills, comma separated", _composeSkills, value => _composeSkills = value);
            RenderBoundField(builder, 34, "input", "ac-input", "image URL", _composeImageUrl, value => _composeImageUrl = value);
            RenderBoundField(builder, 35, "input", "ac-input", "local file path visible to agent", _composeFilePath, value => _composeFilePath = value);
            // Allows multiple files per pick. OnFilesSelected appends the picked files to the
            // pending list rather than replacing it.
            builder.OpenComponent<InputFile>(36);
            builder.AddComponentParameter(37, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFilesSelected));
            builder.AddComponentParameter(38, "multiple", true);
            builder.CloseComponent();
            if (_pendingAttachments.Count > 0)
            {
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "ac-item-meta");
                builder.AddContent(41, string.Join(", ", _pendingAttachments.Select(a => a.Name)));
                builder.CloseElement();
            }
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendChatAsync));
            builder.AddAttribute(44, "disabled", _sending);
            builder.AddContent(45, "Send");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderBoundField(RenderTreeBuilder builder, int sequence, string element, string? cssClass, string placeholder, string value, Action<string?> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, element);
        if (cssClass is not null) builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "placeholder", placeholder);
        builder.AddAttribute(3, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Puts the indented snapshot JSON, capped by RawJson at 12,000 characters, inside a collapsed
    /// details element.
    /// </summary>
    private void RenderDebugPanel(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ac-panel");
        builder.AddMarkupContent(2, "<h2>Debug</h2>");
        builder.OpenElement(3, "details");
        builder.AddMarkupContent(4, "<summary>Raw JSON</summary>");
        builder.OpenElement(5, "pre");
        builder.AddContent(6, RawJson);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Runs on first render and on every parameter change. It reloads only the first time or when
    /// the token really differs. Moving from no token to "?token=" does not reload, because both
    /// map to "".
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        var tok = Token ?? "";
        if (!_loadedOnce || !string.Equals(tok, _lastToken, StringComparison.Ordinal))
        {
            _lastToken = tok;
            await LoadAsync();
        }
    }

    /// <summary>
    /// Fetches the state snapshot. It marks the component as loaded and clears the previous error
    /// before sending. A non-success status records the code, the reason phrase and up to 800 body
    /// characters, and keeps the old snapshot. The finally block clears _loading on every path,
    /// including the early return.
    /// </summary>
    private async Task LoadAsync()
    {
        _loadedOnce = true;
        _loading = true;
        _error = "";
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, AbsoluteUrl("/api/plugins/agent-composer/state"));
            // The token is trimmed and added without header validation. This is the same rule
            // AddToken applies for the other requests.
            if (!string.IsNullOrWhiteSpace(Token)) req.Headers.TryAddWithoutValidation("X-Kebab-Token", Token.Trim());
            using var rsp = await HttpClientFactory.CreateClient().SendAsync(req);
            var text = await rsp.Content.ReadAsStringAsync();
            if (!rsp.IsSuccessStatusCode)
            {
                _error = $"{(int)rsp.StatusCode} {rsp.ReasonPhrase}{Environment.NewLine}{Trim(text, 800)}";
                return;
            }
            // The response is parsed before the old document is disposed. A parse exception
            // therefore lands in the catch with the previous snapshot still intact.
            var doc = JsonDocument.Parse(text);
            _state?.Dispose();
            _state = doc;
            // Records local time as date, 24-hour time and UTC offset. The value is shown in the
            // summary rail and in the status panel.
            _loadedAt = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz");
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Stores the name, turning null into "", then loads that agent's chat immediately.
    /// </summary>
    private async Task SelectAgentAsync(string agentName)
    {
        _selectedAgentName = agentName ?? "";
        await LoadChatAsync();
    }

    /// <summary>
    /// Does nothing when no agent is selected. The name is escaped as one path segment, so "a b"
    /// becomes "a%20b". Failures of any kind, including bad JSON, end up as text in _chatStatus
    /// instead of _error.
    /// </summary>
    private async Task LoadChatAsync()
    {
        if (string.IsNullOrWhiteSpace(_selectedAgentName)) return;
        _chatStatus = "loading chat";
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, AbsoluteUrl("/api/plugins/agent-composer/agents/" + Uri.EscapeDataString(_selectedAgentName) + "/chat"));
            AddToken(req);
            using var rsp = await HttpClientFactory.CreateClient().SendAsync(req);
            var text = await rsp.Content.ReadAsStringAsync();
            if (!rsp.IsSuccessStatusCode)
            {
                // Shows the numeric status code and at most 300 body characters. The reason phrase
                // is not included.
                _chatStatus = $"{(int)rsp.StatusCode} {Trim(text, 300)}";
                return;
            }
            var doc = JsonDocument.Parse(text);
            _chat?.Dispose();
            _chat = doc;
            _chatStatus = "chat ready";
        }
        catch (Exception ex)
        {
            _chatStatus = ex.Message;
        }
    }

    /// <summary>
    /// Combines the pending files with optional image-URL and file-path entries, then posts the
    /// message with the skills split from the comma-separated field. On success it clears the text,
    /// URL, path and pending files, then reloads the chat and the state; the skills field is kept.
    /// On failure nothing is cleared, so the same input can be sent again.
    /// </summary>
    private async Task SendChatAsync()
    {
        if (string.IsNullOrWhiteSpace(_selectedAgentName)) return;
        // Copies the pending list so that adding the URL and path entries never changes
        // _pendingAttachments itself.
        var attachments = _pendingAttachments.ToList();
        if (!string.IsNullOrWhiteSpace(_composeImageUrl)) attachments.Add(new PendingAttachment { Kind = "image", Url = _composeImageUrl.Trim(), Name = _composeImageUrl.Trim() });
        // Sends the path only as text, with the file name derived from it; for example
        // "/tmp/report.pdf" gives "report.pdf". The file itself is not read here.
        if (!string.IsNullOrWhiteSpace(_composeFilePath)) attachments.Add(new PendingAttachment { Kind = "file", Path = _composeFilePath.Trim(), Name = Path.GetFileName(_composeFilePath.Trim()) });
        // A blank message is still sent when at least one attachment exists. With no text and no
        // attachments, the method returns before touching the status.
        if (string.IsNullOrWhiteSpace(_composeText) && attachments.Count == 0) return;
        _sending = true;
        _chatStatus = "sending";
        // Default System.Text.Json options keep member names as written. The top-level keys
        // therefore serialize as senderType, text and so on, and the attachment keys as Kind,
        // Name, Path and the rest.
        var payload = new
        {
            senderType = "human",
            senderName = "agent-composer UI",
            text = _composeText,
            skills = SplitCsv(_composeSkills),
            attachments = attachments.Select(a => new { a.Kind, a.Name, a.Path, a.Url, a.MimeType, a.Size, a.Base64 }).ToArray()
        };
        try
        {
            var (ok, text) = await PostJsonAsync("/api/plugins/agent-composer/agents/" + Uri.EscapeDataString(_selectedAgentName) + "/chat/messages", payload);
            // On failure, the first 300 characters of the response body become the status line.
            _chatStatus = ok ? "sent" : Trim(text, 300);
            if (ok)
            {
                _composeText = "";
                _composeImageUrl = "";
                _composeFilePath = "";
                _pendingAttachments.Clear();
                // The chat reloads first, so the new message appears. LoadAsync then refreshes the
                // counts and agent states.
                await LoadChatAsync();
                await LoadAsync();
            }
        }
        catch (Exception ex)
        {
            _chatStatus = ex.Message;
        }
        finally
        {
            _sending = false;
        }
    }

    /// <summary>
    /// Queues picked files. GetMultipleFiles throws InvalidOperationException when more than 8
    /// files are chosen; the message then becomes the status and none of the picked files is
    /// queued. Content types starting with "image/" in any case become kind "image".
    /// </summary>
    private async Task OnFilesSelected(InputFileChangeEventArgs e)
    {
        IReadOnlyList<IBrowserFile> files;
        try
        {
            files = e.GetMultipleFiles(8);
        }
        catch (InvalidOperationException ex)
        {
            _chatStatus = ex.Message;
            return;
        }
        foreach (var file in files)
        {
            var attachment = new PendingAttachment
            {
                Kind = file.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? "image" : "file",
                Name = file.Name,
                MimeType = file.ContentType,
                Size = file.Size
            };
            // A file at or under the limit is read fully into memory. Base64 grows it by about a
            // third, so a 300,000-byte file becomes 400,000 characters. Passing the same limit to
            // OpenReadStream keeps a file of exactly that size readable.
            if (file.Size <= AttachmentInlineLimit)
            {
                await using var stream = file.OpenReadStream(AttachmentInlineLimit);
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                attachment.Base64 = Convert.ToBase64String(ms.ToArray());
            }
            _pendingAttachments.Add(attachment);
        }
    }

    /// <summary>
    /// Always posts, passing the path and payload through to SendJsonAsync.
    /// </summary>
    private Task<(bool ok, string text)> PostJsonAsync(string path, object payload) => SendJsonAsync(HttpMethod.Post, path, payload);

    /// <summary>
    /// Serializes a non-null payload as UTF-8 JSON and sends it with the token header. Success
    /// needs a 2xx status and a body without the literal "ok":false (case-insensitive). A 200
    /// response with {"ok":false,"error":"x"} therefore counts as failure. Exceptions are not
    /// caught here; they reach the caller.
    /// </summary>
    private async Task<(bool ok, string text)> SendJsonAsync(HttpMethod method, string path, object? payload)
    {
        using var req = new HttpRequestMessage(method, AbsoluteUrl(path));
        AddToken(req);
        if (payload is not null) req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        using var rsp = await HttpClientFactory.CreateClient().SendAsync(req);
        var text = await rsp.Content.ReadAsStringAsync();
        return (rsp.IsSuccessStatusCode && !text.Contains("\"ok\":false", StringComparison.OrdinalIgnoreCase), text);
    }

    /// <summary>
    /// Adds the header only when Token is non-blank, trimming surrounding spaces from the value.
    /// </summary>
    private void AddToken(HttpRequestMessage req)
    {
        if (!string.IsNullOrWhiteSpace(Token)) req.Headers.TryAddWithoutValidation("X-Kebab-Token", Token.Trim());
    }

    /// <summary>
    /// Joins the page's scheme and authority with the given path. The page's own path and query are
    /// dropped, so the token never rides along in the URL.
    /// </summary>
    private string AbsoluteUrl(string path)
    {
        var uri = new Uri(Nav.Uri);
        return uri.Scheme + "://" + uri.Authority + path;
    }

    /// <summary>
    /// Returns the named top-level array from the snapshot with each item cloned, so the items
    /// outlive a later replacement of _state. A null snapshot, a non-object root, or a missing or
    /// non-array property all give an empty list.
    /// </summary>
    private IReadOnlyList<JsonElement> GetArray(string name)
    {
        if (_state is null) return Array.Empty<JsonElement>();
        var root = _state.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return Array.Empty<JsonElement>();
        if (!root.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array) return Array.Empty<JsonElement>();
        return arr.EnumerateArray().Select(x => x.Clone()).ToArray();
    }

    /// <summary>
    /// Applies the same guards as GetArray to a single top-level property and returns its text
    /// capped at 240 characters. "" means absent.
    /// </summary>
    private string RootValue(string name)
    {
        if (_state is null) return "";
        var root = _state.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var v)) return "";
        return ElementText(v, 240);
    }

    /// <summary>
    /// Returns "" when the item is not an object or lacks the property. Otherwise it returns the
    /// property's text, capped at 240 characters.
    /// </summary>
    private static string Value(JsonElement item, string name)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(name, out var v)) return "";
        return ElementText(v, 240);
    }

    /// <summary>
    /// Strings are returned without quotes; other kinds return their raw JSON, so 42 gives "42",
    /// true gives "true" and an object gives its JSON text. Null and undefined give "". The result
    /// is cut to max characters plus a truncation marker.
    /// </summary>
    private static string ElementText(JsonElement v, int max)
    {
        if (v.ValueKind == JsonValueKind.Null || v.ValueKind == JsonValueKind.Undefined) return "";
        var s = v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText();
        return Trim(s, max);
    }

    /// <summary>
    /// Blank input shows "unknown". "working" or "running" in any case gets the highlighted class.
    /// The text is HTML-encoded because the result is inserted as raw markup.
    /// </summary>
    private static MarkupString Badge(string value)
    {
        var safe = string.IsNullOrWhiteSpace(value) ? "unknown" : Html(value);
        var cls = string.Equals(value, "working", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "running", StringComparison.OrdinalIgnoreCase) ? "ac-badge ac-badge-on" : "ac-badge";
        return new MarkupString($"<span class=\"{cls}\">{safe}</span>");
    }

    /// <summary>
    /// Prefers the agent's own href. Otherwise it builds a dashboard link from terminalId, so "t 1"
    /// gives "/?terminalId=t%201". With neither value it returns "", which hides the table's TUI
    /// link.
    /// </summary>
    private static string TerminalHref(JsonElement agent)
    {
        var href = Value(agent, "href");
        if (!string.IsNullOrWhiteSpace(href)) return href;
        var tid = Value(agent, "terminalId");
        return string.IsNullOrWhiteSpace(tid) ? "" : "/?terminalId=" + Uri.EscapeDataString(tid);
    }

    /// <summary>
    /// Labels each attachment with the first non-blank of name, path, url and kind, and skips
    /// attachments with none of these. For example, [{url:"u"},{name:"a.txt"}] gives "u, a.txt".
    /// </summary>
    private static string AttachmentSummary(JsonElement msg)
    {
        if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty("attachments", out var arr) || arr.ValueKind != JsonValueKind.Array) return "";
        var names = arr.EnumerateArray()
            .Select(a => FirstNonEmpty(Value(a, "name"), Value(a, "path"), Value(a, "url"), Value(a, "kind")))
            .Where(x => !string.IsNullOrWhiteSpace(x));
        return string.Join(", ", names);
    }

    /// <summary>
    /// Trims the pieces and drops empty ones, so " a, ,b " gives ["a","b"]. Null gives an empty
    /// array.
    /// </summary>
    private static string[] SplitCsv(string value)
    {
        return (value ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Re-serializes the snapshot root with indentation and caps the result at 12,000 characters
    /// for the debug panel.
    /// </summary>
    private string RawJson
    {
        get
        {
            if (_state is null) return "";
            var text = JsonSerializer.Serialize(_state.RootElement, new JsonSerializerOptions { WriteIndented = true });
            return Trim(text, 12000);
        }
    }

    /// <summary>
    /// Treats whitespace-only strings as empty and returns "" when every value is blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

    /// <summary>
    /// Null becomes "". Longer text keeps its first max characters and appends a newline and
    /// "[truncated]", so a 1,000-character body with max 800 becomes 800 characters plus the
    /// marker.
    /// </summary>
    private static string Trim(string value, int max)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= max) return value ?? "";
        return value[..max] + "\n[truncated]";
    }

    /// <summary>
    /// HTML-encodes the text, treating null as "". Badge relies on this before building raw markup.
    /// </summary>
    private static string Html(string value) => WebUtility.HtmlEncode(value ?? "");

    /// <summary>
    /// Releases both parsed documents. Rendered values were cloned or turned into strings, so
    /// nothing still shown depends on them.
    /// </summary>
    public void Dispose()
    {
        _state?.Dispose();
        _chat?.Dispose();
    }

    /// <summary>
    /// Represents one outgoing attachment: a picked file, an image URL or a local path. Only the
    /// fields relevant to its kind are filled, and Size stays 0 for URL and path entries.
    /// </summary>
    private sealed class PendingAttachment
    {
        public long Size;
        public string Kind = "file";
        public string Name = "";
        public string Path = "";
        public string Url = "";
        public string MimeType = "";
        public string Base64 = "";
    }
}
