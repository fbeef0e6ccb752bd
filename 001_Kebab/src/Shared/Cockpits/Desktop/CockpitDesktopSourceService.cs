/*
 * Keeps the registry of local and remote desktop sources, held in memory and saved through the
 * injected write delegate after each change. Every public method takes _sync, works on the shared
 * _state, and returns fresh copies from CloneForCaller, so callers never hold the stored objects.
 * Remote tokens live only in _remoteTokens and never reach the saved state. Persist clears
 * RemoteTokenPresent on the stored sources, and the real value is computed only on the copies. A
 * new instance loads its sources through the read delegate but starts with no tokens.
 */
using Kebab.Shared.Streaming;

namespace Kebab.Shared.Cockpits.Desktop;

public sealed class CockpitDesktopSourceService
{
    private readonly Func<CockpitDesktopState> _read;
    private readonly Action<CockpitDesktopState> _write;
    private CockpitDesktopState _state;
    private readonly object _sync = new();
    /// <summary>
    /// Maps source id to remote token, using ordinal keys. It is filled only by AddRemote and
    /// cleared by Delete.
    /// </summary>
    private readonly Dictionary<string, string> _remoteTokens = new(StringComparer.Ordinal);

    public CockpitDesktopSourceService(Func<CockpitDesktopState> read, Action<CockpitDesktopState> write)
    {
        // A null read delegate yields empty state, and a null write delegate makes persisting a
        // no-op.
        _read = read ?? (() => new CockpitDesktopState());
        _write = write ?? (_ => { });
        // A read that throws or returns null also starts empty. NormalizeLoadedState must run
        // before any other method, since it guarantees a non-null Sources list.
        try { _state = _read() ?? new CockpitDesktopState(); } catch { _state = new CockpitDesktopState(); }
        NormalizeLoadedState();
    }

