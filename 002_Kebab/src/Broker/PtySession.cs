/*
 * Runs one program on a pseudo-terminal and keeps a text model of what it draws. Start builds a
 * fresh TerminalScreen and IPty, bumps a generation number, and starts a background thread that
 * reads output, decodes it, feeds the screen under the lock and passes each chunk to
 * Program.PublishOutput. The generation number ties every reader thread to one start, so after
 * Reset or Dispose a reader from the replaced program stops touching state. Kill and the end of a
 * reader both go through MarkExited, which records the exit once per generation. Status, exit
 * fields, screen, generation, exit hint and pending AI delivery are guarded by _sync.
 */
using System.Security.Cryptography;
using System.Text;
using Kebab.Shared.Models;

namespace Kebab.Broker;

/// <summary>
/// One terminal: a program running on a pseudo-terminal (UnixPty; WindowsPty on Windows), the
/// screen it draws (TerminalScreen), and the bookkeeping the routes report (status, exit, idle
/// time, pending AI delivery, what a person is typing).
/// </summary>
internal sealed class PtySession : IDisposable
{
    /// <summary>Output quieter than this makes the terminal idle.</summary>
    private const long IdleAfterMs = 2000;

    /// <summary>Variables that switch colour off; the terminal's programs get colour.</summary>
    internal static IEnumerable<string> ColourSuppressingVariables { get; } =
        new[] { "NO_COLOR", "NODE_DISABLE_COLORS", "ANSI_COLORS_DISABLED" };

    private readonly object _sync = new();
    private readonly Dictionary<string, string>? _env;
    private TerminalScreen _screen;
    private IPty? _pty;
    /// <summary>
    /// Raised by every Start, Reset and Dispose; a reader thread carries the value it was started
    /// with and gives up once the two differ.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Becomes ExitReason at the next exit; empty means MarkExited falls back to "process-exit",
    /// and Start empties it again.
    /// </summary>
    private string _exitHint = "";
    private PendingAiDelivery? _pendingAiDelivery;
    private bool _disposed;

