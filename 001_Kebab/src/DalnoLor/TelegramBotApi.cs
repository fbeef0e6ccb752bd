namespace Kebab.DalnoLor;

/// <summary>
/// Where the Telegram Bot API is reached: KEBAB_TELEGRAM_API_BASE (for example a local stand-in),
/// else https://api.telegram.org. Reception, Notify and OverseerNotifications build their
/// /bot{token}/… and /file/bot{token}/… addresses on it.
/// </summary>
internal static class TelegramBotApi
{
    public static string BaseUrl
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable("KEBAB_TELEGRAM_API_BASE");
            return (string.IsNullOrWhiteSpace(configured) ? "https://api.telegram.org" : configured.Trim()).TrimEnd('/');
        }
    }
}