    public CockpitDesktopSource? Rename(string? id, string? name)
    {
        // Validated before taking the lock. A null or blank name, or a trimmed name longer than
        // 120 characters, throws. An unknown id returns null.
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 120)
        {
            throw new ArgumentException("name_required_max_120");
        }
        lock (_sync)
        {
            var current = Find(id);
            if (current is null)
            {
                return null;
            }
            current.Name = name.Trim();
            current.UpdatedAt = NowIso();
            Persist();
            return CloneForCaller(current);
        }
    }

    public IReadOnlyList<CockpitDesktopSource> List()
    {
        lock (_sync)
        {
            return _state.Sources.Select(CloneForCaller).ToArray();
        }
    }

    public CockpitDesktopSource? Get(string? id)
    {
        lock (_sync)
        {
            return CloneForCaller(Find(id));
        }
    }

    public (bool Ok, CockpitDesktopSource? Source, string Reason) AddLocal(string? name, string? displayId)
    {
        lock (_sync)
        {
            var now = NowIso();
            // The id is derived from the display id. For example, "\\.\DISPLAY1" becomes
            // "display1", giving "local-desktop-display1", and a blank display id gives
            // "local-desktop". Display ids that differ only in case or punctuation therefore map
            // to the same source.
            var normalized = NormalizeDisplayIdForKey(displayId);
            var id = string.IsNullOrEmpty(normalized) ? "local-desktop" : "local-desktop-" + normalized;
            var existing = _state.Sources.FirstOrDefault(s => s.Origin == "local" && string.Equals(s.Id, id, StringComparison.Ordinal));
            var created = false;
            if (existing is null)
            {
                existing = new CockpitDesktopSource
                {
                    Id = id,
                    Origin = "local",
                    CreatedAt = now,
                    ShareState = "stopped",
                    Status = "unknown",
                    HumanOperationLocked = true,
                    HumanOperationLockUpdatedAt = now,
                    HumanOperationLockUpdatedBy = "system"
                };
                _state.Sources.Add(existing);
                created = true;
            }
            else {
                // Idempotente: si el source ya existe NO resetea el lock ni
                // el estado de compartición.
                return (false, CloneForCaller(existing), "already_exists");
            }
            existing.Name = CleanName(name, "Local Desktop");
            existing.DisplayId = (displayId ?? "").Trim();
            existing.RemoteAddress = "";
            existing.RemoteSourceId = "";
            existing.RemoteTokenPresent = false;
            existing.UpdatedAt = now;
            EnsurePaths(existing);
            Persist();
            return (true, CloneForCaller(existing), created ? "created" : "updated");
        }
    }

    /// <summary>
    /// Normaliza un displayId a una key estable ASCII [a-z0-9] sin guiones ni puntos.
    /// Retorna string vacío si el input queda sin caracteres ASCII alfanuméricos.
    /// </summary>
    private static string NormalizeDisplayIdForKey(string? displayId)
    {
        var value = (displayId ?? "").Trim();
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }
        var sb = new System.Text.StringBuilder();
        var lower = value.ToLowerInvariant();
        foreach (var ch in lower)
        {
            // Only ASCII a-z and 0-9 are kept. For example, "Écran 2" lowercases to "écran 2" and
            // becomes "cran2".
            var isAsciiLetterOrDigit = (ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9');
            if (isAsciiLetterOrDigit)
            {
                sb.Append(ch);
            }
        }
        return sb.ToString();
    }

    public (bool Ok, CockpitDesktopSource? Source, string Reason, string Error) AddRemote(string? name, string? address, string? token, string? remoteSourceId)
    {
        string normalizedAddress;
        try
        {
            // The address and token are checked before the lock is taken. Failures return Ok false
            // with a reason code plus a message, and nothing is stored.
            normalizedAddress = NormalizeRemoteAddress(address);
        }
        catch (Exception error)
        {
            return (false, null, "invalid_address", error.Message);
        }
        var trimmedToken = (token ?? "").Trim();
        if (trimmedToken.Length == 0)
        {
            return (false, null, "token_required", "remote token required");
        }
        lock (_sync)
        {
            var now = NowIso();
            var source = new CockpitDesktopSource
            {
                Id = "remote-" + Guid.NewGuid().ToString("N")[..10],
                Name = CleanName(name, "Remote Desktop"),
                Origin = "remote",
                RemoteAddress = normalizedAddress,
                RemoteSourceId = (remoteSourceId ?? "").Trim(),
                Status = "unknown",
                ShareState = "stopped",
                HumanOperationLocked = true,
                HumanOperationLockUpdatedAt = now,
                HumanOperationLockUpdatedBy = "system",
                CreatedAt = now,
                UpdatedAt = now
            };
            EnsurePaths(source);
            _state.Sources.Add(source);
            // The token is stored only in memory, never on the source itself.
            _remoteTokens[source.Id] = trimmedToken;
            Persist();
            return (true, CloneForCaller(source), "created", "");
        }
    }

    public bool Delete(string? id)
    {
        lock (_sync)
        {
            // Removes every source whose id matches ordinally. The token entry is dropped even
            // when no source matched, and state is saved only if something was removed.
            var removed = _state.Sources.RemoveAll(s => string.Equals(s.Id, id, StringComparison.Ordinal));
            _remoteTokens.Remove(id ?? "");
            if (removed > 0)
            {
                Persist();
            }
            return removed > 0;
        }
    }

    public (bool Ok, CockpitDesktopSource? Source, string Reason) SetShareState(string? id, bool sharing)
    {
        lock (_sync)
        {
            var source = Find(id);
            if (source is null)
            {
                return (false, null, "not_found");
            }
            // Only the recorded state string changes here, and the reason returned echoes it.
            source.ShareState = sharing ? "sharing" : "stopped";
            source.UpdatedAt = NowIso();
            EnsurePaths(source);
            Persist();
            return (true, CloneForCaller(source), sharing ? "sharing" : "stopped");
        }
    }

    public (bool Ok, CockpitDesktopSource? Source, string Reason) SetHumanOperationLock(string? id, bool locked, string? updatedBy)
    {
        lock (_sync)
        {
            var source = Find(id);
            if (source is null)
            {
                return (false, null, "not_found");
            }
            source.HumanOperationLocked = locked;
            source.HumanOperationLockUpdatedAt = NowIso();
            // A blank actor is recorded as "system", and a longer one is cut to 64 characters.
            // UpdatedAt reuses the lock timestamp, so the two values match.
            source.HumanOperationLockUpdatedBy = CleanActor(updatedBy);
            source.UpdatedAt = source.HumanOperationLockUpdatedAt;
            Persist();
            return (true, CloneForCaller(source), locked ? "locked" : "unlocked");
        }
    }

    /// <summary>
    /// Ok means the source exists, and Allowed means it is unlocked. Sources are created locked, so
    /// forwarding stays refused until SetHumanOperationLock unlocks them.
    /// </summary>
    public (bool Ok, bool Allowed, CockpitDesktopSource? Source, string Reason) CanForwardHumanOperation(string? id)
    {
        lock (_sync)
        {
            var source = Find(id);
            if (source is null)
            {
                return (false, false, null, "not_found");
            }
            if (source.HumanOperationLocked)
            {
                return (true, false, CloneForCaller(source), "human_operation_locked");
            }
            return (true, true, CloneForCaller(source), "human_operation_unlocked");
        }
    }

    public (bool Ok, CockpitDesktopSource? Source, string Reason) UpdateProbe(string? id, CockpitDesktopDisplay? display, string? status, string? error)
    {
        lock (_sync)
        {
            var source = Find(id);
            if (source is null)
            {
                return (false, null, "not_found");
            }
            if (display is not null)
            {
                // A display id already set is kept. The probed id only fills a blank one, while
                // the name and size are always overwritten.
                source.DisplayId = string.IsNullOrWhiteSpace(source.DisplayId) ? display.Id : source.DisplayId;
                source.DisplayName = display.Name;
                source.Width = display.Width;
                source.Height = display.Height;
            }
            // A blank status becomes "unknown", and a null error clears LastError. The reason
            // returned is the status that was stored.
            source.Status = string.IsNullOrWhiteSpace(status) ? "unknown" : status;
            source.LastError = error ?? "";
            source.LastProbeAt = NowIso();
            source.UpdatedAt = source.LastProbeAt;
            Persist();
            return (true, CloneForCaller(source), source.Status);
        }
    }

    public void MarkSourceStatus(string? id, string? status, string? lastError)
    {
        lock (_sync)
        {
            var source = Find(id);
            if (source is null)
            {
                return;
            }
            source.Status = string.IsNullOrWhiteSpace(status) ? "unknown" : status;
            source.LastError = lastError ?? "";
            source.LastProbeAt = NowIso();
            source.UpdatedAt = source.LastProbeAt;
            Persist();
        }
    }

    /// <summary>
    /// A null frame returns before the lock is taken. Unlike UpdateProbe, a non-blank frame display
    /// id replaces the stored one. Each call marks the source available, clears its error and saves
    /// state.
    /// </summary>
    public void UpdateFrameMetrics(string? id, CockpitDesktopFrame? frame, double captureMs)
    {
        if (frame is null)
        {
            return;
        }
        lock (_sync)
        {
            var source = Find(id);
            if (source is null)
            {
                return;
            }
            source.DisplayId = string.IsNullOrWhiteSpace(frame.DisplayId) ? source.DisplayId : frame.DisplayId;
            source.DisplayName = string.IsNullOrWhiteSpace(frame.DisplayName) ? source.DisplayName : frame.DisplayName;
            source.Width = frame.Width;
            source.Height = frame.Height;
            source.Status = "available";
            source.LastError = "";
            source.LastProbeAt = NowIso();
            source.UpdatedAt = source.LastProbeAt;
            // A negative capture time is stored as 0, and a null pixel buffer counts as 0 bytes.
            source.Metrics.LastCaptureMs = Math.Max(0, captureMs);
            source.Metrics.LastFrameBytes = frame.Pixels?.Length ?? 0;
            source.Metrics.LastFrameAt = frame.CapturedAtUtc.ToString("O");
            Persist();
        }
    }

    public string? GetRemoteToken(string? id)
    {
        lock (_sync)
        {
            // A null id is looked up as "". A missing token, including any after a new instance is
            // created, returns null.
            return _remoteTokens.TryGetValue(id ?? "", out var token) ? token : null;
        }
    }

    private CockpitDesktopSource? Find(string? id)
    {
        // Returns the first ordinal match. A null id matches only sources whose Id is null.
        return _state.Sources.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.Ordinal));
    }

    private void NormalizeLoadedState()
    {
        lock (_sync)
        {
            _state.Sources ??= new List<CockpitDesktopSource>();
            foreach (var source in _state.Sources)
            {
                // Any origin other than "remote", including null, is treated as local. Blank
                // status and share state get the same defaults that new sources use.
                source.Origin = source.Origin == "remote" ? "remote" : "local";
                source.RemoteTokenPresent = false;
                source.Status = string.IsNullOrWhiteSpace(source.Status) ? "unknown" : source.Status;
                source.ShareState = string.IsNullOrWhiteSpace(source.ShareState) ? "stopped" : source.ShareState;
                // A missing lock timestamp falls back to CreatedAt, or to the current time when
                // that is blank too.
                source.HumanOperationLockUpdatedAt = string.IsNullOrWhiteSpace(source.HumanOperationLockUpdatedAt) ? (string.IsNullOrWhiteSpace(source.CreatedAt) ? NowIso() : source.CreatedAt) : source.HumanOperationLockUpdatedAt;
                source.HumanOperationLockUpdatedBy = CleanActor(source.HumanOperationLockUpdatedBy);
                source.Metrics ??= new CockpitDesktopMetrics();
                // Paths are always rebuilt from the Id, so stored path values are never trusted as
                // loaded.
                EnsurePaths(source);
            }
        }
    }

    private void Persist()
    {
        try
        {
            foreach (var source in _state.Sources)
            {
                // Clears the flag so the saved state never claims a token. Only the copies from
                // CloneForCaller carry the real value.
                source.RemoteTokenPresent = false;
            }
            _write(_state);
        }
        catch { }
    }

    private CockpitDesktopSource? CloneForCaller(CockpitDesktopSource? source)
    {
        if (source is null)
        {
            return null;
        }
        return new CockpitDesktopSource
        {
            Id = source.Id,
            Name = source.Name,
            Origin = source.Origin,
            DisplayId = source.DisplayId,
            DisplayName = source.DisplayName,
            Width = source.Width,
            Height = source.Height,
            RemoteAddress = source.RemoteAddress,
            RemoteSourceId = source.RemoteSourceId,
            RemoteTokenPresent = source.Origin == "remote" && _remoteTokens.ContainsKey(source.Id),
            Status = source.Status,
            LastError = source.LastError,
            ShareState = source.ShareState,
            HumanOperationLocked = source.HumanOperationLocked,
            HumanOperationLockUpdatedAt = source.HumanOperationLockUpdatedAt,
            HumanOperationLockUpdatedBy = source.HumanOperationLockUpdatedBy,
            StreamPath = source.StreamPath,
            RawFramePath = source.RawFramePath,
            SnapshotPath = source.SnapshotPath,
            CreatedAt = source.CreatedAt,
            UpdatedAt = source.UpdatedAt,
            LastProbeAt = source.LastProbeAt,
            Metrics = new CockpitDesktopMetrics
            {
                LastFrameBytes = source.Metrics?.LastFrameBytes ?? 0,
                LastCaptureMs = source.Metrics?.LastCaptureMs ?? 0,
                LastFrameAt = source.Metrics?.LastFrameAt ?? ""
            }
        };
    }

    private static string CleanActor(string? actor)
    {
        var value = (actor ?? "").Trim();
        if (value.Length == 0)
        {
            return "system";
        }
        return value.Length <= 64 ? value : value[..64];
    }

    private static void EnsurePaths(CockpitDesktopSource source)
    {
        // All three routes are derived only from the source id. They are recomputed on load, on
        // add and on share-state changes.
        source.RawFramePath = "/api/core/cockpit-desktop/sources/" + source.Id + "/raw-frame";
        source.SnapshotPath = "/api/core/cockpit-desktop/sources/" + source.Id + "/snapshot";
        source.StreamPath = "/ws/cockpit-stream/desktop/" + source.Id;
    }

    private static string CleanName(string? name, string fallback)
    {
        var value = (name ?? "").Trim();
        return string.IsNullOrEmpty(value) ? fallback : value;
    }

    private static string NormalizeRemoteAddress(string? address)
    {
        var value = (address ?? "").Trim();
        if (string.IsNullOrEmpty(value))
        {
            throw new ArgumentException("remote Kebab address required");
        }
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("remote Kebab address must be http or https");
        }
        return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }

    private static string NowIso()
    {
        // The round-trip format of the UTC clock, ending in "Z", which sorts and compares as text.
        return DateTime.UtcNow.ToString("O");
    }
}
