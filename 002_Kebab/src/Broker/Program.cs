using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Kebab.Broker;
using Kebab.Shared.Cockpits.Browser;
using Kebab.Shared.Cockpits.Browser.Cdp;
using Kebab.Shared.Ipc;
using Kebab.Shared.Models;
using Kebab.Shared.Protocol;

namespace Kebab.Broker;

internal static partial class Program
{
    /// <summary>Serializes display-policy replay with target creation and screenshot capture.</summary>
    private static readonly SemaphoreSlim BrowserPolicyGate = new(1, 1);
    /// <summary>
    /// Guards DisplaySessions attach-or-reuse; separate from BrowserPolicyGate, which is already
    /// held during replay while this is taken.
    /// </summary>
    private static readonly SemaphoreSlim BrowserSessionGate = new(1, 1);
    private static BrowserDisplaySettings _browserDisplay = new();
    private static volatile bool _browserPolicyReady;
    private static readonly ConcurrentDictionary<string, CdpSession> DisplaySessions = new(StringComparer.Ordinal);
    private static readonly TimeSpan BrowserPolicyTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Serializes page-session (re)binding: concurrent input commands rebinding at
    /// once would each attach a NEW page target + screencast and stack extra frame writers.</summary>
    private static readonly SemaphoreSlim PageBindGate = new(1, 1);
    private static long _rebindGeneration;

    /// <summary>Watchdog / observability state for the page binding. The page session can die
    /// while the broker keeps serving; these fields let the broker detect that and re-bind
    /// without a manual intervention.</summary>
    private static volatile string _lastRebindError = "";
    private static DateTime _lastRebindAtUtc = DateTime.MinValue;
    private static DateTime _pageStuckSinceUtc = DateTime.MinValue;
    private static long _pageRecoveryAttempts;
    private static long _pageRecoveriesSucceeded;
    private static CancellationTokenSource? _pageWatchdogCts;
    private static DateTime _lastAutoRecoveryAt = DateTime.MinValue;
    private static readonly object _autoRecoveryLock = new();

    private static readonly ConcurrentDictionary<string, PtySession> Sessions = new();
    private static string Token = "";
    private static int Port;
    private static string SidecarFile = "";
    private static string DataDir = "";
    private static string StateFile = "";
    /// <summary>Closed-session history path (JSONL) under the data dir's logs/ folder.</summary>
    private static string ActivityLogPath = "";
    /// <summary>Log directory layout: <c>log/brokers/broker_&lt;pid&gt;/</c> beside broker-state.json,
    /// one folder per broker process; see Kebab.Shared.Models.BrokerLogLayout. Null without one.</summary>
    private static BrokerLogLayout? LogLayout;
    /// <summary>Serializes broker-state.json writes — the periodic flusher and shutdown
    /// may race, and concurrent writers must not interleave one temp file.</summary>
    private static readonly object StatePersistLock = new();
    /// <summary>When this broker resumed; "recent bells" are those since this moment.</summary>
    private static readonly DateTime StartedUtc = DateTime.UtcNow;
    private static readonly int SweepIntervalMs = Env.Int("KEBAB_SWEEP_MS", 2000, min: 250);
    private static readonly int ExitedSessionRetentionMs = Env.Int("KEBAB_EXITED_SESSION_RETENTION_MS", 2 * 60 * 60 * 1000, min: 30_000);
    private static readonly int EmptyBrokerExitMs = Env.Int("KEBAB_BROKER_EMPTY_EXIT_MS", 3000, min: 1000);

    private static readonly string BrokerKind = Environment.GetEnvironmentVariable("KEBAB_BROKER_KIND") ?? "terminal";

    /// <summary>Browser broker: handle to the Chrome process the launcher started
    /// (null until <see cref="RunBrowserAsync"/> launches it).</summary>
    private static ChromeLauncher.LaunchResult? _browserLaunch;

    /// <summary>Browser broker: the page to wait for before streaming starts, taken from
    /// <c>KEBAB_BROWSER_URL</c>.</summary>
    private static string? _browserInitialUrl;

