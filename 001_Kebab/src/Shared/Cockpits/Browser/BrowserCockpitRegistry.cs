/*
 * Keeps the list of browser cockpits, local ones run through a broker process and remote ones
 * reached by URL and token, and saves it through the read and write delegates passed to the
 * constructor. Stored entries live in one state object guarded by _sync, and every method that
 * returns an entry returns a clone. After construction, each change is written back by Persist
 * while the lock is held. Running cockpits sit in _live, and GetOrStartAsync is the only path that
 * registers them, one start per id at a time. List and Get probe live cockpits or broker processes
 * and store any fatal error they find.
 */
using System.Collections.Concurrent;
using Kebab.Shared.Cockpits.Browser;

namespace Kebab.Shared.Cockpits.Browser;

public sealed class BrowserCockpitRegistry : IBrowserCockpitRegistry
{
    /// <summary>
    /// _read and _write are the only link to storage; a null delegate passed to the constructor
    /// becomes an empty-state reader or a no-op writer.
    /// </summary>
    private readonly Func<BrowserCockpitState> _read;
    private readonly Action<BrowserCockpitState> _write;
    /// <summary>
    /// Holds every entry and the limits; Persist writes this whole object, so an in-memory change
    /// is saved only by the next Persist.
    /// </summary>
    private BrowserCockpitState _state;

    /// <summary>
    /// Host hooks, static so every registry shares them. The spawner receives id, name, profile dir
    /// name, start URL, width, height and token, and returns the broker PID, a DevTools WebSocket
    /// URL and a callback that kills the broker; without it local cockpits cannot start.
    /// </summary>
    public static Func<string, string, string, string, int, int, CancellationToken, System.Threading.Tasks.Task<(int pid, string devToolsWsUrl, Action killBroker)>>? SpawnBrokerForCockpit { get; set; }
    /// <summary>
    /// The other hooks are optional and each has a fallback when null: liveness uses a process
    /// lookup, the error hook is skipped, PID lookup yields 0, and stopping a broker does nothing.
    /// </summary>
    public static Func<string, int, bool>? IsBrokerPidAlive { get; set; }
    public static Func<string, int, string?>? GetBrokerRuntimeError { get; set; }
    public static Func<string, int>? FindBrokerPidForCockpit { get; set; }
    public static Func<string, bool>? StopBrokerForCockpit { get; set; }

    private readonly object _sync = new();
    /// <summary>
    /// Remote tokens are kept only in this dictionary, not in the entries, so Persist never writes
    /// them and a new registry starts with none.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _remoteTokens = new(StringComparer.Ordinal);
    /// <summary>
    /// Running cockpit objects by entry id; an entry can exist without one.
    /// </summary>
    private readonly ConcurrentDictionary<string, IBrowserCockpit> _live = new(StringComparer.Ordinal);
    /// <summary>
    /// One semaphore per id, created on first start, so concurrent starts of the same cockpit run
    /// one at a time while different ids start in parallel.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _startLocks = new(StringComparer.Ordinal);

    /// <summary>
    /// A read that throws falls back to an empty state; then stored flags are migrated and local
    /// entries normalized.
    /// </summary>
    public BrowserCockpitRegistry(Func<BrowserCockpitState> read, Action<BrowserCockpitState> write)
    {
        _read = read ?? (() => new BrowserCockpitState());
        _write = write ?? (_ => { });
        var readFailed = false;
        try { _state = _read() ?? new BrowserCockpitState(); } catch { _state = new BrowserCockpitState(); readFailed = true; }

        // One-time migration: every stored entry is unlocked, and the flag keeps this from running
        // on later loads. A failed write is ignored, so it may run again on the next load. After a
        // failed read nothing is written, so the empty fallback never replaces the stored entries.
        if (!_state.HumanInputUnlockMigrationApplied)
        {
            foreach (var e in _state.Entries)
            {
                e.HumanInputLocked = false;
            }
            _state.HumanInputUnlockMigrationApplied = true;
            if (!readFailed) { try { _write(_state); } catch { } }
        }

        // Every local entry gets a profile directory and the broker flag, and one write covers all
        // changes found.
        var changed = false;
        foreach (var e in _state.Entries)
        {
            // Remote entries are left as stored.
            if (!string.Equals(e.Mode, "local", StringComparison.OrdinalIgnoreCase))
                continue;
            if (string.IsNullOrWhiteSpace(e.ProfileDirName))
            {
                // Derived from the name, so the same name always yields the same directory.
                e.ProfileDirName = BuildProfileDirName(e.Name);
                changed = true;
            }
            if (!e.UseBroker)
            {
                e.UseBroker = true;
                changed = true;
            }
            // Stopped rows: clear the dead PID. Keep it for chrome_* diagnostics.
            if (!e.IsRunning && e.BrokerPid != 0 && !KeepsBrokerPidForDebug(e.LastErrorCode))
            {
                e.BrokerPid = 0;
                changed = true;
            }
        }
        // A write that throws is ignored; the normalized values stay in memory and are written by
        // the next Persist.
        if (changed) { try { _write(_state); } catch { } }
    }

