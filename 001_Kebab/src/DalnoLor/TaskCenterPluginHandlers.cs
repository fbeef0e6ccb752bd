/*
 * Serves the task-center HTTP endpoints that read and change a task list stored as a file. Most
 * handlers check that the list file exists, parse the JSON body, hand the work to a
 * result-building method and write that result. Every change loads the list, edits it and saves it
 * while holding the shared `Sync` lock, so concurrent requests cannot overwrite each other's
 * edits. Status changes also set the loop flags and the harness state together. Assigning an
 * advisor adds or reopens a self-check checklist item. The preview and check endpoints build
 * prompts, or run a loop evaluation, for the current list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kebab.Shared.Json;

namespace Kebab.DalnoLor;

internal static partial class TaskCenterPlugin
{
    // --- HTTP Handlers ---

    private static bool GetItems(KebabHttp.HTTPCtx ctx, string name)
    {
        // A missing list file ends the request with 404 before anything is loaded; both paths
        // write a response and return true.
        var path = ListPath(name);
        if (!File.Exists(path)) { Json(ctx.Response, 404, new { ok = false, error = "list not found" }); return true; }
        var l = LoadList(name);
        var query = KebabHttp.ParseQuery(ctx.Request.Query, false, true);
        // Only the exact strings "true" or "1" show removed items, so "TRUE" or "yes" still hide
        // them. A missing parameter becomes "" and hides them too.
        var includeRemoved = query.TryGetValue("includeRemoved", out var ir) ? ir : "";
        var include = includeRemoved == "true" || includeRemoved == "1";
        var items = l.Items.Where(i => include || i.Status != "removed").ToList();
        Json(ctx.Response, 200, new { ok = true, listName = name, items });
        return true;
    }

    private static bool AddItem(KebabHttp.HTTPCtx ctx, string name)
    {
        // The existence check runs before the body is parsed, so a missing list gives 404 whatever
        // the body holds.
        var path = ListPath(name);
        if (!File.Exists(path)) { Json(ctx.Response, 404, new { ok = false, error = "list not found" }); return true; }
        var result = AddItemResult(name, ParseBody(ctx));
        return WriteResult(ctx, result);
    }

    private static bool FinishItem(KebabHttp.HTTPCtx ctx, string name, string itemId)
    {
        var path = ListPath(name);
        if (!File.Exists(path)) { Json(ctx.Response, 404, new { ok = false, error = "list not found" }); return true; }
        var result = FinishItemResult(name, itemId, ParseBody(ctx));
        return WriteResult(ctx, result);
    }

    private static bool ReopenItem(KebabHttp.HTTPCtx ctx, string name, string itemId)
    {
        // Unlike the handlers around them, these handlers do no file-existence check here. They
        // pass the names straight to their result method and write whatever it returns.
        var result = ReopenItemResult(name, itemId);
        return WriteResult(ctx, result);
    }

    private static bool RemoveItem(KebabHttp.HTTPCtx ctx, string name, string itemId)
    {
        var result = RemoveItemResult(name, itemId);
        return WriteResult(ctx, result);
    }

    private static bool ReviseItem(KebabHttp.HTTPCtx ctx, string name, string itemId)
    {
        var result = ReviseItemResult(name, itemId, ParseBody(ctx));
        return WriteResult(ctx, result);
    }

    private static bool RejectItem(KebabHttp.HTTPCtx ctx, string name, string itemId)
    {
        var result = RejectItemResult(name, itemId, ParseBody(ctx));
        return WriteResult(ctx, result);
    }

    private static bool HardDeleteItem(KebabHttp.HTTPCtx ctx, string name, string itemId)
    {
        var result = HardDeleteItemResult(name, itemId);
        return WriteResult(ctx, result);
    }

    private static bool MutateItem(KebabHttp.HTTPCtx ctx, string name, string itemId, Action<Item> mutator)
    {
        // The existence check runs outside the lock, but the load, mutation and save all happen
        // inside it, so the whole read-modify-write is serialized with every other holder of
        // `Sync`.
        var path = ListPath(name);
        if (!File.Exists(path)) { Json(ctx.Response, 404, new { ok = false, error = "list not found" }); return true; }
        lock (Sync)
        {
            var l = LoadList(name);
            // Ids are matched exactly and the first match wins. An unknown id answers 404 and
            // leaves the file unwritten.
            var item = l.Items.FirstOrDefault(i => i.Id == itemId);
            if (item == null)
            {
                Json(ctx.Response, 404, new { ok = false, error = "item not found: " + itemId });
                return true;
            }
            // The mutator edits the loaded object in place, and the response returns that same
            // item after the change and the save.
            mutator(item);
            l.UpdatedAt = DateTime.UtcNow.ToString("O");
            SaveList(l);
            Json(ctx.Response, 200, new { ok = true, item });
        }
        return true;
    }

    private static bool UpdateStatus(KebabHttp.HTTPCtx ctx, string name, bool isAi)
    {
        var path = ListPath(name);
        if (!File.Exists(path)) { Json(ctx.Response, 404, new { ok = false, error = "list not found" }); return true; }
        var body = ParseBody(ctx);
        var result = UpdateStatusResult(name, body, isAi);
        return WriteResult(ctx, result);
    }

    /// <summary>
    /// Checks run in a fixed order, and each failure returns 400 before the lock is taken: evidence
    /// for "finished", then a note for "stuck", then the human restriction, then the AI sender. A
    /// human "finished" request with no evidence therefore reports the evidence error, not the
    /// human-only error.
    /// </summary>
    private static BrokerProxyResult UpdateStatusResult(string name, System.Text.Json.JsonElement body, bool isAi)
    {
        if (!File.Exists(ListPath(name))) return KebabHttp.JsonResult(404, new { ok = false, error = "list not found" });

        // The raw status is mapped onto the five known statuses first, so the validations below
        // only ever compare normalized values.
        var status = NormalizeTaskStatus(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "status"), ""));
        // When "note" is absent, the "reason" property supplies the default, so either key can
        // carry the stuck reason.
        var note = PersistenceTextSafety.Sanitize((JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "note"),
            JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "reason"), "")) ?? "").Trim(), true);
        var evidence = PersistenceTextSafety.Sanitize((JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "evidence"), "") ?? "").Trim(), true);
        var doNotCallBeforeProvided = false;
        var doNotCallBefore = "";
        // Three spellings are accepted and checked in order; the first one that holds a string
        // wins. Non-string values are skipped, which leaves the provided flag false.
        if (body.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            if (body.TryGetProperty("doNotCallBeforeAt", out var dcbEl) && dcbEl.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                doNotCallBefore = dcbEl.GetString() ?? "";
                doNotCallBeforeProvided = true;
            }
            else if (body.TryGetProperty("dontCallBeforeAt", out var dncbEl) && dncbEl.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                doNotCallBefore = dncbEl.GetString() ?? "";
                doNotCallBeforeProvided = true;
            }
            else if (body.TryGetProperty("dontCallBefore", out var dcbShort) && dcbShort.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                doNotCallBefore = dcbShort.GetString() ?? "";
                doNotCallBeforeProvided = true;
            }
        }
        if (status == "finished" && string.IsNullOrEmpty(evidence))
            return KebabHttp.JsonResult(400, new { ok = false, error = "evidence is required when task status is finished" });
        if (status == "stuck" && string.IsNullOrEmpty(note))
            return KebabHttp.JsonResult(400, new { ok = false, error = "reason is required when task status is stuck" });
        // Humans may only move a task to "running". Every other status is rejected here, including
        // the "justborn" that unknown input normalizes to.
        if (!isAi && status != "running")
            return KebabHttp.JsonResult(400, new { ok = false, error = "human status changes are limited to resuming the task; use stopTask for manual stop" });
        // The "human" fallback only affects the recorded updater. An AI call whose senderName is
        // empty or exactly "human" is rejected instead.
        var senderRaw = PersistenceTextSafety.Sanitize(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "senderName"), ""), preserveLineBreaks: false);
        var by = (senderRaw ?? "").Trim();
        if (string.IsNullOrEmpty(by)) by = "human";
        if (isAi && (string.IsNullOrEmpty(senderRaw) || senderRaw == "human"))
            return KebabHttp.JsonResult(400, new { ok = false, error = "senderName is required" });

        lock (Sync)
        {
            var l = LoadList(name);
            // If a do-not-call-before time was sent, it is normalized; otherwise the list's stored
            // value is kept. This value is only applied in the "running" case.
            var dncbResolved = doNotCallBeforeProvided
                ? TaskCenterHelpers.NormalizeOptionalTimestamp(doNotCallBefore)
                : (l.DoNotCallBeforeAt ?? "");
            // An AI may not finish a task while any item has status "open"; items in any other
            // status do not block it.
            if (isAi && status == "finished" && l.Items.Any(i => i.Status == "open"))
                return KebabHttp.JsonResult(400, new { ok = false, error = "all checklist items must be completed before an AI may mark the task finished" });
            l.Status = status;
            l.StatusNote = note;
            // Evidence is stored only for "finished" and blanked for every other status, so stale
            // evidence never survives a status change.
            l.StatusEvidence = status == "finished" ? evidence : "";
            l.StatusUpdatedAt = DateTime.UtcNow.ToString("O");
            l.StatusUpdatedBy = by;
            l.UpdatedAt = l.StatusUpdatedAt;
            if (string.IsNullOrEmpty(l.CreatedAt)) l.CreatedAt = l.UpdatedAt;

            // Running enables the loop and clears the record of the last loop call. Paused,
            // finished and stuck disable the loop and clear the do-not-call time. The default case
            // is reached only for "justborn", and it leaves LoopEnabled as it was.
            switch (status)
            {
                case "running":
                    l.LoopEnabled = true;
                    l.LoopOkSend = true;
                    l.DoNotCallBeforeAt = dncbResolved;
                    l.LastLoopAt = "";
                    l.LastLoopBy = "";
                    l.LastLoopDelivery = null;
                    l.LastLoopPrompt = "";
                    ResetTaskLoopObservation(l);
                    SetHarnessState(l, "monitoring", by);
                    break;
                case "paused":
                    l.LoopEnabled = false;
                    l.LoopOkSend = true;
                    l.DoNotCallBeforeAt = "";
                    ResetTaskLoopObservation(l);
                    SetHarnessState(l, "paused", by);
                    break;
                case "finished":
                    l.LoopEnabled = false;
                    l.LoopOkSend = true;
                    l.DoNotCallBeforeAt = "";
                    ResetTaskLoopObservation(l);
                    SetHarnessState(l, "finished", by);
                    break;
                case "stuck":
                    l.LoopEnabled = false;
                    l.LoopOkSend = true;
                    l.DoNotCallBeforeAt = "";
                    ResetTaskLoopObservation(l);
                    SetHarnessState(l, "stuck", by);
                    break;
                default:
                    l.LoopOkSend = true;
                    l.DoNotCallBeforeAt = "";
                    ResetTaskLoopObservation(l);
                    SetHarnessState(l, "justborn", by);
                    break;
            }
            SaveList(l);
            return KebabHttp.JsonResult(200, new { ok = true, list = l });
        }
    }

    private static string NormalizeTaskStatus(string? raw)
    {
        // Aliases collapse to known values. For example, " Stopped " becomes "paused" and
        // "working" becomes "running". Anything else that is not one of the five known names,
        // including "", becomes "justborn".
        var s = (raw ?? "").Trim().ToLowerInvariant();
        if (s == "idle") return "justborn";
        if (s == "stop" || s == "stopped" || s == "pause") return "paused";
        if (s == "working") return "running";
        var known = new HashSet<string> { "justborn", "paused", "running", "finished", "stuck" };
        return known.Contains(s) ? s : "justborn";
    }

    private static void ResetTaskLoopObservation(TaskList l)
    {
        // Clears the observed agent state and its start time. Every status path in this file calls
        // this.
        l.LoopObservedAgentState = "";
        l.LoopObservedAgentStateSinceAt = "";
    }

    private static void SetHarnessState(TaskList l, string action, string? updatedBy)
    {
        l.HarnessAction = (action ?? "").Trim();
        l.HarnessUpdatedAt = DateTime.UtcNow.ToString("O");
        // A blank or whitespace-only updater is recorded as "task-center". Otherwise the trimmed
        // name is stored.
        l.HarnessUpdatedBy = string.IsNullOrEmpty((updatedBy ?? "").Trim()) ? "task-center" : updatedBy!.Trim();
    }

    private static bool UpdateSettings(KebabHttp.HTTPCtx ctx, string name, bool isAi)
    {
        var result = UpdateSettingsResult(name, ParseBody(ctx));
        return WriteResult(ctx, result);
    }

    private static bool SetHead(KebabHttp.HTTPCtx ctx, string name)
    {
        // Head and emergency agents are set through the same helper, both from the "agentName"
        // body field; a null value is stored as "".
        var result = SimpleFieldResult(name, ParseBody(ctx), "agentName", (l, v) => l.HeadAgentName = v ?? "");
        return WriteResult(ctx, result);
    }

    private static bool SetEmergency(KebabHttp.HTTPCtx ctx, string name)
    {
        var result = SimpleFieldResult(name, ParseBody(ctx), "agentName", (l, v) => l.EmergencyAgentName = v ?? "");
        return WriteResult(ctx, result);
    }

    private static bool SetAdvisor(KebabHttp.HTTPCtx ctx, string name)
    {
        // Any exception, including "list not found" or an unknown agent, becomes a 400 response
        // carrying the exception message.
        try
        {
            var body = ParseBody(ctx);
            var agentName = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "agentName"), "");
            var saved = SetTaskAdvisorAgent(name, agentName);
            Json(ctx.Response, 200, new { ok = true, list = saved });
        }
        catch (Exception ex)
        {
            Json(ctx.Response, 400, new { ok = false, error = ex.Message ?? "failed" });
        }
        return true;
    }

    private static TaskList SetTaskAdvisorAgent(string name, string? agentName)
    {
        // The name is sanitized before the existence check, and that sanitized name is used for
        // the load, the save and the chat sync.
        var safeName = SanitizeName(name);
        if (!File.Exists(ListPath(safeName)))
            throw new Exception("list not found");
        // Validation happens before the lock, so an unknown agent throws without touching the
        // file.
        var advisor = ValidateKnownAgentOrBlank(agentName, "advisor agent");

        lock (Sync)
        {
            var list = LoadList(safeName);
            // The assigned agent stands in only when HeadAgentName is null; an empty head name is
            // used as it is.
            var head = (list.HeadAgentName ?? list.AssignedAgentName ?? "").Trim();
            // An advisor equal to the head is dropped to "", so one agent never holds both roles.
            list.AdvisorAgentName = !string.IsNullOrEmpty(advisor) && advisor != head ? advisor : "";
            // The advisor is taken out of the regular agent list, and the rest is trimmed and
            // de-duplicated.
            list.AgentNames = NormalizeAgentNameList((list.AgentNames ?? new List<string>())
                .Where(existing => (existing ?? "").Trim() != list.AdvisorAgentName));
            var now = DateTime.UtcNow.ToString("O");
            list.UpdatedAt = now;
            if (string.IsNullOrEmpty(list.CreatedAt)) list.CreatedAt = list.UpdatedAt;
            // The self-check gate is synced before saving, so the item change and the advisor
            // change reach disk together.
            SyncAdvisorSelfCheckGateForTask(list, now);
            SaveList(list);
        }
        // Chat members are synced after the lock is released. The list is then reloaded so the
        // caller sees the saved state.
        TaskCenterChat.SyncTaskChatMembers(safeName);
        return LoadList(safeName);
    }

    private static string ValidateKnownAgentOrBlank(string? agentName, string label)
    {
        // A blank name returns "", which clears the role. A non-blank name must be a current
        // agent, or an exception carries the label into the error text.
        var name = (agentName ?? "").Trim();
        if (string.IsNullOrEmpty(name)) return "";
        if (!IsCurrentAgentName(name))
            throw new Exception("unknown " + (label ?? "agent") + ": " + name);
        return name;
    }

    private static List<string> NormalizeAgentNameList(IEnumerable<string> values)
    {
        // Names are compared ordinally, so case variants stay distinct. For example, [" a", "a",
        // "", "B", "b"] becomes ["a", "B", "b"], and first-seen order is kept.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>();
        foreach (var raw in values ?? Array.Empty<string>())
        {
            var name = (raw ?? "").Trim();
            if (string.IsNullOrEmpty(name)) continue;
            if (seen.Add(name)) result.Add(name);
        }

        return result;
    }

    private static void SyncAdvisorSelfCheckGateForTask(TaskList l, string now)
    {
        // Without an advisor the checklist is left alone. Clearing the advisor later does not
        // remove an existing gate item.
        var advisor = (l.AdvisorAgentName ?? "").Trim();
        if (string.IsNullOrEmpty(advisor)) return;

        var normalDone = AreNormalChecklistItemsDone(l.Items);
        var existing = FindAdvisorSelfCheckItem(l.Items);
        // While normal work is unfinished, a gate item already marked done is reopened and its
        // evidence and detail are cleared. An open gate item is left as it is.
        if (!normalDone)
        {
            if (existing != null && existing.Status == "done")
            {
                existing.Status = "open";
                existing.Evidence = "";
                existing.CompletionDetail = "";
                existing.RejectNote = null;
                ClearAdvisorSelfCheckDeliveryMeta(l);
                l.UpdatedAt = now;
                if (string.IsNullOrEmpty(l.CreatedAt)) l.CreatedAt = l.UpdatedAt;
            }
            return;
        }

        // When normal work is done and a gate item already exists, nothing changes, so repeated
        // syncs never add duplicates.
        if (existing != null) return;

        // The new gate item carries both the fixed text and the tag, so either test in
        // IsAdvisorSelfCheckItem recognises it.
        l.Items.Add(new Item
        {
            Id = NewId(),
            Status = "open",
            Text = AdvisorSelfCheckItemText,
            Evidence = "",
            CompletionDetail = "",
            Tags = new List<string> { AdvisorSelfCheckTag }
        });
        ClearAdvisorSelfCheckDeliveryMeta(l);
        l.UpdatedAt = now;
        if (string.IsNullOrEmpty(l.CreatedAt)) l.CreatedAt = l.UpdatedAt;
    }

    private static bool AreNormalChecklistItemsDone(List<Item>? items)
    {
        var normal = (items ?? new List<Item>()).Where(item => item.Status != "removed" && !IsAdvisorSelfCheckItem(item)).ToList();
        // At least one non-removed normal item is required, so an empty checklist, or one with
        // only removed items, never counts as done and never gets a gate item.
        return normal.Count > 0 && normal.All(item => item.Status == "done");
    }

    private static Item? FindAdvisorSelfCheckItem(List<Item>? items)
    {
        // Removed gate items are ignored here. After a gate item is removed, the next sync can add
        // a fresh one.
        return (items ?? new List<Item>()).FirstOrDefault(item => item.Status != "removed" && IsAdvisorSelfCheckItem(item));
    }

    private static bool IsAdvisorSelfCheckItem(Item? item)
    {
        // Whitespace runs are collapsed to one space and the text is lower-cased before it is
        // compared with the constant. A match on either the text or the tag is enough.
        var text = System.Text.RegularExpressions.Regex.Replace((item?.Text ?? "").Trim(), @"\s+", " ").ToLowerInvariant();
        var tags = NormalizeItemTags(item?.Tags);
        return text == AdvisorSelfCheckItemText || tags.Contains(AdvisorSelfCheckTag);
    }

    private static List<string> NormalizeItemTags(IEnumerable<string>? values)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>();
        foreach (var raw in values ?? Array.Empty<string>())
        {
            // The text is trimmed, leading '#' characters are stripped, whitespace runs become
            // '-', and the result is lower-cased. For example, "  ##Needs   Review" becomes
            // "needs-review". Blank results are dropped, and duplicates are removed after
            // normalizing.
            var tag = System.Text.RegularExpressions.Regex.Replace((raw ?? "").Trim().TrimStart('#'), @"\s+", "-").ToLowerInvariant();
            if (string.IsNullOrEmpty(tag)) continue;
            if (seen.Add(tag)) result.Add(tag);
        }
        return result;
    }

    private static void ClearAdvisorSelfCheckDeliveryMeta(TaskList l)
    {
        // Clears every field that records the last self-check delivery. This runs whenever the
        // gate item is added or reopened.
        l.LastSelfCheckAt = "";
        l.LastSelfCheckBy = "";
        l.LastSelfCheckAdvisorName = "";
        l.LastSelfCheckItemId = "";
        l.LastSelfCheckDelivery = null;
        l.LastSelfCheckPrompt = "";
    }

    private static bool AddAgent(KebabHttp.HTTPCtx ctx, string name)
    {
        var result = AddAgentResult(name, ParseBody(ctx));
        return WriteResult(ctx, result);
    }

    private static bool RemoveAgent(KebabHttp.HTTPCtx ctx, string name, string agent)
    {
        var result = RemoveAgentResult(name, agent);
        return WriteResult(ctx, result);
    }

    private static bool HarnessResume(KebabHttp.HTTPCtx ctx, string name)
    {
        var path = ListPath(name);
        if (!File.Exists(path)) { Json(ctx.Response, 404, new { ok = false, error = "list not found" }); return true; }
        return WriteResult(ctx, HarnessResumeResult(name, ParseBody(ctx)));
    }

    private static BrokerProxyResult HarnessResumeResult(string name, System.Text.Json.JsonElement body)
    {
        if (!File.Exists(ListPath(name))) return KebabHttp.JsonResult(404, new { ok = false, error = "list not found" });

        // The updater defaults to "human" and is replaced only by a non-empty "updatedBy" string
        // in an object body.
        var by = "human";
        if (body.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            var ub = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "updatedBy"), "");
            if (!string.IsNullOrEmpty(ub)) by = ub.Trim();
        }

        TaskList result;
        bool resumed;
        lock (Sync)
        {
            var l = LoadList(name);
            // A task cannot resume without a head agent. This check is done inside the lock
            // against the freshly loaded list.
            if (string.IsNullOrEmpty((l.HeadAgentName ?? "").Trim()))
                return KebabHttp.JsonResult(400, new { ok = false, error = "headAgentName is required before resuming a task" });
            l.Status = "running";
            l.StatusNote = "";
            l.StatusEvidence = "";
            // Unlike a status change to "running", resuming leaves LoopOkSend and the last-loop
            // fields untouched and always clears the do-not-call time.
            l.LoopEnabled = true;
            l.DoNotCallBeforeAt = "";
            ResetTaskLoopObservation(l);
            l.StatusUpdatedAt = DateTime.UtcNow.ToString("O");
            l.StatusUpdatedBy = string.IsNullOrEmpty(by) ? "human" : by;
            l.UpdatedAt = l.StatusUpdatedAt;
            if (string.IsNullOrEmpty(l.CreatedAt)) l.CreatedAt = l.UpdatedAt;
            SetHarnessState(l, "monitoring", by);
            SaveList(l);
            result = l;
            resumed = true;
        }
        // Reminder sync runs outside the lock and only after the save has succeeded. Any exception
        // from it is swallowed, so the response is still 200.
        if (resumed)
        {
            try { TaskCenterChat.SyncAllTaskChatReminders(LoadSettings().TaskChatInstructions); } catch {}
        }
        return KebabHttp.JsonResult(200, new { ok = true, list = result });
    }

    private static bool HarnessStop(KebabHttp.HTTPCtx ctx, string name)
    {
        var path = ListPath(name);
        if (!File.Exists(path)) { Json(ctx.Response, 404, new { ok = false, error = "list not found" }); return true; }
        return WriteResult(ctx, HarnessStopResult(name, ParseBody(ctx)));
    }

    private static BrokerProxyResult HarnessStopResult(string name, System.Text.Json.JsonElement body)
    {
        if (!File.Exists(ListPath(name))) return KebabHttp.JsonResult(404, new { ok = false, error = "list not found" });

        // Mirrors the resume path but pauses the task. It needs no head agent and does no reminder
        // sync.
        var by = "human";
        if (body.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            var ub = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "updatedBy"), "");
            if (!string.IsNullOrEmpty(ub)) by = ub.Trim();
        }

        TaskList result;
        lock (Sync)
        {
            var l = LoadList(name);
            l.Status = "paused";
            l.StatusNote = "";
            l.StatusEvidence = "";
            l.LoopEnabled = false;
            l.DoNotCallBeforeAt = "";
            ResetTaskLoopObservation(l);
            l.StatusUpdatedAt = DateTime.UtcNow.ToString("O");
            l.StatusUpdatedBy = string.IsNullOrEmpty(by) ? "human" : by;
            l.UpdatedAt = l.StatusUpdatedAt;
            if (string.IsNullOrEmpty(l.CreatedAt)) l.CreatedAt = l.UpdatedAt;
            SetHarnessState(l, "paused", by);
            SaveList(l);
            result = l;
        }
        return KebabHttp.JsonResult(200, new { ok = true, list = result });
    }

    private static bool PreviewIssueTask(KebabHttp.HTTPCtx ctx, string name)
    {
        // A missing list here answers 400, not the 404 used elsewhere.
        if (!File.Exists(ListPath(name)))
        {
            Json(ctx.Response, 400, new { ok = false, error = "list not found" });
            return true;
        }
        try
        {
            var body = ParseBody(ctx);
            var message = "";
            var preferredAgent = "";
            if (body.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                var msgRaw = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "message"), "");
                // "text" is read only when "message" is empty or missing. A non-object body leaves
                // both the message and the preferred agent as "".
                if (string.IsNullOrEmpty(msgRaw)) msgRaw = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "text"), "");
                message = (msgRaw ?? "").Trim();
                preferredAgent = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "agentName"), "") ?? "").Trim();
            }
            var list = LoadList(name);
            // An empty message is allowed only if the checklist has entries. Removed items still
            // count toward that.
            if (string.IsNullOrEmpty(message) && (list.Items == null || list.Items.Count == 0))
            {
                Json(ctx.Response, 400, new { ok = false, error = "message is required when the checklist is empty" });
                return true;
            }
            var target = TaskCenterPrompts.ResolvePreviewTaskCandidate(list, preferredAgent);
            var prompt = TaskCenterPrompts.BuildTaskIssuePrompt(
                target.AgentName,
                target.TerminalId,
                list,
                message,
                LoadSettings().IssuePromptInstructions);
            Json(ctx.Response, 200, new
            {
                ok = true,
                list,
                prompt,
                targetAgentName = target.AgentName,
                targetCanAcknowledgeNow = target.Role == "emergency"
            });
        }
        catch (Exception ex)
        {
            Json(ctx.Response, 400, new { ok = false, error = ex.Message ?? "failed" });
        }
        return true;
    }

    private static bool PreviewTaskLoop(KebabHttp.HTTPCtx ctx, string name)
    {
        if (!File.Exists(ListPath(name)))
        {
            Json(ctx.Response, 400, new { ok = false, error = "list not found" });
            return true;
        }
        try
        {
            var list = LoadList(name);
            // No preferred agent is passed, and the loop prompt uses the auto-message instructions
            // rather than the issue-prompt ones.
            var target = TaskCenterPrompts.ResolvePreviewTaskCandidate(list, "");
            var prompt = TaskCenterPrompts.BuildTaskLoopPrompt(target.AgentName, target.TerminalId, list, LoadSettings().AutoMessageInstructions);
            Json(ctx.Response, 200, new { ok = true, prompt });
        }
        catch (Exception ex)
        {
            Json(ctx.Response, 400, new { ok = false, error = ex.Message ?? "failed" });
        }
        return true;
    }

    private static bool CheckTaskLoopNow(KebabHttp.HTTPCtx ctx, string name)
    {
        if (!File.Exists(ListPath(name)))
        {
            Json(ctx.Response, 400, new { ok = false, error = "list not found" });
            return true;
        }
        try
        {
            // The agent map is built before the lock is taken. A null provider gives an empty
            // list, and so an empty map.
            var agentsByName = BuildAgentMap(AiTerminalsProvider?.Invoke() ?? new List<System.Text.Json.JsonElement>());
            Dictionary<string, object?> outcome;
            lock (Sync)
            {
                var list = LoadList(name);
                outcome = EvaluateTaskLoopLocked(list, agentsByName, NowMs(), null);
            }
            var resp = new Dictionary<string, object?> { ["ok"] = true };
            // Outcome entries are copied after "ok", so an outcome key named "ok" would replace
            // it.
            foreach (var kvp in outcome) resp[kvp.Key] = kvp.Value;
            Json(ctx.Response, 200, resp);
        }
        catch (Exception ex)
        {
            Json(ctx.Response, 400, new { ok = false, error = ex.Message ?? "failed" });
        }
        return true;
    }
}
