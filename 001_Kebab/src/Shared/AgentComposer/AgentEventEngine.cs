using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Kebab.Shared.AgentComposer;

/// <summary>
/// Canonical semantic event model for agent status signals. Every meaningful
/// change becomes one <see cref="AgentStatusEvent"/>.
/// </summary>
public sealed class AgentStatusEvent
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("agentName")] public string AgentName { get; set; } = "";
    [JsonPropertyName("agentKind")] public string AgentKind { get; set; } = "";
    [JsonPropertyName("at")] public string At { get; set; } = "";
    // appeared | started | completed | errored | waiting | changed | recovered
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    // Stable phase: working | waiting | done | error | unknown.
    [JsonPropertyName("phase")] public string Phase { get; set; } = "";
    [JsonPropertyName("fromState")] public string FromState { get; set; } = "";
    [JsonPropertyName("toState")] public string ToState { get; set; } = "";
    [JsonPropertyName("reason")] public string Reason { get; set; } = "";
    [JsonPropertyName("detail")] public string Detail { get; set; } = "";
    [JsonPropertyName("source")] public string Source { get; set; } = "classifier";
    // info | warning | error
    [JsonPropertyName("severity")] public string Severity { get; set; } = "info";
}

/// <summary>
/// Transport-neutral snapshot of an agent's state as the engine sees it.
/// State is the canonical state; AuxState/FaultKind carry fault detail.
/// </summary>
public sealed class AgentObservation
{
    public string AgentName { get; set; } = "";
    public string AgentKind { get; set; } = "";
    // closed triad: typing | working | completed
    public string State { get; set; } = "";
    public string RawState { get; set; } = "";
    // open/aux detail, e.g. broken | stuck | ""
    public string AuxState { get; set; } = "";
    public string FaultKind { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Transport { get; set; } = "";
    public string ObservedAt { get; set; } = "";
    public bool BufferOccupied { get; set; }

    /// <summary>Stable canonical phase for UI/actions/history rows.</summary>
    public string Phase => AgentEventModel.PhaseOf(this);
}

/// <summary>Canonical lifecycle phase names shared by all clients.</summary>
public static class AgentEventModel
{
    /// <summary>
    /// Fault signals win over State: a non-blank FaultKind, or "broken"/"stuck" in AuxState or
    /// RawState, gives "error" whatever State holds. Matching is trimmed and case-insensitive. A
    /// null observation or an unlisted state gives "unknown".
    /// </summary>
    public static string PhaseOf(AgentObservation o)
    {
        if (o is null) return "unknown";
        var aux = (o.AuxState ?? "").Trim().ToLowerInvariant();
        var raw = (o.RawState ?? "").Trim().ToLowerInvariant();
        var state = (o.State ?? "").Trim().ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(o.FaultKind) || aux is "broken" or "stuck" || raw is "broken" or "stuck")
            return "error";
        return state switch
        {
            "working" => "working",
            "completed" => "done",
            "typing" or "type-stale" or "draft-visible" or "queued-followup-visible" or "queued-editor-visible" or "stranded-visible" => "waiting",
            _ => "unknown",
        };
    }
}

/// <summary>
/// Contract for one signal source inside the engine. The engine calls
/// <see cref="Detect"/> whenever a new observation arrives; sources translate
/// the (prev, now) delta into zero or more semantic events.
/// </summary>
public abstract class AgentEventSource
{
    public abstract string Name { get; }
    public abstract IEnumerable<AgentStatusEvent> Detect(AgentObservation prev, AgentObservation now);

    /// <summary>
    /// Id is the first 12 of the 32 hex digits of an "N"-format Guid. At falls back to the current
    /// UTC time in round-trip "O" format. ToState always comes from now.State. Blank severity or
    /// source revert to their defaults, so every event carries both.
    /// </summary>
    protected static AgentStatusEvent Event(AgentObservation now, string type, string phase, string severity, string reason, string fromState = "", string detail = "", string source = "classifier")
    {
        return new AgentStatusEvent
        {
            Id = Guid.NewGuid().ToString("N")[..12],
            AgentName = now?.AgentName ?? "",
            AgentKind = now?.AgentKind ?? "",
            At = string.IsNullOrWhiteSpace(now?.ObservedAt) ? DateTime.UtcNow.ToString("O") : now!.ObservedAt,
            Type = type ?? "",
            Phase = phase ?? "",
            Severity = string.IsNullOrWhiteSpace(severity) ? "info" : severity,
            Reason = reason ?? "",
            Detail = detail ?? "",
            FromState = fromState ?? "",
            ToState = now?.State ?? "",
            Source = string.IsNullOrWhiteSpace(source) ? "classifier" : source,
        };
    }

