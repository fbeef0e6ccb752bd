using System.Text.Json;
using Kebab.Shared.Json;

namespace Kebab.DalnoLor;

/// <summary>
/// Task center hooks: prompt delivery through the agent composer, the skills links its prompts
/// carry, the task chat's reminder instructions and shared images, and the periodic task loop.
/// </summary>
public static partial class Program
{
    private static Timer? _taskLoopTimer;
    private static int _taskLoopRunning;

    static partial void InitTaskCenter()
    {
        // The task center's agents are the live terminals plus the agent composer's agents that
        // have no terminal (SDK agents), which it delivers to as well.
        var terminals = TaskCenterPlugin.AiTerminalsProvider ?? AgentRuntime.TerminalSnapshots;
        TaskCenterPlugin.AiTerminalsProvider = () => WithComposerAgents(terminals());
        TaskCenterPrompts.AgentDeliveryHandler = DeliverTaskCenterMessage;
        // The prompts read the agent's API token from the skills link.
        TaskCenterPrompts.KebabSkillsUrlProvider = () => AgentRuntime.SkillsDirectoryUrl() + "?token=" + Uri.EscapeDataString(Auth.CurrentToken());
        TaskCenterPrompts.TaskCenterSkillsUrlProvider = () => $"http://127.0.0.1:{Config.Port}/api/plugins/task-center/skills";
        TaskCenterChat.CurrentTaskChatInstructions = TaskCenterPlugin.InternalCurrentTaskChatInstructions;
        // ClipboardImages is created by InitCockpits, after this init; it is read at call time.
        TaskCenterChat.ImportSharedImage = source =>
        {
            var image = ClipboardImages.ImportSharedImage(source.Path, source.Url, source.MimeType).GetAwaiter().GetResult();
            return new TaskCenterChat.SharedImageRecord { Id = image.Id, Path = image.Path, Size = image.Size, MimeType = image.MimeType };
        };

        // Ticks every second; each list is evaluated at its own loop interval.
        _taskLoopTimer = new Timer(_ =>
        {
            if (Interlocked.Exchange(ref _taskLoopRunning, 1) == 1) return;
            try { TaskCenterPlugin.RunDueTaskLoops(); }
            finally { Volatile.Write(ref _taskLoopRunning, 0); }
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    private static List<JsonElement> WithComposerAgents(List<JsonElement> rows)
    {
        var names = new HashSet<string>(rows.Select(r => JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(r, "name"), "") ?? ""), StringComparer.Ordinal);
        List<OverseerAgentSnapshot> agents;
        try { agents = AgentComposerPlugin.SnapshotForOverseer(); } catch { return rows; }
        foreach (var a in agents.Where(a => !string.IsNullOrEmpty(a.Name) && names.Add(a.Name)))
            rows.Add(JsonSerializer.SerializeToElement(new
            {
                name = a.Name,
                id = a.TerminalId,
                agentKind = a.Kind,
                state = a.State,
                reason = a.Reason,
                recentLines = (a.Recent ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries),
            }));
        return rows;
    }

    /// <summary>Delivers a task center prompt as a channel message of the agent's chat.</summary>
    private static TaskCenterPrompts.DeliveryResult DeliverTaskCenterMessage(string agentName, string terminalId, string message,
        string senderName, string reason, string sourceFunction, bool requireCompletedBeforeQueue)
    {
        var saved = AgentComposerPlugin.DeliverChannelMessageToAgent(agentName, senderName, reason, message,
            null, "task-center", sourceFunction);
        var sent = saved?.Delivery;
        if (sent == null)
            return new TaskCenterPrompts.DeliveryResult { Success = false, Verdict = "delivery_unavailable", Reason = "no delivery result" };
        var result = new TaskCenterPrompts.DeliveryResult
        {
            Success = sent.Success,
            Verdict = sent.Verdict ?? "",
            Reason = string.IsNullOrWhiteSpace(sent.Truth) ? sent.Verdict ?? "" : sent.Truth,
            Debug = sent.Debug == null ? "" : JsonSerializer.Serialize(sent.Debug),
        };
        result.Extra["agentName"] = string.IsNullOrEmpty(sent.AgentName) ? agentName : sent.AgentName;
        if (!string.IsNullOrEmpty(sent.Response)) result.Extra["response"] = sent.Response;
        if (!string.IsNullOrEmpty(saved!.Id)) result.Extra["chatMessageId"] = saved.Id;
        return result;
    }
}
