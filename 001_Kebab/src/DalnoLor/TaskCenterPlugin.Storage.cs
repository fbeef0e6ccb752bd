/*
 * Stores each task list as its own JSON file under Root and defines the JSON-mapped record types
 * and the in-memory holders used by the task loop. HTTP edits go through SimpleField or
 * MutateList. MutateList checks that the file exists, then loads, mutates, stamps and saves the
 * list while holding Sync, and answers with the whole list. SaveList writes to a temporary file
 * and swaps it into place. BuildTaskClientShape turns a list into a flat summary with counts and
 * empty-string fallbacks for clients.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using Kebab.Shared.Json;

namespace Kebab.DalnoLor;

internal static partial class TaskCenterPlugin
{
    /// <summary>
    /// Held by MutateList across the load-mutate-save sequence, so two requests editing the same
    /// list cannot both read the old file and have one overwrite the other's change. The
    /// file-existence check runs before the lock is taken.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Matched ignoring case, so "Working" and "BUSY" are members just like "working" and "busy".
    /// </summary>
    private static readonly HashSet<string> ActiveTaskLoopAgentStates = new(StringComparer.OrdinalIgnoreCase)
    {
        "working", "typing", "running", "busy", "stuck", "type-stale",
        "draft-visible", "stranded-visible", "queued-followup-visible", "queued-editor-visible",
    };

    /// <summary>
    /// Builds an anonymous summary for clients, so only these counts and fields leave, not the item
    /// texts. Both activeAgent and headAgent fall back to AssignedAgentName when HeadAgentName is
    /// blank. harnessAction falls back to "monitoring" or "paused" from LoopEnabled when unset. The
    /// ?? "" fallbacks cover string properties that a file sets to an explicit JSON null.
    /// </summary>
    private static object BuildTaskClientShape(TaskList l)
    {
        // NormalizeTaskList runs on l itself before anything is counted, so the counts below read
        // the list after that call.
        NormalizeTaskList(l);
        // Status is compared exactly and with case, and only "open", "done" and "removed" are
        // tallied. With 3 open, 2 done and 1 "blocked" item, totalCount is 6 while the three
        // counts add up to 5. activeCount repeats the open count.
        var open = l.Items.Count(item => item.Status == "open");
        var done = l.Items.Count(item => item.Status == "done");
        var removed = l.Items.Count(item => item.Status == "removed");
        // Kind must be exactly "do" or "dont". Entries with any other or null kind count only in
        // dosAndDontsCount.
        var dos = l.DosAndDonts.Count(entry => entry.Kind == "do");
        var donts = l.DosAndDonts.Count(entry => entry.Kind == "dont");
        return new
        {
            name = l.Name, openCount = open, doneCount = done, removedCount = removed,
            totalCount = l.Items.Count, activeCount = open,
            activeAgent = !string.IsNullOrWhiteSpace(l.HeadAgentName) ? l.HeadAgentName : l.AssignedAgentName,
            headAgent = !string.IsNullOrWhiteSpace(l.HeadAgentName) ? l.HeadAgentName : l.AssignedAgentName,
            emergencyAgentName = l.EmergencyAgentName ?? "", advisorAgentName = l.AdvisorAgentName ?? "",
            agentNames = l.AgentNames, issueMode = l.IssueMode ?? "", jobKeepingMode = l.JobKeepingMode ?? "",
            issueMessage = l.IssueMessage ?? "", jobKeepingMessage = l.JobKeepingMessage ?? "",
            status = l.Status ?? "justborn", note = l.StatusNote, evidence = l.StatusEvidence,
            statusUpdatedAt = l.StatusUpdatedAt, statusUpdatedBy = l.StatusUpdatedBy,
            doNotCallBeforeAt = l.DoNotCallBeforeAt ?? "", loopIntervalSeconds = l.LoopIntervalSeconds,
            loopOkSend = l.LoopOkSend, loopEnabled = l.LoopEnabled,
            loopObservedAgentState = l.LoopObservedAgentState ?? "",
            loopObservedAgentStateSinceAt = l.LoopObservedAgentStateSinceAt ?? "",
            harnessAction = string.IsNullOrEmpty(l.HarnessAction) ? (l.LoopEnabled ? "monitoring" : "paused") : l.HarnessAction,
            harnessUpdatedAt = l.HarnessUpdatedAt ?? "", harnessUpdatedBy = l.HarnessUpdatedBy ?? "",
            chatGroupId = l.ChatGroupId ?? "",
            whiteboardLineCount = l.WhiteboardLines.Count,
            whiteboardUpdatedAt = l.WhiteboardLines
                .Select(line => line.UpdatedAt ?? "")
                .Where(value => value.Length > 0)
                .DefaultIfEmpty("")
                .Max(StringComparer.Ordinal) ?? "",
            dosAndDontsCount = l.DosAndDonts.Count,
            doCount = dos,
            dontCount = donts,
            dosAndDontsUpdatedAt = LatestDosAndDontTimestamp(l.DosAndDonts),
            workLogUpdatedAt = l.WorkLogUpdatedAt ?? "",
            workLogUpdatedBy = l.WorkLogUpdatedBy ?? "",
            workLogCount = l.WorkLogEntryCount,
            issueLogCount = l.IssueLog?.Count ?? 0,
            deliveryQueueCount = l.DeliveryQueue?.Count ?? 0,
            autoLogCount = l.AutoLog?.Count ?? 0,
            createdAt = l.CreatedAt, updatedAt = l.UpdatedAt,
        };
    }

    /// <summary>
    /// Reads one string property from the request body, with "" when it is missing, so a request
    /// without the field clears the value through the setter. The body is parsed before MutateList
    /// checks that the list exists.
    /// </summary>
    private static bool SimpleField(KebabHttp.HTTPCtx ctx, string name, string field, Action<TaskList, string> setter)
    {
        var body = ParseBody(ctx);
        var value = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, field), "");
        return MutateList(ctx, name, l => setter(l, value));
    }

    /// <summary>
    /// Always returns true, meaning the request has been answered, whether with 404 or 200. If the
    /// mutator throws, nothing is saved and the lock is released as the exception leaves. UpdatedAt
    /// is restamped even when the mutator changes nothing.
    /// </summary>
    private static bool MutateList(KebabHttp.HTTPCtx ctx, string name, Action<TaskList> mutator)
    {
        if (!File.Exists(ListPath(name)))
        {
            Json(ctx.Response, 404, new { ok = false, error = "list not found" });
            return true;
        }
        lock (Sync)
        {
            var list = LoadList(name);
            mutator(list);
            // The round-trip "O" format of a UTC time is fixed-width and ends in Z, so such stamps
            // sort correctly as plain strings.
            list.UpdatedAt = DateTime.UtcNow.ToString("O");
            SaveList(list);
            Json(ctx.Response, 200, new { ok = true, list });
        }
        return true;
    }

    /// <summary>
    /// Distinct names can share a file once sanitized. "a b" and "ab" both map to "ab.json", and an
    /// empty or null name maps to ".json".
    /// </summary>
    private static string ListPath(string name)
    {
        return Path.Combine(Root, SanitizeName(name) + ".json");
    }

    private static string SanitizeName(string? n)
    {
        // Keeps only letters, digits, '-', '_' and '.'. char.IsLetterOrDigit also accepts
        // non-ASCII letters. For example "../x y" becomes "..xy", because the slash and the space
        // are dropped but the dots stay.
        return string.Concat((n ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.'));
    }

    /// <summary>
    /// Returns the stored list when its file exists, otherwise a new empty list. A new list is not
    /// written to disk here; it is persisted only once SaveList is called on it.
    /// </summary>
    private static TaskList LoadList(string name)
    {
        var path = ListPath(name);
        try
        {
            if (File.Exists(path))
            {
                // A document holding the literal JSON null deserializes to null and is replaced by
                // an empty list that carries the name as passed in.
                var list = JsonSerializer.Deserialize<TaskList>(File.ReadAllText(path)) ?? new TaskList { Name = name };
                if (string.IsNullOrWhiteSpace(list.Name))
                    list.Name = SanitizeName(name);
                NormalizeTaskList(list);
                return list;
            }
        }
        catch when (!File.Exists(path)) { }
        var fresh = new TaskList { Name = SanitizeName(name) };
        NormalizeTaskList(fresh);
        return fresh;
    }

    /// <summary>
    /// The target path comes from l.Name and is sanitized again, so the list is saved under its own
    /// name rather than the request's name. Writing to the temporary file first means a failed
    /// write leaves the existing list file untouched.
    /// </summary>
    private static void SaveList(TaskList l)
    {
        Directory.CreateDirectory(Root);
        var tmp = ListPath(l.Name) + ".tmp";
        // Any leftover .tmp file from an earlier failed write is overwritten here.
        File.WriteAllText(tmp, JsonSerializer.Serialize(l, JsonFile.IndentedNoNull));
        if (File.Exists(ListPath(l.Name)))
        {
            // File.Replace swaps the finished temporary file over the existing one. The null
            // argument means no backup copy is kept.
            File.Replace(tmp, ListPath(l.Name), null);
            return;
        }
        // File.Move is used only when no list file exists yet, because File.Replace needs an
        // existing destination.
        File.Move(tmp, ListPath(l.Name));
    }

    private static string NewId()
    {
        return Ids.NewShort();
    }

    /// <summary>
    /// Copies the status, content type and raw bytes of a proxied response into this response
    /// unchanged, and returns true like the other handlers.
    /// </summary>
    private static bool WriteResult(KebabHttp.HTTPCtx ctx, BrokerProxyResult result)
    {
        ctx.Response.StatusCode = result.StatusCode;
        ctx.Response.ContentType = result.ContentType;
        ctx.Response.Write(result.Body, 0, result.Body.Length);
        return true;
    }

    private static JsonElement ParseBody(KebabHttp.HTTPCtx ctx)
    {
        return KebabHttp.ParseJsonBody(ctx);
    }

    /// <summary>
    /// A null, empty or whitespace-only body yields default(JsonElement), whose ValueKind is
    /// Undefined. Malformed JSON makes JsonSerializer throw a JsonException.
    /// </summary>
    private static JsonElement ParseBody(byte[]? body)
    {
        if (body == null || body.Length == 0)
            return default;
        var text = Encoding.UTF8.GetString(body);
        if (!string.IsNullOrWhiteSpace(text))
            return JsonSerializer.Deserialize<JsonElement>(text);
        return default;
    }

    private static void Json(KebabHttp.HTTPResponse res, int status, object payload)
    {
        KebabHttp.WriteJson(res, status, payload);
    }

    /// <summary>
    /// One task item inside a list. Name, DependsOn, RejectNote and Tags are left out of the JSON
    /// when null.
    /// </summary>
    public sealed class Item
    {
        [JsonPropertyName("name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Name { get; set; }

        [JsonPropertyName("dependsOn")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? DependsOn { get; set; }

        /// <summary>
        /// With an unconditional JsonIgnore, CreatedAt and CompletedAt are neither written nor
        /// read, so they are always null after LoadList.
        /// </summary>
        [JsonIgnore]
        public string? CreatedAt { get; set; }

        [JsonIgnore]
        public string? CompletedAt { get; set; }

        [JsonPropertyName("rejectNote")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? RejectNote { get; set; }

        [JsonPropertyName("tags")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? Tags { get; set; }

        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        /// <summary>
        /// New items start as "open". BuildTaskClientShape counts only the exact values "open",
        /// "done" and "removed".
        /// </summary>
        [JsonPropertyName("status")]
        public string Status { get; set; } = "open";

        [JsonPropertyName("text")]
        public string Text { get; set; } = "";

        [JsonPropertyName("evidence")]
        public string Evidence { get; set; } = "";

        [JsonPropertyName("completionDetail")]
        public string CompletionDetail { get; set; } = "";
    }

    /// <summary>
    /// A single do or don't rule. By and At are left out of the JSON when null.
    /// </summary>
    public sealed class DoEntry
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("kind")]
        public string? Kind { get; set; }

        [JsonPropertyName("text")]
        public string? Text { get; set; }

        [JsonPropertyName("addedAt")]
        public string? AddedAt { get; set; }

        [JsonPropertyName("addedBy")]
        public string? AddedBy { get; set; }

        [JsonPropertyName("by")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? By { get; set; }

        [JsonPropertyName("at")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? At { get; set; }
    }

    /// <summary>
    /// One whiteboard line. Its UpdatedAt feeds whiteboardUpdatedAt in the client summary, where
    /// null and empty values are skipped.
    /// </summary>
    public sealed class WhiteboardLine
    {
        [JsonPropertyName("lineId")]
        public string? LineId { get; set; }

        [JsonPropertyName("content")]
        public string? Content { get; set; }

        [JsonPropertyName("tags")]
        public List<string>? Tags { get; set; }

        [JsonPropertyName("updatedAt")]
        public string? UpdatedAt { get; set; }

        [JsonPropertyName("updatedBy")]
        public string? UpdatedBy { get; set; }
    }

    public sealed class WorkLogEntry
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("createdAt")]
        public string? CreatedAt { get; set; }

        [JsonPropertyName("createdBy")]
        public string? CreatedBy { get; set; }

        [JsonPropertyName("text")]
        public string? Text { get; set; }
    }

    /// <summary>
    /// The document stored per list. When a property is absent from the file, System.Text.Json
    /// keeps the initializer, so old files load with these defaults.
    /// </summary>
    public sealed class TaskList
    {
        [JsonPropertyName("statusNote")]
        public string? StatusNote { get; set; }

        [JsonPropertyName("statusEvidence")]
        public string? StatusEvidence { get; set; }

        [JsonPropertyName("statusUpdatedAt")]
        public string? StatusUpdatedAt { get; set; }

        [JsonPropertyName("statusUpdatedBy")]
        public string? StatusUpdatedBy { get; set; }

        [JsonPropertyName("doNotCallBeforeAt")]
        public string? DoNotCallBeforeAt { get; set; }

        /// <summary>
        /// Stored on its own, apart from WorkLog, and it is this number, not WorkLog.Count, that
        /// the client summary reports as workLogCount.
        /// </summary>
        [JsonPropertyName("workLogEntryCount")]
        public int WorkLogEntryCount { get; set; }

        [JsonPropertyName("loopEnabled")]
        public bool LoopEnabled { get; set; }

        /// <summary>
        /// Properties typed object, including those below and the List&lt;object&gt; logs, come
        /// back from the file as JsonElement values rather than their original types.
        /// </summary>
        [JsonPropertyName("lastLoopDelivery")]
        public object? LastLoopDelivery { get; set; }

        [JsonPropertyName("lastAdvisorDelivery")]
        public object? LastAdvisorDelivery { get; set; }

        [JsonPropertyName("lastSelfCheckDelivery")]
        public object? LastSelfCheckDelivery { get; set; }

        [JsonPropertyName("lastIssueDelivery")]
        public object? LastIssueDelivery { get; set; }

        [JsonPropertyName("createdAt")]
        public string? CreatedAt { get; set; }

        [JsonPropertyName("updatedAt")]
        public string? UpdatedAt { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// Its default matches the "justborn" fallback used in the client summary.
        /// </summary>
        [JsonPropertyName("status")]
        public string Status { get; set; } = "justborn";

        [JsonPropertyName("brief")]
        public string Brief { get; set; } = "";

        [JsonPropertyName("headAgentName")]
        public string HeadAgentName { get; set; } = "";

        [JsonPropertyName("emergencyAgentName")]
        public string EmergencyAgentName { get; set; } = "";

        [JsonPropertyName("advisorAgentName")]
        public string AdvisorAgentName { get; set; } = "";

        [JsonPropertyName("agentNames")]
        public List<string> AgentNames { get; set; } = new();

        [JsonPropertyName("jobKeepingMode")]
        public string JobKeepingMode { get; set; } = "head-completed";

        [JsonPropertyName("jobKeepingMessage")]
        public string JobKeepingMessage { get; set; } = "";

        [JsonPropertyName("loopIntervalSeconds")]
        public int LoopIntervalSeconds { get; set; } = DefaultTaskLoopIntervalSeconds;

        [JsonPropertyName("items")]
        public List<Item> Items { get; set; } = new();

        [JsonPropertyName("dosAndDonts")]
        public List<DoEntry> DosAndDonts { get; set; } = new();

        [JsonPropertyName("whiteboardLines")]
        public List<WhiteboardLine> WhiteboardLines { get; set; } = new();

        [JsonPropertyName("workLog")]
        public List<WorkLogEntry> WorkLog { get; set; } = new();

        [JsonPropertyName("workLogUpdatedAt")]
        public string WorkLogUpdatedAt { get; set; } = "";

        [JsonPropertyName("workLogUpdatedBy")]
        public string WorkLogUpdatedBy { get; set; } = "";

        [JsonPropertyName("chatGroupId")]
        public string ChatGroupId { get; set; } = "";

        /// <summary>
        /// Defaults to true, so a file without this property loads with sending allowed, while
        /// LoopEnabled defaults to false.
        /// </summary>
        [JsonPropertyName("loopOkSend")]
        public bool LoopOkSend { get; set; } = true;

        [JsonPropertyName("loopObservedAgentState")]
        public string LoopObservedAgentState { get; set; } = "";

        [JsonPropertyName("loopObservedAgentStateSinceAt")]
        public string LoopObservedAgentStateSinceAt { get; set; } = "";

        /// <summary>
        /// Left empty, it is reported as "monitoring" or "paused" depending on LoopEnabled.
        /// </summary>
        [JsonPropertyName("harnessAction")]
        public string HarnessAction { get; set; } = "";

        [JsonPropertyName("harnessUpdatedAt")]
        public string HarnessUpdatedAt { get; set; } = "";

        [JsonPropertyName("harnessUpdatedBy")]
        public string HarnessUpdatedBy { get; set; } = "";

        [JsonPropertyName("lastLoopAt")]
        public string LastLoopAt { get; set; } = "";

        [JsonPropertyName("lastLoopBy")]
        public string LastLoopBy { get; set; } = "";

        [JsonPropertyName("lastLoopPrompt")]
        public string LastLoopPrompt { get; set; } = "";

        [JsonPropertyName("lastAdvisorAt")]
        public string LastAdvisorAt { get; set; } = "";

        [JsonPropertyName("lastAdvisorBy")]
        public string LastAdvisorBy { get; set; } = "";

        [JsonPropertyName("lastAdvisorPrompt")]
        public string LastAdvisorPrompt { get; set; } = "";

        [JsonPropertyName("lastSelfCheckAt")]
        public string LastSelfCheckAt { get; set; } = "";

        [JsonPropertyName("lastSelfCheckBy")]
        public string LastSelfCheckBy { get; set; } = "";

        [JsonPropertyName("lastSelfCheckAdvisorName")]
        public string LastSelfCheckAdvisorName { get; set; } = "";

        [JsonPropertyName("lastSelfCheckItemId")]
        public string LastSelfCheckItemId { get; set; } = "";

        [JsonPropertyName("lastSelfCheckPrompt")]
        public string LastSelfCheckPrompt { get; set; } = "";

        [JsonPropertyName("advisorAutoResumeAt")]
        public string AdvisorAutoResumeAt { get; set; } = "";

        [JsonPropertyName("advisorAutoResumeBy")]
        public string AdvisorAutoResumeBy { get; set; } = "";

        [JsonPropertyName("autoLog")]
        public List<object> AutoLog { get; set; } = new();

        [JsonPropertyName("issueMode")]
        public string IssueMode { get; set; } = "";

        [JsonPropertyName("issueMessage")]
        public string IssueMessage { get; set; } = "";

        [JsonPropertyName("assignedAgentName")]
        public string AssignedAgentName { get; set; } = "";

        [JsonPropertyName("lastIssueAt")]
        public string LastIssueAt { get; set; } = "";

        [JsonPropertyName("lastIssueBy")]
        public string LastIssueBy { get; set; } = "";

        [JsonPropertyName("lastIssuePrompt")]
        public string LastIssuePrompt { get; set; } = "";

        [JsonPropertyName("issueLog")]
        public List<object> IssueLog { get; set; } = new();

        [JsonPropertyName("deliveryQueue")]
        public List<object> DeliveryQueue { get; set; } = new();
    }

    /// <summary>
    /// Three free-text instruction strings, each defaulting to "".
    /// </summary>
    public sealed class TaskCenterSettings
    {
        [JsonPropertyName("issuePromptInstructions")]
        public string IssuePromptInstructions { get; set; } = "";

        [JsonPropertyName("autoMessageInstructions")]
        public string AutoMessageInstructions { get; set; } = "";

        [JsonPropertyName("taskChatInstructions")]
        public string TaskChatInstructions { get; set; } = "";
    }

    /// <summary>
    /// Holds one agent's observed state. It has plain mutable fields and no JSON attributes.
    /// </summary>
    private sealed class AgentInfo
    {
        public bool BufferOccupied;
        public string Name = "";
        public string Id = "";
        public string AgentKind = "";
        public string State = "";
        public string RawState = "";
        public string AuxState = "";
        public string OutputState = "";
        public string AgentState = "";
        public string AgentAuxState = "";
        public string Reason = "";
        public string RawReason = "";
        public string AuxReason = "";
        public string OutputReason = "";
        public string BufferOccupiedReason = "";
        public string StuckSourceReason = "";
        public string LastLine = "";
        public List<string> RecentLines = new();
    }

    /// <summary>
    /// Agent may be null while Name still holds the name that was looked up.
    /// </summary>
    private sealed class InvolvedAgent
    {
        public AgentInfo? Agent;
        public bool CompletedEligible;
        public string Name = "";
        public string State = "";
        public string EligibilityReason = "";
    }

    /// <summary>
    /// The cooldown and last-loop values are in milliseconds, the same units as the matching fields
    /// of LoopMonitor.
    /// </summary>
    private sealed class SendGate
    {
        public bool SendAllowed;
        public long CooldownMs;
        public long CooldownRemainingMs;
        public long LastLoopMs;
    }

    private sealed class LoopObservation
    {
        public bool Changed;
        public string State = "";
        public string SinceAt = "";
    }

    /// <summary>
    /// Collects the results of one loop evaluation. The send-gate fields repeat those of SendGate,
    /// and the millisecond fields share its units.
    /// </summary>
    private sealed class LoopMonitor
    {
        public bool NeedsJobKeeping;
        public int IncompleteCount;
        public AgentInfo? HeadAgent;
        public int TotalInvolvedCount;
        public int CompletedEligibleCount;
        public long StableMs;
        public bool ReadyToSend;
        public bool SendAllowed;
        public long CooldownMs;
        public long CooldownRemainingMs;
        public long LastLoopMs;
        public bool CompletedButNotSendable;
        public bool BrokenHeadFallback;
        public bool BrokenHeadSelfRetry;
        public long UsageLimitQuietUntilMs;
        public AgentInfo? EmergencyAgent;
        public bool CompletedStableEnough;
        public string Mode = "";
        public string HeadAgentName = "";
        public List<InvolvedAgent> InvolvedAgents = new();
        public string ObservationState = "";
        public string BlockedReason = "";
        public string HeadBrokenReason = "";
        public string EmergencyAgentName = "";
        public string Result = "";
    }

    /// <summary>
    /// FallbackUsed is computed, not stored. It is true only when Role is exactly "emergency",
    /// compared by ordinal and with case, so "Emergency" gives false.
    /// </summary>
    private sealed class LoopAttempt
    {
        public bool FallbackUsed => string.Equals(Role, "emergency", StringComparison.Ordinal);
        public string TargetAgentName = "";
        public string Role = "";
        public string Prompt = "";
        public Dictionary<string, object?> Delivery = new();
    }

    /// <summary>
    /// Pairs the saved list with the affected entry. Entry is typed object, so callers cannot rely
    /// on it being a DoEntry.
    /// </summary>
    internal sealed class DosAndDontMutationResult
    {
        public TaskList? Task { get; set; }
        public object? Entry { get; set; }
    }

    /// <summary>
    /// Returns the saved list, the entry that was written and a separate FullText string, which
    /// defaults to "".
    /// </summary>
    internal sealed class WorkLogMutationResult
    {
        public TaskList? Task { get; set; }
        public WorkLogEntry? Entry { get; set; }
        public string FullText { get; set; } = "";
    }
}
