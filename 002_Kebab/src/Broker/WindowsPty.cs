/*
 * Runs a child process on a Windows pseudo console and exposes the terminal as two streams: bytes
 * written to InputStream reach the child as keyboard input, and its screen output is read from
 * OutputStream. The constructor creates two pipes and hands one end of each to the console,
 * keeping the other ends as the streams. It then starts the child with colour-suppressing
 * variables removed and any overrides applied. The console handle is shared by the exit handler,
 * Resize and Dispose under one lock; once closed it stays zero, so any later close or resize does
 * nothing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Kebab.Broker;

// Windows pseudo console (ConPTY): the child starts on it through WindowsConPty; its input and
// output go through two anonymous pipes.
internal sealed class WindowsPty : IPty
{
    [StructLayout(LayoutKind.Sequential)]
    private struct COORD
    {
        public short X;
        public short Y;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle hReadPipe, out SafeFileHandle hWritePipe, IntPtr lpPipeAttributes, int nSize);

    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(COORD size, SafeFileHandle hInput, SafeFileHandle hOutput, uint dwFlags, out IntPtr phPC);

    [DllImport("kernel32.dll")]
    private static extern int ResizePseudoConsole(IntPtr hPC, COORD size);

    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(IntPtr hPC);

    private readonly Process _process;
    private readonly FileStream _input;
    private readonly FileStream _output;
    private readonly object _sync = new();
    private IntPtr _hPC;
    private bool _disposed;

    public Stream InputStream => _input;
    public Stream OutputStream => _output;
    public int ProcessId => _process.Id;

    public WindowsPty(int cols, int rows, string workdir, string executable, IReadOnlyList<string> args, IReadOnlyDictionary<string, string>? environmentOverrides = null)
    {
        if (!CreatePipe(out var inputRead, out var inputWrite, IntPtr.Zero, 0)
            || !CreatePipe(out var outputRead, out var outputWrite, IntPtr.Zero, 0))
        {
            throw new InvalidOperationException($"Failed to create pipes. Error: {Marshal.GetLastWin32Error()}");
        }

        var hr = CreatePseudoConsole(new COORD { X = (short)cols, Y = (short)rows }, inputRead, outputWrite, 0, out _hPC);
        // The pseudo console keeps its own copies of its ends; ours would keep the output open.
        inputRead.Dispose();
        outputWrite.Dispose();
        if (hr != 0)
        {
            inputWrite.Dispose();
            outputRead.Dispose();
            throw new InvalidOperationException($"Failed to create pseudo console. HRESULT: 0x{hr:X8}");
        }
        // A buffer size of 0 makes the streams unbuffered, so each write reaches the pipe at once.
        _input = new FileStream(inputWrite, FileAccess.Write, 0);
        _output = new FileStream(outputRead, FileAccess.Read, 0);

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A workdir that does not exist falls back to the user's profile folder rather than
        // failing the start.
        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            Arguments = string.Join(" ", args.Select(Quote)),
            WorkingDirectory = Directory.Exists(workdir) ? workdir : home
        };
        foreach (var variable in PtySession.ColourSuppressingVariables)
        {
            startInfo.Environment.Remove(variable);
        }
        if (environmentOverrides is not null)
        {
            foreach (var kv in environmentOverrides)
            {
                // Empty keys are skipped, and a null value is set as an empty string rather than
                // removing the variable.
                if (string.IsNullOrEmpty(kv.Key)) continue;
                startInfo.Environment[kv.Key] = kv.Value ?? "";
            }
        }

        try
        {
            _process = WindowsConPty.CreateProcessWithConPty(startInfo, _hPC);
            // The pseudo console keeps its output open after the child ends; closing it ends the reads.
            _process.EnableRaisingEvents = true;
            // The Exited handler runs on another thread; the lock and zero check in CloseConsole
            // keep it from closing the handle twice.
            _process.Exited += (_, _) => CloseConsole();
        }
        catch
        {
            CloseConsole();
            _input.Dispose();
            _output.Dispose();
            throw;
        }
    }

    // Quotes one argument the way the Windows C runtime splits a command line.
    private static string Quote(string arg)
    {
        // Plain arguments pass unchanged, and an empty one becomes two quotes. For example, say
        // "hi" becomes "say \"hi\"".
        if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;
        var sb = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in arg)
        {
            if (c == '\\') { backslashes++; continue; }
            // Backslashes before a quote are doubled, plus one to escape the quote. Elsewhere they
            // stay literal, so a\b is kept as a\b.
            sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }
        // Trailing backslashes are doubled so the closing quote is not escaped: a b\ becomes "a
        // b\\".
        return sb.Append('\\', backslashes * 2).Append('"').ToString();
    }

    private void CloseConsole()
    {
        lock (_sync)
        {
            if (_hPC == IntPtr.Zero) return;
            ClosePseudoConsole(_hPC);
            _hPC = IntPtr.Zero;
        }
    }

    public void Resize(int cols, int rows)
    {
        lock (_sync)
        {
            // After Dispose, or once the child has exited and the console is closed, a resize is
            // ignored.
            if (_disposed || _hPC == IntPtr.Zero) return;
            ResizePseudoConsole(_hPC, new COORD { X = (short)cols, Y = (short)rows });
        }
    }

    public int? TryGetExitCode(bool block = false)
    {
        try
        {
            // With block set this waits without a timeout. Null means the child is still running,
            // or its state could not be read.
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

    public void Dispose()
    {
        lock (_sync)
        {
            // The flag is set under the lock, so only the first Dispose call goes on to release
            // anything.
            if (_disposed) return;
            _disposed = true;
        }

        // Closing the pseudo console ends the programs attached to it.
        CloseConsole();
        try
        {
            // The child gets 1.5 seconds to end after the console closes; then it and its
            // descendants are killed.
            if (!_process.WaitForExit(1500))
            {
                _process.Kill(true);
            }
        }
        catch { }

        // Each release swallows its own exception, so one failure does not stop the rest.
        try { _input.Dispose(); } catch { }
        try { _output.Dispose(); } catch { }
        try { _process.Dispose(); } catch { }
    }
}
