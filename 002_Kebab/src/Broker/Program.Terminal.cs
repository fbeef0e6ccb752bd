/*
 * Helpers the request handlers use for terminals: logging, JSON responses, key mapping, session
 * snapshots, and output publishing. Session state is persisted into broker-state.json, a file
 * shared by all brokers of one data folder. A process-wide lock and an exclusive lock file
 * serialise the read–merge–write so each broker replaces only its own slice. Output bytes go to a
 * shared ring and, as text, to the session's websocket clients. Retention is decided in one place,
 * RetentionDecision, which both the listings and the sweep use.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Kebab.Shared;
using Kebab.Shared.Ipc;
using Kebab.Shared.Json;
using Kebab.Shared.Models;

namespace Kebab.Broker;

/// <summary>The helpers the router (Program.Routes.cs) calls for terminals.</summary>
internal static partial class Program
{
    /// <summary>Terminal broker: every session's output, in the order it came, for dalnolor's
    /// TerminalOutputHub (ring kebab-broker-pid{pid}-out).</summary>
    private const int OutputRingCapacityBytes = 1024 * 1024;
    /// <summary>
    /// Null in browser brokers and until Main creates it, hence the null-conditional calls on it.
    /// </summary>
    private static SharedRingBuffer? _outputRing;
    private static readonly object LogLock = new();

    internal static string OutputRingName(int pid) => $"kebab-broker-pid{pid}-out";

    /// <summary>
    /// Each line is timestamped in UTC ISO 8601 format. The lock keeps lines from different threads
    /// whole, and each sink has its own try so a failing stderr does not stop the file write.
    /// </summary>
    internal static void Log(string message)
    {
        var line = $"{DateTime.UtcNow:O} {message}";
        lock (LogLock)
        {
            try { Console.Error.WriteLine(line); } catch { }
            try { LogFile?.WriteLine(line); } catch { }
        }
    }

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static async Task WriteJson(HttpListenerResponse res, int status, object payload) =>
        await WriteJsonRaw(res, status, JsonSerializer.Serialize(payload, KebabJson.Options));

    private static async Task WriteJsonRaw(HttpListenerResponse res, int status, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        res.StatusCode = status;
        res.ContentType = "application/json; charset=utf-8";
        // Setting the length before writing lets HttpListener send the body without chunking;
        // Close then ends the response.
        res.ContentLength64 = bytes.Length;
        await res.OutputStream.WriteAsync(bytes);
        res.Close();
    }

    /// <summary>The request body as JSON; an undefined element when it is empty or not JSON.</summary>
    private static async Task<JsonElement> ReadJson(HttpListenerRequest req)
    {
        // Returns a default JsonElement, whose ValueKind is Undefined, for no body, a blank body
        // or invalid JSON, so callers never get an exception for a bad body.
        if (!req.HasEntityBody) return default;
        using var reader = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return default;
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Cloned because the element would otherwise become unusable once the JsonDocument is
            // disposed.
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static async Task<(string senderName, string reason)> ReadAiCreds(HttpListenerRequest req)
    {
        var body = await ReadJson(req);
        // Each value defaults to "" and null is turned into "", so both strings come back trimmed
        // and never null.
        return ((JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "senderName"), "") ?? "").Trim(),
                (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "reason"), "") ?? "").Trim());
    }

    /// <summary>A blank workdir is the home folder; "~" is expanded; the result is absolute.</summary>
    private static string NormalizeWorkdir(string workdir)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var w = (workdir ?? "").Trim();
        if (w.Length == 0) return home;
        if (w == "~") return home;
        // Only "~/" is expanded; "~user" or "~\\" stay as written. For example, "~/src" becomes
        // home/src, and a relative path like "src" is resolved against the current directory.
        if (w.StartsWith("~/")) w = Path.Combine(home, w[2..]);
        return Path.GetFullPath(w);
    }

    /// <summary>
    /// Log fields are null when the log folder could not be created.
    /// </summary>
    private static BrokerSnapshot CurrentBrokerSnapshot() => new()
    {
        Port = Port,
        Host = "127.0.0.1",
        Token = Token,
        Pid = Environment.ProcessId,
        StartedAt = StartedUtc.ToString("O"),
        LogRootDir = LogLayout?.LogRootDir,
        LogDir = LogLayout?.LogDir,
        StderrFile = LogLayout?.StderrFile,
        StdoutStderrFile = LogLayout?.StdoutStderrFile,
        RuntimeLogFile = LogLayout?.RuntimeLogFile,
        InputLogFile = LogLayout?.InputLogFile,
        TuiAuditLogFile = LogLayout?.TuiAuditLogFile,
        LatestTuiFile = LogLayout?.LatestTuiFile,
        MetadataFile = LogLayout?.MetadataFile,
        BrokerLogFile = BrokerLogFilePath,
    };

    private static SessionSnapshot SnapshotPtySession(PtySession s)
    {
        var broker = CurrentBrokerSnapshot();
        // UpdatedAt is the time of this snapshot, not of the session's last change.
        return new SessionSnapshot
        {
            Id = s.Id,
            Name = s.Name,
            Pid = s.Pid,
            Status = s.Status,
            Command = s.Command.ToList(),
            Workdir = s.Workdir,
            Cols = s.Cols,
            Rows = s.Rows,
            CreatedAt = s.CreatedUtc.ToString("O"),
            UpdatedAt = DateTime.UtcNow.ToString("O"),
            LastOutputAt = s.LastOutputUtc.ToString("O"),
            IsIdle = s.IsIdle,
            BrokerHost = broker.Host,
            BrokerToken = broker.Token,
            BrokerPid = broker.Pid,
            BrokerPort = broker.Port,
            BrokerStartedAt = broker.StartedAt,
            BrokerLogDir = broker.LogDir,
            BrokerStderrFile = broker.StderrFile,
            BrokerStdoutStderrFile = broker.StdoutStderrFile,
            BrokerRuntimeLogFile = broker.RuntimeLogFile,
            BrokerInputLogFile = broker.InputLogFile,
            BrokerTuiAuditLogFile = broker.TuiAuditLogFile,
            BrokerLatestTuiFile = broker.LatestTuiFile,
            ExitCode = s.ExitCode,
            ExitReason = s.ExitReason,
            ExitAt = s.ExitAt,
        };
    }

    /// <summary>One terminal as the listings and the info route show it; the AI flavour adds
    /// what a person is typing there.</summary>
    private static object SessionInfo(PtySession s, bool isAi)
    {
        // Uses the same rules as the sweep, so retentionState "reaping" here is what
        // SweepTerminals acts on.
        var decision = RetentionDecision(s);
        var info = new Dictionary<string, object?>
        {
            ["id"] = s.id_safe(),
            ["name"] = s.Name,
            ["pid"] = s.Pid,
            ["status"] = s.Status,
            ["running"] = s.IsRunning,
            ["workdir"] = s.Workdir,
            ["command"] = s.Command,
            ["cols"] = s.Cols,
            ["rows"] = s.Rows,
            ["createdAt"] = s.CreatedUtc.ToString("O"),
            ["lastOutputAt"] = s.LastOutputUtc.ToString("O"),
            ["isIdle"] = s.IsIdle,
            ["idleForMs"] = s.IdleForMs,
            ["temporary"] = s.Temporary,
            ["retentionState"] = decision.State,
            ["reapInMs"] = decision.ReapInMs,
            ["exitCode"] = s.ExitCode,
            ["exitReason"] = s.ExitReason,
            ["exitAt"] = s.ExitAt,
            ["activeProgram"] = null,
            ["pendingAiDelivery"] = s.PendingAiDelivery,
        };
        if (isAi)
        {
            // Passes the current Unix time in milliseconds and two fixed values to the human-input
            // tracker; only its state and length are exposed.
            var human = s.HumanInput.Snapshot(NowMs(), 15000L, 60000L);
            info["humanInputState"] = human.State;
            info["humanInputLength"] = human.Length;
        }
        return info;
    }

    /// <summary>
    /// Evaluated against the current time, so repeated calls can move a session from one state to
    /// the next.
    /// </summary>
    private static TerminalReapDecision RetentionDecision(PtySession s) =>
        TerminalRetentionPolicy.Evaluate(new TerminalRetentionSnapshot
        {
            Status = s.Status,
            ExitReason = s.ExitReason,
            Temporary = s.Temporary,
            IsIdle = s.IsIdle,
            IdleForMs = s.IdleForMs,
            ExitAt = s.ExitAt,
        }, TemporaryTiming, ExitedSessionRetentionMs, DateTime.UtcNow);

    /// <summary>
    /// Writes this broker's slice of broker-state.json: the brokers of one data folder share the
    /// file, and each replaces only its own broker and sessions. <paramref name="leaving"/>
    /// takes the slice out.
    /// </summary>
    internal static void PersistRunningTerminalsState(string reason, bool leaving = false)
    {
        if (string.IsNullOrEmpty(StateFile)) return;
        try
        {
            // The in-process lock serialises the heartbeat timer, reaps and shutdown; the file
            // lock serialises other brokers writing the same file.
            lock (StatePersistLock)
            {
                using var fileLock = LockStateFile();
                var mine = CurrentBrokerSnapshot();
                var sessions = leaving ? new List<SessionSnapshot>() : Sessions.Values.Select(SnapshotPtySession).ToList();
                // Reads the current file, replaces this broker's entry and sessions, and writes
                // atomically. Passing null for the broker while leaving removes its slice.
                RunningTerminalsState.Merge(RunningTerminalsState.ReadFromFile(StateFile), mine, leaving ? null : mine, sessions)
                    .WriteAtomic(StateFile);
            }
        }
        catch (Exception ex)
        {
            Log($"[state] persist ({reason}) failed: {ex.Message}");
        }
    }

    /// <summary>Holds broker-state.json.lock exclusively, so brokers sharing the file write it in turn.</summary>
    private static FileStream LockStateFile()
    {
        var deadline = Environment.TickCount64 + 2000;
        while (true)
        {
            // FileShare.None makes the open fail while another broker holds the lock. Retries
            // happen every 10 ms for up to 2 s; after that the IOException propagates and the
            // caller logs the failed persist.
            try { return new FileStream(StateFile + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (Environment.TickCount64 < deadline) { Thread.Sleep(10); }
        }
    }

    /// <summary>Forgets the input frames already taken from a terminal's websocket clients.</summary>
    private static void ClearReliableTerminalFrames(string id)
    {
        // The trailing "|" keeps id "ab" from matching keys of session "abc".
        foreach (var key in ReliableTerminalFrames.Keys.Where(k => k.StartsWith(id + "|", StringComparison.Ordinal)))
            ReliableTerminalFrames.TryRemove(key, out _);
    }

    /// <summary>A session's output: into the output ring and to its websocket clients.</summary>
    internal static void PublishOutput(PtySession session, ReadOnlySpan<byte> bytes, string text)
    {
        // Raw bytes always go to the ring; websocket clients are sent a frame only when the
        // decoded text is non-empty.
        _outputRing?.TryWrite(bytes);
        if (text.Length > 0) SendToPeers(session.Id, null, Kebab.Shared.Ws.WebSocketFrame.BuildPty(text));
    }

    /// <summary>The bytes a named key sends (xterm sequences); any other text is sent as it is.</summary>
    private static string MapKey(string key)
    {
        // Names are matched exactly, so they must be lowercase; "Enter" falls through and is sent
        // as literal text.
        switch (key)
        {
            case "enter": case "return": return "\r";
            case "tab": return "\t";
            case "shift+tab": case "backtab": return "\x1b[Z";
            case "escape": case "esc": return "\x1b";
            case "backspace": return "\x7f";
            case "space": return " ";
            case "up": return "\x1b[A";
            case "down": return "\x1b[B";
            case "right": return "\x1b[C";
            case "left": return "\x1b[D";
            case "home": return "\x1b[H";
            case "end": return "\x1b[F";
            case "pageup": return "\x1b[5~";
            case "pagedown": return "\x1b[6~";
            case "insert": return "\x1b[2~";
            case "delete": case "del": return "\x1b[3~";
            case "f1": return "\x1bOP";
            case "f2": return "\x1bOQ";
            case "f3": return "\x1bOR";
            case "f4": return "\x1bOS";
            case "f5": return "\x1b[15~";
            case "f6": return "\x1b[17~";
            case "f7": return "\x1b[18~";
            case "f8": return "\x1b[19~";
            case "f9": return "\x1b[20~";
            case "f10": return "\x1b[21~";
            case "f11": return "\x1b[23~";
            case "f12": return "\x1b[24~";
        }
        // ctrl+c, ctrl-c, c-c, ^c → the control character.
        foreach (var prefix in new[] { "ctrl+", "ctrl-", "c-", "^" })
        {
            if (key.StartsWith(prefix) && key.Length == prefix.Length + 1)
            {
                var ch = key[^1];
                // Letters map to 1–26, so "ctrl+c" is 'c' − 'a' + 1 = 3. Characters from '@' to
                // '_' map to 0–31, so "^[" is 27 (escape) and "^C" is also 3.
                if (ch >= 'a' && ch <= 'z') return ((char)(ch - 'a' + 1)).ToString();
                if (ch >= '@' && ch <= '_') return ((char)(ch - '@')).ToString();
            }
        }
        // Anything unmatched, including "ctrl+" followed by a digit, is sent unchanged.
        return key;
    }

    /// <summary>Lowercase hex of the UTF-8 bytes.</summary>
    private static string ToHex(string s) => Convert.ToHexString(Encoding.UTF8.GetBytes(s ?? "")).ToLowerInvariant();
}
