/*
 * HTTP handlers for per-agent metadata held in the shared config: broadcasting to live terminals,
 * setting an agent's description, resources pad and focus, storing, reading and deleting SDK
 * invoker settings, and viewing or editing the awaiting delivery queue. Most write handlers parse
 * the body, require senderName (and often reason) when called with ai=true, then inside a lock on
 * Sync load the config, create an AgentMeta on demand, change it, save and answer with JSON. Queue
 * edits go through MutateAwaitingQueue, which reports a status code instead of writing the
 * response, so the handler saves only on success. Agent entries left with no data are dropped
 * through IsEmptyAgentMeta.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Kebab.Shared;
using Kebab.Shared.AgentComposer;
using Kebab.Shared.Json;
using Kebab.Shared.Models;
using static Kebab.DalnoLor.KebabHttp;

namespace Kebab.DalnoLor;

// =============================================================================
// AGENT COMPOSER — agent metadata, SDK invoker config, awaiting delivery queue
// =============================================================================

internal static partial class AgentComposerPlugin
{
    // ---- Broadcast: one message to every live virtual agent terminal ----
    private static bool AgentBroadcast(HTTPCtx ctx, bool ai)
    {
        // Each handler in this file returns true after writing a response, error paths included.
        // Here only AI callers must give senderName, reason and a valid source; human callers may
        // omit them, and "human-broadcast" is passed to ReadMessageSource for their source.
        var body = ParseBody(ctx);
        var senderName = body.GetPropertyOrDefault("senderName").GetStringOrDefault("");
        var reason = body.GetPropertyOrDefault("reason").GetStringOrDefault("");
        var message = ReadMessageMarkdown(body);
        var source = ReadMessageSource(body, ai, "human-broadcast");
        var attachments = ReadAttachments(body);
        if (ai && (string.IsNullOrEmpty(senderName) || string.IsNullOrEmpty(reason)))
        { Err400(ctx, "senderName + reason required"); return true; }
        if (ai && !ValidMessageSource(source.PluginId, source.Function))
        { Err400(ctx, "source.pluginId + source.function required"); return true; }

        var deliveries = new List<object>();
        var c = LoadConfig();
        // A null provider gives an empty terminal list, so the broadcast still answers ok with an
        // empty deliveries array.
        var terminals = AiTerminalsProvider?.Invoke() ?? new List<JsonElement>();
        foreach (var t in terminals)
        {
            var tid = t.TryGetProperty("id", out var tp) && tp.ValueKind == JsonValueKind.String ? tp.GetString() : null;
            var tname = t.TryGetProperty("name", out var np) && np.ValueKind == JsonValueKind.String ? np.GetString() : "";
            // Terminals without a string id or a non-empty name are skipped.
            if (string.IsNullOrEmpty(tid) || string.IsNullOrEmpty(tname)) continue;
            // Delivery is addressed by terminal name in "queue" mode, reusing the one config
            // snapshot and the same attachments for every terminal; each returned result is
            // collected as-is.
            deliveries.Add(DeliverAgentMessage(
                c, tname, senderName!, reason!, message, "queue", ai, attachments, true,
                "", null, null, null, 1500, "", "", null, 150,
                source.PluginId, source.Function));
        }
        Json(ctx.Response, 200, new { ok = true, deliveries });
        return true;
    }

    // ---- Set an agent's description or resources pad ----
    private static bool SetAgentField(HTTPCtx ctx, string agentName, string field, bool ai)
    {
        var body = ParseBody(ctx);
        if (ai && string.IsNullOrEmpty(body.GetPropertyOrDefault("senderName").GetStringOrDefault(""))) { Err400(ctx, "senderName required"); return true; }
        if (ai && string.IsNullOrEmpty(body.GetPropertyOrDefault("reason").GetStringOrDefault(""))) { Err400(ctx, "reason required"); return true; }

        // A missing property stores "" rather than null; a field name other than these two yields
        // null, and neither property is written below, though the agent entry is still created and
        // saved.
        string? val = field switch
        {
            "description"   => body.GetPropertyOrDefault("description").GetStringOrDefault(""),
            "resourcesPad"  => body.GetPropertyOrDefault("resourcesPad").GetStringOrDefault(""),
            _ => null
        };

        // The load, change and save run under Sync so another handler holding the same lock cannot
        // interleave its own load and save with this one.
        lock (Sync)
        {
            var c = LoadConfig();
            if (!c.Agents.TryGetValue(agentName, out var am))
            {
                am = new AgentMeta();
                c.Agents[agentName] = am;
            }
            if (field == "description") am.Description = val;
            else if (field == "resourcesPad") am.ResourcesPad = val;
            SaveConfig(c);
            Json(ctx.Response, 200, new { ok = true, agentName, field, value = val });
        }
        return true;
    }

    // ---- Set an agent's focus  {enabled, contactAgentName} ----
    private static bool SetAgentFocus(HTTPCtx ctx, string agentName, bool ai)
    {
        var body = ParseBody(ctx);
        if (ai && string.IsNullOrEmpty(body.GetPropertyOrDefault("senderName").GetStringOrDefault(""))) { Err400(ctx, "senderName required"); return true; }
        // Only the JSON literal true enables focus; a missing value or the string "true" gives
        // false.
        var enabled = body.GetPropertyOrDefault("enabled").ValueKind == JsonValueKind.True;
        var contactAgentName = body.GetPropertyOrDefault("contactAgentName").GetStringOrDefault("");

        lock (Sync)
        {
            var c = LoadConfig();
            if (!c.Agents.TryGetValue(agentName, out var am))
            {
                am = new AgentMeta();
                c.Agents[agentName] = am;
            }
            // Focus is replaced as a whole, so an omitted contactAgentName resets to "" instead of
            // keeping the old value.
            am.Focus = new Kebab.Shared.AgentComposer.Focus { Enabled = enabled, ContactAgentName = contactAgentName };
            SaveConfig(c);
            Json(ctx.Response, 200, new { ok = true, agentName, focus = am.Focus });
        }
        return true;
    }

    // ---- Store SDK invoker config per agent  {enabled?, kind?, apiKey?,
    //      apiKeyRef?, baseUrl?, model?, system?} ----
    private static bool SetAgentSdk(HTTPCtx ctx, string agentName, bool ai)
    {
        var body = ParseBody(ctx);
        if (ai && string.IsNullOrEmpty(body.GetPropertyOrDefault("senderName").GetStringOrDefault(""))) { Err400(ctx, "senderName required"); return true; }
        if (ai && string.IsNullOrEmpty(body.GetPropertyOrDefault("reason").GetStringOrDefault(""))) { Err400(ctx, "reason required"); return true; }
        // apiKey and apiKeyRef default to "", while baseUrl, model and system default to null when
        // absent.
        var enabled = body.GetPropertyOrDefault("enabled").ValueKind == JsonValueKind.True;
        var kind = body.GetPropertyOrDefault("kind").GetStringOrDefault("");
        var apiKey = body.GetPropertyOrDefault("apiKey").GetStringOrDefault("");
        var apiKeyRef = body.GetPropertyOrDefault("apiKeyRef").GetStringOrDefault("");
        var baseUrl = body.GetPropertyOrDefault("baseUrl").GetStringOrDefault(null);
        var model = body.GetPropertyOrDefault("model").GetStringOrDefault(null);
        var system = body.GetPropertyOrDefault("system").GetStringOrDefault(null);
        // Enabling requires a kind that has a registered invoker.
        if (enabled && string.IsNullOrEmpty(kind))
        {
            // Checks run in order: missing kind, then a kind the registry cannot resolve, then a
            // profile that rejects SDK control. Disabling skips all three, so any kind string can
            // be stored with enabled=false.
            Err400(ctx, "kind required when enabled=true");
            return true;
        }
        if (enabled && Kebab.Shared.AgentComposer.SdkInvokerRegistry.Resolve(kind) == null)
        {
            Err400(ctx, $"unknown sdk kind: {kind}. Known: {string.Join(", ", Kebab.Shared.AgentComposer.SdkInvokerRegistry.KnownKinds)}");
            return true;
        }
        // Profiles without SDK support reject enabling; disabling is always allowed.
        var baseKind = Kebab.Shared.AgentComposer.AgentAdapterContract.BaseKindFromSdkKind(kind);
        // When no profile resolves for the base kind, enabling goes ahead; only a resolved profile
        // with SupportsSdk false gives the 409.
        var profile = AgentControlProfiles.Resolve(baseKind);
        if (enabled && profile != null && !profile.SupportsSdk)
        {
            Json(ctx.Response, 409, new
            {
                ok = false,
                error = $"{profile.DisplayName ?? profile.Kind} SDK control is disabled: {profile.AdapterStatusReason}",
                sourceUrl = profile.SourceUrl,
                support = "not-implemented",
                state = "not_implemented"
            });
            return true;
        }
        lock (Sync)
        {
            var c = LoadConfig();
            if (!c.Agents.TryGetValue(agentName, out var am))
            {
                am = new AgentMeta();
                c.Agents[agentName] = am;
            }
            // The SDK config is replaced wholesale, so any field left out of this request is
            // cleared, including a previously stored key.
            am.Sdk = new SdkAgentConfig
            {
                Enabled = enabled,
                Kind = kind,
                ApiKey = apiKey,
                ApiKeyRef = apiKeyRef,
                BaseUrl = baseUrl,
                Model = model,
                System = system
            };
            SaveConfig(c);
            // Never echo the plaintext key back; operators read sdk via
            // GET (same redaction applied below).
            Json(ctx.Response, 200, new { ok = true, agentName, sdk = RedactSdk(am.Sdk) });
        }
        return true;
    }

    // ---- Redacted SDK invoker config ----
    private static bool GetAgentSdk(HTTPCtx ctx, string agentName)
    {
        Json(ctx.Response, 200, BuildAgentSdkPayload(agentName));
        return true;
    }

    // ---- Clear stored SDK config (credential cleanup) ----
    private static bool DeleteAgentSdk(HTTPCtx ctx, string agentName, bool ai)
    {
        // Only AI callers need a body; human callers delete without one.
        if (ai)
        {
            var body = ParseBody(ctx);
            var senderName = body.GetPropertyOrDefault("senderName").GetStringOrDefault("");
            if (string.IsNullOrEmpty(senderName)) { Err400(ctx, "senderName required"); return true; }
            var reason = body.GetPropertyOrDefault("reason").GetStringOrDefault("");
            if (string.IsNullOrEmpty(reason)) { Err400(ctx, "reason required"); return true; }
        }
        bool removed;
        lock (Sync)
        {
            var c = LoadConfig();
            // The config is saved only when something was removed, so deleting an absent SDK
            // config writes nothing and answers removed=false.
            removed = RemoveAgentSdk(c, agentName);
            if (removed) SaveConfig(c);
        }
        // Idempotent: reports `removed` instead of pretending every absent SDK
        // config existed.
        Json(ctx.Response, 200, new { ok = true, agentName, removed, sdk = (object?)null });
        return true;
    }

    /// <summary>
    /// An unknown agent or one without SDK settings gives sdk=null in the payload.
    /// </summary>
    private static object BuildAgentSdkPayload(string agentName)
    {
        lock (Sync)
        {
            var c = LoadConfig();
            c.Agents.TryGetValue(agentName, out var am);
            return new { ok = true, agentName, sdk = RedactSdk(am?.Sdk) };
        }
    }

    /// <summary>
    /// The key itself is never returned: apiKeyConfigured is true when a literal key is stored or
    /// ResolveApiKey yields one, system is reduced to a flag, and baseUrl goes through
    /// RedactSensitiveText with the config. supported is always true here.
    /// </summary>
    private static object? RedactSdk(SdkAgentConfig? s)
    {
        if (s == null) return null;
        return new
        {
            enabled = s.Enabled,
            kind = s.Kind,
            apiKeyConfigured = !string.IsNullOrEmpty(s.ApiKey)
                || !string.IsNullOrEmpty(Kebab.Shared.AgentComposer.AgentAdapterContract.ResolveApiKey(s)),
            apiKeyRefConfigured = !string.IsNullOrWhiteSpace(s.ApiKeyRef),
            baseUrl = Kebab.Shared.AgentComposer.AgentAdapterContract.RedactSensitiveText(s.BaseUrl, s),
            model = s.Model,
            systemConfigured = !string.IsNullOrEmpty(s.System),
            state = Kebab.Shared.AgentComposer.AgentAdapterContract.ProbeConfigState(s),
            sourceUrl = ResolveSdkSourceUrl(s.Kind),
            supported = true
        };
    }

    /// <summary>
    /// Returns "" when no profile matches the base kind.
    /// </summary>
    private static string ResolveSdkSourceUrl(string? kind)
    {
        var baseKind = Kebab.Shared.AgentComposer.AgentAdapterContract.BaseKindFromSdkKind(kind);
        var profile = AgentControlProfiles.Resolve(baseKind);
        return profile?.SourceUrl ?? "";
    }

    /// <summary>
    /// The label falls back from the profile's DisplayName to sdk.Kind to "SDK agent". For an
    /// unprofiled kind "foo" the text is "foo SDK state=&lt;state&gt;: SDK invoker configured".
    /// </summary>
    private static string BuildSdkAdapterStateReason(Kebab.Shared.AgentComposer.SdkAgentConfig? sdk)
    {
        // sdk metadata only, never apiKey itself.
        if (sdk == null) return "sdk agent not configured";
        var baseKind = Kebab.Shared.AgentComposer.AgentAdapterContract.BaseKindFromSdkKind(sdk.Kind);
        var state = Kebab.Shared.AgentComposer.AgentAdapterContract.ProbeConfigState(sdk);
        var profile = AgentControlProfiles.Resolve(baseKind);
        var label = profile?.DisplayName ?? sdk.Kind ?? "SDK agent";
        var reason = profile?.AdapterStatusReason ?? "SDK invoker configured";
        return $"{label} SDK state={state}: {reason}";
    }

    /// <summary>
    /// Returns false for a null config, a blank name, an unknown agent or an agent without SDK
    /// settings; otherwise clears Sdk and drops the whole agent entry if nothing else remains.
    /// </summary>
    private static bool RemoveAgentSdk(Config? c, string agentName)
    {
        if (c == null || string.IsNullOrWhiteSpace(agentName)) return false;
        if (!c.Agents.TryGetValue(agentName, out var am) || am?.Sdk == null) return false;
        am.Sdk = null;
        if (IsEmptyAgentMeta(am)) c.Agents.Remove(agentName);
        return true;
    }

    /// <summary>
    /// An entry counts as empty only when every retained piece of data is absent. Nonzero audit
    /// counters keep it, so those counts are not lost, and TUI settings count only when enabled and
    /// given a kind.
    /// </summary>
    private static bool IsEmptyAgentMeta(AgentMeta? meta)
    {
        if (meta == null) return true;
        if (!string.IsNullOrWhiteSpace(meta.Description)) return false;
        if (!string.IsNullOrWhiteSpace(meta.ResourcesPad)) return false;
        if (meta.AwaitingDeliveries != null && meta.AwaitingDeliveries.Count > 0) return false;
        if ((meta.DeliveryQueueAudit?.Overflowed ?? 0) > 0 || (meta.DeliveryQueueAudit?.DeadLettersPruned ?? 0) > 0) return false;
        if (meta.Focus != null && (meta.Focus.Enabled || !string.IsNullOrWhiteSpace(meta.Focus.ContactAgentName))) return false;
        if ((meta.Tui?.Enabled ?? false) && !string.IsNullOrWhiteSpace(meta.Tui?.Kind)) return false;
        if (meta.Sdk != null) return false;
        return true;
    }

    // Test-only seam for targeted cleanup coverage.
    internal static bool InternalRemoveAgentSdkForTest(Config? c, string agentName)
        => RemoveAgentSdk(c, agentName);

    // ---- Set the calling agent's own focus ----
    private static bool SetSelfFocus(HTTPCtx ctx)
    {
        // The target agent is the caller's own senderName, so this route can only change the
        // caller's focus; the delegated handler then applies its AI checks.
        var body = ParseBody(ctx);
        var senderName = body.GetPropertyOrDefault("senderName").GetStringOrDefault("");
        if (string.IsNullOrEmpty(senderName)) { Err400(ctx, "senderName required"); return true; }
        return SetAgentFocus(ctx, senderName, ai: true);
    }

    // ---- Set the calling agent's own resources pad ----
    private static bool SetSelfResourcesPad(HTTPCtx ctx)
    {
        // Same pattern as SetSelfFocus: the resources pad written is the one of the agent named in
        // senderName.
        var body = ParseBody(ctx);
        var senderName = body.GetPropertyOrDefault("senderName").GetStringOrDefault("");
        if (string.IsNullOrEmpty(senderName)) { Err400(ctx, "senderName required"); return true; }
        return SetAgentField(ctx, senderName, "resourcesPad", ai: true);
    }

    /// <summary>
    /// Read-only: nothing is saved, and an unknown agent reports an empty list. count is pending
    /// plus inflight and leaves dead letters out.
    /// </summary>
    private static bool GetAwaitingSend(HTTPCtx ctx, string agentName)
    {
        lock (Sync)
        {
            var c = LoadConfig();
            c.Agents.TryGetValue(agentName, out var meta);
            var list = meta?.AwaitingDeliveries ?? new List<AwaitingDelivery>();
            var m = AwaitingMetrics(list, meta?.DeliveryQueueAudit);
            Json(ctx.Response, 200, new
            {
                ok                  = true,
                agentName,
                count               = m.Pending + m.Inflight,
                pending             = m.Pending,
                inflight            = m.Inflight,
                deadLetter          = m.DeadLetter,
                overflowed          = m.Overflowed,
                deadLettersPruned   = m.DeadLettersPruned,
                activeLimit         = m.ActiveLimit,
                deadLetterLimit     = m.DeadLetterLimit,
                oldestQueuedAt      = m.OldestQueuedAt,
                terminalIds         = m.TerminalIds,
                messages            = list
            });
        }
        return true;
    }

    // Replace, edit, delete or clear entries of the agent's awaiting delivery queue.
    private static bool SetAwaitingSend(HTTPCtx ctx, string agentName, bool ai)
    {
        var body = ParseBody(ctx);
        if (ai && string.IsNullOrEmpty(body.GetPropertyOrDefault("senderName").GetStringOrDefault("")))
        { Err400(ctx, "senderName required"); return true; }
        lock (Sync)
        {
            var c = LoadConfig();
            // The terminal lookup is passed as a callback so it runs only when the request
            // replaces the queue. Every error path returns before the queue is changed, and the
            // config is saved only on 200, so a failed request leaves the stored queue as it was.
            var result = MutateAwaitingQueue(c, agentName, body, DateTime.UtcNow, () => ResolveQueueTerminalId(c, agentName));
            if (result.StatusCode != 200)
            { Json(ctx.Response, result.StatusCode, new { ok = false, error = result.Error }); return true; }
            SaveConfig(c);
            Json(ctx.Response, 200, new { ok = true, agentName, count = result.Queue.Count, messages = result.Queue });
        }
        return true;
    }

    /// <summary>
    /// The branches are checked in order: clear wins over queue[], which wins over id. The time and
    /// terminal lookup come from the caller. A null config or agent map is replaced with a fresh
    /// one, and the agent entry is created if missing.
    /// </summary>
    private static AwaitingMutationResult MutateAwaitingQueue(Config? c, string agentName, JsonElement body, DateTime nowUtc, Func<string>? terminalResolver)
    {
        var result = new AwaitingMutationResult();
        c ??= new Config();
        c.Agents ??= new Dictionary<string, AgentMeta>(StringComparer.OrdinalIgnoreCase);
        if (!c.Agents.TryGetValue(agentName, out var meta) || meta == null)
            c.Agents[agentName] = meta = new AgentMeta();
        meta.AwaitingDeliveries ??= new List<AwaitingDelivery>();
        result.Queue = meta.AwaitingDeliveries;

        // Server-owned fields are refused at the top level of the body; the first one found is
        // named in the 400.
        var serverField = body.EnumerateObject().Select(property => property.Name).FirstOrDefault(AwaitingServerFields.Contains);
        if (!string.IsNullOrWhiteSpace(serverField))
            return MutationBadRequest(result, $"queue field '{serverField}' is server-owned");

        // A body of {"value": ""} also counts as clear, like {"clear": true}.
        var clear = body.GetPropertyOrDefault("clear").ValueKind == JsonValueKind.True
            || (body.GetPropertyOrDefault("value").ValueKind == JsonValueKind.String && string.IsNullOrEmpty(body.GetProperty("value").GetString()));
        var queue = body.GetPropertyOrDefault("queue");
        var editId = body.GetPropertyOrDefault("id").GetStringOrDefault("");
        // Clearing or replacing is refused while any entry is inflight, meaning state "inflight"
        // or a non-blank ClaimId.
        if ((clear || queue.ValueKind == JsonValueKind.Array) && meta.AwaitingDeliveries.Any(IsInflight))
            return MutationConflict(result, "queue contains an inflight delivery; claim-aware cancellation is required");

        if (clear)
        {
            meta.AwaitingDeliveries.Clear();
            result.Changed = true;
        }
        else if (queue.ValueKind == JsonValueKind.Array)
        {
            // Every entry is checked before any is built, so one bad entry leaves the existing
            // queue untouched.
            var items = queue.EnumerateArray().ToList();
            if (items.Any(item => item.ValueKind != JsonValueKind.Object))
                return MutationBadRequest(result, "queue entries must be objects");
            foreach (var item in items)
            {
                var unsupported = item.EnumerateObject().Select(property => property.Name).FirstOrDefault(name => !AwaitingContentFields.Contains(name));
                if (!string.IsNullOrWhiteSpace(unsupported))
                    return MutationBadRequest(result, $"queue field '{unsupported}' is server-owned or unsupported");
                if (string.IsNullOrWhiteSpace(item.GetPropertyOrDefault("message").GetStringOrDefault("")))
                    return MutationBadRequest(result, "queue entry message is required");
            }
            var terminalId = terminalResolver?.Invoke() ?? "";
            // An empty array needs no terminal, so {"queue": []} empties the queue even when no
            // terminal binding can be found.
            if (items.Count > 0 && string.IsNullOrWhiteSpace(terminalId))
                return MutationConflict(result, "no unique server-owned terminal binding is available");
            // Each replacement entry is built fresh with a new id and pending state, all bound to
            // the same resolved terminal.
            var replaced = items.Select(item => CreateClientAwaitingDelivery(agentName, terminalId, item, nowUtc)).ToList();
            meta.AwaitingDeliveries = replaced;
            result.Queue = replaced;
            result.Changed = true;
        }
        else if (!string.IsNullOrEmpty(editId))
        {
            // Ids are compared with ordinal string equality; an inflight entry can be neither
            // edited nor deleted.
            var entry = meta.AwaitingDeliveries.FirstOrDefault(candidate => candidate?.Id == editId);
            if (entry == null) return MutationNotFound(result, "queue entry not found");
            if (IsInflight(entry)) return MutationConflict(result, "delivery is inflight; claim-aware cancellation is required");
            if (body.GetPropertyOrDefault("delete").ValueKind == JsonValueKind.True)
            {
                meta.AwaitingDeliveries.Remove(entry);
                result.Changed = true;
            }
            else
            {
                // Only content fields given as JSON strings are applied; other value kinds are
                // ignored, and if none applied the request is a 400.
                foreach (var field in AwaitingContentFields)
                {
                    var value = body.GetPropertyOrDefault(field);
                    if (value.ValueKind == JsonValueKind.String)
                    {
                        SetAwaitingContent(entry, field, value.GetString() ?? "");
                        result.Changed = true;
                    }
                }
                if (!result.Changed) return MutationBadRequest(result, "no editable content field was supplied");
                // UpdatedAt is refreshed on content edits only; a delete sets no timestamp.
                entry.UpdatedAt = nowUtc.ToUniversalTime().ToString("O");
            }
        }
        else
        {
            return MutationBadRequest(result, "expected one of: queue[], id, clear");
        }

        // Retention runs on every successful path, and the queue is read again afterwards so the
        // result shows what retention left.
        EnforceAwaitingRetention(meta, nowUtc);
        result.Queue = meta.AwaitingDeliveries;
        // An agent whose last data was cleared is dropped from the config; result.Queue still
        // holds the list for the response.
        if (IsEmptyAgentMeta(meta)) c.Agents.Remove(agentName);
        return result;
    }

    /// <summary>
    /// Defaults when an item omits a field: sender "human", reason "manual queue replacement",
    /// prompt equal to message, mode "queue". Expiry is 24 hours after nowUtc, so 10:00 UTC gives
    /// 10:00 UTC on the next day.
    /// </summary>
    private static AwaitingDelivery CreateClientAwaitingDelivery(string agentName, string terminalId, JsonElement item, DateTime nowUtc)
    {
        var now = nowUtc.ToUniversalTime().ToString("O");
        var message = item.GetPropertyOrDefault("message").GetStringOrDefault("");
        var sendAt = item.GetPropertyOrDefault("sendAt").GetStringOrDefault("");
        // A sendAt without an offset is read as local time and stored as UTC in round-trip format;
        // a missing or unparseable value leaves RetryAfterAt as "".
        var retryAfterAt = DateTime.TryParse(sendAt, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed.ToUniversalTime().ToString("O")
            : "";
        return new AwaitingDelivery
        {
            RetryAfterAt = retryAfterAt,
            Id = NewId(),
            TargetAgentName = agentName,
            ExpectedAgentName = agentName,
            TerminalId = terminalId,
            Transport = "tui",
            State = "pending",
            SenderName = item.GetPropertyOrDefault("senderName").GetStringOrDefault("human"),
            Reason = item.GetPropertyOrDefault("reason").GetStringOrDefault("manual queue replacement"),
            Message = message,
            Prompt = item.GetPropertyOrDefault("prompt").GetStringOrDefault(message),
            Mode = item.GetPropertyOrDefault("mode").GetStringOrDefault("queue"),
            Verdict = "manual_queued",
            Attempts = 0,
            QueuedAt = now,
            UpdatedAt = now,
            ExpiresAt = nowUtc.AddHours(24).ToUniversalTime().ToString("O")
        };
    }

    private static void SetAwaitingContent(AwaitingDelivery entry, string field, string value)
    {
        // Field names outside these cases are ignored. An unparseable sendAt clears RetryAfterAt
        // to "" instead of keeping the old time.
        switch (field)
        {
            case "message": entry.Message = value; break;
            case "prompt": entry.Prompt = value; break;
            case "senderName": entry.SenderName = value; break;
            case "reason": entry.Reason = value; break;
            case "mode": entry.Mode = value; break;
            case "sendAt":
                entry.RetryAfterAt = DateTime.TryParse(value, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal, out var sendAt)
                    ? sendAt.ToUniversalTime().ToString("O")
                    : "";
                break;
        }
    }

    /// <summary>
    /// A null entry is never inflight, since both checks see null.
    /// </summary>
    private static bool IsInflight(AwaitingDelivery? entry)
        => string.Equals(entry?.State, "inflight", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(entry?.ClaimId);

    private static AwaitingMutationResult MutationBadRequest(AwaitingMutationResult result, string error)
        => MutationError(result, 400, error);

    private static AwaitingMutationResult MutationConflict(AwaitingMutationResult result, string error)
        => MutationError(result, 409, error);

    private static AwaitingMutationResult MutationNotFound(AwaitingMutationResult result, string error)
        => MutationError(result, 404, error);

    /// <summary>
    /// Sets the status code and error on the same result and returns it. Queue stays set and
    /// Changed stays false on every error path in MutateAwaitingQueue.
    /// </summary>
    private static AwaitingMutationResult MutationError(AwaitingMutationResult result, int status, string error)
    {
        result.StatusCode = status;
        result.Error = error;
        return result;
    }
}
