using System.Text.Json;
using Kebab.Shared;
using Kebab.Shared.Models;

namespace Kebab.Broker;

/// <summary>
/// Append-only JSONL records of what was done to the terminals: the activity log (create,
/// rename, kill, delete...), the input log and the TUI audit log of the broker's log folder,
/// which also keeps the latest screen in latestTUI.txt. A record that can't be written is
/// dropped; auditing never fails a request.
/// </summary>
internal static class AuditWriter
{
    private static readonly object Sync = new();

    public static void RecordActivity(string path, string action, string source, PtySession session, string message, Dictionary<string, object>? extra = null)
    {
        var record = Base(session, source);
        record["action"] = action;
        record["message"] = message;
        record["workdir"] = session?.Workdir;
        record["status"] = session?.Status;
        Append(path, record, extra);
    }

    public static void RecordTerminalInput(BrokerLogLayout? layout, PtySession session, string kind, string source, Dictionary<string, object>? data)
    {
        var record = Base(session, source);
        record["kind"] = kind;
        Append(layout?.InputLogFile, record, data);
    }

    public static void RecordTerminalTui(BrokerLogLayout? layout, PtySession session, string kind, string source, string message, Dictionary<string, object>? extra = null)
    {
        if (layout == null || session == null) return;
        var tui = PtySession.FormatTuiSnapshot(session.GetScreenSnapshot(0));
        var record = Base(session, source);
        record["kind"] = kind;
        record["message"] = message;
        record["cols"] = session.Cols;
        record["rows"] = session.Rows;
        record["tuiHash"] = PtySession.TuiHash(tui);
        Append(layout.TuiAuditLogFile, record, extra);
        try
        {
            lock (Sync) File.WriteAllText(layout.LatestTuiFile, tui + "\n");
        }
        catch { }
    }

    private static Dictionary<string, object?> Base(PtySession session, string source) => new()
    {
        ["at"] = DateTime.UtcNow.ToString("O"),
        ["source"] = source,
        ["id"] = session?.id_safe(),
        ["name"] = session?.Name,
    };

    private static void Append(string? path, Dictionary<string, object?> record, Dictionary<string, object>? extra)
    {
        if (string.IsNullOrEmpty(path)) return;
        if (extra != null)
            foreach (var kv in extra) record[kv.Key] = kv.Value;
        try
        {
            var line = JsonSerializer.Serialize(record, KebabJson.Options) + "\n";
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, line);
            }
        }
        catch { }
    }
}