    /// <summary>Browser broker: true when an HTTP/HTTPS upstream proxy is configured
    /// (KEBAB_COCKPIT_PROXY_*, written by dalnolor); false means the proxy env vars are absent (legacy/non-browser).</summary>
    private static readonly bool BrowserProxyEnabled = BrowserProxyEnv("ENABLED") == "1" && BrowserProxyEnv("HOST").Trim().Length > 0;

    /// <summary>Browser broker: upstream proxy protocol — http, https or socks5 (unauthenticated).
    /// Only consulted when <see cref="BrowserProxyEnabled"/> is true.</summary>
    private static readonly string BrowserProxyScheme = BrowserProxyEnv("SCHEME").Trim().ToLowerInvariant() is "https" or "socks5" ? BrowserProxyEnv("SCHEME").Trim().ToLowerInvariant() : "http";

    /// <summary>Browser broker: optional upstream proxy username (may be empty = no auth).</summary>
    private static readonly string BrowserProxyUsername = BrowserProxyEnv("USERNAME");

    /// <summary>Browser broker: optional upstream proxy password (may be empty = no auth).</summary>
    private static readonly string BrowserProxyPassword = BrowserProxyEnv("PASSWORD");

    /// <summary>Browser broker: root (non-session) CDP connection, used for the
    /// Target and Browser domains.</summary>
    private static CdpSession? _cdpRoot;

    /// <summary>Browser broker: persistent CDP session attached to the single active
    /// Kebab page target.</summary>
    private static CdpSession? _pageCdp;

    /// <summary>Browser broker: browser→cockpit frame channel.</summary>
    private static SharedFrameRing? _frameRing;

    /// <summary>Browser broker: guards <see cref="_lastJpegByTarget"/> only.</summary>
    private static readonly object _tabCacheLock = new();

    /// <summary>Browser broker: per-target last jpeg, replayed on a target's first
    /// forwarded screencast frame after a switch so it never sticks on a stale image.</summary>
    private static readonly Dictionary<string, byte[]> _lastJpegByTarget = new(StringComparer.Ordinal);

    /// <summary>Browser broker: targetId of the Kebab tab currently being switched to.
    /// Screencast frames from any other target are dropped at the frame-forwarder instead
    /// of overwriting the cockpit frame with a stale page. Empty until the first page
    /// target is attached.</summary>
    private static string _activeTargetId = "";

    private static string _activeCdpSessionId = "";

    /// <summary>Browser broker: outer CDP sessionId → targetId.</summary>
    private static readonly object _cdpSessionMapLock = new();
    private static readonly Dictionary<string, string> _targetByCdpSessionId = new(StringComparer.Ordinal);

    /// <summary>Browser broker: outer CDP sessionId → page-bound session.</summary>
    private static readonly Dictionary<string, CdpSession> _cdpBySessionId = new(StringComparer.Ordinal);

    /// <summary>UTC time of the last real Chrome screencastFrame for the ACTIVE page
    /// target — the "is CDP alive?" signal.</summary>
    private static DateTime? _lastScreencastFrameAt;

    /// <summary>CancellationToken for the active target's 1Hz backup capture loop.</summary>
    private static CancellationTokenSource? _pollingFallbackCts;
    /// <summary>
    /// Silence longer than this on the screencast lets the 1 Hz backup capture loop take over.
    /// </summary>
    private const int PollingSilenceThresholdMs = 350;
    private const int PollingIntervalMs = 1000;

    /// <summary>FNV-1a 64-bit hash of the last jpeg picked up, used to drop identical frames.</summary>
    private static ulong _lastFrameHash;
    /// <summary>UTC time of the last frame actually delivered through <c>WriteSharedFrame</c>.</summary>
    private static DateTime _lastFrameWriteAt = DateTime.MinValue;

    // Forced-capture trigger: _forceCaptureScheduled is a compare/exchange lease
    // (0→1 claim, worker clears in finally).
    private static long _forceCaptureScheduled;
    private static DateTime _lastForceCaptureAt = DateTime.MinValue;
    private static readonly object _forceCaptureLock = new();

