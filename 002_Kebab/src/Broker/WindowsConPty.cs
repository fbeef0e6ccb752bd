/*
 * Starts a child process attached to a pseudo console the caller already created, using
 * CreateProcess with extended startup information. A one-entry attribute list carries the pseudo
 * console handle. The ProcessStartInfo environment is packed into a Unicode block, and the new
 * process id is wrapped in a Process object. The pseudo console handle is never closed here, while
 * the attribute list, environment block and the raw thread and process handles are all released.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Kebab.Broker;

internal static class WindowsConPty
{
    const int PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x00020016;
    const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
    const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    const int STARTF_USESTDHANDLES = 0x00000100;

    /// <summary>
    /// Field order and types follow the Win32 STARTUPINFO layout, since the struct is marshalled to
    /// CreateProcess by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    /// <summary>
    /// cb is set to the size of this whole struct. Together with EXTENDED_STARTUPINFO_PRESENT, that
    /// makes CreateProcess read the attribute list pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct STARTUPINFOEX
    {
        public STARTUPINFO StartupInfo;
        public IntPtr lpAttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateProcess(
        string? lpApplicationName,
        string? lpCommandLine,
        IntPtr lpProcessAttributes,
        IntPtr lpThreadAttributes,
        bool bInheritHandles,
        uint dwCreationFlags,
        IntPtr lpEnvironment,
        string? lpCurrentDirectory,
        [In] ref STARTUPINFOEX lpStartupInfo,
        out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool InitializeProcThreadAttributeList(
        IntPtr lpAttributeList,
        int dwAttributeCount,
        int dwFlags,
        ref IntPtr lpSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool UpdateProcThreadAttribute(
        IntPtr lpAttributeList,
        uint dwFlags,
        IntPtr attribute,
        IntPtr lpValue,
        IntPtr cbSize,
        IntPtr lpPreviousValue,
        IntPtr lpReturnSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern void DeleteProcThreadAttributeList(IntPtr lpAttributeList);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr hObject);

    /// <summary>
    /// Throws InvalidOperationException when the attribute list cannot be set up or the process
    /// cannot be created.
    /// </summary>
    public static Process CreateProcessWithConPty(ProcessStartInfo startInfo, IntPtr hPC)
    {
        // The quoted FileName is followed by the Arguments string as written. No application name
        // is passed, so CreateProcess takes the program from this line.
        var commandLine = "\"" + startInfo.FileName + "\" " + startInfo.Arguments;

        var si = new STARTUPINFOEX();
        si.StartupInfo.cb = Marshal.SizeOf<STARTUPINFOEX>();
        // Null standard handles: the child takes the pseudo console's, not copies of the broker's.
        si.StartupInfo.dwFlags = STARTF_USESTDHANDLES;
        var lpSize = IntPtr.Zero;
        // This first call, with no buffer, only reports the size the list needs, so its false
        // result is expected and ignored.
        InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref lpSize);
        si.lpAttributeList = Marshal.AllocHGlobal(lpSize);

        if (!InitializeProcThreadAttributeList(si.lpAttributeList, 1, 0, ref lpSize))
        {
            Marshal.FreeHGlobal(si.lpAttributeList);
            throw new InvalidOperationException("Failed to initialize proc thread attribute list.");
        }

        if (!UpdateProcThreadAttribute(
            si.lpAttributeList,
            0,
            new IntPtr(PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE),
            hPC,
            new IntPtr(IntPtr.Size),
            IntPtr.Zero,
            IntPtr.Zero))
        {
            DeleteProcThreadAttributeList(si.lpAttributeList);
            Marshal.FreeHGlobal(si.lpAttributeList);
            throw new InvalidOperationException("Failed to update proc thread attribute.");
        }

        var environmentPtr = IntPtr.Zero;
        try
        {
            // When the environment is empty a zero pointer comes back, and the child then inherits
            // the broker's environment.
            environmentPtr = BuildEnvironmentBlock(startInfo);
            var pi = new PROCESS_INFORMATION();
            // CREATE_UNICODE_ENVIRONMENT matches the UTF-16 block built below. Handle inheritance
            // is turned off.
            var flags = EXTENDED_STARTUPINFO_PRESENT | CREATE_UNICODE_ENVIRONMENT;

            var success = CreateProcess(
                null,
                commandLine,
                IntPtr.Zero,
                IntPtr.Zero,
                false,
                flags,
                environmentPtr,
                startInfo.WorkingDirectory,
                ref si,
                out pi);

            // The attribute list is released right after the call, whether or not it succeeded,
            // and before any failure is reported.
            DeleteProcThreadAttributeList(si.lpAttributeList);
            Marshal.FreeHGlobal(si.lpAttributeList);

            return FinishCreateProcess(success, pi, commandLine);
        }
        finally
        {
            // Runs even when CreateProcess fails or FinishCreateProcess throws.
            if (environmentPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(environmentPtr);
            }
        }
    }

    /// <summary>
    /// Writes Key=Value entries sorted by name, ignoring case, each ending in a null character,
    /// plus one more null at the end. For example, A=1 and b=2 give "A=1\0b=2\0\0". Empty keys are
    /// skipped and null values are written as empty.
    /// </summary>
    static IntPtr BuildEnvironmentBlock(ProcessStartInfo startInfo)
    {
        if (startInfo.Environment is null || startInfo.Environment.Count == 0)
        {
            return IntPtr.Zero;
        }

        var sb = new StringBuilder();
        foreach (var kv in startInfo.Environment
            .Where(kv => !string.IsNullOrEmpty(kv.Key))
            .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            sb.Append(kv.Key).Append('=').Append(kv.Value ?? "").Append('\0');
        }
        sb.Append('\0');
        return Marshal.StringToHGlobalUni(sb.ToString());
    }

    /// <summary>
    /// Throws with the Win32 error code on failure. On success the thread handle is closed at once,
    /// and the raw process handle only after the Process object has opened its own.
    /// </summary>
    static Process FinishCreateProcess(bool success, PROCESS_INFORMATION pi, string cmdLine)
    {
        if (!success)
        {
            var error = Marshal.GetLastWin32Error();
            throw new InvalidOperationException($"Failed to create process. Error: {error}");
        }

        Program.Log($"[broker] CreateProcess success pid={pi.dwProcessId} cmd={cmdLine}");
        CloseHandle(pi.hThread);
        var process = Process.GetProcessById(pi.dwProcessId);
        _ = process.Handle; // opened while ours holds the process, so its exit code stays readable
        CloseHandle(pi.hProcess);
        return process;
    }
}
