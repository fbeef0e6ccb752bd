/*
 * Keeps the on-disk record of running terminal sessions and the broker process that hosts them,
 * and reconciles it when brokers or sessions come and go. Build, Merge and the two Discard methods
 * all end by rebuilding through Build, which re-derives the single broker and the per-workdir
 * recovery map from the session list, so those two are not edited on their own. ReadFromFile
 * parses JSON and hands the root to Sanitize, which accepts a bare session array or the object
 * form; WriteAtomic writes the state back. Broker identity is compared by pid plus start time
 * where known, otherwise by host and port.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Kebab.Shared.Cockpits.Browser;

namespace Kebab.Shared.Models;

/// <summary>
/// Persisted state of running terminals: the broker that owns them, the live sessions
/// and a per-workdir recovery record derived from those sessions.
/// </summary>
public sealed class RunningTerminalsState
{
    [JsonPropertyName("broker")]
    public BrokerSnapshot Broker { get; set; }

    [JsonPropertyName("sessions")]
    public List<SessionSnapshot> Sessions { get; set; } = new();

    [JsonPropertyName("cwdRecovery")]
    public Dictionary<string, CwdRecoveryEntry> CwdRecovery { get; set; } = new();

    /// <summary>
    /// Used as the result for a missing file, unreadable JSON or an unrecognized root, so callers
    /// never receive null.
    /// </summary>
    public static RunningTerminalsState Empty()
    {
        return new RunningTerminalsState
        {
            Broker = null,
            Sessions = new List<SessionSnapshot>(),
            CwdRecovery = new Dictionary<string, CwdRecoveryEntry>()
        };
    }

    /// <summary>Build a snapshot from known live sessions and a broker/UI owner snapshot.</summary>
    public static RunningTerminalsState Build(
        BrokerSnapshot broker,
        IEnumerable<SessionSnapshot> sessions)
    {
        // The sequence is materialized once so broker derivation, storage and recovery all see the
        // same items; Build itself does not drop null or empty-id sessions.
        var list = (sessions ?? Array.Empty<SessionSnapshot>()).ToList();
        // The passed broker is only one candidate: if sessions reference a broker with a later
        // start time, that one is kept instead.
        var derivedBroker = DeriveBrokerSnapshot(list, broker);
        return new RunningTerminalsState
        {
            Broker = derivedBroker,
            Sessions = list,
            CwdRecovery = BuildCwdRecovery(list)
        };
    }

    /// <summary>Validate + sanitize an on-disk payload into a state snapshot.</summary>
    public static RunningTerminalsState Sanitize(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Undefined || root.ValueKind == JsonValueKind.Null)
            return Empty();

        // Array form: every element is read as a session, and there is no stored broker, so the
        // broker comes only from the sessions. A malformed element makes Deserialize throw, which
        // ReadFromFile turns into an empty state.
        if (root.ValueKind == JsonValueKind.Array)
        {
            var sessions = new List<SessionSnapshot>();
            foreach (var r in root.EnumerateArray())
            {
                var s = JsonSerializer.Deserialize<SessionSnapshot>(r, KebabJson.Options);
                if (s != null && !string.IsNullOrEmpty(s.Id)) sessions.Add(s);
            }
            return Build(null, sessions);
        }

        if (root.ValueKind == JsonValueKind.Object)
        {
            BrokerSnapshot broker = null;
            // The stored broker is kept only as the fallback candidate for DeriveBrokerSnapshot.
            if (root.TryGetProperty("broker", out var b) && b.ValueKind == JsonValueKind.Object)
                broker = JsonSerializer.Deserialize<BrokerSnapshot>(b, KebabJson.Options);

            var sessions = new List<SessionSnapshot>();
            if (root.TryGetProperty("sessions", out var ss) && ss.ValueKind == JsonValueKind.Array)
                foreach (var r in ss.EnumerateArray())
                {
                    var s = JsonSerializer.Deserialize<SessionSnapshot>(r, KebabJson.Options);
                    if (s != null && !string.IsNullOrEmpty(s.Id)) sessions.Add(s);
                }

            // Re-derive cwdRecovery from the session list, but fall back to the stored
            // entries when no session yields a workdir.
            var merged = BuildCwdRecovery(sessions);
            Dictionary<string, CwdRecoveryEntry> fromStore = null;
            // Stored entries are read only when no session has a non-blank workdir. Example:
            // sessions with workdirs give a fresh map and the file's cwdRecovery is ignored; zero
            // sessions keep the file's entries.
            if (merged.Count == 0 && root.TryGetProperty("cwdRecovery", out var cr) &&
                cr.ValueKind == JsonValueKind.Object)
            {
                fromStore = new Dictionary<string, CwdRecoveryEntry>();
                foreach (var prop in cr.EnumerateObject())
                {
                    var entry = JsonSerializer.Deserialize<CwdRecoveryEntry>(prop.Value, KebabJson.Options);
                    if (entry != null)
                    {
                        // An entry without a workdir takes its property name. The map is keyed by
                        // that workdir, so a later property with the same workdir replaces an
                        // earlier one.
                        if (string.IsNullOrEmpty(entry.Workdir)) entry.Workdir = prop.Name;
                        if (!string.IsNullOrEmpty(entry.Workdir)) fromStore[entry.Workdir] = entry;
                    }
                }
            }

            return new RunningTerminalsState
            {
                Broker = DeriveBrokerSnapshot(sessions, broker),
                Sessions = sessions,
                CwdRecovery = merged.Count > 0 ? merged : (fromStore ?? new Dictionary<string, CwdRecoveryEntry>())
            };
        }

        // Strings, numbers and booleans at the root are treated as no state.
        return Empty();
    }

    public static RunningTerminalsState ReadFromFile(string path)
    {
        if (!File.Exists(path)) return Empty();
        // Any failure while reading, parsing or sanitizing gives an empty state, so a corrupt file
        // reads as no running terminals.
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return Sanitize(doc.RootElement);
        }
        catch
        {
            return Empty();
        }
    }

    public void WriteAtomic(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The full JSON goes to a sibling temp file first, so the target is replaced in one step
        // rather than being left half written. File.Replace needs an existing target, hence
        // File.Move on first write.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, KebabJson.PrettyOptions));
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    /// <summary>
    /// Replace the slice owned by a broker/UI snapshot while preserving other owners.
    /// Sessions in <paramref name="sessions"/> displace any previous snapshot for the same id.
    /// </summary>
    public static RunningTerminalsState Merge(
        RunningTerminalsState previous,
        BrokerSnapshot ownerBroker,
        BrokerSnapshot nextBroker,
        IEnumerable<SessionSnapshot> sessions)
    {
        previous ??= Empty();
        var nextSessions = (sessions ?? Array.Empty<SessionSnapshot>())
            .Where(s => s != null && !string.IsNullOrEmpty(s.Id))
            .ToList();
        // Incoming sessions must have a non-empty id; their ids displace earlier copies of the
        // same session.
        var nextIds = new HashSet<string>(nextSessions.Select(s => s.Id ?? ""));

        // Owner key is "pid|startedAt". Example: owner pid 42 with start S gives "42|S", and every
        // previous session tagged 42/S is dropped even if absent from the new list. An empty key
        // drops nothing by ownership, only by id.
        var ownerKey = BrokerOwnerKeyFromBroker(ownerBroker);
        var kept = previous.Sessions.Where(s =>
        {
            if (s == null) return false;
            var id = (s.Id ?? "").Trim();
            if (id.Length > 0 && nextIds.Contains(id)) return false;
            if (ownerKey != "" && BrokerOwnerKeyFromSession(s) == ownerKey) return false;
            return true;
        });

        // A supplied nextBroker always wins; otherwise the previous broker survives unless it is
        // the owner's own, in which case Build derives one from the remaining sessions.
        BrokerSnapshot broker;
        if (nextBroker != null) broker = nextBroker;
        else
        {
            var ownsPreviousBroker = ownerKey != "" && BrokerOwnerKeyFromBroker(previous.Broker) == ownerKey;
            broker = ownsPreviousBroker ? null : previous.Broker;
        }

        // Other owners' sessions come first, then the incoming ones.
        return Build(broker, kept.Concat(nextSessions));
    }

    /// <summary>Drop one session from the file/store, preserving the live broker slice.</summary>
    public static RunningTerminalsState DiscardSession(RunningTerminalsState previous, string sessionId)
    {
        previous ??= Empty();
        var id = (sessionId ?? "").Trim();
        // A blank id returns the same instance without rebuilding.
        if (id.Length == 0) return previous;
        var kept = previous.Sessions.Where(s => (s?.Id ?? "").Trim() != id);
        return Build(previous.Broker, kept);
    }

    /// <summary>Drop a broker and any sessions it owns from the snapshot.</summary>
    public static RunningTerminalsState DiscardBroker(RunningTerminalsState previous, BrokerSnapshot broker)
    {
        previous ??= Empty();
        // Uses MatchesBrokerRef, so sessions are removed on a pid match or, failing that, a
        // host:port match; a null broker matches nothing.
        var kept = previous.Sessions.Where(s => !MatchesBrokerRef(s, broker));
        return Build(MatchesBrokerRef(previous.Broker, broker) ? null : previous.Broker, kept);
    }

    // ----------------------------------------------------------------
    // Internals
    // ----------------------------------------------------------------

    private static Dictionary<string, CwdRecoveryEntry> BuildCwdRecovery(IEnumerable<SessionSnapshot> sessions)
    {
        // One entry per trimmed workdir; when several sessions share a workdir, the most recent by
        // IsMoreRecentRecovery wins and its command list is copied.
        var map = new Dictionary<string, CwdRecoveryEntry>();
        foreach (var s in sessions ?? Array.Empty<SessionSnapshot>())
        {
            var wd = (s?.Workdir ?? "").Trim();
            if (wd.Length == 0) continue;
            var stamp = ChooseRecoveryTimestamp(s);
            var entry = new CwdRecoveryEntry
            {
                Workdir = wd,
                LastStartedAt = string.IsNullOrEmpty(stamp) ? null : stamp,
                Name = s.Name ?? "",
                Command = s.Command?.ToList() ?? new List<string>(),
                Cols = s.Cols,
                Rows = s.Rows
            };
            if (!map.TryGetValue(wd, out var existing) || IsMoreRecentRecovery(entry, existing))
                map[wd] = entry;
        }
        return map;
    }

    private static string ChooseRecoveryTimestamp(SessionSnapshot s)
    {
        // Takes the first non-null value, so an empty CreatedAt is chosen over a set UpdatedAt and
        // leaves LastStartedAt null.
        return s?.CreatedAt ?? s?.UpdatedAt ?? s?.LastOutputAt ?? s?.LastPromptAt ?? "";
    }

    private static bool IsMoreRecentRecovery(CwdRecoveryEntry next, CwdRecoveryEntry current)
    {
        var nextHasTime = TryParseDate(next?.LastStartedAt, out var nextTime);
        var currentHasTime = TryParseDate(current?.LastStartedAt, out var currentTime);
        // A parseable time beats an unparseable one; with neither, ordinal string order decides.
        // Equal values return false, so the earlier session keeps the slot.
        if (nextHasTime && currentHasTime) return nextTime > currentTime;
        if (nextHasTime) return true;
        if (currentHasTime) return false;
        return string.CompareOrdinal(next?.LastStartedAt ?? "", current?.LastStartedAt ?? "") > 0;
    }

    private static bool TryParseDate(string s, out DateTimeOffset value)
    {
        // Times without an offset are read as UTC, and all results are normalized to UTC before
        // comparison.
        if (!string.IsNullOrEmpty(s) && DateTimeOffset.TryParse(
                s, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out value))
            return true;
        value = default;
        return false;
    }

    /// <summary>
    /// Pick the single broker/UI owner that backs this snapshot. Prefer the freshest owner
    /// we can derive from attached sessions, tie-breaking by pid/port for deterministic output.
    /// </summary>
    private static BrokerSnapshot DeriveBrokerSnapshot(
        IEnumerable<SessionSnapshot> sessions,
        BrokerSnapshot fallback)
    {
        // Candidates are grouped by host|port|pid|startedAt, and duplicates are merged field by
        // field. The fallback is merged last, so its set fields override values copied from
        // sessions. Candidates without a positive port are skipped, so the result can be null.
        var byKey = new Dictionary<string, BrokerSnapshot>();
        foreach (var s in sessions ?? Array.Empty<SessionSnapshot>())
        {
            var b = SnapshotBrokerRefFromSession(s);
            if (b == null || b.Port <= 0) continue;
            var key = BrokerSnapshotKey(b);
            if (!byKey.ContainsKey(key)) byKey[key] = b;
            else byKey[key] = MergeBrokerDetails(byKey[key], b);
        }
        if (fallback != null && fallback.Port > 0)
        {
            var key = BrokerSnapshotKey(fallback);
            if (!byKey.ContainsKey(key)) byKey[key] = fallback;
            else byKey[key] = MergeBrokerDetails(byKey[key], fallback);
        }
        if (byKey.Count == 0) return null;

        // The comparer orders the preferred broker first: latest parsed start time, then higher
        // pid, then higher port.
        return byKey.Values.OrderBy(b => b, BrokerSnapshotComparer.Instance).First();
    }

    private static BrokerSnapshot SnapshotBrokerRefFromSession(SessionSnapshot s)
    {
        // Sessions without a positive broker port contribute no candidate. LogRootDir,
        // MetadataFile and MaxSessions have no session counterpart, so they can only come from the
        // fallback.
        if (s == null || !s.BrokerPort.HasValue || s.BrokerPort.Value <= 0) return null;
        return new BrokerSnapshot
        {
            Host = string.IsNullOrEmpty(s.BrokerHost) ? "127.0.0.1" : s.BrokerHost,
            Port = s.BrokerPort.Value,
            Token = s.BrokerToken ?? "",
            Pid = s.BrokerPid,
            StartedAt = s.BrokerStartedAt,
            LogDir = s.BrokerLogDir,
            StderrFile = s.BrokerStderrFile,
            StdoutStderrFile = s.BrokerStdoutStderrFile,
            RuntimeLogFile = s.BrokerRuntimeLogFile,
            InputLogFile = s.BrokerInputLogFile,
            TuiAuditLogFile = s.BrokerTuiAuditLogFile,
            LatestTuiFile = s.BrokerLatestTuiFile
        };
    }

    private static string BrokerSnapshotKey(BrokerSnapshot b)
    {
        return b == null
            ? ""
            : $"{(string.IsNullOrEmpty(b.Host) ? "127.0.0.1" : b.Host)}|{b.Port}|{b.Pid?.ToString() ?? "?"}|{b.StartedAt ?? "?"}";
    }

    private static BrokerSnapshot MergeBrokerDetails(BrokerSnapshot current, BrokerSnapshot next)
    {
        // The newer snapshot wins where it has a value: a non-empty host or token, a positive
        // port, or any non-null other field.
        return new BrokerSnapshot
        {
            Host = !string.IsNullOrEmpty(next?.Host) ? next.Host : current?.Host,
            Port = (next?.Port ?? 0) > 0 ? next.Port : (current?.Port ?? 0),
            Token = !string.IsNullOrEmpty(next?.Token) ? next.Token : current?.Token,
            Pid = next?.Pid ?? current?.Pid,
            StartedAt = next?.StartedAt ?? current?.StartedAt,
            LogRootDir = next?.LogRootDir ?? current?.LogRootDir,
            LogDir = next?.LogDir ?? current?.LogDir,
            StderrFile = next?.StderrFile ?? current?.StderrFile,
            StdoutStderrFile = next?.StdoutStderrFile ?? current?.StdoutStderrFile,
            RuntimeLogFile = next?.RuntimeLogFile ?? current?.RuntimeLogFile,
            InputLogFile = next?.InputLogFile ?? current?.InputLogFile,
            TuiAuditLogFile = next?.TuiAuditLogFile ?? current?.TuiAuditLogFile,
            LatestTuiFile = next?.LatestTuiFile ?? current?.LatestTuiFile,
            MetadataFile = next?.MetadataFile ?? current?.MetadataFile,
            MaxSessions = next?.MaxSessions ?? current?.MaxSessions
        };
    }

    private static string BrokerOwnerKeyFromBroker(BrokerSnapshot b)
    {
        var pid = b?.Pid ?? 0;
        var started = b?.StartedAt;
        // Same format as BrokerOwnerKeyFromSession, so the two keys can be compared directly.
        return pid <= 0 || string.IsNullOrEmpty(started) ? "" : $"{pid}|{started}";
    }

    private static string BrokerOwnerKeyFromSession(SessionSnapshot s)
    {
        var pid = s?.BrokerPid ?? 0;
        var started = s?.BrokerStartedAt;
        return pid <= 0 || string.IsNullOrEmpty(started) ? "" : $"{pid}|{started}";
    }

    public static bool MatchesBrokerRef(SessionSnapshot s, BrokerSnapshot broker)
    {
        if (s == null || broker == null) return false;
        var sPid = s.BrokerPid ?? 0;
        var bPid = broker.Pid ?? 0;
        var sStarted = s.BrokerStartedAt;
        var bStarted = broker.StartedAt;

        // Equal positive pids decide alone: a missing start time on either side counts as a match,
        // while two different start times reject without looking at the port.
        if (sPid > 0 && bPid > 0 && sPid == bPid)
        {
            if (string.IsNullOrEmpty(sStarted) || string.IsNullOrEmpty(bStarted))
                return true;
            return sStarted == bStarted;
        }

        var sPort = s.BrokerPort ?? 0;
        var bPort = broker.Port;
        if (sPort <= 0 || bPort <= 0 || sPort != bPort) return false;
        var sHost = string.IsNullOrEmpty(s.BrokerHost) ? "127.0.0.1" : s.BrokerHost;
        var bHost = string.IsNullOrEmpty(broker.Host) ? "127.0.0.1" : broker.Host;
        return sHost == bHost;
    }

    public static bool MatchesBrokerRef(BrokerSnapshot left, BrokerSnapshot right)
    {
        if (left == null || right == null) return false;
        // Reuses the session overload; port 0 becomes null so the left side cannot match by port.
        return MatchesBrokerRef(new SessionSnapshot
        {
            BrokerHost = left.Host,
            BrokerPort = left.Port == 0 ? null : left.Port,
            BrokerPid = left.Pid,
            BrokerStartedAt = left.StartedAt
        }, right);
    }

    private sealed class BrokerSnapshotComparer : IComparer<BrokerSnapshot>
    {
        public static readonly BrokerSnapshotComparer Instance = new();

        /// <summary>
        /// Returns negative when left is preferred. Example: left started later than right gives
        /// -1; a parseable start beats none; then higher pid, then higher port.
        /// </summary>
        public int Compare(BrokerSnapshot left, BrokerSnapshot right)
        {
            var leftHasStart = TryParseDate(left?.StartedAt, out var leftStarted);
            var rightHasStart = TryParseDate(right?.StartedAt, out var rightStarted);
            if (leftHasStart && rightHasStart)
            {
                if (leftStarted != rightStarted) return rightStarted.CompareTo(leftStarted);
            }
            else if (leftHasStart != rightHasStart)
            {
                return leftHasStart ? -1 : 1;
            }

            var leftPid = left?.Pid ?? 0;
            var rightPid = right?.Pid ?? 0;
            if (leftPid != rightPid) return rightPid.CompareTo(leftPid);
            return (right?.Port ?? 0).CompareTo(left?.Port ?? 0);
        }
    }
}
