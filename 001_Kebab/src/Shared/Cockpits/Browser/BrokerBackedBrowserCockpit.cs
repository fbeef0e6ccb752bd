/*
 * Wraps an already-spawned broker process as a browser cockpit. Every browser operation is
 * forwarded as a named command through a CDP client built from the cockpit id and broker pid, and
 * a frame producer for the same pair supplies the streamed frames and tracks which tab target is
 * being viewed. StartAsync only sets a flag, and EnsureRunning gates most operations on that flag,
 * on not being disposed, on the broker process still existing and on no registry-reported runtime
 * error. Tab methods keep the producer's viewing target and Chrome's active target in step. Input
 * and display changes call RequestFreshFrameAfterAction to push a keyframe request and a one-off
 * screenshot, and the health and reboot methods merge process checks, client fault timestamps and
 * broker replies into JSON reports.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Kebab.Shared.Cockpits.Browser;

/// <summary>
/// Disposal releases the client and producer but leaves the broker running; only StopAsync invokes
/// the kill callback.
/// </summary>
public sealed class BrokerBackedBrowserCockpit : IBrowserCockpit, IAsyncDisposable
{
    /// <summary>
    /// Held by reference and updated in place by SetDisplayAsync and NavigateAsync; GetInfo builds
    /// a fresh snapshot from it on each call.
    /// </summary>
    private readonly BrowserCockpitInfo _info;
    private readonly int _brokerPid;
    private readonly string _devToolsWsUrl;
    private readonly CdpInputRingClient _cdpClient;
    private readonly BrokerBackedFrameProducer _frameProducer;
    /// <summary>
    /// Invoked only by StopAsync; a null callback is replaced with a no-op so StopAsync never fails
    /// on it.
    /// </summary>
    private readonly Action _killBroker;

    /// <summary>
    /// Set by StartAsync and cleared by StopAsync; while it is false, EnsureRunning rejects every
    /// guarded call.
    /// </summary>
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// Holds 0 or 1 and is swapped with Interlocked, so at most one follow-up screenshot task is
    /// pending at a time.
    /// </summary>
    private long _freshFrameScheduled;

    public string Id => _info.Id;
    public BrowserCockpitMode Mode => BrowserCockpitMode.Local;
    public Kebab.Shared.Streaming.IRawFrameProducer FrameProducer => _frameProducer;

    public BrokerBackedBrowserCockpit(
        BrowserCockpitInfo info,
        int brokerPid,
        Action killBroker,
        string devToolsWsUrl = "")
    {
        if (info is null) throw new ArgumentNullException(nameof(info));
        // A positive pid is required because BrokerProcessAlive treats zero or below as dead,
        // which would make every guarded call fail.
        if (brokerPid <= 0) throw new ArgumentException("brokerPid required");
        _info = info;
        _brokerPid = brokerPid;
        _devToolsWsUrl = devToolsWsUrl ?? "";
        _killBroker = killBroker ?? (() => { });
        // Both helpers are built from the same id and pid, so they address the same broker.
        _cdpClient = new CdpInputRingClient(info.Id, brokerPid);
        _frameProducer = new BrokerBackedFrameProducer(info.Id, brokerPid);
    }

    public BrowserCockpitInfo GetInfo()
    {
        // Liveness is probed on each call, so the snapshot reflects whether the process exists now
        // rather than at construction.
        var brokerAlive = BrokerProcessAlive(_brokerPid);
        // Runtime errors are only consulted after start; before StartAsync, IsRunning is false and
        // the stored LastErrorCode is reported unchanged.
        var runtimeError = _started ? RuntimeErrorCode(brokerAlive) : "";
        var hasRuntimeError = !string.IsNullOrEmpty(runtimeError);
        // Example: started, broker alive, registry reports a non-empty normalized code, then
        // IsRunning is false, LastErrorCode is that code and BrokerPid is still the real pid; if
        // the broker is gone, the code is broker_died and BrokerPid is 0. Display is copied so
        // callers cannot change the held settings.
        return new BrowserCockpitInfo
        {
            Id = _info.Id,
            Name = _info.Name,
            Display = (_info.Display ?? new BrowserDisplaySettings()).Copy(),
            Mode = _info.Mode,
            CreatedAt = _info.CreatedAt,
            UpdatedAt = _info.UpdatedAt,
            ProfileDirName = _info.ProfileDirName,
            ChromeExecutablePath = _info.ChromeExecutablePath,
            IsRunning = _started && brokerAlive && !hasRuntimeError,
            CurrentUrl = _info.CurrentUrl,
            CurrentTitle = _info.CurrentTitle,
            LastErrorCode = hasRuntimeError ? runtimeError : (_info.LastErrorCode ?? ""),
            HumanInputLocked = _info.HumanInputLocked,
            UseBroker = _info.UseBroker,
            BrokerPid = brokerAlive ? _brokerPid : 0,
        };
    }

    public Task StartAsync(CancellationToken ct)
    {
        // Broker was already spawned + READY-handshaken by the Manager. We
        // just own the CDP client and frame producer.
        _started = true;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct)
    {
        // The kill callback runs before the flag is cleared; StopAsync is not guarded by
        // EnsureRunning, so it can be called before start or more than once.
        _killBroker();
        _started = false;
        return Task.CompletedTask;
    }

    public async Task SetQualityAsync(int quality, CancellationToken ct)
    {
        // Not gated by EnsureRunning, so it is forwarded even before start or after the broker
        // died; any failure comes from the client.
        await _cdpClient.SendAsync("Kebab.setQuality", new { quality }, ct).ConfigureAwait(false);
    }

    public async Task SetDisplayAsync(BrowserDisplaySettings display, CancellationToken ct)
    {
        // Validation happens before anything is sent or stored.
        display.Validate();
        await _cdpClient.SendAsync("Kebab.setDisplay", display, ct).ConfigureAwait(false);
        // The stored copy is updated only after the send completes, so a failed send leaves the
        // previous settings in place.
        _info.Display = display.Copy();
        RequestFreshFrameAfterAction();
    }

    public async Task NavigateAsync(string url, CancellationToken ct)
    {
        EnsureRunning();
        // Blank or whitespace URLs become about:blank, and that same value is what gets recorded
        // afterwards.
        var nextUrl = string.IsNullOrWhiteSpace(url) ? "about:blank" : url;
        await _cdpClient.SendAsync("Page.navigate", new { url = nextUrl }, ct).ConfigureAwait(false);
        // State is recorded only after the navigate command returns; it records the requested URL,
        // not where the page finally landed.
        ApplyNavigationState(_info, nextUrl);
    }

    /// <summary>
    /// UpdatedAt is written as a round-trip ISO 8601 UTC string.
    /// </summary>
    private static void ApplyNavigationState(BrowserCockpitInfo info, string url)
    {
        if (info is null)
            return;
        info.CurrentUrl = string.IsNullOrWhiteSpace(url) ? "about:blank" : url;
        info.UpdatedAt = DateTime.UtcNow.ToString("O");
    }

    /// <summary>
    /// Lets tests exercise the state update without a running broker.
    /// </summary>
    internal static void InternalApplyNavigationStateForTest(BrowserCockpitInfo info, string url)
        => ApplyNavigationState(info, url);

    public async Task<string> EvaluateAsync(string script, CancellationToken ct)
    {
        EnsureRunning();
        // returnByValue and awaitPromise ask for the settled value serialized in the reply rather
        // than a remote object handle.
        var resp = await _cdpClient.SendAsync("Runtime.evaluate", new
        {
            expression = script ?? "",
            returnByValue = true,
            awaitPromise = true,
        }, ct).ConfigureAwait(false);

        // Try to unwrap .result.value on caller side; but preserve raw JSON.
        try
        {
            // Unwrapping examples: a result whose value is the string hi gives hi; a value of 5
            // gives 5; a result with no value gives that result object's JSON; no result property,
            // or unparsable text, gives the raw reply.
            using var doc = JsonDocument.Parse(resp);
            if (doc.RootElement.TryGetProperty("result", out var result))
            {
                if (result.TryGetProperty("value", out var value))
                    return value.ValueKind == JsonValueKind.String
                        ? value.GetString()!
                        : value.GetRawText();
                return result.GetRawText();
            }
        }
        catch { }
        return resp;
    }

    public async Task<JsonNode?> SendCdpAsync(string targetId, string method, JsonNode? @params, CancellationToken ct)
    {
        EnsureRunning();
        if (string.IsNullOrWhiteSpace(method))
            throw new ArgumentException("method_required", nameof(method));

        var resp = await _cdpClient.SendAsync(method, @params, ct).ConfigureAwait(false);
        // A blank reply maps to null instead of raising a parse error.
        if (string.IsNullOrWhiteSpace(resp))
            return null;
        return JsonNode.Parse(resp);
    }

    public async Task<(string List, string Inspector, string Browser)> GetDevToolsUrlsAsync(CancellationToken ct)
    {
        EnsureRunning();
        // Without a DevTools socket URL all three parts are empty; an unparsable one is returned
        // only as the browser URL.
        if (string.IsNullOrWhiteSpace(_devToolsWsUrl))
            return ("", "", "");
        if (!Uri.TryCreate(_devToolsWsUrl, UriKind.Absolute, out var wsUri))
            return ("", "", _devToolsWsUrl);
        var hostPort = wsUri.Authority;
        var listUrl = $"http://{hostPort}/json/list";
        // Prefers the tab currently being streamed; otherwise it lists tabs, which may itself
        // promote and activate the first page.
        string targetId = _frameProducer.GetViewingTarget();
        if (string.IsNullOrWhiteSpace(targetId))
        {
            try
            {
                var tabs = await ListTabsAsync(ct).ConfigureAwait(false);
                // Listing failures are swallowed so a result without an inspector URL is still
                // returned.
                targetId = tabs.FirstOrDefault(t => t.IsActive)?.Id ?? tabs.FirstOrDefault()?.Id ?? "";
            }
            catch { }
        }

        // The target id is escaped because it is embedded inside the ws query value.
        var inspectorUrl = string.IsNullOrWhiteSpace(targetId)
            ? ""
            : $"http://{hostPort}/devtools/inspector.html?ws={hostPort}/devtools/page/{Uri.EscapeDataString(targetId)}";
        return (listUrl, inspectorUrl, _devToolsWsUrl);
    }

    // Fresh captureScreenshot after an input event for immediate UI feedback.
    public void RequestFreshFrameAfterAction()
    {
        // The keyframe request is made even when stopped or disposed, and its errors are ignored.
        try { _frameProducer.RequestKeyFrame(); } catch { }

        if (_disposed || !_started)
            return;

        // If a capture is already pending, this call only contributes the keyframe request, so
        // bursts of input share one screenshot.
        if (Interlocked.Exchange(ref _freshFrameScheduled, 1) == 1)
            return;

        _ = Task.Run(async () =>
        {
            try
            {
                // The short delay gives the page time to paint the effect of the input before
                // capture.
                await Task.Delay(45).ConfigureAwait(false);
                // The capture has its own 2-second budget, independent of any caller token.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                var resp = await _cdpClient.SendAsync("Page.captureScreenshot", new
                {
                    format = "jpeg",
                    quality = 70,
                    captureBeyondViewport = false,
                    fromSurface = true,
                }, cts.Token).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(resp);
                var b64 = doc.RootElement.TryGetProperty("data", out var dnode) ? dnode.GetString() ?? "" : "";
                if (b64.Length == 0)
                    return;
                var bytes = Convert.FromBase64String(b64);
                // The frame is tagged with the target being viewed at injection time, which is
                // read after the capture completes.
                _frameProducer.InjectCapturedFrame(bytes, _frameProducer.GetViewingTarget());
            }
            catch
            {
                // captureScreenshot is best-effort; a keyframe request above is
                // the more reliable recovery path after blank/frozen frames.
            }
            finally
            {
                // Cleared in finally so a failed or empty capture does not block later requests.
                Interlocked.Exchange(ref _freshFrameScheduled, 0);
            }
        });
    }

    /// <summary>
    /// Values follow the CDP buttons bitmask, so left and right held together would be 3; unknown
    /// or null names give 0.
    /// </summary>
    private static int MouseButtonBit(string? button)
        => (button ?? "").ToLowerInvariant() switch
        {
            "left" => 1,
            "right" => 2,
            "middle" => 4,
            "back" => 8,
            "forward" => 16,
            _ => 0,
        };

    public async Task DispatchMouseAsync(MouseCommand cmd, CancellationToken ct)
    {
        EnsureRunning();
        if (cmd is null) throw new ArgumentNullException(nameof(cmd));
        // An explicit Buttons mask wins; only when it is zero is one derived, and only for
        // press-type kinds, so moves and releases keep 0.
        var buttons = cmd.Buttons;
        if (buttons == 0)
        {
            var k = (cmd.Kind ?? "").ToLowerInvariant();
            if (k == "press" || k == "down" || k == "click")
                buttons = MouseButtonBit(cmd.Button);
        }
        var kindLower = (cmd.Kind ?? "").ToLowerInvariant();
        // Unknown kinds fall back to a move rather than failing. Click is sent as a press here,
        // followed by a separate release below.
        var cdpKind = kindLower switch
        {
            "move" => "mouseMoved",
            "down" or "press" => "mousePressed",
            "release" or "up" => "mouseReleased",
            "click" => "mousePressed",
            "wheel" => "mouseWheel",
            _ => "mouseMoved",
        };
        // clickCount is clamped to at least 1, so a zero or negative count still produces a single
        // click.
        await _cdpClient.SendAsync("Input.dispatchMouseEvent", new
        {
            type = cdpKind,
            x = cmd.X,
            y = cmd.Y,
            button = cmd.Button,
            buttons,
            clickCount = Math.Max(1, cmd.ClickCount),
            deltaX = cmd.DeltaX,
            deltaY = cmd.DeltaY,
            modifiers = cmd.Modifiers,
        }, ct).ConfigureAwait(false);

        // The release carries buttons 0 because nothing stays held after it, and it sends no wheel
        // deltas.
        if (kindLower == "click")
        {
            await _cdpClient.SendAsync("Input.dispatchMouseEvent", new
            {
                type = "mouseReleased",
                x = cmd.X,
                y = cmd.Y,
                button = cmd.Button,
                buttons = 0,
                clickCount = Math.Max(1, cmd.ClickCount),
                modifiers = cmd.Modifiers,
            }, ct).ConfigureAwait(false);
        }
    }

    public async Task DispatchKeyAsync(KeyCommand cmd, CancellationToken ct)
    {
        EnsureRunning();
        if (cmd is null) throw new ArgumentNullException(nameof(cmd));

        // Broker implements `Kebab.dispatchKey` itself (Input.insertText for
        // press+non-empty-text; Input.dispatchKeyEvent for everything else —
        // UseKeypressForAllKeys makes Input.dispatchKeyEvent fire a real
        // keypress even for printable chars, which we need for canvas apps).
        await _cdpClient.SendAsync("Kebab.dispatchKey", new
        {
            kind = cmd.Kind ?? "press",
            key = cmd.Key ?? "",
            code = cmd.Code ?? "",
            text = cmd.Text ?? "",
            modifiers = cmd.Modifiers,
        }, ct).ConfigureAwait(false);
    }

    public async Task<ScreenshotResult> CaptureScreenshotAsync(ScreenshotOptions opts, CancellationToken ct)
    {
        EnsureRunning();
        // Null options are replaced with defaults; a null Format means png both in the request and
        // in the result.
        if (opts is null) opts = new ScreenshotOptions();
        var resp = await _cdpClient.SendAsync("Page.captureScreenshot", new
        {
            format = opts.Format ?? "png",
            quality = opts.Quality,
            captureBeyondViewport = opts.FullPage,
            fromSurface = true,
        }, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(resp);
        // Unlike the follow-up capture, a missing data property throws here instead of yielding an
        // empty result.
        var b64 = doc.RootElement.GetProperty("data").GetString() ?? "";
        var bytes = Convert.FromBase64String(b64);
        // Width and Height echo the requested maxima, or 0 when unset, rather than being measured
        // from the image.
        return new ScreenshotResult
        {
            Format = opts.Format ?? "png",
            Width = opts.MaxWidth ?? 0,
            Height = opts.MaxHeight ?? 0,
            CapturedAt = DateTime.UtcNow.ToString("O"),
            Bytes = bytes,
        };
    }

    public async Task<IReadOnlyList<TabSummary>> ListTabsAsync(CancellationToken ct)
    {
        EnsureRunning();
        // Target.getTargets takes no parameters, so null is sent.
        var resp = await _cdpClient.SendAsync("Target.getTargets", null, ct).ConfigureAwait(false);
        var list = new List<TabSummary>();
        // Mark the tab we're currently streaming as active. We also self-heal:
        // if the viewing target isn't in the page list at all (stale after a
        // close / restart), pick the first page target so there is always
        // one tab to show.
        var viewingTarget = _frameProducer.GetViewingTarget();
        try
        {
            using var doc = JsonDocument.Parse(resp);
            if (doc.RootElement.TryGetProperty("targetInfos", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var node in arr.EnumerateArray())
                {
                    var type = node.TryGetProperty("type", out var tNode) ? tNode.GetString() : "";
                    // Only page targets are kept; workers, iframes and other target types are
                    // skipped.
                    if (type != "page") continue;
                    var id = node.TryGetProperty("targetId", out var idNode) ? idNode.GetString() ?? "" : "";
                    var tab = new TabSummary
                    {
                        Id = id,
                        Title = node.TryGetProperty("title", out var titleNode) ? titleNode.GetString() ?? "" : "",
                        Url = node.TryGetProperty("url", out var urlNode) ? urlNode.GetString() ?? "" : "",
                        IsActive = !string.IsNullOrEmpty(viewingTarget)
                                   && string.Equals(id, viewingTarget, StringComparison.Ordinal),
                    };
                    list.Add(tab);
                }
            }

            // Self-heal: no active tab in the list → promote the first page
            // target (broker reattaches the capture stream to it).
            if (list.Count > 0 && !list.Any(t => t.IsActive))
            {
                // Promotion runs after the whole list is built, so it fires only when the viewing
                // target was empty or absent; an empty list leaves the viewing target untouched.
                list[0].IsActive = true;
                _frameProducer.SetViewingTarget(list[0].Id);
                // Activation is best-effort because the stream has already been moved.
                try { await _cdpClient.SendAsync("Target.activateTarget", new { targetId = list[0].Id }, ct).ConfigureAwait(false); }
                catch { }
            }
        }
        catch { }
        return list;
    }

    public async Task<TabSummary> NewTabAsync(string url, CancellationToken ct)
    {
        EnsureRunning();
        // A null URL opens about:blank; background false asks Chrome to open the tab in the
        // foreground.
        var resp = await _cdpClient.SendAsync("Target.createTarget", new
        {
            url = url ?? "about:blank",
            background = false,
        }, ct).ConfigureAwait(false);
        string targetId = "";
        try
        {
            using var doc = JsonDocument.Parse(resp);
            if (doc.RootElement.TryGetProperty("targetId", out var n))
                targetId = n.GetString() ?? "";
        }
        catch { }

        // Pivot the stream to the new tab so the user sees it immediately.
        if (!string.IsNullOrEmpty(targetId))
        {
            _frameProducer.SetViewingTarget(targetId);
            try { await _cdpClient.SendAsync("Target.activateTarget", new { targetId }, ct).ConfigureAwait(false); }
            catch { }
        }
        // The summary is built locally. Title is left unset, Id is empty when the reply had no
        // targetId, and IsActive is true in either case.
        return new TabSummary { Id = targetId, Url = url ?? "about:blank", IsActive = true };
    }

    public async Task SelectTabAsync(string tabId, CancellationToken ct)
    {
        EnsureRunning();
        if (string.IsNullOrEmpty(tabId))
            throw new ArgumentException("tabId required");
        // Move the capture stream FIRST so the first frame after the switch
        // is from the new tab (no stale flash). Then ask Chrome to activate
        // the target so it visibly takes focus.
        _frameProducer.SetViewingTarget(tabId);
        await _cdpClient.SendAsync("Target.activateTarget", new { targetId = tabId }, ct).ConfigureAwait(false);
    }

    public async Task CloseTabAsync(string tabId, CancellationToken ct)
    {
        EnsureRunning();
        if (string.IsNullOrEmpty(tabId))
            throw new ArgumentException("tabId required");
        // Checked before closing, because after the close the viewing target would name a tab that
        // is gone.
        var closingViewedTarget = string.Equals(tabId, _frameProducer.GetViewingTarget(), StringComparison.Ordinal);
        await _cdpClient.SendAsync("Target.closeTarget", new { targetId = tabId }, ct).ConfigureAwait(false);
        if (closingViewedTarget)
        {
            // The brief pause comes before relisting, so the self-heal in ListTabsAsync can move
            // the stream to a remaining page.
            try { await Task.Delay(90, ct).ConfigureAwait(false); }
            catch { }
            try { await ListTabsAsync(ct).ConfigureAwait(false); }
            catch { }
        }
    }

    public async Task<JsonObject> GetPageHealthAsync(CancellationToken ct)
    {
        // Built without EnsureRunning so it also reports on stopped, disposed or dead cockpits; ok
        // stays true on every path and stuck carries the verdict.
        var health = new JsonObject
        {
            ["ok"] = true,
            ["cockpitId"] = _info.Id,
            ["brokerPid"] = _brokerPid,
            ["brokerAlive"] = BrokerProcessAlive(_brokerPid),
        };
        health["hostPageFault"] = _cdpClient.LastPageFault ?? "";
        // Default timestamps mean the client never recorded the event, and they are reported as
        // empty strings.
        health["hostPageFaultAtUtc"] = _cdpClient.LastPageFaultUtc != default
            ? _cdpClient.LastPageFaultUtc.ToString("O")
            : "";
        health["hostLastPageOkUtc"] = _cdpClient.LastOkUtc != default
            ? _cdpClient.LastOkUtc.ToString("O")
            : "";
        // Reasons are chosen in order: disposed first, then not started, then broker died.
        if (!_started || _disposed || !BrokerProcessAlive(_brokerPid))
        {
            health["stuck"] = true;
            health["reason"] = _disposed ? "cockpit_disposed" : (!_started ? "not_started" : "broker_died");
            health["brokerHealthSupported"] = false;
            return health;
        }

        try
        {
            var resp = await _cdpClient.SendAsync("Kebab.browserHealth", null, ct).ConfigureAwait(false);
            if (JsonNode.Parse(resp) is JsonObject node)
            {
                // Broker fields are deep-cloned because a JsonNode can belong to only one parent.
                foreach (var pair in node)
                    health[pair.Key] = pair.Value?.DeepClone();
                health["brokerHealthSupported"] = true;
                // A missing pageAttached counts as not attached, while the other missing flags
                // count as healthy.
                var pageAttached = node["pageAttached"]?.GetValue<bool>() ?? false;
                var chromeAlive = node["chromeAlive"]?.GetValue<bool>() ?? true;
                var rootResponsive = node["rootResponsive"]?.GetValue<bool>() ?? true;
                var activeTargetLive = node["activeTargetLive"]?.GetValue<bool>() ?? true;
                // Example: pageAttached true with activeTargetLive false gives stuck with
                // page_target_gone; pageAttached false alone gives page_cdp_detached; chromeAlive
                // false outranks every other reason.
                var stuck = !pageAttached || !chromeAlive || !rootResponsive || !activeTargetLive;
                health["stuck"] = stuck;
                if (stuck)
                    health["reason"] = !chromeAlive
                        ? "chrome_died"
                        : (!rootResponsive ? "cdp_unresponsive" : (pageAttached ? "page_target_gone" : "page_cdp_detached"));
            }
        }
        catch (Exception ex)
        {
            // Compatibility path for brokers spawned before Kebab.browserHealth.
            health["brokerHealthSupported"] = false;
            // Stuck is inferred from the client's fault flag or from two known error texts in the
            // exception message.
            health["brokerHealthError"] = ex.Message;
            health["stuck"] = _cdpClient.PageFaulted
                || ex.Message.IndexOf("CDP not ready", StringComparison.OrdinalIgnoreCase) >= 0
                || ex.Message.IndexOf("Session with given id not found", StringComparison.OrdinalIgnoreCase) >= 0;
            health["reason"] = health["stuck"]!.GetValue<bool>() ? "page_cdp_detached_legacy_broker" : "broker_health_unsupported";
        }

        health["ok"] = true;
        return health;
    }

    public async Task<JsonObject> RebindPageAsync(string targetId, CancellationToken ct)
    {
        EnsureRunning();
        // A blank target id sends no arguments at all.
        object? args = string.IsNullOrWhiteSpace(targetId) ? null : new { targetId };
        var resp = await _cdpClient.SendAsync("Kebab.rebindPage", args, ct).ConfigureAwait(false);
        // A null or non-object reply is replaced with an object holding only ok set to true; text
        // that is not valid JSON still throws.
        return JsonNode.Parse(resp) as JsonObject ?? new JsonObject { ["ok"] = true };
    }

    /// <summary>
    /// The "human-friendly refresh": re-attach if the on-page CDP session can
    /// still be driven (so helper-API bindings survive), else close the dead
    /// tab and spawn a replacement on the same profile. The runtime profile
    /// directory is never deleted, so Chrome logins / cookies / localStorage
    /// carry over.
    /// </summary>
    public async Task<JsonObject> RebootTabAsync(string tabId, bool forceRecreate, CancellationToken ct)
    {
        EnsureRunning();
        var result = new JsonObject
        {
            ["ok"] = true,
            ["tabId"] = tabId ?? "",
            ["profilePreserved"] = true,
        };

        // The URL is needed for BOTH paths: soft rebind wants it to prove CDP
        // is alive, and replacement reopens the page the user was looking at.
        var url = "";
        try
        {
            // Listing may also move the stream through self-heal before the reboot goes on.
            var tabs = await ListTabsAsync(ct).ConfigureAwait(false);
            var current = tabs.FirstOrDefault(t => string.Equals(t.Id, tabId, StringComparison.Ordinal));
            url = current?.Url ?? "";
        }
        catch (Exception ex)
        {
            result["tabListError"] = ex.Message;
        }
        // Falls back to the cockpit's last recorded URL when the tab is not listed or the listing
        // failed.
        if (string.IsNullOrWhiteSpace(url))
            url = _info.CurrentUrl ?? "";
        result["url"] = url;

        var rebound = false;
        if (!forceRecreate)
        {
            try
            {
                var health = await RebindPageAsync(tabId, ct).ConfigureAwait(false);
                // The reply's rebound flag takes precedence; if it is absent pageAttached is used,
                // and if neither is present the tab counts as not rebound.
                rebound = health["rebound"]?.GetValue<bool>()
                    ?? health["pageAttached"]?.GetValue<bool>()
                    ?? false;
                result["health"] = health.DeepClone();
            }
            catch (Exception ex)
            {
                result["rebindError"] = ex.Message;
            }
            result["rebound"] = rebound;

            if (rebound)
            {
                // Reload live while the session is still routable so helper-API
                // bindings attach. If the reload fails, fall back to replacement;
                // the cockpit id and profile are preserved there.
                try
                {
                    // This is the only early return; every other outcome continues to replacement.
                    await _cdpClient.SendAsync("Page.reload", new { ignoreCache = false }, ct).ConfigureAwait(false);
                    result["reloaded"] = true;
                    RequestFreshFrameAfterAction();
                    return result;
                }
                catch (Exception ex)
                {
                    result["reloadError"] = ex.Message;
                    // fall through to replacement
                }
            }
        }

        // Replacement runs when forceRecreate is set, when rebinding threw or reported not
        // rebound, or when the reload threw.
        try
        {
            // When the reply carries an id, NewTabAsync moves the stream to the new tab first, so
            // CloseTabAsync sees it is not closing the viewed tab and skips its relist.
            var created = await NewTabAsync(string.IsNullOrWhiteSpace(url) ? "about:blank" : url, ct).ConfigureAwait(false);
            result["recreated"] = true;
            result["newTabId"] = created?.Id ?? "";

            if (!string.IsNullOrEmpty(tabId))
            {
                try
                {
                    await CloseTabAsync(tabId, ct).ConfigureAwait(false);
                    result["closedOldTab"] = true;
                }
                catch (Exception ex)
                {
                    result["closeOldTabError"] = ex.Message;
                }
            }

            RequestFreshFrameAfterAction();
        }
        catch (Exception ex)
        {
            // ok becomes false only when creating the new tab throws; a failed close of the old
            // tab is recorded but leaves ok true.
            result["ok"] = false;
            result["recreateError"] = ex.Message;
        }

        return result;
    }

    private void EnsureRunning()
    {
        // Checks run in order, so a cockpit that is both disposed and stopped reports
        // ObjectDisposedException.
        if (_disposed) throw new ObjectDisposedException(nameof(BrokerBackedBrowserCockpit));
        if (!_started) throw new InvalidOperationException("BrokerBackedBrowserCockpit.StartAsync must be called first");
        var runtimeError = RuntimeErrorCode(BrokerProcessAlive(_brokerPid));
        if (!string.IsNullOrEmpty(runtimeError))
            throw new InvalidOperationException(runtimeError);
    }

    private string RuntimeErrorCode(bool brokerAlive)
    {
        if (!brokerAlive)
            return "broker_died";
        // The registry hook is optional; with none installed, a live broker reports no error.
        var provider = BrowserCockpitRegistry.GetBrokerRuntimeError;
        if (provider is null)
            return "";
        // A provider that throws is treated as a dead broker.
        try { return BrowserCockpitRegistry.NormalizeRuntimeErrorCode(provider(_info.Id, _brokerPid)); }
        catch { return "broker_died"; }
    }

    private static bool BrokerProcessAlive(int pid)
    {
        if (pid <= 0) return false;
        // Any lookup failure, such as the pid no longer existing, counts as dead.
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch { return false; }
    }

    public ValueTask DisposeAsync()
    {
        // Repeat calls do nothing; _started is not cleared, but EnsureRunning checks _disposed
        // first.
        if (_disposed) return ValueTask.CompletedTask;
        _disposed = true;
        // Closing the CDP client closes the pipes which is how we ask the
        // broker to shut down cleanly; the broker is not killed here.
        try { _cdpClient?.Dispose(); } catch { }
        try { _frameProducer?.Dispose(); } catch { }
        return ValueTask.CompletedTask;
    }
}