    /// <summary>
    /// Whitespace-only values count as empty, and a null array or all-blank input gives "".
    /// Example: FirstNonEmpty("", " ", "x") returns "x".
    /// </summary>
    protected static string FirstNonEmpty(params string[] values)
        => values?.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
}

/// <summary>
/// Built-in detector: converts phase transitions into the standard event
/// vocabulary (appeared/started/completed/errored/waiting/changed/recovered).
/// Every phase change becomes one event.
/// </summary>
public sealed class LifecycleTransitionEventSource : AgentEventSource
{
    public override string Name => "lifecycle";

    public override IEnumerable<AgentStatusEvent> Detect(AgentObservation prev, AgentObservation now)
    {
        if (now is null) yield break;
        var phase = now.Phase;
        // The first observation of an agent always yields exactly one "appeared" event, whatever
        // its phase.
        if (prev is null)
        {
            yield return Event(now, "appeared", phase, "info", FirstNonEmpty(now.Reason, "agent observed"));
            yield break;
        }
        var oldPhase = prev.Phase;
        // Phases are compared, not states, so a move between two states that map to the same phase
        // emits nothing.
        if (string.Equals(oldPhase, phase, StringComparison.Ordinal)) yield break;
        switch (phase)
        {
            case "working":
                yield return Event(now, "started", phase, "info", FirstNonEmpty(now.Reason, "started working"), fromState: prev.State);
                break;
            // This guarded case must stay ahead of plain "done". Only error to done is
            // "recovered"; error to working is still reported as "started".
            case "done" when oldPhase == "error":
                yield return Event(now, "recovered", phase, "info", FirstNonEmpty(now.Reason, "completed"), fromState: prev.State);
                break;
            case "done":
                yield return Event(now, "completed", phase, "info", FirstNonEmpty(now.Reason, "completed"), fromState: prev.State);
                break;
            case "error":
                // The reason prefers the fault detail over the free-text reason. Detail is empty
                // when the error came from RawState alone.
                yield return Event(now, "errored", phase, "error", FirstNonEmpty(now.FaultKind, now.AuxState, now.Reason, "error"), fromState: prev.State, detail: FirstNonEmpty(now.FaultKind, now.AuxState));
                break;
            case "waiting":
                yield return Event(now, "waiting", phase, "info", FirstNonEmpty(now.Reason, "waiting for input"), fromState: prev.State);
                break;
            // Reached only for the "unknown" phase, e.g. a change to an unrecognised state.
            default:
                yield return Event(now, "changed", phase, "info", FirstNonEmpty(now.Reason, "state changed"), fromState: prev.State);
                break;
        }
    }
}

/// <summary>
/// The engine. Holds the latest observation per agent plus a bounded
/// in-memory event ring. It does not poll; it only evaluates when fed an
/// observation.
///
/// Thread-safe: concurrent callers may Observe() different names at once.
/// </summary>
public sealed class AgentEventEngine
{
    /// <summary>
    /// Both maps are keyed case-insensitively, so "Agent" and "agent" share one observation and one
    /// event history.
    /// </summary>
    private readonly ConcurrentDictionary<string, AgentObservation> _last = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, List<AgentStatusEvent>> _ring = new(StringComparer.OrdinalIgnoreCase);
    private readonly int _ringSize;
    private readonly List<AgentEventSource> _sources;
    /// <summary>
    /// One lock guards every ring list. The concurrent map protects only its own entries, not the
    /// lists inside it.
    /// </summary>
    private readonly object _ringLock = new();

    public AgentEventEngine(int ringSize = 100, IEnumerable<AgentEventSource> sources = null)
    {
        _ringSize = ringSize > 0 ? ringSize : 100;
        // A null source list installs only the lifecycle detector. An empty list installs none,
        // and Observe then only records the last observation.
        _sources = (sources ?? new AgentEventSource[] { new LifecycleTransitionEventSource() }).ToList();
    }

