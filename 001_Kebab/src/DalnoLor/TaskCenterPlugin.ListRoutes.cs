/*
 * Serves the task-center HTTP routes over task lists that are stored one file per list, found by
 * ListPath. The TryGet…SubPath helpers strip a task-center or checklists prefix, with an optional
 * ai segment, and sort the remaining sub-path into read, AI-read, status/harness, list, item or
 * guard/log-write groups. The handlers then answer with a BrokerProxyResult JSON body: 404 when
 * the list file is missing, 400 or 409 on bad input, and otherwise the result. List and item edits
 * reload the list, apply the change, stamp UpdatedAt with an ISO 8601 UTC time and save, most of
 * them while holding Sync. Edits to the shared instruction settings also resync every task-chat
 * reminder.
 */
using System.Text.Json;
using Kebab.Shared.Json;

namespace Kebab.DalnoLor;

internal static partial class TaskCenterPlugin
{
    /// <summary>
    /// Returns the whole stored list under "list", or a 404 when no file exists for the name.
    /// </summary>
    private static BrokerProxyResult NativeGetList(string name) =>
        File.Exists(ListPath(name))
            ? KebabHttp.JsonResult(200, new { ok = true, list = LoadList(name) })
            : KebabHttp.JsonResult(404, new { ok = false, error = "list not found" });

    /// <summary>
    /// Lists the items of a list and hides those with status "removed" unless the query opts in.
    /// </summary>
    private static BrokerProxyResult NativeGetItems(string name, string? query)
    {
        if (!File.Exists(ListPath(name)))
        {
            return KebabHttp.JsonResult(404, new { ok = false, error = "list not found" });
        }
        var list = LoadList(name);
        var q = KebabHttp.ParseQuery(query ?? "", false, true);
        var includeRemovedText = q.TryGetValue("includeRemoved", out var ir) ? ir : "";
        // Only the exact strings "true" and "1" opt in, so "True" or "yes" still hide removed
        // items.
        var includeRemoved = includeRemovedText == "true" || includeRemovedText == "1";
        var items = list.Items.Where(i => includeRemoved || i.Status != "removed").ToList();
        return KebabHttp.JsonResult(200, new { ok = true, name, items });
    }

    /// <summary>
    /// Returns the work log, optionally filtered by a search text and cut to the newest entries by
    /// "limit". It also sends two formatted texts: fullText covers the whole log, and selectedText
    /// covers only the returned entries.
    /// </summary>
    private static BrokerProxyResult NativeGetWorkLog(string name, string? query)
    {
        if (!File.Exists(ListPath(name)))
        {
            return KebabHttp.JsonResult(404, new { ok = false, error = "list not found" });
        }
        var list = LoadList(name);
        var q = KebabHttp.ParseQuery(query ?? "", false, true);
        // "query" takes precedence over "q". If neither is present the text is null, and the
        // echoed query becomes "".
        var queryText = q.TryGetValue("query", out var qv1) ? qv1 : (q.TryGetValue("q", out var qv2) ? qv2 : null);
        var entries = list.WorkLog.AsEnumerable();
        if (!string.IsNullOrEmpty(queryText))
        {
            var needle = queryText.ToLowerInvariant();
            // The search is a case-insensitive substring match over timestamp, author and text
            // joined by newlines, so a needle can match inside any of the three fields.
            entries = entries.Where(e => $"{e.CreatedAt}\n{e.CreatedBy}\n{e.Text}".ToLowerInvariant().Contains(needle));
        }
        var filtered = entries.ToList();
        var selected = filtered;
        // A limit that is non-numeric, zero or negative, or not smaller than the match count,
        // keeps every match.
        if (q.TryGetValue("limit", out var limitText) &&
            int.TryParse(limitText, out var limit) &&
            limit > 0 &&
            filtered.Count > limit)
        {
            // Keeps the tail of the list. For example, 10 matches with limit=3 skip 7 and return
            // entries 8 to 10.
            selected = filtered.Skip(filtered.Count - limit).ToList();
        }

        // entryCount, updatedAt and updatedBy are read from the list after normalization, so they
        // describe the whole log and not the filtered selection.
        NormalizeTaskList(list);
        var fullText = FormatWorkLogFullText(list.WorkLog);
        var selectedText = FormatWorkLogFullText(selected);
        return KebabHttp.JsonResult(200, new
        {
            ok = true,
            name = list.Name,
            query = queryText ?? "",
            entryCount = list.WorkLogEntryCount,
            updatedAt = list.WorkLogUpdatedAt ?? "",
            updatedBy = list.WorkLogUpdatedBy ?? "",
            fullText,
            selectedText,
            entries = selected
        });
    }

