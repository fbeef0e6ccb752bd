using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Kebab.Shared.Json;

namespace Kebab.DalnoLor;

/// <summary>
/// The task loop's helpers: time and delivery-map conversions, agent readings, the observation
/// that measures how long an agent has stayed in one state, the send gate and the usage-limit and
/// provider rate-limit waits.
/// </summary>
internal static partial class TaskCenterPlugin
{
    private static readonly HashSet<string> CompletedTaskLoopAgentStates = new(StringComparer.OrdinalIgnoreCase)
    {
        "completed", "ready", "idle",
    };

    private static readonly Regex TaskLoopUsageLimitRegex = new(
        @"usage[-_ ]?limit|\bquota\b|\b(?:session|weekly|daily|monthly) limit\b|\blimit (?:reached|exceeded|exhausted)\b|limit to reset",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex TaskLoopTransientRateLimitRegex = new(
        @"provider[-_ ]rate[-_ ]limit|\brate_limited\b|temporar\w*\s+(?:provider\s+)?rate[- ]?limit|temporarily limiting requests|not your usage limit|too many requests|\b429\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> LastTaskLoopRunMs = new(StringComparer.Ordinal);

    /// <summary>
    /// The periodic task loop: evaluates each running list once its loop interval (default
    /// DefaultTaskLoopIntervalSeconds) has passed since its last evaluation.
    /// </summary>
    internal static void RunDueTaskLoops()
    {
        if (string.IsNullOrEmpty(Root) || !Directory.Exists(Root)) return;
        foreach (var path in Directory.EnumerateFiles(Root, "*.json"))
        {
            var name = Path.GetFileNameWithoutExtension(path);
            if (name.StartsWith('_')) continue;
            try
            {
                var l = LoadList(name);
                if (l.Status != "running" || !l.LoopEnabled) { LastTaskLoopRunMs.TryRemove(name, out _); continue; }
                var now = NowMs();
                if (LastTaskLoopRunMs.TryGetValue(name, out var last) && now - last < TaskLoopIntervalSeconds(l) * 1000L) continue;
                LastTaskLoopRunMs[name] = now;
                InternalCheckTaskLoopNow(name);
            }
            catch (Exception ex) { Console.Error.WriteLine($"[task-center] loop {name}: {ex.Message}"); }
        }
    }

    // ---------- time and delivery maps ----------

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static string IsoFromMs(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("O");

    /// <summary>0 when the text is blank or no timestamp; text without an offset is UTC.</summary>
    private static long ParseTimestampMs(string? value)
    {
        var s = (value ?? "").Trim();
        if (s.Length == 0) return 0;
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dto)
            ? dto.ToUnixTimeMilliseconds()
            : 0;
    }

    private static Dictionary<string, object?> Obj(params (string Key, object? Value)[] pairs)
    {
        var d = new Dictionary<string, object?>();
        foreach (var (k, v) in pairs) d[k] = v;
        return d;
    }

    private static object? MapValue(object? map, string key)
    {
        if (map is IDictionary dict) return dict.Contains(key) ? dict[key] : null;
        if (map is JsonElement el && el.ValueKind == JsonValueKind.Object && el.TryGetProperty(key, out var v)) return v;
        return null;
    }

    private static string DictString(Dictionary<string, object?>? map, string key) => ValueString(MapValue(map, key));

    private static string ValueString(object? value) => value switch
    {
        null => "",
        string s => s,
        bool b => b ? "true" : "false",
        JsonElement { ValueKind: JsonValueKind.String } el => el.GetString() ?? "",
        JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => "",
        JsonElement el => el.GetRawText(),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    private static long ValueLong(object? value) => value switch
    {
        long l => l,
        int i => i,
        double d => (long)d,
        JsonElement { ValueKind: JsonValueKind.Number } el when el.TryGetInt64(out var n) => n,
        JsonElement { ValueKind: JsonValueKind.Number } el => (long)el.GetDouble(),
        _ => long.TryParse(ValueString(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : 0,
    };

    private static long NestedLong(Dictionary<string, object?>? map, string outer, string inner) =>
        ValueLong(MapValue(MapValue(map, outer), inner));

    private static bool DeliverySucceeded(Dictionary<string, object?>? delivery) => MapValue(delivery, "success") switch
    {
        bool b => b,
        JsonElement el => el.ValueKind == JsonValueKind.True,
        _ => false,
    };

    /// <summary>success, verdict, reason and debug, then the Extra entries that do not clash.</summary>
    private static Dictionary<string, object?> DeliveryResultToDictionary(TaskCenterPrompts.DeliveryResult? result)
    {
        var d = Obj(
            ("success", result?.Success ?? false),
            ("verdict", result?.Verdict ?? ""),
            ("reason", result?.Reason ?? ""));
        if (!string.IsNullOrEmpty(result?.Debug)) d["debug"] = result.Debug;
        foreach (var kv in result?.Extra ?? new Dictionary<string, object>())
            d.TryAdd(kv.Key, kv.Value);
        return d;
    }

    /// <summary>
    /// The time a failed delivery says the target cannot be reached before: a usage-limit reset
    /// (plus the post-reset grace), an unknown usage-limit reset or a provider rate limit; 0 when
    /// the failure names no wait.
    /// </summary>
    private static long GetTaskLoopDeliveryBlockedUntilMs(Dictionary<string, object?>? delivery, long nowMs)
    {
        var resetAtMs = NestedLong(delivery, "usageLimit", "resetAtMs");
        if (resetAtMs > 0) return resetAtMs + TaskLoopUsageLimitPostResetGraceMs;
        var verdict = DictString(delivery, "verdict").Trim().ToLowerInvariant();
        if (verdict == "usage_limit") return nowMs + TaskLoopUsageLimitUnknownResetRecheckMs;
        if (verdict == "rate_limited") return nowMs + TaskLoopTransientProviderRateLimitRecheckMs;
        return 0;
    }

    /// <summary>An AutoLog entry, shaped like the IssueLog entry of IssueTask.</summary>
    private static void AppendAutoLog(TaskList l, string targetAgentName, string whySend, string prompt, Dictionary<string, object?> delivery)
    {
        l.AutoLog ??= new List<object>();
        l.AutoLog.Add(Obj(
            ("id", NewId()),
            ("category", "auto"),
            ("createdAt", DateTime.UtcNow.ToString("O")),
            ("senderName", "task-center/loop"),
            ("targetAgentName", targetAgentName ?? ""),
            ("summary", SummarizeTaskLogText(whySend, prompt ?? "")),
            ("text", whySend ?? ""),
            ("prompt", prompt ?? ""),
            ("delivery", delivery)));
    }

    private static string BuildTaskLoopWhySend(string monitorResult, string targetAgentName, bool fallbackUsed)
    {
        var why = (monitorResult ?? "").Trim();
        var target = string.IsNullOrWhiteSpace(targetAgentName) ? "the head agent" : targetAgentName.Trim();
        return (why.Length > 0 ? why + " " : "") + "Sent the follow-up to " + target + (fallbackUsed ? " (emergency fallback)." : ".");
    }

    /// <summary>
    /// Entries read back from the list file are JsonElements; this turns their objects into the
    /// dictionaries fresh entries are, so retry and clear-by-id treat both alike.
    /// </summary>
    private static List<object> NormalizeLogEntries(List<object>? entries) =>
        (entries ?? new List<object>()).Select(e => e is JsonElement el ? JsonToValue(el) ?? e : e).ToList();

    private static object? JsonToValue(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.Object => el.EnumerateObject().Aggregate(new Dictionary<string, object?>(), (d, p) => { d[p.Name] = JsonToValue(p.Value); return d; }),
        JsonValueKind.Array => el.EnumerateArray().Select(JsonToValue).ToList(),
        JsonValueKind.String => el.GetString(),
        JsonValueKind.Number => el.TryGetInt32(out var i) ? i : el.TryGetInt64(out var l) ? l : el.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    // ---------- agents ----------

    private static string NormalizeJobKeepingMode(string? mode) =>
        string.Equals((mode ?? "").Trim(), "all-involved-completed", StringComparison.OrdinalIgnoreCase)
            ? "all-involved-completed"
            : "head-completed";

    private static List<string> GetTaskInvolvedAgentNamesSorted(TaskList l) =>
        GetTaskInvolvedAgentNames(l).OrderBy(n => n, StringComparer.Ordinal).ToList();

    private static AgentInfo BuildAgentInfo(JsonElement raw)
    {
        string S(string key) => JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(raw, key), "") ?? "";
        var info = new AgentInfo
        {
            Name = S("name"),
            Id = S("id"),
            AgentKind = S("agentKind"),
            State = S("state"),
            RawState = S("rawState"),
            AuxState = S("auxState"),
            OutputState = S("outputState"),
            AgentState = S("agentState"),
            AgentAuxState = S("agentAuxState"),
            Reason = S("reason"),
            RawReason = S("rawReason"),
            AuxReason = S("auxReason"),
            OutputReason = S("outputReason"),
            BufferOccupied = JsonHelper.GetBoolOrDefault(JsonHelper.GetPropertyOrDefault(raw, "bufferOccupied"), false),
            BufferOccupiedReason = S("bufferOccupiedReason"),
            StuckSourceReason = S("stuckSourceReason"),
            LastLine = S("lastLine"),
        };
        // As the overseer reads it: the agent state stands in when the row carries no state.
        if (string.IsNullOrWhiteSpace(info.State)) info.State = info.AgentState;
        var lines = JsonHelper.GetPropertyOrDefault(raw, "recentLines");
        if (lines.ValueKind == JsonValueKind.Array)
            foreach (var line in lines.EnumerateArray())
                if (line.ValueKind == JsonValueKind.String) info.RecentLines.Add(line.GetString() ?? "");
        return info;
    }

    private static bool IsTaskLoopCompletedState(string? state) =>
        CompletedTaskLoopAgentStates.Contains((state ?? "").Trim());

    /// <summary>
    /// A completed agent can take the follow-up unless something is typed into its input, one of
    /// its readings is still active, or it is broken.
    /// </summary>
    private static (bool Eligible, string Reason) IsTaskLoopCompletedDeliveryEligible(AgentInfo? agent)
    {
        if (agent == null) return (false, "agent not found");
        if (agent.BufferOccupied)
            return (false, string.IsNullOrWhiteSpace(agent.BufferOccupiedReason) ? "input buffer occupied" : "input buffer occupied: " + agent.BufferOccupiedReason.Trim());
        foreach (var (label, value) in new[] { ("aux state", agent.AuxState), ("agent aux state", agent.AgentAuxState), ("raw state", agent.RawState), ("output state", agent.OutputState) })
        {
            var v = (value ?? "").Trim();
            if (v.Length > 0 && ActiveTaskLoopAgentStates.Contains(v)) return (false, label + " " + v.ToLowerInvariant());
        }
        var broken = FormatTaskLoopBrokenAgentReason(agent);
        if (broken.Length > 0) return (false, broken);
        if (!IsTaskLoopCompletedState(agent.State)) return (false, "");
        return (true, "");
    }

    /// <summary>"" unless one of the agent's readings is broken or crashed; else its reason.</summary>
    private static string FormatTaskLoopBrokenAgentReason(AgentInfo agent)
    {
        if (agent == null) return "";
        var states = new[] { agent.State, agent.RawState, agent.AuxState, agent.AgentState, agent.AgentAuxState, agent.OutputState };
        if (!states.Any(s => (s ?? "").Trim().ToLowerInvariant() is "broken" or "crashed")) return "";
        var reason = new[] { agent.AuxReason, agent.RawReason, agent.Reason, agent.OutputReason, agent.StuckSourceReason }
            .Select(r => (r ?? "").Trim())
            .FirstOrDefault(r => r.Length > 0);
        return string.IsNullOrEmpty(reason) ? "broken" : reason;
    }

    private static bool IsTaskLoopTransientProviderRateLimitReason(string? reason) =>
        !string.IsNullOrWhiteSpace(reason) && TaskLoopTransientRateLimitRegex.IsMatch(reason);

    /// <summary>A provider's temporary throttling is not the account's usage limit.</summary>
    private static bool IsTaskLoopUsageLimitReason(string? reason) =>
        !string.IsNullOrWhiteSpace(reason)
        && !IsTaskLoopTransientProviderRateLimitReason(reason)
        && TaskLoopUsageLimitRegex.IsMatch(reason);

    private static string AgentScreenText(AgentInfo agent)
    {
        var sb = new StringBuilder();
        foreach (var line in agent.RecentLines ?? new List<string>()) sb.Append(line).Append('\n');
        if (!string.IsNullOrWhiteSpace(agent.LastLine)) sb.Append(agent.LastLine).Append('\n');
        foreach (var r in new[] { agent.AuxReason, agent.RawReason, agent.Reason, agent.OutputReason })
            if (!string.IsNullOrWhiteSpace(r)) sb.Append(r).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Active while the reset read from the agent's screen (plus the post-reset grace) lies ahead,
    /// or while no reset time can be read.
    /// </summary>
    private static (bool Active, string Reason, long ResetAtMs) GetTaskLoopUsageLimitWaitInfo(AgentInfo? agent, long nowMs)
    {
        if (agent == null) return (false, "", 0);
        var resetLocal = CodexTUIAgent.ParseUsageLimitResetLocal(AgentScreenText(agent));
        if (resetLocal == null)
            return (true, $"usage limit reached; reset time unknown, rechecking every {TaskLoopUsageLimitUnknownResetRecheckMs / 60000} min", 0);
        var resetAtMs = new DateTimeOffset(resetLocal.Value).ToUnixTimeMilliseconds();
        if (nowMs >= resetAtMs + TaskLoopUsageLimitPostResetGraceMs)
            return (false, "usage limit reset passed at " + IsoFromMs(resetAtMs), resetAtMs);
        return (true, "usage limit until " + IsoFromMs(resetAtMs), resetAtMs);
    }

    /// <summary>The first screen line of the agent that shows temporary provider throttling.</summary>
    private static string GetTaskLoopTransientProviderRateLimitEvidence(AgentInfo? agent)
    {
        if (agent == null) return "";
        var lines = (agent.RecentLines ?? new List<string>()).Append(agent.LastLine ?? "");
        return lines.Select(l => (l ?? "").Trim()).FirstOrDefault(l => l.Length > 0 && TaskLoopTransientRateLimitRegex.IsMatch(l)) ?? "";
    }

    /// <summary>
    /// The wait ends at the next recheck boundary, so the observation key stays the same for one
    /// recheck period.
    /// </summary>
    private static (string Reason, long ResetAtMs) GetTaskLoopTransientProviderRateLimitWaitInfo(long nowMs)
    {
        var resetAtMs = (nowMs / TaskLoopTransientProviderRateLimitRecheckMs + 1) * TaskLoopTransientProviderRateLimitRecheckMs;
        return ($"temporary provider rate limit; rechecking at {IsoFromMs(resetAtMs)}", resetAtMs);
    }

    // ---------- observation and send gate ----------

    /// <summary>Lowercase letters, digits, '.', '_' and '-'; other runs become one '-'.</summary>
    private static string NormalizeTaskLoopObservationKeySegment(string? value, string fallback)
    {
        var s = Regex.Replace((value ?? "").Trim().ToLowerInvariant(), @"[^a-z0-9._-]+", "-").Trim('-');
        if (s.Length > 80) s = s.Substring(0, 80).TrimEnd('-');
        return s.Length == 0 ? fallback : s;
    }

    /// <summary>Keeps the since-time while the state stays the same; a new state starts at iso.</summary>
    private static LoopObservation UpdateTaskLoopObservation(TaskList l, string state, string iso)
    {
        state ??= "";
        if (string.Equals(l.LoopObservedAgentState, state, StringComparison.Ordinal) && !string.IsNullOrEmpty(l.LoopObservedAgentStateSinceAt))
            return new LoopObservation { Changed = false, State = state, SinceAt = l.LoopObservedAgentStateSinceAt };
        l.LoopObservedAgentState = state;
        l.LoopObservedAgentStateSinceAt = iso;
        return new LoopObservation { Changed = true, State = state, SinceAt = iso };
    }

    /// <summary>How long the stored observation has held state; 0 for any other state.</summary>
    private static long GetTaskLoopStableMs(TaskList l, string state, long nowMs)
    {
        if (!string.Equals(l.LoopObservedAgentState, state ?? "", StringComparison.Ordinal)) return 0;
        var since = ParseTimestampMs(l.LoopObservedAgentStateSinceAt);
        return since <= 0 ? 0 : Math.Max(0, nowMs - since);
    }

    private static int TaskLoopIntervalSeconds(TaskList l) =>
        l.LoopIntervalSeconds > 0 ? l.LoopIntervalSeconds : DefaultTaskLoopIntervalSeconds;

    /// <summary>
    /// A ready agent may be sent to while the gate is armed (LoopOkSend) or once the cooldown since
    /// the last loop send has passed. The cooldown is the list's loop interval unless overridden.
    /// </summary>
    private static SendGate GetTaskLoopSendGate(TaskList l, long nowMs, bool ready, long cooldownOverrideMs)
    {
        var cooldownMs = cooldownOverrideMs > 0 ? cooldownOverrideMs : TaskLoopIntervalSeconds(l) * 1000L;
        var lastLoopMs = ParseTimestampMs(l.LastLoopAt);
        var remaining = lastLoopMs > 0 ? Math.Max(0, lastLoopMs + cooldownMs - nowMs) : 0;
        return new SendGate
        {
            SendAllowed = ready && (IsTaskLoopSendAllowed(l) || remaining <= 0),
            CooldownMs = cooldownMs,
            CooldownRemainingMs = remaining,
            LastLoopMs = lastLoopMs,
        };
    }

    /// <summary>
    /// Re-arms the gate once the agent is seen working again after a send, or once the cooldown
    /// has passed. Returns whether the list changed.
    /// </summary>
    private static bool SyncTaskLoopSendGate(TaskList l, LoopMonitor monitor, long nowMs)
    {
        if (IsTaskLoopSendAllowed(l) || !monitor.NeedsJobKeeping) return false;
        var agentActiveAgain = !monitor.ReadyToSend && !monitor.CompletedButNotSendable;
        var cooldownPassed = monitor.LastLoopMs > 0 && monitor.CooldownRemainingMs <= 0;
        if (!agentActiveAgain && !cooldownPassed) return false;
        l.LoopOkSend = true;
        return true;
    }

    private static bool IsTaskLoopSendAllowed(TaskList l) => l.LoopOkSend;

    /// <summary>
    /// Moves DoNotCallBeforeAt out to the monitor's usage-limit quiet time. A wait with an unknown reset
    /// (now plus the recheck interval) does not push out a quiet time that is still running.
    /// </summary>
    private static bool SyncTaskLoopUsageLimitDoNotCallBefore(TaskList l, LoopMonitor monitor, long nowMs)
    {
        var quietUntil = monitor.UsageLimitQuietUntilMs;
        var stored = ParseTimestampMs(l.DoNotCallBeforeAt);
        if (quietUntil <= nowMs || stored >= quietUntil) return false;
        if (stored > nowMs && quietUntil == nowMs + TaskLoopUsageLimitUnknownResetRecheckMs) return false;
        l.DoNotCallBeforeAt = IsoFromMs(quietUntil);
        return true;
    }

    private static string FormatTaskLoopStableSeconds(long ms) =>
        (Math.Max(0, ms) / 1000).ToString(CultureInfo.InvariantCulture);

    private static string FormatTaskLoopRemainingSeconds(long ms) =>
        ((Math.Max(0, ms) + 999) / 1000).ToString(CultureInfo.InvariantCulture);
}