    public PtySession(string id, string name, string workdir, int cols, int rows, List<string>? command, Dictionary<string, string>? env)
    {
        Id = id;
        Name = string.IsNullOrWhiteSpace(name) ? id : name.Trim();
        Workdir = workdir ?? "";
        // The same floors Resize applies: a request for 10x3 gives 20x5.
        Cols = Math.Max(20, cols);
        Rows = Math.Max(5, rows);
        Command = command is { Count: > 0 } ? command : new List<string> { OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/bash" };
        _env = env;
        _screen = new TerminalScreen(Cols, Rows);
        CreatedUtc = DateTime.UtcNow;
        LastOutputUtc = CreatedUtc;
        LastInputUtc = CreatedUtc;
    }

    public string Id { get; }
    public string Name { get; private set; }
    public string Workdir { get; }
    public List<string> Command { get; }
    public int Cols { get; private set; }
    public int Rows { get; private set; }
    public bool Temporary { get; set; }
    public DateTime CreatedUtc { get; }
    public DateTime LastOutputUtc { get; private set; }
    public DateTime LastInputUtc { get; private set; }
    public string Status { get; private set; } = "created";
    public bool IsRunning => Status == "running";
    public int Pid { get; private set; }
    public int? ExitCode { get; private set; }
    public string? ExitReason { get; private set; }
    public string? ExitAt { get; private set; }
    public HumanInputTracker HumanInput { get; } = new();

    public long IdleForMs
    {
        get
        {
            // Counts from the later of output and input, so typing alone also keeps a running
            // terminal from going idle.
            var last = LastOutputUtc > LastInputUtc ? LastOutputUtc : LastInputUtc;
            return Math.Max(0L, (long)(DateTime.UtcNow - last).TotalMilliseconds);
        }
    }

    /// <summary>
    /// A terminal that is not running is always idle; a running one becomes idle after 2000 ms with
    /// neither output nor input.
    /// </summary>
    public bool IsIdle => !IsRunning || IdleForMs >= IdleAfterMs;

    public PendingAiDelivery? PendingAiDelivery
    {
        get { lock (_sync) return _pendingAiDelivery; }
    }

    public string id_safe() => Id ?? "";

    public void Rename(string name) => Name = name;

    public void SetPendingAiDelivery(PendingAiDelivery delivery)
    {
        lock (_sync) _pendingAiDelivery = delivery;
    }

    public void ClearPendingAiDelivery()
    {
        lock (_sync) _pendingAiDelivery = null;
    }

    /// <summary>Starts the program; throws when the terminal can't be made.</summary>
    public void Start()
    {
        IPty pty;
        int generation;
        lock (_sync)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PtySession));
            // A restarted program draws on a blank screen; Reply types the screen's device answers
            // (such as cursor position reports) back into the program, and errors are swallowed
            // because the program may already be gone.
            _screen = new TerminalScreen(Cols, Rows) { Reply = s => { try { Write(s); } catch { } } };
            pty = OperatingSystem.IsWindows()
                ? new WindowsPty(Cols, Rows, Workdir, Command[0], Command.Skip(1).ToList(), _env)
                : new UnixPty(Cols, Rows, Workdir, Command[0], Command.Skip(1).ToList(), _env);
            _pty = pty;
            // Captured inside the lock so the reader thread compares against exactly this start.
            generation = ++_generation;
            Pid = pty.ProcessId;
            Status = "running";
            ExitCode = null;
            ExitReason = null;
            ExitAt = null;
            _exitHint = "";
        }
        // The threads start after the lock is released; being background threads, they don't keep
        // the process alive.
        new Thread(() => Pump(pty, generation)) { IsBackground = true, Name = "pty-" + Id }.Start();
        // Only the Unix terminal has an error stream to drain; each of its lines is logged.
        if (pty is UnixPty unixPty)
            new Thread(() => DrainErrors(unixPty)) { IsBackground = true, Name = "pty-err-" + Id }.Start();
    }

    private void Pump(IPty pty, int generation)
    {
        var buffer = new byte[65536];
        // The decoder keeps an incomplete UTF-8 sequence between reads, so a character split
        // across two reads decodes whole; chars is sized so one full read always fits.
        var decoder = Encoding.UTF8.GetDecoder();
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        try
        {
            var stream = pty.OutputStream;
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                var count = decoder.GetChars(buffer, 0, n, chars, 0);
                var text = new string(chars, 0, count);
                lock (_sync)
                {
                    // A newer start or a Dispose changed the generation: this reader belongs to a
                    // replaced program, so it leaves without feeding the screen, publishing, or
                    // marking an exit.
                    if (generation != _generation) return;
                    _screen.Feed(text);
                    LastOutputUtc = DateTime.UtcNow;
                }
                // Published outside the lock, with both the raw bytes of this read and their
                // decoded text.
                Program.PublishOutput(this, new ReadOnlySpan<byte>(buffer, 0, n), text);
            }
        }
        catch (Exception ex)
        {
            Program.Log($"[pty] {Id} read ended: {ex.Message}");
        }
        // Output ended or failed; waiting for the exit code, and persisting the running terminals
        // only when this call is the one that recorded the exit.
        if (MarkExited(generation, pty.TryGetExitCode(block: true)))
            Program.PersistRunningTerminalsState("session-exit");
    }

    /// <summary>Records the end of the program started as <paramref name="generation"/>; false
    /// when that was already recorded (or a newer start replaced it).</summary>
    private bool MarkExited(int generation, int? code)
    {
        lock (_sync)
        {
            if (generation != _generation) return false;
            // Kept even after the exit is recorded: Kill may record the exit with no code, and the
            // reader's blocking wait fills it in later while the generation is unchanged.
            ExitCode ??= code;
            // Once the status is no longer running, later calls return false, so logging and
            // persisting happen once per start.
            if (Status != "running") return false;
            Status = "exited";
            ExitReason = _exitHint.Length > 0 ? _exitHint : "process-exit";
            ExitAt = DateTime.UtcNow.ToString("O");
        }
        Program.Log($"[pty] {Id} exited code={code?.ToString() ?? "?"} reason={ExitReason}");
        return true;
    }

    private void DrainErrors(UnixPty pty)
    {
        try
        {
            using var reader = new StreamReader(pty.ErrorStream);
            string? line;
            while ((line = reader.ReadLine()) != null) Program.Log($"[pty] {Id} bridge: {line}");
        }
        catch { }
    }

    /// <summary>Types <paramref name="text"/> into the terminal.</summary>
    public void Write(string text)
    {
        // Empty text does nothing, even on a terminal that is not running.
        if (string.IsNullOrEmpty(text)) return;
        var pty = _pty;
        // Callers such as the websocket handler catch this and log the input as dropped.
        if (pty == null || !IsRunning) throw new InvalidOperationException("terminal is not running");
        var bytes = Encoding.UTF8.GetBytes(text);
        pty.InputStream.Write(bytes, 0, bytes.Length);
        LastInputUtc = DateTime.UtcNow;
    }

    /// <summary>Writes <paramref name="seq"/> only while the screen still hashes to
    /// <paramref name="expectedHash"/>; otherwise gives the current hash.</summary>
    public bool TryWriteIfTuiHash(string expectedHash, string seq, out string currentHash)
    {
        lock (_sync)
        {
            // Hashes the visible rows joined with "\n"; the comparison ignores case, so an
            // uppercase hex hash from a client still matches.
            currentHash = TuiHash(FormatTuiSnapshot(_screen.Snapshot(0)));
            if (!string.Equals(currentHash, expectedHash, StringComparison.OrdinalIgnoreCase)) return false;
            // Holding _sync here keeps the reader thread from feeding new output between the hash
            // check and the write.
            Write(seq);
            return true;
        }
    }

    /// <summary>Lowercase hex SHA-256 of the UTF-8 tui text, as the clients compute it.</summary>
    public static string TuiHash(string tui) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(tui ?? ""))).ToLowerInvariant();

    public ScreenSnapshot GetScreenSnapshot(int n)
    {
        lock (_sync) return _screen.Snapshot(n);
    }

    public static string FormatTuiSnapshot(ScreenSnapshot snap) => string.Join("\n", snap.Lines);

    public List<string> LastLines(int n)
    {
        lock (_sync) return _screen.TailLines(n);
    }

    public long OutputLineCount
    {
        get { lock (_sync) return _screen.TotalLines; }
    }

    public void Resize(int cols, int rows)
    {
        // Screen and size change under the lock, and the pty after it is released; before Start
        // there is no pty and only the model is resized.
        cols = Math.Max(20, cols);
        rows = Math.Max(5, rows);
        lock (_sync)
        {
            Cols = cols;
            Rows = rows;
            _screen.Resize(cols, rows);
        }
        _pty?.Resize(cols, rows);
    }

    /// <summary>The exit reason to report when the program ends next.</summary>
    public void MarkExitHint(string reason)
    {
        lock (_sync) _exitHint = reason ?? "";
    }

    /// <summary>Ends the program (hang-up, then kill); the session stays, exited.</summary>
    public void Kill(string reason)
    {
        IPty? pty;
        int generation;
        lock (_sync)
        {
            // The first reason wins: a hint from MarkExitHint or an earlier Kill is not replaced.
            if (_exitHint.Length == 0) _exitHint = reason ?? "";
            pty = _pty;
            generation = _generation;
        }
        // Never started: the status stays "created".
        if (pty == null) return;
        // Non-blocking read before disposing; a null code can still be filled in by the reader
        // thread's blocking wait if the generation has not moved on.
        var code = pty.TryGetExitCode();
        pty.Dispose();
        MarkExited(generation, code);
    }

    /// <summary>Ends the program if it runs and starts it again on a clean screen.</summary>
    public void Reset()
    {
        Kill("terminal-reset");
        // The old reader now sees a different generation, so output still buffered from the killed
        // program is dropped and its MarkExited returns false.
        lock (_sync) _generation++;
        Start();
    }

    public void Dispose()
    {
        Kill("terminal-disposed");
        lock (_sync)
        {
            // After this, Start throws ObjectDisposedException and any reader thread stops feeding
            // the screen.
            _disposed = true;
            _generation++;
            if (Status == "running") Status = "exited";
        }
    }
}

/// <summary>What PtySession uses of a pseudo-terminal: UnixPty on Linux, WindowsPty on Windows.</summary>
internal interface IPty : IDisposable
{
    Stream InputStream { get; }
    Stream OutputStream { get; }
    int ProcessId { get; }
    void Resize(int cols, int rows);
    /// <summary>
    /// PtySession calls this blocking from the reader thread once output ends, and non-blocking
    /// from Kill; null is logged as an unknown code.
    /// </summary>
    int? TryGetExitCode(bool block = false);
}
