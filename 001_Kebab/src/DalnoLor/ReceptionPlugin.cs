/*
 * Runs a front desk that joins outside chat bots to one selected local agent. HTTP endpoints under
 * the reception prefix edit a stored list of channels, and each enabled Telegram channel gets a
 * background long-poll worker. That worker filters messages by allow list, downloads any photo,
 * voice note or document into a per-chat folder, and hands the text and files to the reception
 * agent with a receptionist hint. It also records the chat as that agent's latest route, which the
 * reply hook uses to post the agent's answer back. Every config write happens under one lock, and
 * Init must run first to set folders, subscribe the hook and start workers.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Kebab.Shared.Json;

namespace Kebab.DalnoLor;

/// <summary>
/// Reception plugin:
/// - Connects an existing agent to external social channels (Telegram first) as a
///   "front desk", so anyone outside this machine can talk to it, send it files and
///   images, and ask it to inspect/command other agents.
/// - The channel worker long-polls the bot API (Telegram Bot API getUpdates); no
///   public inbound URL is required to run it.
/// - Inbound messages are delivered to the selected reception agent through
///   AgentComposerPlugin.DeliverChannelMessageToAgent together with a receptionist
///   hint. Replies of that agent are routed to the external channel that delivered
///   the last message to it.
/// - Channel settings (including bot tokens) are stored via PluginConfig under
///   "reception", and only ever returned redacted.
/// </summary>
internal static class ReceptionPlugin
{
    /// <summary>
    /// Routes are matched on the remainder after this prefix. The prefix match ignores case, but
    /// the remainder is compared exactly, so "State" would not match "state".
    /// </summary>
    private const string Prefix = "/api/plugins/reception/";
    /// <summary>
    /// Ring size for _log: adding a 201st entry drops the oldest one.
    /// </summary>
    private const int LogCap = 200;

    /// <summary>
    /// The 35 s timeout is longer than the 25 s long-poll timeout sent to getUpdates, so a
    /// held-open poll normally returns before the client gives up. One client serves every channel
    /// and every call.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(35) };
    /// <summary>
    /// Serializes load-mutate-save of the stored config across HTTP handlers and poll workers.
    /// Without it, two writers could each load, change different fields, and the later save would
    /// discard the earlier change.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Set by Init; empty until then.
    /// </summary>
    private static string _dataDir = "";
    /// <summary>
    /// Root for downloaded inbound files, with one subfolder per remote chat id.
    /// </summary>
    private static string _attachmentsDir = "";
    /// <summary>
    /// One cancellation source per running channel worker, keyed by channel id without case.
    /// StartChannel cancels and replaces any existing entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CancellationTokenSource> _workers =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Reception agent -> (channelId, remote chat id) of the last inbound message from it.</summary>
    private static readonly ConcurrentDictionary<string, (string ChannelId, string ChatId)> _lastRoute =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Recent inbound and outbound events in insertion order, kept only in memory and locked on
    /// itself rather than on Sync. It feeds the state payload and the per-channel verified flag.
    /// </summary>
    private static readonly List<LogEntry> _log = [];

    /// <summary>
    /// Stored root under the "reception" key. Enabled is a master switch over each channel's own
    /// flag, and AgentName picks the single agent that gets all inbound messages and whose replies
    /// go out.
    /// </summary>
    public sealed class ReceptionConfig
    {
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }
        [JsonPropertyName("agentName")]
        public string AgentName { get; set; } = "";
        [JsonPropertyName("channels")]
        public List<ReceptionChannel> Channels { get; set; } = new();
    }

    /// <summary>
    /// One bot connection. Status, LastError, BotUsername and LastUpdateId are runtime fields that
    /// the workers and the save handler write back into the stored config.
    /// </summary>
    public sealed class ReceptionChannel
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";
        [JsonPropertyName("kind")]
        public string Kind { get; set; } = "telegram";
        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; } = "";
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }
        /// <summary>
        /// Kept out of every redacted payload, which reports only hasToken.
        /// </summary>
        [JsonPropertyName("botToken")]
        public string BotToken { get; set; } = "";
        /// <summary>
        /// An empty list admits everyone. Entries are compared with the chat id, the sender id or
        /// the sender username.
        /// </summary>
        [JsonPropertyName("allowList")]
        public List<string> AllowList { get; set; } = new();
        /// <summary>
        /// Holds "idle" until a getMe or poll succeeds ("connected") or throws ("error").
        /// </summary>
        [JsonPropertyName("status")]
        public string Status { get; set; } = "idle";
        [JsonPropertyName("lastError")]
        public string LastError { get; set; } = "";
        /// <summary>
        /// Highest update_id already handled. The next poll asks for offset LastUpdateId + 1, so
        /// the Bot API discards earlier updates.
        /// </summary>
        [JsonPropertyName("lastUpdateId")]
        public long LastUpdateId { get; set; }
        [JsonPropertyName("botUsername")]
        public string BotUsername { get; set; } = "";
    }

    /// <summary>
    /// In-memory record of one inbound or outbound event; State returns these newest first.
    /// </summary>
    private sealed class LogEntry
    {
        [JsonPropertyName("at")]
        public string At { get; set; } = DateTime.UtcNow.ToString("O");
        /// <summary>
        /// Either "in" or "out"; AppendLog picks the audit action and the actor from it.
        /// </summary>
        [JsonPropertyName("direction")]
        public string Direction { get; set; } = "";
        [JsonPropertyName("channelId")]
        public string ChannelId { get; set; } = "";
        [JsonPropertyName("from")]
        public string From { get; set; } = "";
        [JsonPropertyName("text")]
        public string Text { get; set; } = "";
        [JsonPropertyName("ok")]
        public bool Ok { get; set; } = true;
        [JsonPropertyName("error")]
        public string Error { get; set; } = "";
    }

    /// <summary>
    /// Sets the data folders, subscribes the reply hook that drives outbound routing, and starts
    /// workers for channels that are enabled both globally and individually.
    /// </summary>
    public static void Init(string dataDir)
    {
        _dataDir = dataDir ?? "";
        _attachmentsDir = Path.Combine(_dataDir, "reception-attachments");
        // A failure here is ignored; TelegramDownloadFileAsync creates its per-chat subfolder
        // itself before writing.
        try { Directory.CreateDirectory(_attachmentsDir); } catch { }
        // Without this subscription, agent replies are never forwarded to any chat.
        AgentComposerPlugin.OnAssistantReply += HandleAssistantReply;
        var cfg = LoadConfig();
        foreach (var ch in cfg.Channels)
        {
            // When the master switch is off, every channel is skipped without changing its stored
            // flag.
            if (!cfg.Enabled || !ch.Enabled) continue;
            StartChannel(ch);
        }
    }

    #region Config storage

    /// <summary>
    /// Reads a fresh copy each time, so changes saved by other handlers or workers are seen.
    /// </summary>
    private static ReceptionConfig LoadConfig() =>
        PluginConfig.Load<ReceptionConfig>("reception");

    private static void SaveConfig(ReceptionConfig c) =>
        PluginConfig.Save("reception", c);

    /// <summary>Load-mutate-save atomically against a single channel entry.</summary>
    private static void UpdateChannel(string channelId, Action<ReceptionChannel> mutate)
    {
        lock (Sync)
        {
            var cfg = LoadConfig();
            var ch = cfg.Channels.FirstOrDefault(x => x.Id == channelId);
            // If the channel was deleted in the meantime, the mutation is dropped and nothing is
            // saved, so a worker cannot bring back a removed channel.
            if (ch == null) return;
            mutate(ch);
            SaveConfig(cfg);
        }
    }

    /// <summary>
    /// Writes one entry to the capped in-memory log and mirrors it to the operation audit. Text is
    /// cut to 400 characters first.
    /// </summary>
    private static void AppendLog(string direction, string channelId, string from, string text, bool ok, string error = "")
    {
        var entry = new LogEntry
        {
            At = DateTime.UtcNow.ToString("O"),
            Direction = direction,
            ChannelId = channelId,
            From = from ?? "",
            Text = Cut(text, 400),
            Ok = ok,
            Error = error ?? "",
        };
        lock (_log)
        {
            // Trimming happens under the same lock as the add, so readers never see more than
            // LogCap entries.
            _log.Add(entry);
            while (_log.Count > LogCap) _log.RemoveAt(0);
        }
        string agentName = "";
        // Read outside Sync; any failure leaves the name empty, and the actor then falls back to
        // the social form.
        try { agentName = LoadConfig().AgentName ?? ""; } catch { }
        // For example, an outbound entry with agent "desk" gives "agent:desk", an inbound entry
        // from "@ann" gives "social:@ann", and a blank sender gives "social:unknown".
        var actor = direction == "out" && !string.IsNullOrWhiteSpace(agentName)
            ? "agent:" + agentName
            : "social:" + (string.IsNullOrWhiteSpace(from) ? "unknown" : from);
        // The audit detail joins error and text, e.g. "not_allowed: (blocked: not on allow list)".
        // Success is reported as 200 and failure as 502.
        OperationAudit.Record("reception",
            direction == "out" ? "social.responded" : "social.received",
            "channel:" + channelId,
            ok ? "ok" : "error",
            actor,
            string.IsNullOrWhiteSpace(entry.Error)
                ? entry.Text
                : entry.Error + (string.IsNullOrWhiteSpace(entry.Text) ? "" : ": " + entry.Text),
            ok ? 200 : 502,
            0L, 0, 0, "reception");
    }

    /// <summary>
    /// Shortens to n characters plus an ellipsis, e.g. Cut("abcdef", 3) gives "abc…". Null gives
    /// "", and the length counts UTF-16 units.
    /// </summary>
    private static string Cut(string s, int n)
    {
        if (string.IsNullOrEmpty(s)) return s ?? "";
        return s.Length <= n ? s : s[..n] + "…";
    }

    #endregion

    #region Channel worker lifecycle

    private static void StartChannel(ReceptionChannel ch)
    {
        // Stopping first means a restart never leaves two loops polling the same bot. Kinds other
        // than telegram are stopped but never started.
        StopChannel(ch.Id);
        if (!string.Equals(ch.Kind, "telegram", StringComparison.OrdinalIgnoreCase)) return;
        var cts = new CancellationTokenSource();
        // Stored before the task starts, so StopChannel can cancel it at once.
        _workers[ch.Id] = cts;
        // Fire and forget. The loop ends on its own when cancelled, or when the channel is
        // deleted, disabled or loses its token.
        _ = Task.Run(() => TelegramPollLoopAsync(ch.Id, cts.Token));
    }

    private static void StopChannel(string channelId)
    {
        // Removing the entry before cancelling lets a later StartChannel for the same id register
        // a fresh source.
        if (_workers.TryRemove(channelId, out var cts))
        {
            try { cts.Cancel(); } catch { }
        }
    }

    #endregion

    #region HTTP routing

    /// <summary>
    /// Returns false for paths outside the prefix and for unmatched method/path pairs, so other
    /// handlers can try the request.
    /// </summary>
    [KebabPluginDoc("reception", "Reception", "Link a real, multimodal agent to external social channels (Telegram first) as a front desk that receives user messages and can command/inspect other Kebab agents.")]
    [KebabSkillDoc("plugin:reception", "GET", "/api/plugins/reception/state", "Read reception config (secrets redacted), known agent names, and recent inbound/outbound log.")]
    [KebabSkillDoc("plugin:reception", "POST", "/api/plugins/reception/settings", "Enable/disable reception and pick which agent acts as the reception agent.", Body = "{enabled?, agentName?}")]
    [KebabSkillDoc("plugin:reception", "POST", "/api/plugins/reception/channels", "Create or update a channel (id omitted = create). Saving re-validates the bot token via Telegram getMe.", Body = "{id?, kind, displayName?, botToken, allowList?, enabled?}")]
    [KebabSkillDoc("plugin:reception", "DELETE", "/api/plugins/reception/channels/{id}", "Remove a channel and stop its worker.")]
    public static bool TryHandle(KebabHttp.HTTPCtx ctx)
    {
        var path = ctx.Request.LocalPath ?? "";
        if (!path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
        var rest = path[Prefix.Length..];
        var method = ctx.Request.Method ?? "GET";

        if (rest == "state" && method == "GET") return State(ctx);
        if (rest == "settings" && method == "POST") return SaveSettings(ctx);
        if (rest == "channels" && method == "POST") return SaveChannel(ctx);
        // For example, "channels/abc" with DELETE deletes the channel whose id is "abc".
        if (rest.StartsWith("channels/") && method == "DELETE")
            return DeleteChannel(ctx, rest["channels/".Length..]);
        return false;
    }

    /// <summary>
    /// Copies the log under its lock, then builds the payload from that snapshot.
    /// </summary>
    private static bool State(KebabHttp.HTTPCtx ctx)
    {
        var cfg = LoadConfig();
        List<LogEntry> entries;
        // The copy lets the log be read, reversed and counted without holding the lock during
        // serialization.
        lock (_log) entries = new List<LogEntry>(_log);
        var channels = cfg.Channels ?? new List<ReceptionChannel>();
        var auditEntries = OperationAudit.QueryForReception(cfg.AgentName, 100);
        // "connected" counts channels that are enabled and whose status equals "connected"
        // ignoring case. lastActivityAt is the newest entry's time, or "" when the log is empty.
        Json(ctx.Response, 200, new
        {
            ok = true,
            config = RedactedConfig(cfg),
            knownAgents = AgentComposerPlugin.KnownAgentNames(),
            agentStatus = AgentComposerPlugin.LiveAgentStatus(cfg.AgentName),
            counters = new
            {
                enabled = cfg.Enabled,
                channels = channels.Count,
                connected = channels.Count(x => x.Enabled && string.Equals(x.Status, "connected", StringComparison.OrdinalIgnoreCase)),
                lastActivityAt = entries.LastOrDefault()?.At ?? ""
            },
            // Newest first for the UI.
            log = entries.AsEnumerable().Reverse().Take(80),
            // Operation audit entries for the reception agent.
            auditLog = auditEntries,
        });
        return true;
    }

    /// <summary>
    /// Updates the master switch and agent name, then brings the workers in line with the result.
    /// </summary>
    private static bool SaveSettings(KebabHttp.HTTPCtx ctx)
    {
        var body = ParseBody(ctx);
        lock (Sync)
        {
            var cfg = LoadConfig();
            // Changed only when a JSON boolean is present; a missing or non-boolean field leaves
            // the flag as it was.
            if (body.GetPropertyOrDefault("enabled").ValueKind == JsonValueKind.True) cfg.Enabled = true;
            if (body.GetPropertyOrDefault("enabled").ValueKind == JsonValueKind.False) cfg.Enabled = false;
            var name = body.GetPropertyOrDefault("agentName");
            // Any string is accepted, including an empty one that clears the selection.
            if (name.ValueKind == JsonValueKind.String) cfg.AgentName = name.GetString() ?? "";
            SaveConfig(cfg);
            // Reconcile workers with the new enabled state.
            foreach (var ch in cfg.Channels)
            {
                // Channels that are already running are restarted too, since StartChannel always
                // cancels the old loop first.
                if (cfg.Enabled && ch.Enabled) StartChannel(ch);
                else StopChannel(ch.Id);
            }
            Json(ctx.Response, 200, new { ok = true, config = RedactedConfig(cfg) });
        }
        return true;
    }

    /// <summary>
    /// Exposes everything except the token, which is reduced to hasToken.
    /// </summary>
    private static object RedactedChannel(ReceptionChannel ch, HashSet<string> channelsWithInboundMessage) => new
    {
        ch.Id, ch.Kind, ch.DisplayName, ch.Enabled, ch.AllowList, ch.Status, ch.LastError, ch.BotUsername,
        hasToken = !string.IsNullOrWhiteSpace(ch.BotToken),
        // True only when this specific channel has logged at least one
        // successfully delivered inbound message.
        verified = channelsWithInboundMessage.Contains(ch.Id)
    };

    /// <summary>Channel ids that have at least one successfully delivered inbound message in the in-memory log.</summary>
    private static HashSet<string> ChannelsWithInboundMessage()
    {
        // The log is capped and in memory, so verified can become false again after a restart or
        // once 200 newer entries push out the last success.
        lock (_log)
        {
            return _log.Where(x => x.Direction == "in" && x.Ok)
                .Select(x => x.ChannelId)
                .ToHashSet(StringComparer.Ordinal);
        }
    }

    private static object RedactedConfig(ReceptionConfig c)
    {
        // Computed once per payload, not per channel, to avoid re-locking/scanning
        // the in-memory log inside a LINQ projection.
        var verified = ChannelsWithInboundMessage();
        return new
        {
            c.Enabled, c.AgentName,
            channels = c.Channels.Select(ch => RedactedChannel(ch, verified))
        };
    }

    /// <summary>
    /// Creates or updates a channel under Sync, checks the token with getMe outside the lock, then
    /// starts or stops the worker from the freshly stored state.
    /// </summary>
    private static bool SaveChannel(KebabHttp.HTTPCtx ctx)
    {
        var body = ParseBody(ctx);
        var id = body.GetPropertyOrDefault("id").GetStringOrDefault("");
        ReceptionChannel saved;
        lock (Sync)
        {
            var cfg = LoadConfig();
            // A non-blank id that is not found creates a new channel under that same id. A blank
            // id gets a generated one.
            var existing = string.IsNullOrWhiteSpace(id) ? null : cfg.Channels.FirstOrDefault(x => x.Id == id);
            if (existing == null)
            {
                existing = new ReceptionChannel { Id = string.IsNullOrWhiteSpace(id) ? Ids.NewShort() : id };
                cfg.Channels.Add(existing);
            }
            // A missing kind keeps the current kind, and a blank one falls back to "telegram".
            var kind = body.GetPropertyOrDefault("kind").GetStringOrDefault(existing.Kind);
            existing.Kind = string.IsNullOrWhiteSpace(kind) ? "telegram" : kind;
            var dn = body.GetPropertyOrDefault("displayName");
            if (dn.ValueKind == JsonValueKind.String) existing.DisplayName = dn.GetString() ?? "";
            var tok = body.GetPropertyOrDefault("botToken");
            // A blank or missing token keeps the stored one, so the UI can save other fields
            // without sending the secret again.
            if (tok.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(tok.GetString()))
                existing.BotToken = tok.GetString()!;
            if (body.GetPropertyOrDefault("enabled").ValueKind == JsonValueKind.True) existing.Enabled = true;
            if (body.GetPropertyOrDefault("enabled").ValueKind == JsonValueKind.False) existing.Enabled = false;
            var allow = body.GetPropertyOrDefault("allowList");
            // A present array replaces the whole list. Non-string and blank entries are dropped.
            if (allow.ValueKind == JsonValueKind.Array)
                existing.AllowList = allow.EnumerateArray().Select(x => x.GetStringOrDefault("")).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            // A blank display name becomes "Telegram" for telegram channels, otherwise the kind
            // itself.
            if (string.IsNullOrWhiteSpace(existing.DisplayName))
                existing.DisplayName = existing.Kind == "telegram" ? "Telegram" : existing.Kind;
            SaveConfig(cfg);
            saved = existing;
        }

        // Re-validate the token immediately so the UI gets connected/error feedback.
        if (string.Equals(saved.Kind, "telegram", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(saved.BotToken))
        {
            try
            {
                // The network call runs after Sync is released, so other config writers are not
                // blocked while it waits. Its outcome is stored through UpdateChannel.
                var me = TelegramGetMeAsync(saved.BotToken).GetAwaiter().GetResult();
                UpdateChannel(saved.Id, x =>
                {
                    x.BotUsername = me.username;
                    x.Status = "connected";
                    x.LastError = "";
                });
            }
            catch (Exception ex)
            {
                UpdateChannel(saved.Id, x =>
                {
                    x.Status = "error";
                    // The API description or transport message becomes LastError, which the UI
                    // shows.
                    x.LastError = ex.Message;
                });
            }
        }

        // Reloads so the response and the worker start both reflect the status just written. It
        // falls back to the in-memory copy if the channel vanished in the meantime.
        var cfgNow = LoadConfig();
        var after = cfgNow.Channels.FirstOrDefault(x => x.Id == saved.Id) ?? saved;
        // Restarting here also makes a running worker pick up a new token.
        if (cfgNow.Enabled && after.Enabled) StartChannel(after);
        else StopChannel(after.Id);
        Json(ctx.Response, 200, new { ok = true, channel = RedactedChannel(after, ChannelsWithInboundMessage()) });
        return true;
    }

    private static bool DeleteChannel(KebabHttp.HTTPCtx ctx, string id)
    {
        // The worker is stopped before the entry is removed. A removed count of 0 still answers
        // 200, with ok false.
        StopChannel(id);
        lock (Sync)
        {
            var cfg = LoadConfig();
            var removed = cfg.Channels.RemoveAll(x => x.Id == id);
            SaveConfig(cfg);
            Json(ctx.Response, 200, new { ok = removed > 0, removed });
        }
        return true;
    }

    private static JsonElement ParseBody(KebabHttp.HTTPCtx ctx) => KebabHttp.ParseJsonBody(ctx);

    private static void Json(KebabHttp.HTTPResponse res, int status, object payload) =>
        KebabHttp.WriteJson(res, status, payload);

    #endregion

    #region Agent -> social outbound routing

    /// <summary>
    /// Handles assistant replies raised by AgentComposerPlugin. If the agent is the
    /// configured reception agent and a route from an inbound channel message is
    /// known, write the reply back to that external chat.
    /// </summary>
    private static void HandleAssistantReply(string agentName, AgentComposerPlugin.AgentChatMessage message)
    {
        // Errors are swallowed so a failed send cannot break the agent's own turn.
        try
        {
            var cfg = LoadConfig();
            // Only replies from the configured agent are forwarded, and only while reception is
            // enabled.
            if (!cfg.Enabled || !string.Equals(cfg.AgentName ?? "", agentName ?? "", StringComparison.OrdinalIgnoreCase))
                return;
            // No route exists until an inbound message has been delivered to this agent since the
            // process started.
            if (!_lastRoute.TryGetValue(agentName ?? "", out var route)) return;
            var ch = cfg.Channels.FirstOrDefault(c => c.Id == route.ChannelId);
            // A route to a deleted, disabled or tokenless channel is ignored.
            if (ch == null || !ch.Enabled || string.IsNullOrWhiteSpace(ch.BotToken)) return;
            if (!string.Equals(ch.Kind, "telegram", StringComparison.OrdinalIgnoreCase)) return;
            // Not awaited, so the agent's turn does not wait on the network; the send task logs
            // its own outcome.
            _ = TelegramSendReplyAsync(ch, route.ChatId, message);
        }
        catch { /* never let a social send break the agent's own turn */ }
    }

    private static async Task TelegramSendReplyAsync(
        ReceptionChannel channel, string chatId, AgentComposerPlugin.AgentChatMessage message)
    {
        try
        {
            // Only the first image attachment that exists on disk is sent, as a photo with the
            // reply text as caption. Other attachments are not sent.
            var image = message.Attachments?.FirstOrDefault(a =>
                IsImagePath(a) && File.Exists(a.Path));
            if (image != null)
                await TelegramSendPhotoAsync(channel.BotToken, chatId, image.Path, message.Text);
            else if (!string.IsNullOrWhiteSpace(message.Text))
                await TelegramSendMessageAsync(channel.BotToken, chatId, message.Text);
            AppendLog("out", channel.Id, chatId, message.Text, true);
        }
        catch (Exception ex)
        {
            // A failed send is logged as an outbound error with the exception message.
            AppendLog("out", channel.Id, chatId, message.Text, false, ex.Message);
        }
    }

    /// <summary>
    /// An attachment counts as an image when its kind is "image" in any case and it has a path.
    /// </summary>
    private static bool IsImagePath(AgentAttachment? a) =>
        string.Equals(a?.Kind, "image", StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrWhiteSpace(a?.Path);

    #endregion

    #region Telegram Bot API

    /// <summary>
    /// Returns the bot's username and numeric id, or throws with the API's own description so
    /// callers can store it as LastError.
    /// </summary>
    private static async Task<(string username, long id)> TelegramGetMeAsync(string token)
    {
        using var res = await Http.GetAsync($"{TelegramBotApi.BaseUrl}/bot{token}/getMe");
        var body = await res.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(body);
        // A non-success HTTP status or "ok": false both throw. An id that is missing or not a
        // number comes back as 0.
        if (!res.IsSuccessStatusCode || !doc.RootElement.GetPropertyOrDefault("ok").GetBoolOrDefault(false))
            throw new Exception(doc.RootElement.GetPropertyOrDefault("description").GetStringOrDefault("telegram getMe failed"));
        var result = doc.RootElement.GetPropertyOrDefault("result");
        return (result.GetPropertyOrDefault("username").GetStringOrDefault(""), AsLong(result.GetPropertyOrDefault("id"), 0));
    }

    /// <summary>Long-poll getUpdates for one enabled Telegram channel until cancelled.</summary>
    private static async Task TelegramPollLoopAsync(string channelId, CancellationToken ct)
    {
        // Reloads the config each pass, so disabling, deleting or clearing the token ends the loop
        // at the next pass even without cancellation.
        while (!ct.IsCancellationRequested)
        {
            var cfg = LoadConfig();
            var ch = cfg.Channels.FirstOrDefault(x => x.Id == channelId);
            if (ch == null || !ch.Enabled || string.IsNullOrWhiteSpace(ch.BotToken)) return;
            try
            {
                // getMe runs only while the username is unknown, normally once per channel.
                if (string.IsNullOrWhiteSpace(ch.BotUsername))
                {
                    var me = await TelegramGetMeAsync(ch.BotToken);
                    UpdateChannel(channelId, x => { x.BotUsername = me.username; x.Status = "connected"; x.LastError = ""; });
                }
                // For example, with LastUpdateId 100 the request asks for offset 101. The server
                // may hold the request open for up to 25 s.
                var url = $"{TelegramBotApi.BaseUrl}/bot{ch.BotToken}/getUpdates?offset={ch.LastUpdateId + 1}&timeout=25&allowed_updates=%5B%22message%22%5D";
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // Passing ct lets StopChannel abort a long-poll that is in progress.
                using var res = await Http.SendAsync(req, ct);
                var body = await res.Content.ReadAsStringAsync(ct);
                using var doc = JsonDocument.Parse(body);
                if (!doc.RootElement.GetPropertyOrDefault("ok").GetBoolOrDefault(false))
                    throw new Exception(doc.RootElement.GetPropertyOrDefault("description").GetStringOrDefault("telegram getUpdates failed"));
                // Starts at the stored id, so an empty result leaves the offset unchanged.
                var maxUpdateId = ch.LastUpdateId;
                foreach (var update in doc.RootElement.GetPropertyOrDefault("result").EnumerateArray())
                {
                    var updateId = AsLong(update.GetPropertyOrDefault("update_id"), 0);
                    if (updateId > maxUpdateId) maxUpdateId = updateId;
                    // A failing update is logged and skipped. Its id still counts toward
                    // maxUpdateId, so it is not delivered again.
                    try { await HandleTelegramUpdateAsync(channelId, ch, update); }
                    catch (Exception ex) { AppendLog("in", channelId, "", "", false, ex.Message); }
                }
                if (maxUpdateId > ch.LastUpdateId)
                {
                    // The value is copied into a local before the closure that writes it back.
                    var captured = maxUpdateId;
                    UpdateChannel(channelId, x => x.LastUpdateId = captured);
                }
                UpdateChannel(channelId, x => { x.Status = "connected"; x.LastError = ""; });
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                UpdateChannel(channelId, x => { x.Status = "error"; x.LastError = ex.Message; });
                // Back off before retrying so a dead token/network doesn't spin.
                try { await Task.Delay(5000, ct); } catch { break; }
            }
        }
    }

    /// <summary>
    /// ch is the snapshot taken at the start of this poll pass, so allow-list and name edits apply
    /// from the next pass.
    /// </summary>
    private static async Task HandleTelegramUpdateAsync(string channelId, ReceptionChannel ch, JsonElement update)
    {
        var msg = update.GetPropertyOrDefault("message");
        // Updates without a message object are ignored.
        if (msg.ValueKind != JsonValueKind.Object) return;
        var chat = msg.GetPropertyOrDefault("chat");
        var from = msg.GetPropertyOrDefault("from");
        var chatId = AsLong(chat.GetPropertyOrDefault("id"), 0);
        var fromId = AsLong(from.GetPropertyOrDefault("id"), 0);
        var username = from.GetPropertyOrDefault("username").GetStringOrDefault("");
        var firstName = from.GetPropertyOrDefault("first_name").GetStringOrDefault("");
        // For example, username "ann" gives "@ann"; with no username and no first name, the chat
        // id is used.
        var senderLabel = !string.IsNullOrWhiteSpace(username) ? "@" + username
            : string.IsNullOrWhiteSpace(firstName) ? chatId.ToString() : firstName;

        // Ids are compared as decimal strings and the username ignoring case, e.g. an entry "Ann"
        // admits username "ann".
        if (ch.AllowList != null && ch.AllowList.Count > 0)
        {
            var allowed = ch.AllowList.Any(x =>
                x == chatId.ToString() || x == fromId.ToString() ||
                string.Equals(x, username, StringComparison.OrdinalIgnoreCase));
            if (!allowed)
            {
                AppendLog("in", channelId, senderLabel, "(blocked: not on allow list)", false, "not_allowed");
                return;
            }
        }

        var text = msg.GetPropertyOrDefault("text").GetStringOrDefault("");
        // A caption is used when the message has no text, as with media posts.
        if (string.IsNullOrWhiteSpace(text)) text = msg.GetPropertyOrDefault("caption").GetStringOrDefault("");
        var attachments = new List<AgentAttachment>();

        // Photo: payload is an array of sizes; take the largest rendition.
        var photos = msg.GetPropertyOrDefault("photo");
        if (photos.ValueKind == JsonValueKind.Array && photos.GetArrayLength() > 0)
        {
            var photoEl = photos.EnumerateArray().Last();
            var photoFileId = photoEl.GetPropertyOrDefault("file_id").GetStringOrDefault("");
            // A failed lookup returns null and the photo is skipped; download errors throw up to
            // the poll loop's per-update catch.
            var file = await TelegramDownloadFileAsync(ch.BotToken, photoFileId, chatId, "photoFileId.jpg");
            if (file.HasValue) attachments.Add(new AgentAttachment
            {
                Kind = "image", Name = file.Value.name, Path = file.Value.path, MimeType = file.Value.mime
            });
            // The placeholder text keeps a photo-only message from being dropped by the emptiness
            // check below.
            if (string.IsNullOrWhiteSpace(text)) text = "(photo)";
        }

        var voice = msg.GetPropertyOrDefault("voice");
        if (voice.ValueKind == JsonValueKind.Object)
        {
            var fileId = voice.GetPropertyOrDefault("file_id").GetStringOrDefault("");
            // The sender's declared mime type replaces the one guessed from the file name.
            var mime = voice.GetPropertyOrDefault("mime_type").GetStringOrDefault("audio/ogg");
            var file = await TelegramDownloadFileAsync(ch.BotToken, fileId, chatId, "voice.ogg");
            if (file.HasValue) attachments.Add(new AgentAttachment
            {
                Kind = "file", Name = file.Value.name, Path = file.Value.path, MimeType = mime
            });
            if (string.IsNullOrWhiteSpace(text)) text = "(voice message — audio file attached; transcribe it if you need the words)";
        }

        var document = msg.GetPropertyOrDefault("document");
        if (document.ValueKind == JsonValueKind.Object)
        {
            var fileId = document.GetPropertyOrDefault("file_id").GetStringOrDefault("");
            var fileName = document.GetPropertyOrDefault("file_name").GetStringOrDefault("file");
            var docMime = document.GetPropertyOrDefault("mime_type").GetStringOrDefault("");
            var file = await TelegramDownloadFileAsync(ch.BotToken, fileId, chatId, fileName);
            if (file.HasValue) attachments.Add(new AgentAttachment
            {
                Kind = "file", Name = file.Value.name, Path = file.Value.path, MimeType = docMime
            });
            // The document's file name stands in when there is no text or caption.
            if (string.IsNullOrWhiteSpace(text)) text = "(file: " + fileName + ")";
        }

        // A message with neither text nor a saved attachment is dropped without a log entry.
        if (string.IsNullOrWhiteSpace(text) && attachments.Count == 0) return;

        var cfg = LoadConfig();
        if (!cfg.Enabled || string.IsNullOrWhiteSpace(cfg.AgentName))
        {
            // The update still counts as handled, so it will not be polled again once reception is
            // enabled.
            AppendLog("in", channelId, senderLabel, text, false, "reception disabled or no agent selected");
            return;
        }

        // Set before delivery and keyed only by agent name, so the latest inbound chat wins. If
        // two chats write in turn, replies go to the one that wrote last.
        _lastRoute[cfg.AgentName] = (channelId, chatId.ToString());
        var hint =
            $"You are Reception — the human-facing front desk for this Kebab instance. " +
            $"This message arrived from {ch.DisplayName} ({senderLabel}), not from the local operator. " +
            $"Reply here (via the reply endpoint below) to respond to them. " +
            $"You can inspect and command every other agent in this Kebab instance using the Kebab " +
            $"skills API linked below (agent-composer talk/broadcast/launch, task center, terminals) — " +
            $"use it to carry out what they ask.";
        // The hint goes with the message so the agent knows the sender is outside and what it may
        // do for them.
        AgentComposerPlugin.DeliverChannelMessageToAgent(
            cfg.AgentName, senderLabel, hint, text, attachments, "reception", "channel-message:" + channelId);
        // A separate audit entry records the handoff to the agent with up to 600 characters of the
        // text.
        OperationAudit.Record("reception", "kebab.delegate",
            "agent:" + cfg.AgentName, "ok", "social:" + senderLabel,
            Cut(text, 600), 200, 0L, 0, 0, "reception");
        AppendLog("in", channelId, senderLabel, text, true);
    }

    /// <summary>Download a Telegram file (photo/voice/document) into reception-attachments.</summary>
    private static async Task<(string path, string name, string mime)?> TelegramDownloadFileAsync(
        string token, string? fileId, long chatId, string fallbackName)
    {
        // Returns null for a blank id, an "ok": false lookup or a missing file_path. HTTP failures
        // throw to the caller.
        if (string.IsNullOrWhiteSpace(fileId)) return null;
        using var info = await Http.GetAsync($"{TelegramBotApi.BaseUrl}/bot{token}/getFile?file_id={Uri.EscapeDataString(fileId)}");
        var infoBody = await info.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(infoBody);
        if (!doc.RootElement.GetPropertyOrDefault("ok").GetBoolOrDefault(false)) return null;
        var filePath = doc.RootElement.GetPropertyOrDefault("result").GetPropertyOrDefault("file_path").GetStringOrDefault("");
        if (string.IsNullOrWhiteSpace(filePath)) return null;
        var ext = Path.GetExtension(filePath);
        // The server path's name wins when it has an extension, e.g. "photos/file_3.jpg" gives
        // "file_3.jpg". Otherwise the caller's fallback name is used.
        var name = string.IsNullOrWhiteSpace(ext) ? fallbackName : Path.GetFileName(filePath);
        var dir = Path.Combine(_attachmentsDir, chatId.ToString());
        Directory.CreateDirectory(dir);
        // A UTC timestamp to the millisecond is prefixed so repeated names in one chat folder do
        // not overwrite each other.
        var safeName = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{SafeFileName(name)}";
        var localPath = Path.Combine(dir, safeName);
        var bytes = await Http.GetByteArrayAsync($"{TelegramBotApi.BaseUrl}/file/bot{token}/{filePath}");
        await File.WriteAllBytesAsync(localPath, bytes);
        // The mime type is guessed from the name; the voice handler replaces it with the sender's
        // type.
        return (localPath, name, GuessMime(name));
    }

    private static async Task TelegramSendMessageAsync(string token, string chatId, string text)
    {
        // The chat id is sent as a string, as stored in the route.
        var json = JsonSerializer.Serialize(new { chat_id = chatId, text });
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var res = await Http.PostAsync($"{TelegramBotApi.BaseUrl}/bot{token}/sendMessage", content);
        if (!res.IsSuccessStatusCode)
            throw new Exception($"telegram sendMessage {(int)res.StatusCode}: {await res.Content.ReadAsStringAsync()}");
    }

    /// <summary>
    /// Uploads the local file as multipart form data, with the caption added only when it is
    /// non-blank.
    /// </summary>
    private static async Task TelegramSendPhotoAsync(string token, string chatId, string localPath, string caption)
    {
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(chatId), "chat_id");
        if (!string.IsNullOrWhiteSpace(caption)) form.Add(new StringContent(caption), "caption");
        var bytes = await File.ReadAllBytesAsync(localPath);
        var part = new ByteArrayContent(bytes);
        part.Headers.ContentType = new MediaTypeHeaderValue(GuessMime(localPath));
        form.Add(part, "photo", Path.GetFileName(localPath));
        using var res = await Http.PostAsync($"{TelegramBotApi.BaseUrl}/bot{token}/sendPhoto", form);
        if (!res.IsSuccessStatusCode)
            throw new Exception($"telegram sendPhoto {(int)res.StatusCode}: {await res.Content.ReadAsStringAsync()}");
    }

    #endregion

    #region helpers

    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Characters not allowed in file names become '_', e.g. "a/b.txt" gives "a_b.txt". The
        // result is trimmed.
        var sanitized = new string((name ?? "file").Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        // A null name, or one that is blank after cleanup, becomes "file".
        return string.IsNullOrWhiteSpace(sanitized) ? "file" : sanitized;
    }

    private static string GuessMime(string name)
    {
        // The extension is lowercased, so ".PNG" gives "image/png". Unknown or missing extensions
        // give "application/octet-stream".
        return Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".ogg" => "audio/ogg",
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".pdf" => "application/pdf",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// A non-number or a value outside the long range returns the fallback, e.g. the JSON string
    /// "5" yields the fallback.
    /// </summary>
    private static long AsLong(JsonElement el, long fallback) =>
        el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var n) ? n : fallback;

    #endregion
}
