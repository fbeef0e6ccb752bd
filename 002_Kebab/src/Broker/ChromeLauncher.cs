/*
 * Starts a headless Chrome or Edge for the browser broker and returns its process along with the
 * DevTools websocket URL. LaunchAsync first resolves an executable, configured or found on PATH.
 * It then clears any old DevToolsActivePort file and starts the browser with the flags from
 * BuildArguments, asking it for port 0. It polls the profile folder until the browser writes the
 * port it actually bound. The browser's output streams are read continuously, and the last stderr
 * lines are kept so an early exit can be reported with them.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Kebab.Shared.Cockpits.Browser;

namespace Kebab.Broker;

/// <summary>
/// Starts the browser-kind broker's Chrome: headless, with DevTools on a free loopback port that
/// Chrome reports in the profile's DevToolsActivePort file.
/// </summary>
internal static class ChromeLauncher
{
    internal sealed class LaunchOptions
    {
        /// <summary>
        /// Null or a path that does not exist makes ResolveExecutable search PATH instead.
        /// </summary>
        public string? ExecutablePath { get; init; }
        /// <summary>
        /// Used as both --user-data-dir and the folder polled for DevToolsActivePort, so it must
        /// not be shared between running browsers.
        /// </summary>
        public string UserDataDir { get; init; } = "";
        public string StartUrl { get; init; } = "about:blank";
        public int Width { get; init; } = 1280;
        public int Height { get; init; } = 800;
        /// <summary>scheme://host:port for --proxy-server; empty for a direct connection.</summary>
        public string ProxyServer { get; init; } = "";
        public string ProxyBypassList { get; init; } = "";
    }

    internal sealed class LaunchResult
    {
        public Process Process { get; init; } = null!;
        public string WebSocketDebuggerUrl { get; init; } = "";
        public string ExecutablePath { get; init; } = "";
    }

    /// <summary>
    /// Order matters: the first name that exists in any PATH directory wins, so on Windows
    /// chrome.exe is preferred over msedge.exe.
    /// </summary>
    private static readonly string[] CandidateNames =
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? new[] { "chrome.exe", "msedge.exe" }
            : new[] { "chromium", "chromium-browser", "google-chrome", "google-chrome-stable", "chrome" };

    /// <summary>The given path when it exists, else the first Chrome found on PATH.</summary>
    internal static string? ResolveExecutable(string? configured)
    {
        // A configured path that does not exist is not an error here; it silently falls back to
        // the PATH search.
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
            return configured;
        // Names are the outer loop and directories the inner one, so an earlier candidate name in
        // a later directory beats a later name in an earlier directory.
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        foreach (var name in CandidateNames)
            foreach (var dir in dirs)
            {
                var candidate = Path.Combine(dir, name);
                if (File.Exists(candidate))
                    return candidate;
            }
        return null;
    }

    internal static List<string> BuildArguments(LaunchOptions options)
    {
        var args = new List<string>
        {
            "--headless",
            "--remote-debugging-address=127.0.0.1",
            "--remote-debugging-port=0",
            "--user-data-dir=" + options.UserDataDir,
            "--no-first-run",
            "--no-default-browser-check",
            "--disable-background-networking",
            "--disable-component-update",
            "--disable-sync",
            "--disable-quic",
            $"--window-size={options.Width},{options.Height}",
        };
        args.AddRange(BrowserChromeResourcePolicy.HeadlessGpuArguments(RuntimeInformation.IsOSPlatform(OSPlatform.Windows)));
        // Chrome's sandbox refuses to start as root.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && Environment.IsPrivilegedProcess)
            args.Add("--no-sandbox");
        // A bypass list is only added when a proxy is set, since it means nothing without one.
        if (!string.IsNullOrEmpty(options.ProxyServer))
        {
            args.Add("--proxy-server=" + options.ProxyServer);
            if (!string.IsNullOrEmpty(options.ProxyBypassList))
                args.Add("--proxy-bypass-list=" + options.ProxyBypassList);
        }
        // The start URL goes last as a positional argument; blank falls back to about:blank.
        args.Add(string.IsNullOrWhiteSpace(options.StartUrl) ? "about:blank" : options.StartUrl);
        return args;
    }

    public static async Task<LaunchResult> LaunchAsync(LaunchOptions options, CancellationToken ct)
    {
        var exe = ResolveExecutable(options.ExecutablePath)
            ?? throw new FileNotFoundException("no Chrome or Chromium executable found (install chromium or set the cockpit's chromeExecutablePath)");
        Directory.CreateDirectory(options.UserDataDir);
        // A stale file from an earlier run would point at a port nobody listens on any more.
        var portFile = Path.Combine(options.UserDataDir, "DevToolsActivePort");
        // Deleting first ensures any file found later was written by this launch; a missing file
        // or locked file is ignored.
        try { File.Delete(portFile); } catch { }

        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each flag as its own argument, so a user data path with spaces needs
        // no quoting.
        foreach (var arg in BuildArguments(options))
            psi.ArgumentList.Add(arg);
        var process = Process.Start(psi) ?? throw new InvalidOperationException("chrome did not start: " + exe);
        // Chrome writes freely to both streams; they are drained so it never blocks on a full pipe.
        var stderrTail = new Queue<string>();
        // Standard output is read and discarded; only stderr is kept for error messages.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (stderrTail)
            {
                // Capped at the last 20 lines; the lock is needed because this handler runs on
                // another thread than the polling loop.
                stderrTail.Enqueue(e.Data);
                while (stderrTail.Count > 20) stderrTail.Dequeue();
            }
        };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Polls every 100 ms for up to 30 s; cancellation throws from ThrowIfCancellationRequested
        // or Task.Delay without killing the started browser.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            if (process.HasExited)
            {
                string tail;
                lock (stderrTail) tail = string.Join(" | ", stderrTail);
                throw new InvalidOperationException($"chrome exited with code {process.ExitCode}: {tail}");
            }
            var url = TryReadDevToolsUrl(portFile);
            if (url != null)
                return new LaunchResult { Process = process, WebSocketDebuggerUrl = url, ExecutablePath = exe };
            await Task.Delay(100, ct).ConfigureAwait(false);
        }
        // On timeout the whole process tree is killed so no helper processes are left holding the
        // profile.
        try { process.Kill(entireProcessTree: true); } catch { }
        throw new TimeoutException("chrome did not open its DevTools port within 30 s");
    }

    /// <summary>DevToolsActivePort holds the port on its first line and the browser path on its second.</summary>
    private static string? TryReadDevToolsUrl(string portFile)
    {
        try
        {
            // Returns null rather than failing while the file is absent or only partly written, so
            // the caller just polls again; IOException from a file being written is treated the
            // same way.
            if (!File.Exists(portFile)) return null;
            var lines = File.ReadAllLines(portFile);
            if (lines.Length < 2 || !int.TryParse(lines[0].Trim(), out var port) || port <= 0)
                return null;
            return $"ws://127.0.0.1:{port}{lines[1].Trim()}";
        }
        catch (IOException)
        {
            return null;
        }
    }
}
