/*
 * Moves queued terminal deliveries through claim, send and completion, runs a callback on a
 * background thread at a fixed interval, and relays hook events to a local HTTP endpoint. A pump
 * tick claims a batch under the shared gate and saves it as inflight, then calls the deliver
 * delegate for each claim outside the lock. After each send it reloads the config under the gate
 * again to record the outcome. The config reached through the load and save delegates is the only
 * state kept between ticks. The relay reads an endpoint file and hook JSON from standard input,
 * posts a small envelope, appends a diagnostic line and answers "{}" with exit code 0.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Kebab.DalnoLor
{
    /// <summary>
    /// Holds no delivery state of its own: every step reloads through _load and persists through
    /// _save while holding _gate, so other code that locks the same gate sees consistent entries.
    /// </summary>
    internal sealed class AgentDeliveryPump
    {
        private readonly object _gate;
        private readonly Func<AgentComposerPlugin.Config> _load;
        private readonly Action<AgentComposerPlugin.Config> _save;
        private readonly Func<AgentComposerPlugin.AwaitingDelivery, AgentSendResult> _deliver;
        /// <summary>
        /// 0 when idle and 1 while a tick runs; it keeps ticks on one instance from overlapping.
        /// </summary>
        private int _active;

        internal AgentDeliveryPump(
            object gate,
            Func<AgentComposerPlugin.Config> load,
            Action<AgentComposerPlugin.Config> save,
            Func<AgentComposerPlugin.AwaitingDelivery, AgentSendResult> deliver)
        {
            // A null gate falls back to a private object, which then serializes only this pump's
            // own steps.
            _gate = gate ?? new object();
            _load = load ?? throw new ArgumentNullException(nameof(load));
            _save = save ?? throw new ArgumentNullException(nameof(save));
            _deliver = deliver ?? throw new ArgumentNullException(nameof(deliver));
        }

        /// <summary>
        /// The batch size is clamped to 1..16, so 0 becomes 1 and 50 becomes 16. A tick that finds
        /// another one running returns Busy at once and claims nothing.
        /// </summary>
        internal AgentDeliveryPumpResult Tick(DateTime nowUtc, int maxBatch = 4)
        {
            var result = new AgentDeliveryPumpResult();
            if (Interlocked.CompareExchange(ref _active, 1, 0) != 0)
            {
                result.Busy = true;
                return result;
            }
            try
            {
                // Stored timestamps are parsed back as UTC, so the clock is normalized before any
                // comparison; an Unspecified value is treated as local time here.
                nowUtc = nowUtc.ToUniversalTime();
                var claims = Claim(nowUtc, Math.Clamp(maxBatch, 1, 16), result);
                foreach (var claim in claims)
                {
                    // Delivery runs without the gate, so a slow send does not block other config
                    // writers. A null result or a thrown exception becomes a failed result, and
                    // Complete then treats it like any other failed verdict.
                    AgentSendResult delivery;
                    try
                    {
                        delivery = _deliver(claim) ?? new AgentSendResult
                        {
                            Success = false,
                            Verdict = "delivery_unavailable"
                        };
                    }
                    catch (Exception ex)
                    {
                        delivery = new AgentSendResult
                        {
                            Success = false,
                            Verdict = "delivery_exception",
                            Truth = ex.Message
                        };
                    }
                    Complete(claim, delivery, nowUtc, result);
                }
                return result;
            }
            finally
            {
                // Cleared in finally so an exception from Claim or Complete cannot leave the pump
                // stuck as busy.
                Volatile.Write(ref _active, 0);
            }
        }

        /// <summary>
        /// Normalizes, selects and marks the batch inflight, then saves before returning, so each
        /// claim is persisted before any send is attempted. It returns what CloneAwaitingForPump
        /// gives for each selected entry.
        /// </summary>
        private List<AgentComposerPlugin.AwaitingDelivery> Claim(DateTime nowUtc, int maxBatch, AgentDeliveryPumpResult result)
        {
            lock (_gate)
            {
                var config = _load() ?? new AgentComposerPlugin.Config();
                result.AutoRetryEnabled = config.AutoRetryDeliveries;
                var changed = Normalize(config, nowUtc, result);
                // With auto-retry off, repairs from normalization are still saved but nothing is
                // claimed.
                if (!config.AutoRetryDeliveries)
                {
                    if (changed) _save(config);
                    return new List<AgentComposerPlugin.AwaitingDelivery>();
                }

                // Eligible entries are pending or retry, use the tui transport, have a terminal id
                // and an enabled source, and are due. The oldest QueuedAt goes first, and an
                // unparseable QueuedAt sorts as MinValue, so it is taken before all others.
                var selected = (config.Agents ?? new Dictionary<string, AgentComposerPlugin.AgentMeta>())
                    .Values
                    .Where(meta => meta?.AwaitingDeliveries != null)
                    .SelectMany(meta => meta.AwaitingDeliveries)
                    .Where(entry => entry != null
                        && (string.Equals(entry.State, "pending", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(entry.State, "retry", StringComparison.OrdinalIgnoreCase))
                        && string.Equals(entry.Transport, "tui", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(entry.TerminalId)
                        && AgentComposerPlugin.IsMessageSourceEnabled(entry.SourcePlugin, out _)
                        && RetryDue(entry.RetryAfterAt, nowUtc))
                    .OrderBy(entry => Parse(entry.QueuedAt) ?? DateTime.MinValue)
                    .Take(maxBatch)
                    .ToList();
                foreach (var entry in selected)
                {
                    entry.State = "inflight";
                    // Each claim gets a new id, and Complete matches on both Id and ClaimId. A
                    // result for an entry that has since been claimed again is therefore dropped.
                    entry.ClaimId = Guid.NewGuid().ToString("N");
                    entry.ClaimedAt = nowUtc.ToString("O");
                    entry.LastAttemptAt = nowUtc.ToString("O");
                    entry.UpdatedAt = nowUtc.ToString("O");
                }
                // Nothing is written when no entry was repaired, dead-lettered or claimed.
                if (changed || selected.Count > 0) _save(config);
                result.Claimed = selected.Count;
                return selected.Select(AgentComposerPlugin.CloneAwaitingForPump).ToList();
            }
        }

        /// <summary>
        /// Repairs or dead-letters stored entries and reports whether the config changed. Blank
        /// state is checked before IsDeadLetter, so even legacy entries with no state are
        /// dead-lettered.
        /// </summary>
        private bool Normalize(
            AgentComposerPlugin.Config config,
            DateTime nowUtc,
            AgentDeliveryPumpResult result)
        {
            var changed = false;
            foreach (var meta in (config.Agents ?? new Dictionary<string, AgentComposerPlugin.AgentMeta>())
                .Values
                .Where(meta => meta?.AwaitingDeliveries != null))
            {
                foreach (var entry in meta.AwaitingDeliveries.Where(entry => entry != null))
                {
                    if (string.IsNullOrWhiteSpace(entry.State))
                    {
                        AgentComposerPlugin.MarkAwaitingDeadLetter(entry, nowUtc, "legacy-unclaimed-delivery");
                        result.DeadLettered++;
                        changed = true;
                        continue;
                    }
                    if (AgentComposerPlugin.IsDeadLetter(entry)) continue;
                    if (string.IsNullOrWhiteSpace(entry.TerminalId))
                    {
                        AgentComposerPlugin.MarkAwaitingDeadLetter(entry, nowUtc, "missing-terminal-id");
                        result.DeadLettered++;
                        changed = true;
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(entry.Transport))
                    {
                        // A blank transport defaults to tui, so the transport check below passes
                        // for it.
                        entry.Transport = "tui";
                        changed = true;
                    }
                    if (string.IsNullOrWhiteSpace(entry.ExpectedAgentName))
                    {
                        entry.ExpectedAgentName = entry.TargetAgentName ?? "";
                        changed = true;
                    }
                    if (!AgentComposerPlugin.ValidMessageSource(entry.SourcePlugin, entry.SourceFunction))
                    {
                        // An invalid source pair is replaced with a fixed pair so the entry keeps
                        // a valid source.
                        entry.SourcePlugin = "agent-composer";
                        entry.SourceFunction = "legacy-delivery-retry";
                        changed = true;
                    }
                    // Only one of these three outcomes applies: an unsupported transport, then
                    // expiry, then a stale inflight claim.
                    if (!string.Equals(entry.Transport, "tui", StringComparison.OrdinalIgnoreCase))
                    {
                        AgentComposerPlugin.MarkAwaitingDeadLetter(
                            entry, nowUtc, "unsupported-frozen-transport");
                        result.DeadLettered++;
                        changed = true;
                    }
                    else if (AgentComposerPlugin.AwaitingDeliveryExpired(entry, nowUtc))
                    {
                        AgentComposerPlugin.MarkAwaitingDeadLetter(entry, nowUtc, "expired");
                        result.DeadLettered++;
                        changed = true;
                    }
                    else if (string.Equals(entry.State, "inflight", StringComparison.OrdinalIgnoreCase))
                    {
                        var claimedAt = Parse(entry.ClaimedAt);
                        if (!claimedAt.HasValue)
                        {
                            AgentComposerPlugin.MarkAwaitingDeadLetter(entry, nowUtc, "invalid-claim-metadata");
                            result.DeadLettered++;
                            changed = true;
                        }
                        else if (nowUtc - claimedAt.Value >= ClaimLease)
                        {
                            AgentComposerPlugin.MarkAwaitingDeadLetter(
                                entry, nowUtc, "uncertain-delivery-after-claim-timeout");
                            result.DeadLettered++;
                            changed = true;
                        }
                    }
                }
                // Retention runs for every agent list, even when none of its entries changed.
                if (AgentComposerPlugin.EnforceAwaitingRetention(meta, nowUtc)) changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Reloads the config because it may have changed while the send ran. If no entry still has
        /// this Id and ClaimId, the result is discarded and nothing is saved.
        /// </summary>
        private void Complete(
            AgentComposerPlugin.AwaitingDelivery claim,
            AgentSendResult delivery,
            DateTime nowUtc,
            AgentDeliveryPumpResult result)
        {
            lock (_gate)
            {
                var config = _load() ?? new AgentComposerPlugin.Config();
                var meta = (config.Agents ?? new Dictionary<string, AgentComposerPlugin.AgentMeta>())
                    .Values
                    .FirstOrDefault(meta => meta?.AwaitingDeliveries != null
                        && meta.AwaitingDeliveries.Any(candidate => candidate != null
                            && string.Equals(candidate.Id, claim.Id, StringComparison.Ordinal)
                            && string.Equals(candidate.ClaimId, claim.ClaimId, StringComparison.Ordinal)));
                var entry = meta?.AwaitingDeliveries.FirstOrDefault(candidate => candidate != null
                    && string.Equals(candidate.Id, claim.Id, StringComparison.Ordinal)
                    && string.Equals(candidate.ClaimId, claim.ClaimId, StringComparison.Ordinal));
                if (entry == null) return;
                if (delivery.Success)
                {
                    // meta cannot be null here because the entry was found in its list.
                    meta!.AwaitingDeliveries.Remove(entry);
                    result.Delivered++;
                }
                else if (AgentComposerPlugin.IsPermanentDeliveryVerdict(delivery.Verdict)
                    || AgentComposerPlugin.AwaitingDeliveryExpired(entry, nowUtc))
                {
                    AgentComposerPlugin.MarkAwaitingDeadLetter(
                        entry, nowUtc, "delivery-" + (delivery.Verdict ?? "failed"));
                    entry.Verdict = delivery.Verdict ?? entry.Verdict;
                    // The new Truth wins unless it is blank, then the old reason is kept, else "".
                    entry.VerdictReason = First(delivery.Truth, entry.VerdictReason);
                    result.DeadLettered++;
                }
                else
                {
                    // Clearing the claim lets the entry be selected again once RetryAfterAt,
                    // computed from the latest verdict, is reached.
                    entry.State = "retry";
                    entry.ClaimId = "";
                    entry.ClaimedAt = "";
                    entry.Attempts++;
                    entry.Verdict = delivery.Verdict ?? entry.Verdict;
                    entry.VerdictReason = First(delivery.Truth, entry.VerdictReason);
                    entry.RetryAfterAt = AgentComposerPlugin.ComputeRetryAfter(
                        entry.Verdict, nowUtc);
                    entry.UpdatedAt = nowUtc.ToString("O");
                    result.Rescheduled++;
                }
                if (meta != null) AgentComposerPlugin.EnforceAwaitingRetention(meta, nowUtc);
                // Saved after every matched outcome, including pure removals.
                _save(config);
            }
        }

        /// <summary>
        /// A missing or unparseable retry time counts as due now.
        /// </summary>
        private static bool RetryDue(string value, DateTime nowUtc)
        {
            var due = Parse(value);
            return !due.HasValue || nowUtc >= due.Value;
        }

        /// <summary>
        /// RoundtripKind keeps the zone or offset of "O" strings, and the result is converted to
        /// UTC. Text that cannot be parsed yields null.
        /// </summary>
        private static DateTime? Parse(string value)
        {
            return DateTime.TryParse(
                value,
                null,
                DateTimeStyles.RoundtripKind,
                out var parsed)
                ? parsed.ToUniversalTime()
                : null;
        }

        /// <summary>
        /// Returns the first non-blank value, or "" when all are blank or none are given.
        /// </summary>
        private static string First(params string[] values)
        {
            return values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
        }

        /// <summary>
        /// How long an inflight claim may stay unresolved before Normalize gives up on it.
        /// </summary>
        private static readonly TimeSpan ClaimLease = TimeSpan.FromMinutes(2);
    }

    /// <summary>
    /// Runs one tick callback repeatedly on a dedicated thread until stopped. Each instance can be
    /// started only once.
    /// </summary>
    internal sealed class AgentDeliveryPumpLoop : IDisposable
    {
        private readonly Action _tick;
        private readonly TimeSpan _interval;
        private readonly string _threadName;
        private CancellationTokenSource _cancellation;
        private Thread _thread;
        /// <summary>
        /// One-shot flag: a second Start throws even after StopAndJoin, so a restart needs a new
        /// instance.
        /// </summary>
        private int _started;

        internal AgentDeliveryPumpLoop(Action tick, TimeSpan interval, string threadName)
        {
            _tick = tick ?? throw new ArgumentNullException(nameof(tick));
            // A zero or negative interval becomes 1 ms.
            _interval = interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : interval;
            _threadName = string.IsNullOrWhiteSpace(threadName)
                ? "agent-delivery-pump" : threadName;
        }

        internal bool IsAlive => _thread?.IsAlive ?? false;

        internal void Start()
        {
            if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
                throw new InvalidOperationException("delivery pump generation already started");
            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;
            // A background thread does not keep the process alive on exit.
            _thread = new Thread(() => Run(token))
            {
                IsBackground = true,
                Name = _threadName
            };
            _thread.Start();
        }

        /// <summary>
        /// Does nothing if the loop was never started or is already stopped. A timeout of zero or
        /// less means 30 seconds. Called from the loop thread itself, it only cancels, because
        /// joining its own thread would never return. On TimeoutException the fields stay set, so a
        /// later call cancels and joins again.
        /// </summary>
        internal void StopAndJoin(TimeSpan timeout)
        {
            var cancellation = _cancellation;
            var thread = _thread;
            if (cancellation == null || thread == null) return;
            cancellation.Cancel();
            if (!ReferenceEquals(Thread.CurrentThread, thread))
            {
                if (!thread.Join(timeout <= TimeSpan.Zero
                    ? TimeSpan.FromSeconds(30) : timeout))
                    throw new TimeoutException(
                        "delivery pump generation '" + _threadName + "' did not stop");
            }
            // The loop thread still waits on the token's handle after stopping itself, so the
            // source is only disposed once that thread has been joined.
            if (!ReferenceEquals(Thread.CurrentThread, thread)) cancellation.Dispose();
            // Clearing the fields makes repeated stops no-ops.
            _cancellation = null;
            _thread = null;
        }

        private void Run(CancellationToken token)
        {
            // WaitOne returns true once cancellation is signalled, which ends the loop, and false
            // when the interval elapses. The first tick therefore comes one interval after Start.
            while (!token.WaitHandle.WaitOne(_interval))
            {
                // Checked again in case cancellation arrived just after the wait timed out.
                if (token.IsCancellationRequested) break;
                try { _tick(); }
                catch
                {
                    // Keep the supervised generation alive for later ticks.
                }
            }
        }

        /// <summary>
        /// Waits up to 30 seconds for the thread and may throw TimeoutException.
        /// </summary>
        public void Dispose() => StopAndJoin(TimeSpan.FromSeconds(30));
    }

    internal static class AgentHookRelay
    {
        /// <summary>
        /// Every return path writes "{}" to standard output and returns 0. Failures are recorded
        /// only in the diagnostic log.
        /// </summary>
        internal static int Run(string endpointFile)
        {
            var relayResult = "";
            var eventName = "";
            var sessionId = "";
            var stopwatch = Stopwatch.StartNew();
            try
            {
                var endpoint = JsonNode.Parse(File.ReadAllText(endpointFile))!;
                var input = JsonNode.Parse(Console.In.ReadToEnd());
                eventName = input?["hook_event_name"]?.GetValue<string>() ?? "";
                // Tool-use events are answered at once, with no post and no log entry.
                if (eventName == "PreToolUse" || eventName == "PostToolUse" || eventName == "PostToolUseFailure")
                {
                    Console.Out.Write("{}");
                    return 0;
                }
                sessionId = input?["session_id"]?.GetValue<string>() ?? "";
                // Missing fields throw, and the catch below turns this into an error result.
                if (eventName.Length == 0 || sessionId.Length == 0) throw new InvalidDataException("Missing hook_event_name/session_id");
                var envelope = JsonSerializer.Serialize(new
                {
                    eventName,
                    sessionId,
                    toolName = input?["tool_name"]?.GetValue<string>() ?? "",
                    sourceAt = DateTime.UtcNow.ToString("O"),
                    ancestors = Program.HookAncestors()
                });
                // Each request is bounded at two seconds.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
                http.DefaultRequestHeaders.Add("X-Kebab-Token", endpoint["token"]!.GetValue<string>());
                // Up to 4 attempts: only 409 Conflict is retried, after a 150 ms pause. The last
                // status code and body become the logged result.
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    using var response = http.PostAsync(endpoint["url"]!.GetValue<string>(), new StringContent(envelope, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                    relayResult = ((int)response.StatusCode).ToString() + " " + response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (response.StatusCode != HttpStatusCode.Conflict) break;
                    Thread.Sleep(150);
                }
            }
            catch (Exception ex) { relayResult = "error: " + ex.Message; }
            try
            {
                // The log sits in the same directory as the endpoint file.
                var diagnostics = Path.Combine(Path.GetDirectoryName(endpointFile)!, "relay.jsonl");
                // Rotate before capacity is reached so the current diagnostic entry
                // is still present and the previous generation is bounded.
                if (File.Exists(diagnostics) && new FileInfo(diagnostics).Length > 2 * 1024 * 1024) File.Move(diagnostics, diagnostics + ".previous", true);
                // One JSON line per run, with the event, session, elapsed milliseconds and result.
                File.AppendAllText(diagnostics, JsonSerializer.Serialize(new { at = DateTime.UtcNow.ToString("O"), @event = eventName, session = sessionId, ms = stopwatch.ElapsedMilliseconds, result = relayResult }) + Environment.NewLine);
            }
            catch { }
            // Hook output stays "{}" whether or not the relay succeeded.
            Console.Out.Write("{}");
            return 0;
        }
    }
}
