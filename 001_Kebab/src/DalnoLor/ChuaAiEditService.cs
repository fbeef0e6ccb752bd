/*
 * Serves three JSON requests against one file on disk: look returns a numbered window of lines,
 * select finds text or regex matches and reports their line and column spans, and edit replaces a
 * line range. Each handler first goes through TryOpen, which parses the body, resolves the path,
 * checks the file exists and fits under the size limit, and splits it into lines that keep their
 * endings. Look and select report the file's current epoch from ChuaPlugin. Edit only writes when
 * the caller's expected epoch equals that value, then bumps it and shifts the line ranges of
 * sidecar links below the edit by the change in line count.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Kebab.DalnoLor;

/// <summary>
/// The AI side of Chua editing, done locally on the owner file:
/// look = numbered lines of a window, select = where a text (or regex) occurs, edit = replace a
/// line range guarded by the file's edit epoch. Edits share ChuaPlugin's epochs, so a file-edit
/// and an AI edit refuse each other's stale epochs, and owner line ranges of sidecar links below
/// an edit move with it.
/// </summary>
internal static class ChuaAiEditService
{
    /// <summary>
    /// Upper bound on the look window, applied even when lineEnd or lineCount asks for more.
    /// </summary>
    private const int MaxLookLines = 2000;
    /// <summary>
    /// Upper bound on maxMatches; a request's own value is clamped into 1..200.
    /// </summary>
    private const int MaxMatches = 200;
    /// <summary>
    /// 5 MiB, compared against the file's byte length before it is read.
    /// </summary>
    private const long MaxFileBytes = 5L * 1024 * 1024;

    /// <summary>
    /// Status and body of a handler's reply; Ok always uses 200, and Error wraps the message as {
    /// ok = false, error }.
    /// </summary>
    internal sealed class ApiResult
    {
        public int Status;
        public object Body = new { ok = true };

        public static ApiResult Ok(object body) => new() { Status = 200, Body = body };
        public static ApiResult Error(int status, string error) => new() { Status = status, Body = new { ok = false, error } };
    }

    /// <summary>{path, lineStart?, lineEnd? | lineCount?}</summary>
    public static ApiResult HandleLookJson(string raw)
    {
        // A failed open returns its ready-made 400, 404 or 413 reply unchanged.
        if (!TryOpen(raw, out var body, out var path, out var lines, out var error)) return error!;
        var lineStart = Math.Max(1, ReadInt(body, "lineStart") ?? 1);
        // Without lineEnd the window is lineCount lines from lineStart (default 200, at least 1);
        // a non-integer or out-of-int32 value counts as absent.
        var lineEnd = ReadInt(body, "lineEnd") ?? lineStart + Math.Max(1, ReadInt(body, "lineCount") ?? 200) - 1;
        // Clamps lineEnd to at least lineStart, at most MaxLookLines lines, and at most the file's
        // last line. Example: lineStart 10 with no count gives 209, and a 150-line file cuts that
        // to 150; a lineStart past the end leaves an empty window.
        lineEnd = Math.Min(Math.Min(Math.Max(lineStart, lineEnd), lineStart + MaxLookLines - 1), lines.Count);
        var window = new List<object>();
        for (var i = lineStart; i <= lineEnd; i++)
            window.Add(new { line = i, text = TrimEol(lines[i - 1]) });
        return ApiResult.Ok(new
        {
            ok = true,
            path,
            fileEpoch = ChuaPlugin.InternalCurrentFileEpochForAiEdit(path),
            totalLines = lines.Count,
            lineStart = window.Count > 0 ? lineStart : 0,
            lineEnd = window.Count > 0 ? lineEnd : 0,
            lines = window
        });
    }

    /// <summary>{path, query, regex?, ignoreCase?, maxMatches?}</summary>
    public static ApiResult HandleSelectJson(string raw)
    {
        if (!TryOpen(raw, out var body, out var path, out var lines, out var error)) return error!;
        var query = ReadString(body, "query");
        if (query.Length == 0) return ApiResult.Error(400, "body.query required");
        var limit = Math.Clamp(ReadInt(body, "maxMatches") ?? 50, 1, MaxMatches);
        // Matching runs over the whole text with line endings kept, so one match can span several
        // lines.
        var text = string.Concat(lines);
        Regex pattern;
        try
        {
            var options = ReadBool(body, "ignoreCase") ? RegexOptions.IgnoreCase : RegexOptions.None;
            // Without regex the query is escaped and matched literally; the 2-second timeout
            // bounds each match attempt.
            pattern = new Regex(ReadBool(body, "regex") ? query : Regex.Escape(query), options, TimeSpan.FromSeconds(2));
        }
        catch (ArgumentException ex)
        {
            return ApiResult.Error(400, "invalid regex: " + ex.Message);
        }

        var lineOffsets = new List<int>(lines.Count);
        var offset = 0;
        // Start offset of each line in the concatenated text, ascending, which LineCol
        // binary-searches.
        foreach (var line in lines) { lineOffsets.Add(offset); offset += line.Length; }
        var matches = new List<object>();
        var truncated = false;
        try
        {
            foreach (Match m in pattern.Matches(text))
            {
                // Empty matches, such as those from "^" or "x*", carry no span and are skipped.
                if (m.Length == 0) continue;
                // Truncated is set only when a further non-empty match exists beyond the limit.
                if (matches.Count >= limit) { truncated = true; break; }
                var (ls, cs) = LineCol(lineOffsets, m.Index);
                // The end position is the match's last character, so colEnd is inclusive.
                var (le, ce) = LineCol(lineOffsets, m.Index + m.Length - 1);
                matches.Add(new
                {
                    lineStart = ls,
                    lineEnd = le,
                    colStart = cs,
                    colEnd = ce,
                    match = m.Value,
                    text = string.Concat(lines.Skip(ls - 1).Take(le - ls + 1)).TrimEnd('\r', '\n')
                });
            }
        }
        catch (RegexMatchTimeoutException)
        {
            return ApiResult.Error(400, "regex timed out");
        }
        return ApiResult.Ok(new
        {
            ok = true,
            path,
            fileEpoch = ChuaPlugin.InternalCurrentFileEpochForAiEdit(path),
            query,
            count = matches.Count,
            truncated,
            matches
        });
    }

    /// <summary>{path, expectedEpoch?, lineStart, lineEnd?, text}: replaces the lines with text.</summary>
    public static ApiResult HandleEditJson(string raw)
    {
        if (!TryOpen(raw, out var body, out var path, out var lines, out var error)) return error!;
        var currentEpoch = ChuaPlugin.InternalCurrentFileEpochForAiEdit(path);
        // A missing or non-integer expectedEpoch defaults to the current one, so the check passes
        // and the edit goes ahead unguarded.
        var expectedEpoch = body.TryGetProperty("expectedEpoch", out var ee) && ee.TryGetInt64(out var e) ? e : currentEpoch;
        if (expectedEpoch != currentEpoch)
            return new ApiResult { Status = 409, Body = new { ok = false, error = "edit epoch mismatch", path, expectedEpoch, currentEpoch } };
        if (!body.TryGetProperty("text", out var textEl) || textEl.ValueKind != JsonValueKind.String)
            return ApiResult.Error(400, "body.text required (string)");
        var lineStart = ReadInt(body, "lineStart") ?? 0;
        var lineEnd = ReadInt(body, "lineEnd") ?? lineStart;
        if (lineStart <= 0 || lineEnd < lineStart)
            return ApiResult.Error(400, "edit lineStart/lineEnd invalid");
        // lineEnd may run past the file and is cut to the last line below, but lineStart must name
        // an existing line.
        if (lineStart > lines.Count)
            return new ApiResult { Status = 416, Body = new { ok = false, error = "lineStart outside file", lineStart, totalLines = lines.Count } };
        lineEnd = Math.Min(lineEnd, lines.Count);

        // Keeps the file's own line ending: the first line that has one decides between "\r\n" and
        // "\n", and "\n" is used when no line has one.
        var eol = lines.Select(l => l.EndsWith("\r\n", StringComparison.Ordinal) ? "\r\n" : l.EndsWith('\n') ? "\n" : "").FirstOrDefault(x => x.Length > 0) ?? "\n";
        var replacement = textEl.GetString() ?? "";
        // Adds an ending so the replacement does not merge with the next kept line. Example: lines
        // "a\n","b\n","c\n" with lineStart = lineEnd = 2 and text "x" give "a\nx\nc\n". An empty
        // text deletes the range.
        if (replacement.Length > 0 && !replacement.EndsWith('\n') && lineEnd < lines.Count)
            replacement += eol;
        var newText = string.Concat(lines.Take(lineStart - 1)) + replacement + string.Concat(lines.Skip(lineEnd));
        var tmp = path + ".chua-ai-edit.tmp";
        // Writes the full new text to a temporary file, without a byte order mark, and moves it
        // over the original only after the write has finished.
        File.WriteAllText(tmp, newText, new UTF8Encoding(false));
        File.Move(tmp, path, true);
        // Bumped after the write, so a later request carrying the old epoch is refused with 409.
        var nextEpoch = ChuaPlugin.InternalBumpFileEpochAndInvalidateForAiEdit(path);

        var removedLines = lineEnd - lineStart + 1;
        // Counted the same way as the file's lines, so "x\ny" counts 2 and "x\n" counts 1.
        var insertedLines = SplitLines(replacement).Count;
        var shifted = ShiftSidecarLinks(path, lineEnd, insertedLines - removedLines);
        return ApiResult.Ok(new
        {
            ok = true,
            path,
            fileEpoch = nextEpoch,
            previousEpoch = currentEpoch,
            applied = new { lineStart, lineEnd, removedLines, insertedLines },
            totalLines = SplitLines(newText).Count,
            sidecarLinksShifted = shifted
        });
    }

    /// <summary>Moves the owner line ranges of links that start below the edited lines by delta.</summary>
    private static int ShiftSidecarLinks(string owner, int editedLineEnd, int delta)
    {
        var sidecar = ChuaSidecarPaths.SidecarPathFromOwner(owner);
        // No line-count change or no sidecar means nothing to rewrite; unparsable JSON also
        // returns 0 and leaves the sidecar untouched.
        if (delta == 0 || !File.Exists(sidecar)) return 0;
        JsonObject? root;
        try { root = JsonNode.Parse(File.ReadAllText(sidecar)) as JsonObject; }
        catch (JsonException) { return 0; }
        if (root?["links"] is not JsonArray links) return 0;
        var shifted = 0;
        foreach (var node in links)
        {
            // Only links whose "ownerLine-End" is a string such as "7-9" or "7" are considered.
            if (node is not JsonObject link || link["ownerLine-End"] is not JsonValue value || !value.TryGetValue<string>(out var range)) continue;
            var parts = range.Split('-', 2);
            // Links that start inside or above the edited range keep their range, even when they
            // overlap the edit.
            if (!int.TryParse(parts[0], out var start) || start <= editedLineEnd) continue;
            // A single number is treated as a one-line range, so "7" with delta 2 is rewritten as
            // "9-9".
            var end = parts.Length > 1 && int.TryParse(parts[1], out var e) ? e : start;
            link["ownerLine-End"] = $"{start + delta}-{end + delta}";
            shifted++;
        }
        if (shifted == 0) return 0;
        var tmp = sidecar + ".tmp";
        // The whole sidecar is rewritten indented through a temporary file, then moved over the
        // old one.
        File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        File.Move(tmp, sidecar, true);
        // Called after the move, so ChuaPlugin drops what it cached for the old sidecar contents.
        ChuaPlugin.InternalInvalidateSidecarForAiEdit(sidecar);
        return shifted;
    }

    private static bool TryOpen(string raw, out JsonElement body, out string path, out List<string> lines, out ApiResult? error)
    {
        body = default;
        path = "";
        lines = new List<string>();
        error = null;
        if (string.IsNullOrWhiteSpace(raw)) { error = ApiResult.Error(400, "body required"); return false; }
        try { body = JsonSerializer.Deserialize<JsonElement>(raw); }
        catch (JsonException ex) { error = ApiResult.Error(400, "body JSON parse failed: " + ex.Message); return false; }
        if (body.ValueKind != JsonValueKind.Object) { error = ApiResult.Error(400, "body must be an object"); return false; }
        path = ReadString(body, "path");
        if (path.Length == 0) { error = ApiResult.Error(400, "body.path required"); return false; }
        // A relative path resolves against the process's current directory; this full path is what
        // replies report.
        try { path = Path.GetFullPath(path); }
        catch { error = ApiResult.Error(400, "invalid path"); return false; }
        var info = new FileInfo(path);
        if (!info.Exists) { error = new ApiResult { Status = 404, Body = new { ok = false, error = "file not found", path } }; return false; }
        if (info.Length > MaxFileBytes) { error = ApiResult.Error(413, "file exceeds 5 MB"); return false; }
        // Decoded as UTF-8; the split keeps each line's ending so that joining the lines rebuilds
        // the text exactly.
        lines = SplitLines(File.ReadAllText(path, Encoding.UTF8));
        return true;
    }

    /// <summary>Lines with their line endings kept; a final newline starts no further line.</summary>
    private static List<string> SplitLines(string text)
    {
        var lines = new List<string>();
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '\n') continue;
            lines.Add(text.Substring(start, i + 1 - start));
            start = i + 1;
        }
        // Text after the last "\n" becomes a final line, so "a\nb" gives "a\n","b", while "a\n"
        // gives only "a\n" and "" gives no lines.
        if (start < text.Length) lines.Add(text.Substring(start));
        return lines;
    }

    private static (int line, int col) LineCol(List<int> lineOffsets, int index)
    {
        var i = lineOffsets.BinarySearch(index);
        if (i < 0) i = ~i - 1;
        return (i + 1, index - lineOffsets[i] + 1);
    }

    /// <summary>
    /// Removes "\n" first, then "\r", so both "\r\n" and "\n" endings go.
    /// </summary>
    private static string TrimEol(string line) => line.TrimEnd('\n').TrimEnd('\r');

    private static string ReadString(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static int? ReadInt(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;

    private static bool ReadBool(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
