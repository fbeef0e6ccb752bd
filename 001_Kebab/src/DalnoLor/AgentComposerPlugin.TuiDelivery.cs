/*
 * Delivers a message to a named agent either through its SDK provider or by typing into its live
 * terminal, and waits for a freshly launched terminal to reach a hook-reported idle state.
 * DeliverAgentMessage runs source, pause and focus gates, then takes the SDK path or resolves one
 * terminal from the terminal list. On the terminal path it evaluates readiness, optionally sends
 * Escape, writes the text, then sends a separate submit key with retries. Each step is timed into
 * a stage list that goes to the delivery log. Most failures after the focus gate go through
 * BufferUndelivered, which can queue the message for later delivery and records a failed delivery
 * event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Kebab.Shared;
using Kebab.Shared.AgentComposer;
using Kebab.Shared.Json;
using Kebab.Shared.Models;

namespace Kebab.DalnoLor;

internal static partial class AgentComposerPlugin
{
    /// <summary>
    /// Polls the terminal list every 350 ms until timeoutMs elapses, keeping the latest observation
    /// in last. A terminal matches on its id when terminalId is given, or on its name in any case,
    /// and the first match in list order wins. If timeoutMs is zero or negative the loop never runs
    /// and the starting not_observed record comes back with Verdict set to waiting-for-hook.
    /// </summary>
    private static AgentComposerPlugin.TuiLaunchReadiness WaitForTuiLaunchReadiness(string agentName, string kind, string terminalId, int timeoutMs)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // Starting record, returned mostly unchanged when no matching terminal is ever seen before
        // the deadline.
        var last = new AgentComposerPlugin.TuiLaunchReadiness
        {
            AwaitingOrder = false,
            Verdict = "not_observed",
            State = "starting",
            Reason = "terminal not observed yet",
            AgentKind = kind ?? "",
            TerminalId = terminalId ?? "",
            TimeoutMs = timeoutMs,
            ObservedAt = DateTime.UtcNow.ToString("O")
        };
        while (DateTime.UtcNow < deadline)
        {
            // A null provider is treated as an empty list, so the loop just sleeps until the
            // deadline.
            var all = AiTerminalsProvider?.Invoke() ?? new List<JsonElement>();
            var terminal = all.FirstOrDefault(t =>
                t.ValueKind == JsonValueKind.Object &&
                ((!string.IsNullOrWhiteSpace(terminalId) &&
                  string.Equals(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(t, "id"), ""), terminalId, StringComparison.Ordinal))
                 || string.Equals(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(t, "name"), ""), agentName, StringComparison.Ordinal)));
            if (terminal.ValueKind == JsonValueKind.Object)
            {
                // The kind read from the live terminal takes precedence; the caller's kind is the
                // fallback when none can be resolved.
                var liveKind = FirstNonEmpty(ResolveLiveTerminalAgentKind(terminal), kind);
                var readiness = EvaluateTuiDeliveryReadiness(terminal, liveKind, terminalId);
                // AwaitingOrder is true only when the terminal's stateSource is "hook" and the
                // evaluated state is ready or completed. For example, stateSource "hook" with
                // state "completed" returns at once, while stateSource "poll" with state "ready"
                // keeps polling.
                last = new AgentComposerPlugin.TuiLaunchReadiness
                {
                    AwaitingOrder = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "stateSource"), "") == "hook"
                                    && readiness.State is "ready" or "completed",
                    Verdict = readiness.Verdict,
                    State = readiness.State,
                    Reason = FirstNonEmpty(readiness.Reason, readiness.RawReason, readiness.Verdict),
                    AgentKind = FirstNonEmpty(readiness.AgentKind, liveKind, kind),
                    TerminalId = FirstNonEmpty(terminalId, JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "id"), "")),
                    TimeoutMs = timeoutMs,
                    ObservedAt = DateTime.UtcNow.ToString("O")
                };
                // Returns early on the awaiting-order state or on any of these fault verdicts,
                // since further polling would not change them.
                if (last.AwaitingOrder || readiness.Verdict is "auth_required" or "usage_limit" or "rate_limited" or "connection_broken" or "terminal_setup_blocked" or "startup_failed")
                    return last;
            }
            Thread.Sleep(350);
        }
        // Reaching here means the deadline passed without an early return, so the record is marked
        // as still waiting for the hook.
        if (!last.AwaitingOrder)
            last.Verdict = "waiting-for-hook";
        // Keeps a non-empty reason on the timeout result when the last observation carried none.
        if (!last.AwaitingOrder && string.IsNullOrWhiteSpace(last.Reason))
            last.Reason = "timed out waiting for awaiting-order state";
        return last;
    }

    /// <summary>Use the configured adapter transport (SDK/HTTP or TUI/PTY).</summary>
    private static AgentSendResult DeliverAgentMessage(
        AgentComposerPlugin.Config c,
        string agentName,
        string sender,
        string reason,
        string message,
        string mode,
        bool ai,
        List<AgentAttachment> attachments,
        bool bufferOnFailure = true,
        string targetTerminalId = "",
        IReadOnlyList<JsonElement> terminalOverride = null,
        Func<string, string, string, string, (int ExitCode, string Text)> sendInputOverride = null,
        Func<string, string, string, string, (int ExitCode, string Text)> sendKeyOverride = null,
        int submitDelayMs = 1500,
        string forcedTransport = "",
        string expectedTerminalName = "",
        AgentComposerPlugin.Config bufferedFailureConfigOverride = null,
        int interruptDelayMs = 150,
        string sourcePlugin = "",
        string sourceFunction = "")
    {
        // A null config is replaced by the loaded configuration before any agent lookup.
        c ??= LoadConfig();
        // Human sends with a missing or invalid source are credited to the composer's human-send
        // function; AI sends get no such default.
        if (!ai && !ValidMessageSource(sourcePlugin, sourceFunction))
        {
            sourcePlugin = "agent-composer";
            sourceFunction = "human-send";
        }
        // The source is checked again after any rewrite; an AI send with an invalid source stops
        // here as source_required and is not buffered.
        if (!ValidMessageSource(sourcePlugin, sourceFunction))
            return new AgentSendResult
            {
                Success = false,
                Verdict = "source_required",
                Truth = "blocked",
                SourcePlugin = sourcePlugin,
                SourceFunction = sourceFunction
            };
        // A paused source plugin blocks the send; sourceGate from the check becomes the Truth
        // field.
        if (!IsMessageSourceEnabled(sourcePlugin, out var sourceGate))
            return new AgentSendResult
            {
                Success = false,
                Verdict = "source_paused",
                Truth = sourceGate,
                SourcePlugin = sourcePlugin,
                SourceFunction = sourceFunction
            };

        // Communication-focus gate.
        var focusMap = c.Agents.ToDictionary(kv => kv.Key, kv => kv.Value?.Focus);
        // The focus map is built from every configured agent, and this gate runs before the
        // transport choice, so it applies to SDK and terminal sends alike.
        var focusVerdict = FocusGate.Decide(focusMap, agentName, sender);
        if (focusVerdict.Blocked)
            return new AgentSendResult
            {
                Success = false,
                Verdict = "blocked_focus",
                ContactAgentName = focusVerdict.ContactAgentName
            };

        // forcedTransport "tui", in any case, skips the SDK path even when the agent has an
        // enabled SDK block.
        var forceTui = string.Equals(forcedTransport, "tui", StringComparison.OrdinalIgnoreCase);
        if (!forceTui && c.Agents.TryGetValue(agentName, out var sdkMeta) && sdkMeta?.Sdk?.Enabled == true)
        {
            // The async SDK call is waited on synchronously, so this thread blocks until the
            // provider answers. Null attachment lists become empty and null fields become empty
            // strings, with kind defaulting to "file".
            var sdkResult = SdkInvokerRegistry.InvokeAsync(new SdkInvocation
            {
                AgentName = agentName,
                Sender = sender,
                Reason = reason,
                Message = message,
                Attachments = (attachments ?? new List<AgentAttachment>()).Select(a => new SdkInvocationAttachment
                {
                    Kind = FirstNonEmpty(a.Kind, "file"),
                    Name = a.Name ?? "",
                    Path = a.Path ?? "",
                    Url = a.Url ?? "",
                    Id = a.Id ?? "",
                    MimeType = a.MimeType ?? "",
                    Size = a.Size,
                    Base64 = a.Base64 ?? ""
                }).ToList(),
                Config = sdkMeta.Sdk,
                HttpClient = Http
            }).GetAwaiter().GetResult();
            // SDK results are logged and recorded as delivery events here; this path does not call
            // BufferUndelivered, so a failed SDK send is not queued.
            LogSdkDelivery(agentName, sender, reason, message, mode, ai, sdkMeta.Sdk, sdkResult, sourcePlugin, sourceFunction);
            // The error text is redacted against the SDK config before it is recorded, and the
            // same redaction is applied in the returned debug object.
            RecordDeliveryEvent(agentName, sdkMeta.Sdk.Kind, sdkResult.Verdict,
                AgentAdapterContract.RedactSensitiveText(sdkResult.Error, sdkMeta.Sdk), sdkResult.Ok);
            return new AgentSendResult
            {
                Success = sdkResult.Ok,
                Verdict = sdkResult.Verdict,
                Truth = sdkResult.Ok ? "delivered" : "failed",
                Response = sdkResult.ResponseText,
                SourcePlugin = sourcePlugin,
                SourceFunction = sourceFunction,
                Debug = new
                {
                    agent = agentName,
                    transport = "sdk",
                    providerKind = sdkMeta.Sdk.Kind,
                    state = sdkResult.State,
                    vendorStatus = sdkResult.VendorStatus,
                    sourceUrl = sdkResult.SourceUrl,
                    recoverable = sdkResult.Recoverable,
                    error = AgentAdapterContract.RedactSensitiveText(sdkResult.Error, sdkMeta.Sdk)
                }
            };
        }

        // The override list, used by the test entry point, replaces the live provider; a missing
        // provider gives an empty list, which ends in not_found.
        var terminals = terminalOverride != null ? terminalOverride.ToList() : (AiTerminalsProvider?.Invoke() ?? new List<JsonElement>());
        bool TerminalNameMatches(JsonElement t) =>
            string.Equals(GetName(t), agentName, StringComparison.Ordinal);
        // Candidates are matched by exact, case-sensitive name.
        var candidates = terminals.Where(TerminalNameMatches).ToList();
        JsonElement targetTerminal;
        // With a bound terminal id, the terminal must match both the agent name and that id, so a
        // terminal reusing the id under another name is not picked.
        if (!string.IsNullOrWhiteSpace(targetTerminalId))
        {
            targetTerminal = terminals.FirstOrDefault(t => string.Equals(GetName(t), agentName, StringComparison.Ordinal)
                                              && string.Equals(GetId(t), targetTerminalId, StringComparison.Ordinal));
            if (targetTerminal.ValueKind != JsonValueKind.Object)
            {
                // Buffered with an empty kind, because no terminal was found to resolve one from.
                BufferUndelivered(agentName, "", targetTerminalId, sender, reason, message, mode, "terminal_not_found", "bound terminal not found", bufferOnFailure, bufferedFailureConfigOverride, sourcePlugin, sourceFunction);
                return new AgentSendResult { Success = false, Verdict = "terminal_not_found", AgentName = agentName };
            }
            var liveName = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(targetTerminal, "name"), "");
            // The expected name is the caller's expectedTerminalName or, when the send is forced
            // to the terminal path, the agent name itself. The comparison below ignores case.
            var expectedName = FirstNonEmpty(expectedTerminalName, forceTui ? agentName : "");
            if (!string.IsNullOrWhiteSpace(expectedName) && !string.Equals(liveName, expectedName, StringComparison.OrdinalIgnoreCase))
            {
                BufferUndelivered(agentName, "", targetTerminalId, sender, reason, message, mode, "terminal_binding_mismatch", $"terminal is now bound to '{liveName}' instead of '{expectedName}'", bufferOnFailure, bufferedFailureConfigOverride, sourcePlugin, sourceFunction);
                return new AgentSendResult
                {
                    Success = false,
                    Verdict = "terminal_binding_mismatch",
                    Truth = "blocked",
                    AgentName = agentName,
                    Debug = new { requestedName = agentName, terminalId = targetTerminalId, expectedName, actualName = liveName }
                };
            }
        }
        else
        {
            // Without a bound id, duplicate names are refused rather than picking one. With zero
            // candidates, targetTerminal stays default and the not_found branch below handles it.
            if (candidates.Count > 1)
            {
                // For example, two terminals named "builder" with no bound id buffer the message
                // as ambiguous_target and return both ids in the debug object.
                BufferUndelivered(agentName, "", "", sender, reason, message, mode, "ambiguous_target", $"{candidates.Count} terminals share this name", bufferOnFailure, bufferedFailureConfigOverride, sourcePlugin, sourceFunction);
                return new AgentSendResult
                {
                    Success = false,
                    Verdict = "ambiguous_target",
                    Truth = "blocked",
                    AgentName = agentName,
                    Debug = new { requestedName = agentName, candidateIds = candidates.Select(t => JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(t, "id"), "")).ToArray() }
                };
            }
            // With no candidates this yields a default JsonElement whose ValueKind is Undefined,
            // which the object check below turns into not_found.
            targetTerminal = candidates.FirstOrDefault();
        }
        // Matches a "[pasted content" badge anywhere in the screen text, in any case; null or
        // empty text counts as not pasted.
        static bool StillPasted(string tui) =>
            !string.IsNullOrEmpty(tui) && Regex.IsMatch(tui, @"\[pasted content\b", RegexOptions.IgnoreCase);
        if (targetTerminal.ValueKind != JsonValueKind.Object)
        {
            BufferUndelivered(agentName, "", "", sender, reason, message, mode, "not_found", "agent terminal not found", bufferOnFailure, bufferedFailureConfigOverride, sourcePlugin, sourceFunction);
            return new AgentSendResult { Success = false, Verdict = "not_found", AgentName = agentName };
        }
        // The id must be a JSON string and non-empty; a numeric or missing id fails with
        // no_terminal_id.
        string Id = targetTerminal.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String ? idEl.GetString() : null;
        if (string.IsNullOrEmpty(Id))
        {
            BufferUndelivered(agentName, "", "", sender, reason, message, mode, "no_terminal_id", "agent terminal has no id", bufferOnFailure, bufferedFailureConfigOverride, sourcePlugin, sourceFunction);
            return new AgentSendResult { Success = false, Verdict = "no_terminal_id" };
        }
        // An empty live kind means no agent process or TUI signature was found, so nothing is
        // typed and the message is buffered.
        var liveKind = ResolveLiveTerminalAgentKind(targetTerminal);
        if (string.IsNullOrWhiteSpace(liveKind))
        {
            BufferUndelivered(agentName, "", Id, sender, reason, message, mode, "agent_not_ready", "no live agent process or TUI signature", bufferOnFailure, bufferedFailureConfigOverride, sourcePlugin, sourceFunction);
            return new AgentSendResult { Success = false, Verdict = "agent_not_ready", AgentName = agentName, Debug = new { agent = agentName, terminalId = Id, reason = "no live agent process or TUI signature" } };
        }

        // Each stage entry holds milliseconds since the stopwatch started, so the delivery log can
        // show where time went.
        var stages = new List<object>();
        var sw = Stopwatch.StartNew();
        var t0 = sw.ElapsedMilliseconds;
        // Screen before delivery, kept for the log's before and after comparison.
        var screenBefore = KebabAspNetHost.TryFetchTuiSnapshot(Id);
        stages.Add(new { stage = "read_before_tui", start_ms = t0, duration_ms = sw.ElapsedMilliseconds - t0, error = (object)null });
        // The readiness record carries state, reason, raw, aux and input-buffer readings, which
        // all go into the debug object when the send is blocked.
        var readiness = EvaluateTuiDeliveryReadiness(targetTerminal, liveKind, Id);
        stages.Add(new { stage = "readiness_gate", start_ms = sw.ElapsedMilliseconds, ready = readiness.Ready, verdict = readiness.Verdict, state = readiness.State, reason = readiness.Reason });
        // Mode is compared without regard to case, so "Interrupt" also selects interrupt handling.
        var interrupt = string.Equals(mode, "interrupt", StringComparison.OrdinalIgnoreCase);
        // Interrupt mode skips this gate only when InterruptBypassAllowed permits it. A blocked
        // send is logged with code 409.
        if (!readiness.Ready && !(interrupt && InterruptBypassAllowed(readiness)))
        {
            // A blocked send logs the before screen as both snapshots, since nothing was written
            // to the terminal.
            stages.Add(new { stage = "final_delivery_decision", start_ms = sw.ElapsedMilliseconds, success = false, verdict = readiness.Verdict, debug = readiness.Debug });
            LogPtyDelivery(agentName, Id, sender, reason, message, mode, ai, 409, screenBefore, screenBefore, stages, sourcePlugin, sourceFunction);
            // Buffered under the readiness verdict, with the readiness reason or its raw reason as
            // the explanation.
            BufferUndelivered(agentName, readiness.AgentKind, Id, sender, reason, message, mode, readiness.Verdict, FirstNonEmpty(readiness.Reason, readiness.RawReason), bufferOnFailure, bufferedFailureConfigOverride, sourcePlugin, sourceFunction);
            return new AgentSendResult
            {
                Success = false,
                Verdict = readiness.Verdict,
                Truth = "blocked",
                AgentName = agentName,
                Debug = new { agent = agentName, terminalId = Id, sender, mode, state = readiness.State, reason = readiness.Reason, agentKind = readiness.AgentKind, rawState = readiness.RawState, rawReason = readiness.RawReason, auxState = readiness.AuxState, auxReason = readiness.AuxReason, bufferOccupied = readiness.BufferOccupied, bufferReason = readiness.BufferReason, bufferText = readiness.BufferText }
            };
        }

        // Interrupt delivery hits Escape first so a running turn is stopped
        // before the message is typed.
        var sendKey = sendKeyOverride ?? SendAiKey;
        // The Escape key's exit code is recorded as a stage but not checked; typing proceeds
        // whatever it returned.
        if (interrupt && sendKey != null)
        {
            var t = sw.ElapsedMilliseconds;
            // interruptDelayMs gives the agent a pause after Escape before text arrives; zero or
            // less skips the pause.
            var escR = sendKey(Id, "esc", sender, reason);
            stages.Add(new { stage = "interrupt_esc", start_ms = t, duration_ms = sw.ElapsedMilliseconds - t, exitCode = escR.ExitCode });
            if (interruptDelayMs > 0)
                Thread.Sleep(interruptDelayMs);
        }

        (int ExitCode, string Text) SendInput(string text) =>
            sendInputOverride != null
                ? sendInputOverride(Id, text, sender, reason)
                : (SendAiInput?.Invoke(Id, text, sender, reason, sourcePlugin, sourceFunction) ?? (503, "send-input unavailable"));

        // The input path prefers the override, then SendAiInput; when neither exists the result is
        // 503 with "send-input unavailable", which ends as input_rejected.
        var t1 = sw.ElapsedMilliseconds;
        // Codex and Claude kinds get the text wrapped in bracketed-paste markers; a null message
        // is sent as empty text.
        var inputText = FormatTuiInput(liveKind, message ?? "");
        var r = SendInput(inputText);
        stages.Add(new { stage = "write_input", start_ms = t1, duration_ms = sw.ElapsedMilliseconds - t1, exitCode = r.ExitCode });
        // The final code and text start as the input write's result and are replaced by each later
        // submit or retry result.
        var finalExitCode = r.ExitCode;
        var finalText = r.Text;

        // The text is written first; the submit key follows as a separate write.
        if (r.ExitCode >= 200 && r.ExitCode < 300)
        {
            // submitDelayMs waits before the submit key so the terminal can take in the pasted
            // text; the test entry point passes zero.
            if (submitDelayMs > 0) Thread.Sleep(submitDelayMs);
            var t2 = sw.ElapsedMilliseconds;
            // Agent CLIs commit queued input on different keys; the profile
            // names the committing key.
            var queueKey = AgentControlProfiles.Resolve(liveKind)?.QueueSubmitKey ?? "enter";
            // Without a key sender the submit falls back to writing through the input channel: a
            // tab character when the profile's key is "tab", otherwise CR LF.
            var rS = sendKey != null
                ? sendKey(Id, queueKey, sender, reason)
                : (queueKey == "tab"
                    ? SendInput("\t")
                    : SendInput("\r\n"));
            stages.Add(new { stage = sendKey != null ? $"submit_{queueKey}_key" : "submit_fallback", start_ms = t2, duration_ms = sw.ElapsedMilliseconds - t2, exitCode = rS.ExitCode });
            finalExitCode = rS.ExitCode;
            finalText = rS.Text;
            // Codex shows large pastes as "[Pasted Content N chars]" badges
            // and its paste-burst logic folds a trailing submit into the paste
            // instead of acting on it. Verify the paste badge is gone and keep
            // pressing Enter until it clears, rather than trusting a fixed delay.
            if (string.Equals(liveKind, "codex", StringComparison.OrdinalIgnoreCase) && sendKey != null)
            {
                // Up to four checks spaced 500 ms apart, sending Enter while the badge is still
                // shown. Only a 2xx Enter result replaces the final code, so a failed verify keeps
                // the earlier submit result.
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    Thread.Sleep(500);
                    // Stops as soon as the screen text no longer shows the paste badge.
                    if (!StillPasted(KebabAspNetHost.TryFetchTuiText(Id))) break;
                    var rVerify = sendKey(Id, "enter", sender, reason);
                    stages.Add(new { stage = "submit_enter_verify", start_ms = sw.ElapsedMilliseconds, attempt, exitCode = rVerify.ExitCode });
                    if (rVerify.ExitCode >= 200 && rVerify.ExitCode < 300)
                    {
                        finalExitCode = rVerify.ExitCode;
                        finalText = rVerify.Text;
                    }
                }
            }
        }
        // Input counts as accepted only for a 2xx code from the text write, independent of how the
        // submit went.
        var inputAccepted = r.ExitCode >= 200 && r.ExitCode < 300;
        if (inputAccepted && sendKey != null)
        {
            // Retries the submit key at most twice, and only while the final code is outside 2xx.
            // For example, submit 500 then retry 200 ends after one retry with verdict sent.
            for (var attempt = 0; attempt < 2 && finalExitCode is < 200 or >= 300; attempt++)
            {
                // The 350 ms pause between retries is skipped when submitDelayMs is zero or less,
                // so tests retry without waiting.
                if (submitDelayMs > 0) Thread.Sleep(350);
                // The profile is looked up again on each retry and falls back to "enter" like the
                // first submit.
                var retryKey = AgentControlProfiles.Resolve(liveKind)?.QueueSubmitKey ?? "enter";
                var retry = sendKey(Id, retryKey, sender, reason);
                stages.Add(new { stage = "submit_retry", start_ms = sw.ElapsedMilliseconds, attempt, exitCode = retry.ExitCode });
                finalExitCode = retry.ExitCode;
                finalText = retry.Text;
            }
        }
        var t3 = sw.ElapsedMilliseconds;
        // Screen after delivery, taken whether or not the submit succeeded.
        var screenAfter = KebabAspNetHost.TryFetchTuiSnapshot(Id);
        stages.Add(new { stage = "observe_after", start_ms = t3, duration_ms = sw.ElapsedMilliseconds - t3 });
        var ok = finalExitCode >= 200 && finalExitCode < 300;
        // Three outcomes: sent on a 2xx final code; typed_not_submitted when the text went in but
        // every submit attempt failed; input_rejected when the text write itself failed. For
        // example, input 200 with submit and both retries at 500 yields typed_not_submitted with
        // Truth "typed".
        var verdict = ok ? "sent" : (inputAccepted ? "typed_not_submitted" : "input_rejected");
        stages.Add(new { stage = "final_delivery_decision", start_ms = sw.ElapsedMilliseconds, success = ok, verdict, debug = new { detail = (object)null } });
        // The log receives the final submit code, not the input code; the input code is kept
        // separately in the debug object.
        LogPtyDelivery(agentName, Id, sender, reason, message, mode, ai, finalExitCode, screenBefore, screenAfter, stages, sourcePlugin, sourceFunction);
        // Success records a delivery event; failure goes through BufferUndelivered, which also
        // records the failed event.
        if (ok)
            RecordDeliveryEvent(agentName, liveKind, "sent", "", true);
        else
            BufferUndelivered(agentName, liveKind, Id, sender, reason, message, mode, verdict,
                inputAccepted ? $"text was typed but the submit key returned {finalExitCode}" : $"input returned {r.ExitCode}",
                bufferOnFailure, bufferedFailureConfigOverride, sourcePlugin, sourceFunction);
        // nodeDebug carries the text returned by the last write or key call that set the final
        // result.
        return new AgentSendResult
        {
            Success = ok,
            Verdict = verdict,
            Truth = ok ? "delivered" : (inputAccepted ? "typed" : "failed"),
            SourcePlugin = sourcePlugin,
            SourceFunction = sourceFunction,
            Debug = new { agent = agentName, terminalId = Id, sender, sourcePlugin, sourceFunction, mode, exitCode = finalExitCode, inputExitCode = r.ExitCode, nodeDebug = finalText }
        };
    }

    /// <summary>
    /// Trims and lowercases the kind before matching, so " Claude " is wrapped too. Wrapping uses
    /// the standard bracketed-paste start and end sequences, which let the terminal program take
    /// the text as one paste; other kinds get the message unchanged.
    /// </summary>
    internal static string FormatTuiInput(string agentKind, string message)
    {
        var value = message ?? "";
        var normalized = (agentKind ?? "").Trim().ToLowerInvariant();
        return normalized is "codex" or "claude"
            ? $"\u001B[200~{value}\u001B[201~"
            : value;
    }

    /// <summary>
    /// Queues the message for later delivery only when bufferOnFailure is set, and records a failed
    /// delivery event in every case. A config override selects the overload that writes into that
    /// config with the current UTC time instead of the default store.
    /// </summary>
    private static void BufferUndelivered(string agentName, string agentKind, string terminalId, string sender, string reason,
        string message, string mode, string verdict, string verdictReason, bool bufferOnFailure,
        AgentComposerPlugin.Config bufferedFailureConfigOverride = null, string sourcePlugin = "", string sourceFunction = "")
    {
        if (bufferOnFailure)
        {
            if (bufferedFailureConfigOverride == null)
                AppendAwaitingDelivery(agentName, terminalId, sender, reason, message, mode, verdict, verdictReason, sourcePlugin, sourceFunction);
            else
                AppendAwaitingDelivery(bufferedFailureConfigOverride, agentName, terminalId, sender, reason, message, mode, verdict, verdictReason, DateTime.UtcNow, sourcePlugin, sourceFunction);
        }

        // The event is recorded even when buffering is off, so failures still show up in delivery
        // history.
        RecordDeliveryEvent(agentName, agentKind, verdict, verdictReason, false);
    }

    /// <summary>
    /// Runs DeliverAgentMessage against an in-memory terminal list and injected input and key
    /// senders, with sender and reason both "test". The submit delay is zero and failures buffer
    /// into the given config; buffering is off unless requested.
    /// </summary>
    internal static AgentSendResult InternalDeliverAgentMessageForTest(
        AgentComposerPlugin.Config c,
        string agentName,
        string terminalId,
        string message,
        string mode,
        IEnumerable<string> terminalJson,
        Func<string, string, string, string, (int ExitCode, string Text)> sendInput,
        Func<string, string, string, string, (int ExitCode, string Text)> sendKey,
        string forcedTransport = "",
        string expectedTerminalName = "",
        bool bufferOnFailure = false)
    {
        // Each JSON string is parsed and its root cloned, because the element would be unusable
        // once its JsonDocument is disposed at the end of the loop step.
        var terminals = new List<JsonElement>();
        foreach (var json in terminalJson ?? Array.Empty<string>())
        {
            using var doc = JsonDocument.Parse(json);
            terminals.Add(doc.RootElement.Clone());
        }
        // A null config becomes an empty one, which has no SDK agents, so delivery takes the
        // terminal path.
        c ??= new AgentComposerPlugin.Config();
        return DeliverAgentMessage(
            c,
            agentName,
            "test",
            "test",
            message,
            mode,
            false,
            new List<AgentAttachment>(),
            bufferOnFailure,
            targetTerminalId: terminalId,
            terminalOverride: terminals,
            sendInputOverride: sendInput,
            sendKeyOverride: sendKey,
            submitDelayMs: 0,
            forcedTransport: forcedTransport,
            expectedTerminalName: expectedTerminalName,
            bufferedFailureConfigOverride: c,
            interruptDelayMs: 150,
            sourcePlugin: "test",
            sourceFunction: "delivery-test");
    }

    /// <summary>
    /// Builds the readiness record from the terminal's TUI snapshot: output classification,
    /// input-buffer detection and the reported human input state are combined into a final state
    /// and reason.
    /// </summary>
    private static AgentComposerPlugin.TuiDeliveryReadiness EvaluateTuiDeliveryReadiness(
        JsonElement terminal,
        string liveKind,
        string terminalId)
    {
        var snapshot = LoadTuiSnapshot(terminal);
        // An empty live kind is resolved again from the terminal itself.
        var agentKind = string.IsNullOrWhiteSpace(liveKind) ? ResolveLiveTerminalAgentKind(terminal) : liveKind;
        var observed = ClassifyOutput(agentKind, terminal, snapshot);
        var bufferState = DetectInputBuffer(agentKind, snapshot);
        // Missing human input fields default to "idle" and length 0.
        var humanInputState = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(terminal, "humanInputState"), "idle");
        var humanInputLength = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(terminal, "humanInputLength"), 0);
        var finalState = ApplyHumanOrBufferState(observed, bufferState, humanInputState, humanInputLength, out var finalReason);
        // Raw state and reason fall back to the combined result when the classifier gave none, so
        // these fields are never left empty for the debug output.
        var rawState = string.IsNullOrWhiteSpace(observed.RawState) ? finalState : observed.RawState;
        var rawReason = string.IsNullOrWhiteSpace(observed.RawReason) ? finalReason : observed.RawReason;
        var readiness = new AgentComposerPlugin.TuiDeliveryReadiness
        {
            AgentKind = agentKind ?? "",
            State = finalState,
            Reason = finalReason,
            RawState = rawState,
            RawReason = rawReason,
            AuxState = observed.AuxState ?? "",
            AuxReason = observed.AuxReason ?? "",
            BufferOccupied = bufferState.Occupied,
            BufferReason = bufferState.Reason ?? "",
            BufferText = bufferState.Text ?? "",
            HumanInputState = humanInputState,
            HumanInputLength = humanInputLength
        };

        // Maps the classifier's fault kind to a delivery verdict name; any other kind, including
        // none, maps to an empty string.
        readiness.FaultVerdict = observed.FaultKind switch
        {
            "auth-login" => "auth_required",
            "usage-limit" => "usage_limit",
            "provider-rate-limit" => "rate_limited",
            "connection-broken" => "connection_broken",
            "terminal-setup-blocked" => "terminal_setup_blocked",
            "startup-config" => "startup_failed",
            _ => ""
        };
        // Ready and Verdict are set to true and "ready" after the other fields are filled.
        readiness.Ready = true;
        readiness.Verdict = "ready";
        return readiness;
    }

    /// <summary>
    /// Interrupt delivery may bypass the readiness gate only when no
    /// verdict-forcing reading is present (no aux state, no human typing,
    /// no broken raw state) and both the primary and the raw classification
    /// deem the agent busy.
    /// </summary>
    private static bool InterruptBypassAllowed(AgentComposerPlugin.TuiDeliveryReadiness readiness)
    {
        // A null or already-ready record never bypasses, nor does any verdict other than
        // agent_not_ready.
        if (readiness == null || readiness.Ready) return false;
        if (!string.Equals(readiness.Verdict, "agent_not_ready", StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.IsNullOrWhiteSpace(readiness.AuxState) || !string.IsNullOrWhiteSpace(readiness.AuxReason)) return false;
        var state = Norm(readiness.State);
        var rawState = Norm(readiness.RawState);
        var humanInputState = Norm(readiness.HumanInputState);
        // A human who is typing, or whose typing state is stale, keeps the gate closed so Escape
        // and text do not cut into their input.
        if (humanInputState == "typing" || humanInputState == "type-stale") return false;
        if (rawState is "stuck" or "broken" or "unhealthy" or "error" or "failed") return false;
        // Busy on BOTH readings.
        return Busy(state) && Busy(rawState);
        static bool Busy(string value) => value is "working" or "busy" or "streaming";
    }

    /// <summary>Whether this agent is routed through its SDK provider instead of the TUI.</summary>
    private static bool UsesSdkTransport(AgentComposerPlugin.Config c, string agentName) =>
        c?.Agents != null && c.Agents.TryGetValue(agentName ?? "", out var meta) && meta?.Sdk?.Enabled == true;

}
