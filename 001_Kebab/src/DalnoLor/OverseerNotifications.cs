/*
 * Sends owner notifications through the Telegram Bot API and serves HTTP routes to read, change
 * and test the channel's settings. The config is reloaded through PluginConfig on every call
 * rather than kept in memory. NotifyOwnerAsync and the test route both go through
 * TelegramSendMessageAsync, which posts a Markdown message over one shared HttpClient and throws
 * on a non-success status. TryHandle returns false for paths outside its prefix so the caller can
 * try other handlers.
 */
using Kebab.Shared.Json;
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Threading.Tasks;
using static Kebab.Shared.Json.JsonHelper;

namespace Kebab.DalnoLor;

/// <summary>
/// Owner-facing notification channel (Telegram Bot API) for Overseer patrol
/// escalations. One global bot/chat, no-op when the channel is
/// unconfigured.
/// </summary>
internal static class OverseerNotifications
{
    /// <summary>
    /// The prefix is matched case-insensitively, but the route after it is compared exactly, so
    /// ".../overseer-notify/State" falls through unhandled.
    /// </summary>
    private const string Prefix = "/api/plugins/overseer-notify/";
    /// <summary>
    /// One client serves every send; a request running past 15 seconds fails and surfaces as a
    /// false result or an error message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public sealed class Config
    {
        [JsonPropertyName("enabled")] public bool Enabled { get; set; }
        [JsonPropertyName("botToken")] public string BotToken { get; set; } = "";
        [JsonPropertyName("chatId")] public string ChatId { get; set; } = "";
    }

    private static Config LoadConfig() => PluginConfig.Load<Config>("overseer-notify");
    private static void SaveConfig(Config c) => PluginConfig.Save("overseer-notify", c, true);

    /// <summary>
    /// This shape is returned to HTTP callers: the bot token is replaced by a hasToken flag so it
    /// is not echoed back.
    /// </summary>
    private static object RedactedConfig(Config c) => new
    {
        enabled = c.Enabled,
        chatId = c.ChatId,
        hasToken = !string.IsNullOrWhiteSpace(c.BotToken)
    };

    /// <summary>
    /// Send an owner notification. No-op (returns false) when the channel is
    /// disabled or unconfigured.
    /// </summary>
    public static async Task<bool> NotifyOwnerAsync(string title, string body)
    {
        var cfg = LoadConfig();
        // All three must hold, and a whitespace-only token or chat id counts as unset.
        if (!cfg.Enabled || string.IsNullOrWhiteSpace(cfg.BotToken) || string.IsNullOrWhiteSpace(cfg.ChatId))
            return false;
        // Example: title "Patrol" and body "Door open" give "*Patrol*\nDoor open", bold in
        // Telegram Markdown; a blank title sends the body alone, with a null body becoming "".
        var text = string.IsNullOrWhiteSpace(title) ? (body ?? "") : $"*{title}*\n{body}";
        // Any failure, including the exception thrown below on a bad status or a timeout, becomes
        // false instead of reaching the caller.
        try { await TelegramSendMessageAsync(cfg.BotToken, cfg.ChatId, text); return true; }
        catch { return false; }
    }

    private static async Task TelegramSendMessageAsync(string token, string chatId, string text)
    {
        // The anonymous object's property names serialize as the Bot API fields chat_id, text and
        // parse_mode.
        var payload = JsonSerializer.Serialize(new { chat_id = chatId, text, parse_mode = "Markdown" });
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var resp = await Http.PostAsync($"{TelegramBotApi.BaseUrl}/bot{token}/sendMessage", content);
        if (!resp.IsSuccessStatusCode)
        {
            var detail = await resp.Content.ReadAsStringAsync();
            // The status code and response body go into the message, which the test route returns
            // to the client as its error.
            throw new Exception($"telegram sendMessage {(int)resp.StatusCode}: {detail}");
        }
    }

    [KebabPluginDoc("overseer-notify", "Overseer Notifications",
        "Owner-facing external notification channel (Telegram) for Overseer patrol escalations.")]
    [KebabSkillDoc("plugin:overseer-notify", "GET", "/api/plugins/overseer-notify/state",
        "Read notification config (bot token redacted).")]
    [KebabSkillDoc("plugin:overseer-notify", "POST", "/api/plugins/overseer-notify/settings",
        "Update notification config.", Body = "{enabled?, botToken?, chatId?}")]
    [KebabSkillDoc("plugin:overseer-notify", "POST", "/api/plugins/overseer-notify/test",
        "Send a test message to verify the configured bot/chat.")]
    public static bool TryHandle(KebabHttp.HTTPCtx ctx)
    {
        var url = ctx.Request.LocalPath ?? "";
        if (!url.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
        var route = url.Substring(Prefix.Length);
        // A missing method is treated as GET; method names are compared case-sensitively.
        var method = ctx.Request.Method ?? "GET";

        if (route == "state" && method == "GET")
        {
            Json(ctx.Response, 200, new { ok = true, config = RedactedConfig(LoadConfig()) });
            return true;
        }

        if (route == "settings" && method == "POST")
        {
            var body = ParseBody(ctx);
            var cfg = LoadConfig();
            // Each field changes only when present with the expected JSON kind, so a partial body
            // such as {"chatId":"42"} updates just the chat id.
            if (JsonHelper.GetPropertyOrDefault(body, "enabled").ValueKind == JsonValueKind.True) cfg.Enabled = true;
            if (JsonHelper.GetPropertyOrDefault(body, "enabled").ValueKind == JsonValueKind.False) cfg.Enabled = false;
            var chatIdEl = JsonHelper.GetPropertyOrDefault(body, "chatId");
            if (chatIdEl.ValueKind == JsonValueKind.String) cfg.ChatId = chatIdEl.GetString() ?? "";
            var tokenEl = JsonHelper.GetPropertyOrDefault(body, "botToken");
            // A blank or absent token keeps the stored one, so clients that only see hasToken can
            // save other fields without resending it; this route cannot clear the token.
            if (tokenEl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(tokenEl.GetString()))
                cfg.BotToken = tokenEl.GetString();
            SaveConfig(cfg);
            Json(ctx.Response, 200, new { ok = true, config = RedactedConfig(cfg) });
            return true;
        }

        if (route == "test" && method == "POST")
        {
            var cfg = LoadConfig();
            if (string.IsNullOrWhiteSpace(cfg.BotToken) || string.IsNullOrWhiteSpace(cfg.ChatId))
            {
                // Failures here and below are reported with status 200 and ok=false rather than an
                // HTTP error code.
                Json(ctx.Response, 200, new { ok = false, error = "bot token and chat id are required" });
                return true;
            }
            try
            {
                // Blocks until the send completes or times out so the response reports the real
                // outcome; unlike NotifyOwnerAsync this ignores Enabled, so a disabled channel can
                // still be tested.
                TelegramSendMessageAsync(cfg.BotToken, cfg.ChatId, "Kebab Overseer: this is a test notification.").GetAwaiter().GetResult();
                Json(ctx.Response, 200, new { ok = true });
            }
            catch (Exception ex)
            {
                Json(ctx.Response, 200, new { ok = false, error = ex.Message });
            }
            return true;
        }

        // A known route called with the wrong method also ends here.
        return false;
    }

    private static JsonElement ParseBody(KebabHttp.HTTPCtx ctx)
    {
        return KebabHttp.ParseJsonBody(ctx);
    }

    private static void Json(KebabHttp.HTTPResponse res, int status, object payload) => KebabHttp.WriteJson(res, status, payload);
}