    /// <summary>AIMD quality controller state: the last screencast quality the broker
    /// asked for, so a re-screencast at the same value is a no-op.</summary>
    private static int _aimdCurrentQuality = 70;
    private static DateTime _aimdLastReissueAt = DateTime.MinValue;
    /// <summary>
    /// A quality change smaller than this delta, or within the cooldown, does not re-issue the
    /// screencast.
    /// </summary>
    private const int QualityReissueDelta = 10;
    private static readonly TimeSpan QualityReissueCooldown = TimeSpan.FromSeconds(2);
    private const int DedupHeartbeatMs = 1000;

    /// <summary>Cockpit → broker input ring (<see cref="IpcChannels.CockpitInputRingName"/>),
    /// created by this process so the cockpit's dispatch loop only attaches to it.</summary>
    private const int CockpitInputRingCapacityBytes = 256 * 1024;
    private static SharedRingBuffer? _cockpitInputRing;
    private static CancellationTokenSource? _cockpitInputCts;

    /// <summary>CDP reply channel (<see cref="IpcChannels.CdpReplyRingName"/>) — the mechanism by which
    /// a managed cockpit/MCP caller learns the broker's answer to a command it tagged with a nonzero
    /// <c>SharedCommand.CorrelationId</c>.</summary>
    private const int CdpReplyRingCapacityBytes = CdpReplyRingProtocol.RingCapacityBytes;
    private static SharedRingBuffer? _cdpReplyRing;
    private static readonly object CdpReplyWriteLock = new();

    /// <summary>Finished temporary terminal end-states held until a fresh cockpit/recovery client
    /// can observe them.</summary>
    private static readonly ConcurrentDictionary<string, byte> ReliableTerminalFrames = new();

    /// <summary>UTC start of the current sustained empty-broker condition, or null
    /// while any session exists.</summary>
    private static DateTime? _emptySinceUtc;

    /// <summary>Assembly version, reported in the browser health snapshot.</summary>
    private static readonly string Version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    private static StreamWriter? LogFile;
    private static Timer? _heartbeatTimer;
    private static readonly TemporaryTerminalTiming TemporaryTiming = TemporaryTerminalTiming.FromEnvironment();
    private static readonly long TemporaryIdleWarnMs = TemporaryTiming.WarnMs;
    /// <summary>Idle reap deadline.</summary>
    private static readonly long TemporaryIdleReapMs = TemporaryTiming.ReapMs;

    /// <summary>Browser-cockpit pass-throughs keyed by targetId. Every live cockpit for a target
    /// has its own authenticated WebSocket peer.</summary>
    private static readonly ConcurrentDictionary<string, List<WsPeer>> WsPeers = new(StringComparer.Ordinal);

    // ── diagnostic counters ──
    // Observe-only: NEVER throttle/skip.
    private static int _frameWriteCount;
    private static int _frameDedupCount;
    private static int _frameWriteFailCount;
    private const int FrameWriteLogEvery = 100;
    private static DateTime _frameWriteWindowStart = DateTime.UtcNow;

    /// <summary>Pending screencast-frame ack: unset while idle, holds the latest frame while busy.</summary>
    private static PendingScreencastFrame? _pendingScreencastFrame;

    /// <summary>Process-lifetime worker lane for Chrome screencast acknowledgement,
    /// serialized and bounded to one pending newest frame.</summary>
    private static readonly SemaphoreSlim _screencastWork = new(0);
    private static CancellationTokenSource? _screencastWorkerCts;

    /// <summary>
    /// Win32 console control for the broker process window.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();

    [DllImport("kernel32.dll")]
    private static extern bool FreeConsole();