    /// <summary>Global browser cockpit limits.</summary>
    public BrowserLimits GetLimits()
    {
        // Returns a copy, so callers can change it without touching the stored limits; missing
        // limits read as defaults.
        lock (_sync)
        {
            return (_state.Limits ?? new BrowserLimits()).Copy();
        }
    }

    /// <summary>
    /// Validate runs before the lock, so invalid limits throw without any change. If Persist
    /// throws, the previous limits are restored and the error rethrown, keeping memory and storage
    /// in step.
    /// </summary>
    internal void SetLimitsFromHuman(BrowserLimits limits)
    {
        limits.Validate();
        lock (_sync)
        {
            var prev = _state.Limits;
            try
            {
                _state.Limits = limits.Copy();
                Persist();
            }
            catch
            {
                _state.Limits = prev;
                throw;
            }
        }
    }

    public BrowserCockpitInfo Rename(string id, string name)
    {
        // The limit applies to the trimmed name, which is also what gets stored: "  abc  " is
        // saved as "abc".
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 120)
            throw new ArgumentException("name_required_max_120");
        lock (_sync)
        {
            var e = _state.Entries.FirstOrDefault(x => x.Id == id)
                ?? throw new KeyNotFoundException("browser_cockpit_not_found");
            e.Name = name.Trim();
            e.UpdatedAt = NowIso();
            Persist();
            return Clone(e);
        }
    }

    /// <summary>
    /// Settings are validated, then applied to a running browser before being stored, so a failure
    /// in the live update leaves the stored display unchanged.
    /// </summary>
    public async System.Threading.Tasks.Task<BrowserCockpitInfo> SetDisplayAsync(
        string id, BrowserDisplaySettings display, CancellationToken ct)
    {
        display.Validate();
        var info = Get(id) ?? throw new KeyNotFoundException("browser_cockpit_not_found");
        if (info.Mode != "local")
            throw new InvalidOperationException("display_remote_unsupported: configure on the remote host");
        if (info.IsRunning)
        {
            // Local cockpits created by GetOrStartAsync are always broker-backed, which the cast
            // relies on.
            var live = await GetOrStartAsync(id, ct);
            await ((BrokerBackedBrowserCockpit)live).SetDisplayAsync(display, ct);
        }
        lock (_sync)
        {
            // First, not FirstOrDefault: throws if the entry was removed while the live update
            // ran.
            var e = _state.Entries.First(x => x.Id == id);
            e.Display = display.Copy();
            e.UpdatedAt = NowIso();
            Persist();
            return Clone(e);
        }
    }

    /// <summary>
    /// Each entry is merged with its live cockpit or probed for a fatal error; fatal errors found
    /// are written into the stored entries and saved once for the whole list.
    /// </summary>
    public IReadOnlyList<BrowserCockpitInfo> List()
    {
        lock (_sync)
        {
            var changed = false;
            var list = new List<BrowserCockpitInfo>(_state.Entries.Count);
            foreach (var e in _state.Entries)
            {
                list.Add(NormalizeEntryCloneLocked(e, ref changed));
            }
            if (changed)
                Persist();
            return list;
        }
    }

    /// <summary>
    /// Same merge as List for a single entry; an unknown id yields null.
    /// </summary>
    public BrowserCockpitInfo? Get(string id)
    {
        lock (_sync)
        {
            var changed = false;
            var entry = NormalizeEntryCloneLocked(_state.Entries.FirstOrDefault(e => e.Id == id), ref changed);
            if (changed)
                Persist();
            return entry;
        }
    }

    public BrowserCockpitInfo AddLocal(AddLocalRequest req)
    {
        if (req == null) throw new ArgumentNullException(nameof(req));
        if (string.IsNullOrWhiteSpace(req.Name)) throw new ArgumentException("name required", nameof(req));
        lock (_sync)
        {
            // The limit counts local and remote entries together, so with MaxBrowsers 5 and five
            // entries of any mode the sixth add throws.
            if (_state.Entries.Count >= (_state.Limits ?? new BrowserLimits()).MaxBrowsers)
                throw new InvalidOperationException("browser_limit_reached");
            // New local entries get a random profile directory rather than one from
            // BuildProfileDirName, so two entries with the same name never share a profile. A null
            // startup URL is stored as empty, which a later start turns into about:blank.
            var info = new BrowserCockpitInfo
            {
                Id = NewId(),
                Name = req.Name.Trim(),
                Mode = "local",
                CreatedAt = NowIso(),
                UpdatedAt = NowIso(),
                ProfileDirName = "profile-" + Guid.NewGuid().ToString("N"),
                ChromeExecutablePath = string.IsNullOrWhiteSpace(req.ChromeExecutablePath) ? null : req.ChromeExecutablePath.Trim(),
                CurrentUrl = req.StartupUrl ?? "",
                IsRunning = false,
                HumanInputLocked = false,
                UseBroker = true,
            };
            _state.Entries.Add(info);
            Persist();
            return Clone(info);
        }
    }

    public BrowserCockpitInfo? SetUseBroker(string id, bool useBroker)
    {
        lock (_sync)
        {
            var e = _state.Entries.FirstOrDefault(x => x.Id == id);
            // Unknown ids return null and write nothing.
            if (e == null) return null;
            e.UseBroker = true;
            e.UpdatedAt = NowIso();
            Persist();
            return Clone(e);
        }
    }

    public BrowserCockpitInfo? SetHumanInputLocked(string id, bool locked)
    {
        lock (_sync)
        {
            var e = _state.Entries.FirstOrDefault(x => x.Id == id);
            // Unknown ids return null and write nothing.
            if (e == null) return null;
            e.HumanInputLocked = locked;
            e.UpdatedAt = NowIso();
            Persist();
            return Clone(e);
        }
    }

    /// <summary>Last human input lock state; missing entries are treated as locked (fail-closed).</summary>
    public bool IsHumanInputLocked(string id)
    {
        lock (_sync)
        {
            var e = _state.Entries.FirstOrDefault(x => x.Id == id);
            return e == null || e.HumanInputLocked;
        }
    }

    /// <summary>Updates the stored entry from a live cockpit's state; unknown ids are ignored.</summary>
    public void OnLivePersistFromCockpit(BrowserCockpitInfo updated)
    {
        if (updated == null || string.IsNullOrEmpty(updated.Id)) return;
        lock (_sync)
        {
            var e = _state.Entries.FirstOrDefault(x => x.Id == updated.Id);
            if (e == null) return;
            // Null fields in the update keep the stored values, except LastErrorCode, where null
            // clears the stored code.
            e.UpdatedAt = updated.UpdatedAt ?? e.UpdatedAt;
            e.IsRunning = updated.IsRunning;
            e.CurrentUrl = updated.CurrentUrl ?? e.CurrentUrl;
            e.CurrentTitle = updated.CurrentTitle ?? e.CurrentTitle;
            e.LastErrorCode = updated.LastErrorCode ?? "";
            e.ProfileDirName = updated.ProfileDirName ?? e.ProfileDirName;
            e.ChromeExecutablePath = updated.ChromeExecutablePath ?? e.ChromeExecutablePath;
            // When the cockpit reports broker_died or has stopped, its PID is copied even if 0,
            // clearing a dead PID; while it runs, only a positive PID replaces the stored one, so
            // a report of 0 keeps the known PID.
            if (string.Equals(updated.LastErrorCode, "broker_died", StringComparison.OrdinalIgnoreCase) ||
                !updated.IsRunning)
            {
                e.BrokerPid = updated.BrokerPid;
            }
            else if (updated.BrokerPid > 0)
            {
                e.BrokerPid = updated.BrokerPid;
            }
            // Writes on every call, even when no field changed.
            Persist();
        }
    }

    public BrowserCockpitInfo AddRemote(AddRemoteRequest req)
    {
        if (req == null) throw new ArgumentNullException(nameof(req));
        if (string.IsNullOrWhiteSpace(req.Name)) throw new ArgumentException("name required", nameof(req));
        if (string.IsNullOrWhiteSpace(req.RemoteUrl)) throw new ArgumentException("remoteUrl required", nameof(req));
        if (string.IsNullOrWhiteSpace(req.RemoteToken)) throw new ArgumentException("remoteToken required", nameof(req));
        lock (_sync)
        {
            if (_state.Entries.Count >= (_state.Limits ?? new BrowserLimits()).MaxBrowsers)
                throw new InvalidOperationException("browser_limit_reached");
            var info = new BrowserCockpitInfo
            {
                Id = NewId(),
                Name = req.Name.Trim(),
                Mode = "remote",
                CreatedAt = NowIso(),
                UpdatedAt = NowIso(),
                RemoteUrl = req.RemoteUrl.Trim().TrimEnd('/'),
                RemoteCockpitId = (req.RemoteCockpitId ?? "").Trim(),
                RemoteTokenLabel = string.IsNullOrWhiteSpace(req.RemoteTokenLabel) ? "remote-" + req.RemoteUrl.Trim().TrimEnd('/').Split('/').Last() : req.RemoteTokenLabel.Trim(),
                IsRunning = false,
            };
            _state.Entries.Add(info);
            // The token goes only to _remoteTokens, never into the stored entry.
            _remoteTokens[info.Id] = req.RemoteToken;
            Persist();
            return Clone(info);
        }
    }

    /// <summary>
    /// The entry, its token and its live cockpit are removed under the lock; disposal runs after
    /// the lock is released, and the caller waits at most two seconds for it, ignoring failures.
    /// </summary>
    public bool Remove(string id)
    {
        IBrowserCockpit? live = null;
        bool removed;
        lock (_sync)
        {
            removed = _state.Entries.RemoveAll(e => e.Id == id) > 0;
            if (removed)
            {
                _remoteTokens.TryRemove(id, out _);
                _live.TryRemove(id, out live);
                Persist();
            }
        }
        if (live is IAsyncDisposable ad)
        { try { ad.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2)); } catch { } }
        return removed;
    }

    /// <summary>Stops the live cockpit (or, for a local entry without one, its broker) and marks the entry as stopped.</summary>
    public async System.Threading.Tasks.Task<BrowserCockpitInfo?> StopLiveAndForgetAsync(string id, CancellationToken ct)
    {
        // Three steps: pick the live cockpit under the lock, stop it with the lock released, then
        // mark the entry stopped under the lock again. If the entry was removed meanwhile, null is
        // returned after the stop.
        IBrowserCockpit? live = null;
        BrowserCockpitInfo? result = null;
        var brokerStopFallback = false;
        lock (_sync)
        {
            _live.TryGetValue(id, out live);
            var entry = _state.Entries.FirstOrDefault(e => e.Id == id);
            brokerStopFallback = live == null
                && entry != null
                && string.Equals(entry.Mode, "local", StringComparison.OrdinalIgnoreCase);
        }
        if (live != null)
        {
            // If StopAsync throws, the exception leaves the method here, so the cockpit stays in
            // _live and the entry is not marked stopped.
            await live.StopAsync(ct).ConfigureAwait(false);
            _live.TryRemove(id, out _);
            if (live is IAsyncDisposable ad) { try { await ad.DisposeAsync().ConfigureAwait(false); } catch { } }
        }
        else if (brokerStopFallback)
        {
            // Without a live object the broker can only be reached by cockpit id through the host
            // hook; if the hook is null nothing is stopped.
            StopBrokerForCockpit?.Invoke(id);
        }
        lock (_sync)
        {
            var entry = _state.Entries.FirstOrDefault(e => e.Id == id);
            if (entry == null) return null;
            entry.IsRunning = false;
            // The PID is cleared even after a chrome_* error, unlike the constructor, which keeps
            // it for those codes.
            entry.BrokerPid = 0;
            entry.UpdatedAt = NowIso();
            Persist();
            result = Clone(entry);
        }
        return result;
    }

    /// <summary>
    /// Null for local entries and for remote entries whose token was never set in this registry
    /// instance.
    /// </summary>
    internal string? GetRemoteToken(string id)
    {
        return _remoteTokens.TryGetValue(id, out var t) ? t : null;
    }

    /// <summary>
    /// Returns the registered object without starting it or checking its health.
    /// </summary>
    public IBrowserCockpit? TryGetLive(string id)
    {
        return _live.TryGetValue(id, out var c) ? c : null;
    }

    /// <summary>
    /// This overload never replaces a cockpit in a fatal state; callers get the error code as an
    /// exception.
    /// </summary>
    public async System.Threading.Tasks.Task<IBrowserCockpit> GetOrStartAsync(string id, CancellationToken ct) =>
        await GetOrStartAsync(id, ct, allowBrokerDiedRestart: false).ConfigureAwait(false);

    /// <summary>
    /// With allowBrokerDiedRestart, a cockpit in a fatal state is replaced by a fresh one
    /// instead of failing; otherwise a fatal state fails fast.
    /// </summary>
    public async System.Threading.Tasks.Task<IBrowserCockpit> GetOrStartAsync(
        string id, CancellationToken ct, bool allowBrokerDiedRestart)
    {
        // A null id shares the gate keyed by the empty string. WaitAsync honours the token, and
        // Release sits in the finally after the wait, so the gate is released only once it was
        // acquired.
        var startGate = _startLocks.GetOrAdd(id ?? "", _ => new SemaphoreSlim(1, 1));
        await startGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await GetOrStartCoreAsync(id, ct, allowBrokerDiedRestart).ConfigureAwait(false);
        }
        finally
        {
            startGate.Release();
        }
    }

    /// <summary>
    /// Reuses a healthy live cockpit, otherwise handles a fatal one, refuses or clears a stored
    /// fatal code, creates a broker-backed or remote cockpit, registers it, starts it and copies
    /// its state back into the entry.
    /// </summary>
    private async System.Threading.Tasks.Task<IBrowserCockpit> GetOrStartCoreAsync(
        string id, CancellationToken ct, bool allowBrokerDiedRestart)
    {
        BrowserCockpitInfo? info;
        lock (_sync)
        {
            info = _state.Entries.FirstOrDefault(e => e.Id == id);
        }
        // A missing entry always throws, even if a live object is still registered under the id.
        if (info == null) throw new KeyNotFoundException("browser_cockpit_not_found: " + id);
        if (_live.TryGetValue(id, out var existing))
        {
            var existingInfo = existing.GetInfo();
            var runtimeError = BrowserRuntimeErrorCode(existingInfo);
            // A fatal code from the live cockpit, or from probing its broker PID, decides between
            // reuse and replacement.
            if (IsFatalRuntimeErrorCode(runtimeError))
            {
                // Only with restart allowed is the stale cockpit unregistered and shut down; stop
                // and dispose errors are ignored so the replacement can proceed.
                if (allowBrokerDiedRestart && _live.TryRemove(id, out var stale))
                {
                    try { await stale.StopAsync(ct).ConfigureAwait(false); } catch { }
                    if (stale is IAsyncDisposable staleDisposable)
                        try { await staleDisposable.DisposeAsync(); } catch { }
                }
                // Persist the fatal state so list and callers agree.
                lock (_sync)
                {
                    var liveEntry = _state.Entries.FirstOrDefault(e => e.Id == id);
                    var changed = false;
                    MarkRuntimeErrorLocked(
                        liveEntry,
                        runtimeError,
                        ResolveDiagnosticBrokerPid(existingInfo),
                        ref changed);
                    if (changed)
                        Persist();
                }
                // Without restart the error is stored first and then thrown; with restart
                // execution falls through to create a new cockpit.
                if (!allowBrokerDiedRestart)
                    throw new InvalidOperationException(runtimeError);
            }
            else
            {
                // A healthy live cockpit is reused after StartAsync is called on it again.
                await existing.StartAsync(ct).ConfigureAwait(false);
                return existing;
            }
        }
        // The stored entry is checked too: a persisted fatal code, or a running local entry whose
        // broker is gone, blocks the start unless restart is allowed.
        var registryError = BrowserRuntimeErrorCode(info);
        if (!allowBrokerDiedRestart && IsFatalRuntimeErrorCode(registryError))
            throw new InvalidOperationException(registryError);

        // Start fresh: clear the stored error code.
        lock (_sync)
        {
            var liveEntry = _state.Entries.FirstOrDefault(e => e.Id == id);
            if (liveEntry != null && !string.IsNullOrEmpty(liveEntry.LastErrorCode))
            {
                // The stored code is cleared and saved before spawning, so it stays cleared even
                // if the spawn below fails.
                liveEntry.LastErrorCode = "";
                liveEntry.UpdatedAt = NowIso();
                Persist();
                info = liveEntry;
            }
        }
        IBrowserCockpit cockpit;
        if (string.Equals(info.Mode, "local", StringComparison.OrdinalIgnoreCase))
        {
            if (SpawnBrokerForCockpit == null)
                throw new InvalidOperationException("broker_spawner_unavailable");
            info.UseBroker = true;
            // An empty stored URL starts at about:blank.
            var startUrl = string.IsNullOrEmpty(info.CurrentUrl) ? "about:blank" : info.CurrentUrl;
            // An entry without a profile directory gets one derived from the name, saved before
            // spawning so a later start reuses the same directory.
            if (string.IsNullOrWhiteSpace(info.ProfileDirName))
            {
                info.ProfileDirName = BuildProfileDirName(info.Name);
                lock (_sync)
                {
                    var liveEntry = _state.Entries.FirstOrDefault(e => e.Id == id);
                    if (liveEntry != null)
                    {
                        liveEntry.ProfileDirName = info.ProfileDirName;
                        liveEntry.UseBroker = true;
                        liveEntry.UpdatedAt = NowIso();
                        Persist();
                    }
                }
            }
            // Missing display settings fall back to defaults for the window size.
            var display = info.Display ?? new BrowserDisplaySettings();
            var (brokerPid, devToolsWsUrl, killBroker) = await SpawnBrokerForCockpit(
                    info.Id, info.Name, info.ProfileDirName, startUrl, display.Width, display.Height, ct)
                .ConfigureAwait(false);
            // The live cockpit gets its own copy carrying the new PID; the stored entry receives
            // the PID only after registration below.
            var infoForLive = Clone(info);
            infoForLive.BrokerPid = brokerPid;
            infoForLive.UseBroker = true;
            cockpit = new BrokerBackedBrowserCockpit(infoForLive, brokerPid, killBroker, devToolsWsUrl);
        }
        else
        {
            cockpit = new RemoteBrowserCockpit(Clone(info), () => GetRemoteToken(info.Id), OnLivePersistFromCockpit);
        }
        // If an object is already registered under the id, the new one is stopped and disposed,
        // errors ignored, and the registered one is used instead.
        if (!_live.TryAdd(id, cockpit))
        {
            try { await cockpit.StopAsync(ct).ConfigureAwait(false); } catch { }
            if (cockpit is IAsyncDisposable ad)
                try { await ad.DisposeAsync(); } catch { }
            cockpit = _live[id];
        }
        else if (cockpit is BrokerBackedBrowserCockpit broker)
        {
            var liveInfo = broker.GetInfo();
            lock (_sync)
            {
                var entry = _state.Entries.FirstOrDefault(e => e.Id == id);
                // Only a positive PID is stored, so a broker that reported none does not clear the
                // entry's PID.
                if (entry != null && liveInfo.BrokerPid > 0)
                {
                    entry.BrokerPid = liveInfo.BrokerPid;
                    entry.UpdatedAt = NowIso();
                    Persist();
                }
            }
        }
        await cockpit.StartAsync(ct).ConfigureAwait(false);
        // Copies the started cockpit's state into the entry; errors there are ignored so a started
        // cockpit is still returned.
        try { OnLivePersistFromCockpit(cockpit.GetInfo()); } catch { }
        return cockpit;
    }

    /// <summary>
    /// Called with _sync held everywhere after construction, so writes from this registry do not
    /// overlap.
    /// </summary>
    private void Persist() => _write(_state);
    /// <summary>
    /// Timestamps use the ISO 8601 round-trip format in UTC.
    /// </summary>
    private static string NowIso() => DateTime.UtcNow.ToString("O");

    /// <summary>
    /// Must be called with _sync held. Fatal errors are written into the stored entry and flagged
    /// through changed, while healthy live state is only overlaid on the returned copy and never
    /// stored.
    /// </summary>
    private BrowserCockpitInfo? NormalizeEntryCloneLocked(BrowserCockpitInfo? entry, ref bool changed)
    {
        if (entry == null) return null;
        var copy = Clone(entry);
        if (_live.TryGetValue(entry.Id, out var live))
        {
            var liveInfo = live.GetInfo();
            var runtimeError = BrowserRuntimeErrorCode(liveInfo);
            if (IsFatalRuntimeErrorCode(runtimeError))
            {
                // Only a broker_died cockpit is unregistered here, disposed in the background so
                // the lock is not held during disposal; a chrome_* cockpit stays registered until
                // a restart replaces it.
                if (string.Equals(runtimeError, "broker_died", StringComparison.OrdinalIgnoreCase) &&
                    _live.TryRemove(entry.Id, out var staleLive))
                    DisposeLiveBestEffort(staleLive);
                MarkRuntimeErrorLocked(
                    entry,
                    runtimeError,
                    ResolveDiagnosticBrokerPid(liveInfo),
                    ref changed);
                return Clone(entry);
            }
            // Live values win and nulls keep the stored ones. A positive live PID is shown, and a
            // stopped cockpit without one shows 0.
            copy.IsRunning = liveInfo.IsRunning;
            copy.CurrentUrl = liveInfo.CurrentUrl ?? copy.CurrentUrl;
            copy.CurrentTitle = liveInfo.CurrentTitle ?? copy.CurrentTitle;
            copy.LastErrorCode = liveInfo.LastErrorCode ?? copy.LastErrorCode ?? "";
            if (liveInfo.BrokerPid > 0)
                copy.BrokerPid = liveInfo.BrokerPid;
            else if (!copy.IsRunning)
                copy.BrokerPid = 0;
            return copy;
        }
        // Without a live object, a stored fatal code, or a running local entry whose broker is
        // gone, is written into the entry.
        if (BrowserRuntimeErrorCode(entry) is { Length: > 0 } persistedError)
        {
            MarkRuntimeErrorLocked(
                entry,
                persistedError,
                ResolveDiagnosticBrokerPid(entry),
                ref changed);
            return Clone(entry);
        }
        // Only the copy shows 0; the stored PID is left as it is.
        if (!copy.IsRunning)
            copy.BrokerPid = 0;
        return copy;
    }

    private static bool BrowserBrokerIsDead(BrowserCockpitInfo? info) =>
        string.Equals(BrowserRuntimeErrorCode(info), "broker_died", StringComparison.OrdinalIgnoreCase);

    /// <summary>Only fatal codes are returned; otherwise an empty string.</summary>
    private static string BrowserRuntimeErrorCode(BrowserCockpitInfo? info)
    {
        // Order matters. A stored fatal code wins over any probe, stopped and remote entries are
        // never probed, and a running local entry with no PID counts as broker_died. A non-fatal answer from
        // the error hook falls through to the PID check, while the hook throwing counts as
        // broker_died.
        if (info == null) return "";
        if (IsFatalRuntimeErrorCode(info.LastErrorCode))
            return NormalizeRuntimeErrorCode(info.LastErrorCode);
        if (!info.IsRunning)
            return "";
        if (string.Equals(info.Mode, "remote", StringComparison.OrdinalIgnoreCase))
            return "";
        if (info.BrokerPid <= 0)
            return "broker_died";
        if (GetBrokerRuntimeError is not null)
        {
            try
            {
                // A hook answer of " Chrome_Died " becomes chrome_died and is returned; any other
                // answer, including null, normalizes to empty and falls through to the PID check.
                var hookError = NormalizeRuntimeErrorCode(GetBrokerRuntimeError(info.Id, info.BrokerPid));
                if (IsFatalRuntimeErrorCode(hookError))
                    return hookError;
            }
            catch
            {
                return "broker_died";
            }
        }
        // A PID that no longer belongs to a running process means broker_died.
        return BrokerPidLooksAlive(info.Id, info.BrokerPid) ? "" : "broker_died";
    }

    /// <summary>
    /// Fatal means one of the three codes NormalizeRuntimeErrorCode keeps.
    /// </summary>
    internal static bool IsFatalRuntimeErrorCode(string? code) =>
        !string.IsNullOrEmpty(NormalizeRuntimeErrorCode(code));

    internal static string NormalizeRuntimeErrorCode(string? code)
    {
        // Case and surrounding spaces are ignored: " Broker_Died " becomes broker_died, while an
        // unknown code such as timeout becomes empty.
        code = (code ?? "").Trim().ToLowerInvariant();
        return code switch
        {
            "broker_died" or "chrome_died" or "chrome_devtools_unreachable" => code,
            _ => "",
        };
    }

    /// <summary>
    /// Only the two chrome_* codes keep the PID; broker_died and non-fatal codes do not.
    /// </summary>
    private static bool KeepsBrokerPidForDebug(string? code)
    {
        code = NormalizeRuntimeErrorCode(code);
        return code == "chrome_died" || code == "chrome_devtools_unreachable";
    }

    /// <summary>
    /// Prefers the recorded PID, then asks the host hook by id; a negative answer is clamped to 0
    /// and a throwing hook yields 0.
    /// </summary>
    private static int ResolveDiagnosticBrokerPid(BrowserCockpitInfo? info)
    {
        if (info == null) return 0;
        if (info.BrokerPid > 0) return info.BrokerPid;
        if (FindBrokerPidForCockpit is null || string.IsNullOrWhiteSpace(info.Id)) return 0;
        try { return Math.Max(0, FindBrokerPidForCockpit(info.Id)); }
        catch { return 0; }
    }

    /// <summary>
    /// When set, the host hook replaces the process check entirely, and a throwing hook counts as
    /// dead. Without it, GetProcessById throws for a PID with no running process, which also counts
    /// as dead.
    /// </summary>
    private static bool BrokerPidLooksAlive(string id, int pid)
    {
        if (pid <= 0) return false;
        if (IsBrokerPidAlive is not null)
        {
            try { return IsBrokerPidAlive(id, pid); }
            catch { return false; }
        }
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch { return false; }
    }

    /// <summary>
    /// Puts an entry into a fatal state: stopped, with the normalized code stored and the PID
    /// cleared for broker_died but kept for chrome_* codes. Example: a running entry with PID 4200
    /// given chrome_died and brokerPid 0 ends stopped with PID 4200. A non-fatal code changes
    /// nothing.
    /// </summary>
    private static void MarkRuntimeErrorLocked(
        BrowserCockpitInfo? entry, string errorCode, int brokerPid, ref bool changed)
    {
        if (entry == null) return;
        errorCode = NormalizeRuntimeErrorCode(errorCode);
        if (string.IsNullOrEmpty(errorCode)) return;
        if (entry.IsRunning)
        {
            entry.IsRunning = false;
            changed = true;
        }
        var nextPid = string.Equals(errorCode, "broker_died", StringComparison.OrdinalIgnoreCase)
            ? 0
            : (brokerPid > 0 ? brokerPid : entry.BrokerPid);
        if (entry.BrokerPid != nextPid)
        {
            entry.BrokerPid = nextPid;
            changed = true;
        }
        if (!string.Equals(entry.LastErrorCode, errorCode, StringComparison.OrdinalIgnoreCase))
        {
            entry.LastErrorCode = errorCode;
            changed = true;
        }
        if (changed) entry.UpdatedAt = NowIso();
    }

    /// <summary>
    /// Runs disposal on the thread pool without waiting, so callers holding _sync return at once;
    /// errors are swallowed.
    /// </summary>
    private static void DisposeLiveBestEffort(IBrowserCockpit live)
    {
        if (live is not IAsyncDisposable disposable) return;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try { await disposable.DisposeAsync().ConfigureAwait(false); } catch { }
        });
    }

    /// <summary>
    /// Ids are "br-" followed by the first 10 hex digits of a new GUID.
    /// </summary>
    private static string NewId() => "br-" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// Lowercase letters and digits are kept, each run of other characters becomes one dash, and
    /// edge dashes are trimmed; a hash of the whole name is appended. Example: "My Browser!" gives
    /// the slug my-browser and the result profile-my-browser- followed by 10 hex digits.
    /// </summary>
    public static string BuildProfileDirName(string name)
    {
        var raw = string.IsNullOrWhiteSpace(name) ? "browser" : name.Trim();
        var sb = new System.Text.StringBuilder(raw.Length);
        var lastDash = false;
        foreach (var ch in raw.ToLowerInvariant())
        {
            var ok = (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9');
            if (ok)
            {
                sb.Append(ch);
                lastDash = false;
            }
            else if (!lastDash)
            {
                sb.Append('-');
                lastDash = true;
            }
            // The cap is checked after each append, so the slug never exceeds 48 characters.
            if (sb.Length >= 48) break;
        }
        var slug = sb.ToString().Trim('-');
        // A name of only symbols, such as "!!!", leaves an empty slug and falls back to browser.
        if (string.IsNullOrEmpty(slug)) slug = "browser";
        using var sha = System.Security.Cryptography.SHA256.Create();
        // The hash covers the full trimmed, lowercased name, not the capped slug, so names that
        // share their first 48 characters still get different suffixes unless the first 10 hex
        // digits of their hashes match.
        var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(raw.Trim().ToLowerInvariant()));
        var hash = Convert.ToHexString(bytes)[..10].ToLowerInvariant();
        return "profile-" + slug + "-" + hash;
    }

    /// <summary>
    /// Field-by-field copy, so callers cannot change stored entries through a returned object;
    /// Display is copied too and is never null in the result.
    /// </summary>
    private static BrowserCockpitInfo? Clone(BrowserCockpitInfo? i)
    {
        if (i == null) return null;
        return new BrowserCockpitInfo
        {
            Id = i.Id,
            Name = i.Name,
            Display = (i.Display ?? new BrowserDisplaySettings()).Copy(),
            Mode = i.Mode,
            CreatedAt = i.CreatedAt,
            UpdatedAt = i.UpdatedAt,
            ProfileDirName = i.ProfileDirName,
            ChromeExecutablePath = i.ChromeExecutablePath,
            RemoteUrl = i.RemoteUrl,
            RemoteCockpitId = i.RemoteCockpitId,
            RemoteTokenLabel = i.RemoteTokenLabel,
            IsRunning = i.IsRunning,
            CurrentUrl = i.CurrentUrl,
            CurrentTitle = i.CurrentTitle,
            LastErrorCode = i.LastErrorCode,
            HumanInputLocked = i.HumanInputLocked,
            UseBroker = i.UseBroker,
            BrokerPid = i.BrokerPid,
        };
    }
}
