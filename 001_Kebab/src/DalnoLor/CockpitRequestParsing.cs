/*
 * Reads the path, query and typed query values from a raw HTTP request's first line, returning a
 * fallback instead of throwing on missing or malformed input.
 */
namespace Kebab.DalnoLor;

internal static class CockpitRequestParsing
{
    /// <summary>
    /// Takes the second space-separated token of the first line, e.g. "GET /a?b=1 HTTP/1.1" gives
    /// /a?b=1, or /a when stripQuery is set.
    /// </summary>
    public static string ReadRequestPath(string requestText, bool stripQuery = false, string fallback = "")
    {
        string firstLine = (requestText ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).FirstOrDefault() ?? "";
        string[] parts = firstLine.Split(' ');
        if (parts.Length < 2)
            return fallback;
        return stripQuery ? parts[1].Split('?', 2, StringSplitOptions.None)[0] : parts[1];
    }

    public static string ReadRequestQuery(string requestText)
    {
        string path = ReadRequestPath(requestText, false, "");
        int index = path.IndexOf('?');
        return index >= 0 ? path[(index + 1)..] : "";
    }

    public static Dictionary<string, string> ParseQuery(string q) =>
        KebabHttp.ParseQuery(q);

    public static int ReadInt(Dictionary<string, string> q, string key, int fallback) =>
        q != null && q.TryGetValue(key, out var raw) && int.TryParse(raw, out var value) ? value : fallback;

    /// <summary>
    /// Yields null when the key is missing or unparsable, or when positiveOnly is set and the value
    /// is not above zero, e.g. "0" → null.
    /// </summary>
    public static int? ReadOptionalInt(Dictionary<string, string> q, string key, bool positiveOnly = false)
    {
        return q != null
            && q.TryGetValue(key, out var raw)
            && int.TryParse(raw, out var value)
            && (!positiveOnly || value > 0)
                ? value
                : null;
    }

    /// <summary>
    /// With requireNonBlank, a value that is present but blank also falls back.
    /// </summary>
    public static string ReadStr(Dictionary<string, string> q, string key, string fallback = "", bool requireNonBlank = false) =>
        q != null && q.TryGetValue(key, out var value) && (!requireNonBlank || !string.IsNullOrWhiteSpace(value)) ? value : fallback;
}