    [DllImport("kernel32.dll")]
    private static extern nint GetConsoleWindow();

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    private static JsonDocument ReadBrowserState()
    {
        // Shared read/write/delete access lets the cockpit rewrite or replace the state file while
        // the broker is reading it.
        using var stream = new FileStream(
            Path.Combine(DataDir, "cockpits-browser.json"),
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        return JsonDocument.Parse(stream);
    }

    private static int ReadTabLimit()
    {
        try
        {
            using var state = ReadBrowserState();
            if (state.RootElement.TryGetProperty("limits", out var limits))
                return Math.Clamp(limits.GetProperty("maxTabsPerBrowser").GetInt32(), 1, 100);
        }
        catch
        {
        }
        return 8;
    }

    private static void ReadBrowserDisplay()
    {
        using var state = ReadBrowserState();
        // Entries are matched on the last path segment of the cockpit user-data dir.
        var profileDirName = Path.GetFileName(Environment.GetEnvironmentVariable("KEBAB_COCKPIT_USER_DATA_DIR"));
        // If several entries match the profile, the last one wins; with no match the existing
        // defaults are kept and still validated.
        foreach (var entry in state.RootElement.GetProperty("entries").EnumerateArray())
        {
            if (entry.TryGetProperty("profileDirName", out var name) && name.GetString() == profileDirName
                && entry.TryGetProperty("display", out var display))
            {
                _browserDisplay = JsonSerializer.Deserialize<BrowserDisplaySettings>(display.GetRawText()) ?? new BrowserDisplaySettings();
            }
        }
        _browserDisplay.Validate();
    }

    private static async Task ApplyDisplay(CdpSession session, CancellationToken ct)
    {
        // Metrics go first; user-agent and touch-for-mouse failures below are only logged so that
        // one rejected override does not abort the rest of the replay.
        await session.SendAsync("Emulation.setDeviceMetricsOverride", _browserDisplay.Metrics(), ct);
        await session.SendAsync("Emulation.setTouchEmulationEnabled",
            new { enabled = _browserDisplay.Mobile, maxTouchPoints = _browserDisplay.Mobile ? 5 : 1 }, ct);
        try
        {
            await session.SendAsync("Emulation.setUserAgentOverride", BrowserUserAgentOverride(_browserDisplay.Mobile), ct);
        }
        catch (Exception ex)
        {
            Log("[browser-policy] user-agent override non-fatal: " + ex.Message);
        }
        try
        {
            await session.SendAsync("Emulation.setEmitTouchEventsForMouse",
                new { enabled = _browserDisplay.Mobile, configuration = _browserDisplay.Mobile ? "mobile" : "desktop" }, ct);
        }
        catch (Exception ex)
        {
            Log("[browser-policy] touch-for-mouse non-fatal: " + ex.Message);
        }
    }

    private static object ScreencastOptions(int quality) =>
        new
        {
            format = "jpeg",
            quality,
            maxWidth = ScreencastCap(_browserDisplay.Width),
            maxHeight = ScreencastCap(_browserDisplay.Height),
            everyNthFrame = BrowserChromeResourcePolicy.ScreencastEveryNthFrame,
        };

    /// <summary>
    /// Cap in device pixels, clamped to 240..1920. Example: 390 CSS px at DPR 3 gives 1170; 1280 at
    /// DPR 2 gives 2560, which is clamped to 1920. A scale below 1 counts as 1.
    /// </summary>
    private static int ScreencastCap(int cssPixels) =>
        (int)Math.Clamp(Math.Round(cssPixels * Math.Max(1d, _browserDisplay.DeviceScaleFactor)), 240d, 1920d);

    private static async Task<CdpSession> GetBrowserPageSession(string targetId, CancellationToken ct)
    {
        // Serializes attach so two concurrent callers for the same target cannot both attach and
        // register duplicate sessions.
        await BrowserSessionGate.WaitAsync(ct);
        try
        {
            if (DisplaySessions.TryGetValue(targetId, out var existing))
                return existing;
            // flatten=true keeps the child session on the root connection, addressed by sessionId
            // through ForSession.
            var attached = await _cdpRoot!.SendAsync("Target.attachToTarget", new { targetId, flatten = true }, ct);
            var sessionId = attached!["sessionId"]!.GetValue<string>();
            var session = _cdpRoot.ForSession(sessionId, targetId);
            TrackBrowserCdpSession(sessionId, targetId, session);
            DisplaySessions[targetId] = session;
            return session;
        }
        finally
        {
            BrowserSessionGate.Release();
        }
    }

    private static async Task ApplyDisplayToTarget(string targetId, CancellationToken ct)
    {
        var session = await GetBrowserPageSession(targetId, ct);
        await session.SendAsync("Page.enable", null, ct);
        // Evaluates document.readyState after Page.enable, before the display overrides are
        // applied.
        await session.SendAsync("Runtime.evaluate", new { expression = "document.readyState", returnByValue = true }, ct);
        await ApplyDisplay(session, ct);
    }

    private static async Task<JsonNode> DispatchBrowserCommand(CdpSession session, string method, object? parameters)
    {
        if (method == "Page.captureScreenshot")
            return await CaptureBrowserScreenshot(session, parameters, CancellationToken.None);

        if (method == "Kebab.setQuality")
        {
            var quality = JsonSerializer.SerializeToNode(parameters)?["quality"]?.GetValue<int>();
            SetScreencastQuality(quality ?? _aimdCurrentQuality);
            return new JsonObject { ["ok"] = true, ["quality"] = _aimdCurrentQuality };
        }

        // Only tab creation and display changes take the policy gate; every other method goes
        // straight to the page session without serialization.
        if (method != "Target.createTarget" && method != "Kebab.setDisplay")
            return await session.SendAsync(method, parameters, CancellationToken.None);

        // Caps the wait for the policy gate at 30 s so a stuck replay or capture cannot block this
        // command indefinitely.
        using var gate = new CancellationTokenSource(BrowserPolicyTimeout);
        await BrowserPolicyGate.WaitAsync(gate.Token);
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var targets = await _cdpRoot!.SendAsync("Target.getTargets", null, cts.Token);
            var pages = targets!["targetInfos"]!.AsArray()
                .Where(t => t?["type"]?.GetValue<string>() == "page")
                .ToArray();

            if (method == "Target.createTarget")
            {
                // Here the new tab does not exist yet, so the check is >=: with a limit of 8 and 8
                // open pages, creation is refused.
                if (pages.Length >= ReadTabLimit())
                    throw new InvalidOperationException("tab_limit_reached");
                return await _cdpRoot.SendAsync(method, parameters, cts.Token);
            }

            var display = JsonSerializer.Deserialize<BrowserDisplaySettings>(JsonSerializer.Serialize(parameters)) ?? new BrowserDisplaySettings();
            display.Validate();
            // The stored settings are replaced only after Validate succeeds, so a bad request
            // leaves the previous display in force.
            _browserDisplay = display.Copy();
            foreach (var page in pages)
                await ApplyDisplayToTarget(page!["targetId"]!.GetValue<string>(), cts.Token);

            if (_pageCdp != null)
            {
                await ApplyDisplay(_pageCdp, cts.Token);
                try
                {
                    // The screencast is stopped and restarted so Chrome picks up the new
                    // maxWidth/maxHeight from ScreencastOptions.
                    await _pageCdp.SendAsync("Page.stopScreencast", new { }, cts.Token);
                    await _pageCdp.SendAsync("Page.startScreencast", ScreencastOptions(_aimdCurrentQuality), cts.Token);
                    Log($"[browser-policy] display {_browserDisplay.Width}×{_browserDisplay.Height}@{_browserDisplay.DeviceScaleFactor}x mobile={_browserDisplay.Mobile}; screencast re-issued");
                }
                catch (Exception ex)
                {
                    Log("[browser-policy] screencast re-issue non-fatal: " + ex.Message);
                }
            }
            return new JsonObject { ["ok"] = true };
        }
        finally
        {
            BrowserPolicyGate.Release();
        }
    }

