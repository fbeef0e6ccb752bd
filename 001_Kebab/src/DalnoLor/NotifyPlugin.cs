// Notifications: tell the human owner that something they asked for has finished.
// Channels:
//   popup     – native window with its own actions and URL opener. It is a channel beside
//               dashboard/tray/Telegram, not a tray-only thing.
//   dashboard – every notification lands in a ring buffer; the dashboard polls /poll and
//               shows a live notification card.
//   tray      – toolbar balloon tip through KebabTray.Balloon
//   telegram  – optional, reuse of the Telegram Bot API
//   webhook   – optional POST of the raw notification to any URL

using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Kebab.Shared.Json;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.IO;
using System.Threading.Tasks;

namespace Kebab.DalnoLor;

internal static class NotifyPlugin
{
    /// <summary>
    /// Routes are matched against this prefix ignoring case; the remainder is trimmed of slashes,
    /// so "/api/plugins/notify/send/" and ".../send" both reach the send branch.
    /// </summary>
    private const string Prefix = "/api/plugins/notify/";
    /// <summary>
    /// In-memory window that /poll and /state read. Five history pages of 100 rows fill it exactly
    /// at start-up, and Record drops index 0 whenever a new item pushes the count past this.
    /// </summary>
    private const int RingCapacity = 500;

