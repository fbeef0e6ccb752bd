/*
 * Starts the broker process and runs it until it is told to stop. Main reads the data folder,
 * token, sidecar path and port from the environment and opens the log file, then binds the
 * loopback HTTP listener. After that it publishes the descriptor and state, starts accepting
 * requests and refreshes the descriptor and state every 5 s. A browser-kind broker then waits on
 * its browser or a stop request. A terminal-kind broker instead runs the sweep loop, which reaps
 * sessions and ends the broker after a period with no sessions. Both paths finish in Shutdown,
 * which runs at most once and undoes what startup published.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Kebab.Shared;
using Kebab.Shared.Ipc;
using Kebab.Shared.Models;

namespace Kebab.Broker;

/// <summary>The broker's start: settings from the BrokerLaunch environment, the HTTP listener,
/// discovery (descriptor and sidecar file), the sweeps and the way out.</summary>
internal static partial class Program
{
    private static string BrokerLogFilePath = "";
    private static HttpListener? _listener;
    /// <summary>
    /// Completed by SIGTERM or Ctrl+C; RunContinuationsAsynchronously keeps the awaiting code off
    /// the signal handler's thread.
    /// </summary>
    private static readonly TaskCompletionSource ExitRequested = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private static PosixSignalRegistration? _sigterm;
    /// <summary>
    /// 0 until Shutdown first runs, then 1; swapped atomically so a second call returns at once.
    /// </summary>
    private static int _shutDown;

    private static async Task<int> Main(string[] args)
    {
        // Hides this process's console window on Windows when it has one; 0 is the Win32 hide
        // command.
        if (OperatingSystem.IsWindows() && GetConsoleWindow() is var console && console != 0) ShowWindow(console, 0);

        var dataDir = Environment.GetEnvironmentVariable(BrokerLaunch.DataDirEnv);
        DataDir = string.IsNullOrWhiteSpace(dataDir) ? Path.Combine(Path.GetTempPath(), "kebab-broker") : Path.GetFullPath(dataDir);
        Directory.CreateDirectory(DataDir);
        Token = Environment.GetEnvironmentVariable(BrokerLaunch.TokenEnv) ?? "";
        // Without a token from the launcher, a random 32-hex-digit GUID is used.
        if (Token.Length == 0) Token = Guid.NewGuid().ToString("N");
        SidecarFile = Environment.GetEnvironmentVariable(BrokerLaunch.SidecarEnv) ?? "";
        StateFile = Path.Combine(DataDir, "broker-state.json");
        ActivityLogPath = Path.Combine(DataDir, "logs", "terminal-activity.jsonl");
        var pid = Environment.ProcessId;
        try
        {
            LogLayout = BrokerLogLayout.Build(StateFile, pid);
            LogLayout.Ensure();
            BrokerLogFilePath = Path.Combine(LogLayout.LogDir, "broker.log");
            LogFile = new StreamWriter(new FileStream(BrokerLogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        }
        catch (Exception ex)
        {
            // Without a log folder the broker keeps running; Log still writes to stderr because
            // LogFile stays null.
            LogLayout = null;
            Log("[broker] no log folder: " + ex.Message);
        }

        // A missing or unparsable port becomes 0, meaning pick a free one; failing to listen ends
        // the broker with exit code 1.
        if (!StartListener(int.TryParse(Environment.GetEnvironmentVariable(BrokerLaunch.PortEnv), out var port) ? port : 0))
            return 1;

        // Only terminal brokers publish output, so browser brokers leave _outputRing null.
        if (BrokerKind != "browser")
            _outputRing = SharedRingBuffer.Create(OutputRingName(pid), OutputRingCapacityBytes);

        try
        {
            LogLayout?.WriteMetadata(new { pid, port = Port, kind = BrokerKind, startedAt = StartedUtc.ToString("O"), dataDir = DataDir, stateFile = StateFile });
        }
        catch { }
        // Published only after the listener is bound, so the advertised port is already accepting.
        PublishDescriptor();
        PersistRunningTerminalsState("startup");
        // Not awaited: the loop runs for the broker's lifetime and ends when Shutdown stops the
        // listener.
        _ = AcceptLoop(_listener!);
        Log($"[broker] {BrokerKind} broker pid={pid} listening on http://127.0.0.1:{Port}/ data={DataDir}");

        // Setting Cancel stops the default termination so Main can reach Shutdown.
        _sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; ExitRequested.TrySetResult(); });
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; ExitRequested.TrySetResult(); };
        // First fires after 5 s, then every 5 s, keeping the state file and descriptor current.
        _heartbeatTimer = new Timer(_ =>
        {
            PersistRunningTerminalsState("heartbeat");
            PublishDescriptor();
        }, null, 5000, 5000);

        var code = 0;
        if (BrokerKind == "browser")
        {
            var browser = RunBrowserAsync();
            // If the browser task ends first, its result is the exit code; otherwise the code
            // stays 0 and the browser gets up to 15 s to close, with a timeout or failure only
            // logged.
            if (await Task.WhenAny(browser, ExitRequested.Task) == browser) code = await browser;
            else
            {
                // Asked to stop: Chrome closes its profile cleanly before the broker goes.
                try { await CloseBrowserGracefully().WaitAsync(TimeSpan.FromSeconds(15)); }
                catch (Exception ex) { Log("[broker] browser close on stop: " + ex.Message); }
            }
        }
        else
            await RunTerminalSweepsAsync();
        Shutdown();
        return code;
    }

    /// <summary>Binds http://127.0.0.1:{port}/, picking a free port when none is given.</summary>
    private static bool StartListener(int port)
    {
        // Retries only apply when no port was configured: each attempt probes a fresh port, since
        // a probed port can be taken before HttpListener binds it. A configured port that fails
        // returns false after one attempt.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            Port = port > 0 ? port : FreeLoopbackPort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            try
            {
                listener.Start();
                _listener = listener;
                return true;
            }
            catch (HttpListenerException ex)
            {
                Log($"[broker] cannot listen on port {Port}: {ex.Message}");
                listener.Close();
                if (port > 0) return false;
            }
        }
        return false;
    }

    private static int FreeLoopbackPort()
    {
        // Binding port 0 makes the OS choose a free loopback port; the probe is stopped at once so
        // the listener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static async Task AcceptLoop(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            // Once the listener is stopped, GetContextAsync throws and IsListening is false, so
            // the loop ends quietly; other failures are logged and accepting continues.
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            catch (Exception ex)
            {
                Log("[broker] accept failed: " + ex.Message);
                continue;
            }
            // Each request runs on the thread pool so a slow handler does not block accepting the
            // next one.
            _ = Task.Run(() => HandleUnifiedRequest(ctx));
        }
    }

    /// <summary>The descriptor (port, token, pid, log paths) into this broker's discovery map and
    /// the sidecar file the parent named.</summary>
    private static void PublishDescriptor()
    {
        var json = JsonSerializer.Serialize(CurrentBrokerSnapshot(), KebabJson.Options);
        BrokerDescriptor.Publish(json);
        if (SidecarFile.Length == 0) return;
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(SidecarFile));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Writing a temp file and then moving it over the target keeps readers from seeing a
            // half-written sidecar.
            var tmp = SidecarFile + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, SidecarFile, overwrite: true);
        }
        catch (Exception ex)
        {
            Log("[broker] sidecar write failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Terminal kind: every SweepIntervalMs the retention policy reaps what is due; the broker
    /// ends once it has held no session for EmptyBrokerExitMs, or when asked to stop.
    /// </summary>
    private static async Task RunTerminalSweepsAsync()
    {
        var lastSweep = DateTime.UtcNow;
        while (!ExitRequested.Task.IsCompleted)
        {
            // Wakes every 250 ms, or every SweepIntervalMs if that is smaller, or at once on a
            // stop request. With SweepIntervalMs of 5000, a sweep runs about every 20th wake-up.
            await Task.WhenAny(Task.Delay(Math.Min(250, SweepIntervalMs)), ExitRequested.Task);
            var now = DateTime.UtcNow;
            if ((now - lastSweep).TotalMilliseconds >= SweepIntervalMs)
            {
                lastSweep = now;
                SweepTerminals(now);
            }
            if (!Sessions.IsEmpty)
            {
                _emptySinceUtc = null;
                continue;
            }
            // The empty timer starts at the first wake-up that finds no session and is reset
            // whenever one exists, so the broker exits only after an unbroken empty stretch.
            _emptySinceUtc ??= now;
            if ((now - _emptySinceUtc.Value).TotalMilliseconds >= EmptyBrokerExitMs)
            {
                Log($"[broker] no session for {EmptyBrokerExitMs} ms; exiting");
                return;
            }
        }
    }

    private static void SweepTerminals(DateTime now)
    {
        // Iterates a copy so removing reaped sessions does not disturb the enumeration.
        foreach (var (id, session) in Sessions.ToArray())
        {
            var decision = RetentionDecision(session);
            if (decision.State != "reaping") continue;
            session.MarkExitHint("reaped:" + decision.Reason);
            session.Kill("reaped:" + decision.Reason);
            // Removed from Sessions before Dispose, so lookups no longer find a session that is
            // being torn down.
            Sessions.TryRemove(id, out _);
            session.Dispose();
            ClearReliableTerminalFrames(id);
            AuditWriter.RecordActivity(ActivityLogPath, "terminal/reap", "broker", session, $"reaped {session.Name} ({decision.Reason})");
            Log($"[broker] reaped {id} ({decision.Reason})");
            // State is written after each reap, so the file drops reaped sessions without waiting
            // for the heartbeat.
            PersistRunningTerminalsState("reap");
        }
    }

    /// <summary>Leaves its sessions in broker-state.json as they stood (or takes its slice out
    /// when it has none), ends the terminals, and removes the descriptor, the output ring and the
    /// sidecar file.</summary>
    private static void Shutdown()
    {
        if (Interlocked.Exchange(ref _shutDown, 1) != 0) return;
        _heartbeatTimer?.Dispose();
        // Written before the sessions are disposed so their last state is recorded; with no
        // sessions the broker's slice is removed instead.
        PersistRunningTerminalsState("shutdown", leaving: Sessions.IsEmpty);
        try { _listener?.Stop(); } catch { }
        foreach (var session in Sessions.Values)
        {
            try { session.Dispose(); } catch { }
        }
        _outputRing?.Dispose();
        BrokerDescriptor.RemoveStale(Environment.ProcessId);
        if (SidecarFile.Length > 0) try { File.Delete(SidecarFile); } catch { }
        // Logged before LogFile is disposed so this line still reaches the file.
        Log("[broker] stopped");
        LogFile?.Dispose();
    }
}
