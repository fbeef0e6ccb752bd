/*
 * Escapes control characters in text before it is stored, and returns the same string instance
 * when nothing needs escaping.
 */
using System.Text;

namespace Kebab.DalnoLor;

internal static class PersistenceTextSafety
{
    /// <summary>
    /// Null becomes "" and empty is returned as it is; the builder is made only at the first
    /// control character, with the earlier text copied in. Example: "a&lt;tab&gt;b" becomes a,
    /// \x09, b; with preserveLineBreaks false, a newline becomes \x0a.
    /// </summary>
    internal static string Sanitize(string value, bool preserveLineBreaks = true)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value ?? "";
        }

        StringBuilder? sb = null;
        for (int i = 0; i < value.Length; i++)
        {
            char ch = value[i];
            if (!IsRawControl(ch, preserveLineBreaks))
            {
                sb?.Append(ch);
                continue;
            }

            sb ??= new StringBuilder(value.Length + 8).Append(value, 0, i);
            sb.Append(EscapeControl(ch));
        }

        return sb?.ToString() ?? value;
    }

    private static bool IsRawControl(char value, bool preserveLineBreaks)
    {
        if (preserveLineBreaks && (value == '\n' || value == '\r'))
        {
            return false;
        }

        // Matches the C0 range, DEL and the C1 range 0x80–0x9f.
        return value <= 0x1f || value == 0x7f || (value >= 0x80 && value <= 0x9f);
    }

    private static string EscapeControl(char value)
    {
        int code = value;
        return code <= 0xff ? "\\x" + code.ToString("x2") : "\\u" + code.ToString("x4");
    }
}