    private static async Task<JsonObject> ScreenshotParameters(CdpSession session, object? parameters, CancellationToken ct)
    {
        var result = JsonSerializer.SerializeToNode(parameters) as JsonObject ?? new JsonObject();
        // An explicit clip, or fromSurface=false, is passed through unchanged; otherwise a clip is
        // built so the capture matches the emulated display size.
        if (result["clip"] != null || result["fromSurface"]?.GetValue<bool>() == false)
            return result;

        var metrics = await session.SendAsync("Page.getLayoutMetrics", null, ct);
        var beyondViewport = result["captureBeyondViewport"]?.GetValue<bool>() ?? false;
        var viewport = metrics!["cssVisualViewport"];
        // Pinch-zoom scale applies only to viewport captures; full-page captures use scale 1. A
        // zero or negative scale from Chrome falls back to 1 to avoid dividing by zero.
        var scale = beyondViewport ? 1d : viewport?["scale"]?.GetValue<double>() ?? 1d;
        if (scale <= 0d)
            scale = 1d;

        result["clip"] = new JsonObject
        {
            ["x"] = beyondViewport ? 0d : viewport?["pageX"]?.GetValue<double>() ?? 0d,
            ["y"] = beyondViewport ? 0d : viewport?["pageY"]?.GetValue<double>() ?? 0d,
            ["width"] = beyondViewport ? metrics["cssContentSize"]!["width"]!.GetValue<double>() : _browserDisplay.Width / scale,
            ["height"] = beyondViewport ? metrics["cssContentSize"]!["height"]!.GetValue<double>() : _browserDisplay.Height / scale,
            ["scale"] = scale,
        };
        return result;
    }

