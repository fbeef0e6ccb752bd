/*
 * Handles the chat side of the agent composer: it records SDK and terminal delivery attempts in
 * the agent send log, keeps one numbered message thread per agent inside the loaded Config, and
 * serves those threads as a Markdown download or as JSON payloads. Outgoing text is built by
 * filling the configured message template with sender, reason, skills, attachments and API URLs,
 * all derived from the one skills directory URL. Request bodies are read into attachment lists,
 * and inline base64 content is decoded and cached on disk so later steps can refer to it by path.
 * Chat state lives only in the Config object passed around, so changes made here reach other code
 * only through that instance.
 */
using System.Text;
using System.Text.Json;
using System.Net.Sockets;
using Kebab.Shared.AgentComposer;

namespace Kebab.DalnoLor;

internal static partial class AgentComposerPlugin
{
    private static void LogSdkDelivery(string agentName, string sender, string reason, string message, string mode, bool ai,
        SdkAgentConfig sdk, SdkInvocationResult result, string sourcePlugin, string sourceFunction)
    {
        // Any exception while redacting, hashing or appending is swallowed, so a failed log write
        // never reaches the delivery path that called this.
        try
        {
            // Both the message and the error pass through RedactSensitiveText with the SDK config,
            // and the hash and length below are taken from the redacted text, not the original.
            var redactedText = AgentAdapterContract.RedactSensitiveText(message ?? "", sdk);
            var errText = AgentAdapterContract.RedactSensitiveText(result.Error, sdk);
            // The raw and formatted counts are both UTF-8 byte lengths of the same text, so they
            // always match; for example "héllo" counts as 6, not 5.
            var bytes = System.Text.Encoding.UTF8.GetBytes(redactedText);
            var sha = ComputeSha256Hex(bytes);
            AgentSendStateLogPlugin.AppendAgentSendLog(new
            {
                at = DateTime.UtcNow.ToString("O"),
                sourcePlugin,
                sourceFunction,
                senderName = sender,
                reason,
                agentName,
                targetType = "sdk",
                transportKind = sdk.Kind,
                mode,
                message = redactedText,
                chars = new { raw = bytes.Length, formatted = bytes.Length, sha256 = sha, formattedSha256 = sha },
                ok = result.Ok,
                verdict = result.Verdict,
                deliveryStatus = result.Ok ? "delivered" : "failed",
                vendorStatus = result.VendorStatus,
                error = errText
            });
        }
        catch { }
    }

    private static void LogPtyDelivery(string agentName, string terminalId, string sender, string reason, string message, string mode, bool ai,
        int status, object? beforeTui, object? afterTui, List<object> transportProcedure, string sourcePlugin, string sourceFunction)
    {
        // The whole entry, including the RegisterAndDetectAnomalies call, sits inside the try, so
        // an exception from that call also drops the log entry silently.
        try
        {
            // Unlike the SDK logger, the terminal message is logged and hashed as given, with null
            // treated as an empty string.
            var bytes = System.Text.Encoding.UTF8.GetBytes(message ?? "");
            var sha = ComputeSha256Hex(bytes);
            // Only HTTP status 200 counts as a delivery; every other status, including other 2xx
            // codes, is logged as "fail" and "failed".
            AgentSendStateLogPlugin.AppendAgentSendLog(new
            {
                at = DateTime.UtcNow.ToString("O"),
                sourcePlugin,
                sourceFunction,
                senderName = sender,
                reason,
                agentName,
                terminalId,
                mode,
                message,
                chars = new { raw = bytes.Length, formatted = bytes.Length, sha256 = sha, formattedSha256 = sha },
                beforeTui,
                afterTui,
                transportProcedure,
                commandUsage = RegisterAndDetectAnomalies(terminalId, sender, agentName, message, afterTui),
                delivered = status == 200,
                verdict = status == 200 ? "sent" : "fail",
                deliveryStatus = status == 200 ? "delivered" : "failed",
                status
            });
        }
        catch { }
    }

