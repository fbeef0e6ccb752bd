using System.Diagnostics;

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
        var pid = AgentComposerPlugin.ParentPid(Environment.ProcessId);
        for (var depth = 0; pid > 0 && depth < 64 && !ancestors.ContainsKey(pid.ToString()); depth++)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                ancestors[pid.ToString()] = process.StartTime.ToUniversalTime().Ticks.ToString();
            }
            catch { break; }
            pid = AgentComposerPlugin.ParentPid(pid);
        }
        return ancestors;
    }
}
