/*
 * Turns loose string input into normalized values: a positive integer with a caller-chosen
 * fallback, or a UTC timestamp string that is empty when input is blank or unparseable.
 */
using System.Globalization;

namespace Kebab.DalnoLor;

internal static class TaskCenterHelpers
{
    public static int ToPositiveInt(string? raw, int fallback)
    {
        // Zero and negative numbers also yield fallback.
        if (int.TryParse(raw, out var v) && v > 0) return v;
        return fallback;
    }

    public static string NormalizeOptionalTimestamp(string? raw)
    {
        var input = (raw ?? "").Trim();
        if (string.IsNullOrEmpty(input)) return "";
        // Offsets in the input are converted to UTC; an input with no offset is taken as local
        // time.
        if (DateTimeOffset.TryParse(input, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dto))
            return dto.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        return "";
    }
}
