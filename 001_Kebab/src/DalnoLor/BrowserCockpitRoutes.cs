/*
 * Runs browser cockpits: it starts and stops a separate broker process per local cockpit, keeps
 * the cockpit registry's state in a JSON file, and answers the control routes for each cockpit.
 * Init connects the registry's static hooks to this class's launch, liveness, error, lookup and
 * stop functions and builds the registry over the state file. Init must therefore run first; until
 * then TryHandle declines every request. A broker's pid is found in the in-memory map first and in
 * its sidecar file second, and its readiness or failure is read from a status file keyed by that
 * pid. TryHandle checks the route and its method, and Handle runs it on the registry or on the
 * live cockpit, with exceptions mapped to status codes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Kebab.Shared;
using Kebab.Shared.Cockpits.Browser;
using Kebab.Shared.Ipc;
using Kebab.Shared.Protocol;
using static Kebab.DalnoLor.KebabHttp;

namespace Kebab.DalnoLor;

/// <summary>
/// Hosts the browser cockpit registry: its state file, the kebab_broker processes it starts
/// (KEBAB_BROKER_KIND=browser, one per local cockpit) and the control routes under
/// /api/core/cockpit-browser/{id}/ that RemoteBrowserCockpit calls on a peer. The proxy
/// sub-route belongs to <see cref="CockpitProxySettings"/>.
/// </summary>
public static class BrowserCockpitRoutes
{
    /// <summary>
    /// Compared case-insensitively in TryHandle, so "/API/Core/Cockpit-Browser/..." is also
    /// claimed.
    /// </summary>
    private const string Prefix = "/api/core/cockpit-browser/";
    /// <summary>
    /// Case-insensitive property names are used both for the state file and for request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions StateOptions = new() { WriteIndented = true };
    /// <summary>
    /// Serializes state reads and writes within this process.
    /// </summary>
    private static readonly object StateFileLock = new();
    /// <summary>
    /// Cockpit id to the pid of the broker this process started. An entry is added before readiness
    /// is known and removed on a failed start or a stop.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> BrokerPids = new(StringComparer.Ordinal);
    private static string _dataDir = "";
    private static string _statePath = "";

    internal static BrowserCockpitRegistry? Registry { get; private set; }

    internal static void Init(string dataDir)
    {
        _dataDir = dataDir;
        _statePath = Path.Combine(dataDir, "cockpits-browser.json");
        // The registry calls back through these static hooks, so a second Init replaces them for
        // every registry.
        BrowserCockpitRegistry.SpawnBrokerForCockpit = SpawnBrokerAsync;
        BrowserCockpitRegistry.IsBrokerPidAlive = (_, pid) => BrokerAlive(pid);
        BrowserCockpitRegistry.GetBrokerRuntimeError = (_, pid) => BrokerRuntimeError(pid);
        BrowserCockpitRegistry.FindBrokerPidForCockpit = FindBrokerPid;
        BrowserCockpitRegistry.StopBrokerForCockpit = StopBroker;
        Registry = new BrowserCockpitRegistry(ReadState, WriteState);
        CockpitProxySettings.RestartBrowserCockpit = Restart;
    }

    // ── state file ──

    private static BrowserCockpitState ReadState()
    {
        lock (StateFileLock)
        {
            // A missing file or a JSON null both give an empty state, so the first run needs no
            // file.
            if (!File.Exists(_statePath)) return new BrowserCockpitState();
            return JsonSerializer.Deserialize<BrowserCockpitState>(File.ReadAllText(_statePath), ReadOptions) ?? new BrowserCockpitState();
        }
    }

    private static void WriteState(BrowserCockpitState state)
    {
        lock (StateFileLock)
        {
            // The state is written to a temp file and moved over the old one, so a reader never
            // sees a half-written state.
            var tmp = _statePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state, StateOptions));
            File.Move(tmp, _statePath, true);
        }
    }

    // ── broker processes ──

    private static string SidecarPath(string cockpitId) => Path.Combine(_dataDir, "browser-brokers", cockpitId + ".json");

    /// <summary>
    /// Starts kebab_broker (beside dalnolor) for one cockpit and waits until its Chrome page is
    /// bound. Returns the broker pid, Chrome's DevTools WebSocket URL and the broker's stop.
    /// </summary>
    private static async Task<(int pid, string devToolsWsUrl, Action killBroker)> SpawnBrokerAsync(
        string cockpitId, string name, string profileDirName, string startUrl, int width, int height, CancellationToken ct)
    {
        // The broker executable is looked for beside dalnolor's own binary, with ".exe" added on
        // Windows.
        var exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? BrokerLaunch.ProcessName + ".exe" : BrokerLaunch.ProcessName);
        if (!File.Exists(exe))
            throw new InvalidOperationException("broker_not_found: " + exe);
        // A broker left from an earlier dalnolor still holds the profile; Chrome allows one per profile.
        if (FindBrokerPid(cockpitId) > 0)
            StopBroker(cockpitId);

        var sidecar = SidecarPath(cockpitId);
        Directory.CreateDirectory(Path.GetDirectoryName(sidecar)!);
        // The old sidecar is removed before launch so that FindBrokerPid and StopBroker cannot
        // read a previous broker's pid, port or token.
        try { File.Delete(sidecar); } catch { }
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = AppContext.BaseDirectory };
        var env = psi.Environment;
        // Clears the port variable inherited from dalnolor's environment before the
        // broker-specific values are set.
        env.Remove(BrokerLaunch.PortEnv);
        env[BrokerLaunch.KindEnv] = "browser";
        // Each broker gets a fresh 32-character lowercase hex token. StopBroker later sends the
        // token it reads back from the sidecar.
        env[BrokerLaunch.TokenEnv] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        env[BrokerLaunch.SidecarEnv] = sidecar;
        env[BrokerLaunch.DataDirEnv] = _dataDir;
        env["KEBAB_COCKPIT_USER_DATA_DIR"] = Path.Combine(_dataDir, "browser-profiles", profileDirName);
        env["KEBAB_BROWSER_URL"] = startUrl;
        var chromePath = Registry?.Get(cockpitId)?.ChromeExecutablePath;
        // A blank Chrome path removes the variable, so an inherited value cannot pick the
        // executable.
        if (string.IsNullOrWhiteSpace(chromePath)) env.Remove("KEBAB_CHROME_PATH");
        else env["KEBAB_CHROME_PATH"] = chromePath;
        // The proxy settings are applied last and can therefore override the values set above.
        CockpitProxySettings.ApplyEnvironment(cockpitId, env!);

        // Disposing the Process object only releases its handle; the broker keeps running.
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("broker_start_failed");
        var pid = process.Id;
        // The pid is recorded before readiness, so FindBrokerPid and StopBroker can already reach
        // a broker that is still starting.
        BrokerPids[cockpitId] = pid;
        var statusPath = IpcChannels.BrowserStatusPath(pid);
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            // The status file is polled every 100 ms. "ready" wins. Any state other than empty or
            // "starting" fails, with the reported error or the state name itself. Then an exit,
            // the 60 s deadline and cancellation are checked in that order, so a broker reporting
            // {"state":"failed"} without an error fails with "failed".
            var status = ReadStatus(pid);
            var state = status?["state"]?.GetValue<string>() ?? "";
            if (state == "ready")
                return (pid, status!["devToolsWsUrl"]?.GetValue<string>() ?? "", () => StopBroker(cockpitId));
            string? failure = null;
            if (state.Length > 0 && state != "starting")
                failure = status!["error"]?.GetValue<string>() is { Length: > 0 } error ? error : state;
            else if (process.HasExited)
                failure = "broker exited with code " + process.ExitCode;
            else if (DateTime.UtcNow > deadline)
                failure = "broker not ready within 60 s";
            else if (ct.IsCancellationRequested)
                failure = "start cancelled";
            if (failure != null)
            {
                // On failure the whole process tree is killed and the status file and pid entry
                // are dropped before the throw, which TryHandle maps to 409.
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
                try { File.Delete(statusPath); } catch { }
                BrokerPids.TryRemove(cockpitId, out _);
                throw new InvalidOperationException("chrome_devtools_unreachable: " + failure);
            }
            // The delay ignores ct, so a cancellation is noticed on the next pass rather than
            // interrupting the wait.
            await Task.Delay(100, CancellationToken.None).ConfigureAwait(false);
        }
    }

    private static JsonObject? ReadStatus(int pid)
    {
        try
        {
            var path = IpcChannels.BrowserStatusPath(pid);
            // Gives null when the file is missing or its JSON is not an object. Only IO and JSON
            // errors are caught.
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    private static bool BrokerAlive(int pid)
    {
        if (pid <= 0) return false;
        try
        {
            using var process = Process.GetProcessById(pid);
            // The process-name check keeps a reused pid held by some other program from counting
            // as a live broker.
            return !process.HasExited && BrokerDescriptor.IsBrokerProcessName(process.ProcessName);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The Chrome failure the broker reported; "" while it runs normally.</summary>
    private static string BrokerRuntimeError(int pid)
    {
        var state = ReadStatus(pid)?["state"]?.GetValue<string>() ?? "";
        // Only the DevTools-unreachable state is reported; every other state, and a missing file,
        // give "".
        return state == "chrome_devtools_unreachable" ? state : "";
    }

    /// <summary>The broker this dalnolor started for the cockpit, else the one its sidecar names.</summary>
    private static int FindBrokerPid(string cockpitId)
    {
        // The pid in the map counts only while its process is still a live broker. Otherwise the
        // sidecar's pid is tried, and 0 means none was found.
        if (BrokerPids.TryGetValue(cockpitId, out var pid) && BrokerAlive(pid))
            return pid;
        var sidecar = ReadSidecar(cockpitId);
        var sidecarPid = sidecar?["pid"]?.GetValue<int>() ?? 0;
        return BrokerAlive(sidecarPid) ? sidecarPid : 0;
    }

    private static JsonObject? ReadSidecar(string cockpitId)
    {
        try
        {
            var path = SidecarPath(cockpitId);
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Asks the broker to close Chrome (POST /api/browser/close, which keeps the profile) and
    /// kills what is left after 20 s.
    /// </summary>
    private static bool StopBroker(string cockpitId)
    {
        // The pid is looked up before the map entry is removed, because the lookup reads that
        // entry.
        var pid = FindBrokerPid(cockpitId);
        BrokerPids.TryRemove(cockpitId, out _);
        if (pid <= 0) return false;
        try
        {
            using var process = Process.GetProcessById(pid);
            var sidecar = ReadSidecar(cockpitId);
            var port = sidecar?["port"]?.GetValue<int>() ?? 0;
            // With a port in the sidecar, the broker is first asked to close Chrome, with a 20 s
            // timeout and any failure ignored. It then gets 5 s to exit. Without a port the wait
            // is zero, so the process tree is killed at once.
            if (port > 0)
            {
                try
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                    using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/api/browser/close");
                    request.Headers.Add("X-Kebab-Token", sidecar?["token"]?.GetValue<string>() ?? "");
                    http.Send(request).Dispose();
                }
                catch
                {
                }
            }
            if (!process.WaitForExit(TimeSpan.FromSeconds(port > 0 ? 5 : 0)))
                process.Kill(entireProcessTree: true);
            // Gives the kill up to 5 s to take effect before the status file is removed.
            process.WaitForExit(TimeSpan.FromSeconds(5));
        }
        catch
        {
        }
        // Still returns true if the kill threw, because a broker was found to stop.
        try { File.Delete(IpcChannels.BrowserStatusPath(pid)); } catch { }
        return true;
    }

    /// <summary>Restarts a running local cockpit so its broker picks up new proxy settings; 1 when restarted.</summary>
    private static int Restart(string cockpitId)
    {
        var info = Registry?.Get(cockpitId);
        // Only a running local cockpit is restarted; any other cockpit gives 0 and is left alone.
        if (info == null || info.Mode != "local" || !info.IsRunning)
            return 0;
        // Blocks the caller while the cockpit is stopped and started again, which may include a
        // full broker launch.
        Registry!.StopLiveAndForgetAsync(info.Id, CancellationToken.None).GetAwaiter().GetResult();
        Registry.GetOrStartAsync(info.Id, CancellationToken.None, allowBrokerDiedRestart: true).GetAwaiter().GetResult();
        return 1;
    }

    // ── routes ──

    /// <summary>
    /// start, stop, tabs, tabs/new, tabs/{tab}/select|close, navigate, evaluate, mouse, key and
    /// screenshot of /api/core/cockpit-browser/{id}/. Other paths are left to later handlers.
    /// </summary>
    public static bool TryHandle(HTTPCtx ctx)
    {
        var path = ctx.Request.LocalPath ?? "";
        if (Registry == null || !path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            return false;
        // Segments are unescaped after the split, so an escaped slash stays inside one segment.
        // "/api/core/cockpit-browser/c1/tabs/T9/close" gives parts [c1, tabs, T9, close], route
        // "tabs/{tab}/close" and tab "T9".
        var parts = path.Substring(Prefix.Length).Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString).ToArray();
        if (parts.Length < 2)
            return false;
        var id = parts[0];
        var route = parts.Length == 4 && parts[1] == "tabs" ? "tabs/{tab}/" + parts[3] : string.Join('/', parts.Skip(1));
        // An unknown route yields null and is left to later handlers, such as the proxy sub-route.
        var expectedMethod = route switch
        {
            "tabs" => "GET",
            "start" or "stop" or "tabs/new" or "tabs/{tab}/select" or "tabs/{tab}/close" or "navigate"
                or "evaluate" or "mouse" or "key" or "screenshot" => "POST",
            _ => null,
        };
        if (expectedMethod == null)
            return false;
        if (!string.Equals(ctx.Request.Method, expectedMethod, StringComparison.OrdinalIgnoreCase))
        {
            Reply(ctx, 405, new { ok = false, error = "method_not_allowed", allow = new[] { expectedMethod } });
            return true;
        }

        // The catch order sets the status: unknown id 404, bad JSON or argument 400, remote
        // browser 502, timeout 504, InvalidOperationException 409 (a stopped cockpit or a failed
        // broker start) and anything else 500.
        try
        {
            Handle(ctx, id, route, parts.Length == 4 ? parts[2] : "").GetAwaiter().GetResult();
        }
        catch (KeyNotFoundException)
        {
            Reply(ctx, 404, new { ok = false, error = "browser_cockpit_not_found", cockpitId = id });
        }
        catch (JsonException ex)
        {
            Reply(ctx, 400, new { ok = false, error = "invalid_json", detail = ex.Message });
        }
        catch (ArgumentException ex)
        {
            Reply(ctx, 400, new { ok = false, error = "invalid_request", detail = ex.Message });
        }
        catch (RemoteBrowserException ex)
        {
            Reply(ctx, 502, new { ok = false, error = ex.Message });
        }
        catch (TimeoutException ex)
        {
            Reply(ctx, 504, new { ok = false, error = "browser_timeout", detail = ex.Message });
        }
        catch (InvalidOperationException ex)
        {
            Reply(ctx, 409, new { ok = false, error = ex.Message });
        }
        catch (Exception ex)
        {
            Reply(ctx, 500, new { ok = false, error = "browser_cockpit_failed", detail = ex.Message });
        }
        return true;
    }

    private static async Task Handle(HTTPCtx ctx, string id, string route, string tabId)
    {
        var registry = Registry!;
        // The request-abort token is passed to every registry and cockpit call.
        var ct = ctx.Underlying.RequestAborted;
        switch (route)
        {
            // Start and stop act on the registry and need no running cockpit; the routes below
            // them require one.
            case "start":
            {
                var cockpit = await registry.GetOrStartAsync(id, ct, allowBrokerDiedRestart: true);
                Reply(ctx, 200, new { ok = true, cockpit = cockpit.GetInfo() });
                return;
            }
            case "stop":
            {
                // A null from the registry means the id is unknown, which TryHandle turns into
                // 404.
                var info = await registry.StopLiveAndForgetAsync(id, ct) ?? throw new KeyNotFoundException(id);
                Reply(ctx, 200, new { ok = true, cockpit = info });
                return;
            }
        }

        // The live check comes first, so an unknown or stopped cockpit fails before the body is
        // parsed.
        var live = Live(id);
        var body = ParseJson(ctx);
        switch (route)
        {
            case "tabs":
                Reply(ctx, 200, new { ok = true, tabs = await live.ListTabsAsync(ct) });
                break;
            case "tabs/new":
                // A missing or empty url opens "about:blank".
                Reply(ctx, 200, new { ok = true, tab = await live.NewTabAsync(JsonString(body, "url") is { Length: > 0 } url ? url : "about:blank", ct) });
                break;
            case "tabs/{tab}/select":
                await live.SelectTabAsync(tabId, ct);
                Reply(ctx, 200, new { ok = true, tabId });
                break;
            case "tabs/{tab}/close":
                await live.CloseTabAsync(tabId, ct);
                Reply(ctx, 200, new { ok = true, tabId });
                break;
            case "navigate":
                await live.NavigateAsync(JsonString(body, "url"), ct);
                Reply(ctx, 200, new { ok = true, url = JsonString(body, "url") });
                break;
            case "evaluate":
                Reply(ctx, 200, new { ok = true, value = await live.EvaluateAsync(JsonString(body, "script"), ct) });
                break;
            case "mouse":
                // ReadBody turns an empty body into a default command.
                await live.DispatchMouseAsync(ReadBody<MouseCommand>(ctx), ct);
                Reply(ctx, 200, new { ok = true });
                break;
            case "key":
                await live.DispatchKeyAsync(ReadBody<KeyCommand>(ctx), ct);
                Reply(ctx, 200, new { ok = true });
                break;
            case "screenshot":
            {
                var shot = await live.CaptureScreenshotAsync(ReadBody<ScreenshotOptions>(ctx), ct);
                // The format defaults to png. "jpeg" and "jpg" map to image/jpeg, and any other
                // format such as "webp" becomes image/webp.
                var format = (shot.Format ?? "png").ToLowerInvariant();
                Bytes(ctx.Response, 200, format is "jpeg" or "jpg" ? "image/jpeg" : "image/" + format, shot.Bytes);
                break;
            }
        }
    }

    /// <summary>The started cockpit; a known but stopped one is a conflict, not a start.</summary>
    private static IBrowserCockpit Live(string id)
    {
        // A running cockpit is returned. An unknown id throws KeyNotFoundException (404), and a
        // known but stopped one throws InvalidOperationException (409).
        if (Registry!.TryGetLive(id) is { } live)
            return live;
        if (Registry.Get(id) == null)
            throw new KeyNotFoundException(id);
        throw new InvalidOperationException("browser_cockpit_not_running");
    }

    private static T ReadBody<T>(HTTPCtx ctx) where T : new()
    {
        var text = ctx.Request.BodyText();
        // A blank body or a JSON null gives a new T with its default values.
        return string.IsNullOrWhiteSpace(text) ? new T() : JsonSerializer.Deserialize<T>(text, ReadOptions) ?? new T();
    }

    /// <summary>
    /// Replies are serialized with the shared KebabJson options, not with ReadOptions.
    /// </summary>
    private static void Reply(HTTPCtx ctx, int status, object payload) =>
        Bytes(ctx.Response, status, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(payload, KebabJson.Options));
}
