/*
 * Runs the broker as a browser cockpit. It launches Chrome, holds one browser-level CDP connection
 * and binds a single page target, streaming its screencast JPEGs into a shared frame ring; cockpit
 * commands arrive on an input ring and their answers go out on a reply ring. The CDP read loop
 * only hands frames to a one-slot mailbox and events to handlers, while a worker decodes, filters
 * and publishes the frames and every frame is acked. The current binding lives in shared fields
 * (_pageCdp, _activeTargetId) that rebinds change under PageBindGate and that the polling
 * fallback, the watchdog and the command handlers read. Startup order matters: event handlers come
 * before target discovery, rings before the first bind, and worker loops only after a page is
 * attached.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Kebab.Shared.Cockpits.Browser;
using Kebab.Shared.Cockpits.Browser.Cdp;
using Kebab.Shared.Ipc;
using Kebab.Shared.Protocol;

namespace Kebab.Broker;

/// <summary>A screencast frame handed from the CDP read loop to the ack worker.</summary>
internal sealed record PendingScreencastFrame(string CdpSessionId, int ScreencastSessionId, string Data, string TargetId);

internal static partial class Program
{
    /// <summary>Chrome's own user agent (Browser.getVersion), the base of the display overrides.</summary>
    private static string _browserUserAgent = "";
    /// <summary>
    /// Root of every loop's cancellation: the four worker tokens are linked to it, and it is
    /// cancelled once Chrome exits.
    /// </summary>
    private static readonly CancellationTokenSource BrowserLoopsCts = new();
    /// <summary>
    /// Set only when startup fails; the exit handler then leaves the status file in place instead
    /// of deleting it.
    /// </summary>
    private static bool _browserStartFailed;

    /// <summary>
    /// Reads KEBAB_COCKPIT_PROXY_ plus the suffix, e.g. "HOST" reads KEBAB_COCKPIT_PROXY_HOST; an
    /// unset variable gives an empty string, not null.
    /// </summary>
    private static string BrowserProxyEnv(string suffix) =>
        Environment.GetEnvironmentVariable("KEBAB_COCKPIT_PROXY_" + suffix) ?? "";

    /// <summary>
    /// Browser kind (KEBAB_BROKER_KIND=browser): launches Chrome on the profile
    /// KEBAB_COCKPIT_USER_DATA_DIR at KEBAB_BROWSER_URL, binds the first page and its screencast,
    /// then serves the cockpit through the frame ring, the input ring and the CDP reply ring until
    /// Chrome exits. The start outcome is reported in <see cref="IpcChannels.BrowserStatusPath"/>.
    /// </summary>
    internal static async Task<int> RunBrowserAsync()
    {
        var pid = Environment.ProcessId;
        var ct = BrowserLoopsCts.Token;
        // A missing or empty KEBAB_BROWSER_URL falls back to about:blank; FirstPageTarget reuses
        // this URL when it must create a page.
        _browserInitialUrl = Environment.GetEnvironmentVariable("KEBAB_BROWSER_URL") is { Length: > 0 } url ? url : "about:blank";
        var userDataDir = Environment.GetEnvironmentVariable("KEBAB_COCKPIT_USER_DATA_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(DataDir, "browser-profiles", "default");
        WriteBrowserStatus("starting");
        try
        {
            // A failure here is only logged: Chrome still launches at whatever size
            // _browserDisplay holds.
            ReadBrowserDisplay();
        }
        catch (Exception ex)
        {
            Log("[browser] display defaults: " + ex.Message);
        }

        try
        {
            _browserLaunch = await ChromeLauncher.LaunchAsync(new ChromeLauncher.LaunchOptions
            {
                ExecutablePath = Environment.GetEnvironmentVariable("KEBAB_CHROME_PATH"),
                UserDataDir = userDataDir,
                StartUrl = _browserInitialUrl,
                Width = _browserDisplay.Width,
                Height = _browserDisplay.Height,
                ProxyServer = BrowserProxyEnabled ? $"{BrowserProxyScheme}://{BrowserProxyEnv("HOST")}:{BrowserProxyEnv("PORT")}" : "",
                ProxyBypassList = BrowserProxyEnv("BYPASS"),
            }, ct);
            Log($"[browser] chrome pid {_browserLaunch.Process.Id} at {_browserLaunch.WebSocketDebuggerUrl}");
            // Whatever way the broker leaves, Chrome (closed gracefully on a stop request) and the
            // channel files go with it.
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try { if (!_browserLaunch.Process.HasExited) _browserLaunch.Process.Kill(entireProcessTree: true); }
                catch { }
                DisposeBrowserChannels();
                if (!_browserStartFailed)
                    try { File.Delete(IpcChannels.BrowserStatusPath(pid)); } catch { }
            };

            _cdpRoot = await CdpSession.ConnectAsync(new Uri(_browserLaunch.WebSocketDebuggerUrl), ct);
            var version = await _cdpRoot.SendAsync("Browser.getVersion", null, ct);
            // Saved as the base for BrowserUserAgentOverride; an answer without userAgent leaves
            // it empty.
            _browserUserAgent = version?["userAgent"]?.GetValue<string>() ?? "";
            // Handlers go in before target discovery is switched on, so destroy and detach events
            // sent after Target.setDiscoverTargets are not missed.
            RegisterBrowserEvents();
            await _cdpRoot.SendAsync("Target.setDiscoverTargets", new { discover = true }, ct);
            RegisterBrowserPolicy();
            _browserPolicyReady = true;
            // Credential answering is set up only when a proxy is enabled and a username is given;
            // otherwise Fetch interception stays off.
            if (BrowserProxyEnabled && BrowserProxyUsername.Length > 0)
                await EnableProxyAuth(ct);

            // The rings exist before the first bind because RebindScreencastAsync may republish a
            // cached frame, and WriteSharedFrame does nothing while _frameRing is null.
            _frameRing = SharedFrameRing.CreateProducer(BrokerFrameRingGeometry.RingName(pid),
                BrokerFrameRingGeometry.SlotCount, BrokerFrameRingGeometry.SlotCapacityBytes);
            _cockpitInputRing = SharedRingBuffer.Create(IpcChannels.CockpitInputRingName(pid), CockpitInputRingCapacityBytes);
            _cdpReplyRing = SharedRingBuffer.Create(IpcChannels.CdpReplyRingName(pid), CdpReplyRingCapacityBytes);

            var firstTarget = await FirstPageTarget(ct);
            await RebindScreencastAsync(firstTarget);
            // RebindScreencastAsync catches its own errors, so success is read from _pageCdp, and
            // the start failure message includes _lastRebindError.
            if (_pageCdp == null)
                throw new InvalidOperationException("first page did not attach: " + _lastRebindError);

            // Each loop gets its own source linked to BrowserLoopsCts, so one loop can be stopped
            // alone while cancelling the root stops all four.
            _cockpitInputCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _screencastWorkerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _pollingFallbackCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _pageWatchdogCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _ = Task.Run(() => CockpitInputLoop(_cockpitInputCts.Token));
            _ = Task.Run(() => ScreencastAckWorker(_screencastWorkerCts.Token));
            _ = Task.Run(() => PollingFallbackLoop(_pollingFallbackCts.Token));
            _ = Task.Run(() => PageWatchdogLoop(_pageWatchdogCts.Token));
            WriteBrowserStatus("ready", _browserLaunch.WebSocketDebuggerUrl, firstTarget);
            Log("[browser] ready, page " + firstTarget);
        }
        catch (Exception ex)
        {
            Log("[browser] start failed: " + ex.Message);
            // The status file stays behind so the spawner can read why; it removes it.
            _browserStartFailed = true;
            WriteBrowserStatus("chrome_devtools_unreachable", error: ex.Message);
            try { _browserLaunch?.Process.Kill(entireProcessTree: true); } catch { }
            DisposeBrowserChannels();
            return 3;
        }

        // Blocks for the life of Chrome; when it exits, the loops are cancelled, the rings
        // released, the status file deleted and 0 returned.
        await _browserLaunch.Process.WaitForExitAsync();
        Log($"[browser] chrome exited (code {_browserLaunch.Process.ExitCode})");
        BrowserLoopsCts.Cancel();
        DisposeBrowserChannels();
        try { File.Delete(IpcChannels.BrowserStatusPath(pid)); } catch { }
        return 0;
    }

    private static void DisposeBrowserChannels()
    {
        // Each dispose has its own try, so one failure does not leave the other rings open; this
        // can run on an exit path and again from the exit handler.
        try { _frameRing?.Dispose(); } catch { }
        try { _cockpitInputRing?.Dispose(); } catch { }
        try { _cdpReplyRing?.Dispose(); } catch { }
    }

    private static void WriteBrowserStatus(string state, string devToolsWsUrl = "", string targetId = "", string error = "")
    {
        var path = IpcChannels.BrowserStatusPath(Environment.ProcessId);
        try
        {
            // Written to a temporary file and moved over the real one, so a reader never sees a
            // half-written status; a failed write is only logged.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, new JsonObject
            {
                ["state"] = state,
                ["devToolsWsUrl"] = devToolsWsUrl,
                ["targetId"] = targetId,
                ["error"] = error,
            }.ToJsonString());
            File.Move(tmp, path, true);
        }
        catch (Exception ex)
        {
            Log("[browser] status write failed: " + ex.Message);
        }
    }

    /// <summary>The page Chrome opened for the start URL, or a new one when there is none.</summary>
    private static async Task<string> FirstPageTarget(CancellationToken ct)
    {
        // Polls every 100 ms for up to 5 seconds, about 50 tries, before creating a page itself.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            var targets = await _cdpRoot!.SendAsync("Target.getTargets", null, ct);
            var page = targets?["targetInfos"]?.AsArray()
                .FirstOrDefault(t => t?["type"]?.GetValue<string>() == "page");
            if (page != null)
                return page["targetId"]!.GetValue<string>();
            if (DateTime.UtcNow >= deadline)
                break;
            await Task.Delay(100, ct);
        }
        var created = await _cdpRoot.SendAsync("Target.createTarget", new { url = _browserInitialUrl ?? "about:blank" }, ct);
        return created!["targetId"]!.GetValue<string>();
    }

    private static void RegisterBrowserEvents()
    {
        // Frames from every attached page session reach this root handler; the session that sent
        // each one is read from __kebabCdpSessionId in the payload.
        _cdpRoot!.On("Page.screencastFrame", (_, payload) => OnScreencastFrame(payload));
        _cdpRoot.On("Target.targetDestroyed", (_, payload) =>
            OnPageTargetGone(payload?["targetId"]?.GetValue<string>() ?? "", "target destroyed"));
        _cdpRoot.On("Target.detachedFromTarget", (_, payload) =>
            OnPageTargetGone(payload?["targetId"]?.GetValue<string>() ?? "", "page session detached"));
    }

    /// <summary>Runs on the CDP read loop: drops the dead target's sessions and re-binds off the loop.</summary>
    private static void OnPageTargetGone(string targetId, string reason)
    {
        if (string.IsNullOrEmpty(targetId))
            return;
        // The dead target's sessions and cached JPEG are dropped whether or not it was the bound
        // page.
        ForgetPageSession(targetId);
        lock (_tabCacheLock) _lastJpegByTarget.Remove(targetId);
        // Destroyed and detached both arrive for a closed tab; the first one re-binds.
        if (!string.Equals(targetId, _activeTargetId, StringComparison.Ordinal) || Interlocked.Exchange(ref _pageCdp, null) == null)
            return;
        // Only the first event for the bound page gets here, because the Exchange above already
        // cleared _pageCdp for the second; the rebind runs off the read loop and a failure is only
        // logged.
        MarkPageLost(reason);
        _ = Task.Run(() =>
        {
            try { ForcePageRebind("", reason); }
            catch (Exception ex) { Log("[broker] rebind after " + reason + " failed: " + ex.Message); }
        });
    }

    internal static void TrackBrowserCdpSession(string sessionId, string targetId, CdpSession session)
    {
        // Both maps change under one lock, so a session ID never has a target without a session or
        // the reverse; OnScreencastFrame reads the target and AckScreencastFrame the session.
        lock (_cdpSessionMapLock)
        {
            _targetByCdpSessionId[sessionId] = targetId;
            _cdpBySessionId[sessionId] = session;
        }
    }

    private static void RebindScreencast(string targetId) => RebindScreencastAsync(targetId).GetAwaiter().GetResult();

    /// <summary>
    /// Moves the page binding and the screencast to <paramref name="targetId"/>: attaches (or
    /// reuses) its session, replays the display policy and starts the screencast. On failure the
    /// binding is left empty and the loss recorded, which the watchdog and health report read.
    /// </summary>
    private static async Task RebindScreencastAsync(string targetId)
    {
        // One 15-second budget covers waiting for the gate and every CDP step of the rebind.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // PageBindGate lets one rebind run at a time; this wait sits outside the try, so a timeout
        // here throws to the caller instead of marking the page lost.
        await PageBindGate.WaitAsync(cts.Token);
        try
        {
            Interlocked.Increment(ref _rebindGeneration);
            var previous = _pageCdp;
            // The old screencast is stopped only when the target changes; an error is ignored
            // since the old page may already be gone.
            if (previous != null && !string.Equals(previous.TargetId, targetId, StringComparison.Ordinal))
            {
                try { await previous.SendAsync("Page.stopScreencast", null, cts.Token); }
                catch { }
            }
            // Set first so the new target's frames pass the forwarder as soon as they come.
            _activeTargetId = targetId;
            var session = await GetBrowserPageSession(targetId, cts.Token);
            _activeCdpSessionId = session.SessionId;
            // Page events are enabled and the display override applied before the screencast
            // starts, so the first frames already have the display's shape that MatchesDisplay
            // checks.
            await session.SendAsync("Page.enable", null, cts.Token);
            await ApplyDisplay(session, cts.Token);
            await session.SendAsync("Page.startScreencast", ScreencastOptions(_aimdCurrentQuality), cts.Token);
            // Set only after the screencast runs, so readers never see a half-set-up session; the
            // frame clock reset makes the polling fallback treat the new page as silent until its
            // first frame.
            _pageCdp = session;
            _lastScreencastFrameAt = null;
            MarkPageAttached();
            byte[]? cached;
            lock (_tabCacheLock) _lastJpegByTarget.TryGetValue(targetId, out cached);
            // The tab's last published JPEG is shown at once on a switch back; dedup still drops
            // it if it matches the last write within the heartbeat.
            if (cached != null)
                WriteSharedFrame(cached, targetId);
        }
        catch (Exception ex)
        {
            _pageCdp = null;
            MarkPageLost("rebind " + targetId + ": " + ex.Message);
            Log("[broker] rebind to " + targetId + " failed: " + ex.Message);
        }
        finally
        {
            PageBindGate.Release();
        }
    }

    /// <summary>Runs on the CDP read loop; the newest frame waits for the worker, older ones are only acked.</summary>
    private static void OnScreencastFrame(JsonNode? payload)
    {
        if (payload == null)
            return;
        // A missing or untracked session ID yields an empty target, which never matches
        // _activeTargetId, so such a frame is acked but never published.
        var cdpSessionId = payload["__kebabCdpSessionId"]?.GetValue<string>() ?? "";
        string? targetId;
        lock (_cdpSessionMapLock) _targetByCdpSessionId.TryGetValue(cdpSessionId, out targetId);
        var frame = new PendingScreencastFrame(
            cdpSessionId,
            payload["sessionId"]?.GetValue<int>() ?? 0,
            payload["data"]?.GetValue<string>() ?? "",
            targetId ?? "");
        // One-slot mailbox: the newest frame replaces a waiting one, which is only acked, and the
        // worker is signalled only for an empty slot. With three frames before the worker wakes,
        // the first signals, the later two each ack their predecessor, and only the third is
        // published.
        var previous = Interlocked.Exchange(ref _pendingScreencastFrame, frame);
        if (previous != null)
            _ = AckScreencastFrame(previous);
        else
            _screencastWork.Release();
    }

    private static async Task ScreencastAckWorker(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _screencastWork.WaitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // The slot is emptied atomically, so each frame is taken by exactly one path:
            // published here or acked by the frame that replaced it.
            var frame = Interlocked.Exchange(ref _pendingScreencastFrame, null);
            if (frame == null)
                continue;
            try
            {
                // Frames of any other target are stale after a switch, and frames of another shape
                // were painted before the display override took hold: neither reaches the ring.
                if (frame.Data.Length > 0 && string.Equals(frame.TargetId, _activeTargetId, StringComparison.Ordinal))
                {
                    var jpeg = Convert.FromBase64String(frame.Data);
                    if (MatchesDisplay(jpeg))
                    {
                        _lastScreencastFrameAt = DateTime.UtcNow;
                        WriteSharedFrame(jpeg, frame.TargetId);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("[browser] frame: " + ex.Message);
            }
            // Every taken frame is acked, including skipped or failed ones, since unacked frames
            // would stop the screencast.
            await AckScreencastFrame(frame);
        }
    }

    /// <summary>Same aspect as the display (within 2%); the screencast may scale the size down.</summary>
    private static bool MatchesDisplay(byte[] jpeg)
    {
        // A JPEG whose size cannot be read is let through rather than dropped.
        if (!JpegFrameDimensions.TryRead(jpeg, out var width, out var height))
            return true;
        var expected = (double)_browserDisplay.Width / _browserDisplay.Height;
        // The tolerance is 2% of the expected ratio: for a 1280×720 display, 16:9 ≈ 1.778 ± 0.036,
        // so a scaled 640×360 frame passes while a 720×1280 one (0.5625) is dropped.
        return Math.Abs((double)width / height - expected) <= expected * 0.02;
    }

    /// <summary>Chrome stops sending after a couple of unacknowledged frames, so every frame is acked.</summary>
    private static async Task AckScreencastFrame(PendingScreencastFrame frame)
    {
        CdpSession? session;
        // The ack goes to the session that sent the frame; once that session is forgotten, no ack
        // is sent.
        lock (_cdpSessionMapLock) _cdpBySessionId.TryGetValue(frame.CdpSessionId, out session);
        if (session == null)
            return;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await session.SendAsync("Page.screencastFrameAck", new { sessionId = frame.ScreencastSessionId }, cts.Token);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Publishes one JPEG of <paramref name="targetId"/> to the frame ring. A frame identical to
    /// the last one is dropped unless the last write is older than the dedup heartbeat.
    /// </summary>
    private static void WriteSharedFrame(byte[] jpeg, string targetId)
    {
        // Read once so the ring cannot change between the null check and the write; empty frames
        // are never published.
        var ring = _frameRing;
        if (ring == null || jpeg.Length == 0)
            return;
        // 64-bit FNV-1a hash over every byte, used only to spot a repeat of the last published
        // frame.
        var hash = 14695981039346656037UL;
        foreach (var b in jpeg)
        {
            hash ^= b;
            hash *= 1099511628211UL;
        }
        var now = DateTime.UtcNow;
        // A repeat within DedupHeartbeatMs of the last write is counted and dropped; past the
        // heartbeat the same image is written again.
        if (hash == _lastFrameHash && (now - _lastFrameWriteAt).TotalMilliseconds < DedupHeartbeatMs)
        {
            Interlocked.Increment(ref _frameDedupCount);
            return;
        }
        // A failed ring write is counted and leaves the last hash and time unchanged, so an
        // identical frame next time is tried again rather than deduplicated.
        if (!ring.TryWrite(BrokerFrameRecord.Pack(jpeg, targetId)))
        {
            Interlocked.Increment(ref _frameWriteFailCount);
            return;
        }
        _lastFrameHash = hash;
        _lastFrameWriteAt = now;
        lock (_tabCacheLock) _lastJpegByTarget[targetId] = jpeg;
        if (Interlocked.Increment(ref _frameWriteCount) % FrameWriteLogEvery == 0)
        {
            Log($"[browser] frames written={_frameWriteCount} dedup={_frameDedupCount} failed={_frameWriteFailCount} since {_frameWriteWindowStart:O}");
            _frameWriteWindowStart = now;
        }
    }

    /// <summary>A static page sends no screencast frames; after a silence it is captured once a second.</summary>
    private static async Task PollingFallbackLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Checks once per PollingSilenceThresholdMs; nothing is done while no page is
                // bound.
                await Task.Delay(PollingSilenceThresholdMs, ct);
                var session = _pageCdp;
                if (session == null)
                    continue;
                var now = DateTime.UtcNow;
                // Silent means no screencast frame since the last bind, or none within the
                // threshold; a capture is also skipped if any frame was written within
                // PollingIntervalMs.
                var silent = _lastScreencastFrameAt is not { } last || (now - last).TotalMilliseconds > PollingSilenceThresholdMs;
                if (!silent || (now - _lastFrameWriteAt).TotalMilliseconds < PollingIntervalMs)
                    continue;
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(5));
                var shot = await CaptureBrowserFrame(session, cts.Token);
                var data = shot?["data"]?.GetValue<string>();
                // A capture that finishes after a rebind to another session is discarded, so the
                // old page never overwrites the new one.
                if (!string.IsNullOrEmpty(data) && ReferenceEquals(session, _pageCdp))
                    WriteSharedFrame(Convert.FromBase64String(data), session.TargetId);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Log("[browser] polling capture: " + ex.Message);
            }
        }
    }

    private static async Task PageWatchdogLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(2000, ct);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // With no page left there is nothing to bind until a tab is created.
                if (_pageCdp == null && LivePageTargets(cts.Token).Length == 0)
                    continue;
                if (PageBindingIsBroken(cts.Token))
                    ForcePageRebind("", "watchdog");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Log("[broker] page watchdog: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Re-issues the screencast at a new JPEG quality (10..100). A change smaller than
    /// <see cref="QualityReissueDelta"/>, or within the cooldown, keeps the running screencast.
    /// </summary>
    private static void SetScreencastQuality(int quality)
    {
        // Clamped first: 5 becomes 10 and 150 becomes 100.
        quality = Math.Clamp(quality, 10, 100);
        var now = DateTime.UtcNow;
        // The comparison is against the last reissued quality, which small requests leave
        // unchanged, so several small steps in one direction add up until one crosses
        // QualityReissueDelta.
        if (Math.Abs(quality - _aimdCurrentQuality) < QualityReissueDelta || now - _aimdLastReissueAt < QualityReissueCooldown)
            return;
        // Stored before the session check, so with no page bound the next rebind starts its
        // screencast at this quality.
        _aimdCurrentQuality = quality;
        _aimdLastReissueAt = now;
        var session = _pageCdp;
        if (session == null)
            return;
        _ = Task.Run(async () =>
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await session.SendAsync("Page.stopScreencast", null, cts.Token);
                await session.SendAsync("Page.startScreencast", ScreencastOptions(quality), cts.Token);
                Log("[browser] screencast quality " + quality);
            }
            catch (Exception ex)
            {
                Log("[browser] screencast quality non-fatal: " + ex.Message);
            }
        });
    }

    /// <summary>Chrome's own user agent without "Headless", or an Android phone's for a mobile display.</summary>
    private static object BrowserUserAgentOverride(bool mobile)
    {
        var desktop = _browserUserAgent.Replace("HeadlessChrome", "Chrome");
        if (!mobile)
            return new { userAgent = desktop };
        var version = Regex.Match(desktop, @"Chrome/([\d.]+)").Groups[1].Value;
        return new
        {
            userAgent = $"Mozilla/5.0 (Linux; Android 10; K) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/{version} Mobile Safari/537.36",
            platform = "Android",
        };
    }

    /// <summary>Answers the upstream proxy's credential challenge with KEBAB_COCKPIT_PROXY_USERNAME/PASSWORD.</summary>
    private static async Task EnableProxyAuth(CancellationToken ct)
    {
        // Fetch.enable below pauses every request, so each paused one is continued unchanged;
        // without this handler pages would stall.
        _cdpRoot!.On("Fetch.requestPaused", (_, payload) =>
            _ = _cdpRoot.SendAsync("Fetch.continueRequest", new { requestId = payload?["requestId"]?.GetValue<string>() }));
        _cdpRoot.On("Fetch.authRequired", (_, payload) =>
        {
            // Only proxy challenges get the configured credentials; a site's own challenge gets
            // the default handling.
            var fromProxy = payload?["authChallenge"]?["source"]?.GetValue<string>() == "Proxy";
            _ = _cdpRoot.SendAsync("Fetch.continueWithAuth", new
            {
                requestId = payload?["requestId"]?.GetValue<string>(),
                authChallengeResponse = fromProxy
                    ? (object)new { response = "ProvideCredentials", username = BrowserProxyUsername, password = BrowserProxyPassword }
                    : new { response = "Default" },
            });
        });
        await _cdpRoot.SendAsync("Fetch.enable", new { handleAuthRequests = true, patterns = new[] { new { urlPattern = "*" } } }, ct);
    }

    // ── input ring: cockpit commands in, CDP answers out ──

    private static async Task CockpitInputLoop(CancellationToken ct)
    {
        // 64 KiB per read; bytes are appended to RingRecordReader and taken out only as whole
        // records.
        var buffer = new byte[64 * 1024];
        var records = new RingRecordReader();
        var idleMs = 0;
        while (!ct.IsCancellationRequested)
        {
            int read;
            try
            {
                read = _cockpitInputRing!.TryRead(buffer);
            }
            catch (Exception ex)
            {
                Log("[browser] input ring: " + ex.Message);
                read = 0;
            }
            if (read <= 0)
            {
                // Idle backoff grows by 1 ms per empty read up to 10 ms and resets on data: after
                // three empty reads the loop waits 3 ms.
                idleMs = Math.Min(idleMs + 1, 10);
                try { await Task.Delay(idleMs, ct); }
                catch (OperationCanceledException) { return; }
                continue;
            }
            idleMs = 0;
            records.Append(buffer.AsSpan(0, read));
            try
            {
                while (records.TryTake(out var id, out var body))
                {
                    var command = SharedCommand.Parse(id, body);
                    // Each command runs on its own task, so a slow one does not hold up the ring;
                    // answers can return out of order and are matched by correlation ID.
                    _ = Task.Run(() => HandleCockpitCommand(command));
                }
            }
            catch (Exception ex)
            {
                Log("[browser] bad input record: " + ex.Message);
            }
        }
    }

    private static async Task HandleCockpitCommand(SharedCommand command)
    {
        JsonObject reply;
        try
        {
            var result = await ExecuteCockpitCommand(command.Method, command.Params);
            // CDP results are still children of their reply frame; the answer gets its own copy.
            reply = new JsonObject { ["result"] = result?.DeepClone() ?? new JsonObject() };
        }
        catch (Exception ex)
        {
            // A failure is noted for page health and sent back as an error reply instead of being
            // thrown.
            NotePageDispatchFailure(command.Method, ex.Message);
            reply = new JsonObject { ["error"] = ex.Message };
        }
        if (command.CorrelationId != 0)
            WriteCdpReply(command.CorrelationId, reply.ToJsonString());
    }

    private static async Task<JsonNode?> ExecuteCockpitCommand(string method, JsonNode? parameters)
    {
        // Kebab.* methods are handled by the broker itself; target listing and closing go to the
        // browser-level session; activation also moves the screencast; creation uses the page
        // session or, with none, the root; anything else needs a page session.
        switch (method)
        {
            case "Kebab.browserHealth":
                return await Task.Run(BrowserHealthSnapshot);
            case "Kebab.rebindPage":
            {
                var target = parameters?["targetId"]?.GetValue<string>() ?? "";
                var rebound = await Task.Run(() => ForcePageRebind(target, "cockpit request"));
                var health = BrowserHealthSnapshot();
                health["rebound"] = rebound;
                return health;
            }
            case "Kebab.dispatchKey":
                return await DispatchKey(parameters);
            case "Target.getTargets":
            case "Target.closeTarget":
                return await _cdpRoot!.SendAsync(method, parameters, CancellationToken.None);
            case "Target.activateTarget":
            {
                var result = await _cdpRoot!.SendAsync(method, parameters, CancellationToken.None);
                var target = parameters?["targetId"]?.GetValue<string>() ?? "";
                // The screencast follows the activated tab only when no page is bound or the tab
                // differs from the bound one.
                if (target.Length > 0 && (_pageCdp == null || !string.Equals(target, _activeTargetId, StringComparison.Ordinal)))
                    await RebindScreencastAsync(target);
                return result;
            }
            case "Target.createTarget":
                return await DispatchBrowserCommand(_pageCdp ?? _cdpRoot!, method, parameters);
            default:
                return await DispatchBrowserCommand(await PageSessionForCommand(), method, parameters);
        }
    }

    private static async Task<CdpSession> PageSessionForCommand()
    {
        // One rebind attempt is made; if no page binds, the command fails with the last rebind
        // error.
        if (_pageCdp == null)
            await Task.Run(() => ForcePageRebind("", "command without page"));
        return _pageCdp ?? throw new InvalidOperationException("CDP not ready: no page session (" + _lastRebindError + ")");
    }

    /// <summary>
    /// "press" sends key down and up; "down" and "up" send one half. Text with no known key
    /// (e.g. a whole word) is inserted as text.
    /// </summary>
    private static async Task<JsonNode?> DispatchKey(JsonNode? parameters)
    {
        var kind = (parameters?["kind"]?.GetValue<string>() ?? "press").ToLowerInvariant();
        var key = parameters?["key"]?.GetValue<string>() ?? "";
        var code = parameters?["code"]?.GetValue<string>() ?? "";
        var text = parameters?["text"]?.GetValue<string>() ?? "";
        var modifiers = parameters?["modifiers"]?.GetValue<int>() ?? 0;
        var session = await PageSessionForCommand();
        // Text with no key-map entry for its code and key is inserted as text, e.g. text "hello"
        // with no code; an "up" never inserts.
        if (kind != "up" && text.Length > 0 && CdpKeyMap.Lookup(code, key) == null)
        {
            await session.SendAsync("Input.insertText", new { text }, CancellationToken.None);
            return new JsonObject { ["ok"] = true, ["type"] = "insertText" };
        }
        var payload = CdpKeyMap.BuildDispatchPayload(kind, key, code, text, modifiers, out var cdpType);
        await session.SendAsync("Input.dispatchKeyEvent", payload, CancellationToken.None);
        if (kind != "up" && kind != "down")
        {
            var release = CdpKeyMap.BuildDispatchPayload("up", key, code, text, modifiers, out _);
            await session.SendAsync("Input.dispatchKeyEvent", release, CancellationToken.None);
        }
        return new JsonObject { ["ok"] = true, ["type"] = cdpType };
    }

    /// <summary>Writes one answer to the reply ring in chunks, waiting while the reader drains it.</summary>
    private static void WriteCdpReply(int correlationId, string json)
    {
        var ring = _cdpReplyRing;
        if (ring == null)
            return;
        var frame = CdpReplyRingProtocol.Pack(correlationId, json);
        lock (CdpReplyWriteLock)
        {
            var offset = 0;
            // One 10-second deadline covers the whole reply; if the reader has not made room by
            // then, the drop is logged and the rest abandoned.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (offset < frame.Length)
            {
                var count = Math.Min(CdpReplyRingProtocol.WriteChunkBytes, frame.Length - offset);
                if (ring.TryWrite(frame.AsSpan(offset, count)))
                {
                    offset += count;
                    continue;
                }
                if (DateTime.UtcNow > deadline)
                {
                    Log($"[browser] reply {correlationId} dropped: reply ring full");
                    return;
                }
                // A full ring is retried every millisecond while the reader drains it.
                Thread.Sleep(1);
            }
        }
    }
}