    private static async Task<JsonNode> CaptureBrowserFrame(CdpSession session, CancellationToken ct) =>
        await CaptureBrowserScreenshot(session,
            new { format = "jpeg", quality = _aimdCurrentQuality, fromSurface = true, captureBeyondViewport = false }, ct);

    private static async Task<JsonNode> CaptureBrowserScreenshot(CdpSession session, object? parameters, CancellationToken ct)
    {
        using var guard = CancellationTokenSource.CreateLinkedTokenSource(ct);
        guard.CancelAfter(BrowserPolicyTimeout);
        await BrowserPolicyGate.WaitAsync(guard.Token);
        try
        {
            var screenshotParameters = await ScreenshotParameters(session, parameters, guard.Token);
            return await session.SendAsync("Page.captureScreenshot", screenshotParameters, guard.Token);
        }
        finally
        {
            BrowserPolicyGate.Release();
        }
    }

    private static void RegisterBrowserPolicy()
    {
        try
        {
            ReadBrowserDisplay();
        }
        catch (Exception ex)
        {
            Log("[browser-policy] display defaults: " + ex.Message);
        }

        // Targets created before _browserPolicyReady is set, and non-page targets, are ignored
        // here.
        _cdpRoot!.On("Target.targetCreated", (_, payload) =>
        {
            if (!_browserPolicyReady || payload?["targetInfo"]?["type"]?.GetValue<string>() != "page")
                return;
            var id = payload["targetInfo"]!["targetId"]!.GetValue<string>();
            _ = Task.Run(async () =>
            {
                // Takes the same gate as Kebab.setDisplay and screenshots, so a new tab's display
                // replay cannot interleave with a display change or a capture.
                await BrowserPolicyGate.WaitAsync();
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    var targets = await _cdpRoot.SendAsync("Target.getTargets", null, cts.Token);
                    var count = targets!["targetInfos"]!.AsArray()
                        .Count(t => t?["type"]?.GetValue<string>() == "page");
                    // Chrome has already opened the tab when this event fires, so the count
                    // includes the new page: with a limit of 8, the ninth page gives count 9 and
                    // gets closed.
                    if (count > ReadTabLimit())
                    {
                        await _cdpRoot.SendAsync("Target.closeTarget", new { targetId = id }, cts.Token);
                        Log($"[browser-policy] tab_limit_reached: closed excess page {id}, count={count}");
                        return;
                    }
                    await ApplyDisplayToTarget(id, cts.Token);
                }
                catch (Exception ex)
                {
                    Log("[browser-policy] target: " + ex.Message);
                }
                finally
                {
                    BrowserPolicyGate.Release();
                }
            });
        });
    }

    private static async Task CloseBrowserGracefully()
    {
        if (_browserLaunch?.Process == null || _browserLaunch.Process.HasExited)
            return;

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            await _cdpRoot!.SendAsync("Browser.close", null, cts.Token);
        }
        catch when (_browserLaunch.Process.HasExited)
        {
        }
        // Waits for the process to exit, up to the same 15 s token as the close command.
        await _browserLaunch.Process.WaitForExitAsync(cts.Token);
        Log("[browser-policy] Chrome closed gracefully; profile retained");
    }

    private static void MarkPageAttached()
    {
        // Clearing to default is what the health snapshot reads as "not stuck".
        _pageStuckSinceUtc = default;
        _lastRebindError = "";
        _lastRebindAtUtc = DateTime.UtcNow;
    }

    private static void MarkPageLost(string reason)
    {
        // Keeps the first failure time across repeated losses so stuckMs measures the whole
        // outage, not the time since the latest error.
        if (_pageStuckSinceUtc == default)
            _pageStuckSinceUtc = DateTime.UtcNow;
        _lastRebindError = reason ?? "";
        _lastRebindAtUtc = DateTime.UtcNow;
    }

    private static void ForgetPageSession(string targetId)
    {
        if (string.IsNullOrEmpty(targetId))
            return;
        DisplaySessions.TryRemove(targetId, out _);
        lock (_cdpSessionMapLock)
        {
            var staleSessionIds = _targetByCdpSessionId
                .Where(kv => string.Equals(kv.Value, targetId, StringComparison.Ordinal))
                .Select(kv => kv.Key)
                .ToArray();
            foreach (var sessionId in staleSessionIds)
            {
                _targetByCdpSessionId.Remove(sessionId);
                _cdpBySessionId.Remove(sessionId);
            }
        }
    }

    private static string[] LivePageTargets(CancellationToken ct)
    {
        if (_cdpRoot == null)
            return Array.Empty<string>();

        // Blocks synchronously on the root connection, so callers rely on the token they pass in
        // to bound how long this can hang.
        if (_cdpRoot.SendAsync("Target.getTargets", null, ct).GetAwaiter().GetResult() is not JsonObject result
            || !result.TryGetPropertyValue("targetInfos", out var infos)
            || infos is not JsonArray targetInfos)
            return Array.Empty<string>();

        return targetInfos.OfType<JsonObject>()
            .Where(t => t.TryGetPropertyValue("type", out var type) && type?.GetValue<string>() == "page")
            .Select(t => t.TryGetPropertyValue("targetId", out var id) ? id?.GetValue<string>() ?? "" : "")
            .Where(id => !string.IsNullOrEmpty(id))
            .ToArray();
    }

    internal static JsonObject BrowserHealthSnapshot()
    {
        var pageAttached = _pageCdp != null;
        var liveTargets = Array.Empty<string>();
        var rootProbeError = "";
        try
        {
            // The 3 s probe timeout keeps the health snapshot responsive; a timeout or other error
            // is reported as rootResponsive=false instead of being thrown.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            liveTargets = LivePageTargets(cts.Token);
        }
        catch (Exception ex)
        {
            rootProbeError = ex.Message;
        }

        var chromeAlive = false;
        try
        {
            // Guarded because HasExited can throw on a process object in an unusable state.
            chromeAlive = _browserLaunch?.Process != null && !_browserLaunch.Process.HasExited;
        }
        catch
        {
        }

        var stuckSince = _pageStuckSinceUtc;
        return new JsonObject
        {
            ["ok"] = true,
            ["brokerVersion"] = Version,
            ["pageAttached"] = pageAttached,
            ["activeTargetId"] = _activeTargetId ?? "",
            ["activeSessionId"] = _activeCdpSessionId ?? "",
            ["pageTargetCount"] = liveTargets.Length,
            ["activeTargetLive"] = !string.IsNullOrEmpty(_activeTargetId) && liveTargets.Contains(_activeTargetId, StringComparer.Ordinal),
            ["rootResponsive"] = string.IsNullOrEmpty(rootProbeError),
            ["rootProbeError"] = rootProbeError,
            ["chromeAlive"] = chromeAlive,
            ["stuckSinceUtc"] = stuckSince == default ? "" : stuckSince.ToString("O"),
            ["stuckMs"] = stuckSince == default ? 0L : (long)(DateTime.UtcNow - stuckSince).TotalMilliseconds,
            ["lastRebindError"] = _lastRebindError ?? "",
            ["lastRebindAtUtc"] = _lastRebindAtUtc == default ? "" : _lastRebindAtUtc.ToString("O"),
            ["recoveryAttempts"] = Interlocked.Read(ref _pageRecoveryAttempts),
            ["recoveriesSucceeded"] = Interlocked.Read(ref _pageRecoveriesSucceeded),
        };
    }

    internal static bool ForcePageRebind(string targetId, string reason)
    {
        var target = targetId ?? "";
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var liveTargets = LivePageTargets(cts.Token);
            if (liveTargets.Length == 0)
            {
                MarkPageLost("no page target");
                Log("[broker] page recovery (" + reason + "): no page target to attach");
                return false;
            }
            if (!string.IsNullOrEmpty(target) && !liveTargets.Contains(target, StringComparer.Ordinal))
                target = "";
            // Fallback order: the requested target if it is still live, then the current active
            // target if live, then the first live page.
            if (string.IsNullOrEmpty(target) && liveTargets.Contains(_activeTargetId ?? "", StringComparer.Ordinal))
                target = _activeTargetId;
            if (string.IsNullOrEmpty(target))
                target = liveTargets[0];
        }
        catch (Exception ex)
        {
            MarkPageLost(ex.Message);
            Log("[broker] page recovery (" + reason + ") target probe failed: " + ex.Message);
            return false;
        }

        Interlocked.Increment(ref _pageRecoveryAttempts);
        Log("[broker] page recovery (" + reason + ") -> " + target);
        // Drop cached sessions for the target before rebinding so the rebind attaches a fresh
        // session instead of reusing the dead one.
        ForgetPageSession(target);
        RebindScreencast(target);
        // Success is judged only by whether a page session exists after the rebind; the attempt
        // counter has already been bumped either way.
        var recovered = _pageCdp != null;
        if (recovered)
            Interlocked.Increment(ref _pageRecoveriesSucceeded);
        return recovered;
    }

    private static bool PageBindingIsBroken(CancellationToken ct)
    {
        if (_pageCdp == null)
            return true;
        if (string.IsNullOrEmpty(_activeTargetId))
            return true;
        var liveTargets = LivePageTargets(ct);
        // No live page at all is not counted as a broken binding, because there is nothing to
        // rebind to; only an active target missing from a non-empty list counts.
        if (liveTargets.Length == 0)
            return false;
        return !liveTargets.Contains(_activeTargetId, StringComparer.Ordinal);
    }

    internal static void NotePageDispatchFailure(string method, string error)
    {
        if (string.IsNullOrEmpty(error))
            return;

        // Only these CDP error texts mean the page session or its target is gone; any other
        // failure is treated as an ordinary command error and triggers no re-attach.
        var sessionGone =
            error.IndexOf("Session with given id not found", StringComparison.OrdinalIgnoreCase) >= 0
            || error.IndexOf("No target with given id", StringComparison.OrdinalIgnoreCase) >= 0
            || error.IndexOf("Target closed", StringComparison.OrdinalIgnoreCase) >= 0
            || error.IndexOf("Inspected target navigated or closed", StringComparison.OrdinalIgnoreCase) >= 0;
        if (!sessionGone)
            return;

        lock (_autoRecoveryLock)
        {
            // Rate-limits auto-recovery to one attempt per 1.5 s: a burst of failed commands
            // against a dead session would otherwise queue a rebind for each failure.
            if ((DateTime.UtcNow - _lastAutoRecoveryAt).TotalMilliseconds < 1500d)
                return;
            _lastAutoRecoveryAt = DateTime.UtcNow;
        }

        MarkPageLost(method + ": " + error);
        Log($"[broker] page session looks dead after {method} ({error}) — re-attaching");
        _ = Task.Run(() =>
        {
            try
            {
                ForcePageRebind("", "dispatch failure");
            }
            catch (Exception ex)
            {
                Log("[broker] recovery after dispatch failure failed: " + ex.Message);
            }
        });
    }
}