    /// <summary>
    /// The dos-and-donts are returned under the JSON key "doNotLog".
    /// </summary>
    private static BrokerProxyResult NativeGetDosAndDonts(string name)
    {
        if (!File.Exists(ListPath(name)))
        {
            return KebabHttp.JsonResult(404, new { ok = false, error = "list not found" });
        }
        var list = LoadList(name);
        return KebabHttp.JsonResult(200, new { ok = true, doNotLog = list.DosAndDonts });
    }

    /// <summary>
    /// A gate that returns null to let the request pass, and a 400 result to stop it. It passes
    /// only when senderName is present and IsCurrentAgentName accepts it.
    /// </summary>
    private static BrokerProxyResult? NativeGateAiSender(Dictionary<string, string> q)
    {
        var senderName = q.TryGetValue("senderName", out var sn) ? sn : "";
        if (!string.IsNullOrEmpty(senderName) && IsCurrentAgentName(senderName))
        {
            return null;
        }
        return KebabHttp.JsonResult(400, new { ok = false, error = "senderName is required and must match a current Kebab agent name" });
    }

    /// <summary>
    /// Same null-means-allowed contract as NativeGateAiSender. It refuses when the task has no
    /// involved agents at all, and when the sender is not among them; the error text names the
    /// allowed agents.
    /// </summary>
    private static BrokerProxyResult? NativeGateTaskMember(TaskList l, Dictionary<string, string> q)
    {
        var senderName = q.TryGetValue("senderName", out var sn) ? sn : "";
        var assigned = GetTaskInvolvedAgentNames(l);
        if (assigned.Count == 0)
        {
            return KebabHttp.JsonResult(400, new { ok = false, error = "task has no assigned agents to authorize AI access" });
        }
        if (!assigned.Contains(senderName))
        {
            return KebabHttp.JsonResult(400, new { ok = false, error = $"only task agents {string.Join(", ", assigned)} may update this task" });
        }
        return null;
    }

    /// <summary>
    /// Strips a route prefix and returns the rest in sub. The checklists prefix is accepted as a
    /// second spelling of the same routes. For example, "/api/plugins/checklists/lists/foo/items"
    /// gives sub "lists/foo/items". A null path is treated as empty and yields false.
    /// </summary>
    private static bool TryGetTaskCenterSubPath(string? path, out string sub, bool ai = false)
    {
        sub = "";
        path ??= "";
        // The prefix match ignores case. With ai=false an AI path still matches the shorter
        // prefix, but its sub then starts with "ai/", so every classifier below rejects it at the
        // "lists/" check.
        var taskCenterPrefix = ai ? "/api/plugins/task-center/ai/" : "/api/plugins/task-center/";
        var checklistCompatibilityPrefix = ai ? "/api/plugins/checklists/ai/" : "/api/plugins/checklists/";
        if (path.StartsWith(taskCenterPrefix, StringComparison.OrdinalIgnoreCase))
        {
            sub = path[taskCenterPrefix.Length..];
            return true;
        }
        if (path.StartsWith(checklistCompatibilityPrefix, StringComparison.OrdinalIgnoreCase))
        {
            sub = path[checklistCompatibilityPrefix.Length..];
            return true;
        }
        return false;
    }

    private static bool TryGetTaskCenterCoreReadSubPath(string? path, out string sub)
    {
        return TryGetTaskCenterSubPath(path, out sub) && IsTaskCenterCoreReadSubPath(sub);
    }

