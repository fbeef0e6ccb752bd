/*
 * Builds the text messages Task Center sends to agent terminals and picks which agent should
 * receive them. BuildTaskPromptTemplateVariables turns a task list into a ${name} dictionary.
 * BuildTaskIssuePrompt and BuildTaskLoopPrompt then either render a template against that
 * dictionary or assemble fixed sections from it. The result is wrapped in
 * BuildInitializationPrompt and the "[FROM TASK_CENTER]" prefix. Delivery targets are resolved
 * head first, then emergency, by matching names against a JSON snapshot of live agents. The static
 * provider fields are shared state that is read on every build, so a null provider turns into
 * placeholder text instead of a URL.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace Kebab.DalnoLor;

// Task Center prompt helpers.
internal static class TaskCenterPrompts
{
  // ===== skill URL providers =====
  public static System.Func<string> KebabSkillsUrlProvider;
  /// <summary>
  /// Both providers are invoked on every prompt build, not cached. A null provider or blank result
  /// becomes "- unavailable" in the variables and drops out of skillsUrlsBlock. The prompt builders
  /// instead pass it as an empty URL, which shows as "(missing Kebab skills URL)".
  /// </summary>
  public static System.Func<string> TaskCenterSkillsUrlProvider;

  /// <summary>
  /// PrefixTaskCenterMessage tests for this exact text with an ordinal comparison, so changing it
  /// also changes what counts as an already-prefixed message.
  /// </summary>
  public const string TaskCenterMessagePrefix = "[FROM TASK_CENTER]";

  // Default prompt templates, rendered through RenderPromptTemplate with
  // ${...} placeholder substitution.
  //
  //   DefaultIssuePromptTemplate      <- first task assignment
  //   DefaultJobKeepingPromptTemplate <- running-task follow-up
  public const string DefaultIssuePromptTemplate = @"Task Center assignment: ${taskName}.
Current task status: ${taskStatus}.
Checklist remaining items (${remainingChecklistCount}).
${remainingChecklist}

${taskBriefBlock}

Whiteboard:
${whiteboard}

Dos and Don'ts:
${dosAndDonts}

Forget about Task Center? Read ${taskCenterSkillsUrl}.
Need operate terminal? Kebab skills directory: ${kebabSkillsUrl}

While working, keep Task Center updated: use `running` when the task is active, `finished` with evidence when done, or `stuck` with the real blocker only when an Advisor is configured.";

  /// <summary>
  /// Like the issue template, this default contains both "${" and a recognised heading, so
  /// IsTemplateOwnedPromptBody treats it as owning the whole message. It is rendered as-is, with no
  /// scaffolding sections added around it.
  /// </summary>
  public const string DefaultJobKeepingPromptTemplate = @"Task Center follow-up: ${taskName}.
Message: ${jobKeepingMessage}

Current task status: ${taskStatus}.
Checklist remaining items (${remainingChecklistCount}):
${remainingChecklist}

Dos and Don'ts:
${dosAndDonts}

Forget about Task Center? Read ${taskCenterSkillsUrl}.
Kebab skills directory: ${kebabSkillsUrl}

Continue the remaining checklist work, and update Task Center when you have progress, finished, or truly stuck with an Advisor configured.";

  /// <summary>
  /// Matches ${name} only when the name starts with a letter or underscore; text such as ${1x} or
  /// ${a-b} does not match and passes through untouched. Group 1 is the lookup key, and the
  /// dictionary built by BuildTaskPromptTemplateVariables is case-sensitive, so ${TaskName} stays
  /// literal.
  /// </summary>
  private static readonly Regex TemplateVarRe =
      new Regex(@"\$\{([A-Za-z_][A-Za-z0-9_]*)\}", RegexOptions.Compiled);

  // ===== delivery delegate =====
  public static AgentDeliveryDelegate AgentDeliveryHandler;

  /// <summary>
  /// String fields and Extra start out empty rather than null, so a result built without setting
  /// them still reads as empty text and an empty map.
  /// </summary>
  public sealed class DeliveryResult
  {
    public bool Success;
    public string Verdict = "";
    public string Reason = "";
    public string Debug = "";
    public System.Collections.Generic.Dictionary<string, object> Extra = new();
  }

  public delegate DeliveryResult AgentDeliveryDelegate(string agentName, string terminalId, string message,
      string senderName, string reason, string sourceFunction, bool requireCompletedBeforeQueue);

  // ---------------------------------------------------------------------------
  // Template rendering
  // ---------------------------------------------------------------------------

  /// <summary>
  /// Render a ${var} template against the supplied dictionary, leaving unknown
  /// placeholders literal and trimming leading/trailing whitespace.
  /// IEnumerable values join with newlines; all other values ToString().
  /// </summary>
  public static string RenderPromptTemplate(string template,
      System.Collections.Generic.Dictionary<string, object> variables)
  {
    string safeTemplate = template ?? "";
    // A null or empty template returns empty without running the regex; a whitespace-only template
    // goes through and trims to empty.
    if (string.IsNullOrEmpty(safeTemplate)) return "";
    // Null variables act as an empty dictionary, so every placeholder in the template stays
    // literal.
    var safeVars = variables ?? new System.Collections.Generic.Dictionary<string, object>();
    string rendered = TemplateVarRe.Replace(safeTemplate, m =>
    {
      // For the match "${taskName}" this is "taskName", the text between the braces.
      string key = m.Groups[1].Value;
      if (!safeVars.TryGetValue(key, out var value))
        return m.Value; // leave unknown placeholder as-is
      // A key that is present with a null value renders as empty text, whereas a missing key keeps
      // its placeholder.
      return NormalizeTemplateValue(value);
    });
    // Trimming happens after substitution, so edge whitespace coming from a value is removed too:
    // "${a}" with a = "  x " renders "x".
    return rendered.Trim();
  }

  /// <summary>
  /// The order of checks matters: strings are handled before IEnumerable because a string would
  /// otherwise enumerate into characters. Collections flatten recursively into one line per
  /// element, so new object[] {"a", null, 3} renders "a\n\n3".
  /// </summary>
  private static string NormalizeTemplateValue(object value)
  {
    if (value == null) return "";
    if (value is string s) return s;
    if (value is bool b) return b ? "true" : "false";
    // Numbers use the default ToString, which follows the current culture, so a double such as 1.5
    // can render with a comma on some systems.
    if (value is int or long or double or float or decimal) return value.ToString();
    if (value is System.Collections.IEnumerable enumerable && value is not string)
    {
      var parts = new System.Collections.Generic.List<string>();
      foreach (var item in enumerable)
        parts.Add(NormalizeTemplateValue(item));
      return string.Join("\n", parts);
    }
    // Any other object uses its own ToString, and a null result becomes empty.
    return value.ToString() ?? "";
  }

  /// <summary>
  /// A null, empty or whitespace-only setting falls back to the trimmed default, so clearing a
  /// custom template brings back the built-in one.
  /// </summary>
  public static string NormalizeTemplateSetting(string value, string fallback)
  {
    string provided = (value ?? "").Trim();
    if (!string.IsNullOrEmpty(provided)) return provided;
    return (fallback ?? "").Trim();
  }

  // A prompt body that uses ${...} placeholders or carries its own heading owns
  // the whole message; no built-in scaffolding is appended to it.
  public static bool IsTemplateOwnedPromptBody(string template)
  {
    string t = (template ?? "").Trim();
    if (string.IsNullOrEmpty(t)) return false;
    // Any "${" counts, even one that the placeholder regex would not match.
    if (t.Contains("${")) return true;
    // The heading check ignores case. Plain text such as "Check the logs" returns false and ends
    // up appended as instructions under the scaffolded sections.
    return Regex.IsMatch(t, @"Task Center assignment:|Task Center follow-up:|Group-chat """, RegexOptions.IgnoreCase);
  }

  /// <summary>
  /// Same fallback rule as NormalizeTemplateSetting, used for prompt blocks whose fallback is a
  /// marker like "- none".
  /// </summary>
  public static string NormalizeOptionalBlock(string value, string fallback)
  {
    string provided = (value ?? "").Trim();
    if (!string.IsNullOrEmpty(provided)) return provided;
    return (fallback ?? "").Trim();
  }

  public static string PrefixTaskCenterMessage(string value)
  {
    string body = (value ?? "").Trim();
    // A blank body yields the prefix alone. A body that already starts with the prefix is returned
    // trimmed but otherwise unchanged, so wrapping twice adds nothing.
    if (string.IsNullOrEmpty(body)) return TaskCenterMessagePrefix;
    if (body.StartsWith(TaskCenterMessagePrefix, System.StringComparison.Ordinal)) return body;
    // For example, "hi" becomes "[FROM TASK_CENTER]\n\nhi".
    return TaskCenterMessagePrefix + "\n\n" + body;
  }

  /// <summary>
  /// Only items whose Status is exactly "open" are listed, and dependencies are resolved against
  /// the full list so that finished predecessors count. With A open and B open depending on A, the
  /// output is "1. A", a blank line, "Blocked until predecessors are done:" and "- B (waiting for:
  /// A)".
  /// </summary>
  public static string BuildRemainingChecklistContent(System.Collections.Generic.List<TaskCenterPlugin.Item> items)
  {
    var open = (items ?? new System.Collections.Generic.List<TaskCenterPlugin.Item>())
        .Where(i => i.Status == "open")
        .ToList();
    // No open items gives "- none", and the ready/blocked split is skipped entirely.
    if (open.Count == 0) return "- none";
    // An item is ready when none of its resolvable dependencies is outside "done"; ready items are
    // numbered from 1 in list order.
    var ready = open.Where(i => GetChecklistDependencyStatus(i, items).waitingOn.Count == 0).ToList();
    var blocked = open.Where(i => GetChecklistDependencyStatus(i, items).waitingOn.Count > 0).ToList();
    var lines = new System.Collections.Generic.List<string>();
    if (ready.Count > 0)
    {
      for (int i = 0; i < ready.Count; i++)
        lines.Add($"{i + 1}. {SummarizeChecklistItemForPrompt(ready[i])}");
    }
    else
    {
      // When every open item is blocked, this marker stands in for the numbered list so the
      // section still says that nothing can be started.
      lines.Add("- none currently actionable");
    }
    if (blocked.Count > 0)
    {
      // The empty entry becomes a blank line once the lines are joined with newlines.
      lines.Add("");
      lines.Add("Blocked until predecessors are done:");
      foreach (var item in blocked)
      {
        var (_, waitingOn) = GetChecklistDependencyStatus(item, items);
        string waitingLabel = string.Join(", ", waitingOn.Select(GetChecklistItemDisplayName));
        lines.Add($"- {SummarizeChecklistItemForPrompt(item)} (waiting for: {waitingLabel})");
      }
    }
    return string.Join("\n", lines);
  }

  private static (System.Collections.Generic.List<TaskCenterPlugin.Item> dependencies, System.Collections.Generic.List<TaskCenterPlugin.Item> waitingOn)
      GetChecklistDependencyStatus(TaskCenterPlugin.Item item, System.Collections.Generic.List<TaskCenterPlugin.Item> items)
  {
    // Entries that are null or have blank ids are excluded, and duplicate ids keep the first entry
    // seen, compared ordinally.
    var byId = (items ?? new System.Collections.Generic.List<TaskCenterPlugin.Item>())
        .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.Id))
        .GroupBy(entry => entry.Id, System.StringComparer.Ordinal)
        .ToDictionary(group => group.Key, group => group.First(), System.StringComparer.Ordinal);
    // Dependency ids missing from the list are dropped, so a dangling reference never blocks an
    // item.
    var dependencies = NormalizeChecklistDependencyIds(item?.DependsOn)
        .Where(id => byId.ContainsKey(id))
        .Select(id => byId[id])
        .ToList();
    // Any status other than exactly "done", including "open", keeps the dependency in the waiting
    // list.
    var waitingOn = dependencies.Where(dependency => dependency.Status != "done").ToList();
    return (dependencies, waitingOn);
  }

  private static string SummarizeChecklistItemForPrompt(TaskCenterPlugin.Item item)
  {
    string name = GetChecklistItemDisplayName(item);
    string body = (item?.Text ?? "").Trim();
    // When both the name and the text are present and differ, the display is "name - text", for
    // example "Build - Run make". Otherwise it is whichever one is non-blank, with the name
    // preferred. The name is compared after whitespace collapsing and the text only after
    // trimming.
    string display = !string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(body) && name != body
        ? name + " - " + body
        : !string.IsNullOrWhiteSpace(name) ? name : body;
    // A reject note is added in parentheses and cut to 120 characters by SummarizePromptText.
    string noteSuffix = string.IsNullOrEmpty(item?.RejectNote) ? "" : " (note: " + SummarizePromptText(item.RejectNote, 120) + ")";
    return display + noteSuffix;
  }

  private static string GetChecklistItemDisplayName(TaskCenterPlugin.Item item)
  {
    string name = NormalizeChecklistItemName(item?.Name);
    if (!string.IsNullOrWhiteSpace(name)) return name;
    // A blank name falls back to the item's trimmed text, so items without names still show up in
    // "waiting for" labels.
    return (item?.Text ?? "").Trim();
  }

  private static string NormalizeChecklistItemName(string value)
  {
    // Every kind of line break becomes a space, and then whitespace runs collapse to a single
    // space, so "Fix\r\n  tests" becomes "Fix tests".
    string raw = (value ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Trim();
    return Regex.Replace(raw, @"\s+", " ").Trim();
  }

  private static System.Collections.Generic.List<string> NormalizeChecklistDependencyIds(
      System.Collections.Generic.IEnumerable<string> values)
  {
    var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
    var result = new System.Collections.Generic.List<string>();
    // Trims each id, skips blank ones and ordinal duplicates, and keeps first-seen order: [" a",
    // "a", "", "b"] becomes ["a", "b"].
    foreach (string raw in values ?? System.Linq.Enumerable.Empty<string>())
    {
      string id = (raw ?? "").Trim();
      if (string.IsNullOrWhiteSpace(id) || seen.Contains(id)) continue;
      seen.Add(id);
      result.Add(id);
    }
    return result;
  }

  private static string SummarizePromptText(string value, int max)
  {
    string text = (value ?? "").Trim();
    // Length counts UTF-16 code units, and the ellipsis is added after the cut: 130 characters
    // with max 120 give the first 120 plus "…", 121 characters in all.
    return text.Length <= max ? text : text.Substring(0, max) + "…";
  }

  public static string BuildWhiteboardContentBlock(System.Collections.Generic.List<TaskCenterPlugin.WhiteboardLine> lines)
  {
    var kept = (lines ?? new System.Collections.Generic.List<TaskCenterPlugin.WhiteboardLine>()).Where(l => l != null).ToList();
    if (kept.Count == 0) return "- empty";
    // Null lines are skipped, and a null Content prints as "no content". An empty or all-null list
    // gives "- empty".
    return string.Join("\n", kept.Select(l => "- " + l.LineId + ": " + (l.Content ?? "no content")));
  }

  public static string BuildDosAndDontsContentBlock(System.Collections.Generic.List<TaskCenterPlugin.DoEntry> entries)
  {
    var kept = (entries ?? new System.Collections.Generic.List<TaskCenterPlugin.DoEntry>()).Where(e => e != null).ToList();
    if (kept.Count == 0) return "- empty";
    // Only a Kind of exactly "dont" prints "Don't"; any other value, including null, prints "Do".
    return string.Join("\n", kept.Select(e => "- " + (e.Kind == "dont" ? "Don't" : "Do") + ": " + e.Text));
  }

  /// <summary>
  /// Assemble the ${var} dictionary for rendering a task's prompt template
  /// (normalized values plus convenience aliases).
  /// </summary>
  public static System.Collections.Generic.Dictionary<string, object> BuildTaskPromptTemplateVariables(
      string listName, string taskStatus, string issueMessage, string jobKeepingMessage,
      System.Collections.Generic.List<TaskCenterPlugin.Item> items,
      System.Collections.Generic.List<TaskCenterPlugin.WhiteboardLine> whiteboardLines,
      System.Collections.Generic.List<TaskCenterPlugin.DoEntry> dosAndDonts,
      string targetAgentName, string headAgentName, string emergencyAgentName,
      string doNotCallBeforeAt, int loopIntervalSeconds)
  {
    // Blank names become "Unnamed task"; otherwise the name is trimmed.
    string taskName = string.IsNullOrEmpty((listName ?? "").Trim()) ? "Unnamed task" : listName.Trim();
    string safeTaskStatus = NormalizeStatus(taskStatus);
    string rawTaskBrief = (issueMessage ?? "").Trim();
    string rawJobKeeping = NormalizeOptionalBlock(jobKeepingMessage, "- none");
    string kebabSkillsUrl = NormalizeOptionalBlock(KebabSkillsUrlProvider?.Invoke(), "- unavailable");
    string taskCenterSkillsUrl = NormalizeOptionalBlock(TaskCenterSkillsUrlProvider?.Invoke(), "- unavailable");
    // Built from the already-normalized URLs, so the "- unavailable" marker is filtered out. When
    // neither provider returns a URL the block is empty, and the scaffolded prompts then drop it.
    string pluginSkillsUrlsBlock = string.Join("\n",
        new[] { 
          !string.IsNullOrEmpty(kebabSkillsUrl) && kebabSkillsUrl != "- unavailable" ? "Kebab skills directory: " + kebabSkillsUrl : "",
          !string.IsNullOrEmpty(taskCenterSkillsUrl) && taskCenterSkillsUrl != "- unavailable" ? "Task Center skills: " + taskCenterSkillsUrl : "",
        }.Where(v => !string.IsNullOrEmpty(v)));
    string taskBrief = NormalizeOptionalBlock(rawTaskBrief, "- none");
    string remainingChecklist = BuildRemainingChecklistContent(items);
    string whiteboard = BuildWhiteboardContentBlock(whiteboardLines);
    string dosAndDontsText = BuildDosAndDontsContentBlock(dosAndDonts);
    string targetAgent = NormalizeOptionalBlock(targetAgentName, "- unassigned");
    // A blank head falls back to the target agent. If both are blank the value is "- unassigned".
    string head = NormalizeOptionalBlock(string.IsNullOrEmpty((headAgentName ?? "").Trim()) ? targetAgentName : headAgentName, "- unassigned");
    string emergency = NormalizeOptionalBlock(emergencyAgentName, "- none");
    // Whatever TaskCenterHelpers.NormalizeOptionalTimestamp returns is trimmed, and a blank result
    // becomes "- none".
    string nextAvailableAt = NormalizeOptionalBlock(TaskCenterHelpers.NormalizeOptionalTimestamp(doNotCallBeforeAt), "- none");
    // Counts every open item, blocked ones included, so one ready item plus one blocked item gives
    // 2 even though only one numbered line appears.
    int remainingChecklistCount = (items ?? new System.Collections.Generic.List<TaskCenterPlugin.Item>()).Count(i => i.Status == "open");
    // Zero or negative intervals become 30.
    int loopInterval = loopIntervalSeconds > 0 ? loopIntervalSeconds : 30;

    // Several keys carry the same value under different names (taskBriefBlock and
    // latestTaskBriefBlock, whiteboard and resourcesPad, kebabSkillsUrl and terminalmanSkillsUrl),
    // so templates using either name render the same. taskBrief stays raw and can be empty, while
    // taskBriefBlock falls back to "- none".
    return new System.Collections.Generic.Dictionary<string, object>
    {
      ["taskName"] = taskName,
      ["taskStatus"] = safeTaskStatus,
      ["taskBrief"] = rawTaskBrief,
      ["taskAssignmentLine"] = "Task Center assignment: " + taskName + ".",
      ["taskFollowUpLine"] = "Task Center follow-up: " + taskName + ".",
      ["taskBriefBlock"] = taskBrief,
      ["latestTaskBriefBlock"] = taskBrief,
      ["taskStatusLine"] = "Current task status: " + safeTaskStatus + ".",
      ["remainingChecklist"] = remainingChecklist,
      ["remainingChecklistCount"] = remainingChecklistCount,
      ["jobKeepingMessage"] = rawJobKeeping,
      ["whiteboard"] = whiteboard,
      ["dosAndDonts"] = dosAndDontsText,
      ["resourcesPad"] = whiteboard,
      ["targetAgentName"] = targetAgent,
      ["headAgentName"] = head,
      ["emergencyAgentName"] = emergency,
      ["advisorAgentName"] = "- none",
      ["doNotCallBeforeAt"] = nextAvailableAt,
      ["loopIntervalSeconds"] = loopInterval,
      ["kebabSkillsUrl"] = kebabSkillsUrl,
      ["terminalmanSkillsUrl"] = kebabSkillsUrl,
      ["terminalOperatingSkillsUrl"] = "- unavailable",
      ["taskCenterSkillsUrl"] = taskCenterSkillsUrl,
      ["pluginSkillsUrls"] = "- none",
      ["skillsUrlsBlock"] = (string.IsNullOrEmpty(pluginSkillsUrlsBlock) ? "" : pluginSkillsUrlsBlock),
      ["statusUpdateRule"] = "While working, keep Task Center updated: use `running` when the task is active, `finished` with evidence when done, or `stuck` with the real blocker only when an Advisor is configured.",
      ["followUpRule"] = "Rephrase the task to yourself, continue the remaining checklist work, and update Task Center when you are finished or truly stuck with an Advisor configured.",
    };
  }

  private static string NormalizeStatus(string raw)
  {
    // Trims and lower-cases, then maps synonyms: " Working " becomes "running", and "stop",
    // "stopped" or "pause" become "paused". Anything unrecognised, including blank, becomes
    // "justborn".
    string normalized = (raw ?? "").Trim().ToLowerInvariant();
    if (normalized == "idle") return "justborn";
    if (normalized == "stop" || normalized == "stopped" || normalized == "pause") return "paused";
    if (normalized == "working") return "running";
    var valid = new System.Collections.Generic.HashSet<string> { "justborn", "paused", "running", "finished", "stuck" };
    return valid.Contains(normalized) ? normalized : "justborn";
  }

  /// <summary>
  /// Build the terminal initialization prompt.
  /// </summary>
  public static string BuildInitializationPrompt(string agentName, string terminalId, string kebabSkillsUrl,
      string apiToken, string customPrompt, string extraPrompt)
  {
    string registeredName = string.IsNullOrEmpty((agentName ?? "").Trim()) ? "unknown-agent" : agentName.Trim();
    // A blank terminal ID gives an empty line, which the final join filters out.
    string identityLine = string.IsNullOrEmpty((terminalId ?? "").Trim()) ? "" :
        "Your terminal ID is: " + terminalId.Trim() + ". Remember this — Kebab uses it to authenticate your API calls.";
    string skillsUrl = (kebabSkillsUrl ?? "").Trim();
    string skillsUrlLine = "Your Kebab skills URL is: " + (string.IsNullOrEmpty(skillsUrl) ? "(missing Kebab skills URL)" : skillsUrl) + ".";
    string resolvedApiToken = (apiToken ?? "").Trim();
    // With no explicit token, the value after "token=" in the skills URL is used instead.
    if (string.IsNullOrEmpty(resolvedApiToken))
        resolvedApiToken = ExtractApiToken(skillsUrl);
    string apiTokenLine = string.IsNullOrEmpty(resolvedApiToken) ? "Your Kebab API token is: (missing Kebab API token)." :
        "Your Kebab API token is: " + resolvedApiToken + ".";
    string sendChannelLine = "Some AI routes require both your exact senderName and the Kebab API token: the token authenticates Kebab access, while senderName is the agent-identity check.";
    const string baseInstruction = "These skills are important because they define the shared operating surface, safety rules, communication methods, and plugin workflows for this terminal.";
    const string persistInstruction = "Keep the Kebab skills in working memory for this session and revisit them whenever you are unsure or the workflow shifts.";
    string customInstruction = (customPrompt ?? "").Trim();
    string extraInstruction = (extraPrompt ?? "").Trim();

    var parts = new System.Collections.Generic.List<string>
    {
        "You are the Kebab agent named \"" + registeredName + "\".",
        identityLine,
        "Your AI senderName is: \"" + registeredName + "\". Use this exact value on AI routes that require `senderName`.",
        apiTokenLine,
        skillsUrlLine,
        sendChannelLine,
        baseInstruction,
        persistInstruction,
        customInstruction,
        extraInstruction,
    };
    // Parts are separated by blank lines and empty ones are dropped, so blank custom or extra
    // prompts leave no gaps.
    return string.Join("\n\n", parts.Where(p => !string.IsNullOrEmpty(p)));
  }

  private static string ExtractApiToken(string skillsUrl)
  {
    if (string.IsNullOrEmpty(skillsUrl)) return "";
    try
    {
      // Takes the text after the first "token=" up to the next "&" or the end of the string, with
      // no URL decoding: "...?token=abc&x=1" gives "abc".
      int idx = skillsUrl.IndexOf("token=", System.StringComparison.Ordinal);
      if (idx < 0) return "";
      string rest = skillsUrl.Substring(idx + 6);
      int ampIdx = rest.IndexOf('&');
      return ampIdx >= 0 ? rest.Substring(0, ampIdx) : rest;
    }
    catch { return ""; }
  }

  /// <summary>
  /// Build the Standard Task mode issue prompt.
  /// </summary>
  public static string BuildTaskIssuePrompt(string agentName, string terminalId,
      TaskCenterPlugin.TaskList list, string issueMessage, string issuePromptInstructions)
  {
    // The addressed agent becomes targetAgentName and the issue message becomes the brief, while
    // every other value comes from the task list.
    var vars = BuildTaskPromptTemplateVariables(
        list.Name, list.Status, issueMessage, list.JobKeepingMessage, list.Items, list.WhiteboardLines, list.DosAndDonts,
        agentName, list.HeadAgentName, list.EmergencyAgentName, list.DoNotCallBeforeAt, list.LoopIntervalSeconds);
    // A blank setting selects the default issue template, which counts as template-owned and is
    // therefore rendered whole.
    string instructions = NormalizeTemplateSetting(issuePromptInstructions, DefaultIssuePromptTemplate);
    string issuePrompt;
    // Only custom text that has neither "${" nor a recognised heading reaches the else branch.
    // That text is then added under its own heading after the fixed sections and before the status
    // rule.
    if (IsTemplateOwnedPromptBody(instructions))
    {
      // Template owns the body; no built-in scaffolding leaks into the message.
      issuePrompt = RenderPromptTemplate(instructions, vars);
    }
    else
    {
      var parts = new System.Collections.Generic.List<string>
      {
          (string)vars["taskAssignmentLine"],
          "Task brief:\n" + vars["taskBriefBlock"],
          "Current task status: " + vars["taskStatus"] + ".",
          "Checklist remaining items:\n" + vars["remainingChecklist"],
          "Task whiteboard:\n" + vars["whiteboard"],
          "Task dos and don'ts:\n" + vars["dosAndDonts"],
          (string)vars["skillsUrlsBlock"],
      };
      if (!string.IsNullOrEmpty(instructions))
        parts.Add("Task-specific issue prompt instructions:\n" + instructions);
      parts.Add((string)vars["statusUpdateRule"]);
      // Empty sections, such as an empty skillsUrlsBlock, are dropped before joining.
      issuePrompt = string.Join("\n\n", parts.Where(p => !string.IsNullOrEmpty(p)));
    }
    // The task prompt becomes the extra part of the initialization prompt, placed after the
    // identity, token and skills lines. Because the apiToken argument is empty, the token always
    // comes from the skills URL, and the whole message gets the Task Center prefix.
    return PrefixTaskCenterMessage(BuildInitializationPrompt(agentName, terminalId,
        KebabSkillsUrlProvider?.Invoke() ?? "",
        "",
        "Use your Kebab skills for this terminal before acting on this Task Center assignment. Do not guess routes or workflows.",
        issuePrompt));
  }

  /// <summary>
  /// Build the Standard Task-loop prompt for running-task auto-follow-up.
  /// </summary>
  public static string BuildTaskLoopPrompt(string agentName, string terminalId,
      TaskCenterPlugin.TaskList list, string autoMessageInstructions)
  {
    // An empty issue message is passed in, so latestTaskBriefBlock is always "- none" in follow-up
    // prompts.
    var vars = BuildTaskPromptTemplateVariables(
        list.Name, list.Status, "", list.JobKeepingMessage, list.Items, list.WhiteboardLines, list.DosAndDonts,
        agentName, list.HeadAgentName, list.EmergencyAgentName, list.DoNotCallBeforeAt, list.LoopIntervalSeconds);
    // A blank setting selects DefaultJobKeepingPromptTemplate, which is rendered whole. Plain
    // custom text goes into the else branch under "Automatic message instructions".
    string instructions = NormalizeTemplateSetting(autoMessageInstructions, DefaultJobKeepingPromptTemplate);
    string loopPrompt;
    if (IsTemplateOwnedPromptBody(instructions))
    {
      // Template owns the body; no built-in scaffolding leaks into the message.
      loopPrompt = RenderPromptTemplate(instructions, vars);
    }
    else
    {
      var parts = new System.Collections.Generic.List<string>
      {
          (string)vars["taskFollowUpLine"],
          "Message:\n" + vars["jobKeepingMessage"],
          "Latest task brief:\n" + vars["latestTaskBriefBlock"],
          "Checklist remaining items:\n" + vars["remainingChecklist"],
          "Task whiteboard:\n" + vars["whiteboard"],
          "Task dos and don'ts:\n" + vars["dosAndDonts"],
          (string)vars["skillsUrlsBlock"],
      };
      if (!string.IsNullOrEmpty(instructions))
        parts.Add("Automatic message instructions:\n" + instructions);
      parts.Add((string)vars["followUpRule"]);
      loopPrompt = string.Join("\n\n", parts.Where(p => !string.IsNullOrEmpty(p)));
    }
    // Same wrapping as the issue prompt, but with follow-up wording as the custom instruction.
    return PrefixTaskCenterMessage(BuildInitializationPrompt(agentName, terminalId,
        KebabSkillsUrlProvider?.Invoke() ?? "",
        "",
        "Task Center running-task follow-up. Use your Kebab skills for this terminal, continue the assigned work, and finish the task or report the real blocker.",
        loopPrompt));
  }

  /// <summary>
  /// Compute the ordered list of task-delivery candidates (head → emergency).
  /// Empty list = no candidate resolvable.
  /// </summary>
  public static System.Collections.Generic.List<PreviewCandidate> BuildTaskDeliveryCandidates(
      TaskCenterPlugin.TaskList list, string preferredAgentName, bool emergencyOnBrokenHead = false)
  {
    // A null snapshot is captured lazily, and only if at least one target name is non-blank.
    return BuildTaskDeliveryCandidates(list, preferredAgentName, null, emergencyOnBrokenHead);
  }

  public static System.Collections.Generic.List<PreviewCandidate> BuildTaskDeliveryCandidates(
      TaskCenterPlugin.TaskList list, string preferredAgentName,
      System.Collections.Generic.List<System.Text.Json.JsonElement> agentsSnapshot,
      bool emergencyOnBrokenHead = false)
  {
    string head = (preferredAgentName ?? "").Trim();
    if (string.IsNullOrEmpty(head)) head = (list.HeadAgentName ?? "").Trim();
    // The head name is chosen in order from the preferred name, then HeadAgentName, then
    // AssignedAgentName.
    if (string.IsNullOrEmpty(head)) head = (list.AssignedAgentName ?? "").Trim();
    string emergency = (list.EmergencyAgentName ?? "").Trim();
    // Emergency-only mode needs the flag, non-blank head and emergency names, and an emergency
    // different from the head. With head "a", emergency "b" and the flag set, the result is just
    // "b" with role emergency; if the two names are equal, the flag has no effect.
    bool activeOnlyEmergency = emergencyOnBrokenHead && !string.IsNullOrEmpty(emergency) &&
        !string.IsNullOrEmpty(head) && !string.Equals(emergency, head, System.StringComparison.Ordinal);

    var candidates = new System.Collections.Generic.List<PreviewCandidate>();
    var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
    foreach (var target in activeOnlyEmergency ? new[] { emergency } : new[] { head, emergency })
    {
      // Blank names are skipped, and a name equal to the head is listed once with role "head".
      if (string.IsNullOrEmpty(target) || !seen.Add(target)) continue;
      // The snapshot is captured at most once per call, and only when a name actually needs to be
      // looked up.
      agentsSnapshot ??= CaptureAgentsSnapshot();
      var (known, terminalId) = LookupAgent(target, agentsSnapshot);
      candidates.Add(new PreviewCandidate
      {
        AgentName = target,
        Role = (target == emergency && target != head) ? "emergency" : "head",
        AgentKnown = known,
        TerminalId = terminalId,
      });
    }
    // Unknown agents are still returned, with AgentKnown false and an empty TerminalId. The list
    // is empty only when no name is set.
    return candidates;
  }

  public sealed class PreviewCandidate
  {
    public string AgentName;
    public string Role;
    public bool AgentKnown;
    public string TerminalId;
  }

  /// <summary>
  /// The first known candidate (head → emergency): throws if no target name
  /// resolves, or none of the resolved ones is known.
  /// </summary>
  public static PreviewCandidate ResolvePreviewTaskCandidate(TaskCenterPlugin.TaskList list, string preferredAgentName)
  {
    return ResolvePreviewTaskCandidate(list, preferredAgentName, null);
  }

  public static PreviewCandidate ResolvePreviewTaskCandidate(TaskCenterPlugin.TaskList list, string preferredAgentName,
      System.Collections.Generic.List<System.Text.Json.JsonElement> agentsSnapshot)
  {
    string head = (preferredAgentName ?? "").Trim();
    // Unlike BuildTaskDeliveryCandidates, this has no AssignedAgentName fallback and no
    // emergency-only mode.
    if (string.IsNullOrEmpty(head)) head = (list.HeadAgentName ?? "").Trim();
    string emergency = (list.EmergencyAgentName ?? "").Trim();

    var candidates = new System.Collections.Generic.List<PreviewCandidate>();
    var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
    foreach (string target in new[] { head, emergency })
    {
      if (string.IsNullOrEmpty(target) || !seen.Add(target)) continue;
      agentsSnapshot ??= CaptureAgentsSnapshot();
      var (known, terminalId) = LookupAgent(target, agentsSnapshot);
      candidates.Add(new PreviewCandidate
      {
        AgentName = target,
        Role = (target == emergency && target != head) ? "emergency" : "head",
        AgentKnown = known,
        TerminalId = terminalId,
      });
    }
    if (candidates.Count == 0)
      throw new System.Exception("headAgentName or emergencyAgentName is required");
    // Returns the first known candidate in head-then-emergency order: an unknown head with a known
    // emergency yields the emergency. When neither is known, the error names the first candidate.
    var chosen = candidates.FirstOrDefault(c => c.AgentKnown);
    if (chosen == null)
      throw new System.Exception("unknown agent: " + candidates[0].AgentName);
    return chosen;
  }

  /// <summary>
  /// Look up a Kebab terminal by name in the current agents snapshot.
  /// Returns (known, terminalId).
  /// </summary>
  public static (bool known, string terminalId) LookupAgentPublic(string name)
  {
    // Captures a fresh snapshot on every call. Use the overload that takes a snapshot to check
    // several names against a single capture.
    return LookupAgent(name, CaptureAgentsSnapshot());
  }

  public static (bool known, string terminalId) LookupAgentPublic(string name,
      System.Collections.Generic.List<System.Text.Json.JsonElement> agentsSnapshot)
  {
    return LookupAgent(name, agentsSnapshot);
  }

  /// <summary>
  /// Snapshot of the live Kebab agent set that LookupAgent resolves assignees against: the task
  /// loop's agents (TaskCenterPlugin.AiTerminalsProvider), else AgentRuntime.TerminalSnapshots().
  /// </summary>
  public static System.Collections.Generic.List<System.Text.Json.JsonElement> CaptureAgentsSnapshot()
  {
    // Falls back to AgentRuntime.TerminalSnapshots() when the provider is null or returns null.
    return TaskCenterPlugin.AiTerminalsProvider?.Invoke() ?? AgentRuntime.TerminalSnapshots();
  }

  private static (bool known, string terminalId) LookupAgent(string name,
      System.Collections.Generic.List<System.Text.Json.JsonElement> agents)
  {
    foreach (var entry in agents)
    {
      // Non-object entries and entries without a string "name" are skipped. Names are compared
      // ordinally, and the first match wins.
      if (entry.ValueKind == System.Text.Json.JsonValueKind.Object &&
          entry.TryGetProperty("name", out var nameEl) &&
          nameEl.ValueKind == System.Text.Json.JsonValueKind.String &&
          string.Equals(nameEl.GetString(), name, System.StringComparison.Ordinal))
      {
        string id = "";
        if (entry.TryGetProperty("id", out var idEl) && idEl.ValueKind == System.Text.Json.JsonValueKind.String)
          id = idEl.GetString() ?? "";
        return (true, id);
      }
    }
    return (false, "");
  }
}
