namespace Kebab.Broker;

/// <summary>
/// Selects the bottom visible non-empty terminal row without treating legacy prompt markers as
/// state.
/// </summary>
internal static class TerminalPromptProbe
{
    /// <summary>
    /// Return the bottom real text row, searching upward from the row that lies rowFromTail rows above
    /// the last one. Blank and marker-only rows are skipped so agent decoration cannot answer.
    /// </summary>
    internal static string SelectLine(string[] lines, int rowFromTail)
    {
        if (lines == null || lines.Length == 0) return "";
        // A rowFromTail of 2 on ten lines starts at index 7; a negative offset counts as zero and
        // an offset past the top is clamped to row 0.
        var start = lines.Length - 1 - Math.Max(0, rowFromTail);
        start = Math.Max(0, Math.Min(lines.Length - 1, start));
        for (var i = start; i >= 0; i--)
        {
            // Null rows count as blank, and a row holding only the marker and trailing spaces is
            // skipped.
            var text = (lines[i] ?? "").Replace("👉", "").TrimEnd();
            if (text.Length > 0) return text;
        }

        // Reached when every row at or above the start is blank.
        return "";
    }
}
