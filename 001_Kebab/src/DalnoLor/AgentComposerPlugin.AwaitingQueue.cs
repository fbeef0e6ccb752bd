/*
 * Keeps a per-agent queue of messages that could not be delivered at once, stored on the agent's
 * entry in the plugin config, and retries them later. AppendAwaitingDelivery adds a row or merges
 * it into a matching one, marks older workflow rows stale and trims the queue. FlushAwaitingSend
 * claims due rows under the Sync lock, delivers them outside it, and then
 * UpdateAwaitingEntryAfterFlush reloads the config and removes, dead-letters or reschedules each
 * row by its claim id. Rows move between pending, inflight, retry and dead-letter, and
 * ComputeRetryAfter sets retry times from the delivery verdict. Endpoints for listing and clearing
 * an agent's event log sit alongside.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using static Kebab.DalnoLor.KebabHttp;
using Kebab.Shared.Json;

namespace Kebab.DalnoLor
{
static partial class AgentComposerPlugin
{
    /// <summary>
    /// A terminal id set in the agent's Tui config wins. Otherwise the provider's terminal list is
    /// searched for entries whose name equals agentName, ignoring case, and the distinct non-blank
    /// ids are collected. Exactly one match is returned; none or several give "", so an ambiguous
    /// name never binds a terminal. Example: two terminals named "coder" with ids a and b give "".
    /// </summary>
    static string ResolveQueueTerminalId(AgentComposerPlugin.Config c, string agentName)
    {
        // A null agentName is looked up as "", because a dictionary key cannot be null.
        if (c?.Agents != null && c.Agents.TryGetValue(agentName ?? "", out var meta))
            if (!string.IsNullOrWhiteSpace(meta?.Tui?.TerminalId))
                return meta.Tui.TerminalId;
        var matches = (AiTerminalsProvider?.Invoke() ?? new List<JsonElement>())
            .Where(terminal => string.Equals(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "name"), ""), agentName, StringComparison.OrdinalIgnoreCase))
            .Select(terminal => JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "id"), ""))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal).ToList();
        return matches.Count == 1 ? matches[0] : "";
    }
    /// <summary>
    /// The JsonDocument is disposed when this returns, so the root element is valid only during the
    /// MutateAwaitingQueue call. The resolver always answers with the fixed terminal id.
    /// </summary>
    internal static AgentComposerPlugin.AwaitingMutationResult InternalMutateAwaitingQueueForTest(AgentComposerPlugin.Config c, string agentName, string bodyJson, DateTime nowUtc, string resolvedTerminalId = "term-test")
    {
        using var doc = JsonDocument.Parse(bodyJson);
        return MutateAwaitingQueue(c, agentName, doc.RootElement, nowUtc, () => resolvedTerminalId);
    }
    /// <summary>
    /// Handles a flush request and always returns true. AI callers must send senderName and reason.
    /// Human callers default to "human" and "awaiting-send flush". Naming an id limits the batch to
    /// that one row. Otherwise maxBatch defaults to 4 and is clamped to 1..16, so 40 becomes 16 and
    /// 0 becomes 1.
    /// </summary>
    static bool FlushAwaitingSend(HTTPCtx ctx,string agentName,bool ai)
    {
        var body=ParseBody(ctx);
        var sender=JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body,"senderName"),ai?"":"human");
        var reason=JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body,"reason"),ai?"":"awaiting-send flush");
        var requestedId=JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body,"id"),"");
        // Only a JSON literal true forces a retry; the string "true" or the number 1 do not.
        var forceRetry=JsonHelper.GetPropertyOrDefault(body,"force").ValueKind==JsonValueKind.True;
        var maxBatch=string.IsNullOrWhiteSpace(requestedId)?Math.Clamp(JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(body,"maxBatch"),4),1,16):1;
        if(ai&&(string.IsNullOrEmpty(sender)||string.IsNullOrEmpty(reason))){Err400(ctx,"senderName + reason required");return true;}
        var claimed=new List<AwaitingDelivery>();
        var skipped=new List<object>();
        AgentComposerPlugin.Config cfg;
        var nowUtc=DateTime.UtcNow;
        var iso=nowUtc.ToString("O");
        // First phase, under the lock: dead-letter and inflight rows are skipped, and the rest are
        // ordered by their QueuedAt text, which sorts chronologically for the round-trip UTC
        // strings written here. Expired rows become dead letters. Rows whose retry time has not
        // come are reported as skipped unless force is set.
        lock(Sync)
        {
            cfg=LoadConfig();
            cfg.Agents.TryGetValue(agentName,out var meta);
            var changed=false;
            foreach(var entry in(meta?.AwaitingDeliveries??new List<AwaitingDelivery>()).Where(entry=>entry!=null&&!IsDeadLetter(entry)&&!string.Equals(entry.State,"inflight",StringComparison.OrdinalIgnoreCase)).OrderBy(a=>a.QueuedAt,StringComparer.Ordinal))
            {
                if(!string.IsNullOrEmpty(requestedId)&&entry.Id!=requestedId)continue;
                if(AwaitingDeliveryExpired(entry,nowUtc))
                {
                    MarkAwaitingDeadLetter(entry,nowUtc,"expired");
                    skipped.Add(new{id=entry.Id,skipped=true,verdict="expired"});
                    changed=true;
                    continue;
                }
                if(!forceRetry&&!RetryDue(entry.RetryAfterAt,iso))
                {
                    skipped.Add(new{id=entry.Id,skipped=true,verdict="retryAfterAt not yet due",retryAfterAt=entry.RetryAfterAt});
                    continue;
                }
                // The batch check comes after the expiry and due checks, so once the batch is
                // full, scanning stops and later rows are neither expired nor reported.
                if(claimed.Count>=maxBatch)break;
                // Claiming marks the stored row inflight and keeps a clone. Delivery then works
                // from that snapshot after the lock is released, and a concurrent flush passes
                // over the row because inflight rows are filtered out.
                claimed.Add(ClaimAwaitingForFlush(entry,nowUtc));
                changed=true;
            }
            if(changed)SaveConfig(cfg);
        }
        // Nothing was claimed. The counts come from the config loaded inside the lock, including
        // any expiry marks just saved, and the note depends only on whether any row was skipped.
        if(claimed.Count==0)
        {
            cfg.Agents.TryGetValue(agentName,out var metaAfter);
            var metricsAfter=AwaitingMetrics(metaAfter?.AwaitingDeliveries,metaAfter?.DeliveryQueueAudit);
            Json(ctx.Response,200,new{ok=true,agentName,flushed=0,queued=metricsAfter.Pending+metricsAfter.Inflight,skippedEntries=skipped,note=skipped.Count==0?"delivery queue is empty":"no delivery was due"});
            return true;
        }
        var delivered=new HashSet<string>();
        // Second phase, outside the lock: request sender and reason override the stored ones, the
        // message falls back to the prompt, and mode defaults to "queue". Each outcome is written
        // back at once under its own lock.
        foreach(var message in claimed)
        {
            var delivery=DeliverAgentMessage(cfg,agentName,FirstNonEmpty(sender,message.SenderName),FirstNonEmpty(reason,message.Reason),FirstNonEmpty(message.Message,message.Prompt),FirstNonEmpty(message.Mode,"queue"),ai,new List<AgentAttachment>(),false,message.TerminalId,null,null,null,1500,message.Transport,message.ExpectedAgentName,null,150,message.SourcePlugin,message.SourceFunction);
            if(delivery.Success)delivered.Add(message.Id);
            skipped.Add(new{id=message.Id,delivered=delivery.Success,verdict=delivery.Verdict});
            UpdateAwaitingEntryAfterFlush(agentName,message.Id,message.ClaimId,delivery,delivered.Contains(message.Id));
        }
        int remaining;
        // The config from the first phase is stale after the per-row updates, so it is reloaded to
        // report the pending and inflight rows still left.
        lock(Sync)
        {
            var saved=LoadConfig();saved.Agents.TryGetValue(agentName,out var savedMeta);var savedMetrics=AwaitingMetrics(savedMeta?.AwaitingDeliveries,savedMeta?.DeliveryQueueAudit);remaining=savedMetrics.Pending+savedMetrics.Inflight;
        }
        Json(ctx.Response,200,new{ok=true,agentName,flushed=delivered.Count,queued=remaining,results=skipped});
        return true;
    }
    /// <summary>
    /// Copies every field one by one. A field added to AwaitingDelivery but not listed here would
    /// be lost from the flush snapshot.
    /// </summary>
    static AwaitingDelivery CloneAwaiting(AwaitingDelivery a)=>new AwaitingDelivery{Id=a.Id,TargetAgentName=a.TargetAgentName,SenderName=a.SenderName,SourcePlugin=a.SourcePlugin,SourceFunction=a.SourceFunction,Reason=a.Reason,Message=a.Message,Prompt=a.Prompt,Mode=a.Mode,Verdict=a.Verdict,VerdictReason=a.VerdictReason,RetryAfterAt=a.RetryAfterAt,Attempts=a.Attempts,QueuedAt=a.QueuedAt,UpdatedAt=a.UpdatedAt,TerminalId=a.TerminalId,Transport=a.Transport,ExpectedAgentName=a.ExpectedAgentName,State=a.State,ClaimId=a.ClaimId,ClaimedAt=a.ClaimedAt,ExpiresAt=a.ExpiresAt,LastAttemptAt=a.LastAttemptAt,DeadLetterAt=a.DeadLetterAt,DeadLetterReason=a.DeadLetterReason,SupersededBy=a.SupersededBy};
    /// <summary>
    /// Each claim gets a fresh 32-hex-digit ClaimId. The later update matches on both Id and
    /// ClaimId, so a result for a row that was reset or claimed again finds no match and changes
    /// nothing.
    /// </summary>
    static AwaitingDelivery ClaimAwaitingForFlush(AwaitingDelivery entry,DateTime nowUtc)
    {
        var iso=nowUtc.ToUniversalTime().ToString("O");
        entry.State="inflight";
        entry.ClaimId=Guid.NewGuid().ToString("N");
        entry.ClaimedAt=iso;
        entry.LastAttemptAt=iso;
        entry.UpdatedAt=iso;
        return CloneAwaiting(entry);
    }
    /// <summary>
    /// Claims the first non-inflight row with this id. It returns null when the agent or the row is
    /// missing.
    /// </summary>
    internal static AwaitingDelivery InternalClaimAwaitingForFlushTest(Config c,string agentName,string id,DateTime nowUtc)
    {
        if(c?.Agents == null || !c.Agents.TryGetValue(agentName ?? "", out var meta))return null;
        var entry = meta?.AwaitingDeliveries?.FirstOrDefault(candidate=>candidate?.Id==id&&!IsInflight(candidate));
        return entry == null ? null : ClaimAwaitingForFlush(entry, nowUtc);
    }
    /// <summary>
    /// A missing or unparseable timestamp counts as due, so bad data cannot hold a row back
    /// forever. Example: retry at 10:05:00Z and now 10:04:59Z gives false.
    /// </summary>
    static bool RetryDue(string retryAfterAt,string nowIso)
    {
        if(string.IsNullOrWhiteSpace(retryAfterAt))return true;
        if(!DateTime.TryParse(retryAfterAt,null,System.Globalization.DateTimeStyles.RoundtripKind,out var retryAt))return true;
        if(!DateTime.TryParse(nowIso,null,System.Globalization.DateTimeStyles.RoundtripKind,out var now))return true;
        return now >= retryAt;
    }
    /// Record a delivery-end marker on the agent's per-agent event log.
    static void RecordDeliveryEvent(string agentName, string agentKind, string verdict, string reason, bool success)
    {
        // A blank agent name records nothing. A failure is logged as waiting with warn severity,
        // and its reason falls back from reason to verdict to "delivery blocked".
        if (string.IsNullOrWhiteSpace(agentName)) return;
        EventEngine.Record(new()
        {
            Id=NewId(), AgentName=agentName, AgentKind=agentKind??"",
            At=DateTime.UtcNow.ToString("O"), Type="delivery",
            Phase=success?"":"waiting",
            Reason=success?"delivered":FirstNonEmpty(reason,verdict,"delivery blocked"),
            Detail=verdict??"", Source="delivery", Severity=success?"info":"warn"
        });
    }

    /// <summary>
    /// Runs after each delivery attempt and reloads the config, because delivery happened outside
    /// the lock. There are three outcomes: delivered rows are removed; a permanent verdict or an
    /// expired row is dead-lettered; anything else is rescheduled.
    /// </summary>
    static void UpdateAwaitingEntryAfterFlush(string agentName,string id,string claimId,AgentSendResult delivery,bool delivered)
    {
        lock(Sync)
        {
            var cfg = LoadConfig();
            if (!cfg.Agents.TryGetValue(agentName,out var meta) || meta?.AwaitingDeliveries == null) return;
            var entry = meta.AwaitingDeliveries.FirstOrDefault(x=>x.Id==id && x.ClaimId==claimId);
            if (entry == null) return;
            if(delivered)
            {
                meta.AwaitingDeliveries.Remove(entry);
            }
            else if (IsPermanentDeliveryVerdict(delivery?.Verdict) || AwaitingDeliveryExpired(entry,DateTime.UtcNow))
            {
                // The reason embeds the verdict, for example "delivery-not_found", or
                // "delivery-failed" when there is none.
                MarkAwaitingDeadLetter(entry,DateTime.UtcNow,"delivery-" + FirstNonEmpty(delivery?.Verdict,"failed"));
                entry.Verdict = delivery?.Verdict ?? entry.Verdict;
                entry.VerdictReason = FirstNonEmpty(delivery?.Truth, entry.VerdictReason);
            }
            else
            {
                // The row goes back to retry with its claim cleared, so a later flush can pick it
                // up again once RetryAfterAt has passed.
                entry.Attempts++;
                entry.Verdict = delivery?.Verdict ?? entry.Verdict;
                entry.VerdictReason = FirstNonEmpty(delivery?.Truth, entry.VerdictReason);
                // An unknown or empty verdict yields "", which RetryDue treats as due at once.
                entry.RetryAfterAt = ComputeRetryAfter(delivery?.Verdict);
                entry.State = "retry"; entry.ClaimId = ""; entry.ClaimedAt = ""; entry.LastAttemptAt = DateTime.UtcNow.ToString("O"); entry.UpdatedAt = DateTime.UtcNow.ToString("O");
            }
            EnforceAwaitingRetention(meta,DateTime.UtcNow);
            // When IsEmptyAgentMeta reports the agent entry empty, it is dropped so an emptied
            // queue leaves no stub.
            if(IsEmptyAgentMeta(meta))cfg.Agents.Remove(agentName);
            SaveConfig(cfg);
        }
    }

    static bool GetAgentEvents(HTTPCtx ctx, string agentName)
    {
        // Events are returned in the reverse of the order EventEngine.AllEvents yields them.
        var events = Enumerable.Reverse(EventEngine.AllEvents(agentName)).ToArray();
        Json(ctx.Response, 200, new { ok = true, agentName, count = events.Length, events });
        return true;
    }

    /// <summary>
    /// Only AI callers have their body parsed, and they must name a sender. Human callers clear the
    /// log without a body.
    /// </summary>
    static bool ClearAgentEvents(HTTPCtx ctx, string agentName, bool ai)
    {
        if (ai)
        {
            var body = ParseBody(ctx);
            var sender = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "senderName"), "");
            if (string.IsNullOrEmpty(sender)) { Err400(ctx, "senderName required"); return true; }
        }
        var removed = EventEngine.ClearEvents(agentName);
        Json(ctx.Response, 200, new { ok = true, agentName, removed });
        return true;
    }
    /// <summary>
    /// Locking wrapper: a blank agent or message is ignored. Otherwise it loads the config, appends
    /// and saves under Sync.
    /// </summary>
    static void AppendAwaitingDelivery(string agentName,string terminalId,string sender,string reason,string message,string mode,string verdict,string verdictReason,string sourcePlugin,string sourceFunction)
    {
        if(string.IsNullOrWhiteSpace(agentName)||string.IsNullOrWhiteSpace(message))return;
        lock(Sync)
        {
            var cfg=LoadConfig();
            AppendAwaitingDelivery(cfg,agentName,terminalId,sender,reason,message,mode,verdict,verdictReason,DateTime.UtcNow,sourcePlugin,sourceFunction);
            SaveConfig(cfg);
        }
    }

    /// <summary>
    /// Works on the given config without locking, so callers sharing the config must hold Sync. It
    /// creates the config, agent entry and list as needed. A non-dead-letter row with the same
    /// message, the same source plugin and function, the same target agent and, when a terminal is
    /// given, the same terminal is updated in place instead of duplicated.
    /// </summary>
    static AgentComposerPlugin.AwaitingDelivery AppendAwaitingDelivery(AgentComposerPlugin.Config c,string agentName,string terminalId,string sender,string reason,string message,string mode,string verdict,string verdictReason,DateTime nowUtc,string sourcePlugin="",string sourceFunction="")
    {
        c ??= new AgentComposerPlugin.Config();
        c.Agents ??= new Dictionary<string,AgentComposerPlugin.AgentMeta>();
        if(!c.Agents.TryGetValue(agentName,out var meta)||meta==null)
        {
            meta=new AgentComposerPlugin.AgentMeta();
            c.Agents[agentName]=meta;
        }
        meta.AwaitingDeliveries??=new List<AgentComposerPlugin.AwaitingDelivery>();
        var now=nowUtc.ToUniversalTime();
        var iso=now.ToString("O");
        var existing=meta.AwaitingDeliveries.FirstOrDefault(x=>!IsDeadLetter(x)&&string.Equals(x.Message,message,StringComparison.Ordinal)&&string.Equals(x.SourcePlugin,sourcePlugin,StringComparison.OrdinalIgnoreCase)&&string.Equals(x.SourceFunction,sourceFunction,StringComparison.OrdinalIgnoreCase)&&
            string.Equals(x.TargetAgentName,agentName,StringComparison.OrdinalIgnoreCase)&&
            (string.IsNullOrWhiteSpace(terminalId)||string.Equals(x.TerminalId,terminalId,StringComparison.Ordinal)));
        // The merge bumps Attempts and refreshes verdict and retry time. A stored terminal id is
        // kept and only filled in when blank, and any row with a terminal is switched to the tui
        // transport.
        if(existing!=null)
        {
            existing.Attempts++;
            existing.Verdict=verdict??existing.Verdict;
            existing.VerdictReason=FirstNonEmpty(verdictReason,existing.VerdictReason);
            existing.RetryAfterAt=ComputeRetryAfter(verdict,nowUtc);
            existing.UpdatedAt=iso;
            if(string.IsNullOrWhiteSpace(existing.TerminalId))existing.TerminalId=terminalId??"";
            if(!string.IsNullOrWhiteSpace(existing.TerminalId))existing.Transport="tui";
            if(string.IsNullOrWhiteSpace(existing.ExpectedAgentName))existing.ExpectedAgentName=agentName;
            EnforceAwaitingRetention(meta,nowUtc);
            return existing;
        }
        // Without a terminal id the row is dead on arrival, with the verdict or
        // "missing-terminal-id" as its reason. Workflow rows expire after 30 minutes and others
        // after 24 hours, so a workflow row queued at 10:00Z expires at 10:30Z.
        var pending=new AgentComposerPlugin.AwaitingDelivery
        {
            Id=NewId(),
            TargetAgentName=agentName,
            TerminalId=terminalId??"",
            Transport="tui",
            ExpectedAgentName=agentName,
            SenderName=sender??"",
            SourcePlugin=sourcePlugin??"",
            SourceFunction=sourceFunction??"",
            Reason=reason??"",
            Message=message,
            Prompt=message,
            Mode=FirstNonEmpty(mode,"queue"),
            Verdict=verdict??"",
            VerdictReason=verdictReason??"",
            RetryAfterAt=ComputeRetryAfter(verdict,nowUtc),
            Attempts=1,
            QueuedAt=iso,
            UpdatedAt=iso,
            State=string.IsNullOrWhiteSpace(terminalId)?"dead-letter":"pending",
            ExpiresAt=nowUtc.Add(IsWorkflowDelivery(sender,reason)?TimeSpan.FromMinutes(30):TimeSpan.FromHours(24)).ToUniversalTime().ToString("O"),
            DeadLetterAt=string.IsNullOrWhiteSpace(terminalId)?iso:"",
            DeadLetterReason=string.IsNullOrWhiteSpace(terminalId)?FirstNonEmpty(verdict,"missing-terminal-id"):"",
        };
        // Workflow toggles are level signals, not durable command logs. A newer
        // message from the same workflow emitter makes every older workflow row
        // for this endpoint stale.
        if(IsWorkflowDelivery(sender,reason)&&!string.IsNullOrWhiteSpace(terminalId))
        {
            // This runs before the new row is added, so the new row never supersedes itself.
            // Inflight rows are left alone, and each stale row points to its successor through
            // SupersededBy.
            foreach(var stale in meta.AwaitingDeliveries.Where(x=>!IsDeadLetter(x)&&!string.Equals(x.State,"inflight",StringComparison.OrdinalIgnoreCase)&&string.Equals(x.TerminalId,terminalId,StringComparison.Ordinal)&&string.Equals(x.SenderName,sender??"",StringComparison.OrdinalIgnoreCase)&&string.Equals(x.Reason,reason??"",StringComparison.OrdinalIgnoreCase)))
            {
                stale.State="dead-letter";
                stale.DeadLetterAt=iso;
                stale.DeadLetterReason="superseded";
                stale.SupersededBy=pending.Id;
                stale.ClaimId="";
                stale.ClaimedAt="";
                stale.UpdatedAt=iso;
            }
        }
        // Retention runs after the add, so the new row itself may be dead-lettered if the active
        // queue is over its cap.
        meta.AwaitingDeliveries.Add(pending);
        EnforceAwaitingRetention(meta,nowUtc);
        return pending;
    }
    internal static AgentComposerPlugin.AwaitingDelivery InternalAppendAwaitingDeliveryForTest(AgentComposerPlugin.Config c,string agentName,string terminalId,string sender,string reason,string message,string mode,string verdict,DateTime nowUtc)
    {
        // The verdict is passed as both verdict and verdictReason, with fixed source names.
        return AppendAwaitingDelivery(c,agentName,terminalId,sender,reason,message,mode,verdict,verdict,nowUtc,"test","awaiting-delivery");
    }
    internal static bool IsDeadLetter(AgentComposerPlugin.AwaitingDelivery entry)=>string.Equals(entry?.State,"dead-letter",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Case-insensitive match; a null verdict is never permanent. On flush failure a permanent
    /// verdict dead-letters the row instead of retrying it.
    /// </summary>
    internal static bool IsPermanentDeliveryVerdict(string verdict)=>(verdict??"").ToLowerInvariant() is "auth_required" or "usage_limit" or "ambiguous_target" or "not_found" or "no_terminal_id" or "terminal_not_found" or "terminal_binding_mismatch" or "terminal_setup_blocked";
    /// <summary>
    /// A missing or unparseable ExpiresAt means the row never expires.
    /// </summary>
    internal static bool AwaitingDeliveryExpired(AgentComposerPlugin.AwaitingDelivery entry,DateTime nowUtc)=>DateTime.TryParse(entry?.ExpiresAt,null,System.Globalization.DateTimeStyles.RoundtripKind,out var expires)&&nowUtc.ToUniversalTime()>=expires.ToUniversalTime();
    internal static void MarkAwaitingDeadLetter(AgentComposerPlugin.AwaitingDelivery entry,DateTime nowUtc,string reason)
    {
        if(entry==null)return;
        var iso=nowUtc.ToUniversalTime().ToString("O");
        entry.State="dead-letter";
        entry.DeadLetterAt=iso;
        entry.DeadLetterReason=FirstNonEmpty(reason,"dead-letter");
        entry.ClaimId="";
        entry.ClaimedAt="";
        entry.UpdatedAt=iso;
    }
    /// <summary>
    /// Active rows above MaxActiveAwaitingPerAgent are handled first: the newest non-inflight ones
    /// are dead-lettered and audited, and a missing QueuedAt sorts as newest. Inflight rows count
    /// toward the cap but are never chosen, so with 5 active rows, a cap of 3 and 1 inflight, two
    /// of the other four are rejected. Then dead letters, including those just marked, above
    /// MaxDeadLetterAwaitingPerAgent are removed oldest first. The return value reports whether
    /// anything changed.
    /// </summary>
    internal static bool EnforceAwaitingRetention(AgentComposerPlugin.AgentMeta meta,DateTime nowUtc)
    {
        if(meta?.AwaitingDeliveries==null)return false;
        var changed=false;
        meta.DeliveryQueueAudit??=new AgentComposerPlugin.DeliveryQueueAudit();
        var active=meta.AwaitingDeliveries.Where(entry=>entry!=null&&!IsDeadLetter(entry)).ToList();
        var activeOverflow=Math.Max(0,active.Count-MaxActiveAwaitingPerAgent);
        foreach(var overflow in active.Where(entry=>!string.Equals(entry.State,"inflight",StringComparison.OrdinalIgnoreCase)).OrderByDescending(entry=>ParseAwaitingTimestamp(entry.QueuedAt)??DateTime.MaxValue).Take(activeOverflow))
        {
            MarkAwaitingDeadLetter(overflow,nowUtc,"active-queue-overflow-rejected-newest");
            meta.DeliveryQueueAudit.Overflowed++;
            meta.DeliveryQueueAudit.LastOverflowAt=nowUtc.ToUniversalTime().ToString("O");
            meta.DeliveryQueueAudit.LastOverflowReason="active-queue-overflow-rejected-newest";
            changed=true;
        }
        // Age is taken from DeadLetterAt, then QueuedAt; rows with neither sort as oldest and are
        // pruned first.
        var deadLetters=meta.AwaitingDeliveries.Where(IsDeadLetter).OrderBy(entry=>ParseAwaitingTimestamp(entry.DeadLetterAt)??ParseAwaitingTimestamp(entry.QueuedAt)??DateTime.MinValue).ToList();
        var deadOverflow=Math.Max(0,deadLetters.Count-MaxDeadLetterAwaitingPerAgent);
        foreach(var old in deadLetters.Take(deadOverflow))
        {
            if(meta.AwaitingDeliveries.Remove(old))
            {
                meta.DeliveryQueueAudit.DeadLettersPruned++;
                changed=true;
            }
        }
        return changed;
    }
    /// <summary>
    /// Gives null when the text does not parse, and UTC otherwise.
    /// </summary>
    static DateTime? ParseAwaitingTimestamp(string value)=>DateTime.TryParse(value,null,System.Globalization.DateTimeStyles.RoundtripKind,out var parsed)?parsed.ToUniversalTime():null;
    /// <summary>
    /// Substring test on the lowercased sender and reason joined by a space. Example: sender
    /// "task-center" or reason "run loop" counts as workflow.
    /// </summary>
    static bool IsWorkflowDelivery(string sender,string reason)
    {
        var haystack=(sender+" "+reason).ToLowerInvariant();
        return haystack.Contains("nlang")||haystack.Contains("task-center")||haystack.Contains("workflow")||haystack.Contains("scheduled")||haystack.Contains("/loop")||haystack.Contains(" loop");
    }

    /// <summary>
    /// Maps the verdict, ignoring case, to the earliest next attempt. Example: rate_limited at
    /// 10:00Z gives 10:05Z. auth_required and unknown verdicts give "".
    /// </summary>
    internal static string ComputeRetryAfter(string verdict,DateTime? nowUtc=null)
    {
        var now=(nowUtc??DateTime.UtcNow).ToUniversalTime();
        return (verdict??"").ToLowerInvariant() switch
        {
            "usage_limit" => now.AddHours(1).ToString("O"),
            "auth_required" => "",
            "rate_limited" => now.AddMinutes(5).ToString("O"),
            "connection_broken" => now.AddMinutes(1).ToString("O"),
            "terminal_setup_blocked" => now.AddSeconds(30).ToString("O"),
            "background_wait" => now.AddSeconds(30).ToString("O"),
            "buffer_occupied" => now.AddSeconds(20).ToString("O"),
            "draft_occupied" => now.AddSeconds(60).ToString("O"),
            "agent_not_ready" => now.AddSeconds(20).ToString("O"),
            _ => ""
        };
    }
}
}