    public IReadOnlyList<AgentEventSource> Sources => _sources;

    public void AddSource(AgentEventSource source)
    {
        if (source is not null) _sources.Add(source);
    }

    /// <summary>
    /// Feed one observation. Returns the newly detected events (also
    /// retained in the bounded ring). Null or nameless input is a no-op.
    /// </summary>
    public IReadOnlyList<AgentStatusEvent> Observe(AgentObservation now)
    {
        if (now is null || string.IsNullOrWhiteSpace(now.AgentName))
            return Array.Empty<AgentStatusEvent>();

        // prev stays null for the first observation of a name, which is what makes sources report
        // "appeared".
        _last.TryGetValue(now.AgentName, out var prev);
        var emitted = new List<AgentStatusEvent>();
        foreach (var source in _sources)
        {
            try
            {
                // Detect may be a lazy iterator, so AddRange enumerates it inside the try.
                // Exceptions thrown while iterating are caught here too.
                var events = source.Detect(prev, now);
                if (events is not null) emitted.AddRange(events);
            }
            catch
            {
                // A broken source must not take the engine down.
            }
        }

        // Stored only after every source ran, so all sources saw the same prev. It is stored even
        // when nothing was emitted, so the next delta compares against this observation.
        _last[now.AgentName] = now;
        if (emitted.Count > 0) Append(now.AgentName, emitted);
        return emitted;
    }

    /// <summary>
    /// Record an externally produced event so it lands in the same ring as
    /// detected events.
    /// </summary>
    public void Record(AgentStatusEvent ev)
    {
        if (ev is null || string.IsNullOrWhiteSpace(ev.AgentName)) return;
        Append(ev.AgentName, new[] { ev });
    }

    private void Append(string agentName, IReadOnlyList<AgentStatusEvent> events)
    {
        lock (_ringLock)
        {
            if (!_ring.TryGetValue(agentName, out var list) || list is null)
                _ring[agentName] = list = new List<AgentStatusEvent>();
            list.AddRange(events);
            // Drops the oldest events from the front so at most _ringSize newest remain. Example:
            // size 100, 98 held, 5 appended gives 103, and the first 3 are removed.
            if (list.Count > _ringSize) list.RemoveRange(0, list.Count - _ringSize);
        }
    }

    public IReadOnlyList<AgentStatusEvent> RecentEvents(string agentName, int take)
    {
        lock (_ringLock)
        {
            if (string.IsNullOrWhiteSpace(agentName) || !_ring.TryGetValue(agentName, out var list) || list is null)
                return Array.Empty<AgentStatusEvent>();
            // A zero or negative take returns an empty array. Results are copies, so callers can
            // use them outside the lock.
            return list.Count <= take ? list.ToArray() : list.Skip(list.Count - take).ToArray();
        }
    }

    public AgentStatusEvent LastEvent(string agentName)
    {
        lock (_ringLock)
        {
            return !string.IsNullOrWhiteSpace(agentName)
                && _ring.TryGetValue(agentName, out var list)
                && list is not null
                && list.Count > 0 ? list[^1] : null;
        }
    }

    public IReadOnlyList<AgentStatusEvent> AllEvents(string agentName)
    {
        lock (_ringLock)
        {
            return !string.IsNullOrWhiteSpace(agentName)
                && _ring.TryGetValue(agentName, out var list) && list is not null
                ? list.ToArray() : Array.Empty<AgentStatusEvent>();
        }
    }

    public bool ClearEvents(string agentName)
    {
        lock (_ringLock)
        {
            // Returns true only if the agent had a ring entry. The last observation is kept, so
            // the next Observe still compares against it.
            return !string.IsNullOrWhiteSpace(agentName) && _ring.TryRemove(agentName, out _);
        }
    }

    public AgentObservation LastObservation(string agentName)
        => !string.IsNullOrWhiteSpace(agentName) && _last.TryGetValue(agentName, out var prev) ? prev : null;

    public void Forget(string agentName)
    {
        if (string.IsNullOrWhiteSpace(agentName)) return;
        // Removing the observation too means the next Observe of this name reports "appeared"
        // again.
        _last.TryRemove(agentName, out _);
        ClearEvents(agentName);
    }
}
