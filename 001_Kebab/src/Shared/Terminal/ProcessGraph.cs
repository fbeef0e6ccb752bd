/*
 * Parses raw process listings, such as WMIC/CIM CSV text or key/value records, into ProcessEntry
 * objects, and names known agent frontends. CSV text is split into lines, a header row is located,
 * and each following row is split by ParseDelimitedRow. The row's values are keyed by header name
 * and normalized by NormalizeProcessEntry, which in turn uses NormalizeProcessCreatedAt for
 * timestamps. Agent detection checks an exact process-name table first, then falls back to ordered
 * command-line patterns. All state is static and read-only.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Kebab.Shared.Terminal;

/// <summary>
/// Pure dependency-free process-tree parsing, normalization, and display helpers.
/// Keep OS spawning and native process calls outside this class; consumers inject parsed/raw data.
/// </summary>
public static class ProcessGraph
{
    /// <summary>
    /// Matches the "/Date(n)/" form with an optional signed suffix. The suffix is ignored and n is
    /// returned as epoch milliseconds, so "/Date(1234)/" gives 1234.
    /// </summary>
    private static readonly Regex CimDateRegex = new("^/Date\\((\\d+)(?:[+-]\\d+)?\\)/$", RegexOptions.Compiled);
    /// <summary>
    /// Captures 14 digits (year, month, day, hour, minute, second), an optional fraction of up to 6
    /// digits, and an optional sign followed by a 3-digit offset in minutes.
    /// </summary>
    private static readonly Regex WmiDateRegex = new("^(\\d{14})(?:\\.(\\d{1,6}))?(?:([+-])(\\d{3}))?$", RegexOptions.Compiled);

    /// <summary>
    /// Holds exactly the same names as the keys of the map below. Keep the two in step so
    /// IsAgentFrontendName and DetectAgentFrontendKind agree on names.
    /// </summary>
    private static readonly HashSet<string> AgentFrontendNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "agent", "agent.exe",
        "claude", "claude.exe", "codex", "codex.exe", "cursor", "cursor.exe",
        "cursor-agent", "cursor-agent.exe",
        "gemini", "gemini.cmd", "gemini.exe",
        "opencode", "opencode.cmd", "opencode.exe",
        "qwen", "qwen.cmd", "qwen.exe",
        "aider", "aider.cmd", "aider.exe",
        "amp", "amp.cmd", "amp.exe"
    };

    /// <summary>
    /// Maps several executable names to one kind. For example, "agent" and "cursor-agent.exe" both
    /// map to "cursor".
    /// </summary>
    private static readonly Dictionary<string, string> AgentFrontendKindByProcessName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["agent"] = "cursor", ["agent.exe"] = "cursor",
        ["claude"] = "claude", ["claude.exe"] = "claude",
        ["codex"] = "codex", ["codex.exe"] = "codex",
        ["cursor"] = "cursor", ["cursor.exe"] = "cursor",
        ["cursor-agent"] = "cursor", ["cursor-agent.exe"] = "cursor",
        ["gemini"] = "gemini", ["gemini.cmd"] = "gemini", ["gemini.exe"] = "gemini",
        ["opencode"] = "opencode", ["opencode.cmd"] = "opencode", ["opencode.exe"] = "opencode",
        ["qwen"] = "qwen", ["qwen.cmd"] = "qwen", ["qwen.exe"] = "qwen",
        ["aider"] = "aider", ["aider.cmd"] = "aider", ["aider.exe"] = "aider",
        ["amp"] = "amp", ["amp.cmd"] = "amp", ["amp.exe"] = "amp"
    };

    /// <summary>Parses WMIC/CIM CSV output into process entries.</summary>
    public static List<ProcessEntry> ParseWindowsWmicProcessCsv(string? stdout)
    {
        // Splits on CRLF or LF, trims each line and drops blank lines, so empty rows never reach
        // field parsing.
        List<string> lines = (stdout ?? "")
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();
        // The header is the first line containing all four column names, ignoring case. Any lines
        // above it are skipped, and input without such a line yields an empty list.
        int headerIndex = lines.FindIndex(l =>
        {
            string lower = l.ToLowerInvariant();
            return lower.Contains("processid") && lower.Contains("parentprocessid") && lower.Contains("name") && lower.Contains("commandline");
        });
        if (headerIndex < 0) return new List<ProcessEntry>();

        List<string> headers = ParseDelimitedRow(lines[headerIndex]);
        var entries = new List<ProcessEntry>();
        for (int i = headerIndex + 1; i < lines.Count; i++)
        {
            List<string> values = ParseDelimitedRow(lines[i]);
            // Rows with fewer fields than headers are skipped. Extra trailing fields are ignored
            // because only header positions are read.
            if (values.Count < headers.Count) continue;
            var raw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int c = 0; c < headers.Count; c++) raw[headers[c]] = c < values.Count ? values[c] : "";
            ProcessEntry? entry = NormalizeProcessEntry(raw);
            if (entry != null) entries.Add(entry);
        }
        return entries;
    }

    /// <summary>Normalizes one raw WMIC/C# process record.</summary>
    public static ProcessEntry? NormalizeProcessEntry(IReadOnlyDictionary<string, string>? raw)
    {
        if (raw == null) return null;
        // A missing, unparsable or non-positive pid rejects the record. A missing parent stays
        // null, but an explicit 0 is kept as 0.
        if (!TryGetInt(raw, "pid", "ProcessId", out int pid) || pid <= 0) return null;
        int? parentPid = TryGetInt(raw, "parentPid", "ParentProcessId", out int parsedParent) ? parsedParent : null;
        string name = (Get(raw, "name", "Name") ?? "").Trim();
        string commandLine = (Get(raw, "commandLine", "CommandLine") ?? "").Trim();
        // With no name, it uses the base name of the first space-delimited token of the command
        // line. "C:\tools\app.exe -x" gives "app.exe", and an empty result becomes "pid-" plus the
        // pid, as in "pid-42".
        if (string.IsNullOrEmpty(name))
        {
            string first = commandLine;
            int space = first.IndexOf(' ');
            if (space > 0) first = first.Substring(0, space);
            name = ToBaseName(first);
            if (string.IsNullOrEmpty(name)) name = "pid-" + pid;
        }
        // Keys are tried in order, and the first non-empty value wins.
        string? createdRaw = Get(raw, "createdAtMs", "CreationDate", "creationDate");
        long? createdAtMs = NormalizeProcessCreatedAt(createdRaw);
        return new ProcessEntry { Pid = pid, ParentPid = parentPid, Name = name, CommandLine = commandLine, CreatedAtMs = createdAtMs };
    }

    /// <summary>Normalizes CIM/WMI creation dates to epoch milliseconds.</summary>
    public static long? NormalizeProcessCreatedAt(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string str = value.Trim();
        Match mDate = CimDateRegex.Match(str);
        if (mDate.Success && long.TryParse(mDate.Groups[1].Value, out long unix)) return unix;
        Match m = WmiDateRegex.Match(str);
        if (m.Success)
        {
            // The fixed-position substrings are safe to parse because the regex guarantees exactly
            // 14 digits.
            int year = int.Parse(m.Groups[1].Value.Substring(0, 4), CultureInfo.InvariantCulture);
            int month = int.Parse(m.Groups[1].Value.Substring(4, 2), CultureInfo.InvariantCulture);
            int day = int.Parse(m.Groups[1].Value.Substring(6, 2), CultureInfo.InvariantCulture);
            int hh = int.Parse(m.Groups[1].Value.Substring(8, 2), CultureInfo.InvariantCulture);
            int mm = int.Parse(m.Groups[1].Value.Substring(10, 2), CultureInfo.InvariantCulture);
            int ss = int.Parse(m.Groups[1].Value.Substring(12, 2), CultureInfo.InvariantCulture);
            // The fraction is right-padded to 6 digits, and only the first 3 are used as
            // milliseconds. ".5" gives 500 and ".123456" gives 123.
            string msText = (m.Groups[2].Value ?? "").PadRight(6, '0').Substring(0, 6);
            int ms = int.TryParse(msText.Substring(0, 3), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedMs) ? parsedMs : 0;
            int tzSign = m.Groups[3].Value == "-" ? -1 : 1;
            // The offset is minutes ahead of UTC and is subtracted from the result. "+060" removes
            // 3,600,000 ms and "-060" adds it.
            int tzMinutes = (int.TryParse(m.Groups[4].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int tz) ? tz : 0) * tzSign;
            try
            {
                // Digit groups that form an impossible date, such as month 13, make the
                // constructor throw, and the method returns null instead.
                var utc = new DateTime(year, month, day, hh, mm, ss, ms, DateTimeKind.Utc);
                return new DateTimeOffset(utc).ToUnixTimeMilliseconds() - tzMinutes * 60000L;
            }
            catch { return null; }
        }
        // Last resort for other textual timestamps. Input without an offset is treated as UTC.
        if (DateTimeOffset.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset parsed))
        {
            return parsed.ToUnixTimeMilliseconds();
        }
        return null;
    }

    /// <summary>Formats active-process output as <c>name#pid</c>.</summary>
    public static string FormatActiveProgramDisplay(string? name, int? pid)
    {
        // A null or non-positive pid shows just the name, so ("bash", 42) gives "bash#42" but
        // ("bash", 0) gives "bash".
        if (string.IsNullOrEmpty(name)) return "unknown";
        return pid is not null and > 0 ? name + "#" + pid : name;
    }

    /// <summary>Detects known agent frontends from process name and command line.</summary>
    public static string DetectAgentFrontendKind(string? name, string? commandLine)
    {
        // An exact name hit wins before any command-line inspection.
        string lower = (name ?? "").Trim().ToLowerInvariant();
        if (AgentFrontendKindByProcessName.TryGetValue(lower, out string? kind)) return kind;
        // Lowercasing and turning backslashes into slashes lets every pattern below use forward
        // slashes. Checks run in order and the first match returns, so a command line matching
        // both the claude and codex patterns yields "claude".
        string cmd = NormalizeCommandLinePath(commandLine);
        if (string.IsNullOrEmpty(cmd)) return "";
        if (Regex.IsMatch(cmd, @"(?:^|\/)node_modules\/@anthropic-ai\/claude-code\/") ||
            Regex.IsMatch(cmd, @"(?:^|[\s""'])@anthropic-ai\/claude-code\/cli\.js(?:$|[\s""'])")) return "claude";
        if (Regex.IsMatch(cmd, @"(?:^|\/)node_modules\/@openai\/codex\/") ||
            Regex.IsMatch(cmd, @"(?:^|[\s""'])@openai\/codex\/bin\/codex\.js(?:$|[\s""'])")) return "codex";
        // Cursor is recognised by install paths, a standalone cursor-agent token (optionally .cmd,
        // .ps1 or .js) or the runtime package name.
        if (Regex.IsMatch(cmd, @"(?:^|\/)cursor-agent\/versions\/[^\/\s]+\/index\.js(?:$|[\s""'])") ||
            Regex.IsMatch(cmd, @"(?:^|\/)cursor-agent\/versions\/[^\/\s]+\/node\.exe(?:$|[\s""'])") ||
            Regex.IsMatch(cmd, @"(?:^|[\s""'])cursor-agent(?:\.cmd|\.ps1|\.js)?(?:$|[\s""'])") ||
            cmd.Contains("@anysphere/agent-cli-runtime")) return "cursor";
        // Besides the package paths, a bare "gemini" token bounded by start, end, whitespace or a
        // quote also matches.
        if (Regex.IsMatch(cmd, @"(?:^|\/)node_modules\/@google\/gemini-cli\/") ||
            Regex.IsMatch(cmd, @"(?:^|[\s""'])@google\/gemini-cli\/bundle\/gemini\.js(?:$|[\s""'])") ||
            Regex.IsMatch(cmd, @"(?:^|[\s""'])gemini(?:\.cmd|\.ps1|\.js)?(?:$|[\s""'])")) return "gemini";
        if (Regex.IsMatch(cmd, @"(?:^|\/)node_modules\/opencode(?:-ai)?\/") ||
            Regex.IsMatch(cmd, @"(?:^|[\s""'])opencode(?:\.cmd|\.ps1|\.js)?(?:$|[\s""'])")) return "opencode";
        if (Regex.IsMatch(cmd, @"(?:^|\/)node_modules\/@qwen-code\/qwen-code\/") ||
            Regex.IsMatch(cmd, @"(?:^|[\s""'])@qwen-code\/qwen-code\/bin\/qwen\.js(?:$|[\s""'])") ||
            Regex.IsMatch(cmd, @"(?:^|[\s""'])qwen(?:\.cmd|\.ps1|\.js)?(?:$|[\s""'])")) return "qwen";
        // Aider is matched by a site-packages path, a bare executable token or a "-m aider" module
        // invocation.
        if (Regex.IsMatch(cmd, @"(?:^|\/)site-packages\/aider(?:_chat|-chat)?\/") ||
            Regex.IsMatch(cmd, @"(?:^|[\s""'])aider(?:\.exe|\.cmd|\.ps1)?(?:$|[\s""'])") ||
            Regex.IsMatch(cmd, @"(?:^|[\s""'])-m\s+aider(?:_chat|-chat)?(?:$|[\s""'])")) return "aider";
        if (Regex.IsMatch(cmd, @"(?:^|\/)node_modules\/(?:@sourcegraph\/)?amp(?:-code)?\/") ||
            Regex.IsMatch(cmd, @"(?:^|[\s""'])amp(?:\.cmd|\.ps1|\.js)?(?:$|[\s""'])")) return "amp";
        // An empty string means no known frontend, and is also returned for an empty command line.
        return "";
    }

    /// <summary>Checks whether a process name is an agent frontend.</summary>
    public static bool IsAgentFrontendName(string? name)
    {
        // Exact, case-insensitive match against the whole name. Paths or names with arguments do
        // not match.
        return !string.IsNullOrEmpty(name) && AgentFrontendNames.Contains(name);
    }

    /// <summary>Parses one CSV row with quote/comma semantics shared by terminal WMIC parsing.</summary>
    public static List<string> ParseDelimitedRow(string? line)
    {
        // Quotes toggle quoted mode and are not kept, and a doubled quote inside a quoted field
        // adds one literal quote. Commas split fields only outside quotes.
        var fields = new List<string>();
        var current = new StringBuilder();
        bool quoted = false;
        string input = line ?? "";
        for (int i = 0; i < input.Length; i++)
        {
            char ch = input[i];
            if (ch == '"')
            {
                if (quoted && i + 1 < input.Length && input[i + 1] == '"') { current.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (ch == ',' && !quoted)
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else current.Append(ch);
        }
        // The final field is always added, so "" gives one empty field and "a,b," gives three
        // fields with an empty last one.
        fields.Add(current.ToString());
        return fields;
    }

    private static string ToBaseName(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        string s = value.Trim().Trim('"');
        if (string.IsNullOrEmpty(s)) return "";
        // Takes whichever separator appears last, so both Windows and POSIX paths reduce to their
        // final segment.
        int slash = Math.Max(s.LastIndexOf('/'), s.LastIndexOf('\\'));
        return slash >= 0 ? s.Substring(slash + 1) : s;
    }

    private static string NormalizeCommandLinePath(string? value)
    {
        return (value ?? "").Trim().ToLowerInvariant().Replace('\\', '/');
    }

    /// <summary>
    /// Fails with value 0 when no key has a non-empty value or the trimmed text is not an
    /// invariant-culture integer.
    /// </summary>
    private static bool TryGetInt(IReadOnlyDictionary<string, string> raw, string keyA, string keyB, out int value)
    {
        value = 0;
        string? text = Get(raw, keyA, keyB);
        return !string.IsNullOrEmpty(text) && int.TryParse(text!.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Empty values count as absent, so an empty first key lets a later key supply the value.
    /// </summary>
    private static string? Get(IReadOnlyDictionary<string, string> raw, params string[] keys)
    {
        foreach (string key in keys)
        {
            if (raw.TryGetValue(key, out string? value) && !string.IsNullOrEmpty(value)) return value;
        }
        return null;
    }
}
