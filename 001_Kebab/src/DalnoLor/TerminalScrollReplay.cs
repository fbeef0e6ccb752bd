using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Kebab.DalnoLor;

// Ordered-output replay for newly attached terminal clients.
//
// When a websocket acquires a terminal, live output resumes with only newly-arrived ring bytes, so
// scrollback would otherwise begin at the attach instant. The ring is not a history source either:
// it holds the newest 1 MiB only. This class turns broker-provided line snapshots into a bounded,
// sanitised payload that can be written to the client before live output.
internal static class TerminalScrollReplay
{
    // History replay caps: at most 1,000 lines and 512 KiB.
    internal const int MaxHistoryLines = 1000;
    internal const int MaxHistoryBytes = 512 * 1024;

    // Seed an attach (initial open and reconnect) with only the live bottom screen: the last 250
    // lines up to the last non-empty one, inside a 128 KiB packet budget. This deliberately does not
    // prepend ring scrollback.
    internal const int SocketSeedLines = 250;
    internal const int SocketSeedBytes = 128 * 1024;

    /// <summary>
    /// A match needs a whole segment bounded by the start, the end or one of - _ : . characters.
    /// For example, "my-codex" and "gpt:1" match, but "mycodex" and "codex2" do not.
    /// </summary>
    private static readonly Regex CodexNamePattern = new(
        "(^|[-_:.])(?:codex|gpt)(?=$|[-_:.])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // True when the terminal name contains a `codex` or `gpt` segment.
    internal static bool ShouldReplay(string? terminalName)
    {
        // A null name is treated as empty and never matches.
        return CodexNamePattern.IsMatch(terminalName ?? string.Empty);
    }

    // ordered tail, joined with CRLF so the reattached Codex does not repaint the prompt onto the
    // last history line; SGR escapes are retained; unsafe sequences are stripped; oldest lines are
    // dropped to fit the cap.
    internal static byte[] BuildPayload(byte[] brokerOutputJson)
    {
        return BuildPayload(brokerOutputJson, MaxHistoryLines, MaxHistoryBytes);
    }

    // Seeds exactly the retained physical screen rows returned by the broker's bounded control
    // snapshot. The result is a terminal repaint, not transcript reconstruction.
    internal static byte[] BuildScreenPayload(byte[]? brokerTuiJson)
    {
        if (brokerTuiJson == null || brokerTuiJson.Length == 0)
        {
            return Array.Empty<byte>();
        }

        try
        {
            using var document = JsonDocument.Parse(brokerTuiJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Array.Empty<byte>();
            }

            // `lines` arrive either at the root (when the root carries a string `tui`, an object
            // `cursor` or a numeric `lineCount`) or under `screen.lines`.
            JsonElement screenLines = default;
            // The root `lines` array is used only when one of these sibling keys marks the root as
            // the screen snapshot itself. Otherwise the parser looks under `screen`.
            var recognisedRoot = (root.TryGetProperty("tui", out var seedTui) && seedTui.ValueKind == JsonValueKind.String)
                || (root.TryGetProperty("cursor", out var seedCursor) && seedCursor.ValueKind == JsonValueKind.Object)
                || (root.TryGetProperty("lineCount", out var seedCount) && seedCount.ValueKind == JsonValueKind.Number);
            var hasLines = recognisedRoot
                && root.TryGetProperty("lines", out screenLines)
                && screenLines.ValueKind == JsonValueKind.Array;
            if (!hasLines)
            {
                screenLines = default;
                if (root.TryGetProperty("screen", out var screen)
                    && screen.ValueKind == JsonValueKind.Object
                    && screen.TryGetProperty("lines", out screenLines)
                    && screenLines.ValueKind == JsonValueKind.Array)
                {
                    hasLines = true;
                }
            }

            if (!hasLines)
            {
                return Array.Empty<byte>();
            }

            var lines = new List<string>();
            foreach (var line in screenLines.EnumerateArray())
            {
                if (line.ValueKind == JsonValueKind.String)
                {
                    lines.Add(line.GetString() ?? string.Empty);
                }
            }

            // Drop only trailing padding. Blank rows between content are real screen rows.
            var lastContentLine = lines.FindLastIndex(line => !string.IsNullOrWhiteSpace(line));
            if (lastContentLine < 0)
            {
                return Array.Empty<byte>();
            }
            // For example, rows ["a", "", "b", "", ""] become ["a", "", "b"].
            lines = lines.GetRange(0, lastContentLine + 1);

            if (lines.Count > SocketSeedLines)
            {
                // Only the bottom 250 rows are kept, because the seed repaints the bottom of the
                // screen.
                lines = lines.GetRange(lines.Count - SocketSeedLines, SocketSeedLines);
            }

            var payload = Encoding.UTF8.GetBytes(string.Join("\r\n", lines) + "\r\n");
            // An oversized screen yields nothing rather than a cut-off repaint. A partial repaint
            // would leave the rows out of place on the client.
            return payload.Length > SocketSeedBytes ? Array.Empty<byte>() : payload;
        }
        catch
        {
            return Array.Empty<byte>();
        }
    }

    // internal for the pure unit test; both caps overridable without a daemon.
    internal static byte[] BuildPayload(byte[] brokerOutputJson, int maxLines, int maxBytes)
    {
        if (brokerOutputJson == null || brokerOutputJson.Length == 0)
        {
            return Array.Empty<byte>();
        }

        try
        {
            using var document = JsonDocument.Parse(brokerOutputJson);
            if (!document.RootElement.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<byte>();
            }

            var all = new List<string>();
            foreach (var element in lines.EnumerateArray())
            {
                if (element.ValueKind == JsonValueKind.String)
                {
                    all.Add(element.GetString() ?? string.Empty);
                }
            }

            if (all.Count == 0)
            {
                return Array.Empty<byte>();
            }

            // walk newest-to-oldest so the byte cap drops the oldest lines first.
            var keep = new List<string>(Math.Min(all.Count, maxLines));
            var budget = 0;
            for (var index = all.Count - 1; index >= 0 && keep.Count < maxLines; index--)
            {
                // KeepColourDropControl: drop OSC/DCS/SOS/PM/APC strings, non-SGR CSI, other escapes,
                // C0 controls other than tab/LF/CR, and DEL; keep SGR.
                var line = KeepColourDropControl(all[index]);
                // The extra 2 bytes are the CRLF added after each line. For example, a 10-byte
                // line costs 12 bytes, so 512 KiB holds at most 43,690 such lines before the
                // 1,000-line cap applies.
                var cost = Encoding.UTF8.GetByteCount(line) + 2;

                // a single line larger than the byte cap is skipped (not broken) and older lines are still
                // considered, so one over-long tail line cannot zero the whole payload.
                if (cost > maxBytes)
                {
                    continue;
                }

                // The loop stops at the first line that does not fit, rather than skipping it, so
                // the kept lines always form an unbroken run ending at the newest line.
                if (budget + cost > maxBytes)
                {
                    break;
                }

                keep.Add(line);
                budget += cost;
            }

            if (keep.Count == 0)
            {
                return Array.Empty<byte>();
            }

            // Lines were gathered newest-first, and the client must receive them oldest-first.
            keep.Reverse();
            return Encoding.UTF8.GetBytes(string.Join("\r\n", keep) + "\r\n");
        }
        catch
        {
            return Array.Empty<byte>();
        }
    }

    // Unsafe-sequence removal for a replayed scrollback line, a line at a time.
    //
    // SGR — `ESC [ <digits, ; or : > m` — is KEPT: the CSI arm refuses the final byte `m`, so colour
    // attributes survive. Everything else matched by UnsafeEscapePattern is removed:
    //   \x1b]0;Title\x07          -> removed (OSC, BEL- or ST-terminated)
    //   \x1b]52;c;YmFkAA==\x07    -> removed (OSC-52 clipboard)
    //   \x1b_payload\x1b\\        -> removed (APC/DCS/SOS/PM string)
    //   \x1b[2J, \x1b[1;1H        -> removed (non-SGR CSI)
    //   \x1bO                     -> removed (two-byte escape)
    //   \x07                      -> removed (C0 control)
    // Tab, LF and CR are left in place.
    internal static string KeepColourDropControl(string line)
    {
        if (string.IsNullOrEmpty(line))
        {
            return string.Empty;
        }

        return UnsafeEscapePattern.Replace(line, string.Empty);
    }

    // Five alternatives: OSC terminated by BEL or ESC-\, DCS/SOS/PM/APC strings up to the next ESC,
    // non-SGR CSI, other two-byte escapes, and C0 controls (except tab, LF, CR, ESC) plus DEL.
    private static readonly Regex UnsafeEscapePattern = new(
        @"\x1b\][^\x07\x1b]*(?:\x07|\x1b\\)|"
            + @"\x1b[P X\^_][^\x1b]*(?:\x1b\\)?|"
            + @"\x1b\[[0-9;:?]*[ -/]*(?![m])[@-~]|"
            + @"\x1b[@-Z\\-_]|"
            + @"[\x00-\x08\x0b\x0c\x0e-\x1a\x1c-\x1f\x7f]",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex SgrPattern = new(@"\x1b\[[0-9;:]*m", RegexOptions.Compiled);

    // True when the payload still holds a visible character once unsafe sequences and SGR are
    // removed: SGR and blank padding alone do not count as printable text.
    internal static bool HasPrintableText(byte[]? payload)
    {
        if (payload == null || payload.Length == 0)
        {
            return false;
        }

        // Unsafe sequences are removed first, so SGR is then matched on text that no longer holds
        // partial escapes. Without the SGR pass, a payload of colour codes alone would count as
        // printable.
        var text = SgrPattern.Replace(UnsafeEscapePattern.Replace(Encoding.UTF8.GetString(payload), string.Empty), string.Empty);
        foreach (var character in text)
        {
            if (!char.IsWhiteSpace(character) && !char.IsControl(character))
            {
                return true;
            }
        }

        return false;
    }
}