    /// <summary>
    /// Exporting an agent with no stored thread still answers 200 with a Markdown file that lists
    /// zero messages, and the method always returns true to mark the request handled.
    /// </summary>
    private static bool AgentChatExport(KebabHttp.HTTPCtx ctx, string agentName)
    {
        var cfg = LoadConfig();
        // A missing Chats map is replaced only on this freshly loaded copy, so the lookup below
        // cannot hit null.
        if (cfg.Chats == null)
            cfg.Chats = new(StringComparer.OrdinalIgnoreCase);
        if (!cfg.Chats.TryGetValue(agentName ?? "", out var thread) || thread == null)
            thread = new AgentChatThread { AgentName = agentName ?? "" };
        var md = BuildChatMarkdown(agentName, thread);
        var bytes = Encoding.UTF8.GetBytes(md);
        // The download name joins SafePathSegment of the agent name with a UTC timestamp in
        // yyyyMMdd-HHmmss form, so repeated exports get distinct file names.
        KebabHttp.Bytes(ctx.Response, 200, "text/markdown; charset=utf-8", bytes, new Dictionary<string, string>
        {
            ["Content-Disposition"] = $"attachment; filename=\"agent-chat-{SafePathSegment(agentName)}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.md\"",
            ["Content-Length"] = bytes.Length.ToString()
        });
        return true;
    }

    /// <summary>
    /// A null thread or null message list yields just the header with "messages: 0". Each message
    /// becomes a "---" separated section with a heading of chat number, role, sender and time, then
    /// bullet lines for its metadata and the raw text.
    /// </summary>
    internal static string BuildChatMarkdown(string agentName, AgentChatThread thread)
    {
        var messages = thread?.Messages ?? new List<AgentChatMessage>();
        var sb = new StringBuilder();
        sb.AppendLine($"# Agent conversation — {agentName}");
        sb.AppendLine();
        sb.AppendLine($"- exported: {DateTime.UtcNow:O}");
        sb.AppendLine($"- messages: {messages.Count}");
        foreach (var m in messages)
        {
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine();
            sb.AppendLine($"## #{m.ChatNumber} · {m.Role} · {m.SenderName} · {m.At}");
            var meta = new List<string>();
            if (!string.IsNullOrWhiteSpace(m.Mode)) meta.Add("mode: " + m.Mode);
            if (!string.IsNullOrWhiteSpace(m.Reason)) meta.Add("reason: " + m.Reason);
            if (ValidMessageSource(m.SourcePlugin, m.SourceFunction)) meta.Add("source: " + MessageSourceLabel(m.SourcePlugin, m.SourceFunction));
            // When Verdict is blank the delivery line falls back to "sent" or "failed" from
            // Success, and Truth is appended in parentheses only when present.
            if (m.Delivery != null) meta.Add("delivery: " + FirstNonEmpty(m.Delivery.Verdict, m.Delivery.Success ? "sent" : "failed") + (string.IsNullOrWhiteSpace(m.Delivery.Truth) ? "" : " (" + m.Delivery.Truth + ")"));
            if (m.Skills != null && m.Skills.Count > 0) meta.Add("skills: " + string.Join(", ", m.Skills));
            // Each attachment is labelled by its first non-blank of Name, Path, Url, Id and Kind.
            if (m.Attachments != null && m.Attachments.Count > 0) meta.Add("attachments: " + string.Join(", ", m.Attachments.Select(a => FirstNonEmpty(a.Name, a.Path, a.Url, a.Id, a.Kind))));
            foreach (var line in meta) sb.AppendLine("- " + line);
            sb.AppendLine();
            sb.AppendLine(m.Text ?? "");
        }
        return sb.ToString();
    }

