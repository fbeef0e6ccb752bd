using System.Diagnostics;
using Kebab.Shared.Terminal;

namespace Kebab.DalnoLor;

/// <summary>
/// Agent composer start: the automata runner (the delivery pump is started by Overseer.Start),
/// and the process ancestry the <c>--agent-hook</c> relay sends as proof of its terminal.
/// </summary>
public static partial class Program
{
    static partial void InitAgents()
    {
        AgentComposerPlugin.SkillsDirectoryUrlProvider = AgentRuntime.SkillsDirectoryUrl;
        AgentComposerPlugin.StartAutomata();
    }

    /// <summary>
    /// The ancestors of this process as pid to UTC start ticks, the form AgentHooks compares with
    /// the pid and start time of each registered terminal.
    /// </summary>
    public static Dictionary<string, string> HookAncestors()
    {
        var ancestors = new Dictionary<string, string>();
        // ParentPid reads /proc; on Windows parents and start times come from the WMI process list.
        var windows = OperatingSystem.IsWindows() ? WindowsProcesses() : null;
        int Parent(int pid) => windows == null ? AgentComposerPlugin.ParentPid(pid) : windows.GetValueOrDefault(pid)?.ParentPid ?? 0;
        var pid = Parent(Environment.ProcessId);
        for (var depth = 0; pid > 0 && depth < 64 && !ancestors.ContainsKey(pid.ToString()); depth++)
        {
            try
            {
                if (windows != null)
                    ancestors[pid.ToString()] = DateTimeOffset.FromUnixTimeMilliseconds(windows[pid].CreatedAtMs!.Value).UtcTicks.ToString();
                else
                {
                    using var process = Process.GetProcessById(pid);
                    ancestors[pid.ToString()] = process.StartTime.ToUniversalTime().Ticks.ToString();
                }
            }
            catch { break; }
            pid = Parent(pid);
        }
        return ancestors;
    }

    /// <summary>
    /// The Windows process list by pid: Win32_Process through Windows PowerShell's Get-WmiObject,
    /// whose CSV quotes command lines and keeps CreationDate in the WMI form ProcessGraph reads.
    /// </summary>
    static Dictionary<int, ProcessEntry> WindowsProcesses()
    {
        var info = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var argument in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-Command",
            "Get-WmiObject Win32_Process | Select-Object ProcessId,ParentProcessId,Name,CommandLine,CreationDate | ConvertTo-Csv -NoTypeInformation" })
            info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        // Closed at once: PowerShell with a redirected input that stays open waits on it.
        process.StandardInput.Close();
        var csv = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return ProcessGraph.ParseWindowsWmicProcessCsv(csv).DistinctBy(entry => entry.Pid).ToDictionary(entry => entry.Pid);
    }
}