    /// <summary>
    /// Read routes: "state" and "settings" in any case, a bare "lists/{name}", or "lists/{name}/"
    /// followed by exactly items, work-log or dos-and-donts. Unlike "state" and "settings", the
    /// "lists/" prefix is matched case-sensitively.
    /// </summary>
    private static bool IsTaskCenterCoreReadSubPath(string sub)
    {
        if (string.Equals(sub, "state", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(sub, "settings", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (!sub.StartsWith("lists/", StringComparison.Ordinal))
        {
            return false;
        }
        var rest = sub["lists/".Length..];
        if (string.IsNullOrEmpty(rest))
        {
            return false;
        }
        // The first slash ends the list name, so a name can never contain '/'. "lists/foo/items/x"
        // fails because the action must equal a whole keyword.
        var slash = rest.IndexOf('/');
        if (slash < 0)
        {
            return true;
        }
        // Rejects an empty name such as "lists//items".
        if (slash == 0)
        {
            return false;
        }
        var action = rest[(slash + 1)..];
        return action is "items" or "work-log" or "dos-and-donts";
    }

    private static bool TryGetTaskCenterAiReadSubPath(string? path, out string sub)
    {
        return TryGetTaskCenterSubPath(path, out sub, true) && IsTaskCenterAiReadSubPath(sub);
    }

    /// <summary>
    /// The AI read routes allow only work-log and dos-and-donts on a named list. IndexOf returns -1
    /// for a bare "lists/foo", which the slash &lt;= 0 check rejects along with an empty name.
    /// </summary>
    private static bool IsTaskCenterAiReadSubPath(string sub)
    {
        if (!sub.StartsWith("lists/", StringComparison.Ordinal))
        {
            return false;
        }
        var rest = sub["lists/".Length..];
        var slash = rest.IndexOf('/');
        if (slash <= 0)
        {
            return false;
        }
        var action = rest[(slash + 1)..];
        return action is "work-log" or "dos-and-donts";
    }

    private static bool TryGetTaskCenterStatusHarnessMutationSubPath(string? path, out string sub)
    {
        return TryGetTaskCenterSubPath(path, out sub) && IsTaskCenterStatusHarnessMutationSubPath(sub);
    }

    /// <summary>
    /// Status and harness control routes on a named list. The harness actions are two-segment
    /// strings, such as "harness/pause", that must match exactly.
    /// </summary>
    private static bool IsTaskCenterStatusHarnessMutationSubPath(string sub)
    {
        if (!sub.StartsWith("lists/", StringComparison.Ordinal))
        {
            return false;
        }
        var rest = sub["lists/".Length..];
        var slash = rest.IndexOf('/');
        if (slash <= 0)
        {
            return false;
        }
        var action = rest[(slash + 1)..];
        return action is "status" or "harness/resume" or "harness/stop" or "harness/pause";
    }

    private static bool TryGetTaskCenterListMutationSubPath(string method, string? path, out string sub)
    {
        return TryGetTaskCenterSubPath(path, out sub) && IsTaskCenterListMutationSubPath(method, sub);
    }

    /// <summary>
    /// POST accepts "settings", "lists" (create), or a per-list rename, head, emergency, settings
    /// or agents action. DELETE accepts "lists/{name}" (delete the list) or
    /// "lists/{name}/agents/{agent}" with a single non-empty agent segment. Any other method is
    /// rejected.
    /// </summary>
    private static bool IsTaskCenterListMutationSubPath(string method, string sub)
    {
        if (string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
        {
            if (sub is "settings" or "lists")
            {
                return true;
            }
            if (!sub.StartsWith("lists/", StringComparison.Ordinal))
            {
                return false;
            }
            var rest = sub["lists/".Length..];
            var slash = rest.IndexOf('/');
            if (slash <= 0)
            {
                return false;
            }
            var action = rest[(slash + 1)..];
            return action is "rename" or "head" or "emergency" or "settings" or "agents";
        }
        if (string.Equals(method, "DELETE", StringComparison.OrdinalIgnoreCase))
        {
            if (!sub.StartsWith("lists/", StringComparison.Ordinal))
            {
                return false;
            }
            var rest = sub["lists/".Length..];
            if (string.IsNullOrEmpty(rest))
            {
                return false;
            }
            var slash = rest.IndexOf('/');
            if (slash < 0)
            {
                return true;
            }
            if (slash == 0)
            {
                return false;
            }
            var action = rest[(slash + 1)..];
            if (!action.StartsWith("agents/", StringComparison.Ordinal))
            {
                return false;
            }
            var agentRest = action["agents/".Length..];
            return !string.IsNullOrEmpty(agentRest) && !agentRest.Contains('/');
        }
        return false;
    }

    private static bool TryGetTaskCenterItemMutationSubPath(string method, string? path, out string sub)
    {
        return TryGetTaskCenterSubPath(path, out sub) && IsTaskCenterItemMutationSubPath(method, sub);
    }

    /// <summary>
    /// POST accepts "lists/{name}/items" (add) or "items/{id}/{action}" with one of five item
    /// actions. DELETE accepts "items/{id}" with a single non-empty id. The name must be non-empty
    /// in both cases.
    /// </summary>
    private static bool IsTaskCenterItemMutationSubPath(string method, string sub)
    {
        if (!sub.StartsWith("lists/", StringComparison.Ordinal))
        {
            return false;
        }
        var rest = sub["lists/".Length..];
        var slash = rest.IndexOf('/');
        if (slash <= 0)
        {
            return false;
        }
        var action = rest[(slash + 1)..];
        if (string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
        {
            if (action == "items")
            {
                return true;
            }
            if (!action.StartsWith("items/", StringComparison.Ordinal))
            {
                return false;
            }
            var itemRest = action["items/".Length..];
            var itemSlash = itemRest.IndexOf('/');
            // Rejects an item path with no action, such as "items/abc", and one with an empty id,
            // such as "items//finish".
            if (itemSlash <= 0)
            {
                return false;
            }
            var itemAction = itemRest[(itemSlash + 1)..];
            return itemAction is "revise" or "finish" or "reopen" or "reject" or "remove";
        }
        if (string.Equals(method, "DELETE", StringComparison.OrdinalIgnoreCase))
        {
            if (!action.StartsWith("items/", StringComparison.Ordinal))
            {
                return false;
            }
            var itemRest = action["items/".Length..];
            return !string.IsNullOrEmpty(itemRest) && !itemRest.Contains('/');
        }
        return false;
    }

    private static bool TryGetTaskCenterGuardLogWriteMutationSubPath(string method, string? path, out string sub)
    {
        return TryGetTaskCenterSubPath(path, out sub) && IsTaskCenterGuardLogWriteMutationSubPath(method, sub);
    }

    /// <summary>
    /// POST writes to dos-and-donts or the work log. DELETE removes one dos-and-donts entry, given
    /// as a single non-empty segment after "dos-and-donts/".
    /// </summary>
    private static bool IsTaskCenterGuardLogWriteMutationSubPath(string method, string sub)
    {
        if (!sub.StartsWith("lists/", StringComparison.Ordinal))
        {
            return false;
        }
        var rest = sub["lists/".Length..];
        var slash = rest.IndexOf('/');
        if (slash <= 0)
        {
            return false;
        }
        var action = rest[(slash + 1)..];
        if (string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
        {
            return action is "dos-and-donts" or "work-log";
        }
        if (string.Equals(method, "DELETE", StringComparison.OrdinalIgnoreCase))
        {
            if (!action.StartsWith("dos-and-donts/", StringComparison.Ordinal))
            {
                return false;
            }
            var doRest = action["dos-and-donts/".Length..];
            return !string.IsNullOrEmpty(doRest) && !doRest.Contains('/');
        }
        return false;
    }

    /// <summary>
    /// Merges the body into the stored shared settings and saves them. It then resyncs chat
    /// reminders whenever any of the three instruction keys is present, even when its value did not
    /// change. Only TaskChatInstructions is passed to the sync, whichever of the three keys was
    /// sent.
    /// </summary>
    private static BrokerProxyResult UpdateSharedSettingsResult(JsonElement body)
    {
        var settings = LoadSettings();
        MergeSettings(settings, body);
        SaveSettings(settings);
        if (body.ValueKind == JsonValueKind.Object &&
            (body.TryGetProperty("issuePromptInstructions", out _) ||
             body.TryGetProperty("autoMessageInstructions", out _) ||
             body.TryGetProperty("taskChatInstructions", out _)))
        {
            TaskCenterChat.SyncAllTaskChatReminders(settings.TaskChatInstructions);
        }
        return KebabHttp.JsonResult(200, new { ok = true, settings });
    }

    /// <summary>
    /// Creates a new list file. It answers 400 for a missing name and 409 when a file already
    /// exists for that name. A new list starts with status "justborn", and CreatedAt equals
    /// UpdatedAt.
    /// </summary>
    private static BrokerProxyResult CreateListResult(JsonElement body)
    {
        var name = body.GetPropertyOrDefault("name").GetStringOrDefault("");
        var brief = body.GetPropertyOrDefault("brief").GetStringOrDefault("");
        if (string.IsNullOrEmpty(name))
        {
            return KebabHttp.JsonResult(400, new { ok = false, error = "name required" });
        }
        var path = ListPath(name);
        if (File.Exists(path))
        {
            return KebabHttp.JsonResult(409, new { ok = false, error = "list exists" });
        }
        var now = DateTime.UtcNow.ToString("O");
        var list = new TaskList
        {
            Name = name,
            Brief = brief,
            CreatedAt = now,
            UpdatedAt = now,
            Status = "justborn"
        };
        SaveList(list);
        return KebabHttp.JsonResult(200, new { ok = true, list });
    }

    /// <summary>
    /// Deletion is idempotent: a missing file still returns ok.
    /// </summary>
    private static BrokerProxyResult DeleteListResult(string name)
    {
        var path = ListPath(name);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        return KebabHttp.JsonResult(200, new { ok = true });
    }

    /// <summary>
    /// Checks run in this order: newName present (400), source exists (404), target free (409).
    /// Renaming a list to its own name therefore fails with 409. After the file move, the stored
    /// Name is rewritten so that the content matches the new file.
    /// </summary>
    private static BrokerProxyResult RenameResult(string name, JsonElement body)
    {
        var newName = body.GetPropertyOrDefault("newName").GetStringOrDefault("");
        if (string.IsNullOrEmpty(newName))
        {
            return KebabHttp.JsonResult(400, new { ok = false, error = "newName required" });
        }
        if (!File.Exists(ListPath(name)))
        {
            return KebabHttp.JsonResult(404, new { ok = false, error = "list not found" });
        }
        if (File.Exists(ListPath(newName)))
        {
            return KebabHttp.JsonResult(409, new { ok = false, error = "target exists" });
        }
        File.Move(ListPath(name), ListPath(newName));
        var list = LoadList(newName);
        list.Name = newName;
        list.UpdatedAt = DateTime.UtcNow.ToString("O");
        SaveList(list);
        return KebabHttp.JsonResult(200, new { ok = true });
    }

    /// <summary>
    /// Updates per-list fields. It also updates any shared instruction fields that are sent as
    /// strings. The shared settings are saved before the list lock is taken, and the reminders are
    /// resynced after it is released, using settings reloaded from storage.
    /// </summary>
    private static BrokerProxyResult UpdateSettingsResult(string name, JsonElement body)
    {
        if (!File.Exists(ListPath(name)))
        {
            return KebabHttp.JsonResult(404, new { ok = false, error = "list not found" });
        }
        var sharedsChanged = false;
        if (body.ValueKind == JsonValueKind.Object)
        {
            var s = LoadSettings();
            if (body.TryGetProperty("issuePromptInstructions", out var ip) && ip.ValueKind == JsonValueKind.String)
            {
                s.IssuePromptInstructions = ip.GetString() ?? "";
                sharedsChanged = true;
            }
            if (body.TryGetProperty("autoMessageInstructions", out var am) && am.ValueKind == JsonValueKind.String)
            {
                s.AutoMessageInstructions = am.GetString() ?? "";
                sharedsChanged = true;
            }
            if (body.TryGetProperty("taskChatInstructions", out var tc) && tc.ValueKind == JsonValueKind.String)
            {
                s.TaskChatInstructions = tc.GetString() ?? "";
                sharedsChanged = true;
            }
            if (sharedsChanged)
            {
                SaveSettings(s);
            }
        }
        TaskList list;
        // Each list field changes only when the body carries it with the expected JSON kind, so a
        // field that is absent or of the wrong kind keeps its stored value.
        lock (Sync)
        {
            list = LoadList(name);
            if (body.GetPropertyOrDefault("jobKeepingMessage").ValueKind == JsonValueKind.String)
            {
                list.JobKeepingMessage = body.GetProperty("jobKeepingMessage").GetString();
            }
            if (body.GetPropertyOrDefault("jobKeepingMode").ValueKind == JsonValueKind.String)
            {
                list.JobKeepingMode = NormalizeJobKeepingMode(body.GetProperty("jobKeepingMode").GetString());
            }
            if (body.GetPropertyOrDefault("doNotCallBeforeAt").ValueKind == JsonValueKind.String)
            {
                list.DoNotCallBeforeAt = body.GetProperty("doNotCallBeforeAt").GetString();
            }
            if (body.GetPropertyOrDefault("loopIntervalSeconds").ValueKind == JsonValueKind.Number)
            {
                list.LoopIntervalSeconds = body.GetProperty("loopIntervalSeconds").GetInt32();
            }
            if (body.GetPropertyOrDefault("emergencyAgentName").ValueKind == JsonValueKind.String)
            {
                list.EmergencyAgentName = body.GetProperty("emergencyAgentName").GetString();
            }
            list.UpdatedAt = DateTime.UtcNow.ToString("O");
            SaveList(list);
        }
        if (sharedsChanged)
        {
            TaskCenterChat.SyncAllTaskChatReminders(LoadSettings().TaskChatInstructions);
        }
        return KebabHttp.JsonResult(200, new { ok = true, list });
    }

    /// <summary>
    /// Sets one string field through the setter. A missing or non-string field reaches the setter
    /// as "".
    /// </summary>
    private static BrokerProxyResult SimpleFieldResult(string name, JsonElement body, string field, Action<TaskList, string> setter)
    {
        var v = body.GetPropertyOrDefault(field).GetStringOrDefault("");
        return MutateListResult(name, l => setter(l, v));
    }

    /// <summary>
    /// Adds the agent only when it is not already listed, so repeated calls keep a single entry. An
    /// empty agentName answers 400.
    /// </summary>
    private static BrokerProxyResult AddAgentResult(string name, JsonElement body)
    {
        var agentName = body.GetPropertyOrDefault("agentName").GetStringOrDefault("");
        if (string.IsNullOrEmpty(agentName))
        {
            return KebabHttp.JsonResult(400, new { ok = false, error = "agentName required" });
        }
        return MutateListResult(name, l =>
        {
            if (!l.AgentNames.Contains(agentName))
            {
                l.AgentNames.Add(agentName);
            }
        });
    }

    /// <summary>
    /// Removes every exact match. An agent that is not on the list still yields 200 with the
    /// unchanged list, apart from a new UpdatedAt.
    /// </summary>
    private static BrokerProxyResult RemoveAgentResult(string name, string agent) =>
        MutateListResult(name, l => l.AgentNames.RemoveAll(x => x == agent));

    /// <summary>
    /// Shared load-mutate-save path for list edits. The 404 check runs before the lock. Inside Sync
    /// the list is reloaded, passed to the mutator, stamped and saved, and the updated list is
    /// returned.
    /// </summary>
    private static BrokerProxyResult MutateListResult(string name, Action<TaskList> mutator)
    {
        if (!File.Exists(ListPath(name)))
        {
            return KebabHttp.JsonResult(404, new { ok = false, error = "list not found" });
        }
        lock (Sync)
        {
            var list = LoadList(name);
            mutator(list);
            list.UpdatedAt = DateTime.UtcNow.ToString("O");
            SaveList(list);
            return KebabHttp.JsonResult(200, new { ok = true, list });
        }
    }

    /// <summary>
    /// Appends a new item in status "open". The text is trimmed and must be non-empty. The
    /// dependencies are resolved against the current items, and any exception from resolving them
    /// becomes a 400 carrying its message.
    /// </summary>
    private static BrokerProxyResult AddItemResult(string name, JsonElement body)
    {
        if (!File.Exists(ListPath(name)))
        {
            return KebabHttp.JsonResult(404, new { ok = false, error = "list not found" });
        }
        var text = (body.GetPropertyOrDefault("text").GetStringOrDefault("") ?? "").Trim();
        if (string.IsNullOrEmpty(text))
        {
            return KebabHttp.JsonResult(400, new { ok = false, error = "item text is required" });
        }
        lock (Sync)
        {
            var list = LoadList(name);
            List<string> dependsOn;
            try
            {
                // The last argument is an item id. It is empty here, where ReviseItemResult passes
                // the id of the item being edited.
                dependsOn = ResolveChecklistDependencyIds(body.GetPropertyOrDefault("dependsOn"), list.Items, "");
            }
            catch (Exception ex)
            {
                return KebabHttp.JsonResult(400, new { ok = false, error = ex.Message });
            }
            var item = new Item
            {
                Id = NewId(),
                Text = text,
                Name = NormalizeChecklistItemName(body.GetPropertyOrDefault("name").GetStringOrDefault("")),
                DependsOn = dependsOn.Count > 0 ? dependsOn : null,
                Status = "open",
                Evidence = "",
                CompletionDetail = "",
                Tags = NormalizeChecklistItemTags(body.GetPropertyOrDefault("tags"))
            };
            NormalizeChecklistItem(item);
            list.Items.Add(item);
            list.UpdatedAt = DateTime.UtcNow.ToString("O");
            SaveList(list);
            return KebabHttp.JsonResult(200, new { ok = true, item });
        }
    }

    /// <summary>
    /// Marks an item done. Evidence is required after trimming, while completionDetail may be
    /// empty. Any earlier reject note is cleared.
    /// </summary>
    private static BrokerProxyResult FinishItemResult(string name, string itemId, JsonElement body)
    {
        if (!File.Exists(ListPath(name)))
        {
            return KebabHttp.JsonResult(404, new { ok = false, error = "list not found" });
        }
        var evidence = (body.GetPropertyOrDefault("evidence").GetStringOrDefault("") ?? "").Trim();
        var completionDetail = (body.GetPropertyOrDefault("completionDetail").GetStringOrDefault("") ?? "").Trim();
        if (string.IsNullOrEmpty(evidence))
        {
            return KebabHttp.JsonResult(400, new { ok = false, error = "evidence is required to mark an item as finished (screenshot, TUI result, or log file link)" });
        }
        return MutateItemResult(name, itemId, it =>
        {
            it.Status = "done";
            it.Evidence = evidence;
            it.CompletionDetail = completionDetail;
            it.RejectNote = null;
        });
    }

    /// <summary>
    /// Returns an item to "open" and clears evidence, detail and reject note, with no input needed.
    /// </summary>
    private static BrokerProxyResult ReopenItemResult(string name, string itemId) =>
        MutateItemResult(name, itemId, it =>
        {
            it.Status = "open";
            it.Evidence = "";
            it.CompletionDetail = "";
            it.RejectNote = null;
        });

    /// <summary>
    /// A soft delete: the item stays stored with status "removed", which NativeGetItems hides by
    /// default.
    /// </summary>
    private static BrokerProxyResult RemoveItemResult(string name, string itemId) =>
        MutateItemResult(name, itemId, it => it.Status = "removed");

    /// <summary>
    /// Unlike the other item handlers, this one checks the text before the list, so a bad body
    /// answers 400 even for an unknown list. The name, dependsOn and tags fields change only when
    /// present in an object body.
    /// </summary>
    private static BrokerProxyResult ReviseItemResult(string name, string itemId, JsonElement body)
    {
        var text = (body.GetPropertyOrDefault("text").GetStringOrDefault("") ?? "").Trim();
        if (string.IsNullOrEmpty(text))
        {
            return KebabHttp.JsonResult(400, new { ok = false, error = "item text is required" });
        }
        if (!File.Exists(ListPath(name)))
        {
            return KebabHttp.JsonResult(404, new { ok = false, error = "list not found" });
        }
        lock (Sync)
        {
            var list = LoadList(name);
            var item = list.Items.FirstOrDefault(i => i.Id == itemId);
            if (item == null)
            {
                return KebabHttp.JsonResult(404, new { ok = false, error = $"item not found: {itemId}" });
            }
            item.Text = text;
            if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("name", out var name2))
            {
                item.Name = NormalizeChecklistItemName(name2.GetStringOrDefault(""));
            }
            if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("dependsOn", out var dep))
            {
                try
                {
                    var deps = ResolveChecklistDependencyIds(dep, list.Items, item.Id);
                    item.DependsOn = deps.Count > 0 ? deps : null;
                }
                catch (Exception ex)
                {
                    return KebabHttp.JsonResult(400, new { ok = false, error = ex.Message });
                }
            }
            if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("tags", out var tags))
            {
                item.Tags = NormalizeChecklistItemTags(tags);
            }
            NormalizeChecklistItem(item);
            list.UpdatedAt = DateTime.UtcNow.ToString("O");
            SaveList(list);
            return KebabHttp.JsonResult(200, new { ok = true, item });
        }
    }

    /// <summary>
    /// Rejecting reopens the item, clears its evidence and detail, and stores the required trimmed
    /// note.
    /// </summary>
    private static BrokerProxyResult RejectItemResult(string name, string itemId, JsonElement body)
    {
        var note = (body.GetPropertyOrDefault("note").GetStringOrDefault("") ?? "").Trim();
        if (string.IsNullOrEmpty(note))
        {
            return KebabHttp.JsonResult(400, new { ok = false, error = "reject note is required" });
        }
        return MutateItemResult(name, itemId, it =>
        {
            it.Status = "open";
            it.Evidence = "";
            it.CompletionDetail = "";
            it.RejectNote = note;
        });
    }

    /// <summary>
    /// Removes the item from Items entirely, unlike RemoveItemResult, and returns the deleted item.
    /// </summary>
    private static BrokerProxyResult HardDeleteItemResult(string name, string itemId)
    {
        if (!File.Exists(ListPath(name)))
        {
            return KebabHttp.JsonResult(404, new { ok = false, error = "list not found" });
        }
        lock (Sync)
        {
            var list = LoadList(name);
            var item = list.Items.FirstOrDefault(i => i.Id == itemId);
            if (item == null)
            {
                return KebabHttp.JsonResult(404, new { ok = false, error = $"item not found: {itemId}" });
            }
            list.Items.Remove(item);
            list.UpdatedAt = DateTime.UtcNow.ToString("O");
            SaveList(list);
            return KebabHttp.JsonResult(200, new { ok = true, item });
        }
    }

    /// <summary>
    /// Shared path for single-item edits. It answers 404 for a missing list, or for an id that
    /// matches no item; otherwise, under Sync, it applies the mutator, stamps the list and saves
    /// it.
    /// </summary>
    private static BrokerProxyResult MutateItemResult(string name, string itemId, Action<Item> mutator)
    {
        if (!File.Exists(ListPath(name)))
        {
            return KebabHttp.JsonResult(404, new { ok = false, error = "list not found" });
        }
        lock (Sync)
        {
            var list = LoadList(name);
            var item = list.Items.FirstOrDefault(i => i.Id == itemId);
            if (item == null)
            {
                return KebabHttp.JsonResult(404, new { ok = false, error = $"item not found: {itemId}" });
            }
            mutator(item);
            list.UpdatedAt = DateTime.UtcNow.ToString("O");
            SaveList(list);
            return KebabHttp.JsonResult(200, new { ok = true, item });
        }
    }

    /// <summary>
    /// Adapts the result-producing handler to the context-based HTTP style: parse the request body,
    /// build the result, and write it with WriteResult.
    /// </summary>
    private static bool CreateList(KebabHttp.HTTPCtx ctx) => WriteResult(ctx, CreateListResult(ParseBody(ctx)));

    /// <summary>
    /// Writes the response directly through Json instead of a BrokerProxyResult, and returns true
    /// on both the found and the not-found branch.
    /// </summary>
    private static bool GetList(KebabHttp.HTTPCtx ctx, string name)
    {
        if (!File.Exists(ListPath(name)))
        {
            Json(ctx.Response, 404, new { ok = false, error = "list not found" });
            return true;
        }
        var list = LoadList(name);
        Json(ctx.Response, 200, new { ok = true, list });
        return true;
    }

    private static bool DeleteList(KebabHttp.HTTPCtx ctx, string name) => WriteResult(ctx, DeleteListResult(name));

    private static bool Rename(KebabHttp.HTTPCtx ctx, string name) => WriteResult(ctx, RenameResult(name, ParseBody(ctx)));
}