    private static object BuildAgentChatPayload(string agentName, int tailCount = 0)
    {
        var cfg = LoadConfig();
        if (cfg.Chats == null)
            cfg.Chats = new(StringComparer.OrdinalIgnoreCase);
        if (!cfg.Chats.TryGetValue(agentName ?? "", out var thread) || thread == null)
            thread = new AgentChatThread { AgentName = agentName ?? "" };
        // The thread payload is bundled with the agent's progress snapshot and the template
        // currently in force, as chosen by CurrentMessageTemplate.
        return new { ok = true, agentName, thread = BuildAgentChatThreadPayload(thread, tailCount), progress = ChatProgressSnapshot(agentName), messageTemplate = CurrentMessageTemplate(cfg) };
    }

    /// <summary>
    /// A tailCount of zero or less returns the thread object itself with every message. A positive
    /// count returns a trimmed copy that also reports how many older messages were skipped.
    /// </summary>
    private static object BuildAgentChatThreadPayload(AgentChatThread thread, int tailCount)
    {
        if (thread == null)
            thread = new AgentChatThread();
        // Because the thread may be the instance stored in Config, this repair also gives the
        // stored thread a list.
        if (thread.Messages == null)
            thread.Messages = new();
        if (tailCount <= 0)
            return thread;

        // The count is capped at AgentEventRingSize. For example, with 50 messages and a tail of
        // 10, take is 10, skip is 40, and messages 41 to 50 are returned.
        int take = Math.Clamp(tailCount, 1, AgentEventRingSize);
        var total = thread.Messages.Count;
        var skip = Math.Max(0, total - take);
        return new
        {
            agentName = thread.AgentName ?? "",
            nextChatNumber = thread.NextChatNumber,
            totalMessages = total,
            skippedMessages = skip,
            messages = thread.Messages.Skip(skip).ToArray()
        };
    }

    private static bool Settings(KebabHttp.HTTPCtx ctx)
    {
        var cfg = LoadConfig();
        Json(ctx.Response, 200, new
        {
            ok = true,
            overallEnabled = cfg.OverallEnabled,
            messageTemplate = CurrentMessageTemplate(cfg),
            defaultMessageTemplate = DefaultAgentMessageTemplate,
            skillsDirectoryUrl = SkillsDirectoryUrl(),
            agentComposerSkillsUrl = ApiUrlFromSkillsPath("/api/plugins/agent-composer/skills"),
            templateVariables = TemplateVariables()
        });
        return true;
    }

    private static object BuildAgentTerminalPayload(string agentName)
    {
        // Terminals are matched first by exact, case-sensitive name; if none matches, the terminal
        // id bound in the agent's Tui config is tried against each terminal's "id".
        var terminals = AiTerminalsProvider?.Invoke() ?? new List<JsonElement>();
        JsonElement match = terminals.FirstOrDefault(t =>
            t.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
            && string.Equals(n.GetString(), agentName, StringComparison.Ordinal));
        // A default JsonElement from FirstOrDefault has ValueKind Undefined, so this check is how
        // "no match" is detected.
        if (match.ValueKind != JsonValueKind.Object)
        {
            var cfg = LoadConfig();
            cfg.Agents.TryGetValue(agentName ?? "", out var meta);
            var boundId = meta?.Tui?.TerminalId ?? "";
            if (!string.IsNullOrWhiteSpace(boundId))
                match = terminals.FirstOrDefault(t => Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(t, "id"), "") == boundId);
        }
        if (match.ValueKind != JsonValueKind.Object)
            return new { ok = true, agentName, terminal = (object?)null, fallbackCommand = (string?)null, error = "terminal not found" };