    /// <summary>
    /// One notification as it is serialized to the dashboard, the webhook and the history store;
    /// the JSON names below are the wire format those readers depend on.
    /// </summary>
    public sealed class Item
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")] public long Id { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("at")] public string At { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("source")] public string Source { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("issuer")] public string Issuer { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("title")] public string Title { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("body")] public string Body { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("level")] public string Level { get; set; } = "info";
        /// <summary>
        /// Since and the state route only return items whose Kind is "notification", so other kinds
        /// kept in the ring stay out of the dashboard feed.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("kind")] public string Kind { get; set; } = "notification";
        [System.Text.Json.Serialization.JsonPropertyName("trigger")] public string Trigger { get; set; } = "Explicit notification request";
        /// <summary>
        /// Per-channel outcome ("ok", "off", "off (request)" or a failure text) filled in by Send
        /// just before the item is recorded.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("channels")] public Dictionary<string, string> Channels { get; set; } = new();
        [System.Text.Json.Serialization.JsonPropertyName("url")] public string Url { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("actions")]
        public List<KebabNotificationAction> Actions { get; set; } = [];
    }

    /// <summary>
    /// Settings persisted under the "notify" plugin key; Send reloads them on every call, so a
    /// saved change takes effect on the next notification without a restart.
    /// </summary>
    public sealed class Config
    {
        [System.Text.Json.Serialization.JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
        [System.Text.Json.Serialization.JsonPropertyName("popup")] public bool Popup { get; set; } = true;
        [System.Text.Json.Serialization.JsonPropertyName("dashboard")] public bool Dashboard { get; set; } = true;
        [System.Text.Json.Serialization.JsonPropertyName("tray")] public bool Tray { get; set; } = true;
        [System.Text.Json.Serialization.JsonPropertyName("telegram")] public bool Telegram { get; set; } = false;
        [System.Text.Json.Serialization.JsonPropertyName("botToken")] public string BotToken { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("chatId")] public string ChatId { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("webhook")] public bool Webhook { get; set; } = false;
        [System.Text.Json.Serialization.JsonPropertyName("webhookUrl")] public string WebhookUrl { get; set; } = "";
        /// <summary>
        /// Number of rows the history store keeps. The settings route rejects values outside
        /// 100..1,000,000, and Init clamps a stored value into the same range.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("maxEvents")] public int MaxEvents { get; set; } = 10000;
    }

    /// <summary>
    /// Stays null until Init runs; Record and clear use null-conditional calls, so sends before
    /// Init still reach the ring.
    /// </summary>
    private static NotificationHistoryStore? History;

    private static Config LoadConfig() => PluginConfig.Load<Config>("notify");
    private static void SaveConfig(Config c) => PluginConfig.Save("notify", c, true);

    /// <summary>
    /// Shape returned by the state and settings routes: the bot token is reduced to a hasBotToken
    /// flag, and every other field is echoed as stored.
    /// </summary>
    private static object RedactedConfig(Config c) => new
    {
        enabled = c.Enabled,
        popup = c.Popup,
        dashboard = c.Dashboard,
        tray = c.Tray,
        telegram = c.Telegram,
        hasBotToken = !string.IsNullOrWhiteSpace(c.BotToken),
        chatId = c.ChatId,
        webhook = c.Webhook,
        webhookUrl = c.WebhookUrl,
        maxEvents = c.MaxEvents,
    };

    /// <summary>
    /// Sets up the log path, the SQLite history and the ring; it must run before the history route,
    /// which dereferences History without a null check.
    /// </summary>
    public static void Init(string dataDir)
    {
        // Replay the previous-session log so the dashboard shows what happened while it
        // was closed. Bounded read: the last 8 MB is plenty for 500 entries.
        try
        {
            if (!string.IsNullOrWhiteSpace(dataDir))
            {
                // Creating the folder first lets the log path and the SQLite file beside it be
                // opened even on a first run.
                Directory.CreateDirectory(dataDir);
                _logPath = Path.Combine(dataDir, "notifications.jsonl");
                if (File.Exists(_logPath))
                {
                    using var fs = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // Only the last 8 MB are read. After seeking into the middle of the file, the
                    // first line read is a partial record, so it is thrown away.
                    bool cut = fs.Length > 8 * 1024 * 1024;
                    if (cut) fs.Seek(-8 * 1024 * 1024, SeekOrigin.End);
                    using var sr = new StreamReader(fs, Encoding.UTF8);
                    if (cut) sr.ReadLine(); // first line is probably mid-record
                    for (string? line; (line = sr.ReadLine()) != null;)
                    {
                        try
                        {
                            var item = JsonSerializer.Deserialize<Item>(line);
                            if (item == null) continue;
                            // Ids are forced upward so they keep rising even if the log holds
                            // duplicates or out-of-order ids. For example, with _nextId 7, a line
                            // with id 3 becomes 7 and the next id becomes 8.
                            item.Id = Math.Max(_nextId, item.Id);
                            _nextId = item.Id + 1;
                            // Old agent entries stored no channel outcomes, so they get an
                            // explanatory trigger text instead of the default "Explicit
                            // notification request".
                            if (item.Channels.Count == 0 && item.Source.StartsWith("agent:"))
                                item.Trigger = "Legacy agent watcher: any auxiliary state change triggered attention (including drafts). Delivery outcomes were not recorded.";
                            Ring.Add(item);
                            // Keeps the replay at most RingCapacity entries by dropping the oldest
                            // as each line is added.
                            if (Ring.Count > RingCapacity) Ring.RemoveAt(0);
                        }
                        catch (System.Text.Json.JsonException) { /* partial last line, skip */ }
                    }
                }
            }
        }
        catch { _logPath = ""; }
        lock (Gate)
        {
            // The stored maxEvents is clamped here because a hand-edited config could hold any
            // integer; for example 50 becomes 100.
            HistoryCapacity = Math.Clamp(LoadConfig().MaxEvents, 100, 1_000_000);
            History = new NotificationHistoryStore(Path.Combine(dataDir, "notifications.sqlite"));
            // The history store is given the JSONL path and the capacity, and its return value
            // becomes the next id to hand out.
            _nextId = History.Initialize(Path.Combine(dataDir, "notifications.jsonl"), HistoryCapacity);
            // Whatever the JSONL replay put in the ring is replaced by rows read back from the
            // history store.
            Ring.Clear();
            // The first page is read with before = 0, and its returned snapshot cursor is reused
            // for pages 2–5, so rows added meanwhile do not shift the later pages.
            var loaded = History.Read(1, 100, "", "", 0);
            Ring.AddRange(loaded.items);
            // At most 5 pages of 100 are read, which equals RingCapacity.
            for (int page = 2; page <= Math.Min(5, loaded.pageCount); page++)
                Ring.AddRange(History.Read(page, 100, "", "", loaded.before).items);
            // The history route is documented as newest first. Reversing puts the oldest row at
            // index 0, the end Record trims, and leaves the newest at the tail, where Record
            // appends.
            Ring.Reverse();
        }
    }

    /// Deliver a notification through every enabled channel. Returns per-channel outcome
    /// ("ok", "off", or the failure reason).
    public static (Item item, Dictionary<string, string> channels) Send(
        string source, string title, string body, string level = "info",
        string url = "", IReadOnlyList<KebabNotificationAction>? actions = null,
        bool allowPopup = true, string trigger = "Explicit notification request")
    {
        // Config is read per call, so toggling a channel in settings affects the very next send.
        var c = LoadConfig();
        // Explicit actions win over the single url. The first surviving action's URL becomes
        // item.Url, or "" if none survive.
        var normalizedActions = NormalizeActions(actions, url);
        var item = new Item
        {
            At = DateTime.UtcNow.ToString("O"),
            Source = Clip(string.IsNullOrWhiteSpace(source) ? "kebab" : source, 120),
            Title = Clip(title, 200),
            Body = Clip(body, 8000),
            Level = NormalizeLevel(level),
            Url = normalizedActions.FirstOrDefault()?.Url ?? "",
            Actions = normalizedActions,
            Trigger = trigger,
        };
        // Every channel starts as "". Any channel not touched below is turned into "off" before
        // recording.
        var channels = new Dictionary<string, string>
        {
            ["popup"] = "",
            ["dashboard"] = "",
            ["tray"] = "",
            ["telegram"] = "",
            ["webhook"] = "",
        };
        // When disabled, the item is still recorded in history. Its dashboard outcome is not "ok",
        // though, so Since never returns it to /poll. The other channels keep their empty value on
        // this path.
        if (!c.Enabled)
        {
            channels["dashboard"] = "notifications are disabled";
            item.Channels = channels;
            Record(item);
            return (item, channels);
        }
        // Dashboard delivery is just this outcome label: Since only serves items whose dashboard
        // entry is "ok", so "off" hides the item from polling but not from history.
        channels["dashboard"] = c.Dashboard ? "ok" : "off";
        // allowPopup carries the caller's popup:false; it suppresses only the native window, which
        // is reported as "off (request)" while the setting itself stays on.
        if (c.Popup && allowPopup)
        {
            var popup = KebabNotificationPopup.Enqueue(new KebabNotificationPopupRequest
            {
                Title = item.Title,
                Body = item.Body,
                Source = item.Source,
                Level = item.Level,
                Actions = item.Actions,
            });
            // The popup queue result gives ok plus an error text; that text becomes this channel's
            // outcome on failure.
            channels["popup"] = popup.ok ? "ok" : popup.error;
        }
        else channels["popup"] = c.Popup ? "off (request)" : "off";
        if (c.Tray)
        {
            // Tray and popup each report their own failure text, so one failing channel never
            // blocks the others.
            var (ok, err) = KebabTray.Balloon(item.Title, item.Body);
            channels["tray"] = ok ? "ok" : err;
        }
        if (c.Telegram)
        {
            // The direct notify channel deliberately remains self-contained so a user
            // who enables it once gets Telegram on a machine that may have no watchers.
            // If its own settings are blank and overseer-notify already owns the
            // credentials on this machine, reuse those identical values instead of
            // making the owner paste the same constants into a second plugin.
            var (token, chatId, telegramSource) = TelegramCredentials(c);
            // Both a token and a chat id are needed from the same source; when neither source has
            // both, this fixed reason is reported rather than a network error.
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(chatId))
                channels["telegram"] = "bot token and chat id are required";
            else try
            {
                // The Telegram call blocks the request thread until it returns. Any HTTP failure
                // surfaces as an exception whose message is shortened to 180 characters for the
                // outcome.
                TelegramSendAsync(token, chatId, TelegramText(item)).GetAwaiter().GetResult();
                // The "ok (overseer-notify …)" form still counts as delivered, because Delivered
                // also accepts values starting with "ok ".
                channels["telegram"] = telegramSource == "notify" ? "ok" : "ok (overseer-notify credentials)";
            }
            catch (Exception ex) { channels["telegram"] = Short(ex.Message); }
        }
        if (c.Webhook)
        {
            if (string.IsNullOrWhiteSpace(c.WebhookUrl)) channels["webhook"] = "webhook url is required";
            else try
            {
                // The item is serialized before Record assigns its Id and before Channels is
                // filled, so the webhook body carries id 0 and an empty channels map.
                using var content = new StringContent(JsonSerializer.Serialize(item), Encoding.UTF8, "application/json");
                var resp = Http.PostAsync(c.WebhookUrl, content).GetAwaiter().GetResult();
                // A non-2xx reply is reported as its status code, e.g. "HTTP 404"; transport
                // errors and the 15-second client timeout land in the catch.
                channels["webhook"] = resp.IsSuccessStatusCode ? "ok" : $"HTTP {(int)resp.StatusCode}";
            }
            catch (Exception ex) { channels["webhook"] = Short(ex.Message); }
        }
        // For example, with only tray enabled and working, this yields popup "ok" or "off",
        // dashboard "ok", tray "ok", telegram "off", webhook "off".
        item.Channels = channels.ToDictionary(kv => kv.Key, kv => string.IsNullOrEmpty(kv.Value) ? "off" : kv.Value);
        Record(item);
        return (item, item.Channels);
    }

    /// <summary>
    /// Single place that assigns ids. Holding Gate keeps _nextId, the history insert and the ring
    /// append in the same order, so ring ids rise with position.
    /// </summary>
    internal static void Record(Item item)
    {
        lock (Gate)
        {
            item.Id = _nextId++;
            // Passing the capacity on every add lets the store keep at most HistoryCapacity rows,
            // even right after settings change it.
            History?.Add(item, HistoryCapacity);
            Ring.Add(item);
            while (Ring.Count > RingCapacity) Ring.RemoveAt(0);
        }
    }

    /// <summary>
    /// Returns the token, chat id and a source tag. The tag decides whether Send's success text
    /// mentions the borrowed overseer-notify credentials.
    /// </summary>
    private static (string token, string chatId, string source) TelegramCredentials(Config c)
    {
        // Notify's own values are used only when both fields are filled; one filled field alone
        // falls through to overseer-notify.
        if (!string.IsNullOrWhiteSpace(c.BotToken) && !string.IsNullOrWhiteSpace(c.ChatId))
            return (c.BotToken, c.ChatId, "notify");
        // Only the two Telegram fields are read from the overseer-notify settings, through the
        // small private class below.
        var overseer = PluginConfig.Load<OverseerNotifyConfig>("overseer-notify");
        if (!string.IsNullOrWhiteSpace(overseer.BotToken) && !string.IsNullOrWhiteSpace(overseer.ChatId))
            return (overseer.BotToken, overseer.ChatId, "overseer-notify");
        // Preserve notify's former missing-credential reason even when the shared
        // plugin is absent or still unconfigured.
        return (c.BotToken, c.ChatId, "notify");
    }

    /// <summary>
    /// Minimal view of the overseer-notify settings; any other properties there are ignored when
    /// loading.
    /// </summary>
    private sealed class OverseerNotifyConfig
    {
        [System.Text.Json.Serialization.JsonPropertyName("botToken")] public string BotToken { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("chatId")] public string ChatId { get; set; } = "";
    }

    private static string TelegramText(Item item)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(item.Title)) sb.Append(LevelMark(item.Level)).Append(' ').Append(item.Title).Append('\n');
        if (!string.IsNullOrWhiteSpace(item.Body)) sb.Append(item.Body).Append('\n');
        // Each action becomes a "label: url" line, since a plain Telegram message has no buttons
        // here. A blank label prints as "Open".
        foreach (var action in item.Actions ?? [])
            sb.Append(string.IsNullOrWhiteSpace(action.Label) ? "Open" : action.Label)
               .Append(": ").Append(action.Url).Append('\n');
        // The source line is always added, so even a title-less, body-less item produces some
        // text.
        sb.Append("— ").Append(item.Source);
        return sb.ToString();
    }

    /// <summary>
    /// Posts the text to the Bot API sendMessage method, with the token in the URL path. Any
    /// non-success status throws, and Send turns that into the channel outcome.
    /// </summary>
    private static async Task TelegramSendAsync(string token, string chatId, string text)
    {
        var json = JsonSerializer.Serialize(new { chat_id = chatId, text });
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var resp = await Http.PostAsync($"{TelegramBotApi.BaseUrl}/bot{token}/sendMessage", content);
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"telegram sendMessage {(int)resp.StatusCode}: {Short(await resp.Content.ReadAsStringAsync())}");
    }

    private static void AppendLog(Item item)
    {
        // An empty path means Init found no data directory, or the replay failed; in that case
        // logging does nothing.
        if (string.IsNullOrEmpty(_logPath)) return;
        // Write failures are swallowed, so logging can never fail a notification.
        try { File.AppendAllText(_logPath, JsonSerializer.Serialize(item) + Environment.NewLine, Encoding.UTF8); }
        catch { }
    }

    /// <summary>
    /// Maps synonyms onto four levels, ignoring case and surrounding spaces: "Success" → "ok",
    /// "warning" → "warn", "failed" → "error". Null, empty or unknown values → "info".
    /// </summary>
    private static string NormalizeLevel(string level) => (level ?? "").Trim().ToLowerInvariant() switch
    {
        "ok" or "success" or "done" => "ok",
        "warning" or "warn" => "warn",
        "fail" or "error" or "failed" => "error",
        _ => "info",
    };

    /// <summary>
    /// Prefix used in Telegram text. It expects the normalized level values produced by
    /// NormalizeLevel.
    /// </summary>
    private static string LevelMark(string level) => level switch
    {
        "ok" => "[OK]",
        "warn" => "[WARN]",
        "error" => "[ERROR]",
        _ => "[INFO]",
    };

    /// <summary>
    /// One-line error summary: newlines become spaces, and anything over 180 characters is cut to
    /// 180 plus "…" (181 in all).
    /// </summary>
    private static string Short(string s)
    {
        s = (s ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();
        return s.Length <= 180 ? s : s.Substring(0, 180) + "…";
    }

    /// <summary>
    /// Trims, then cuts to exactly max characters including the ellipsis. For example,
    /// Clip("abcdef", 4) gives "abc…". A null value becomes "". Callers pass max ≥ 80, so max - 1
    /// is never negative.
    /// </summary>
    private static string Clip(string value, int max)
    {
        value = (value ?? "").Trim();
        return value.Length <= max ? value : value.Substring(0, max - 1) + "…";
    }

    /// <summary>
    /// Shared by Send and TryParseActions. The result holds at most 4 actions with supported URLs,
    /// labels defaulted to "Open" and clipped to 80, and trimmed URLs.
    /// </summary>
    internal static List<KebabNotificationAction> NormalizeActions(
        IReadOnlyList<KebabNotificationAction>? actions, string legacyUrl = "")
    {
        // A non-empty action list wins. Otherwise a non-blank legacy url becomes one "Open"
        // action, and otherwise the list is empty.
        var candidates = actions is { Count: > 0 }
            ? actions
            : string.IsNullOrWhiteSpace(legacyUrl)
                ? []
                : [new KebabNotificationAction { Label = "Open", Url = legacyUrl }];
        // Unsupported URLs are dropped before the limit of 4 is applied, so a fifth valid action
        // can move up to replace an invalid earlier one.
        return candidates
            .Where(a => a is not null && KebabNotificationPopup.IsSupportedActionUrl(a.Url))
            .Take(4)
            .Select(a => new KebabNotificationAction
            {
                Label = Clip(string.IsNullOrWhiteSpace(a.Label) ? "Open" : a.Label, 80),
                Url = a.Url.Trim(),
            })
            .ToList();
    }

    /// <summary>
    /// Returns ring items newer than the cursor, oldest first. For example, with ids 11–40 held,
    /// since=10 and limit=20 give ids 11–30. The poll route then reports 30 as the next cursor.
    /// </summary>
    private static IReadOnlyList<Item> Since(long since, int limit)
    {
        lock (Gate) return Ring.Where(x => x.Id > since && x.Kind == "notification"
            && (!x.Channels.TryGetValue("dashboard", out var delivered) || delivered == "ok")).Take(Math.Clamp(limit, 1, RingCapacity)).ToList();
    }

    /// <summary>
    /// The last id handed out. A client that polls with this value receives only notifications
    /// recorded afterwards.
    /// </summary>
    private static long Cursor() { lock (Gate) return _nextId - 1; }

    /// <summary>
    /// Strict validation for HTTP input; it returns a message on the first problem instead of
    /// silently dropping bad actions the way NormalizeActions does.
    /// </summary>
    internal static bool TryParseActions(
        JsonElement body, out List<KebabNotificationAction> actions, out string error)
    {
        actions = [];
        error = "";
        var legacyUrl = "";
        var rawUrl = JsonHelper.GetPropertyOrDefault(body, "url");
        // A string url is trimmed. Any other JSON type except absent or null is rejected.
        if (rawUrl.ValueKind == JsonValueKind.String) legacyUrl = (rawUrl.GetString() ?? "").Trim();
        else if (rawUrl.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
        {
            error = "url must be a string"; return false;
        }
        // The url is checked even when actions are also given, although NormalizeActions then
        // ignores it in favour of the actions.
        if (legacyUrl.Length > 0 && !KebabNotificationPopup.IsSupportedActionUrl(legacyUrl))
        {
            error = "url must be an http(s) URL or a single-slash kebab path"; return false;
        }

        var rawActions = JsonHelper.GetPropertyOrDefault(body, "actions");
        if (rawActions.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
        {
            if (rawActions.ValueKind != JsonValueKind.Array)
            {
                error = "actions must be an array"; return false;
            }
            // More than 4 actions is an error here, whereas NormalizeActions would just keep the
            // first 4.
            if (rawActions.GetArrayLength() > 4)
            {
                error = "at most 4 actions are allowed"; return false;
            }
            foreach (var raw in rawActions.EnumerateArray())
            {
                if (raw.ValueKind != JsonValueKind.Object)
                {
                    error = "each action must be an object with label and url"; return false;
                }
                var rawActionUrl = JsonHelper.GetPropertyOrDefault(raw, "url");
                // A missing or non-string action url becomes "" and then fails the supported-URL
                // check with the per-action message.
                var actionUrl = rawActionUrl.ValueKind == JsonValueKind.String ? (rawActionUrl.GetString() ?? "").Trim() : "";
                if (!KebabNotificationPopup.IsSupportedActionUrl(actionUrl))
                {
                    error = "each action url must be an http(s) URL or a single-slash kebab path"; return false;
                }
                var rawLabel = JsonHelper.GetPropertyOrDefault(raw, "label");
                if (rawLabel.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null) && rawLabel.ValueKind != JsonValueKind.String)
                {
                    error = "each action label must be a string"; return false;
                }
                // An absent or null label defaults to "Open". A blank string label is also
                // replaced with "Open" on the next lines.
                var label = rawLabel.ValueKind == JsonValueKind.String ? rawLabel.GetString() : "Open";
                actions.Add(new KebabNotificationAction
                {
                    Label = Clip(string.IsNullOrWhiteSpace(label) ? "Open" : label, 80),
                    Url = actionUrl,
                });
            }
        }
        // Running the shared normalizer applies the same limits as Send and folds in the legacy
        // url when no actions were given.
        actions = NormalizeActions(actions, legacyUrl);
        return true;
    }

    // ---------- routes ----------

    [KebabPluginDoc("notify", "Notifications",
        "Notify the human owner: actionable popup, dashboard card, Windows tray balloon, Telegram, webhook. Call /send when you finish a job so the owner knows without watching the terminal.")]
    [KebabSkillDoc("plugin:notify", "POST", "/api/plugins/notify/send",
        "Pop up information for the owner and send it over every enabled channel. Use this when you finish a job, need a decision, or have an interactive result to open.",
        Body = "{title, body?, source?, level?, popup?, url?, actions?: [{label,url}]} — up to 4 http(s) or relative kebab webpage actions; url is the backward-compatible one-action shorthand; popup:false suppresses only the native window for this call.",
        Notes = "Returns per-channel outcomes in `channels`: \"ok\", \"off\", or the reason it failed. Never assume delivery from ok=true alone.")]
    [KebabSkillDoc("plugin:notify", "GET", "/api/plugins/notify/poll",
        "Read notifications newer than a cursor.",
        Body = "query: ?since=<id>&limit=<n>")]
    [KebabSkillDoc("plugin:notify", "GET", "/api/plugins/notify/state",
        "Read notification settings (bot token redacted) plus recent notifications.")]
    [KebabSkillDoc("plugin:notify", "GET", "/api/plugins/notify/history",
        "Read SQLite event history, newest first: page (1-based), pageSize (max 100), types (comma-separated hook,event,notification,warn,error), q, before (snapshot cursor). Default retention 10000; settings.maxEvents controls retention.")]
    [KebabSkillDoc("plugin:notify", "POST", "/api/plugins/notify/settings",
        "Update notification settings.",
        Body = "{enabled?, popup?, dashboard?, tray?, telegram?, botToken?, chatId?, webhook?, webhookUrl?, maxEvents?:100..1000000}")]
    [KebabSkillDoc("plugin:notify", "POST", "/api/plugins/notify/test",
        "Send a test notification through every enabled channel and report each outcome.")]
    [KebabSkillDoc("plugin:notify", "POST", "/api/plugins/notify/clear",
        "Drop the dashboard notification history.")]
    public static bool TryHandle(KebabHttp.HTTPCtx ctx)
    {
        // Returns false for anything outside the prefix, and for an unknown sub-path or method, so
        // the caller can try other handlers.
        var path = ctx.Request.LocalPath ?? "";
        if (!path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
        var sub = path.Substring(Prefix.Length).Trim('/');
        var method = ctx.Request.Method ?? "GET";

        if (sub == "history" && method == "GET")
        {
            NotificationHistoryStore.Page q;
            // Page is clamped to at least 1 and pageSize to 1..100. "before" is the snapshot
            // cursor from a previous response; 0 starts a new snapshot.
            lock (Gate) q = History!.Read((int)Math.Clamp(LongQuery(ctx, "page", 1), 1, int.MaxValue),
                (int)Math.Clamp(LongQuery(ctx, "pageSize", 100), 1, 100), TextQuery(ctx, "types"), TextQuery(ctx, "q"), LongQuery(ctx, "before", 0));
            // maxEvents reports the retention currently in force, which is the value in memory
            // rather than a fresh read of the config.
            KebabHttp.WriteJson(ctx.Response, 200, new
            {
                success = true, items = q.items, total = q.total, page = q.page, pageSize = q.pageSize,
                pageCount = q.pageCount, before = q.before, maxEvents = HistoryCapacity,
                storage = "sqlite", dbPath = History!.Path,
            });
            return true;
        }
        if (sub == "state" && method == "GET")
        {
            List<Item> recent;
            // The latest 50 notification-kind items, newest first. Unlike /poll, no
            // dashboard-outcome filter is applied here.
            lock (Gate) recent = Ring.Where(x => x.Kind == "notification").TakeLast(50).Reverse().ToList();
            KebabHttp.WriteJson(ctx.Response, 200, new
            {
                success = true,
                settings = RedactedConfig(LoadConfig()),
                platform = OperatingSystem.IsWindows() ? "windows" : "other",
                popup = KebabNotificationPopup.StatusSnapshot(),
                tray = KebabTray.StatusSnapshot(),
                cursor = Cursor(),
                recent,
            });
            return true;
        }
        if (sub == "poll" && method == "GET")
        {
            long since = LongQuery(ctx, "since", 0);
            // The limit is clamped later by Since, so oversized or negative values are tolerated
            // here.
            int limit = (int)LongQuery(ctx, "limit", 20);
            var items = Since(since, limit);
            KebabHttp.WriteJson(ctx.Response, 200, new
            {
                success = true,
                cursor = items.Count > 0 ? items[^1].Id : Cursor(),
                items,
            });
            return true;
        }
        if (sub == "settings" && method == "POST")
        {
            var body = KebabHttp.ParseJsonBody(ctx);
            var c = LoadConfig();
            var ev = JsonHelper.GetPropertyOrDefault(body, "maxEvents");
            // maxEvents is checked before any other field is applied, so an invalid value returns
            // 400 without saving anything.
            if (ev.ValueKind != JsonValueKind.Undefined)
            {
                // Non-integers such as 150.5, and values outside 100..1,000,000, fail here.
                if (ev.ValueKind != JsonValueKind.Number || !ev.TryGetInt32(out int n) || n < 100 || n > 1_000_000)
                { KebabHttp.WriteJson(ctx.Response, 400, new { success = false, error = "maxEvents must be an integer from 100 to 1000000" }); return true; }
                c.MaxEvents = n;
            }
            // Each flag keeps its current value when absent or not a boolean, so partial updates
            // are allowed.
            c.Enabled = Bool(body, "enabled", c.Enabled);
            c.Popup = Bool(body, "popup", c.Popup);
            c.Dashboard = Bool(body, "dashboard", c.Dashboard);
            c.Tray = Bool(body, "tray", c.Tray);
            c.Telegram = Bool(body, "telegram", c.Telegram);
            c.Webhook = Bool(body, "webhook", c.Webhook);
            var chatId = JsonHelper.GetPropertyOrDefault(body, "chatId");
            // Chat id and webhook URL are replaced whenever a string arrives, so sending "" clears
            // them.
            if (chatId.ValueKind == JsonValueKind.String) c.ChatId = chatId.GetString() ?? "";
            var webhookUrl = JsonHelper.GetPropertyOrDefault(body, "webhookUrl");
            if (webhookUrl.ValueKind == JsonValueKind.String) c.WebhookUrl = webhookUrl.GetString() ?? "";
            // Token is write-only: only overwrite it when a non-empty value arrives.
            var bot = JsonHelper.GetPropertyOrDefault(body, "botToken");
            // The token is write-only. The settings form can post an empty or whitespace token
            // without erasing the stored one, and there is no way to clear it through this route.
            if (bot.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(bot.GetString())) c.BotToken = bot.GetString()!;
            SaveConfig(c);
            // The new capacity is applied at once, and the store is trimmed now instead of waiting
            // for the next Record.
            lock (Gate) { HistoryCapacity = c.MaxEvents; History?.Trim(HistoryCapacity); }
            KebabHttp.WriteJson(ctx.Response, 200, new { success = true, settings = RedactedConfig(c) });
            return true;
        }
        if (sub == "send" && method == "POST")
        {
            var body = KebabHttp.ParseJsonBody(ctx);
            var title = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "title"), "");
            var message = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "body"), "");
            // At least one of title or body must be non-blank. Both are validated before actions,
            // so that error takes priority.
            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(message))
            { KebabHttp.WriteJson(ctx.Response, 400, new { success = false, error = "title or body is required" }); return true; }
            // Bad actions return 400 before anything is sent, so no channel is contacted for a
            // rejected request.
            if (!TryParseActions(body, out var actions, out var actionError))
            { KebabHttp.WriteJson(ctx.Response, 400, new { success = false, error = actionError }); return true; }
            // Send re-normalizes the validated actions. The raw url is passed too but is only used
            // if the actions list is empty.
            var (item, channels) = Send(
                JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "source"), ""),
                title, message,
                JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "level"), "info"),
                JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "url"), ""),
                actions,
                JsonHelper.GetBoolOrDefault(JsonHelper.GetPropertyOrDefault(body, "popup"), true));
            // success only means the request was accepted; delivered lists the channels that
            // actually reported ok.
            KebabHttp.WriteJson(ctx.Response, 200, new { success = true, cursor = item.Id, item, channels, delivered = Delivered(channels) });
            return true;
        }
        if (sub == "test" && method == "POST")
        {
            // Optional `source` = which settings surface asked ("settings/ai",
            // "settings/utility" …), so a tester can see which button was clicked.
            // The fixed action lets an owner verify that a button opens its URL.
            var body = KebabHttp.ParseJsonBody(ctx);
            // The source defaults to "settings/utility" so that test items are identifiable in
            // history.
            var origin = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "source"), "settings/utility");
            var (item, channels) = Send(origin, "Kebab test notification",
                "If you can see this, notifications work. Sent " + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " from Settings → Utility.",
                "ok", "", [new KebabNotificationAction { Label = "Open notification API docs", Url = "/api/plugins/notify/skills" }]);
            var delivered = Delivered(channels);
            KebabHttp.WriteJson(ctx.Response, 200, new
            {
                success = delivered.Count > 0,
                error = delivered.Count > 0 ? "" : "no channel accepted the notification — enable at least one below",
                cursor = item.Id, item, channels, delivered,
            });
            return true;
        }
        if (sub == "clear" && method == "POST")
        {
            int cleared;
            // The reported count comes from the history store when it exists, otherwise from the
            // ring. _nextId is not reset, so the ids of later items keep rising past existing poll
            // cursors.
            lock (Gate) { cleared = History?.Clear() ?? Ring.Count; Ring.Clear(); }
            KebabHttp.WriteJson(ctx.Response, 200, new { success = true, cleared, cursor = Cursor() });
            return true;
        }
        return false;
    }

    /// <summary>
    /// Lists the names of channels whose outcome is exactly "ok" or starts with "ok ". Values such
    /// as "off" or "off (request)" are not counted.
    /// </summary>
    private static List<string> Delivered(Dictionary<string, string> channels) =>
        channels.Where(kv => kv.Value == "ok" || kv.Value.StartsWith("ok ", StringComparison.Ordinal)).Select(kv => kv.Key).ToList();

    private static bool Bool(JsonElement body, string name, bool fallback) =>
        JsonHelper.GetBoolOrDefault(JsonHelper.GetPropertyOrDefault(body, name), fallback);

    /// <summary>
    /// Reads the first query parameter whose name matches, ignoring case. If its value does not
    /// parse as a long, the fallback is returned without looking at later duplicates.
    /// </summary>
    private static long LongQuery(KebabHttp.HTTPCtx ctx, string key, long fallback)
    {
        foreach (var part in (ctx.Request.Query ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            if (eq < 0) continue;
            if (!string.Equals(part.Substring(0, eq), key, StringComparison.OrdinalIgnoreCase)) continue;
            return long.TryParse(Uri.UnescapeDataString(part.Substring(eq + 1)), out var n) ? n : fallback;
        }
        return fallback;
    }

    private static string TextQuery(KebabHttp.HTTPCtx ctx, string key)
    {
        // Strips a leading "?" and turns "+" into spaces before unescaping, so form-encoded search
        // text such as "q=build+failed" arrives as "build failed".
        foreach (var part in (ctx.Request.Query ?? "").TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            // eq > 0 skips parts with no name, such as "=x". A parameter that is absent yields "",
            // which the history store receives as "no filter" for types and q.
            if (eq > 0 && part.Substring(0, eq).Equals(key, StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
        }
        return "";
    }

    /// <summary>
    /// One shared client, used by both Telegram and the webhook. Its 15-second timeout bounds how
    /// long a blocked Send can wait on each of those channels.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Guards Ring, _nextId, History and HistoryCapacity; each read or write of them in this class
    /// happens under this lock.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly List<Item> Ring = new();
    /// <summary>
    /// Starts at 1, so since=0 from a new client returns everything in the ring. Init replaces it
    /// with the value returned by the history store.
    /// </summary>
    private static long _nextId = 1;
    private static string _logPath = "";
    /// <summary>
    /// Same default as Config.MaxEvents; Init and the settings route replace it with the configured
    /// value.
    /// </summary>
    private static int HistoryCapacity = 10000;
}
