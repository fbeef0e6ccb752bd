/*
 * Drives a Codex session in a terminal as a TUI agent. Input is pasted with bracketed-paste
 * markers and followed by Enter, /clear resets the context, status comes from AgentHooks by name,
 * and a "codex" factory is registered with AgentRuntime at module initialization. Internal helpers
 * parse a "resets 5 pm"-style usage-limit notice into a local reset time and report whether that
 * time plus a grace period has passed. Private helpers recognise working lines and ready-prompt
 * lines.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Kebab.Shared.AgentComposer;

namespace Kebab.DalnoLor;

public sealed class CodexTUIAgent : AbstractTUIAgent
{
    private readonly Func<string> _readTuiTail;
    private readonly Action<string> _sendInput;
    /// <summary>
    /// Seconds added to a parsed reset time before the limit counts as over.
    /// </summary>
    private const int UsageLimitPostResetGraceSeconds = 30;

    public CodexTUIAgent(string name, Func<string> readTuiTail, Action<string> sendInput)
    {
        Name = string.IsNullOrWhiteSpace(name) ? "codex" : name;
        _readTuiTail = readTuiTail ?? (() => "");
        _sendInput = sendInput ?? (_ => { });
    }

    [ModuleInitializer]
    internal static void RegisterTuiFactory()
    {
        AgentRuntime.RegisterTuiFactory("codex", t => new CodexTUIAgent(t.Name, t.ReadTuiTail, t.SendInput));
    }

    public override string Kind => "codex";

    /// <summary>
    /// True for any line containing "esc to interrupt" or "input disabled until setup completes",
    /// or a working-style word later followed by "interrupt".
    /// </summary>
    private static bool HasCodexWorkingLine(string line)
    {
        var low = (line ?? "").ToLowerInvariant();
        return Regex.IsMatch(low, "working \\([^)]*esc to interrupt", RegexOptions.IgnoreCase)
            || Regex.IsMatch(low, "esc to interrupt", RegexOptions.IgnoreCase)
            || Regex.IsMatch(low, "input disabled until setup completes", RegexOptions.IgnoreCase)
            || Regex.IsMatch(low, "\\b(working|thinking|generating|streaming|running)\\b[^\\n]*(esc to interrupt|interrupt)", RegexOptions.IgnoreCase);
    }
    protected override StatusResult TestStatus() => AgentHooks.StatusForName(Name);

    protected override void ActualSendMessage(string sender, string text, IReadOnlyList<AgentAttachment> attachments, bool force)
    {
        if (string.IsNullOrEmpty(text))
            return;
        if (force)
            _sendInput("\x1b");
        _sendInput("\x1b[200~" + text + "\x1b[201~");
        Thread.Sleep(80);
        _sendInput("\r");
    }

    public override string ResetContext()
    {
        _sendInput("/clear");
        _sendInput("\r");
        return "sent /clear";
    }
    /// <summary>
    /// Matches a line that holds only ›, &gt; or 👉, with optional surrounding whitespace.
    /// </summary>
    private static bool HasCodexReadyLine(string line)
        => Regex.IsMatch(line ?? "", "^\\s*[›>]\\s*$", RegexOptions.IgnoreCase) || Regex.IsMatch(line ?? "", "^\\s*👉\\s*$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Scans from the end and returns the last matching index, or -1 when nothing matches or either
    /// argument is null.
    /// </summary>
    private static int LastIndex(string[] lines, Func<string, bool> predicate)
    {
        if (lines is null || predicate is null)
            return -1;
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            if (predicate(lines[i]))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// False when no reset time can be parsed. Otherwise true only from 30 seconds after the parsed
    /// reset time.
    /// </summary>
    internal static bool UsageLimitResetPassed(string tui)
    {
        var reset = ParseUsageLimitResetLocal(tui);
        if (reset is null)
            return false;
        return DateTime.Now >= reset.Value.AddSeconds(UsageLimitPostResetGraceSeconds);
    }

    /// <summary>
    /// Takes the first "reset(s)" or "try again at" time and applies am/pm. For example, "resets
    /// 5:30 pm" gives 17:30 today and "12 am" gives hour 0. A missing minute counts as 0, and
    /// out-of-range values give null.
    /// </summary>
    internal static DateTime? ParseUsageLimitResetLocal(string tui)
    {
        if (string.IsNullOrEmpty(tui))
            return null;
        var m = UsageLimitResetRegex.Match(tui);
        if (!m.Success)
            return null;
        if (!int.TryParse(m.Groups[1].Value, out var hour))
            return null;
        var minute = 0;
        if (m.Groups[2].Success)
            int.TryParse(m.Groups[2].Value, out minute);
        if (hour < 0 || hour > 23 || minute < 0 || minute > 59)
            return null;

        var meridiem = m.Groups[3].Value.ToLowerInvariant();
        if (meridiem == "pm" && hour < 12)
            hour += 12;
        if (meridiem == "am" && hour == 12)
            hour = 0;
        if (hour < 0 || hour > 23)
            return null;

        var now = DateTime.Now;
        var resetAt = new DateTime(now.Year, now.Month, now.Day, hour, minute, 0, DateTimeKind.Local);
        // A reset that appears more than 6 hours past is moved to tomorrow. For example, at 23:00,
        // "resets 1 am" gives today's 01:00:30, which is before 17:00, so the result becomes
        // tomorrow's 01:00.
        if (resetAt.AddSeconds(UsageLimitPostResetGraceSeconds) < now.AddHours(-6))
            resetAt = resetAt.AddDays(1);
        return resetAt;
    }
    private static readonly Regex UsageLimitResetRegex = new(
        @"\b(?:resets?|try\s+again\s+at)\s+(\d{1,2})(?::(\d{2}))?\s*(am|pm)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
