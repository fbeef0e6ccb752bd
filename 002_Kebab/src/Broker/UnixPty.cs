/*
 * Runs a terminal program on Linux under a native bridge process that owns the pseudo-terminal,
 * and exposes the bridge's pipes as the session streams. The nested resolver locates, extracts or
 * compiles the bridge and probes that it can start. The constructor then launches it with size,
 * working directory, command and environment. Output is read raw from the bridge's stdout. All
 * input goes through FramedInputStream as typed frames: a one-byte type, a four-byte big-endian
 * length, then the payload. Resize and Dispose share one lock and the disposed flag, and Dispose
 * asks the bridge to close before killing it.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using System.IO.MemoryMappedFiles;

namespace Kebab.Broker;

// Linux PTY session backed by a small native helper (kebab_pty_bridge).
internal sealed class UnixPty : IPty
{
    /// <summary>
    /// The constructor and Resize both raise smaller sizes to these, so a requested 0x0 becomes 20
    /// columns by 5 rows.
    /// </summary>
    private const int MinCols = 20;
    private const int MinRows = 5;

    // Bridge control frames over stdin; stdout remains raw PTY bytes.
    private const byte FrameInput = (byte)'i';
    private const byte FrameResize = (byte)'r';
    private const byte FrameClose = (byte)'q';
    /// <summary>
    /// Larger writes are split, so 2.5 MiB of input goes out as frames of 1 MiB, 1 MiB and 0.5 MiB.
    /// </summary>
    private const int MaxInputChunk = 1024 * 1024;

    private readonly Process _process;
    private readonly FramedInputStream _input;
    /// <summary>
    /// Guards _disposed so a resize frame is never written while Dispose is closing the input.
    /// </summary>
    private readonly object _sync = new();
    private bool _disposed;

    public Stream InputStream => _input;
    public Stream OutputStream => _process.StandardOutput.BaseStream;
    public Stream ErrorStream => _process.StandardError.BaseStream;
    public int ProcessId => _process.Id;

    /// <summary>
    /// Looks for a runnable bridge in this order: the KEBAB_PTY_BRIDGE path, a file beside the
    /// application, then a copy under the data directory that is extracted or compiled when absent.
    /// Only the data-directory copy is probed and cached.
    /// </summary>
    private static class UnixPtyBridgeResolver
    {
        private const string SourceResource = "Kebab.Broker.Terminal.Native.kebab_pty_bridge.c";
        private const string BinaryResource = "Kebab.Broker.Terminal.Native.linux-x64.kebab_pty_bridge";
        /// <summary>
        /// Holds the helper path that already passed the probe, so later calls skip probing it.
        /// </summary>
        private static string _resolved = "";

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string pathname, int mode);

        public static string Resolve()
        {
            // An explicit or beside-the-app bridge is returned after a best-effort chmod, without
            // the start probe.
            var explicitPath = Environment.GetEnvironmentVariable("KEBAB_PTY_BRIDGE") ?? "";
            if (!string.IsNullOrWhiteSpace(explicitPath) && File.Exists(explicitPath))
            {
                TryChmodExecutable(explicitPath);
                return explicitPath;
            }

            var beside = Path.Combine(AppContext.BaseDirectory, "kebab_pty_bridge");
            if (File.Exists(beside))
            {
                TryChmodExecutable(beside);
                return beside;
            }

            // Prefer KEBAB_DATA_DIR; fall back to a per-user local application data directory.
            var dataDir = Environment.GetEnvironmentVariable("KEBAB_DATA_DIR");
            if (string.IsNullOrWhiteSpace(dataDir))
            {
                dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "kebab-broker");
            }
            var nativeDir = Path.Combine(dataDir, "native");
            Directory.CreateDirectory(nativeDir);
            var helperPath = Path.Combine(nativeDir, "kebab_pty_bridge");
            var sourcePath = Path.Combine(nativeDir, "kebab_pty_bridge.c");

            // Only a missing helper is created here. An existing one is reused as is unless the
            // probe below rejects it.
            if (!File.Exists(helperPath))
            {
                // Prefer the prebuilt binary; compile from source if it is
                // not embedded.
                if (!TryExtractBinary(helperPath))
                {
                    ExtractSource(sourcePath);
                    CompileSource(sourcePath, helperPath);
                }
            }

            TryChmodExecutable(helperPath);

            // A helper that fails the probe is deleted and rebuilt from the embedded source. If no
            // compiler succeeds, CompileSource throws and the constructor fails.
            if (!BridgeCanStart(helperPath))
            {
                Program.Log($"[unixpty] prebuilt bridge cannot start here (glibc too old?) — rebuilding {helperPath} from source");
                try { File.Delete(helperPath); } catch { }
                ExtractSource(sourcePath);
                CompileSource(sourcePath, helperPath);
                TryChmodExecutable(helperPath);
                Program.Log($"[unixpty] bridge rebuilt from source at {helperPath}");
            }

            // Cached only after the probe or rebuild has passed, so later Resolve calls return
            // early from BridgeCanStart for this path.
            _resolved = helperPath;
            return helperPath;
        }

        // A bridge that reports a loader error on stderr must not be used;
        // the caller then rebuilds it from source.
        private static bool BridgeCanStart(string helperPath)
        {
            if (_resolved == helperPath) return true;
            try
            {
                // Runs the bridge on a 2x2 terminal with /bin/true as the command.
                using var probe = Process.Start(new ProcessStartInfo
                {
                    FileName = helperPath,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    ArgumentList = { "--cols", "2", "--rows", "2", "--", "/bin/true" }
                });
                if (probe is null) return false;
                // Stderr is read asynchronously before waiting, so the probe cannot stall on a
                // full stderr pipe.
                var stderrTask = probe.StandardError.ReadToEndAsync();
                if (!probe.WaitForExit(5000))
                {
                    try { probe.Kill(entireProcessTree: true); } catch { }
                    return true; // still running after 5s: it started
                }
                var stderr = stderrTask.Result;
                // Only these loader messages count as failure. Other stderr output or a non-zero
                // exit still passes.
                return !stderr.Contains("GLIBC_", StringComparison.Ordinal)
                    && !stderr.Contains("error while loading shared libraries", StringComparison.Ordinal)
                    && !stderr.Contains("cannot execute binary file", StringComparison.Ordinal);
            }
            catch (Exception ex)
            {
                // A launch that throws is treated as unable to start, which leads the caller to
                // rebuild from source.
                Program.Log($"[unixpty] bridge probe failed for {helperPath}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns false when the binary resource is not embedded. File.Create replaces any
        /// existing file at helperPath.
        /// </summary>
        private static bool TryExtractBinary(string helperPath)
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(BinaryResource);
            if (stream is null) return false;
            using var destination = File.Create(helperPath);
            stream.CopyTo(destination);
            return true;
        }

        /// <summary>
        /// Unlike the binary, missing source is an error, because nothing else can produce a bridge
        /// at this point.
        /// </summary>
        private static void ExtractSource(string sourcePath)
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(SourceResource);
            if (stream is null)
                throw new FileNotFoundException("Embedded PTY bridge source not found: " + SourceResource);
            using var destination = File.Create(sourcePath);
            stream.CopyTo(destination);
        }

        /// <summary>
        /// Tries cc, gcc and clang in that order and returns at the first that exits with 0 within
        /// 30 seconds and leaves the helper file. -lutil links the library with the pseudo-terminal
        /// functions. Every failure, including a compiler that is not installed, is recorded and
        /// reported together in the final exception.
        /// </summary>
        private static void CompileSource(string sourcePath, string helperPath)
        {
            var compilers = new[] { "cc", "gcc", "clang" };
            var errors = new StringBuilder();
            foreach (var compiler in compilers)
            {
                try
                {
                    using var process = Process.Start(new ProcessStartInfo
                    {
                        FileName = compiler,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        ArgumentList = { "-O2", "-Wall", "-o", helperPath, sourcePath, "-lutil" }
                    });
                    if (process is null) continue;
                    var compileOut = process.StandardOutput.ReadToEnd();
                    var compileErr = process.StandardError.ReadToEnd();
                    if (process.WaitForExit(30000) && process.ExitCode == 0 && File.Exists(helperPath))
                        return;
                    errors.AppendLine($"{compiler}: exit={(process.HasExited ? process.ExitCode.ToString() : "timeout")} {compileOut} {compileErr}".Trim());
                    // A compiler still running after the wait is killed with its children before
                    // the next one is tried.
                    try { if (!process.HasExited) process.Kill(true); } catch { }
                }
                catch (Exception ex)
                {
                    errors.AppendLine($"{compiler}: {ex.Message}");
                }
            }
            throw new InvalidOperationException("Could not build Linux PTY bridge. Install cc/gcc/clang or provide KEBAB_PTY_BRIDGE. " + errors);
        }

        private static void TryChmodExecutable(string path)
        {
            // Octal 755 is 493: owner read, write and execute, group and others read and execute.
            // The return value and any exception are ignored.
            try { chmod(path, Convert.ToInt32("755", 8)); }
            catch { }
        }
    }

    /// <summary>
    /// Throws on any platform other than Linux. Clamps the size, defaults the working directory to
    /// the user profile and the program to /bin/bash, then resolves and starts the bridge.
    /// </summary>
    public UnixPty(int cols, int rows, string workdir, string executable, IReadOnlyList<string> args, IReadOnlyDictionary<string, string>? environmentOverrides = null)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            throw new PlatformNotSupportedException("UnixPty is only supported on Linux.");
        }

        cols = Math.Max(MinCols, cols);
        rows = Math.Max(MinRows, rows);
        // If workdir names a directory that does not exist, the process starts in the user
        // profile, but --workdir and PWD still carry the requested path.
        workdir = string.IsNullOrWhiteSpace(workdir) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : workdir;
        executable = string.IsNullOrWhiteSpace(executable) ? "/bin/bash" : executable;

        var bridge = UnixPtyBridgeResolver.Resolve();
        var startInfo = new ProcessStartInfo
        {
            FileName = bridge,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            WorkingDirectory = Directory.Exists(workdir) ? workdir : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
        };

        startInfo.ArgumentList.Add("--cols");
        startInfo.ArgumentList.Add(cols.ToString());
        startInfo.ArgumentList.Add("--rows");
        startInfo.ArgumentList.Add(rows.ToString());
        startInfo.ArgumentList.Add("--workdir");
        startInfo.ArgumentList.Add(workdir);
        // The program and its arguments follow "--". Null arguments are passed as empty strings.
        startInfo.ArgumentList.Add("--");
        startInfo.ArgumentList.Add(executable);

        if (args is not null)
        {
            foreach (var arg in args)
            {
                startInfo.ArgumentList.Add(arg ?? "");
            }
        }

        // Advertises a 256-colour, true-colour terminal and removes the variables PtySession
        // lists, since the start info begins with the broker's own environment. A CLICOLOR of 0 is
        // turned into 1.
        startInfo.Environment["TERM"] = "xterm-256color";
        startInfo.Environment["COLORTERM"] = "truecolor";
        foreach (var variable in PtySession.ColourSuppressingVariables)
        {
            startInfo.Environment.Remove(variable);
        }
        if (startInfo.Environment.TryGetValue("CLICOLOR", out var clicolorValue) && clicolorValue == "0")
        {
            startInfo.Environment["CLICOLOR"] = "1";
        }
        if (!string.IsNullOrWhiteSpace(workdir))
        {
            startInfo.Environment["PWD"] = workdir;
        }
        // Overrides are applied last, so they win over TERM, COLORTERM, CLICOLOR and PWD. Empty
        // keys are skipped and null values become empty strings.
        if (environmentOverrides is not null)
        {
            foreach (var kv in environmentOverrides)
            {
                if (string.IsNullOrEmpty(kv.Key)) continue;
                startInfo.Environment[kv.Key] = kv.Value ?? "";
            }
        }

        _process = new Process
        {
            StartInfo = startInfo,
            EnableRaisingEvents = true
        };

        _process.Start();
        // The input stream is wrapped only after Start, because StandardInput is available only
        // once the process is running.
        _input = new FramedInputStream(_process.StandardInput.BaseStream);
        Program.Log($"[unixpty] bridge pid={_process.Id} helper={bridge}");
    }

    /// <summary>
    /// Sends an 8-byte resize frame: columns then rows, each big-endian, so 120x40 becomes 00 00 00
    /// 78 00 00 00 28. Does nothing once disposed or after the bridge has exited.
    /// </summary>
    public void Resize(int cols, int rows)
    {
        cols = Math.Max(MinCols, cols);
        rows = Math.Max(MinRows, rows);

        lock (_sync)
        {
            if (_disposed || _process.HasExited)
            {
                return;
            }

            Span<byte> payload = stackalloc byte[8];
            WriteBe32(payload.Slice(0, 4), cols);
            WriteBe32(payload.Slice(4, 4), rows);
            _input.WriteFrame(FrameResize, payload);
        }
    }

    /// <summary>
    /// Returns null while the bridge runs or when its state cannot be read, for example after
    /// Dispose. With block set, it waits without a timeout.
    /// </summary>
    public int? TryGetExitCode(bool block = false)
    {
        try
        {
            if (block && !_process.HasExited)
            {
                _process.WaitForExit();
            }
            return _process.HasExited ? _process.ExitCode : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Runs once; later calls return at once. Sends the close frame if the bridge is alive, closes
    /// its stdin, allows 1.5 seconds for exit, then kills the whole process tree. Each step
    /// swallows its own errors so the remaining steps still run.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            try
            {
                if (!_process.HasExited)
                {
                    _input.SendClose();
                }
            }
            catch { }

            try { _input.Dispose(); } catch { }

            try
            {
                if (!_process.WaitForExit(1500))
                {
                    _process.Kill(true);
                }
            }
            catch { }

            try { _process.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Most significant byte first, so 120 becomes 00 00 00 78.
    /// </summary>
    private static void WriteBe32(Span<byte> target, int value)
    {
        target[0] = (byte)((value >> 24) & 0xFF);
        target[1] = (byte)((value >> 16) & 0xFF);
        target[2] = (byte)((value >> 8) & 0xFF);
        target[3] = (byte)(value & 0xFF);
    }

    // Wraps the bridge's stdin: every write becomes a length-prefixed input frame.
    // This sidecar protocol is internal to Kebab (broker -> bridge only).
    private sealed class FramedInputStream : Stream
    {
        private readonly Stream _inner;
        /// <summary>
        /// Keeps the header and payload of one frame together when resize and input frames are
        /// written from different threads.
        /// </summary>
        private readonly object _sync = new();
        private bool _disposed;

        public FramedInputStream(Stream inner) => _inner = inner;

        /// <summary>
        /// Write-only: Read, Seek and length queries throw, and CanWrite turns false after
        /// disposal.
        /// </summary>
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => !_disposed && _inner.CanWrite;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush() => _inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// Checks the range, then sends input frames of at most MaxInputChunk bytes. A zero count
        /// sends nothing, so an empty input frame is never written.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (buffer is null) throw new ArgumentNullException(nameof(buffer));
            if (offset < 0 || count < 0 || offset + count > buffer.Length) throw new ArgumentOutOfRangeException();

            int remaining = count;
            int position = offset;
            while (remaining > 0)
            {
                int chunk = Math.Min(remaining, MaxInputChunk);
                WriteFrame(FrameInput, new ReadOnlySpan<byte>(buffer, position, chunk));
                position += chunk;
                remaining -= chunk;
            }
        }

        /// <summary>
        /// The payload is empty, so this frame is the type byte followed by four zero bytes.
        /// </summary>
        public void SendClose() => WriteFrame(FrameClose, ReadOnlySpan<byte>.Empty);

        /// <summary>
        /// For example, "ls\r" goes out as 'i', 00 00 00 03, then the three bytes. Flushing after
        /// every frame delivers each keystroke or resize to the bridge at once. Throws
        /// ObjectDisposedException after disposal.
        /// </summary>
        public void WriteFrame(byte type, ReadOnlySpan<byte> payload)
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(FramedInputStream));
                }

                Span<byte> header = stackalloc byte[5];
                header[0] = type;
                header[1] = (byte)((payload.Length >> 24) & 0xFF);
                header[2] = (byte)((payload.Length >> 16) & 0xFF);
                header[3] = (byte)((payload.Length >> 8) & 0xFF);
                header[4] = (byte)(payload.Length & 0xFF);
                _inner.Write(header);
                if (!payload.IsEmpty)
                {
                    _inner.Write(payload);
                }
                _inner.Flush();
            }
        }

        /// <summary>
        /// Closes the bridge's stdin only once. The flag is set under the frame lock, so a frame
        /// being written finishes before the stream closes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (_sync)
                {
                    if (!_disposed)
                    {
                        _disposed = true;
                        try { _inner.Dispose(); } catch { }
                    }
                }
            }
            base.Dispose(disposing);
        }
    }
}
