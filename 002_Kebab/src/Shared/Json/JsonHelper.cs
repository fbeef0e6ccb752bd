/*
 * Extension methods that read optional values from a JsonElement without throwing: a missing
 * property or a non-object input yields a default (Undefined) element, and each typed getter
 * returns the caller's fallback for that or any mismatched kind, so lookups can be chained.
 */
using System.Text.Json;

namespace Kebab.Shared.Json;

internal static class JsonHelper
{
    public static JsonElement GetPropertyOrDefault(this JsonElement el, string name)
    {
        if (el.ValueKind == JsonValueKind.Undefined || el.ValueKind == JsonValueKind.Null)
            return default;
        if (el.ValueKind != JsonValueKind.Object) return default;
        return el.TryGetProperty(name, out var prop) ? prop : default;
    }

    public static string GetStringOrDefault(this JsonElement el, string fallback) =>
        el.ValueKind == JsonValueKind.String ? el.GetString() ?? fallback : fallback;

    public static int GetInt32OrDefault(this JsonElement el, int fallback) =>
        el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var n) ? n : fallback;

    /// <summary>
    /// Only True gives true and only False gives false; any other kind, including Undefined,
    /// returns the fallback.
    /// </summary>
    public static bool GetBoolOrDefault(this JsonElement el, bool fallback) =>
        el.ValueKind == JsonValueKind.True || (el.ValueKind != JsonValueKind.False && fallback);
}
