/*
 * Turns terminal records and per-agent config into agent-row envelopes, and then derives
 * processor-fire snapshots from those rows. BuildAgentRows makes two passes: one over live
 * terminals, which it classifies from TUI snapshots, config bindings or SDK settings, and one over
 * SDK-enabled config agents that had no terminal row. Each row is also recorded with EventEngine
 * before it is added. BuildProcessorsSnapshot serializes the finished rows back to JSON, matches
 * each one against processor rules, and collects per-processor recent fires plus a capped history.
 * PersistTuiLaunchBinding writes a launch binding into config under the Sync lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Kebab.Shared.AgentComposer;
using Kebab.Shared.AgentTui;
using Kebab.Shared.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Kebab.DalnoLor
{
    internal static partial class AgentComposerPlugin
    {
        /// <summary>
        /// Builds the agent rows in two passes. Terminal-backed rows come first, in input order,
        /// and SDK-only config agents follow in c.Agents enumeration order. A null terminal list is
        /// treated as empty.
        /// </summary>
        private static object[] BuildAgentRows(List<JsonElement> terminals, Config c)
        {
            var rows = new List<object>();
            // Holds names that actually produced a terminal row, compared case-insensitively, so
            // the second pass does not emit a duplicate SDK row for the same agent.
            var seenAgentNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in terminals ?? new List<JsonElement>())
            {
                // Non-object entries carry no properties to read, so they are dropped before any
                // lookup.
                if (t.ValueKind != JsonValueKind.Object) continue;
                if (IsNLangServeRuntimeTerminal(t)) continue;

                // The snapshot feeds kind detection, output classification, buffer detection and
                // the lastLine, recentLines, cursor and lineCount fields.
                var snap = LoadTuiSnapshot(t);
                var kind = DetectAgentKind(t, snap);
                var name = t.GetPropertyOrDefault("name").GetStringOrDefault("");
                // meta stays null when the agent has no config entry, so every later meta access
                // goes through null-conditional operators.
                c.Agents.TryGetValue(name, out var meta);
                // Surface arrival-time delivery metrics beside liveness/input signals.
                var tuimetrics = AwaitingMetrics(meta?.AwaitingDeliveries, meta?.DeliveryQueueAudit);
                // Offline TUI sync: when the terminal is not buffer-backed but config holds an
                // explicit tui binding for this row, classify from config + serialized lines,
                // then merge snapshot outcome into the node envelope below.
                if (string.IsNullOrEmpty(kind)
                    && TuiBindingMatchesTerminal(meta?.Tui, t))
                {
                    // The null-forgiving operators hold here because TuiBindingMatchesTerminal
                    // returns true only when Tui is non-null, enabled and has a non-blank Kind.
                    kind = NormalizeTuiKind(meta!.Tui!.Kind);
                }
                // This is the third fallback for kind. An enabled SDK block with a blank Kind
                // yields "sdk"; otherwise its declared Kind is used unchanged.
                if (string.IsNullOrEmpty(kind) && meta?.Sdk?.Enabled == true)
                    kind = string.IsNullOrWhiteSpace(meta.Sdk.Kind) ? "sdk" : meta.Sdk.Kind;
                // A terminal whose kind still cannot be resolved is skipped entirely. It is not
                // added to seenAgentNames, so an SDK-enabled config entry with that name can still
                // get a row in the second pass.
                if (string.IsNullOrEmpty(kind)) continue;

                // id may be null here, and it then reaches both id and contractId in the row.
                var id = t.GetPropertyOrDefault("id").GetStringOrDefault(null);
                var tuiBinding = BuildTuiTransportBinding(kind, id, meta?.Tui);
                var output = ClassifyOutput(kind, t, snap);
                (bool BufferOccupied, string BufferMatch, string BufferInputText) buffer = DetectInputBuffer(kind, snap);
                // Missing human-input fields default to "idle" and 0, which are the same values
                // the SDK-only rows hard-code.
                var humanInputState = t.GetPropertyOrDefault("humanInputState").GetStringOrDefault("idle");
                var humanInputLength = t.GetPropertyOrDefault("humanInputLength").GetInt32OrDefault(0);

                // state and stateReason are the resolved values that the rest of the row builds
                // on. The output's own RawState and RawReason are kept separately.
                var state = ApplyHumanOrBufferState(output, buffer, humanInputState, humanInputLength, out var stateReason);
                // A blank raw value from the classifier falls back to the resolved state or
                // reason, so rawState is never blank while state is set.
                var rawState = string.IsNullOrWhiteSpace(output.RawState) ? state : output.RawState;
                var rawReason = string.IsNullOrWhiteSpace(output.RawReason) ? stateReason : output.RawReason;
                var auxState = output.AuxState;
                var auxReason = output.AuxReason;
                var stateSource = t.GetPropertyOrDefault("stateSource").GetStringOrDefault("none");
                var faultKind = output.FaultKind;
                var processorId = output.ProcessorId;
                var outputCompleted = output.OutputCompleted;
                OverseerVerdictOverlay? verdictOverlay = null;
                // When the classifier reported no auxiliary state but the resolved state is
                // auxiliary ("broken" or one of NonIdleVisibleStates), aux mirrors the resolved
                // state and reason so that isBroken and the fault fields can see it.
                if (string.IsNullOrWhiteSpace(auxState) && IsAuxiliaryState(state))
                {
                    auxState = state;
                    auxReason = stateReason;
                }

                var listedState = state;
                // isIdle combines the terminal's own isIdle flag with the resolved state and the
                // buffer and human-input signals, rather than using the terminal flag alone.
                var isIdle = DeriveListedAgentIdle(
                    t.GetPropertyOrDefault("isIdle").GetBoolOrDefault(false),
                    state,
                    buffer.BufferOccupied,
                    humanInputState,
                    humanInputLength);

                // Broken is read from auxState only, case-insensitively, so a broken resolved
                // state counts here only through the mirroring step above.
                var isBroken = string.Equals(auxState, "broken", StringComparison.OrdinalIgnoreCase);
                // needsTerminalInput carries the first non-empty of aux, raw and resolved reasons
                // when broken, and stays "" otherwise.
                var needsTerminalInput = isBroken ? FirstNonEmpty(auxReason, rawReason, stateReason) : "";
                // A prompt is accepted only when the agent is not broken, the input buffer is
                // empty and the state is exactly "ready" or "completed". For example, state
                // "ready" with an empty buffer gives true; the same state with a draft in the
                // buffer gives false.
                var acceptsPrompt = !isBroken && !buffer.BufferOccupied && (state == "ready" || state == "completed");
                // The fixed text "agent prompt visible" applies only when both the state reason
                // and the raw reason are empty.
                var promptReason = acceptsPrompt ? FirstNonEmpty(stateReason, rawReason, "agent prompt visible") : "";

                // Recording the name only here, after every skip, means only emitted rows block
                // the SDK pass.
                seenAgentNames.Add(name);
                // A missing observedAt becomes the current UTC time in round-trip "O" format. The
                // same value is used for both the event and the row.
                var stateChangedAt = t.GetPropertyOrDefault("observedAt").GetStringOrDefault(DateTime.UtcNow.ToString("O"));
                // The observation is recorded before the row is built, so the recentEvents and
                // lastEvent reads at the end of this row come after it.
                EventEngine.Observe(new AgentObservation
                {
                    AgentName = name,
                    AgentKind = kind,
                    State = state,
                    RawState = rawState,
                    AuxState = auxState,
                    FaultKind = faultKind,
                    Reason = stateReason,
                    BufferOccupied = buffer.BufferOccupied,
                    Transport = "tui",
                    ObservedAt = stateChangedAt
                });

                // The row is an anonymous object, so its property names are its JSON contract.
                // Several fields repeat the same value under a second name (sameState, state2,
                // reason2, auxState2, auxReason2, listedState, reason). outputState and
                // outputReason prefer the classifier's raw values over its State and Reason. The
                // cursor is boxed to object so null fits. queuedVisible, queuedEditorAvailable and
                // interventionVisible split an occupied buffer into queued kinds and everything
                // else. The awaiting counts give pendingCount as Pending plus Inflight, for
                // example 3 pending and 2 inflight give 5 pending and 3 queued.
                rows.Add(new
                {
                    observedAt = stateChangedAt,
                    // The agent-composer contract is name-keyed.
                    // id is the runtime terminal ref; name is the contract key.
                    id = id,
                    contractId = id,
                    name,
                    description = meta?.Description ?? t.GetPropertyOrDefault("description").GetStringOrDefault(""),
                    status = t.GetPropertyOrDefault("status").GetStringOrDefault(""),
                    // Expose the adapter-visible idle fact, not just the output
                    // loop's internal rawState.
                    isIdle,
                    humanInputState,
                    humanInputLength,
                    humanInputLastChangedAt = t.GetPropertyOrDefault("humanInputLastChangedAt").GetStringOrDefault(""),
                    agentKind = kind,
                    outputState = string.IsNullOrWhiteSpace(output.RawState) ? output.State : output.RawState,
                    outputReason = string.IsNullOrWhiteSpace(output.RawReason) ? output.Reason : output.RawReason,
                    // Out-protocol v2 fields.
                    outputCompleted,
                    processorId,
                    state,
                    sameState = state,
                    stateSource,
                    hookStatus = t.GetPropertyOrDefault("hookStatus").GetStringOrDefault("not-applied"),
                    hookLastEventAt = t.GetPropertyOrDefault("hookLastEventAt").GetStringOrDefault(""),
                    lastVerdict = verdictOverlay?.Status ?? "",
                    lastVerdictBrokenType = verdictOverlay?.BrokenType ?? "",
                    lastVerdictAction = verdictOverlay?.Action ?? "",
                    lastVerdictNote = verdictOverlay?.Note ?? "",
                    lastVerdictAt = verdictOverlay?.At ?? "",
                    faultKind,
                    acceptsPrompt,
                    promptReason,
                    isBroken,
                    needsTerminalInput,
                    rawState,
                    rawReason,
                    state2 = rawState,
                    reason2 = rawReason,
                    auxState,
                    auxReason,
                    auxState2 = auxState,
                    auxReason2 = auxReason,
                    listedState,
                    stateReason,
                    reason = stateReason,
                    // activeProgram = latest non-overwritten
                    // <progress> value (the keep-run-marker handle). null when none.
                    activeProgram = ClonePropertyOrNull(t, "activeProgram"),
                    bufferOccupied = buffer.BufferOccupied,
                    bufferMatch = buffer.BufferMatch,
                    bufferInputText = buffer.BufferInputText,
                    queuedVisible = buffer.BufferMatch == "queued_followup_visible",
                    queuedEditorAvailable = buffer.BufferMatch == "queued_editor_visible",
                    interventionVisible = buffer.BufferOccupied
                        && buffer.BufferMatch != "queued_followup_visible"
                        && buffer.BufferMatch != "queued_editor_visible",
                    visibleInputFlags = BuildVisibleFlags(buffer, auxState),
                    visibleQueuedText = buffer.BufferMatch == "queued_followup_visible" || buffer.BufferMatch == "queued_editor_visible"
                        ? buffer.BufferInputText
                        : "",
                    visibleDraftText = buffer.BufferMatch == "draft_prompt_visible" || buffer.BufferMatch == "pasted_content_visible"
                        ? buffer.BufferInputText
                        : "",
                    latestCodeReason = buffer.BufferMatch == "draft_prompt_visible" || buffer.BufferMatch == "pasted_content_visible"
                        ? stateReason
                        : "",
                    visibleFaultSignature = rawState == "stuck" || auxState == "stuck"
                        ? $"{kind}-fault-visible"
                        : "",
                    visibleFaultState = rawState == "stuck" || auxState == "stuck" ? rawState : "",
                    visibleFaultReason = rawState == "stuck" || auxState == "stuck" ? rawReason : "",
                    lastLine = FindLastNonEmptyLine(snap.Lines),
                    recentLines = ExtractRecentLines(snap.Lines, 20),
                    cursor = snap.Cursor.HasValue ? (object)snap.Cursor.Value : null,
                    lineCount = snap.LineCount,
                    // null when no per-agent pad is configured.
                    resourcesPad = meta?.ResourcesPad,
                    // Declared throughput focus rides on the
                    // agent envelope next to resources pad.
                    focus = meta?.Focus,
                    sdk = meta?.Sdk?.Enabled == true ? RedactSdk(meta.Sdk) : null,
                    adapterState = meta?.Sdk?.Enabled == true ? AgentAdapterContract.ProbeConfigState(meta.Sdk) : null,
                    adapterSourceUrl = meta?.Sdk?.Enabled == true ? ResolveSdkSourceUrl(meta.Sdk.Kind) : null,
                    agentBackend = "tui",
                    tui = tuiBinding,
                    // The arrival queue (`pendingAiDelivery`) and long-run bindings
                    // (`awaitingAiDeliveries`) are two independent arrays. Null = no
                    // delivery on that dimension this turn.
                    pendingAiDelivery = ClonePropertyOrNull(t, "pendingAiDelivery"),
                    awaitingAiDeliveries = meta?.AwaitingDeliveries ?? new List<AwaitingDelivery>(),
                    awaitingPendingCount = tuimetrics.Pending + tuimetrics.Inflight,
                    awaitingQueuedCount = tuimetrics.Pending,
                    awaitingInflightCount = tuimetrics.Inflight,
                    awaitingDeadLetterCount = tuimetrics.DeadLetter,
                    awaitingOverflowed = tuimetrics.Overflowed,

                    awaitingDeadLettersPruned = tuimetrics.DeadLettersPruned,
                    awaitingOldestQueuedAt = tuimetrics.OldestQueuedAt,
                    awaitingTerminalIds = tuimetrics.TerminalIds,
                    recentEvents = EventEngine.RecentEvents(name, AgentEventRowPreview),
                    lastEvent = EventEngine.LastEvent(name)
                });
            }

            // SDK-only agents (no buffer row) still expose liveness / input / sdk meta.
            foreach (var kv in c.Agents)
            {
                // Blank config keys and names already emitted from a terminal are skipped.
                if (string.IsNullOrWhiteSpace(kv.Key) || seenAgentNames.Contains(kv.Key)) continue;
                // meta can still be null here; the null-conditional check on the next line skips
                // such entries.
                var meta = kv.Value;
                // Only agents with an enabled SDK block get a synthetic row; any other config-only
                // agent produces nothing.
                if (meta?.Sdk?.Enabled != true) continue;

                // These are the same delivery metrics as on terminal rows, so both row shapes
                // expose identical awaiting counts.
                var sdkAwaitingMetrics = AwaitingMetrics(meta.AwaitingDeliveries, meta.DeliveryQueueAudit);
                // A registry "sdk" declaration can represent several upstream
                // protocols. Preserve the declared Kind, but keep "sdk" as the
                // legacy fallback.
                var sdkKind = string.IsNullOrWhiteSpace(meta.Sdk.Kind) ? "sdk" : meta.Sdk.Kind;
                // The probed adapter state becomes both rawState and adapterState on this row and
                // RawState on the observation.
                var sdkAdapterState = AgentAdapterContract.ProbeConfigState(meta.Sdk);
                // Register-stamped adapter rows remain idle/completed; raw state
                // carries the registered adapter signature for consumers.
                var sdkName = kv.Key;
                // With no terminal to supply an observedAt, the SDK row is stamped with the
                // current UTC time.
                var sdkObservedAt = DateTime.UtcNow.ToString("O");
                // SDK rows are always observed as "completed" with transport "sdk", and their
                // reason comes from the SDK config rather than from a screen.
                EventEngine.Observe(new AgentObservation
                {
                    AgentName = sdkName,
                    AgentKind = sdkKind,
                    State = "completed",
                    RawState = sdkAdapterState,
                    Reason = BuildSdkAdapterStateReason(meta.Sdk),
                    Transport = "sdk",
                    ObservedAt = sdkObservedAt
                });
                // This row keeps the terminal-row field names but hard-codes the input and buffer
                // fields to empty or idle values. cursor and lineCount are cast to nullable types
                // so they serialize as JSON null. The row omits the derived flags (acceptsPrompt,
                // isBroken, auxState, visible* and the others), so consumers must tolerate their
                // absence.
                rows.Add(new
                {
                    observedAt = sdkObservedAt,
                    id = sdkName,
                    contractId = "",
                    name = sdkName,
                    description = meta.Description,
                    status = "configured",
                    isIdle = true,
                    humanInputState = "idle",
                    humanInputLength = 0,
                    humanInputLastChangedAt = "",
                    agentKind = sdkKind,
                    outputState = "completed",
                    outputReason = "sdk agent configured",
                    outputCompleted = true,
                    processorId = "",
                    state = "completed",
                    rawState = sdkAdapterState,
                    rawReason = BuildSdkAdapterStateReason(meta.Sdk),
                    stateReason = BuildSdkAdapterStateReason(meta.Sdk)
                    ,activeProgram = (object?)null
                    ,bufferOccupied = false
                    ,bufferMatch = ""
                    ,bufferInputText = ""
                    ,lastLine = ""
                    ,recentLines = Array.Empty<string>()
                    ,cursor = (object?)null
                    ,lineCount = (int?)null
                    ,resourcesPad = meta.ResourcesPad
                    ,focus = meta.Focus
                    ,sdk = RedactSdk(meta.Sdk)
                    ,adapterState = sdkAdapterState
                    ,adapterSourceUrl = ResolveSdkSourceUrl(meta.Sdk.Kind)
                    ,agentBackend = "sdk"
                    // Declared registry SDK row: synthetic active transport binding.
                    ,tui = new AgentTransportBinding
                    {
                        Type = "sdk",
                        AgentKind = sdkKind,
                        Active = true
                    }
                    // SDK-only registry rows never carry a TUI arrival queue.
                    ,pendingAiDelivery = (object?)null
                    // SDK-only registry rows still carry declared long-run signal bindings.
                    ,awaitingAiDeliveries = meta.AwaitingDeliveries ?? new List<AwaitingDelivery>()
                    // Scalar counts cached beside the array.
                    ,awaitingPendingCount = sdkAwaitingMetrics.Pending + sdkAwaitingMetrics.Inflight
                    ,awaitingQueuedCount = sdkAwaitingMetrics.Pending
                    ,awaitingInflightCount = sdkAwaitingMetrics.Inflight
                    ,awaitingDeadLetterCount = sdkAwaitingMetrics.DeadLetter
                    ,awaitingOverflowed = sdkAwaitingMetrics.Overflowed
                    // Arrival-delivery queue audit.
                    ,awaitingDeadLettersPruned = sdkAwaitingMetrics.DeadLettersPruned
                    ,awaitingOldestQueuedAt = sdkAwaitingMetrics.OldestQueuedAt
                    ,awaitingTerminalIds = sdkAwaitingMetrics.TerminalIds
                    // Structured event ring per agent; recentEvents[0] equals lastEvent.
                    , recentEvents = EventEngine.RecentEvents(kv.Key, AgentEventRowPreview)
                    , lastEvent = EventEngine.LastEvent(kv.Key)
                });
            }

            // The result is an object array so it can be serialized directly or passed to
            // BuildProcessorsSnapshot.
            return rows.ToArray();
        }

        // NLangServe runtime terminals are real terminals in the store, but not
        // agent nodes, so they must never enter the agent envelope.
        private static bool IsNLangServeRuntimeTerminal(JsonElement terminal)
        {
            // A missing name reads as "", which never matches the prefix.
            var name = terminal.GetPropertyOrDefault("name").GetStringOrDefault("");
            // The prefix check ignores case, so "NLANG:serve" is excluded as well as
            // "nlang:serve".
            return name.StartsWith("nlang:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims and lowercases a kind, so " Codex " becomes "codex", and null or blank input
        /// becomes "".
        /// </summary>
        private static string NormalizeTuiKind(string? kind)
        {
            var k = (kind ?? "").Trim().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(k)) return k;
            return "";
        }

        // Config `Tui` is an independent binding instance per agent (never shared).
        private static bool TuiBindingMatchesTerminal(AgentTuiConfig? tui, JsonElement terminal)
        {
            // A binding counts only when it is enabled and has a kind. A binding that is enabled
            // but has no kind never matches.
            if (tui?.Enabled != true || string.IsNullOrWhiteSpace(tui.Kind)) return false;
            var want = tui.TerminalId ?? "";
            // A binding with no configured terminal id matches any terminal.
            if (string.IsNullOrWhiteSpace(want)) return true;
            var have = terminal.GetPropertyOrDefault("id").GetStringOrDefault("");
            // A terminal with no id also matches. Otherwise the ids must be equal ordinally, so
            // "T1" does not match "t1".
            return string.IsNullOrWhiteSpace(have) || string.Equals(want, have, StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds the row's tui binding. The live terminal id takes precedence over the configured
        /// one, and missing config leaves Workdir and the timestamps as "".
        /// </summary>
        private static AgentTransportBinding BuildTuiTransportBinding(
            string? kind, string? terminalId, AgentTuiConfig? tui = null)
        {
            return new AgentTransportBinding
            {
                Type = "tui",
                AgentKind = NormalizeTuiKind(kind),
                TerminalId = FirstNonEmpty(terminalId, tui?.TerminalId),
                Active = true,
                Workdir = tui?.Workdir ?? "",
                CreatedAt = tui?.CreatedAt ?? "",
                UpdatedAt = tui?.UpdatedAt ?? ""
            };
        }

        // Persist an independent TUI launch binding (historic "pty-run") after spawn.
        // Re-launching the same node replaces only that agent's own Tui sub-object.
        private static AgentTransportBinding? PersistTuiLaunchBinding(
            string agentName, string? kind, string? terminalId,
            string workdir, string[]? command)
        {
            // A blank agent name returns null without loading or saving config.
            if (string.IsNullOrWhiteSpace(agentName)) return null;
            var k = NormalizeTuiKind(kind);
            // When no kind is given, it is guessed from the agent name, with "codex" as the last
            // resort. The result is normalized in both cases.
            if (string.IsNullOrWhiteSpace(k))
                k = NormalizeTuiKind(DetectKindFromProgramName(agentName) ?? "codex");
            var now = DateTime.UtcNow.ToString("O");
            AgentTuiConfig tui;
            // The load-modify-save runs under Sync so it does not interleave with other config
            // writers that take the same lock.
            lock (Sync)
            {
                var cfg = LoadConfig();
                // An agent with no entry, or with a null entry, gets a fresh AgentMeta before the
                // binding is written.
                if (!cfg.Agents.TryGetValue(agentName, out var meta) || meta == null)
                {
                    meta = new AgentMeta();
                    cfg.Agents[agentName] = meta;
                }

                // An existing Tui object is reused, so CreatedAt survives a re-launch while every
                // other field is overwritten.
                meta!.Tui ??= new AgentTuiConfig();
                tui = meta.Tui!;
                tui.Enabled = true;
                tui.Kind = k;
                tui.TerminalId = terminalId ?? "";
                tui.Workdir = workdir ?? "";
                // A null command becomes an empty list, and blank arguments are dropped.
                tui.Command = (command ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                // CreatedAt is set only on the first launch; UpdatedAt is refreshed on every
                // launch.
                if (string.IsNullOrWhiteSpace(tui.CreatedAt)) tui.CreatedAt = now;
                tui.UpdatedAt = now;
                SaveConfig(cfg);
            }

            // The returned binding reflects the persisted values, with the passed terminal id
            // preferred.
            return BuildTuiTransportBinding(k, terminalId, tui);
        }

        private static string ExtractLaunchTerminalId(string? body)
        {
            // A blank body yields "" without trying to parse.
            if (string.IsNullOrWhiteSpace(body)) return "";
            try
            {
                // The document is disposed when the method returns; only the extracted string
                // leaves it.
                using var doc = JsonDocument.Parse(body);
                return ExtractTerminalId(doc.RootElement);
            }
            catch
            {
                // Malformed JSON is swallowed and reported as "", the same result as a body with
                // no id.
                return "";
            }
        }

        /// <summary>
        /// Searches a launch response for a terminal id. Direct keys are checked before nested
        /// ones, and the search recurses; for example {"data":{"terminal":{"id":"t1"}}} yields
        /// "t1".
        /// </summary>
        private static string ExtractTerminalId(JsonElement el)
        {
            // Recursion stops at any value that is not a JSON object, which also ends the search
            // through missing children.
            if (el.ValueKind != JsonValueKind.Object) return "";
            // "id" wins over "terminalId" at the same level, and blank values are skipped.
            foreach (var key in new[] { "id", "terminalId" })
            {
                var v = el.GetPropertyOrDefault(key).GetStringOrDefault("");
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }

            // Children are tried in this fixed order, and the first non-blank result from any
            // depth is returned.
            foreach (var key in new[] { "terminal", "data", "result" })
            {
                var child = el.GetPropertyOrDefault(key);
                var v = ExtractTerminalId(child);
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }

            return "";
        }

        /// <summary>
        /// Derives processor activity from already-built agent rows. Each row can fire several
        /// processors: once directly through its stamped processorId, and again through any
        /// matching fallback rule.
        /// </summary>
        private static ProcessorSnapshot BuildProcessorsSnapshot(object[] agentRows, Config c)
        {
            // Keys ignore case, so a mixed-case processorId stamped on a row still finds its
            // descriptor's list.
            var runtime = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
            // Pre-seeding with every descriptor id gives each processor a list, even an empty one,
            // and limits the direct path to known ids.
            foreach (var d in ProcessorDescriptors) runtime[d.Id] = new List<object>();
            var history = new List<object>();
            // The anonymous rows are round-tripped through JSON so that fields can be read by
            // name.
            foreach (var row in SerializeRows(agentRows))
            {
            // Kind and the state fields are trimmed and lowercased, so the rule comparisons below
            // are case-insensitive.
            var agentKind = JsonString(row, "agentKind").Trim().ToLowerInvariant();
            var name = JsonString(row, "name");
            // The agent key is the lowercased name, or the id when the name is blank.
            var agentKey = (string.IsNullOrWhiteSpace(name) ? JsonString(row, "id") : name).Trim().ToLowerInvariant();
                var observedAt = JsonString(row, "observedAt");
                var auxState = JsonString(row, "auxState").Trim().ToLowerInvariant();
            var rawState = JsonString(row, "rawState").Trim().ToLowerInvariant();
            var state = JsonString(row, "state").Trim().ToLowerInvariant();
            var processorId = JsonString(row, "processorId").Trim().ToLowerInvariant();
                // The reason is the first non-blank of aux, raw, output and resolved reasons, then
                // the last visible line.
                var reason = FirstNonEmptyProcessorText(
                    JsonString(row, "auxReason"),
                    JsonString(row, "rawReason"),
                    JsonString(row, "outputReason"),
                    JsonString(row, "reason"),
                    JsonString(row, "lastLine"));
                // The tail joins the row's recent lines and last line, so screen-text rules can
                // match anywhere in them.
                var tail = BuildAgentTailText(row);

                // Direct: agent stamped processorId=claude-transport-recovery.
                if (!string.IsNullOrWhiteSpace(processorId) && runtime.ContainsKey(processorId))
                    AddProcessorRuntime(runtime, history, processorId, agentKey, observedAt, tail, reason);

                // App-first fallbacks: kind-specific transport fault when TUI
                // agent contract did not emit a dedicated processorId yet.
                if (processorId != "claude-transport-recovery"
                    && agentKind == "claude"
                    && IsTransportFault(rawState, auxState, reason))
                    AddProcessorRuntime(runtime, history, "claude-transport-recovery", agentKey, observedAt, tail, reason);

                // Each fallback is skipped when the row already named that processor, so the
                // direct path and a fallback do not record the same processor twice for one row.
                if (processorId != "claude-usage-limit-options"
                    && agentKind == "claude"
                    && IsUsageLimitFault(rawState, auxState, reason))
                    AddProcessorRuntime(runtime, history, "claude-usage-limit-options", agentKey, observedAt, tail, reason);

                // Codex transport faults use the same substring test as the Claude rule, but route
                // to the codex retry processor.
                if (processorId != "codex-transport-retry"
                    && agentKind == "codex"
                    && IsTransportFault(rawState, auxState, reason))
                    AddProcessorRuntime(runtime, history, "codex-transport-retry", agentKey, observedAt, tail, reason);

                // This rule applies to any agent kind. It fires on a background-terminal wait in
                // the tail or on one of three reason phrases, and always records a fixed result
                // text.
                if (processorId != "background-terminal-guard"
                    && (AgentTuiClassifier.HasBackgroundTerminalWait(tail)
                        || reason.Contains("background terminal", StringComparison.OrdinalIgnoreCase)
                        || reason.Contains("terminal setup/update", StringComparison.OrdinalIgnoreCase)
                        || reason.Contains("allowlist", StringComparison.OrdinalIgnoreCase)))
                    AddProcessorRuntime(runtime, history, "background-terminal-guard", agentKey, observedAt, tail, "background terminal wait visible");

                // The Codex yes-confirmation rule looks at screen text only, not at state or
                // reason.
                if (processorId != "codex-auto-yes-interaction"
                    && agentKind == "codex"
                    && AgentTuiClassifier.HasCodexYesInteractionPrompt(tail))
                    AddProcessorRuntime(runtime, history, "codex-auto-yes-interaction", agentKey, observedAt, tail, "codex yes-confirmation prompt visible");

                // Wake a working agent only when no auxiliary state is visible and
                // the input buffer is clear.
                if (processorId != "stranded-working-continue"
                    && state == "working"
                    && !KebabHttp.JsonBool(row, "bufferOccupied")
                    && string.IsNullOrWhiteSpace(auxState))
                    AddProcessorRuntime(runtime, history, "stranded-working-continue", agentKey, observedAt, tail,
                        FirstNonEmptyProcessorText(reason, "working tui visible"));
            }
            // Processors follows descriptor order. A fire under an id outside the descriptors
            // still reaches History but no Processors entry. History keeps the last 50 fires and
            // reverses them, so the newest comes first.
            return new ProcessorSnapshot
            {
                Processors = ProcessorDescriptors.Select(d => BuildProcessor(c, d.Id, d.Name, d.Summary, runtime)).ToArray(),
                History = history.TakeLast(50).Reverse().ToArray()
            };
        }

        /// <summary>
        /// Packs one processor's descriptor fields with its enabled toggle and its recorded fires
        /// for this snapshot.
        /// </summary>
        private static object BuildProcessor(Config c, string id, string name, string summary, Dictionary<string, List<object>> runtime)
        {
            return new
            {
                id,
                name,
                enabled = ProcessorEnabled(c, id),
                summary,
                recentFires = runtime.TryGetValue(id, out var list) ? list.ToArray() : Array.Empty<object>()
            };
        }

        private static bool ProcessorEnabled(Config c, string id)
        {
            // A processor is enabled unless a toggle for its id exists and is false. No toggle
            // map, or no entry for the id, both mean enabled.
            return (c?.ProcessorToggles == null || !c.ProcessorToggles.TryGetValue(id, out var value)) || value;
        }

        /// <summary>
        /// Records one fire in two places: the per-processor list used by recentFires, and the
        /// shared history list.
        /// </summary>
        private static void AddProcessorRuntime(Dictionary<string, List<object>> runtime, List<object> history, string processorId, string agentKey, string observedAt, string tail, string reason)
        {
            // A row with no observedAt is stamped with the current UTC time.
            var at = string.IsNullOrWhiteSpace(observedAt) ? DateTime.UtcNow.ToString("O") : observedAt;
            // The signature groups fires by processor, agent and normalized evidence text.
            var signature = BuildProcessorSignature(processorId, agentKey, tail, reason);
            var fire = new
            {
                agent = agentKey,
                signature,
                firstAt = at,
                lastAt = "",
                suppressed = false,
                lastResult = string.IsNullOrWhiteSpace(reason) ? "visible_state_observed" : reason,
                historyId = (string?)null,
                evidenceLink = (string?)null
            };
            // Ids outside the pre-seeded descriptor set get a new list on demand instead of being
            // dropped.
            if (!runtime.TryGetValue(processorId, out var queue))
            {
                queue = new List<object>();
                runtime[processorId] = queue;
            }
            queue.Add(fire);
            // The history id hashes the signature string. .NET string hash codes change between
            // process runs, so this id is stable only within one run.
            history.Add(new
            {
                id = $"terminal-processor-{processorId}-{Math.Abs(BuildProcessorSignature(processorId, agentKey, tail, reason).GetHashCode())}",
                at,
                processorId,
                processorName = ProcessorName(processorId),
                action = "observe",
                agentName = agentKey,
                targetRef = "",
                result = string.IsNullOrWhiteSpace(reason) ? "visible_state_observed" : reason,
                detail = (object?)null,
                evidence = (object?)null,
                evidenceLinks = Array.Empty<object>()
            });
        }

        /// <summary>
        /// Looks up the display name for a processor id among ProcessorDescriptors, returning the
        /// id itself when the lookup yields a null Name.
        /// </summary>
        private static string ProcessorName(string? id)
        {
            return ProcessorDescriptors.FirstOrDefault(d => d.Id == id).Name ?? id;
        }

        private static string BuildProcessorSignature(string processorId, string agentKey, string tail, string reason)
        {
            // The reason is preferred over the tail. For example, ("codex-transport-retry",
            // "alpha", tail, " Stream   disconnected ") gives "codex-transport-retry|alpha|stream
            // disconnected" once whitespace is collapsed and the text lowercased.
            var basis = $"{processorId}|{agentKey}|{FirstNonEmptyProcessorText(reason, tail)}";
            basis = System.Text.RegularExpressions.Regex.Replace(basis.ToLowerInvariant(), @"\s+", " ").Trim();
            // The signature is capped at 180 characters, so long tails or reasons are cut off.
            return basis.Length > 180 ? basis[..180] : basis;
        }

        private static bool IsTransportFault(string? rawState, string auxState, string reason)
        {
            // Joins the three inputs into one lowercased string, so a phrase matches whichever
            // field it appears in.
            var evidence = $"{rawState} {auxState} {reason}".ToLowerInvariant();
            // This is a substring test: a reason of "Socket closed" matches through "socket", and
            // "stream disconnected by peer" matches through "stream disconnected".
            return new[] { "transport", "connection", "provider rate limit", "temporary provider", "server is temporarily limiting requests", "stream disconnected", "socket" }
                .Any(evidence.Contains);
        }

        private static bool IsUsageLimitFault(string? rawState, string auxState, string reason)
        {
            var evidence = $"{rawState} {auxState} {reason}".ToLowerInvariant();
            // The same joined, lowercased substring test as the transport check, against the
            // usage-limit phrases.
            return new[] { "usage limit", "rate-limit-options", "stop and wait for limit to reset" }
                .Any(evidence.Contains);
        }

        private static IEnumerable<string> SplitLines(string? text)
        {
            // CRLF is turned into LF before splitting, so "a\r\nb" gives ["a","b"]. An empty or
            // null input yields a single empty string.
            return (text ?? "").Replace("\r\n", "\n").Split('\n');
        }

        /// <summary>
        /// Builds a single-classification payload with the same derivation rules as the terminal
        /// rows: rawState and rawReason fall back to the resolved state, aux mirrors an auxiliary
        /// state, and the buffer flags match. Changes to either place need to be mirrored in the
        /// other.
        /// </summary>
        private static object BuildClassifyStatePayload(
            string kind,
            OutputState output,
            (bool BufferOccupied, string BufferMatch, string BufferInputText) buffer,
            string state,
            string stateReason)
        {
            var rawState = string.IsNullOrWhiteSpace(output.RawState) ? state : output.RawState;
            var rawReason = string.IsNullOrWhiteSpace(output.RawReason) ? stateReason : output.RawReason;
            var auxState = output.AuxState;
            var auxReason = output.AuxReason;
            // This is the same mirroring rule as in BuildAgentRows, so both outputs report the
            // same auxState for the same input.
            if (string.IsNullOrWhiteSpace(auxState) && IsAuxiliaryState(state))
            {
                auxState = state;
                auxReason = stateReason;
            }

            // Here "state" is the classifier's raw-or-plain state, while sameState and listedState
            // carry the resolved state.
            return new
            {
                ok = true,
                kind,
                state = string.IsNullOrWhiteSpace(output.RawState) ? output.State : output.RawState,
                reason = string.IsNullOrWhiteSpace(output.RawReason) ? output.Reason : output.RawReason,
                outputCompleted = output.OutputCompleted,
                sameState = state,
                stateReason,
                rawState,
                rawReason,
                auxState,
                auxReason,
                listedState = state,
                state2 = rawState,
                reason2 = rawReason,
                auxState2 = auxState,
                auxReason2 = auxReason,
                bufferOccupied = buffer.BufferOccupied,
                bufferMatch = buffer.BufferMatch,
                bufferInputText = buffer.BufferInputText,
                queuedVisible = buffer.BufferMatch == "queued_followup_visible",
                queuedEditorAvailable = buffer.BufferMatch == "queued_editor_visible",
                interventionVisible = buffer.BufferOccupied && buffer.BufferMatch != "queued_followup_visible" && buffer.BufferMatch != "queued_editor_visible",
                visibleInputFlags = BuildVisibleFlags(buffer, auxState),
                faultKind = output.FaultKind,
                processorId = output.ProcessorId
            };
        }

        /// <summary>
        /// Serializes each object and re-parses it as a JsonElement. A null sequence yields
        /// nothing.
        /// </summary>
        private static IEnumerable<JsonElement> SerializeRows(IEnumerable<object>? rows)
        {
            foreach (var row in rows ?? Array.Empty<object>())
            {
                // The document is disposed at the end of each iteration, so the element must be
                // cloned to stay valid after the yield.
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(row));
                yield return doc.RootElement.Clone();
            }
        }

        /// <summary>
        /// Builds the text that processor rules scan. The string entries of recentLines come first,
        /// in order, and a non-blank lastLine is appended after them, all joined with "\n".
        /// </summary>
        private static string BuildAgentTailText(JsonElement agent)
        {
            var lines = new List<string>();
            if (agent.ValueKind == JsonValueKind.Object
                && agent.TryGetProperty("recentLines", out var recent)
                && recent.ValueKind == JsonValueKind.Array)
            {
                foreach (var line in recent.EnumerateArray())
                {
                    if (line.ValueKind == JsonValueKind.String) lines.Add(line.GetString() ?? "");
                }
            }

            var lastLine = JsonString(agent, "lastLine");
            if (!string.IsNullOrWhiteSpace(lastLine)) lines.Add(lastLine);
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Returns the first value that is non-empty after trimming, and returns it trimmed.
        /// All-blank or null input gives "".
        /// </summary>
        private static string FirstNonEmptyProcessorText(params string?[] values)
        {
            foreach (var value in values ?? Array.Empty<string?>())
            {
                var trimmed = (value ?? "").Trim();
                if (trimmed.Length > 0) return trimmed;
            }

            return "";
        }

        private static bool IsAuxiliaryState(string? state)
        {
            // The state is normalized before comparison, and the result is true for "broken" or
            // any member of NonIdleVisibleStates.
            var s = Norm(state);
            return s == "broken" || NonIdleVisibleStates.Contains(s);
        }

        private static string[] BuildVisibleFlags(
            (bool BufferOccupied, string BufferMatch, string BufferInputText) buffer,
            string auxState)
        {
            // Adapts the row's buffer tuple to the classifier's VisibleBuffer so that the flags
            // come from one shared implementation.
            return AgentTuiClassifier.BuildVisibleFlags(
                new AgentTuiClassifier.VisibleBuffer(buffer.BufferOccupied, "", buffer.BufferMatch, "", buffer.BufferInputText),
                auxState);
        }
    }
}
