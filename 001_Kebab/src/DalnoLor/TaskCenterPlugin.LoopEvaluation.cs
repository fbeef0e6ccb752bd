/*
 * Decides, on each evaluation of a task list's loop, whether to send the list's follow-up prompt
 * to an agent, and sends it when every gate passes. EvaluateTaskLoopLocked builds a LoopMonitor
 * snapshot through BuildTaskLoopMonitor, records the observed agent state and the send and
 * quiet-time fields on the TaskList, then repeats the same gates against a freshly fetched agent
 * map and a live clock before calling DeliverLoopPrompt. DeliverLoopPrompt walks the delivery
 * candidates in order until one accepts the prompt. BuildTaskLoopMonitorResult turns a monitor
 * into a status sentence, and BuildAgentMap indexes raw agent JSON by name. The TaskList is
 * changed in place, and SaveList is called after each step that changes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Kebab.DalnoLor;

internal static partial class TaskCenterPlugin
{
    /// <summary>
    /// Returns a dictionary whose "skipped" flag says whether a prompt went out; when skipped,
    /// "reason" names the first gate that stopped it. currentMs clocks the first pass. The pre-send
    /// pass uses liveNowMs when given, else NowMs. The result keys differ per exit: some add
    /// "agentState", "agentReason" or "delivery", and only a success carries "task", "prompt" and
    /// "whySend".
    /// </summary>
    private static Dictionary<string, object?> EvaluateTaskLoopLocked(TaskList l, Dictionary<string, AgentInfo> agentsByName, long currentMs, Func<long>? liveNowMs = null)
    {
        // The monitor is built before the status checks, but only the all_finished exit below
        // reads it.
        var monitor = BuildTaskLoopMonitor(l, agentsByName, currentMs);
        if (l.Status != "running") return new() { ["skipped"] = true, ["reason"] = "not_running" };
        if (!l.LoopEnabled) return new() { ["skipped"] = true, ["reason"] = "stopped" };
        // No item has status "open". Any stored observation is cleared and LoopOkSend is set true
        // when the send gate currently forbids sending. SaveList runs only if one of these changed
        // anything, so repeated evaluations of a finished list do not rewrite it.
        if (!monitor.NeedsJobKeeping)
        {
            bool sideEffectsChanged = false;
            if (!string.IsNullOrWhiteSpace(l.LoopObservedAgentState) || !string.IsNullOrWhiteSpace(l.LoopObservedAgentStateSinceAt))
            {
                ResetTaskLoopObservation(l);
                sideEffectsChanged = true;
            }
            if (!IsTaskLoopSendAllowed(l))
            {
                l.LoopOkSend = true;
                sideEffectsChanged = true;
            }
            if (sideEffectsChanged) SaveList(l);
            return new() { ["skipped"] = true, ["reason"] = "all_finished", ["monitorResult"] = monitor.Result };
        }

        // A DoNotCallBeforeAt that parses to 0 or less means there is no quiet window. Inside the
        // window, the observation and the usage-limit reminder are refreshed only while the
        // monitor still reports a usage-limit wait ending after now. Otherwise the method returns
        // without touching the list.
        var quietUntilMs = ParseTimestampMs(l.DoNotCallBeforeAt);
        if (quietUntilMs > 0 && currentMs < quietUntilMs)
        {
            if (monitor.UsageLimitQuietUntilMs > currentMs)
            {
                var observed = UpdateTaskLoopObservation(l, monitor.ObservationState, IsoFromMs(currentMs));
                bool reminderChanged = SyncTaskLoopUsageLimitDoNotCallBefore(l, monitor, currentMs);
                if (observed.Changed || reminderChanged)
                    SaveList(l);
                return new()
                {
                    ["skipped"] = true,
                    ["reason"] = "do_not_call_before",
                    ["agentState"] = observed.State,
                    ["monitorResult"] = monitor.Result,
                    ["agentReason"] = monitor.BlockedReason,
                };
            }
            return new() { ["skipped"] = true, ["reason"] = "do_not_call_before", ["monitorResult"] = monitor.Result };
        }

        // First pass. The observation is updated with the monitor's state key first, because
        // GetTaskLoopStableMs measures how long that key has held. The monitor is then rebuilt
        // with that stable time, since the first monitor computed StableMs before the update.
        var evaluationIso = IsoFromMs(currentMs);
        var observation = UpdateTaskLoopObservation(l, monitor.ObservationState, evaluationIso);
        if (observation.Changed)
            SaveList(l);
        var stableMonitor = BuildTaskLoopMonitor(l, agentsByName, currentMs, GetTaskLoopStableMs(l, monitor.ObservationState, currentMs));
        // A changed send gate alters fields that feed GetTaskLoopSendGate, so the monitor is
        // rebuilt once more to get SendAllowed and the cooldown figures from the saved values.
        if (SyncTaskLoopSendGate(l, stableMonitor, currentMs))
        {
            SaveList(l);
            stableMonitor = BuildTaskLoopMonitor(l, agentsByName, currentMs, GetTaskLoopStableMs(l, monitor.ObservationState, currentMs));
        }
        if (SyncTaskLoopUsageLimitDoNotCallBefore(l, stableMonitor, currentMs))
            SaveList(l);
        // "completed_not_sendable" means the awaited agent finished but failed the eligibility
        // check or is in a usage-limit or rate-limit wait. "agent_active" covers every other
        // not-ready state.
        if (!stableMonitor.ReadyToSend)
        {
            return new()
            {
                ["skipped"] = true,
                ["reason"] = stableMonitor.CompletedButNotSendable ? "completed_not_sendable" : "agent_active",
                ["agentState"] = observation.State,
                ["monitorResult"] = stableMonitor.Result,
                ["agentReason"] = stableMonitor.BlockedReason,
            };
        }

        // Readiness must also hold long enough. A missing or unparsable SinceAt, or a StableMs
        // below TaskLoopCompletedStableMs, gives "completed_grace". Cooldown is checked only after
        // the grace period has passed.
        var sinceMs = ParseTimestampMs(observation.SinceAt);
        if (sinceMs <= 0 || stableMonitor.StableMs < TaskLoopCompletedStableMs)
        {
            return new() { ["skipped"] = true, ["reason"] = "completed_grace", ["agentState"] = observation.State, ["monitorResult"] = stableMonitor.Result };
        }
        if (!stableMonitor.SendAllowed)
        {
            return new() { ["skipped"] = true, ["reason"] = "cooldown", ["agentState"] = observation.State, ["monitorResult"] = stableMonitor.Result };
        }

        // Second pass. The agentsByName map from the caller may be out of date by now, so the
        // agents are fetched again from AiTerminalsProvider (an empty list if none is set) and the
        // monitor, observation and gates are recomputed at the live time. Any change in between
        // stops the send with a "_before_send" reason.
        var preSendNowMs = liveNowMs?.Invoke() ?? NowMs();
        var preSendAgents = BuildAgentMap(AiTerminalsProvider?.Invoke() ?? new List<JsonElement>());
        var preSendMonitor = BuildTaskLoopMonitor(l, preSendAgents, preSendNowMs);
        var finalObservation = UpdateTaskLoopObservation(l, preSendMonitor.ObservationState, IsoFromMs(preSendNowMs));
        if (finalObservation.Changed)
            SaveList(l);
        // The stable time comes from preSendMonitor's state key, which the line above just stored
        // in the observation.
        var finalMonitor = BuildTaskLoopMonitor(l, preSendAgents, preSendNowMs, GetTaskLoopStableMs(l, preSendMonitor.ObservationState, preSendNowMs));
        if (SyncTaskLoopSendGate(l, finalMonitor, preSendNowMs))
        {
            SaveList(l);
            finalMonitor = BuildTaskLoopMonitor(l, preSendAgents, preSendNowMs, GetTaskLoopStableMs(l, preSendMonitor.ObservationState, preSendNowMs));
        }
        if (SyncTaskLoopUsageLimitDoNotCallBefore(l, finalMonitor, preSendNowMs))
            SaveList(l);
        if (!finalMonitor.ReadyToSend)
        {
            return new()
            {
                ["skipped"] = true,
                ["reason"] = finalMonitor.CompletedButNotSendable ? "completed_not_sendable_before_send" : "agent_reactivated_before_send",
                ["agentState"] = finalObservation.State,
                ["monitorResult"] = finalMonitor.Result,
                ["agentReason"] = finalMonitor.BlockedReason,
            };
        }

        var finalSinceMs = ParseTimestampMs(finalObservation.SinceAt);
        if (finalSinceMs <= 0 || finalMonitor.StableMs < TaskLoopCompletedStableMs)
        {
            return new()
            {
                ["skipped"] = true,
                ["reason"] = "completed_grace_before_send",
                ["agentState"] = finalObservation.State,
                ["monitorResult"] = finalMonitor.Result,
            };
        }
        if (!finalMonitor.SendAllowed)
        {
            return new()
            {
                ["skipped"] = true,
                ["reason"] = "cooldown_before_send",
                ["agentState"] = finalObservation.State,
                ["monitorResult"] = finalMonitor.Result,
            };
        }

        // Emergency delivery is used only when the head is broken and the monitor is not retrying
        // the head itself. The same flag goes to DeliverLoopPrompt, so the check here and the real
        // delivery build the same candidate list.
        bool emergencyOnBrokenHead = finalMonitor.BrokenHeadFallback && !finalMonitor.BrokenHeadSelfRetry;
        var candidates = TaskCenterPrompts.BuildTaskDeliveryCandidates(l, "", emergencyOnBrokenHead);
        // A known agent is preferred as the target. An unknown one is kept only so a named target
        // can pass the check. A missing target returns before any harness state is written.
        var targetCandidate = candidates.FirstOrDefault(c => c.AgentKnown) ?? candidates.FirstOrDefault();
        if (targetCandidate is null || string.IsNullOrEmpty(targetCandidate.AgentName))
        {
            return new()
            {
                ["skipped"] = true,
                ["reason"] = "target_missing_before_send",
                ["agentState"] = finalObservation.State,
                ["monitorResult"] = finalMonitor.Result,
            };
        }

        // The "sending-prompt" harness state and UpdatedAt are saved before delivery starts. If
        // DeliverLoopPrompt throws, nothing below runs and the saved state stays "sending-prompt".
        SetHarnessState(l, "sending-prompt", "task-center/loop");
        l.UpdatedAt = DateTime.UtcNow.ToString("O");
        SaveList(l);

        var attempt = DeliverLoopPrompt(l, emergencyOnBrokenHead);
        var prompt = attempt.Prompt ?? "";
        var delivery = attempt.Delivery ?? new();
        // A failed delivery still records LastLoopAt, LastLoopBy, the delivery and the prompt, and
        // clears LoopOkSend just as a success does. When the delivery reports a block time later
        // than preSendNowMs, that time becomes DoNotCallBeforeAt, and the quiet-window check at
        // the top of the next evaluation enforces it.
        if (!DeliverySucceeded(delivery))
        {
            var attemptedAtIso = DateTime.UtcNow.ToString("O");
            l.LastLoopAt = attemptedAtIso;
            l.LoopOkSend = false;
            l.LastLoopBy = "task-center/loop";
            l.LastLoopDelivery = delivery;
            l.LastLoopPrompt = prompt;
            long deliveryBlockedUntilMs = GetTaskLoopDeliveryBlockedUntilMs(delivery, preSendNowMs);
            if (deliveryBlockedUntilMs > preSendNowMs)
                l.DoNotCallBeforeAt = IsoFromMs(deliveryBlockedUntilMs);
            l.UpdatedAt = attemptedAtIso;
            if (string.IsNullOrEmpty(l.CreatedAt)) l.CreatedAt = l.UpdatedAt;
            SetHarnessState(l, "monitoring", "task-center/loop");
            SaveList(l);
            // Only the verdict "blocked_agent_active" maps to its own reason. Every other failed
            // verdict, including "target_missing" and "send_error", is reported as
            // "delivery_not_sent".
            var deliveryVerdict = DictString(delivery, "verdict");
            return new()
            {
                ["skipped"] = true,
                ["reason"] = deliveryVerdict == "blocked_agent_active"
                    ? "agent_reactivated_during_delivery"
                    : "delivery_not_sent",
                ["agentState"] = finalObservation.State,
                ["monitorResult"] = finalMonitor.Result,
                ["delivery"] = delivery,
                ["targetAgentName"] = attempt.TargetAgentName,
                ["fallbackUsed"] = attempt.FallbackUsed,
            };
        }

        // Success path. UpdatedAt is copied from LastLoopAt so both carry the same instant.
        // CreatedAt is filled only when empty. The harness returns to "monitoring" before the
        // final save.
        var whySend = BuildTaskLoopWhySend(finalMonitor.Result, attempt.TargetAgentName, attempt.FallbackUsed);
        l.LastLoopAt = DateTime.UtcNow.ToString("O");
        l.LoopOkSend = false;
        l.LastLoopBy = "task-center/loop";
        l.LastLoopDelivery = delivery;
        l.LastLoopPrompt = prompt;
        AppendAutoLog(l, attempt.TargetAgentName, whySend, prompt, delivery);
        l.UpdatedAt = l.LastLoopAt;
        if (string.IsNullOrEmpty(l.CreatedAt)) l.CreatedAt = l.UpdatedAt;
        SetHarnessState(l, "monitoring", "task-center/loop");
        SaveList(l);
        return new()
        {
            ["skipped"] = false,
            ["task"] = l,
            ["delivery"] = delivery,
            ["prompt"] = prompt,
            ["targetAgentName"] = attempt.TargetAgentName,
            ["fallbackUsed"] = attempt.FallbackUsed,
            ["whySend"] = whySend,
        };
    }

    /// <summary>
    /// Rebuilds the candidates with the same arguments as the caller and throws when there are
    /// none. Each candidate is tried in order, and the loop stops at the first delivery that
    /// DeliverySucceeded accepts. The last attempt is returned, which is the success or else the
    /// final failure. Example: with an unknown head followed by a known emergency whose send fails,
    /// the returned attempt is the emergency's, with its failure delivery.
    /// </summary>
    private static LoopAttempt DeliverLoopPrompt(TaskList l, bool emergencyOnBrokenHead)
    {
        var settings = LoadSettings();
        var candidates = TaskCenterPrompts.BuildTaskDeliveryCandidates(l, "", emergencyOnBrokenHead);
        if (candidates.Count == 0) throw new Exception("headAgentName or emergencyAgentName is required");
        LoopAttempt? lastAttempt = null;
        foreach (var candidate in candidates)
        {
            if (!candidate.AgentKnown)
            {
                // An unknown agent gets no handler call. Its attempt is recorded with an empty
                // prompt and a "target_missing" verdict, so it is what remains if every other
                // candidate is also skipped.
                lastAttempt = new()
                {
                    TargetAgentName = candidate.AgentName,
                    Role = candidate.Role,
                    Prompt = "",
                    Delivery = Obj(
                        ("success", false),
                        ("verdict", "target_missing"),
                        ("reason", "unknown agent: " + candidate.AgentName)),
                };
                continue;
            }
            // The prompt is built separately for each candidate from its name and terminal id, so
            // each fallback receives text addressed to itself.
            var prompt = TaskCenterPrompts.BuildTaskLoopPrompt(candidate.AgentName, candidate.TerminalId, l, settings.AutoMessageInstructions);
            Dictionary<string, object?> delivery;
            try
            {
                // A missing AgentDeliveryHandler is reported as a "send_unavailable" result rather
                // than an error. An exception from the handler is caught below and turned into a
                // "send_error" delivery, so the loop moves on to the next candidate.
                var result = TaskCenterPrompts.AgentDeliveryHandler == null
                    ? new TaskCenterPrompts.DeliveryResult { Success = false, Verdict = "send_unavailable", Reason = "sendAgentMessage is unavailable" }
                    : TaskCenterPrompts.AgentDeliveryHandler(candidate.AgentName, candidate.TerminalId, prompt, "task-center", "Task Center running follow-up for " + l.Name, "task-center.evaluateTaskLoop", true);
                delivery = DeliveryResultToDictionary(result);
            }
            catch (Exception ex)
            {
                delivery = Obj(
                    ("success", false),
                    ("verdict", "send_error"),
                    ("reason", ex.Message ?? ex.ToString()));
            }
            lastAttempt = new()
            {
                TargetAgentName = candidate.AgentName,
                Role = candidate.Role,
                Prompt = prompt,
                Delivery = delivery,
            };
            if (DeliverySucceeded(delivery))
                break;
        }
        return lastAttempt ?? new LoopAttempt
        {
            TargetAgentName = candidates[0].AgentName,
            Role = candidates[0].Role,
            Prompt = "",
            Delivery = Obj(
                ("success", false),
                ("verdict", "delivery_unavailable"),
                ("reason", "unable to deliver task prompt")),
        };
    }

    /// <summary>
    /// Builds one snapshot of the loop's state. Open items decide whether job keeping is needed.
    /// The head is taken from HeadAgentName, else AssignedAgentName, trimmed. Then exactly one
    /// branch sets the readiness and the observation key, in this priority: nothing open, head
    /// broken, all-involved mode, head missing, head state. The key string changes whenever the
    /// awaited condition changes, which restarts the stable time measured from the observation.
    /// </summary>
    private static LoopMonitor BuildTaskLoopMonitor(TaskList l,
        Dictionary<string, AgentInfo> agentsByName,
        long currentMs,
        long? stableMs = null)
    {
        var mode = NormalizeJobKeepingMode(l.JobKeepingMode);
        var incompleteCount = (l.Items ?? new List<Item>()).Count(i => i.Status == "open");
        bool needsJobKeeping = incompleteCount > 0;

        var headName = !string.IsNullOrWhiteSpace(l.HeadAgentName)
            ? l.HeadAgentName.Trim()
            : (l.AssignedAgentName ?? "").Trim();
        // The head is null when its name is empty or absent from agentsByName. A null head yields
        // an empty broken reason, so a missing head is handled as missing rather than as broken.
        var head = !string.IsNullOrEmpty(headName) && agentsByName.TryGetValue(headName, out var h) ? h : null;
        var emergencyName = (l.EmergencyAgentName ?? "").Trim();
        var emergency = !string.IsNullOrEmpty(emergencyName) && agentsByName.TryGetValue(emergencyName, out var emergencyMatch) ? emergencyMatch : null;
        string headBrokenReason = head is not null ? FormatTaskLoopBrokenAgentReason(head) : "";
        var involvedNames = GetTaskInvolvedAgentNamesSorted(l);
        // An involved name missing from the map keeps a null Agent and an empty State.
        // CompletedEligible requires a non-null agent, whatever the eligibility check returns.
        var involved = involvedNames.Select(agentName =>
        {
            agentsByName.TryGetValue(agentName, out var agent);
            var agentState = (agent?.State ?? "").Trim().ToLowerInvariant();
            var eligibility = IsTaskLoopCompletedDeliveryEligible(agent);
            return new InvolvedAgent
            {
                Name = agentName,
                Agent = agent,
                State = agentState,
                CompletedEligible = agent != null && eligibility.Eligible,
                EligibilityReason = eligibility.Reason,
            };
        }).ToList();
        int totalInvolvedCount = involved.Count;
        int completedInvolvedCount = involved.Count(e => IsTaskLoopCompletedState(e.State));
        int completedEligibleCount = involved.Count(e => e.CompletedEligible);
        // With no involved agents this is false, so all-involved mode can never become ready on an
        // empty involved list.
        bool allInvolvedCompleted = totalInvolvedCount > 0 && completedEligibleCount == totalInvolvedCount;
        bool completedButNotSendable = false;
        string blockedReason = "";
        long usageLimitQuietUntilMs = 0;
        var observationState = mode + ":finished";
        var readyToSend = false;
        bool brokenHeadFallback = false;
        bool brokenHeadSelfRetry = false;
        if (!needsJobKeeping)
        {
            observationState = mode + ":finished";
        }
        else if (!string.IsNullOrEmpty(headBrokenReason))
        {
            // Any broken head sets BrokenHeadFallback, even when the head is retried itself rather
            // than replaced by the emergency agent.
            brokenHeadFallback = true;
            // During an active usage limit the head is retried itself but blocked. Quiet time runs
            // to the reset plus TaskLoopUsageLimitPostResetGraceMs, or to now plus
            // TaskLoopUsageLimitUnknownResetRecheckMs when the reset is unknown. The reset time is
            // part of the key; for example, a reset at 1700000 ms gives
            // "<mode>:head-usage-limit-wait:1700000", so a new reset time restarts stability.
            if (IsTaskLoopUsageLimitReason(headBrokenReason))
            {
                var usageLimit = GetTaskLoopUsageLimitWaitInfo(head, currentMs);
                if (usageLimit.Active)
                {
                    brokenHeadSelfRetry = true;
                    completedButNotSendable = true;
                    blockedReason = usageLimit.Reason;
                    usageLimitQuietUntilMs = usageLimit.ResetAtMs > 0
                        ? usageLimit.ResetAtMs + TaskLoopUsageLimitPostResetGraceMs
                        : currentMs + TaskLoopUsageLimitUnknownResetRecheckMs;
                    observationState = usageLimit.ResetAtMs <= 0
                        ? mode + ":head-usage-limit-wait:unknown"
                        : $"{mode}:head-usage-limit-wait:{usageLimit.ResetAtMs}";
                }
                else if (string.IsNullOrEmpty(emergencyName))
                {
                    // The usage limit is no longer active and no emergency agent is configured, so
                    // the head itself is made ready. Self-retry adds
                    // TaskLoopUsageLimitRetryCooldownMs to the send gate below. If an emergency
                    // agent is named, this case falls through to the emergency handling.
                    brokenHeadSelfRetry = true;
                    observationState = mode + ":head-retry:" + NormalizeTaskLoopObservationKeySegment(headBrokenReason, "broken");
                    readyToSend = true;
                }
            }
            else if (IsTaskLoopTransientProviderRateLimitReason(headBrokenReason)
                     || !string.IsNullOrEmpty(GetTaskLoopTransientProviderRateLimitEvidence(head)))
            {
                // A transient provider rate limit, shown either by the reason or by evidence on
                // the head, always blocks with a self-retry. The quiet time is the wait's reset
                // time, which is also embedded in the key.
                var transientWait = GetTaskLoopTransientProviderRateLimitWaitInfo(currentMs);
                brokenHeadSelfRetry = true;
                completedButNotSendable = true;
                blockedReason = transientWait.Reason;
                usageLimitQuietUntilMs = transientWait.ResetAtMs;
                observationState = $"{mode}:head-transient-rate-limit-wait:{transientWait.ResetAtMs}";
            }
            // This covers broken heads not handled by a self-retry or a block: no emergency is
            // configured, the named emergency is unknown, the emergency is completed (ready only
            // if eligible), or it is still waiting. In every case the key ends with the normalized
            // broken reason.
            if (!brokenHeadSelfRetry && !completedButNotSendable)
            {
                if (string.IsNullOrEmpty(emergencyName))
                {
                    observationState = mode + ":emergency:missing-config:" + NormalizeTaskLoopObservationKeySegment(headBrokenReason, "broken");
                    blockedReason = "emergency fallback not configured";
                }
                else if (emergency == null)
                {
                    observationState = $"{mode}:emergency:missing-{NormalizeTaskLoopObservationKeySegment(emergencyName, "emergency")}:{NormalizeTaskLoopObservationKeySegment(headBrokenReason, "broken")}";
                    blockedReason = "unknown emergency agent: " + emergencyName;
                }
                else
                {
                    var emergencyState = (emergency.State ?? "").Trim().ToLowerInvariant();
                    var emergencyEligibility = IsTaskLoopCompletedDeliveryEligible(emergency);
                    if (IsTaskLoopCompletedState(emergencyState))
                    {
                        observationState = mode + ":emergency:completed:" + NormalizeTaskLoopObservationKeySegment(headBrokenReason, "broken");
                        readyToSend = emergencyEligibility.Eligible;
                        if (!emergencyEligibility.Eligible)
                        {
                            completedButNotSendable = true;
                            blockedReason = emergencyEligibility.Reason;
                        }
                    }
                    else
                    {
                        observationState = $"{mode}:emergency:waiting:{NormalizeTaskLoopObservationKeySegment(string.IsNullOrEmpty(emergencyState) ? "unknown" : emergencyState, "unknown")}:{NormalizeTaskLoopObservationKeySegment(headBrokenReason, "broken")}";
                        // The blocked reason prefers the emergency agent's eligibility reason and
                        // falls back to its own Reason field.
                        blockedReason = !string.IsNullOrEmpty(emergencyEligibility.Reason)
                            ? emergencyEligibility.Reason
                            : (emergency.Reason ?? "").Trim();
                    }
                }
            }
        }
        else if (mode == "all-involved-completed")
        {
            // Ready only when every involved agent is eligible. When all are in a completed state
            // but some are ineligible, the first ineligible agent's reason is given. Otherwise the
            // key records the progress, as "waiting:1-3:" plus a segment for the first ineligible
            // agent when one of three is eligible.
            if (allInvolvedCompleted)
            {
                observationState = $"{mode}:completed:{completedInvolvedCount}-{totalInvolvedCount}";
                readyToSend = true;
            }
            else if (totalInvolvedCount > 0 && completedInvolvedCount == totalInvolvedCount)
            {
                observationState = $"{mode}:completed:{completedInvolvedCount}-{totalInvolvedCount}";
                completedButNotSendable = true;
                blockedReason = involved.FirstOrDefault(e => !e.CompletedEligible)?.EligibilityReason ?? "";
            }
            else
            {
                // The waiting segment describes the first ineligible agent: "missing-" plus its
                // name when it is not in the map, "completed-blocked-" plus its reason when it is
                // completed but ineligible, or else its normalized state.
                var waiting = involved.FirstOrDefault(e => !e.CompletedEligible);
                var waitingState = waiting != null
                    ? waiting.Agent == null
                        ? "missing-" + NormalizeTaskLoopObservationKeySegment(waiting.Name, "agent")
                        : IsTaskLoopCompletedState(waiting.State)
                            ? "completed-blocked-" + NormalizeTaskLoopObservationKeySegment(waiting.EligibilityReason, "unknown")
                            : NormalizeTaskLoopObservationKeySegment(string.IsNullOrEmpty(waiting.State) ? "unknown" : waiting.State, "unknown")
                    : "missing";
                observationState = $"{mode}:waiting:{completedEligibleCount}-{totalInvolvedCount}:{waitingState}";
            }
        }
        else if (head == null)
        {
            // The key separates a configured head that is absent from the map from a list with no
            // head name at all.
            observationState = !string.IsNullOrEmpty(headName)
                ? mode + ":waiting:missing-" + NormalizeTaskLoopObservationKeySegment(headName, "head")
                : mode + ":waiting:no-head";
        }
        else
        {
            // The head decides readiness by itself: completed and eligible means ready, completed
            // but ineligible means blocked with the eligibility reason, and any other state waits
            // under that state's name.
            var headEligibility = IsTaskLoopCompletedDeliveryEligible(head);
            var headState = (head.State ?? "").Trim().ToLowerInvariant();
            if (IsTaskLoopCompletedState(headState))
            {
                observationState = mode + ":completed";
                readyToSend = headEligibility.Eligible;
                if (!headEligibility.Eligible)
                {
                    completedButNotSendable = true;
                    blockedReason = headEligibility.Reason;
                }
            }
            else
            {
                observationState = mode + ":waiting:" + NormalizeTaskLoopObservationKeySegment(string.IsNullOrEmpty(headState) ? "unknown" : headState, "unknown");
            }
            if (headEligibility.Eligible && IsTaskLoopCompletedState(headState))
                readyToSend = true;
        }
        // A given stableMs is clamped at 0. Without one, the stable time is derived from the key
        // this call just computed.
        var effectiveStableMs = stableMs.HasValue ? Math.Max(0L, stableMs.Value) : GetTaskLoopStableMs(l, observationState, currentMs);
        // The extra cooldown applies only to a head self-retry. Every other case passes 0.
        var cooldown = GetTaskLoopSendGate(l,
            currentMs,
            readyToSend,
            brokenHeadSelfRetry ? TaskLoopUsageLimitRetryCooldownMs : 0);
        // CompletedStableEnough combines readiness, the send gate and the stable threshold.
        // EvaluateTaskLoopLocked checks these three conditions itself rather than reading this
        // flag.
        var result = new LoopMonitor
        {
            Mode = mode,
            NeedsJobKeeping = needsJobKeeping,
            IncompleteCount = incompleteCount,
            HeadAgentName = headName,
            HeadAgent = head,
            InvolvedAgents = involved,
            TotalInvolvedCount = totalInvolvedCount,
            CompletedEligibleCount = completedEligibleCount,
            ObservationState = observationState,
            StableMs = effectiveStableMs,
            ReadyToSend = readyToSend,
            SendAllowed = cooldown.SendAllowed,
            CooldownMs = cooldown.CooldownMs,
            CooldownRemainingMs = cooldown.CooldownRemainingMs,
            LastLoopMs = cooldown.LastLoopMs,
            CompletedButNotSendable = completedButNotSendable,
            BlockedReason = blockedReason,
            BrokenHeadFallback = brokenHeadFallback,
            BrokenHeadSelfRetry = brokenHeadSelfRetry,
            HeadBrokenReason = headBrokenReason,
            UsageLimitQuietUntilMs = usageLimitQuietUntilMs,
            EmergencyAgentName = emergencyName,
            EmergencyAgent = emergency,
            CompletedStableEnough = readyToSend && cooldown.SendAllowed && effectiveStableMs >= TaskLoopCompletedStableMs,
        };
        result.Result = BuildTaskLoopMonitorResult(
            result,
            completedCount: completedInvolvedCount,
            completedEligibleCount: completedEligibleCount,
            totalInvolvedCount: totalInvolvedCount);
        return result;
    }

    /// <summary>
    /// Picks one status sentence, testing the cases in the same priority order as
    /// BuildTaskLoopMonitor's branches. Seconds come from the Format helpers. The threshold is
    /// printed as TaskLoopCompletedStableMs / 1000 using integer division, so 30500 ms would show
    /// as 30.
    /// </summary>
    private static string BuildTaskLoopMonitorResult(LoopMonitor m, int completedCount, int completedEligibleCount, int totalInvolvedCount)
    {
        if (!m.NeedsJobKeeping) return "Finished, all finished.";
        var stableSec = FormatTaskLoopStableSeconds(m.StableMs);
        var cooldownSec = FormatTaskLoopStableSeconds(m.CooldownMs);
        var remainSec = FormatTaskLoopRemainingSeconds(m.CooldownRemainingMs);
        var reason = (m.BlockedReason ?? "").Trim();
        // Broken-head sentences use "emergency fallback" when no emergency name is set, "unknown"
        // for an empty emergency state, and "agent broken" for an empty broken reason.
        if (m.BrokenHeadFallback)
        {
            var emergencyName = string.IsNullOrEmpty(m.EmergencyAgentName) ? "emergency fallback" : m.EmergencyAgentName;
            var emergencyState = (m.EmergencyAgent?.State ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(emergencyState)) emergencyState = "unknown";
            var brokenReason = string.IsNullOrEmpty(m.HeadBrokenReason) ? "agent broken" : m.HeadBrokenReason;
            if (m.BrokenHeadSelfRetry)
            {
                // A self-retry that is not ready is waiting on a usage or rate limit. Without a
                // blocked reason, the sentence assumes the usage-limit reset time has not yet been
                // reached.
                if (!m.ReadyToSend)
                {
                    return string.IsNullOrEmpty(reason)
                        ? "Unfinished, head broken (" + brokenReason + "); usage limit reset time not reached; not sending Task Center messages."
                        : $"Unfinished, head broken ({brokenReason}); {reason}.";
                }
                if (m.ReadyToSend && m.SendAllowed) return $"Unfinished, head broken ({brokenReason}); retrying head after {stableSec}s/{TaskLoopCompletedStableMs / 1000}s to test whether the usage limit cleared.";
                if (m.ReadyToSend && !m.SendAllowed) return $"Unfinished, head broken ({brokenReason}); retry probe armed in {remainSec}s/{cooldownSec}s.";
                return $"Unfinished, head broken ({brokenReason}); waiting {TaskLoopCompletedStableMs / 1000}s before retrying the head.";
            }
            if (string.IsNullOrEmpty(m.EmergencyAgentName)) return "Unfinished, head broken (" + brokenReason + "); no emergency fallback configured.";
            if (m.EmergencyAgent == null) return $"Unfinished, head broken ({brokenReason}); emergency {emergencyName} is missing.";
            if (m.ReadyToSend && m.SendAllowed) return $"Unfinished, head broken ({brokenReason}); emergency {emergencyName} completed for {stableSec}s/{TaskLoopCompletedStableMs / 1000}s to send.";
            if (m.ReadyToSend && !m.SendAllowed) return $"Unfinished, head broken ({brokenReason}); emergency {emergencyName} completed for {stableSec}s; resend armed in {remainSec}s/{cooldownSec}s.";
            if (m.CompletedButNotSendable && IsTaskLoopCompletedState(emergencyState))
                return string.IsNullOrEmpty(reason)
                    ? $"Unfinished, head broken ({brokenReason}); emergency {emergencyName} completed for {stableSec}s but not sendable yet."
                    : $"Unfinished, head broken ({brokenReason}); emergency {emergencyName} completed for {stableSec}s but not sendable yet ({reason}).";
            return $"Unfinished, head broken ({brokenReason}); emergency {emergencyName} {emergencyState} for {stableSec}s; waiting for emergency completed {TaskLoopCompletedStableMs / 1000}s to send.";
        }
        // The completed-but-not-sendable sentence requires completedCount to reach the total,
        // which matches the monitor's branch for all-completed but ineligible agents.
        if (m.Mode == "all-involved-completed")
        {
            if (m.ReadyToSend && m.SendAllowed) return $"Unfinished, all involved completed for {stableSec}s/{TaskLoopCompletedStableMs / 1000}s to send.";
            if (m.ReadyToSend && !m.SendAllowed) return $"Unfinished, all involved completed for {stableSec}s; resend armed in {remainSec}s/{cooldownSec}s.";
            if (totalInvolvedCount <= 0) return "Unfinished, no involved agents to monitor.";
            if (m.CompletedButNotSendable && completedCount >= totalInvolvedCount)
                return string.IsNullOrEmpty(reason)
                    ? $"Unfinished, all involved completed for {stableSec}s but not sendable yet."
                    : $"Unfinished, all involved completed for {stableSec}s but not sendable yet ({reason}).";
            return $"Unfinished, {completedEligibleCount}/{totalInvolvedCount} involved completed; waiting for all involved completed {TaskLoopCompletedStableMs / 1000}s to send.";
        }
        // In head mode the sentence distinguishes no head name, a named head absent from the map,
        // and a present head with its state, where an empty state is shown as "unknown".
        var head = string.IsNullOrEmpty(m.HeadAgentName) ? "head" : m.HeadAgentName;
        if (m.HeadAgent == null)
            return string.IsNullOrEmpty(m.HeadAgentName)
                ? $"Unfinished, no head agent; waiting for head completed {TaskLoopCompletedStableMs / 1000}s to send."
                : $"Unfinished, head {head} is missing; waiting for head completed {TaskLoopCompletedStableMs / 1000}s to send.";
        var headState = (m.HeadAgent.State ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(headState)) headState = "unknown";
        if (m.ReadyToSend && m.SendAllowed) return $"Unfinished, head completed for {stableSec}s/{TaskLoopCompletedStableMs / 1000}s to send.";
        if (m.ReadyToSend && !m.SendAllowed) return $"Unfinished, head completed for {stableSec}s; resend armed in {remainSec}s/{cooldownSec}s.";
        if (m.CompletedButNotSendable && IsTaskLoopCompletedState(headState))
            return string.IsNullOrEmpty(reason)
                ? $"Unfinished, head completed for {stableSec}s but not sendable yet."
                : $"Unfinished, head completed for {stableSec}s but not sendable yet ({reason}).";
        return $"Unfinished, head {headState} for {stableSec}s; waiting for head completed {TaskLoopCompletedStableMs / 1000}s to send.";
    }

    /// <summary>
    /// Indexes agent JSON by name with ordinal, case-sensitive keys. Non-object elements and
    /// entries that build an empty name are skipped, a null list gives an empty map, and for a
    /// duplicate name the last entry wins.
    /// </summary>
    private static Dictionary<string, AgentInfo> BuildAgentMap(List<JsonElement> agents)
    {
        var map = new Dictionary<string, AgentInfo>(StringComparer.Ordinal);
        foreach (var raw in agents ?? new List<JsonElement>())
        {
            if (raw.ValueKind != JsonValueKind.Object) continue;
            var info = BuildAgentInfo(raw);
            if (!string.IsNullOrEmpty(info.Name)) map[info.Name] = info;
        }
        return map;
    }
}
