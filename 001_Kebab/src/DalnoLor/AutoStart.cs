/*
 * Turns start-at-logon on and off by running schtasks.exe against one task name. Status treats a
 * successful query as enabled. Set creates or deletes the task, then queries again so the returned
 * state shows what Windows actually holds. Failures surface as an Error string rather than
 * exceptions.
 */
using System.Diagnostics;

namespace Kebab.DalnoLor;

/// <summary>
/// Starts dalnolor at logon through a Windows scheduled task (the tray's "Auto start" toggle).
/// Windows-only, like the tray: elsewhere it reports itself unavailable.
/// </summary>
internal static class AutoStart
{
    private const string TaskName = "dalnolor";

    internal sealed class AutoStartState
    {
        public bool Enabled { get; init; }
        public string Detail { get; init; } = "";
        public string Error { get; init; } = "";
    }

    public static AutoStartState Status()
    {
        if (!OperatingSystem.IsWindows())
            return new AutoStartState { Error = "auto start is available on Windows only" };
        var (code, output) = Schtasks("/Query /TN " + TaskName);
        // Any non-zero exit, including -1 when schtasks could not run, reads as not enabled. The
        // query output is not used.
        return code == 0
            ? new AutoStartState { Enabled = true, Detail = "scheduled task '" + TaskName + "' runs at logon" }
            : new AutoStartState { Enabled = false, Detail = "no scheduled task '" + TaskName + "'" };
    }

    public static AutoStartState Set(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
            return new AutoStartState { Error = "auto start is available on Windows only" };
        // When the process path is unknown, an empty path goes into the task command.
        var exe = Environment.ProcessPath ?? "";
        // /F overwrites an existing task or deletes without prompting. The path is wrapped in
        // escaped quotes, so the task runs "path\to\exe" even when the path contains spaces.
        var (code, output) = enabled
            ? Schtasks("/Create /F /SC ONLOGON /RL LIMITED /TN " + TaskName + " /TR \"\\\"" + exe + "\\\"\"")
            : Schtasks("/Delete /F /TN " + TaskName);
        // The task is queried again after the change, so Enabled reflects the real result even
        // when the create or delete failed.
        var now = Status();
        // On failure, the trimmed schtasks output becomes the Error next to the re-queried state.
        return code == 0 ? now : new AutoStartState { Enabled = now.Enabled, Detail = now.Detail, Error = output.Trim() };
    }

    private static (int Code, string Output) Schtasks(string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo("schtasks.exe", arguments)
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            // Both streams are read to the end before waiting, so the exit wait follows the full
            // output.
            var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            // Waits at most 10 seconds. If the process has not exited by then, reading ExitCode
            // throws and the catch returns -1.
            p.WaitForExit(10000);
            return (p.ExitCode, output);
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }
}
