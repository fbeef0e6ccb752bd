/*
 * Handles requests that change content inside a named task list: dos-and-donts entries, whiteboard
 * lines and work-log entries. It also normalizes checklist items, their dependencies and their
 * tags. The dos-and-donts handlers read the body and query, pick a sender by fallback and, for AI
 * callers, pass through a sender and membership gate before calling a Core routine. Each Core
 * routine checks that the list exists, then loads, changes and saves it inside a lock on Sync, and
 * returns both the list and the affected entry. Whiteboard handlers go through MutateList instead.
 * NormalizeTaskList and the helpers below it rewrite loaded data so later code can rely on
 * non-null collections and cleaned values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using static Kebab.DalnoLor.KebabHttp;

namespace Kebab.DalnoLor {
internal static partial class TaskCenterPlugin {
  /// <summary>
  /// Kind comes from the first non-blank of body kind, type or category, and text from text or
  /// content. Every path returns true: failures from parsing or the Core routine, including a
  /// missing list or empty text, become a 400 JSON reply carrying the exception message.
  /// </summary>
  static bool AddDo(HTTPCtx ctx, string name, bool isAi) {
    try {
      var body = ParseBody(ctx);
      var q = KebabHttp.ParseQuery(ctx.Request.Query, false, true);
      var kind = FirstNonEmpty(
        Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "kind"), ""),
        Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "type"), ""),
        Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "category"), "")
      );
      var text = FirstNonEmpty(
        Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "text"), ""),
        Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "content"), "")
      );
      // Sender fallback order is body senderName, query senderName, body addedBy, then body
      // updatedBy. Only non-AI callers fall back to "human". AI callers with no name get an empty
      // string, which the next line turns into a 400 error.
      var addedBy = FirstNonEmpty(
        Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "senderName"), ""),
        q.TryGetValue("senderName", out var querySender) ? querySender : "",
        Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "addedBy"), ""),
        Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "updatedBy"), ""),
        isAi ? "" : "human"
      );
      if (isAi && string.IsNullOrEmpty(addedBy)) throw new Exception("senderName required");
      // When the gate refuses, the handler returns without sending its own reply.
      if (isAi && !TryGateAiMutationSender(ctx, name, addedBy)) return true;
      var result = CreateTaskDosAndDontCore(name, kind, text, addedBy);
      Json(ctx.Response, 200, new {
        ok = true,
        list = BuildTaskClientShape(result.Task),
        entry = result.Entry
      });
    } catch (Exception ex) {
      Json(ctx.Response, 400, new { ok = false, error = ex.Message ?? "failed" });
    }
    return true;
  }

  /// <summary>
  /// Follows the same flow as AddDo, but the entry id comes from the route argument. The sender
  /// chain has no addedBy step.
  /// </summary>
  static bool RemoveDo(HTTPCtx ctx, string name, string entryId, bool isAi) {
    try {
      var body = ParseBody(ctx);
      var q = KebabHttp.ParseQuery(ctx.Request.Query, false, true);
      var removedBy = FirstNonEmpty(
        Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "senderName"), ""),
        q.TryGetValue("senderName", out var querySender) ? querySender : "",
        Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "updatedBy"), ""),
        isAi ? "" : "human"
      );
      if (isAi && string.IsNullOrEmpty(removedBy)) throw new Exception("senderName required");
      if (isAi && !TryGateAiMutationSender(ctx, name, removedBy)) return true;
      var result = DeleteTaskDosAndDontCore(name, entryId, removedBy);
      Json(ctx.Response, 200, new {
        ok = true,
        list = BuildTaskClientShape(result.Task),
        entry = result.Entry
      });
    } catch (Exception ex) {
      Json(ctx.Response, 400, new { ok = false, error = ex.Message ?? "failed" });
    }
    return true;
  }

  /// <summary>
  /// Despite its name, this handler also updates: a body lineId that matches an existing line
  /// overwrites that line's content. Without a lineId, a fresh NewId() is used, so a new line is
  /// appended. The sender prefers updatedBy over senderName, which is the reverse of the
  /// dos-and-donts handlers. An AI caller with neither field is recorded as "ai", and no AI gate
  /// runs here.
  /// </summary>
  static bool AddWhiteboardLine(HTTPCtx ctx, string name, bool isAi) {
    var body = ParseBody(ctx);
    var content = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "content"), "");
    var lineId = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "lineId"), NewId());
    var sender = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "updatedBy"), Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "senderName"), isAi ? "ai" : "human"));
    return MutateList(ctx, name, l => {
      var line = l.WhiteboardLines.FirstOrDefault(x => x.LineId == lineId);
      if (line == null) l.WhiteboardLines.Add(new WhiteboardLine { LineId = lineId, Content = content, UpdatedAt = DateTime.UtcNow.ToString("O"), UpdatedBy = sender });
      else { line.Content = content; line.UpdatedAt = DateTime.UtcNow.ToString("O"); line.UpdatedBy = sender; }
    });
  }

  /// <summary>
  /// Same insert-or-update logic as AddWhiteboardLine, except that the line id comes from the route
  /// rather than the body.
  /// </summary>
  static bool UpsertWhiteboardLine(HTTPCtx ctx, string name, string lineId, bool isAi) {
    var body = ParseBody(ctx);
    var content = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "content"), "");
    var sender = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "updatedBy"), Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "senderName"), isAi ? "ai" : "human"));
    return MutateList(ctx, name, l => {
      var line = l.WhiteboardLines.FirstOrDefault(x => x.LineId == lineId);
      if (line == null) l.WhiteboardLines.Add(new WhiteboardLine { LineId = lineId, Content = content, UpdatedAt = DateTime.UtcNow.ToString("O"), UpdatedBy = sender });
      else { line.Content = content; line.UpdatedAt = DateTime.UtcNow.ToString("O"); line.UpdatedBy = sender; }
    });
  }

  /// <summary>
  /// Removes every line with the given id. An unknown id leaves the lines unchanged.
  /// </summary>
  static bool DeleteWhiteboardLine(HTTPCtx ctx, string name, string lineId) =>
    MutateList(ctx, name, l => l.WhiteboardLines.RemoveAll(x => x.LineId == lineId));

  /// <summary>
  /// These test hooks call the Core routines directly, skipping HTTP parsing, sender fallback and
  /// the AI gate.
  /// </summary>
  internal static DosAndDontMutationResult InternalCreateTaskDosAndDontForTest(string name, string kind, string text, string addedBy) =>
    CreateTaskDosAndDontCore(name, kind, text, addedBy);

  internal static DosAndDontMutationResult InternalDeleteTaskDosAndDontForTest(string name, string entryId, string removedBy) =>
    DeleteTaskDosAndDontCore(name, entryId, removedBy);

  internal static WorkLogMutationResult InternalAppendTaskWorkLogForTest(string name, string text, string createdBy) =>
    AppendTaskWorkLogCore(name, text, createdBy);

  /// <summary>
  /// Wraps the sender in a senderName body so the shared gates TryGateAiSender and
  /// TryGateTaskMember can be reused. The sender gate runs first. A missing list file then gets its
  /// own 400 reply here, and only after that is the list loaded to check membership.
  /// </summary>
  static bool TryGateAiMutationSender(HTTPCtx ctx, string name, string sender) {
    var body = new Dictionary<string, string>(StringComparer.Ordinal) { ["senderName"] = sender ?? "" };
    if (!TryGateAiSender(ctx, body)) return false;
    if (!File.Exists(ListPath(name))) {
      Json(ctx.Response, 400, new { ok = false, error = "list not found: " + SanitizeName(name) });
      return false;
    }
    var list = LoadList(name);
    return TryGateTaskMember(ctx, list, body);
  }

  /// <summary>
  /// Name and text are checked before taking the lock, so invalid input throws without touching the
  /// file. Text is only trimmed here and is not passed through PersistenceTextSafety. An addedBy
  /// that is blank falls back to "human".
  /// </summary>
  static DosAndDontMutationResult CreateTaskDosAndDontCore(string name, string kind, string text, string addedBy) {
    var safeName = EnsureExistingContentListName(name);
    var normalizedText = (text ?? "").Trim();
    if (string.IsNullOrEmpty(normalizedText)) throw new Exception("text is required");
    var now = DateTime.UtcNow.ToString("O");
    // Loading, changing and saving under Sync keeps another locked change from slipping in between
    // the load and the save.
    lock (Sync) {
      var list = LoadList(safeName);
      var entry = NormalizeDoEntry(new DoEntry {
        Id = NewId(),
        Kind = NormalizeDosAndDontKind(kind),
        Text = normalizedText,
        AddedAt = now,
        AddedBy = string.IsNullOrWhiteSpace(addedBy) ? "human" : addedBy.Trim()
      }, list.DosAndDonts.Count + 1);
      // After the append, the whole list is renormalized: entries with blank text are dropped and
      // duplicate ids get suffixes. NormalizeDoEntry builds new objects, so the stored entries are
      // separate instances from the returned entry.
      list.DosAndDonts = NormalizeDosAndDonts((list.DosAndDonts ?? new List<DoEntry>()).Append(entry).ToList());
      list.UpdatedAt = entry.AddedAt;
      // Fills CreatedAt for lists that were saved without one, using this change's time.
      if (string.IsNullOrEmpty(list.CreatedAt)) list.CreatedAt = list.UpdatedAt;
      SaveList(list);
      return new DosAndDontMutationResult { Task = list, Entry = entry };
    }
  }

  /// <summary>
  /// Throws for an empty entry id or an unknown entry, which the handler reports as a 400 error.
  /// </summary>
  static DosAndDontMutationResult DeleteTaskDosAndDontCore(string name, string entryId, string removedBy) {
    var safeName = EnsureExistingContentListName(name);
    var normalizedEntryId = (entryId ?? "").Trim();
    if (string.IsNullOrEmpty(normalizedEntryId)) throw new Exception("entryId is required");
    lock (Sync) {
      var list = LoadList(safeName);
      // Stored entries are normalized before the lookup, so generated ids such as "dd001" or
      // suffixed ids such as "a-2" can be matched exactly (ordinal comparison).
      var entries = NormalizeDosAndDonts(list.DosAndDonts);
      var index = entries.FindIndex(entry => string.Equals(entry.Id, normalizedEntryId, StringComparison.Ordinal));
      if (index < 0) throw new Exception("dos and dont entry not found: " + normalizedEntryId);
      var entry = entries[index];
      entries.RemoveAt(index);
      list.DosAndDonts = entries;
      list.UpdatedAt = DateTime.UtcNow.ToString("O");
      if (string.IsNullOrEmpty(list.CreatedAt)) list.CreatedAt = list.UpdatedAt;
      SaveList(list);
      // The reply entry is an anonymous object rather than a DoEntry. It adds removedBy, which
      // defaults to "human" when blank.
      return new DosAndDontMutationResult {
        Task = list,
        Entry = new { id = entry.Id, kind = entry.Kind, text = entry.Text, addedAt = entry.AddedAt ?? "", addedBy = entry.AddedBy ?? "", removedBy = string.IsNullOrWhiteSpace(removedBy) ? "human" : removedBy.Trim() }
      };
    }
  }

  /// <summary>
  /// The work log only grows. WorkLogEntryCount, WorkLogUpdatedAt and WorkLogUpdatedBy are kept in
  /// step with each append. The result carries the full formatted log, not just the new entry.
  /// </summary>
  static WorkLogMutationResult AppendTaskWorkLogCore(string name, string text, string createdBy) {
    var safeName = EnsureExistingContentListName(name);
    // Line endings are unified to "\n" before trimming and sanitizing. Line breaks are kept in
    // the text; in the creator name they are escaped like other control characters.
    var normalizedText = PersistenceTextSafety.Sanitize((text ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Trim(), preserveLineBreaks: true);
    if (string.IsNullOrEmpty(normalizedText)) throw new Exception("text is required");
    var now = DateTime.UtcNow.ToString("O");
    // The creator is sanitized on a single line, so a line break in the name is escaped rather
    // than kept.
    var creator = string.IsNullOrWhiteSpace(createdBy) ? "human" : PersistenceTextSafety.Sanitize(createdBy.Trim(), preserveLineBreaks: false);
    lock (Sync) {
      var list = LoadList(safeName);
      var entry = new WorkLogEntry { Id = NewId(), CreatedAt = now, CreatedBy = creator, Text = normalizedText };
      // Lists loaded without a work log get an empty one before the append.
      list.WorkLog = list.WorkLog ?? new List<WorkLogEntry>();
      list.WorkLog.Add(entry);
      list.WorkLogUpdatedAt = now;
      list.WorkLogUpdatedBy = creator;
      list.WorkLogEntryCount = list.WorkLog.Count;
      list.UpdatedAt = now;
      if (string.IsNullOrEmpty(list.CreatedAt)) list.CreatedAt = list.UpdatedAt;
      SaveList(list);
      return new WorkLogMutationResult {
        Task = list,
        Entry = entry,
        FullText = FormatWorkLogFullText(list.WorkLog)
      };
    }
  }

  /// <summary>
  /// The existence check and the returned value both use the sanitized name, so the caller loads
  /// the same file that was checked. Blank names and missing files throw.
  /// </summary>
  static string EnsureExistingContentListName(string name) {
    var safeName = SanitizeName(name);
    if (string.IsNullOrEmpty(safeName)) throw new Exception("list name is required");
    if (!File.Exists(ListPath(safeName))) throw new Exception("list not found: " + safeName);
    return safeName;
  }

  /// <summary>
  /// Each value is trimmed, and the first one left non-empty is returned. For example, (" ", null,
  /// " bob ") gives "bob". A null array or all-blank values give "".
  /// </summary>
  static string FirstNonEmpty(params string[] values) =>
    values?.Select(v => (v ?? "").Trim()).FirstOrDefault(v => v.Length > 0) ?? "";

  /// <summary>
  /// Only the four listed spellings, after trimming and lowercasing, map to "dont". For example, "
  /// Don't" and "DO_NOT" give "dont", while empty, null or "never" give "do".
  /// </summary>
  static string NormalizeDosAndDontKind(string value) {
    var normalized = (value ?? "").Trim().ToLowerInvariant();
    return normalized is "dont" or "don't" or "do-not" or "do_not" ? "dont" : "do";
  }

  /// <summary>
  /// Returns a new entry and never changes the input. A missing id becomes "dd" plus a padded
  /// index: fallbackIndex 7 gives "dd007", 0 gives "dd001", and 1234 gives "dd1234". The older At
  /// and By fields are folded into AddedAt and AddedBy and then cleared. A null entry yields an
  /// entry with blank text.
  /// </summary>
  static DoEntry NormalizeDoEntry(DoEntry entry, int fallbackIndex) {
    var id = (entry?.Id ?? "").Trim();
    if (string.IsNullOrEmpty(id)) id = "dd" + Math.Max(1, fallbackIndex).ToString("000");
    return new DoEntry {
      Id = id,
      Kind = NormalizeDosAndDontKind(FirstNonEmpty(entry?.Kind)),
      Text = FirstNonEmpty(entry?.Text),
      AddedAt = FirstNonEmpty(entry?.AddedAt, entry?.At),
      AddedBy = FirstNonEmpty(entry?.AddedBy, entry?.By),
      By = null,
      At = null,
    };
  }

  /// <summary>
  /// Fallback ids and suffixes use each entry's original position, including entries that are later
  /// dropped for blank text.
  /// </summary>
  static List<DoEntry> NormalizeDosAndDonts(List<DoEntry> entries) {
    var normalized = new List<DoEntry>();
    var seenIds = new HashSet<string>(StringComparer.Ordinal);
    var input = entries ?? new List<DoEntry>();
    for (var index = 0; index < input.Count; index++) {
      var entry = NormalizeDoEntry(input[index], index + 1);
      if (string.IsNullOrEmpty(entry.Text)) continue;
      var id = entry.Id;
      var suffix = index + 1;
      while (!seenIds.Add(id)) id = $"{entry.Id}-{suffix++}";
      entry.Id = id;
      normalized.Add(entry);
    }
    return normalized;
  }

  /// <summary>
  /// An ordinal maximum works because the timestamps written here are round-trip "O" UTC strings of
  /// equal width, which sort in time order. With no dated entries the result is "".
  /// </summary>
  static string LatestDosAndDontTimestamp(List<DoEntry> entries) =>
    NormalizeDosAndDonts(entries).Select(entry => entry.AddedAt ?? "").Where(value => !string.IsNullOrEmpty(value)).DefaultIfEmpty("").Max(StringComparer.Ordinal);

  /// <summary>
  /// Produces a "### time · author" heading, a blank line, then the text with line endings unified.
  /// A missing time is replaced by the current UTC time and a missing author by "unknown".
  /// </summary>
  static string FormatWorkLogEntry(WorkLogEntry entry) {
    var createdAt = FirstNonEmpty(entry?.CreatedAt, DateTime.UtcNow.ToString("O"));
    var createdBy = FirstNonEmpty(entry?.CreatedBy, "unknown");
    var text = (entry?.Text ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Trim();
    return $"### {createdAt} · {createdBy}\n\n{text}";
  }

  /// <summary>
  /// Entries with blank text are skipped, and the rest are joined with a blank line between them. A
  /// null sequence gives "".
  /// </summary>
  static string FormatWorkLogFullText(IEnumerable<WorkLogEntry> entries) =>
    string.Join("\n\n", (entries ?? Enumerable.Empty<WorkLogEntry>()).Where(entry => !string.IsNullOrWhiteSpace(entry?.Text)).Select(FormatWorkLogEntry));

  /// <summary>
  /// Does nothing for a null list. Every collection is made non-null, and dos-and-donts are
  /// cleaned. WorkLogEntryCount is filled from the log only when it is zero or negative, so a
  /// positive stored count is kept as is.
  /// </summary>
  static void NormalizeTaskList(TaskList l) {
    if (l == null) return;
    if (l.AgentNames == null) l.AgentNames = new List<string>();
    if (l.Items == null) l.Items = new List<Item>();
    foreach (var item in l.Items) NormalizeChecklistItem(item);
    l.DosAndDonts = NormalizeDosAndDonts(l.DosAndDonts);
    if (l.WhiteboardLines == null) l.WhiteboardLines = new List<WhiteboardLine>();
    if (l.WorkLog == null) l.WorkLog = new List<WorkLogEntry>();
    if (l.WorkLogEntryCount <= 0 && l.WorkLog.Count > 0) l.WorkLogEntryCount = l.WorkLog.Count;
    l.DeliveryQueue = NormalizeLogEntries(l.DeliveryQueue);
    l.IssueLog = NormalizeLogEntries(l.IssueLog);
    l.AutoLog = NormalizeLogEntries(l.AutoLog);
  }

  /// <summary>
  /// Status defaults to "open". A blank name, empty dependencies or empty tags are stored as null
  /// rather than as empty values. A dependency on the item's own id is dropped silently here,
  /// whereas ResolveChecklistDependencyIds throws for it.
  /// </summary>
  static void NormalizeChecklistItem(Item item) {
    if (item == null) return;
    item.Id = (item.Id ?? "").Trim();
    item.Status = string.IsNullOrWhiteSpace(item.Status) ? "open" : item.Status.Trim();
    item.Text = item.Text ?? "";
    item.Evidence ??= "";
    item.CompletionDetail ??= "";
    var name = NormalizeChecklistItemName(item.Name);
    item.Name = string.IsNullOrWhiteSpace(name) ? null : name;
    var dependsOn = NormalizeChecklistDependencyIds(item.DependsOn)
      .Where(depId => !string.Equals(depId, item.Id, StringComparison.Ordinal))
      .ToList();
    item.DependsOn = dependsOn.Count > 0 ? dependsOn : null;
    var tags = NormalizeChecklistItemTags(item.Tags);
    item.Tags = tags.Count > 0 ? tags : null;
  }

  /// <summary>
  /// Folds the name onto one line and collapses each run of whitespace into a single space. For
  /// example, "  Fix\r\nbuild   step " becomes "Fix build step".
  /// </summary>
  static string NormalizeChecklistItemName(string value) {
    var name = PersistenceTextSafety.Sanitize((value ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Trim(), preserveLineBreaks: false);
    return Regex.Replace(name, @"\s+", " ").Trim();
  }

  /// <summary>
  /// Each reference is matched first by id (exact), then by name, then by text (both
  /// case-insensitive), among items not marked "removed". When names or texts repeat, the first
  /// item wins, while a repeated id maps to the last item. Unknown references and self-references
  /// throw. References that resolve to the same item collapse into one id, so an id and a name for
  /// the same item give one entry.
  /// </summary>
  static List<string> ResolveChecklistDependencyIds(JsonElement value, List<Item> items, string selfId = "") {
    var refs = NormalizeChecklistDependencyIds(value);
    var selfIdText = (selfId ?? "").Trim();
    var liveItems = (items ?? new List<Item>()).Where(item => item != null && item.Status != "removed").ToList();
    var byId = new Dictionary<string, Item>(StringComparer.Ordinal);
    var byName = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
    var byText = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
    foreach (var item in liveItems) {
      var id = (item.Id ?? "").Trim();
      if (string.IsNullOrWhiteSpace(id)) continue;
      byId[id] = item;
      var name = NormalizeChecklistItemName(item.Name);
      if (!string.IsNullOrWhiteSpace(name) && !byName.ContainsKey(name)) byName[name] = item;
      var text = (item.Text ?? "").Trim();
      if (!string.IsNullOrWhiteSpace(text) && !byText.ContainsKey(text)) byText[text] = item;
    }

    var ids = new List<string>();
    var seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (var raw in refs) {
      Item target = null;
      if (!byId.TryGetValue(raw, out target) && !byName.TryGetValue(raw, out target) && !byText.TryGetValue(raw, out target)) {
        throw new Exception("dependency item not found: " + raw);
      }
      var targetId = (target.Id ?? "").Trim();
      if (string.IsNullOrWhiteSpace(targetId)) throw new Exception("dependency item not found: " + raw);
      if (!string.IsNullOrEmpty(selfIdText) && string.Equals(targetId, selfIdText, StringComparison.Ordinal)) throw new Exception("item cannot depend on itself");
      if (!seen.Add(targetId)) continue;
      ids.Add(targetId);
    }
    return ids;
  }

  /// <summary>
  /// Arrays are read element by element. A string is split on newlines, commas and semicolons, so
  /// "a, b;c" gives ["a","b","c"]. Null or undefined gives an empty list. Any other kind is used as
  /// its raw JSON text, so 5 gives "5".
  /// </summary>
  static List<string> NormalizeChecklistDependencyIds(JsonElement value) {
    if (value.ValueKind == JsonValueKind.Array) return NormalizeChecklistDependencyIds(value.EnumerateArray().Select(ElementStringForTokens));
    if (value.ValueKind == JsonValueKind.String) return NormalizeChecklistDependencyIds(Regex.Split(value.GetString() ?? "", @"[\n,;]+"));
    if (value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.Undefined) return new List<string>();
    return NormalizeChecklistDependencyIds(new[] { ElementStringForTokens(value) });
  }

  /// <summary>
  /// Each value is trimmed and sanitized, and blanks are dropped. Exact duplicates are dropped too,
  /// keeping the order in which values first appear.
  /// </summary>
  static List<string> NormalizeChecklistDependencyIds(IEnumerable<string> values) {
    var seen = new HashSet<string>(StringComparer.Ordinal);
    var normalized = new List<string>();
    foreach (var raw in values ?? Enumerable.Empty<string>()) {
      var value = PersistenceTextSafety.Sanitize((raw ?? "").Trim(), preserveLineBreaks: false);
      if (string.IsNullOrWhiteSpace(value) || seen.Contains(value)) continue;
      seen.Add(value);
      normalized.Add(value);
    }
    return normalized;
  }

  /// <summary>
  /// Tag strings split only on commas. Unlike dependencies, a non-array, non-string value yields no
  /// tags at all.
  /// </summary>
  static List<string> NormalizeChecklistItemTags(JsonElement value) {
    if (value.ValueKind == JsonValueKind.Array) return NormalizeChecklistItemTags(value.EnumerateArray().Select(ElementStringForTokens));
    if (value.ValueKind == JsonValueKind.String) return NormalizeChecklistItemTags((value.GetString() ?? "").Split(','));
    return new List<string>();
  }

  static List<string> NormalizeChecklistItemTags(IEnumerable<string> values) {
    var seen = new HashSet<string>(StringComparer.Ordinal);
    var normalized = new List<string>();
    foreach (var raw in values ?? Enumerable.Empty<string>()) {
      // One leading run of '#' is removed, each run of whitespace becomes '-', and the value is
      // lowercased. For example, "#Front End" becomes "front-end". Duplicates are checked after
      // lowercasing, so "#UI" and "ui" collapse into one tag.
      var value = PersistenceTextSafety.Sanitize((raw ?? "").Trim(), preserveLineBreaks: false).TrimStart('#');
      value = Regex.Replace(value, @"\s+", "-").ToLowerInvariant();
      if (string.IsNullOrWhiteSpace(value) || seen.Contains(value)) continue;
      seen.Add(value);
      normalized.Add(value);
    }
    return normalized;
  }

  /// <summary>
  /// A string is returned without its JSON quotes, and null or undefined becomes "". Any other kind
  /// returns its raw JSON text: true gives "true", and an object gives its full JSON.
  /// </summary>
  static string ElementStringForTokens(JsonElement value) {
    if (value.ValueKind == JsonValueKind.String) return value.GetString() ?? "";
    if (value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.Undefined) return "";
    return value.GetRawText();
  }
}
}
