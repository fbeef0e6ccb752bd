/*
 * Handles the HTTP and in-process entry points for agent chat: it posts a message to an agent,
 * records a direct assistant reply, keeps transient progress notes, lists agents and their live
 * status, serves the chat-skills markdown, and launches agent terminals or builds a launch command
 * for one. Chat messages live in the config, which is loaded and saved under Sync. Delivery to an
 * agent runs outside that lock, between two locked phases, and the second phase reloads the config
 * before merging the result by message id. DeliveringChatMessageIds ties the phases together so
 * that a repeated clientMessageId is not delivered twice at once. Progress notes live in
 * ChatProgress, where each agent's list is locked on its own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using static Kebab.DalnoLor.KebabHttp;
using Kebab.Shared.Json;

namespace Kebab.DalnoLor
{
    internal static partial class AgentComposerPlugin
    {
        /// <summary>
        /// The ai flag selects strict input. An AI caller must send senderName, reason and a valid
        /// source. A human caller gets "human" and "agent-composer chat" as defaults. Every path
        /// writes a response and returns true, except a throwing delivery, whose exception
        /// propagates after the in-flight id is cleared.
        /// </summary>
        static bool AgentChatPost(HTTPCtx ctx, string agentName, bool ai)
        {
            var b = ParseBody(ctx);
            var sender = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(b, "senderName"), ai ? "" : "human");
            var reason = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(b, "reason"), ai ? "" : "agent-composer chat");
            var markdown = ReadMessageMarkdown(b);
            // The mode defaults to "queue" and is stored with the message and passed unchanged to
            // delivery.
            var mode = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(b, "mode"), "queue");
            var source = ReadMessageSource(b, ai, "human-chat");
            // Human posts always buffer on failure. AI posts buffer unless the body sends a JSON
            // false.
            bool bufferOnFailure = ResolveChatBufferOnFailure(b, ai);
            var skills = ReadStringArray(b, "skills");
            var attachments = ReadAttachments(b);
            // The checks run in this order, so the first missing field is the one reported in the
            // 400 error.
            if (ai && string.IsNullOrWhiteSpace(sender)) { Err400(ctx, "senderName required"); return true; }
            if (ai && string.IsNullOrWhiteSpace(reason)) { Err400(ctx, "reason required"); return true; }
            if (ai && !ValidMessageSource(source.PluginId, source.Function)) { Err400(ctx, "source.pluginId + source.function required"); return true; }
            if (string.IsNullOrWhiteSpace(agentName)) { Err400(ctx, "agentName required"); return true; }
            // A message with attachments but blank text is accepted. Only the case where both are
            // empty is refused.
            if (string.IsNullOrWhiteSpace(markdown) && attachments.Count == 0) { Err400(ctx, "message or attachments required"); return true; }

            // An empty clientMessageId turns off duplicate detection, because
            // FindByClientMessageId returns null for a blank id.
            var clientMessageId = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(b, "clientMessageId"), "");
            Config cfg;
            bool duplicate = false;
            AgentChatMessage? saved;
            lock (Sync)
            {
                // The config is reloaded inside the lock so the duplicate lookup and the append
                // see the latest saved state.
                cfg = LoadConfig();
                var existing = FindByClientMessageId(cfg, agentName, clientMessageId);
                // A duplicate whose earlier delivery is missing or failed does not return here. It
                // falls through and the stored message is delivered again, unless that earlier
                // delivery is still running.
                if (existing != null)
                {
                    duplicate = true;
                    saved = existing;
                    // A duplicate that was already delivered successfully answers with the stored
                    // delivery and does not call the agent again.
                    if (existing.Delivery != null && existing.Delivery.Success)
                    {
                        Json(ctx.Response, 200, new { ok = true, agentName, duplicate = true, alreadyDelivered = true, message = existing, delivery = existing.Delivery, programPayload = BuildAgentChatPayload(agentName) });
                        return true;
                    }
                    // A duplicate whose first delivery is still running reports delivering=true
                    // and returns at once, so the caller can ask again later.
                    if (DeliveringChatMessageIds.Contains(existing.Id))
                    {
                        Json(ctx.Response, 200, new { ok = true, agentName, duplicate = true, alreadyDelivered = false, delivering = true, message = existing, programPayload = BuildAgentChatPayload(agentName) });
                        return true;
                    }
                }
                else
                {
            // The message is appended and saved before delivery starts, so it stays in the thread
            // even when delivery fails or throws.
            var text = FormatAgentMessage(cfg, agentName, sender, reason, markdown, skills, attachments, source.PluginId, source.Function);
            saved = AppendChatMessage(cfg, agentName, "user", sender, markdown, text, skills, attachments,
                reason: reason, mode: mode, clientMessageId: clientMessageId,
                sourcePlugin: source.PluginId, sourceFunction: source.Function);
            SaveConfig(cfg);
                }
                // The id is marked in flight in the same lock as the lookup, so a concurrent
                // duplicate arriving after this point sees it as delivering.
                DeliveringChatMessageIds.Add(saved.Id);
            }

            // SDK transports receive the text only; local terminal transports get the
            // full formatted envelope.
                    var deliveryText = UsesSdkTransport(cfg, agentName) ? saved.Text : saved.FormattedText;
            // Delivery runs without holding Sync, so a slow agent does not block other chat
            // requests.
            try
            {
                // If delivery throws, the in-flight mark is removed first. Otherwise every later
                // retry of the same clientMessageId would keep reporting delivering.
                saved.Delivery = DeliverAgentMessage(cfg, agentName, sender, reason, deliveryText, mode, ai, attachments,
                    bufferOnFailure: bufferOnFailure,
                    sourcePlugin: source.PluginId, sourceFunction: source.Function);
            }
            catch { lock (Sync) DeliveringChatMessageIds.Remove(saved.Id); throw; }

            // This second locked phase records the outcome of the delivery.
            lock (Sync)
            {
                DeliveringChatMessageIds.Remove(saved.Id);
                // The config is reloaded because other requests may have saved it during delivery.
                // Merging into the fresh copy keeps their changes instead of overwriting them with
                // the copy taken earlier.
                cfg = LoadConfig();
                var thr = EnsureThread(cfg, agentName);
                var merged = thr.Messages.FirstOrDefault(m => m.Id == saved.Id);
                // If the message is no longer in the thread, the stored copy is not updated, but
                // the returned object still carries the delivery.
                if (merged != null) merged.Delivery = saved.Delivery;
                // A non-blank response from the delivery becomes an assistant message. The reply
                // hook's exceptions are swallowed so they cannot fail the request after the save.
                if (!string.IsNullOrWhiteSpace(saved.Delivery.Response))
                {
                    var answer = AppendChatMessage(cfg, agentName, "assistant", agentName, saved.Delivery.Response,
                        saved.Delivery.Response, new List<string>(), new List<AgentAttachment>(), reason: "agent response", mode: "reply");
                    try { OnAssistantReply?.Invoke(agentName, answer); } catch { }
                }
                SaveConfig(cfg);
            }
            // Here duplicate is true only for a redelivered stored message, and alreadyDelivered
            // is set equal to duplicate.
            Json(ctx.Response, 200, new { ok = true, agentName, duplicate, alreadyDelivered = duplicate, message = saved, delivery = saved.Delivery, programPayload = BuildAgentChatPayload(agentName) });
            return true;
        }

        /// <summary>Ids of chat messages whose delivery is running outside Sync; read and changed under Sync.</summary>
        static readonly HashSet<string> DeliveringChatMessageIds = new(StringComparer.Ordinal);

        /// <summary>
        /// Returns the stored message that carries this client id, comparing ordinally and
        /// therefore case-sensitively.
        /// </summary>
        static AgentChatMessage? FindByClientMessageId(Config c, string agentName, string clientMessageId)
        {
            // A blank id never matches, which is what lets callers leave out clientMessageId.
            if (string.IsNullOrWhiteSpace(clientMessageId)) return null;
            var thr = EnsureThread(c, agentName);
            var msgs = thr.Messages;
            // Scans newest first and looks at no more than 200 messages. A repeat
            // older than that window is treated as a new message.
            for (int i = msgs.Count - 1, seen = 0; i >= 0 && seen < 200; i--, seen++)
                if (string.Equals(msgs[i].ClientMessageId, clientMessageId, StringComparison.Ordinal)) return msgs[i];
            // Returning null here makes the caller treat the post as a new message.
            return null;
        }

        /// <summary>
        /// Follows the same save, deliver outside the lock, reload and merge sequence as
        /// AgentChatPost. It has no duplicate check and no in-flight tracking, always uses queue
        /// mode with ai true and buffering on failure, and lets a delivery exception propagate
        /// after the message has already been saved.
        /// </summary>
        internal static AgentChatMessage DeliverChannelMessageToAgent(string agentName, string senderName, string reason,
            string text, List<AgentAttachment>? attachments, string sourcePlugin, string sourceFunction)
        {
            // A null attachment list becomes empty so that formatting and storage always get a
            // list.
            attachments ??= new List<AgentAttachment>();
            AgentChatMessage saved;
            Config cfg;
            lock (Sync)
            {
                cfg = LoadConfig();
                var formatted = FormatAgentMessage(cfg, agentName, senderName, reason, text,
                    new List<string>(), attachments, sourcePlugin, sourceFunction);
                saved = AppendChatMessage(cfg, agentName, "user", senderName, text, formatted,
                    new List<string>(), attachments, reason: reason, mode: "queue",
                    sourcePlugin: sourcePlugin, sourceFunction: sourceFunction);
                SaveConfig(cfg);
            }
            // SDK transports get the plain text. Other transports get the formatted envelope.
            var deliveryText = UsesSdkTransport(cfg, agentName) ? saved.Text : saved.FormattedText;
            saved.Delivery = DeliverAgentMessage(cfg, agentName, senderName, reason, deliveryText, "queue",
                ai: true, attachments, bufferOnFailure: true,
                sourcePlugin: sourcePlugin, sourceFunction: sourceFunction);
            lock (Sync)
            {
                // The config is reloaded before merging, for the same reason as in AgentChatPost:
                // saves made during delivery are kept.
                cfg = LoadConfig();
                var thr = EnsureThread(cfg, agentName);
                var merged = thr.Messages.FirstOrDefault(m => m.Id == saved.Id);
                if (merged != null) merged.Delivery = saved.Delivery;
                if (!string.IsNullOrWhiteSpace(saved.Delivery.Response))
                {
                    var answer = AppendChatMessage(cfg, agentName, "assistant", agentName, saved.Delivery.Response,
                        saved.Delivery.Response, new List<string>(), new List<AgentAttachment>(), reason: "agent response", mode: "reply");
                    try { OnAssistantReply?.Invoke(agentName, answer); } catch { }
                }
                SaveConfig(cfg);
            }
            // The returned message carries the delivery result even when the stored copy could not
            // be found to update.
            return saved;
        }

        /// <summary>
        /// Merges the chat thread keys with the names of live terminals, deduplicating
        /// case-insensitively. For example, "Alpha" in chats and "alpha" as a terminal name give
        /// one entry spelled "Alpha", because the first spelling added is the one kept.
        /// </summary>
        internal static string[] KnownAgentNames()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A failure reading the config is ignored so that terminal names can still be
                // listed.
                var c = LoadConfig();
                foreach (var n in c.Chats?.Keys ?? Enumerable.Empty<string>()) names.Add(n);
            }
            catch { }
            // A failing or missing terminals provider is likewise ignored, leaving only the chat
            // names.
            try
            {
                foreach (var t in AiTerminalsProvider?.Invoke() ?? new List<JsonElement>())
                {
                    var n = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(t, "name"), "");
                    if (!string.IsNullOrWhiteSpace(n)) names.Add(n);
                }
            }
            catch { }
            // Sorting is case-insensitive, to match the deduplication.
            return names.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Looks up the first terminal whose name matches the agent name case-insensitively and
        /// reports its id, status and the agent fields of its active program.
        /// </summary>
        internal static object LiveAgentStatus(string agentName)
        {
            if (string.IsNullOrWhiteSpace(agentName)) return new { found = false };
            // A missing provider is treated as an empty list, which yields found=false.
            var terminals = AiTerminalsProvider?.Invoke() ?? new List<JsonElement>();
            var t = terminals.FirstOrDefault(t => string.Equals(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(t, "name"), ""), agentName, StringComparison.OrdinalIgnoreCase));
            // When nothing matches, FirstOrDefault returns a default JsonElement, whose ValueKind
            // is Undefined, so this check also covers the no-match case.
            if (t.ValueKind != JsonValueKind.Object) return new { found = false };
            var ap = JsonHelper.GetPropertyOrDefault(t, "activeProgram");
            return new
            {
                found = true,
                terminalId = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(t, "id"), ""),
                status = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(t, "status"), ""),
                agentKind = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(ap, "agentKind"), ""),
                agentState = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(ap, "agentState"), ""),
                agentReason = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(ap, "agentReason"), "")
            };
        }

        /// <summary>
        /// For AI callers only a JSON false turns buffering off. A missing field, null or the
        /// string "false" all leave it on. Human callers always buffer.
        /// </summary>
        static bool ResolveChatBufferOnFailure(JsonElement body, bool ai)
        {
            if (ai)
            {
                var caller = JsonHelper.GetPropertyOrDefault(body, "bufferOnFailure");
                return caller.ValueKind != JsonValueKind.False;
            }
            return true;
        }

        /// <summary>
        /// A null agent name maps to the "" key. The list is created on first use and is shared by
        /// every later caller for that name.
        /// </summary>
        static List<ProgressNote> ProgressFor(string agentName) =>
            ChatProgress.GetOrAdd(agentName ?? "", _ => new List<ProgressNote>());

        /// <summary>
        /// Removes the whole list. A later progress post starts a fresh list through ProgressFor.
        /// </summary>
        internal static void ClearChatProgress(string agentName)
        {
            if (string.IsNullOrWhiteSpace(agentName)) return;
            ChatProgress.TryRemove(agentName, out _);
        }

        /// <summary>
        /// Stamps an end time on every note that does not have one yet, so their timers stop. Notes
        /// frozen earlier keep their original end time.
        /// </summary>
        internal static void FreezeChatProgress(string agentName)
        {
            if (string.IsNullOrWhiteSpace(agentName)) return;
            if (!ChatProgress.TryGetValue(agentName, out var notes)) return;
            // Locks the list itself, the same lock used by the writer and by the snapshot.
            lock (notes)
            {
                var now = DateTime.UtcNow;
                foreach (var n in notes) n.EndUtc ??= now;
            }
        }

        // Duration is how long that note was the current one: to the next note, or, for
        // the last note, to now. That is what the human reads as "how long this step took".
        internal static object[] ChatProgressSnapshot(string agentName)
        {
            if (string.IsNullOrWhiteSpace(agentName)) return System.Array.Empty<object>();
            if (!ChatProgress.TryGetValue(agentName, out var notes)) return System.Array.Empty<object>();
            // The projection is materialized with ToArray inside the lock, so it cannot race with
            // a concurrent append or trim.
            lock (notes)
            {
                var now = DateTime.UtcNow;
                return notes.Select((n, i) =>
                {
                    // For example, notes at 10:00:00 and 10:00:05 read at 10:00:12 without a
                    // freeze give 5000 and 7000 ms, and the second note is current. If they were
                    // frozen at 10:00:09, the last one gives 4000 ms and is not current.
                    var end = i + 1 < notes.Count ? notes[i + 1].AtUtc : (n.EndUtc ?? now);
                    // The "o" format gives an ISO 8601 round-trip timestamp. Math.Max clamps to
                    // zero when an end time precedes the note's own time.
                    return (object)new { text = n.Text, at = n.AtUtc.ToString("o"),
                        durationMs = (long)Math.Max(0, (end - n.AtUtc).TotalMilliseconds),
                        current = i == notes.Count - 1 && n.EndUtc == null };
                }).ToArray();
            }
        }

        /// <summary>
        /// A blank name becomes the literal placeholder "{agentName}". The name is URL-escaped
        /// inside the two endpoint URLs. In the interpolated verbatim string, doubled braces and
        /// doubled quotes produce the literal JSON examples.
        /// </summary>
        internal static string BuildChatSkillsMarkdown(string agentName)
        {
            var n = string.IsNullOrWhiteSpace(agentName) ? "{agentName}" : agentName;
            var api = ApiUrlFromSkillsPath("/api/plugins/agent-composer/ai/agents/" + Uri.EscapeDataString(n) + "/chat/reply");
            var prog = ApiUrlFromSkillsPath("/api/plugins/agent-composer/ai/agents/" + Uri.EscapeDataString(n) + "/chat/progress");
            return $@"# Chat skills — how to talk to the human

You are `{n}`. The human is watching a chat panel, not a log. These are the conversation rules;
the API manual is a separate page and answers a different question.

## Speak at every step, not once at the end

Two channels, and they are not interchangeable:

- **Temp words (thinking / doing).** `POST {prog}` with `{{""senderName"":""{n}"",""md"":""...""}}`.
  Transient: appended under your latest bubble with a running timer, never audited, never exported.
  Post one BEFORE each step — what you are about to do and why. When you post a real reply the
  notes freeze in place and stop timing, so they become the record of how you got there.
  `{{""senderName"":""{n}"",""clear"":true}}` wipes them without speaking.
- **Spoken words.** `POST {api}` with `{{""senderName"":""{n}"",""reason"":""..."",""md"":""...""}}`.
  This creates a real bubble and goes to the audit trail. Use it for findings, decisions,
  questions, and completion.

## What the human actually wants

- **Say what you are doing before you do it**, not after. A long silence reads as a hang.
- **Report the finding, not the search.** ""X is caused by Y at file:line"" beats a narration of
  every file you opened.
- **State evidence.** Numbers, measured before/after, the exact error. Not ""should be fixed now"".
- **Be honest about what you did not verify.** Saying a check is unrun is always better than
  letting them discover it. If a test fails, say so and show the output.
- **Correct yourself plainly.** If an earlier claim was wrong, say it in a sentence and move on.
- **Answer the question asked.** If they ask why, explain why; do not just ship a change.
- **Never claim done without checking.** ""Deployed and verified: <the check>"" or it is not done.

## Attachments

Images and files arrive as `- image: <path>`. Read the path directly from disk. To send one back,
put `{{""kind"":""image"",""path"":""...""}}` in the reply's `attachments` array — never paste
base64 into the terminal.

## Shape of a good reply

Lead with the answer or the finding. Keep it scannable — short paragraphs, a table when comparing.
End with what is still open, stated plainly. Length should match what actually happened: a one-line
change deserves one line.
";
        }

        /// <summary>
        /// Serves the chat-skills page as UTF-8 markdown, not JSON.
        /// </summary>
        static bool AgentChatSkills(HTTPCtx ctx, string agentName)
        {
            var md = Encoding.UTF8.GetBytes(BuildChatSkillsMarkdown(agentName));
            Bytes(ctx.Response, 200, "text/markdown; charset=utf-8", md);
            return true;
        }

        /// <summary>
        /// Appends a transient progress note, or clears all of them when clear is true. The human
        /// default sender is the agent name itself.
        /// </summary>
        static bool AgentChatProgress(HTTPCtx ctx, string agentName, bool ai)
        {
            var b = ParseBody(ctx);
            var sender = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(b, "senderName"), ai ? "" : agentName);
            var markdown = ReadMessageMarkdown(b);
            if (ai && string.IsNullOrWhiteSpace(sender)) { Err400(ctx, "senderName required"); return true; }
            if (string.IsNullOrWhiteSpace(agentName)) { Err400(ctx, "agentName required"); return true; }
            // The clear request is handled before the text check, so clearing needs no message.
            if (JsonHelper.GetPropertyOrDefault(b, "clear").ValueKind == JsonValueKind.True)
            {
                ClearChatProgress(agentName);
                Json(ctx.Response, 200, new { ok = true, agentName, progress = Array.Empty<object>() });
                return true;
            }
            if (string.IsNullOrWhiteSpace(markdown)) { Err400(ctx, "message required"); return true; }
            // The note list is fetched or created without holding Sync. Only the list's own lock
            // guards it.
            var notes = ProgressFor(agentName);
            lock (notes)
            {
                notes.Add(new ProgressNote { Text = markdown.Trim(), AtUtc = DateTime.UtcNow });
                // Keeps only the newest 40 notes. For example, adding a 41st note drops the oldest
                // one.
                if (notes.Count > 40) notes.RemoveRange(0, notes.Count - 40);
            }
            // The snapshot is taken after the lock is released, and it takes the list lock again
            // itself.
            Json(ctx.Response, 200, new { ok = true, agentName, progress = ChatProgressSnapshot(agentName) });
            return true;
        }

        /// <summary>
        /// Stores a reply written directly by the agent. Unlike AgentChatPost, it performs no
        /// delivery and no duplicate check.
        /// </summary>
        static bool AgentChatReply(HTTPCtx ctx, string agentName, bool ai)
        {
            var b = ParseBody(ctx);
            var sender = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(b, "senderName"), ai ? "" : agentName);
            var reason = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(b, "reason"), ai ? "" : "agent reply");
            var markdown = ReadMessageMarkdown(b);
            var skills = ReadStringArray(b, "skills");
            var attachments = ReadAttachments(b);
            if (ai && string.IsNullOrWhiteSpace(sender)) { Err400(ctx, "senderName required"); return true; }
            if (ai && string.IsNullOrWhiteSpace(reason)) { Err400(ctx, "reason required"); return true; }
            if (string.IsNullOrWhiteSpace(agentName)) { Err400(ctx, "agentName required"); return true; }
            if (string.IsNullOrWhiteSpace(markdown) && attachments.Count == 0) { Err400(ctx, "message or attachments required"); return true; }
            // Progress is frozen before the reply is saved, so the notes stop timing at the moment
            // the reply appears.
            FreezeChatProgress(agentName);
            AgentChatMessage saved;
            lock (Sync)
            {
	                // The markdown is stored as both the raw and the formatted text, because a
	                // reply needs no envelope.
	                var cfg = LoadConfig();
	                // The reason is kept even for an assistant reply.
	                saved = AppendChatMessage(cfg, agentName, "assistant", sender, markdown, markdown, skills, attachments,
	                    reason: reason, mode: "reply");
	                SaveConfig(cfg);
            }
            // The reply hook runs outside Sync, and its exceptions are swallowed so the response
            // is still sent.
            try { OnAssistantReply?.Invoke(agentName, saved); } catch { }
            Json(ctx.Response, 200, new { ok = true, agentName, message = saved, programPayload = BuildAgentChatPayload(agentName) });
            return true;
        }

        /// <summary>
        /// Launches an agent terminal through the CreateTerminal hook. On success it records a
        /// transport binding, optionally binds the agent's hooks, and optionally waits for
        /// readiness. The kind defaults to the one detected from the agent name, or else to the
        /// name itself.
        /// </summary>
        static bool AgentLaunch(HTTPCtx ctx, string agentName, bool ai)
        {
            var body = ParseBody(ctx);
            var callerSender = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "senderName"), "");
            var callerReason = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "reason"), "");
            if (ai && string.IsNullOrWhiteSpace(callerSender)) { Err400(ctx, "senderName required"); return true; }
            if (ai && string.IsNullOrWhiteSpace(callerReason)) { Err400(ctx, "reason required"); return true; }
            var kind = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "kind"), DetectKindFromProgramName(agentName) ?? agentName);
            var name = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "name"), agentName);
            var workdir = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "workdir"), Environment.CurrentDirectory);
            var cols = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(body, "cols"), 120);
            var rows = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(body, "rows"), 30);
            // DefaultIfEmpty turns an empty array into a single null element, which the next check
            // then replaces with the kind's default command.
            var command = ReadStringArray(body, "command").DefaultIfEmpty().ToArray();
            if (command.Length == 0 || string.IsNullOrWhiteSpace(command[0])) command = DefaultAgentCommand(kind);
            // A missing hook gives a 502 error before any launch options are read.
            if (CreateTerminal == null) { Json(ctx.Response, 502, new { ok = false, error = "terminal create hook missing" }); return true; }
            // waitReady (opt-in): block until the agent console can actually receive an
            // order, instead of returning once the program started.
            bool waitReady = JsonHelper.GetPropertyOrDefault(body, "waitReady").ValueKind == JsonValueKind.True;
            // A missing, zero or negative wait becomes 15000 ms. It is then clamped, so 500
            // becomes 1000 and 90000 becomes 60000.
            int waitReadyMs = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(body, "waitReadyMs"), 0);
            if (waitReadyMs <= 0) waitReadyMs = 15000;
            waitReadyMs = Math.Clamp(waitReadyMs, 1000, 60000);
            // applyHook:true binds the agent's own hooks to this terminal by its generation
            // id once it is alive; the hook setup must have been reviewed and saved first.
            bool applyHook = JsonHelper.GetPropertyOrDefault(body, "applyHook").ValueKind == JsonValueKind.True;
            // This check runs before the terminal is created, so a refused applyHook request
            // launches nothing.
            if (applyHook && !AgentHooks.IsPrepared(kind))
            {
                Err400(ctx, "Review and save hook setup before launching with applyHook:true");
                return true;
            }
            var launch = CreateTerminal(name, workdir, command, cols, rows);
            // Any 2xx status counts as a successful launch.
            var launched = launch.status is >= 200 and < 300;
            // The generation id is taken from the launch body only on success. Otherwise it stays
            // empty.
            var generation = launched ? ExtractLaunchTerminalId(launch.body) : "";
            // Every successful launch records a transport binding for the new terminal.
            var recordedBinding = launched ? PersistTuiLaunchBinding(name, kind, generation, workdir, command) : null;
            string? hookApply = null;
            if (launched && applyHook)
            {
                // A failure to bind the hooks does not fail the launch. Its message is returned as
                // hookApplyError.
                try { AgentHooks.BindLaunched(generation, kind); }
                catch (Exception ex) { hookApply = ex.Message; }
            }
            var readiness = launched && waitReady ? WaitForTuiLaunchReadiness(name, kind, generation, waitReadyMs) : null;
            // The HTTP status mirrors the status of the terminal creation. The terminal body is
            // passed through JsonOrText.
            Json(ctx.Response, launch.status, new { ok = launched, name, kind, command, id = generation, terminal = JsonOrText(launch.body), transport = launched ? "tui" : null,
                transportBinding = recordedBinding, hookApplied = launched && applyHook && hookApply == null, hookApplyError = hookApply,
                awaitingOrder = readiness?.AwaitingOrder,
                readiness });
            return true;
        }

        // Launch path for in-process callers; always waits for launch readiness and
        // returns the result as JSON.
        internal static string LaunchAgentForOverseer(string name, string kind, string workdir, string[] command,
            int cols, int rows, int waitReadyMs)
        {
            // The kind is trimmed and lowercased here, unlike in the HTTP path. Columns and rows
            // are raised to at least 40 and 10.
            kind = (kind ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(workdir)) workdir = Environment.CurrentDirectory;
            if (command == null || command.Length == 0 || string.IsNullOrWhiteSpace(command[0]))
                command = DefaultAgentCommand(kind);
            // A missing hook returns a JSON error string rather than throwing.
            if (CreateTerminal == null)
                return JsonSerializer.Serialize(new { ok = false, error = "terminal create hook missing" });
            var launch = CreateTerminal(name, workdir, command, Math.Max(40, cols), Math.Max(10, rows));
            var launched = launch.status is >= 200 and < 300;
            var generation = launched ? ExtractLaunchTerminalId(launch.body) : "";
            // Records the same transport binding as the HTTP launch path, but ignores the value
            // returned.
            if (launched) PersistTuiLaunchBinding(name, kind, generation, workdir, command);
            // The wait is only clamped here, with no 15000 ms default, so a zero wait becomes 1000
            // ms.
            var readiness = launched
                ? WaitForTuiLaunchReadiness(name, kind, generation, Math.Clamp(waitReadyMs, 1000, 60000))
                : null;
            // On failure the launch body is cut to 300 characters plus an ellipsis and returned as
            // the error.
            return JsonSerializer.Serialize(new
            {
                ok = launched,
                name, kind, command, id = generation, workdir,
                awaitingOrder = readiness?.AwaitingOrder,
                readiness = readiness == null ? null : new { verdict = readiness.Verdict, state = readiness.State, reason = readiness.Reason },
                error = launched ? null : Cut(launch.body, 300),
            });
        }

        // ---- OS-aware agent launch template ---------
        static string Cut(string s, int n) => string.IsNullOrEmpty(s) || s.Length <= n ? (s ?? "") : s[..n] + "…";

        /// <summary>
        /// Builds a shell command line for launching an agent of the given kind without running it.
        /// Autonomous mode is on unless the body sends a JSON false, and the working directory
        /// defaults to the current directory.
        /// </summary>
        static bool AgentLaunchTemplate(HTTPCtx ctx)
        {
            var b = ParseBody(ctx);
            var kind = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(b, "kind"), "") ?? "").Trim().ToLowerInvariant();
            var workdir = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(b, "workdir"), "") ?? "").Trim();
            var autonomousElement = JsonHelper.GetPropertyOrDefault(b, "autonomous");
            var autonomous = autonomousElement.ValueKind != JsonValueKind.False;
            if (string.IsNullOrWhiteSpace(workdir)) workdir = Environment.CurrentDirectory;
            var windows = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);
            // Root is detected only on non-Windows hosts, and only by the user name.
            var root = !windows && string.Equals(Environment.UserName, "root", StringComparison.OrdinalIgnoreCase);
            // Binary names and launch options come from the per-kind control profile.
            var profile = Kebab.Shared.Models.AgentControlProfiles.Resolve(kind);
            // Uses the first non-blank binary name from the profile. Without one it falls back to
            // the kind, or to "bash" when the kind is blank.
            var binary = profile?.BinaryNames?.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? (string.IsNullOrWhiteSpace(kind) ? "bash" : kind);
            // The codex model option is appended after the bypass args.
            var command = AgentBypassArgs(kind, autonomous)
                .Concat(kind == "codex" ? new[] { "-c", "model=gpt-5-codex" } : Array.Empty<string>())
                .ToArray();
            var envPrefix = new List<string>();
            // The sandbox variable is added only for codex and claude, and only when running as
            // root in autonomous mode.
            if (root && autonomous)
            {
                // As root, the bypass flags are only accepted when the runtime is
                // marked as a sandbox.
                if (kind == "codex" || kind == "claude") envPrefix.Add("IS_SANDBOX=1");
            }
            // Blank parts are dropped, so an empty env prefix leaves no leading space. For
            // example, a root, autonomous claude launch starts with "IS_SANDBOX=1 claude" followed
            // by the bypass args.
            var program = string.Join(" ", new[] { string.Join(" ", envPrefix), binary }.Concat(command).Where(x => !string.IsNullOrWhiteSpace(x)));
            // On Windows any double quotes are stripped from the path. On POSIX the path is
            // single-quoted, and each embedded ' becomes '\'', so /tmp/it's becomes
            // '/tmp/it'\''s'.
            var prefix = windows ? "cd /d \"" + workdir.Replace("\"", "") + "\" && " : "cd '" + workdir.Replace("'", "'\\''") + "' && ";
            var fullCommand = prefix + program;
            // This is the argv prefix to which the full command string is appended as a single
            // argument.
            var shell = windows ? new[] { "cmd.exe", "/d", "/c" } : new[] { "bash", "-lc" };
            // The launch options from the profile are flattened into plain objects. The note text
            // is filled in only for root with the claude kind.
            Json(ctx.Response, 200, new
            {
                ok = true, kind, binary, command, envPrefix, workdir, autonomous,
                program = fullCommand, shell,
                launchOptions = (profile?.LaunchOptions ?? Array.Empty<Kebab.Shared.Models.AgentLaunchOption>())
                    .Select(o => new { o.Key, o.Label, type = o.Type, o.Required, o.DefaultValue, o.Placeholder, o.Description, o.Options }).ToArray(),
                os = windows ? "windows" : "linux", rootShell = root,
                note = root && kind == "claude" ? "running as root on linux; IS_SANDBOX=1 set so --dangerously-skip-permissions is accepted" : ""
            });
            return true;
        }
    }
}