        var id = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(match, "id"), "");
        return new
        {
            ok = true, agentName,
            terminal = new
            {
                id,
                name = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(match, "name"), ""),
                status = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(match, "status"), ""),
                pid = Kebab.Shared.Json.JsonHelper.GetInt32OrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(match, "pid"), 0),
                agentKind = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(match, "agentKind"), "")
            },
            fallbackCommand = string.IsNullOrWhiteSpace(id) ? null : "/?terminalId=" + Uri.EscapeDataString(id)
        };
    }

    /// <summary>
    /// Blank agent keys are dropped and the rest are sorted case-insensitively; a null thread
    /// reports nextChatNumber 1.
    /// </summary>
    private static object[] BuildChatSummaries(Config c)
    {
        return (c.Chats ?? new())
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Key))
            .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv => new
            {
                agentName = kv.Key,
                nextChatNumber = kv.Value?.NextChatNumber ?? 1
            })
            .ToArray();
    }

    /// <summary>
    /// agentName must be non-null because it is used directly as a dictionary key. A new thread is
    /// stored in Config at once, so later calls with the same name reach the same instance.
    /// </summary>
    private static AgentChatThread EnsureThread(Config c, string agentName)
    {
        if (c.Chats == null)
            c.Chats = new(StringComparer.OrdinalIgnoreCase);
        if (!c.Chats.TryGetValue(agentName, out var thread) || thread == null)
        {
            thread = new AgentChatThread { AgentName = agentName, NextChatNumber = 1 };
            c.Chats[agentName] = thread;
        }
        if (thread.Messages == null)
            thread.Messages = new();
        // A counter of zero or less is rebuilt from the message count; for example 3 stored
        // messages with a counter of 0 resume at chat number 4.
        if (thread.NextChatNumber <= 0)
            thread.NextChatNumber = thread.Messages.Count + 1;
        return thread;
    }

    /// <summary>
    /// Messages are added to the in-memory Config only; nothing here saves it, so the caller must
    /// persist c for the message to survive.
    /// </summary>
    private static AgentChatMessage AppendChatMessage(Config c, string agentName, string role, string sender, string text,
        string formatted, List<string> skills, List<AgentAttachment> attachments, AgentSendResult? delivery = null,
        string reason = "", string mode = "", string clientMessageId = "", string sourcePlugin = "", string sourceFunction = "")
    {
        var thread = EnsureThread(c, agentName);
        var msg = new AgentChatMessage
        {
            Id = Guid.NewGuid().ToString("N"),
            ClientMessageId = clientMessageId ?? "",
            ChatNumber = thread.NextChatNumber++,
            At = DateTime.UtcNow.ToString("O"),
            Role = role,
            SenderName = sender,
            SourcePlugin = sourcePlugin ?? "",
            SourceFunction = sourceFunction ?? "",
            Reason = reason ?? "",
            Mode = mode ?? "",
            Text = text ?? "",
            FormattedText = formatted ?? "",
            Skills = skills ?? new(),
            Attachments = attachments ?? new(),
            Delivery = delivery
        };
        thread.Messages.Add(msg);
        return msg;
    }

    private static string FormatAgentMessage(Config c, string agentName, string sender, string reason, string text, List<string>? skills,
        List<AgentAttachment>? attachments, string sourcePlugin = "", string sourceFunction = "")
    {
        var template = CurrentMessageTemplate(c);
        // An invalid source pair is replaced with agent-composer / legacy-format so every rendered
        // message still carries a source label.
        if (!ValidMessageSource(sourcePlugin, sourceFunction))
        {
            sourcePlugin = "agent-composer";
            sourceFunction = "legacy-format";
        }
        var hadSourceToken = template.Contains("${source}", StringComparison.Ordinal);
        // The replacements run in sequence on the growing string, so text inserted by an earlier
        // Replace is scanned by the later ones. Moving ${message} earlier would let the later
        // tokens expand inside the user's text.
        var renderedBody = template
            .Replace("${source}", MessageSourceLabel(sourcePlugin, sourceFunction))
            .Replace("${senderName}", sender ?? "")
            .Replace("${reason}", reason ?? "")
            .Replace("${agentName}", agentName ?? "")
            .Replace("${skillsUrl}", SkillsDirectoryUrl())
            .Replace("${agentComposerSkillsUrl}", ApiUrlFromSkillsPath("/api/plugins/agent-composer/skills"))
            .Replace("${agentComposerReplyUrl}", ApiUrlFromSkillsPath("/api/plugins/agent-composer/ai/agents/" + Uri.EscapeDataString(agentName ?? "") + "/chat/reply"))
            .Replace("${agentComposerProgressUrl}", ApiUrlFromSkillsPath("/api/plugins/agent-composer/ai/agents/" + Uri.EscapeDataString(agentName ?? "") + "/chat/progress"))
            .Replace("${agentComposerChatSkillsUrl}", ApiUrlFromSkillsPath("/api/plugins/agent-composer/agents/" + Uri.EscapeDataString(agentName ?? "") + "/chat/skills"))
            .Replace("${skillsUrlsBlock}", SkillsUrlsBlock(agentName))
            .Replace("${skills}", skills == null || skills.Count == 0 ? "none" : string.Join(", ", skills))
            .Replace("${message}", text ?? "")
            .Replace("${attachments}", AttachmentBlock(attachments));
        // Templates without a ${source} token get a "[KEBAB SOURCE …]" first line, so the source
        // appears exactly once either way.
        if (hadSourceToken) return renderedBody;
        return "[KEBAB SOURCE " + MessageSourceLabel(sourcePlugin, sourceFunction) + "]\n" + renderedBody;
    }

    /// <summary>
    /// A stored template is used only if it is non-blank, differs from the legacy template, lacks
    /// "Requested skills:" and contains "Reply by POSTing JSON"; anything else falls back to the
    /// default.
    /// </summary>
    private static string CurrentMessageTemplate(Config c)
    {
        var t = c?.MessageTemplate;
        if (string.IsNullOrWhiteSpace(t) || t == LegacyAgentMessageTemplate) return DefaultAgentMessageTemplate;
        if (t.Contains("Requested skills:", StringComparison.OrdinalIgnoreCase)) return DefaultAgentMessageTemplate;
        if (!t.Contains("Reply by POSTing JSON", StringComparison.OrdinalIgnoreCase)) return DefaultAgentMessageTemplate;
        return t;
    }

    private static string SkillsDirectoryUrl()
    {
        // Without a provider, the URL points at the local loopback address on the configured port.
        return SkillsDirectoryUrlProvider?.Invoke() ?? $"http://127.0.0.1:{Kebab.DalnoLor.Config.Port}/api/skills";
    }

    private static string ApiUrlFromSkillsPath(string path)
    {
        var skills = SkillsDirectoryUrl();
        var idx = skills.IndexOf("/api/skills", StringComparison.OrdinalIgnoreCase);
        var qs = skills.IndexOf('?');
        var origin = idx >= 0 ? skills.Substring(0, idx) : "";
        var suffix = qs >= 0 ? skills.Substring(qs) : "";
        return origin + path + suffix;
    }

    private static string SkillsUrlsBlock(string agentName)
    {
        return "Skills:\n"
            + "- Kebab directory: " + SkillsDirectoryUrl() + "\n"
            + "- Agent Composer: " + ApiUrlFromSkillsPath("/api/plugins/agent-composer/skills") + "\n"
            + "- Reply to human: " + ApiUrlFromSkillsPath("/api/plugins/agent-composer/ai/agents/" + Uri.EscapeDataString(agentName ?? "") + "/chat/reply");
    }

    private static string[] TemplateVariables()
    {
        return new[] { "${senderName}", "${reason}", "${agentName}", "${skills}", "${message}", "${attachments}", "${skillsUrl}", "${agentComposerSkillsUrl}", "${agentComposerReplyUrl}", "${agentComposerProgressUrl}", "${agentComposerChatSkillsUrl}", "${skillsUrlsBlock}" };
    }

    /// <summary>
    /// An empty or null list renders as an empty string, so the ${attachments} token simply
    /// disappears.
    /// </summary>
    private static string AttachmentBlock(List<AgentAttachment>? attachments)
    {
        if (attachments == null || attachments.Count == 0) return "";
        var lines = new List<string> { "Attachments:" };
        foreach (var a in attachments)
        {
            var kind = FirstNonEmpty(a.Kind, "file");
            var mime = FirstNonEmpty(a.MimeType, kind == "image" ? "image/png" : "application/octet-stream");
            // The reference is the first of Path, Url and Id. Only when all are blank does inline
            // base64 become a data URI, using the MIME type chosen just above.
            var suffix = FirstNonEmpty(a.Path, a.Url, a.Id);
            if (string.IsNullOrWhiteSpace(suffix) && !string.IsNullOrWhiteSpace(a.Base64))
                suffix = $"data:{mime};base64,{a.Base64}";
            // TrimEnd drops the trailing space when no reference exists, leaving a line such as "-
            // file:".
            lines.Add($"- {kind}: {suffix}".TrimEnd());
        }
        return string.Join("\n", lines);
    }

    private static string ReadMessageMarkdown(JsonElement body)
    {
        // Keys are tried in the order md, markdown, message, text, each later key only supplying
        // the default for the earlier lookup, and an empty string is the last fallback.
        return Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "md"), Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "markdown"), Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "message"), Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "text"), ""))));
    }

    private static string Pair(string key, string value)
    {
        // A blank value yields an empty string rather than "key=".
        return string.IsNullOrWhiteSpace(value) ? "" : key + "=" + value;
    }

    private static string FirstNonEmpty(params string[] values)
    {
        // Returns an empty string when every value is blank or the array itself is null.
        return values?.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
    }

    private static List<string> ReadStringArray(JsonElement body, string name)
    {
        var arr = Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, name);
        // Anything other than a JSON array, including a missing property, yields an empty list;
        // non-string and blank entries are skipped.
        if (arr.ValueKind != JsonValueKind.Array)
            return new List<string>();
        return arr.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList()!;
    }

    /// <summary>
    /// Entries are collected in the order attachments, images, files. The empty default kind for
    /// "attachments" ends up as "file" unless an object names its own kind.
    /// </summary>
    private static List<AgentAttachment> ReadAttachments(JsonElement body)
    {
        var result = new List<AgentAttachment>();
        ReadAttachmentArray(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "attachments"), "", result);
        ReadAttachmentArray(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "images"), "image", result);
        ReadAttachmentArray(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(body, "files"), "file", result);
        return result;
    }

    private static void ReadAttachmentArray(JsonElement arr, string defaultKind, List<AgentAttachment> result)
    {
        if (arr.ValueKind != JsonValueKind.Array) return;
        foreach (var a in arr.EnumerateArray())
        {
            // A bare string entry is treated as a path and kept whenever it is non-blank, even if
            // no such file exists.
            if (a.ValueKind == JsonValueKind.String)
            {
                var value = a.GetString() ?? "";
                if (string.IsNullOrWhiteSpace(value)) continue;
                var parsed = new AgentAttachment
                {
                    Kind = FirstNonEmpty(defaultKind, "file"),
                    Path = value
                };
                MaterializeAttachment(parsed);
                result.Add(parsed);
                continue;
            }
            if (a.ValueKind != JsonValueKind.Object) continue;
            long? size = null;
            var sizeEl = Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(a, "size");
            // Size is kept only when it is a JSON number that fits in a 64-bit integer; otherwise
            // it stays null.
            if (sizeEl.ValueKind == JsonValueKind.Number && sizeEl.TryGetInt64(out var s)) size = s;
            var parsedObj = new AgentAttachment
            {
                Kind = FirstNonEmpty(Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(a, "kind"), ""), defaultKind, "file"),
                Name = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(a, "name"), ""),
                Path = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(a, "path"), ""),
                Url = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(a, "url"), ""),
                Id = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(a, "id"), ""),
                MimeType = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(a, "mimeType"), Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(a, "contentType"), "")),
                Size = size,
                Base64 = Kebab.Shared.Json.JsonHelper.GetStringOrDefault(Kebab.Shared.Json.JsonHelper.GetPropertyOrDefault(a, "base64"), "")
            };
            MaterializeAttachment(parsedObj);
            // After materializing, an object entry is dropped when it has no base64, path, url or
            // id and no positive size. A name or kind alone is not enough to keep it.
            if (string.IsNullOrWhiteSpace(parsedObj.Base64) && string.IsNullOrWhiteSpace(parsedObj.Path) && string.IsNullOrWhiteSpace(parsedObj.Url) && string.IsNullOrWhiteSpace(parsedObj.Id) && parsedObj.Size.GetValueOrDefault() <= 0) continue;
            result.Add(parsedObj);
        }
    }

    /// <summary>
    /// Either fills missing details from a file that exists at Path, or decodes inline base64 into
    /// a cached file and points Path at it. The existing-file branch returns early, so its base64
    /// is never rewritten.
    /// </summary>
    private static void MaterializeAttachment(AgentAttachment a)
    {
        if (a == null) return;
        if (!string.IsNullOrWhiteSpace(a.Path) && File.Exists(a.Path))
        {
            var fi = new FileInfo(a.Path);
            a.Size ??= fi.Length;
            a.Name = FirstNonEmpty(a.Name, fi.Name);
            a.MimeType = FirstNonEmpty(a.MimeType, MimeFromName(fi.Name));
            // Only images of at most 5 MiB (5,242,880 bytes) are read into Base64; larger images
            // and non-image files keep only their path.
            if (string.IsNullOrWhiteSpace(a.Base64) && IsImageAttachment(a) && fi.Length <= 5 * 1024 * 1024)
                a.Base64 = Convert.ToBase64String(File.ReadAllBytes(a.Path));
            return;
        }
        if (string.IsNullOrWhiteSpace(a.Base64)) return;
        var raw = a.Base64.Trim();
        var comma = raw.IndexOf(',');
        // Everything up to the first comma is dropped, which strips a "data:…;base64," prefix.
        if (comma >= 0) raw = raw.Substring(comma + 1);
        // The buffer allows three bytes per four characters plus slack; for example 8 characters
        // reserve 10 bytes for at most 6 decoded ones.
        var buf = new byte[raw.Length * 3 / 4 + 4];
        // Invalid or empty base64 leaves the attachment as it arrived, prefix included.
        if (!Convert.TryFromBase64String(raw, buf, out var written) || written <= 0) return;
        var bytes = buf.Take(written).ToArray();
        // Re-encoding stores plain base64 without any data-URI prefix.
        a.Base64 = Convert.ToBase64String(bytes);
        a.Size ??= bytes.Length;
        // The MIME type is settled before the kind, so an empty kind is derived from the MIME type
        // just chosen.
        a.MimeType = FirstNonEmpty(a.MimeType, IsImageAttachment(a) ? "image/png" : "application/octet-stream");
        a.Kind = FirstNonEmpty(a.Kind, a.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? "image" : "file");
        a.Name = FirstNonEmpty(a.Name, "attachment" + ExtensionForMime(a.MimeType));
        var cacheDir = Path.Combine(Kebab.DalnoLor.Config.DataDir, "agent-composer", "attachments");
        Directory.CreateDirectory(cacheDir);
        // The cache name starts with the first 16 hex characters of the content hash. Identical
        // content under the same name maps to one file, which is written only once.
        var outPath = Path.Combine(cacheDir, ComputeSha256Hex(bytes).Substring(0, 16) + "-" + SafeFileName(a.Name));
        if (!File.Exists(outPath))
            File.WriteAllBytes(outPath, bytes);
        a.Path = outPath;
    }
}
