/*
 * Handles task-list HTTP requests for issuing a task prompt to an agent, for a per-list queue of
 * failed prompt deliveries, and for reading or appending the Work Log and the Do And Don't list.
 * IssueTask and FlushDeliveryQueue both send through TaskCenterPrompts.AgentDeliveryHandler and
 * turn each result or exception into a dictionary with success, verdict and reason. A failed issue
 * is queued in DeliveryQueue by EnqueueFailedDelivery with a retryAfterAt time from
 * ComputeIssueRetryAfter, and a later flush resends due entries and drops the ones that succeed.
 * Handlers that change a list load, edit and save it while holding Sync, so writers cannot
 * interleave. The AI read handlers check senderName against current agent names and then against
 * the task's involved agents.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Kebab.DalnoLor;

internal static partial class TaskCenterPlugin
{
    /// <summary>
    /// Converts a loosely typed number to long and falls back to 0 rather than throwing. Doubles
    /// are truncated toward zero, so 2.9 gives 2 and -2.9 gives -2. A JsonElement number such as
    /// 2.5 fails TryGetInt64, and its text "2.5" then fails long.TryParse, so the result is 0.
    /// </summary>
    private static long LongValue(object? value)
    {
        if (value == null) return 0;
        if (value is long longValue) return longValue;
        if (value is int intValue) return intValue;
        if (value is double doubleValue) return (long)doubleValue;
        if (value is JsonElement json)
        {
            if (json.ValueKind == JsonValueKind.Number && json.TryGetInt64(out var parsed)) return parsed;
            if (json.ValueKind == JsonValueKind.String && long.TryParse(json.GetString(), out var stringParsed)) return stringParsed;
        }
        // The last fallback parses the value's text, so a string "42" gives 42 and any text that
        // isn't an integer gives 0.
        return long.TryParse(value.ToString(), out var parsedLong) ? parsedLong : 0;
    }

    /// <summary>
    /// Sends the task's issue prompt to the first deliverable candidate agent, records the attempt
    /// on the list, and queues the prompt for retry if delivery failed. It returns 200 with ok true
    /// even when delivery failed; the delivery object in the response carries the outcome. Errors
    /// thrown anywhere inside become a 400 with the exception message.
    /// </summary>
    private static bool IssueTask(KebabHttp.HTTPCtx ctx, string name)
    {
        if (!File.Exists(ListPath(name))) { Json(ctx.Response, 400, new { ok = false, error = "list not found" }); return true; }
        try
        {
            var body = ParseBody(ctx);
            var message = "";
            var agentName = "";
            // Stays "task-center" unless the body supplies senderName, or updatedBy when
            // senderName is blank.
            var senderName = "task-center";
            var directMessage = "";
            var text = "";
            if (body.ValueKind == JsonValueKind.Object)
            {
                directMessage = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "message"), "") ?? "";
                text = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "text"), "") ?? "";
                agentName = (Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "agentName"), "") ?? "").Trim();
                var bodySender = (Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "senderName"), "") ?? "").Trim();
                if (string.IsNullOrEmpty(bodySender)) bodySender = (Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "updatedBy"), "") ?? "").Trim();
                if (!string.IsNullOrEmpty(bodySender)) senderName = bodySender;
            }

            // The lock is held for the whole issue, including the calls to AgentDeliveryHandler,
            // so other work that takes Sync waits until every delivery attempt returns.
            lock (Sync)
            {
                var l = LoadList(name);
                var existingDelivery = l.LastIssueDelivery;
                // A verdict of "sending" is the marker this method saves before it tries any
                // agent. While it is on the list, a second issue is refused.
                var existingVerdict = ExtractDeliveryVerdict(existingDelivery).Trim().ToLowerInvariant();
                if (string.Equals(existingVerdict, "sending", StringComparison.Ordinal))
                {
                    Json(ctx.Response, 400, new
                    {
                        ok = false,
                        error = "issue prompt delivery is already in flight",
                    });
                    return true;
                }
                // Precedence is body message, then body text, then the list's stored IssueMessage.
                // The first non-empty value wins, before trimming.
                message = string.IsNullOrEmpty(directMessage) ? (string.IsNullOrEmpty(text) ? (l.IssueMessage ?? "") : text) : directMessage;
                var issueMessage = (message ?? "").Trim();
                // An empty message is accepted only when the checklist has items, so the prompt
                // still has content to carry.
                if (string.IsNullOrEmpty(issueMessage) && (l.Items == null || l.Items.Count == 0))
                {
                    Json(ctx.Response, 400, new { ok = false, error = "message is required when the checklist is empty" });
                    return true;
                }
                List<JsonElement>? issueAgentsSnapshot = null;
                // A named agent must exist in a fresh agents snapshot. It then becomes both head
                // and assigned agent, and it is cleared as the emergency agent so that one agent
                // does not fill both roles.
                if (!string.IsNullOrEmpty(agentName))
                {
                    issueAgentsSnapshot = TaskCenterPrompts.CaptureAgentsSnapshot();
                    var (found, _) = TaskCenterPrompts.LookupAgentPublic(agentName, issueAgentsSnapshot);
                    if (!found)
                    {
                        Json(ctx.Response, 400, new { ok = false, error = "unknown agent: " + agentName });
                        return true;
                    }
                    l.HeadAgentName = agentName;
                    l.AssignedAgentName = agentName;
                    if (string.Equals(l.EmergencyAgentName, agentName, StringComparison.Ordinal))
                    {
                        l.EmergencyAgentName = "";
                    }
                }
                // The "sending" marker is saved before delivery starts, so the stored list shows a
                // delivery in progress and the check above can see it.
                l.LastIssueDelivery = new Dictionary<string, object?>
                {
                    ["success"] = false,
                    ["verdict"] = "sending",
                    ["reason"] = "Waiting for delivery result.",
                };
                SaveList(l);
                var settings = LoadSettings();
                // The same snapshot, or null when no agent was named, is passed on so candidate
                // lookup uses the agents that were just validated.
                var candidates = TaskCenterPrompts.BuildTaskDeliveryCandidates(l, agentName, issueAgentsSnapshot, false);
                if (candidates.Count == 0)
                {
                    l.LastIssueDelivery = new Dictionary<string, object?>
                    {
                        ["success"] = false,
                        ["verdict"] = "delivery_failed",
                        ["reason"] = "headAgentName or emergencyAgentName is required",
                    };
                    SaveList(l);
                    Json(ctx.Response, 400, new { ok = false, error = "headAgentName or emergencyAgentName is required" });
                    return true;
                }

                var deliveryAttempts = new List<Dictionary<string, object?>>();
                Dictionary<string, object?>? selected = null;
                // Candidates are tried in order, and the loop stops at the first success. After
                // it, selected is the last attempt made, whether that was a success or the final
                // failure. Unknown agents are recorded as target_missing without a send.
                foreach (var candidate in candidates)
                {
                    if (!candidate.AgentKnown)
                    {
                        deliveryAttempts.Add(new Dictionary<string, object?>
                        {
                            ["targetAgentName"] = candidate.AgentName,
                            ["role"] = candidate.Role,
                            ["prompt"] = "",
                            ["delivery"] = new Dictionary<string, object?>
                            {
                                ["success"] = false,
                                ["verdict"] = "target_missing",
                                ["reason"] = "unknown agent: " + candidate.AgentName,
                            },
                        });
                        selected = deliveryAttempts[^1];
                        continue;
                    }
                    // Each known candidate gets its own prompt, built with that agent's name and
                    // terminal id.
                    var issuePrompt = TaskCenterPrompts.BuildTaskIssuePrompt(candidate.AgentName, candidate.TerminalId, l, issueMessage, settings.IssuePromptInstructions);
                    Dictionary<string, object?> attemptDelivery;
                    try
                    {
                        var result = TaskCenterPrompts.AgentDeliveryHandler == null
                            ? new TaskCenterPrompts.DeliveryResult { Success = false, Verdict = "send_unavailable", Reason = "sendAgentMessage is unavailable" }
                            : TaskCenterPrompts.AgentDeliveryHandler(candidate.AgentName, candidate.TerminalId, issuePrompt, senderName, "Task Center issue for " + l.Name, "task-center.issueTask", false);
                        attemptDelivery = DeliveryResultToDictionary(result);
                    }
                    catch (Exception ex)
                    {
                        attemptDelivery = new Dictionary<string, object?>
                        {
                            ["success"] = false,
                            ["verdict"] = "send_error",
                            ["reason"] = ex.Message ?? ex.ToString(),
                        };
                    }
                    var deliveryAttempt = new Dictionary<string, object?>
                    {
                        ["targetAgentName"] = candidate.AgentName,
                        ["role"] = candidate.Role,
                        ["prompt"] = issuePrompt,
                        ["delivery"] = attemptDelivery,
                    };
                    deliveryAttempts.Add(deliveryAttempt);
                    selected = deliveryAttempt;
                    // The cast requires "success" to hold a boxed bool. The catch branch above
                    // sets one explicitly; the other branch relies on DeliveryResultToDictionary.
                    if ((bool)attemptDelivery["success"]!)
                    {
                        break;
                    }
                }
                // Provides a delivery_unavailable record, using the first candidate's name and
                // role, for the case where no attempt was recorded.
                if (selected == null)
                {
                    selected = new Dictionary<string, object?>
                    {
                        ["targetAgentName"] = candidates[0].AgentName,
                        ["role"] = candidates[0].Role,
                        ["prompt"] = "",
                        ["delivery"] = new Dictionary<string, object?>
                        {
                            ["success"] = false,
                            ["verdict"] = "delivery_unavailable",
                            ["reason"] = "unable to deliver task prompt",
                        },
                    };
                }

                // fallbackUsed is reported as true when the attempt that decided the outcome came
                // from the candidate with role "emergency".
                var fallbackUsed = string.Equals((string?)selected["role"], "emergency", StringComparison.Ordinal);
                var targetName = (string?)selected["targetAgentName"];
                var prompt = (string?)selected["prompt"];
                var delivery = (Dictionary<string, object?>)selected["delivery"]!;

                // Sets the list to running, queue mode and loop enabled, and clears any status
                // note, evidence and do-not-call time, whether delivery succeeded or not.
                var now = DateTime.UtcNow.ToString("O");
                l.IssueMode = "queue";
                l.IssueMessage = issueMessage;
                l.Status = "running";
                l.StatusNote = "";
                l.StatusEvidence = "";
                l.LoopEnabled = true;
                l.DoNotCallBeforeAt = "";
                ResetTaskLoopObservation(l);
                l.LastIssueAt = now;
                l.LastIssueBy = senderName;
                l.LastIssueDelivery = delivery;
                l.LastIssuePrompt = prompt ?? "";
                // Every issue appends a log entry, and the entry holds the full delivery
                // dictionary of the selected attempt.
                var entryId = NewId();
                var entry = new Dictionary<string, object?>
                {
                    ["id"] = entryId,
                    ["category"] = "issue",
                    ["createdAt"] = now,
                    ["senderName"] = senderName,
                    ["targetAgentName"] = targetName,
                    ["summary"] = SummarizeTaskLogText(issueMessage, prompt ?? ""),
                    ["text"] = issueMessage,
                    ["prompt"] = prompt ?? "",
                    ["delivery"] = delivery,
                };
                l.IssueLog ??= new List<object>();
                l.IssueLog.Add(entry);
                // Only a failed delivery is queued. EnqueueFailedDelivery merges it with any
                // queued entry that has the same message and target.
                if (!DeliverySucceeded(delivery))
                {
                    EnqueueFailedDelivery(l, targetName, issueMessage, prompt, delivery, now);
                }
                l.UpdatedAt = now;
                // CreatedAt is filled only when it is empty, so a list without one takes its
                // creation time from this issue.
                if (string.IsNullOrEmpty(l.CreatedAt)) l.CreatedAt = l.UpdatedAt;
                SetHarnessState(l, "monitoring", senderName);
                SaveList(l);
                Json(ctx.Response, 200, new { ok = true, list = l, delivery, prompt = prompt ?? "", agentName = targetName, fallbackUsed });
            }
        }
        catch (Exception ex) { Json(ctx.Response, 400, new { ok = false, error = ex.Message ?? "failed" }); }
        return true;
    }

    /// <summary>
    /// Returns at most the first 200 characters of the message, or of the prompt when the message
    /// is empty. A 350-character message keeps characters 0 to 199.
    /// </summary>
    private static string SummarizeTaskLogText(string text, string prompt)
    {
        var source = string.IsNullOrEmpty(text) ? (prompt ?? "") : text;
        if (string.IsNullOrEmpty(source)) return "";
        return source.Length > 200 ? source.Substring(0, 200) : source;
    }

    /// <summary>
    /// Adds a failed delivery to DeliveryQueue or refreshes an entry already queued. Nothing is
    /// queued when both message and prompt are blank, because a flush would have nothing to send.
    /// </summary>
    private static void EnqueueFailedDelivery(TaskCenterPlugin.TaskList l, string? targetAgentName, string? message, string? prompt, Dictionary<string, object?>? delivery, string nowIso)
    {
        if (l == null || (string.IsNullOrWhiteSpace(message) && string.IsNullOrWhiteSpace(prompt))) return;
        l.DeliveryQueue ??= new List<object>();
        var verdict = DictString(delivery, "verdict");
        // Some delivery dictionaries carry the outcome under "status" instead of "verdict", so
        // that key is used when verdict is empty.
        if (string.IsNullOrEmpty(verdict)) verdict = DictString(delivery, "status");
        var reason = DictString(delivery, "reason");
        var retryAfter = ComputeIssueRetryAfter(verdict, delivery, nowIso);
        foreach (var raw in l.DeliveryQueue)
        {
            if (raw is not Dictionary<string, object?> entry) continue;
            // An entry matches when the message is identical (case-sensitive) and the target agent
            // name is equal ignoring case. A repeated failure therefore updates one entry instead
            // of adding a duplicate.
            if (string.Equals(DictString(entry, "message"), message ?? "", StringComparison.Ordinal) &&
                string.Equals(DictString(entry, "targetAgentName"), targetAgentName ?? "", StringComparison.OrdinalIgnoreCase))
            {
                entry["verdict"] = verdict;
                entry["reason"] = reason;
                entry["retryAfterAt"] = retryAfter;
                entry["prompt"] = prompt ?? "";
                // Increments the stored attempt count, for example from 1 to 2. A stored value
                // that is not an int counts as 1, so it also becomes 2.
                entry["attempts"] = (entry.TryGetValue("attempts", out var a) && a is int i ? i : 1) + 1;
                entry["updatedAt"] = nowIso;
                return;
            }
        }
        l.DeliveryQueue.Add(new Dictionary<string, object?>
        {
            ["id"] = NewId(),
            ["targetAgentName"] = targetAgentName ?? "",
            ["message"] = message ?? "",
            ["prompt"] = prompt ?? "",
            ["verdict"] = verdict,
            ["reason"] = reason,
            ["retryAfterAt"] = retryAfter,
            ["attempts"] = 1,
            ["queuedAt"] = nowIso,
            ["updatedAt"] = nowIso,
        });
    }

    /// <summary>
    /// Picks the earliest time a queued delivery may be retried, returned as an ISO string. A
    /// usage-limit reset time inside the delivery wins over everything else. Otherwise the wait is
    /// added to nowIso, or to the current time if nowIso does not parse.
    /// </summary>
    private static string ComputeIssueRetryAfter(string? verdict, Dictionary<string, object?>? delivery, string nowIso)
    {
        var v = (verdict ?? "").Trim().ToLowerInvariant();
        var resetAt = NestedLong(delivery, "usageLimit", "resetAtMs");
        if (resetAt > 0) return IsoFromMs(resetAt);
        var now = DateTime.TryParse(nowIso, null, System.Globalization.DateTimeStyles.RoundtripKind, out var nowParsed)
            ? new DateTimeOffset(nowParsed.ToUniversalTime()).ToUnixTimeMilliseconds()
            : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Checks run in this order on lowercase substrings, and the first match wins. For example,
        // "rate_limited" waits 300000 ms (five minutes), and "send_unavailable" waits 60000 ms.
        if (v.Contains("usage") && v.Contains("limit")) return IsoFromMs(now + 3_600_000);
        if (v.Contains("rate")) return IsoFromMs(now + 300_000);
        if (v.Contains("connection") || v.Contains("transport")) return IsoFromMs(now + 60_000);
        if (v.Contains("target_missing") || v.Contains("unavailable")) return IsoFromMs(now + 60_000);
        // Any other verdict, such as "send_error" or an empty verdict, waits
        // TaskLoopUsageLimitPostResetGraceMs.
        return IsoFromMs(now + TaskLoopUsageLimitPostResetGraceMs);
    }

    /// <summary>
    /// Returns the list's queued failed deliveries as stored, with their count. It reads without
    /// taking Sync.
    /// </summary>
    private static bool GetDeliveryQueue(KebabHttp.HTTPCtx ctx, string name)
    {
        if (!File.Exists(ListPath(name)))
        {
            Json(ctx.Response, 404, new { ok = false, error = "list not found" });
            return true;
        }
        var l = LoadList(name);
        var list = l.DeliveryQueue ?? new List<object>();
        Json(ctx.Response, 200, new { ok = true, name, count = list.Count, queue = list });
        return true;
    }

    /// <summary>
    /// Removes the single queued entry whose id matches body id, or the whole queue when no id is
    /// given. For AI callers it only requires a non-empty senderName in the body.
    /// </summary>
    private static bool ClearDeliveryQueue(KebabHttp.HTTPCtx ctx, string name, bool isAi)
    {
        var body = ParseBody(ctx);
        if (isAi && string.IsNullOrEmpty(Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "senderName"), ""))) { Json(ctx.Response, 400, new { ok = false, error = "senderName required" }); return true; }
        if (!File.Exists(ListPath(name))) { Json(ctx.Response, 404, new { ok = false, error = "list not found" }); return true; }
        lock (Sync)
        {
            var l = LoadList(name);
            var onlyId = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "id"), "");
            var priorCount = l.DeliveryQueue?.Count ?? 0;
            if (l.DeliveryQueue != null)
            {
                // An id that matches nothing removes nothing, and the response then reports
                // removed 0.
                if (!string.IsNullOrEmpty(onlyId)) l.DeliveryQueue.RemoveAll(e => e is Dictionary<string, object?> d && DictString(d, "id") == onlyId);
                else l.DeliveryQueue.Clear();
            }
            // The list is saved even when nothing was removed.
            SaveList(l);
            Json(ctx.Response, 200, new { ok = true, name, removed = priorCount - (l.DeliveryQueue?.Count ?? 0), remaining = l.DeliveryQueue?.Count ?? 0 });
            return true;
        }
    }

    /// <summary>
    /// Resends queued deliveries that are due, or only the entry with body id, or all of them when
    /// force is JSON true. Entries that succeed are dropped. Failed ones stay in the queue with a
    /// new verdict, reason, retry time and attempt count.
    /// </summary>
    private static bool FlushDeliveryQueue(KebabHttp.HTTPCtx ctx, string name, bool isAi)
    {
        var body = ParseBody(ctx);
        var senderName = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "senderName"), isAi ? "" : "human");
        if (isAi && string.IsNullOrEmpty(senderName)) { Json(ctx.Response, 400, new { ok = false, error = "senderName required" }); return true; }
        if (!File.Exists(ListPath(name))) { Json(ctx.Response, 404, new { ok = false, error = "list not found" }); return true; }
        lock (Sync)
        {
            var l = LoadList(name);
            var onlyId = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "id"), "");
            // Only a JSON literal true turns force on; a string "true" or the number 1 does not.
            var force = Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "force").ValueKind == JsonValueKind.True;
            if (l.DeliveryQueue == null || l.DeliveryQueue.Count == 0)
            {
                Json(ctx.Response, 200, new { ok = true, name, flushed = 0, remaining = 0, message = "delivery queue is empty" });
                return true;
            }
            // Maps each known candidate agent to its terminal id. The first terminal seen for a
            // name wins, and names are compared ignoring case, so queued targets resolve
            // regardless of case.
            var candidates = TaskCenterPrompts.BuildTaskDeliveryCandidates(l, "", false);
            var byAgent = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in candidates)
            {
                if (candidate.AgentKnown && !string.IsNullOrWhiteSpace(candidate.AgentName) && !byAgent.ContainsKey(candidate.AgentName))
                {
                    byAgent[candidate.AgentName] = candidate.TerminalId;
                }
            }

            var now = System.DateTime.UtcNow.ToString("O");
            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var flushedCount = 0;
            var resultsList = new System.Collections.Generic.List<object>();
            var remaining = new System.Collections.Generic.List<object>();
            foreach (var raw in l.DeliveryQueue)
            {
                // Entries that are not dictionaries, or are filtered out by id, or are not yet
                // due, are kept unchanged and in their original order.
                if (raw is not Dictionary<string, object?> entry) { remaining.Add(raw); continue; }
                var entryId = DictString(entry, "id");
                if (!string.IsNullOrEmpty(onlyId) && entryId != onlyId) { remaining.Add(entry); continue; }
                if (!force && !DeliveryRetryDue(DictString(entry, "retryAfterAt"), nowMs)) { remaining.Add(entry); continue; }
                var targetAgentName = DictString(entry, "targetAgentName");
                var prompt = DictString(entry, "prompt");
                // The stored prompt is resent as it was built, and the raw message is the fallback
                // when no prompt was stored.
                if (string.IsNullOrEmpty(prompt)) prompt = DictString(entry, "message");
                Dictionary<string, object?> delivery;
                // A target that is no longer among the candidates gets target_missing without a
                // send. That verdict sets a 60-second retry wait.
                if (!byAgent.TryGetValue(targetAgentName, out var terminalId))
                {
                    delivery = new Dictionary<string, object?>
                    {
                        ["success"] = false,
                        ["verdict"] = "target_missing",
                        ["reason"] = "unknown agent: " + targetAgentName,
                    };
                }
                else
                {
                    try
                    {
                        var result = TaskCenterPrompts.AgentDeliveryHandler == null
                            ? new TaskCenterPrompts.DeliveryResult { Success = false, Verdict = "send_unavailable", Reason = "sendAgentMessage is unavailable" }
                            : TaskCenterPrompts.AgentDeliveryHandler(targetAgentName, terminalId, prompt, senderName, "Task Center delivery-queue flush for " + l.Name, "task-center.deliveryFlush", false);
                        delivery = DeliveryResultToDictionary(result);
                    }
                    catch (Exception ex)
                    {
                        delivery = new Dictionary<string, object?>
                        {
                            ["success"] = false,
                            ["verdict"] = "send_error",
                            ["reason"] = ex.Message ?? ex.ToString(),
                        };
                    }
                }
                // A delivery that succeeds is not added to remaining, which is how it leaves the
                // queue.
                if (DeliverySucceeded(delivery))
                {
                    flushedCount++;
                    resultsList.Add(new { id = entryId, ok = true, verdict = DictString(delivery, "verdict") });
                }
                else
                {
                    entry["verdict"] = DictString(delivery, "verdict");
                    entry["reason"] = DictString(delivery, "reason");
                    entry["retryAfterAt"] = ComputeIssueRetryAfter(DictString(delivery, "verdict"), delivery, now);
                    entry["attempts"] = (entry.TryGetValue("attempts", out var a) && a is int i ? i : 1) + 1;
                    entry["updatedAt"] = now;
                    remaining.Add(entry);
                    resultsList.Add(new { id = entryId, ok = false, verdict = DictString(delivery, "verdict") });
                }
            }
            // Unlike IssueTask, a flush updates only the queue and UpdatedAt. It leaves
            // LastIssueDelivery and IssueLog as they were.
            l.DeliveryQueue = remaining;
            l.UpdatedAt = now;
            SaveList(l);
            Json(ctx.Response, 200, new { ok = true, name, flushed = flushedCount, remaining = remaining.Count, results = resultsList });
            return true;
        }
    }

    /// <summary>
    /// A blank or unparsable retryAfterAt counts as due, so such an entry is never held back
    /// forever. A time equal to now is also due, because the comparison is less-than-or-equal.
    /// </summary>
    private static bool DeliveryRetryDue(string? retryAfterAt, long nowMs)
    {
        if (string.IsNullOrWhiteSpace(retryAfterAt)) return true;
        return !DateTime.TryParse(retryAfterAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
            || new DateTimeOffset(parsed.ToUniversalTime()).ToUnixTimeMilliseconds() <= nowMs;
    }

    /// <summary>
    /// Reads the verdict from a delivery held either as a Dictionary (the form IssueTask writes) or
    /// as a JsonElement object. Anything else, or a JSON verdict that is not a string, gives "".
    /// </summary>
    private static string ExtractDeliveryVerdict(object? delivery)
    {
        if (delivery == null) return "";
        if (delivery is Dictionary<string, object?> dict && dict.TryGetValue("verdict", out var v)) return v?.ToString() ?? "";
        if (delivery is JsonElement el && el.ValueKind == JsonValueKind.Object && el.TryGetProperty("verdict", out var ve))
        {
            if (ve.ValueKind != JsonValueKind.String) return "";
            return ve.GetString() ?? "";
        }
        return "";
    }

    // Reads the checklist's Work Log, optionally filtered by query and limit.
    // AI is sender-gated; human is ungated.
    private static bool GetWorkLog(KebabHttp.HTTPCtx ctx, string name, bool isAi)
    {
        var q = KebabHttp.ParseQuery(ctx.Request.Query, false, true);
        // The AI sender check runs before the file check, and the task-member check runs after
        // loading, because membership needs the list.
        if (isAi && !TryGateAiSender(ctx, q)) return true;
        if (!File.Exists(ListPath(name))) { Json(ctx.Response, 404, new { ok = false, error = "list not found" }); return true; }
        var l = LoadList(name);
        if (isAi && !TryGateTaskMember(ctx, l, q)) return true;
        IEnumerable<WorkLogEntry> entries = l.WorkLog;
        // "query" takes precedence over "q". Matching ignores case and runs against the entry's
        // creation time, author and text joined by newlines.
        string? query = q.TryGetValue("query", out var qv) ? qv : (q.TryGetValue("q", out var q2) ? q2 : null);
        if (!string.IsNullOrEmpty(query))
        {
            var needle = query.ToLowerInvariant();
            entries = entries.Where(e => (e.CreatedAt + "\n" + e.CreatedBy + "\n" + e.Text).ToLowerInvariant().Contains(needle));
        }
        var filtered = entries.ToList();
        var limited = filtered;
        // Keeps the newest entries. With 10 entries and limit 3, entries 8 to 10 are returned. A
        // limit that is missing, unparsable or not positive returns every match.
        if (q.TryGetValue("limit", out var limStr) && int.TryParse(limStr, out var limit) && limit > 0 && filtered.Count > limit)
        {
            limited = filtered.Skip(filtered.Count - limit).ToList();
        }
        // The filtered list was built before NormalizeTaskList runs. fullText covers the whole log
        // after normalization, while queryText covers only the returned entries.
        NormalizeTaskList(l);
        var fullText = FormatWorkLogFullText(l.WorkLog);
        var queryText = FormatWorkLogFullText(limited);
        Json(ctx.Response, 200, new
        {
            ok = true,
            name = l.Name,
            query = query ?? "",
            entryCount = l.WorkLogEntryCount,
            updatedAt = l.WorkLogUpdatedAt ?? "",
            updatedBy = l.WorkLogUpdatedBy ?? "",
            fullText,
            queryText,
            entries = limited,
        });
        return true;
    }

    /// <summary>
    /// On failure this writes the 400 response itself and returns false, and the caller stops with
    /// true. The sender must equal, with case-sensitive comparison, the name of one agent from
    /// AiTerminalsProvider.
    /// </summary>
    private static bool TryGateAiSender(KebabHttp.HTTPCtx ctx, Dictionary<string, string> q)
    {
        var sender = q.TryGetValue("senderName", out var s) ? s : "";
        var ok = !string.IsNullOrEmpty(sender) && IsCurrentAgentName(sender);
        if (!ok)
        {
            Json(ctx.Response, 400, new { ok = false, error = "senderName is required and must match a current Kebab agent name" });
            return false;
        }
        return true;
    }

    private static bool IsCurrentAgentName(string sender)
    {
        // When no provider is set the agent list is empty, so every AI sender is rejected.
        var agents = AiTerminalsProvider?.Invoke()
                     ?? new System.Collections.Generic.List<System.Text.Json.JsonElement>();
        foreach (var a in agents)
        {
            if (a.TryGetProperty("name", out var nEl)
                && nEl.ValueKind == System.Text.Json.JsonValueKind.String
                && string.Equals(nEl.GetString(), sender, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Requires the sender to be one of the task's involved agents, compared case-sensitively. A
    /// task with no involved agents refuses all AI access rather than allowing it.
    /// </summary>
    private static bool TryGateTaskMember(KebabHttp.HTTPCtx ctx, TaskList l, Dictionary<string, string> q)
    {
        var sender = q.TryGetValue("senderName", out var s) ? s : "";
        var involved = GetTaskInvolvedAgentNames(l);
        if (involved.Count == 0)
        {
            Json(ctx.Response, 400, new { ok = false, error = "task has no assigned agents to authorize AI access" });
            return false;
        }
        if (!involved.Contains(sender))
        {
            Json(ctx.Response, 400, new { ok = false, error = "only task agents " + string.Join(", ", involved) + " may update this task" });
            return false;
        }
        return true;
    }

    /// <summary>
    /// Collects head, emergency, advisor and then AgentNames in that order, skipping blanks and
    /// repeats. With head "a", emergency "a" and AgentNames ["b", "a"], the result is ["a", "b"].
    /// </summary>
    private static List<string> GetTaskInvolvedAgentNames(TaskList l)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>();
        void Add(string? n)
        {
            if (string.IsNullOrWhiteSpace(n)) return;
            if (seen.Add(n)) result.Add(n);
        }
        Add(l.HeadAgentName);
        Add(l.EmergencyAgentName);
        Add(l.AdvisorAgentName);
        if (l.AgentNames != null) foreach (var n in l.AgentNames) Add(n);
        return result;
    }

    // Appends to the Work Log from { text/message/entry: string, senderName? }.
    // senderName is required for AI; humans default to "human".
    private static bool AppendWorkLog(KebabHttp.HTTPCtx ctx, string name, bool isAi)
    {
        try
        {
            var body = ParseBody(ctx);
            var q = KebabHttp.ParseQuery(ctx.Request.Query, false, true);
            // The first non-empty of body text, message and entry is used as the log text.
            var text = FirstNonEmpty(
                Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "text"), ""),
                Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "message"), ""),
                Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "entry"), ""));
            // Sender precedence is body senderName, then query senderName, then body updatedBy.
            // Only human callers fall back to "human".
            var sender = FirstNonEmpty(
                Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "senderName"), ""),
                q.TryGetValue("senderName", out var ss1) ? ss1 : "",
                Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "updatedBy"), ""),
                isAi ? "" : "human");
            if (isAi && string.IsNullOrEmpty(sender))
            {
                // Thrown instead of answered directly, so the catch below turns it into a 400
                // response with this message.
                throw new Exception("senderName required");
            }
            // TryGateAiMutationSender writes its own response when it refuses, so this handler
            // just returns.
            if (isAi && !TryGateAiMutationSender(ctx, name, sender ?? "")) return true;
            var result = AppendTaskWorkLogCore(name, text ?? "", sender ?? "");
            // The response carries the task as shaped by BuildTaskClientShape, the new entry, and
            // the full log text returned by AppendTaskWorkLogCore.
            Json(ctx.Response, 200, new { ok = true, task = BuildTaskClientShape(result.Task), entry = result.Entry, fullText = result.FullText });
        }
        catch (Exception ex)
        {
            Json(ctx.Response, 400, new { ok = false, error = ex.Message ?? "failed" });
        }
        return true;
    }

    // Reads the persistent Do And Don't list. AI is sender-gated; human is
    // ungated.
    private static bool GetDos(KebabHttp.HTTPCtx ctx, string name, bool isAi)
    {
        // Uses the same gate order as GetWorkLog and returns DosAndDonts as loaded, without taking
        // Sync.
        var q = KebabHttp.ParseQuery(ctx.Request.Query, false, true);
        if (isAi && !TryGateAiSender(ctx, q)) return true;
        if (!File.Exists(ListPath(name))) { Json(ctx.Response, 404, new { ok = false, error = "list not found" }); return true; }
        var l = LoadList(name);
        if (isAi && !TryGateTaskMember(ctx, l, q)) return true;
        Json(ctx.Response, 200, new { ok = true, dosAndDonts = l.DosAndDonts });
        return true;
    }
}
