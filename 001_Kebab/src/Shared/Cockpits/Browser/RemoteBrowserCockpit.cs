/*
 * Implements a browser cockpit whose browser runs on another server: each operation becomes an
 * HTTP call under {RemoteUrl}/api/core/cockpit-browser/{RemoteCockpitId}, with a bearer token read
 * from the provider on every request. Most calls go through CallJsonAsync; on a non-success status
 * it records a remote_<status> code in the shared info, persists it and throws. CallVoidAsync then
 * runs an optional callback that updates and persists the local info only after the remote call
 * succeeded. RemoteBrowserFrameProducer turns repeated screenshots of the cockpit into a frame
 * stream.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Kebab.Shared.Streaming;

namespace Kebab.Shared.Cockpits.Browser;

public sealed class RemoteBrowserCockpit : IBrowserCockpit, System.IAsyncDisposable
{
    private readonly BrowserCockpitInfo _info;
    private readonly Action<BrowserCockpitInfo> _persistInfo;
    private readonly string _remoteUrl;
    private readonly string _remoteCockpitId;
    private readonly Func<string> _tokenProvider;
    private readonly HttpClient _http;
    private readonly RemoteBrowserFrameProducer _frameProducer;

    public string Id => _info.Id;
    public BrowserCockpitMode Mode => BrowserCockpitMode.Remote;
    public IRawFrameProducer FrameProducer => _frameProducer;

    public RemoteBrowserCockpit(BrowserCockpitInfo info, Func<string> tokenProvider, Action<BrowserCockpitInfo> persistInfo, HttpClient? httpOverride = null)
    {
        _info = info ?? throw new ArgumentNullException(nameof(info));
        if (string.IsNullOrWhiteSpace(info.RemoteUrl)) throw new ArgumentException("info.RemoteUrl required", nameof(info));
        if (string.IsNullOrWhiteSpace(info.RemoteCockpitId)) throw new ArgumentException("info.RemoteCockpitId required", nameof(info));
        _persistInfo = persistInfo ?? ((BrowserCockpitInfo _) => { });
        _remoteUrl = info.RemoteUrl.TrimEnd('/');
        _remoteCockpitId = info.RemoteCockpitId;
        _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        _http = httpOverride ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _frameProducer = new RemoteBrowserFrameProducer(info.Id, this);
    }

    /// <summary>
    /// Returns a fresh object so callers cannot change the live info. Display is copied, with
    /// defaults when it is null, and Mode is always reported as "remote" whatever value is stored.
    /// </summary>
    public BrowserCockpitInfo GetInfo()
    {
        return new BrowserCockpitInfo
        {
            Id = _info.Id,
            Name = _info.Name,
            Display = (_info.Display ?? new BrowserDisplaySettings()).Copy(),
            Mode = "remote",
            CreatedAt = _info.CreatedAt,
            UpdatedAt = _info.UpdatedAt,
            RemoteUrl = _info.RemoteUrl,
            RemoteCockpitId = _info.RemoteCockpitId,
            RemoteTokenLabel = _info.RemoteTokenLabel,
            IsRunning = _info.IsRunning,
            CurrentUrl = _info.CurrentUrl,
            CurrentTitle = _info.CurrentTitle,
            LastErrorCode = _info.LastErrorCode,
            HumanInputLocked = _info.HumanInputLocked,
            UseBroker = _info.UseBroker,
            BrokerPid = _info.BrokerPid,
        };
    }

    /// <summary>
    /// On success, marks the cockpit running, clears the last error and stamps UpdatedAt in
    /// round-trip ("O") format before persisting. If the remote call fails, the callback does not
    /// run.
    /// </summary>
    public Task StartAsync(CancellationToken ct) =>
        CallVoidAsync(HttpMethod.Post, "/" + _remoteCockpitId + "/start", null, ct, () =>
        {
            _info.IsRunning = true;
            _info.LastErrorCode = "";
            _info.UpdatedAt = DateTime.UtcNow.ToString("O");
            _persistInfo(_info);
        });

    public Task StopAsync(CancellationToken ct) =>
        CallVoidAsync(HttpMethod.Post, "/" + _remoteCockpitId + "/stop", null, ct, () =>
        {
            _info.IsRunning = false;
            _info.UpdatedAt = DateTime.UtcNow.ToString("O");
            _persistInfo(_info);
        });

    /// <summary>
    /// An empty or unparseable body, or an object without a "tabs" array, gives an empty list.
    /// Non-object entries are skipped and missing fields default to "" or false, but a field of the
    /// wrong JSON type makes GetValue throw.
    /// </summary>
    public async Task<IReadOnlyList<TabSummary>> ListTabsAsync(CancellationToken ct)
    {
        JsonNode? root = await CallJsonAsync(HttpMethod.Get, "/" + _remoteCockpitId + "/tabs", null, ct).ConfigureAwait(false);
        JsonArray? arr = root?["tabs"] as JsonArray;
        if (arr == null) return Array.Empty<TabSummary>();
        var result = new List<TabSummary>();
        foreach (JsonNode? node in arr)
        {
            if (node is not JsonObject o) continue;
            result.Add(new TabSummary
            {
                Id = o["id"]?.GetValue<string>() ?? "",
                Title = o["title"]?.GetValue<string>() ?? "",
                Url = o["url"]?.GetValue<string>() ?? "",
                IsActive = o["isActive"]?.GetValue<bool>() ?? false,
            });
        }
        return result;
    }

    public async Task<TabSummary> NewTabAsync(string url, CancellationToken ct)
    {
        // A null url opens about:blank. If the response has no "tab" object, the result is a
        // summary with empty fields rather than an error.
        JsonNode? root = await CallJsonAsync(HttpMethod.Post, "/" + _remoteCockpitId + "/tabs/new", new JsonObject { ["url"] = url ?? "about:blank" }, ct).ConfigureAwait(false);
        JsonObject? o = root?["tab"] as JsonObject;
        return new TabSummary
        {
            Id = o?["id"]?.GetValue<string>() ?? "",
            Title = o?["title"]?.GetValue<string>() ?? "",
            Url = o?["url"]?.GetValue<string>() ?? "",
            IsActive = o?["isActive"]?.GetValue<bool>() ?? false,
        };
    }

    /// <summary>
    /// The tab id is escaped so that characters such as / or ? stay inside one path segment.
    /// </summary>
    public Task SelectTabAsync(string tabId, CancellationToken ct) =>
        CallVoidAsync(HttpMethod.Post, "/" + _remoteCockpitId + "/tabs/" + Uri.EscapeDataString(tabId) + "/select", null, ct);

    public Task CloseTabAsync(string tabId, CancellationToken ct) =>
        CallVoidAsync(HttpMethod.Post, "/" + _remoteCockpitId + "/tabs/" + Uri.EscapeDataString(tabId) + "/close", null, ct);

    /// <summary>
    /// A null url is sent and stored as an empty string. CurrentUrl changes only after the server
    /// accepts the call.
    /// </summary>
    public Task NavigateAsync(string url, CancellationToken ct) =>
        CallVoidAsync(
            HttpMethod.Post,
            "/" + _remoteCockpitId + "/navigate",
            new JsonObject { ["url"] = url ?? "" },
            ct,
            onSuccess: () =>
            {
                _info.CurrentUrl = url ?? "";
                _info.UpdatedAt = DateTime.UtcNow.ToString("O");
                _persistInfo(_info);
            });

    public async Task<string> EvaluateAsync(string script, CancellationToken ct)
    {
        // The value is re-serialized: a string result hi comes back as "hi" with its quotes, and
        // the number 3 comes back as 3. A missing value or an empty body gives null.
        JsonNode? root = await CallJsonAsync(HttpMethod.Post, "/" + _remoteCockpitId + "/evaluate", new JsonObject { ["script"] = script ?? "" }, ct).ConfigureAwait(false);
        // 値は JSON 文字列のまま返す。
        return root?["value"]?.ToJsonString() ?? null;
    }

    public Task DispatchMouseAsync(MouseCommand cmd, CancellationToken ct) =>
        CallVoidAsync(HttpMethod.Post, "/" + _remoteCockpitId + "/mouse",
            System.Text.Json.JsonSerializer.SerializeToNode(cmd, KebabJson.Options), ct);

    public Task DispatchKeyAsync(KeyCommand cmd, CancellationToken ct) =>
        CallVoidAsync(HttpMethod.Post, "/" + _remoteCockpitId + "/key",
            System.Text.Json.JsonSerializer.SerializeToNode(cmd, KebabJson.Options), ct);

    /// <summary>
    /// Builds its own request because the response body is raw image bytes, not JSON. A failure
    /// here throws without touching LastErrorCode. The reported format comes from the requested
    /// options (png when unset, lower-cased), not from the response.
    /// </summary>
    public async Task<ScreenshotResult> CaptureScreenshotAsync(ScreenshotOptions opts, CancellationToken ct)
    {
        string url = _remoteUrl + "/api/core/cockpit-browser/" + _remoteCockpitId + "/screenshot";
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Content = new StringContent(
            System.Text.Json.JsonSerializer.Serialize(opts ?? new ScreenshotOptions(), KebabJson.Options),
            Encoding.UTF8, "application/json");
        AttachAuth(req);
        using var rsp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!rsp.IsSuccessStatusCode)
        {
            throw new RemoteBrowserException(BuildSafeError(rsp));
        }
        byte[] bytes = await rsp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        string format = (opts?.Format ?? "png").ToLowerInvariant();
        return new ScreenshotResult
        {
            Format = format,
            CapturedAt = DateTime.UtcNow.ToString("O"),
            Bytes = bytes,
        };
    }

    // ---- helper ---------------------------------------------------------

    private async Task<JsonNode?> CallJsonAsync(HttpMethod method, string suffix, JsonNode? body, CancellationToken ct)
    {
        string url = _remoteUrl + "/api/core/cockpit-browser" + suffix;
        using var req = new HttpRequestMessage(method, url);
        if (body != null) req.Content = new StringContent(body.ToJsonString(KebabJson.Options), Encoding.UTF8, "application/json");
        AttachAuth(req);
        using var rsp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        string text = await rsp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!rsp.IsSuccessStatusCode)
        {
            // For example, a 404 is recorded as remote_404 before the exception is thrown.
            _info.LastErrorCode = "remote_" + ((int)rsp.StatusCode);
            _persistInfo(_info);
            throw new RemoteBrowserException(BuildSafeError(rsp, text));
        }
        // An empty or unparseable body returns null, so callers see the same result as for a
        // response that lacks the expected field.
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonNode.Parse(text); }
        catch { return null; }
    }

    private async Task CallVoidAsync(HttpMethod method, string suffix, JsonNode? body, CancellationToken ct, Action? onSuccess = null)
    {
        await CallJsonAsync(method, suffix, body, ct).ConfigureAwait(false);
        onSuccess?.Invoke();
    }

    /// <summary>
    /// The token is read per request, so a changed token is used on the next call. A null or empty
    /// token throws before anything is sent.
    /// </summary>
    private void AttachAuth(HttpRequestMessage req)
    {
        string? token = _tokenProvider();
        if (string.IsNullOrEmpty(token)) throw new RemoteBrowserException("remote_token_missing");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// The message carries only the status code and reason phrase, for example "remote_call_failed
    /// status=502 reason=Bad Gateway"; the response body passed in is not included.
    /// </summary>
    private static string BuildSafeError(HttpResponseMessage rsp, string? body = null)
    {
        return "remote_call_failed status=" + ((int)rsp.StatusCode) + " reason=" + (rsp.ReasonPhrase ?? "");
    }

    public async ValueTask DisposeAsync()
    {
        try { _http?.Dispose(); } catch { }
        await ValueTask.CompletedTask;
    }
}

public sealed class RemoteBrowserException : Exception
{
    public RemoteBrowserException(string message) : base(message) { }
}

// ---- IRawFrameProducer for remote --------------------------------------

internal sealed class RemoteBrowserFrameProducer : IRawFrameProducer
{
    private readonly RemoteBrowserCockpit _parent;
    /// <summary>
    /// Both counters are updated with Interlocked, and _seq numbers frames from 1.
    /// </summary>
    private long _seq;
    private long _totalFrames;
    private DateTime? _lastFrameAt;

    public string SourceId { get; }

    public RemoteBrowserFrameProducer(string sourceId, RemoteBrowserCockpit parent)
    {
        SourceId = sourceId;
        _parent = parent;
    }

    /// <summary>
    /// A "raw" codec request maps to PNG and any other codec to JPEG, with quality 80 when none is
    /// given. The counters move only after a successful capture. Width and Height report the
    /// requested maxima, or 0 when unset. Every frame is marked as a key frame because each one is
    /// a full screenshot.
    /// </summary>
    public async Task<RawFrame?> CaptureOnceAsync(FrameRequest req, CancellationToken ct)
    {
        var shot = await _parent.CaptureScreenshotAsync(new ScreenshotOptions
        {
            Format = req.PreferredCodec == "raw" ? "png" : "jpeg",
            Quality = req.Quality > 0 ? req.Quality : 80,
            MaxWidth = req.MaxWidth,
            MaxHeight = req.MaxHeight,
        }, ct).ConfigureAwait(false);
        Interlocked.Increment(ref _totalFrames);
        _lastFrameAt = DateTime.UtcNow;
        return new RawFrame
        {
            Seq = Interlocked.Increment(ref _seq),
            CapturedAt = DateTime.UtcNow.ToString("O"),
            Width = req.MaxWidth ?? 0,
            Height = req.MaxHeight ?? 0,
            Codec = shot.Format,
            IsKeyFrame = true,
            Payload = shot.Bytes,
        };
    }

    public async IAsyncEnumerable<RawFrame> ReadFramesAsync(FrameRequest req, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Fps is clamped to 1..30; for example, 0 gives a 1000 ms interval and 60 gives about 33.3
        // ms. The wait comes after each capture, so the real rate is lower by the capture time.
        int fps = Math.Max(1, Math.Min(30, req.Fps));
        TimeSpan interval = TimeSpan.FromMilliseconds(1000.0 / fps);
        bool closed = false;
        while (!ct.IsCancellationRequested && !closed)
        {
            RawFrame? frame = null;
            // Cancellation ends the stream. Any other capture failure is dropped, and capture is
            // tried again after the next interval.
            try { frame = await CaptureOnceAsync(req, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { closed = true; continue; }
            catch { /* 個別失敗で継続 */ }
            if (frame != null) yield return frame;
            try { await Task.Delay(interval, ct).ConfigureAwait(false); }
            catch { closed = true; continue; }
        }
    }

    /// <summary>
    /// LastFrameAgeMs is -1 until a frame has been captured. Fps, byte rate and dropped frames are
    /// always reported as 0.
    /// </summary>
    public FrameSourceMetrics GetMetrics()
    {
        return new FrameSourceMetrics
        {
            TotalFrames = Interlocked.Read(ref _totalFrames),
            LastFrameAgeMs = _lastFrameAt.HasValue ? (DateTime.UtcNow - _lastFrameAt.Value).TotalMilliseconds : -1,
            Fps = 0,
            EncodedBytesPerSec = 0,
            DroppedFrames = 0,
        };
    }

    /// <summary>
    /// Nothing to do, since every captured frame is already a key frame.
    /// </summary>
    public void RequestKeyFrame() { }
}
