/*
 * Tests browser cockpits end to end through the program's cockpit-browser routes.
 * BrowserCockpitServer serves two small pages from an HttpListener on a free loopback port, writes
 * a cockpits-browser.json holding one local cockpit that opens them, and starts a DalnolorProgram
 * on that data dir. Every test builds its own server, so brokers and state files are not shared;
 * Start posts /start and returns the broker pid, and the routes built by Path_ then drive
 * navigation, screenshots, tabs, input and the proxy. Dispose stops the cockpit before disposing
 * the program and stopping the listener, and WaitFor polls a condition every 100 ms and fails the
 * test after 10 s.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Kebab.Shared.Cockpits.Browser;
using Kebab.Tests.Support;
using SkiaSharp;
using Xunit;

namespace Kebab.Tests.BrowserCockpits;

/// <summary>
/// A page on 127.0.0.1 and a dalnolor whose cockpits-browser.json holds one local cockpit that
/// opens it (800×600). Each test starts the cockpit it drives.
/// </summary>
public sealed class BrowserCockpitServer : IDisposable
{
    /// <summary>
    /// Written into the state file and used by every route that Path_ builds.
    /// </summary>
    public const string CockpitId = "br-local0001";
    /// <summary>
    /// Title of the default page, which tests compare with document.title.
    /// </summary>
    public const string Title = "Kebab cockpit page";

    private readonly HttpListener _pages = new();
    public string PageUrl { get; }
    public string DataDir { get; }
    public DalnolorProgram Server { get; }

    /// <summary>
    /// chromeExecutablePath is written into the entry as given, null by default; one test passes
    /// /bin/false so that the start fails.
    /// </summary>
    public BrowserCockpitServer(string? chromeExecutablePath = null)
    {
        var port = TestPaths.FreePort();
        PageUrl = $"http://127.0.0.1:{port}/";
        _pages.Prefixes.Add(PageUrl);
        _pages.Start();
        // Serves in the background until Dispose stops the listener.
        _ = Task.Run(ServePages);

        DataDir = TestPaths.NewTempDir("browser-cockpit-data");
        File.WriteAllText(Path.Combine(DataDir, "cockpits-browser.json"), JsonSerializer.Serialize(new
        {
            entries = new[]
            {
                new
                {
                    // createdAt uses the round-trip "O" format, and the 800×600 display at scale 1
                    // is why screenshots and frames are 800×600.
                    id = CockpitId, name = "Test browser", mode = "local", createdAt = DateTime.UtcNow.ToString("O"),
                    profileDirName = "profile-test", currentUrl = PageUrl, useBroker = true, chromeExecutablePath,
                    display = new { width = 800, height = 600, deviceScaleFactor = 1.0, mobile = false },
                },
            },
        }));
        Server = new DalnolorProgram(config: new() { ["dataDir"] = DataDir });
    }

    /// <summary>Red page with one text input at (100,100)-(400,140); /other is a second page.</summary>
    private async Task ServePages()
    {
        while (_pages.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is stopped, and that ends the loop.
            try { ctx = await _pages.GetContextAsync(); }
            catch { return; }
            // Only AbsolutePath is compared, so ?navigated and any other path except /other get
            // the red page.
            var html = ctx.Request.Url!.AbsolutePath == "/other"
                ? "<html><head><title>Other page</title></head><body>other</body></html>"
                : $"<html><head><title>{Title}</title></head><body style=\"margin:0;background:#ff0000\">" +
                  "<input id=\"box\" style=\"position:absolute;left:100px;top:100px;width:300px;height:40px\"></body></html>";
            var bytes = Encoding.UTF8.GetBytes(html);
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }
    }

    /// <summary>
    /// Builds a route for the single cockpit; for example Path_("/start") gives
    /// /api/core/cockpit-browser/br-local0001/start.
    /// </summary>
    public string Path_(string rest) => "/api/core/cockpit-browser/" + CockpitId + rest;

    /// <summary>
    /// Asserts success with the status code and body as the message, then parses the body; Clone
    /// lets the element outlive its document.
    /// </summary>
    public JsonElement Ok(HttpResponseMessage response)
    {
        var text = response.Content.ReadAsStringAsync().Result;
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// The start answer's cockpit.brokerPid identifies the broker process that later tests check.
    /// </summary>
    public int Start() => Ok(Server.Post(Path_("/start"))).GetProperty("cockpit").GetProperty("brokerPid").GetInt32();

    public string Evaluate(string script) =>
        Ok(Server.Post(Path_("/evaluate"), new { script })).GetProperty("value").GetString()!;

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has the pid, which counts as not
    /// alive.
    /// </summary>
    public static bool Alive(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch (ArgumentException) { return false; }
    }

    public void Dispose()
    {
        // A stopped broker takes its Chrome and its channel files in the temp folder along.
        try { Server.Post(Path_("/stop")).Dispose(); } catch { }
        Server.Dispose();
        _pages.Stop();
        try { Directory.Delete(DataDir, true); } catch { }
    }
}

public class BrowserCockpitTests
{
    [Fact]
    public void Local_cockpit_starts_a_broker_with_chromium_that_navigates_screenshots_and_evaluates()
    {
        using var env = new BrowserCockpitServer();
        var pid = env.Start();
        using (var broker = Process.GetProcessById(pid))
            Assert.Equal("kebab_broker", broker.ProcessName);

        env.Ok(env.Server.Post(env.Path_("/navigate"), new { url = env.PageUrl + "?navigated" }));
        // Waits until both the new query string and the complete ready state are seen.
        WaitFor(() => env.Evaluate("location.search + ' ' + document.readyState") == "?navigated complete");
        Assert.Equal(BrowserCockpitServer.Title, env.Evaluate("document.title"));

        var shot = env.Server.Post(env.Path_("/screenshot"), new { format = "png" });
        Assert.Equal("image/png", shot.Content.Headers.ContentType!.MediaType);
        using var image = SKBitmap.Decode(shot.Content.ReadAsByteArrayAsync().Result);
        Assert.Equal((800, 600), (image.Width, image.Height));
        // The point (600,500) lies outside the input box at (100,100)-(400,140), so it must show
        // the red background.
        Assert.Equal(new SKColor(255, 0, 0), image.GetPixel(600, 500));

        // The screencast reaches the broker's frame ring as the display-sized JPEG.
        using var frames = new BrokerBackedFrameProducer(BrowserCockpitServer.CockpitId, pid);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        Kebab.Shared.Streaming.RawFrame? frame = null;
        // Polls until a frame with a non-empty payload arrives or 10 s pass; without one, the
        // asserts below fail.
        while (DateTime.UtcNow < deadline && frame is not { Payload.Length: > 0 })
            frame = frames.CaptureOnceAsync(new Kebab.Shared.Streaming.FrameRequest(), CancellationToken.None).Result;
        Assert.Equal("jpeg", frame!.Codec);
        Assert.Equal((800, 600), (frame.Width, frame.Height));
    }

    [Fact]
    public void Tabs_are_opened_listed_selected_and_closed()
    {
        using var env = new BrowserCockpitServer();
        env.Start();
        // A freshly started cockpit has exactly one tab, and it is active.
        var first = Tabs(env).Single();
        Assert.True(first.GetProperty("isActive").GetBoolean());

        // Opening a tab makes it the active one.
        var created = env.Ok(env.Server.Post(env.Path_("/tabs/new"), new { url = env.PageUrl + "other" })).GetProperty("tab");
        var newId = created.GetProperty("id").GetString()!;
        var tabs = Tabs(env);
        Assert.Equal(2, tabs.Length);
        Assert.True(tabs.Single(t => t.GetProperty("id").GetString() == newId).GetProperty("isActive").GetBoolean());
        // Commands now go to the new tab's page.
        WaitFor(() => env.Evaluate("document.title") == "Other page");

        var firstId = first.GetProperty("id").GetString()!;
        // Selecting the first tab sends commands to its page again.
        env.Ok(env.Server.Post(env.Path_($"/tabs/{firstId}/select")));
        Assert.Equal(BrowserCockpitServer.Title, env.Evaluate("document.title"));

        env.Ok(env.Server.Post(env.Path_($"/tabs/{newId}/close")));
        // Closing takes effect later, so the test waits for the count to drop to one.
        WaitFor(() => Tabs(env).Length == 1);
        Assert.Equal(firstId, Tabs(env).Single().GetProperty("id").GetString());
    }

    [Fact]
    public void Mouse_click_and_keys_type_into_the_pages_input()
    {
        using var env = new BrowserCockpitServer();
        env.Start();
        WaitFor(() => env.Evaluate("document.readyState") == "complete");
        // (150,120) lies inside the input box, so the click gives it focus.
        env.Ok(env.Server.Post(env.Path_("/mouse"), new { kind = "click", button = "left", x = 150, y = 120 }));
        Assert.Equal("box", env.Evaluate("document.activeElement.id"));

        env.Ok(env.Server.Post(env.Path_("/key"), new { kind = "press", key = "a", code = "KeyA", text = "a" }));
        // A press with text only types both characters, and Backspace then removes the c, leaving
        // ab.
        env.Ok(env.Server.Post(env.Path_("/key"), new { kind = "press", text = "bc" }));
        env.Ok(env.Server.Post(env.Path_("/key"), new { kind = "press", key = "Backspace", code = "Backspace" }));
        Assert.Equal("ab", env.Evaluate("document.getElementById('box').value"));

        // A shifted key reaches the page as the key that was sent.
        env.Evaluate("window.keys = []; document.getElementById('box').addEventListener('keydown', e => keys.push(e.key)); ''");
        env.Ok(env.Server.Post(env.Path_("/key"), new { kind = "press", key = "A", code = "KeyA", text = "A" }));
        Assert.Equal("A", env.Evaluate("keys.join()"));
    }

    [Fact]
    public void Stop_ends_the_broker_and_a_proxy_change_with_restart_starts_a_new_one()
    {
        using var env = new BrowserCockpitServer();
        var pid = env.Start();

        // An upstream proxy that answers every request itself; <-loopback> sends 127.0.0.1 through it too.
        using var proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        var proxied = new System.Collections.Concurrent.ConcurrentQueue<string>();
        _ = Task.Run(() => ServeAsProxy(proxy, proxied));
        // With restartCockpit true, the old broker is gone and a new one is running, and its pid
        // is read from the state file.
        var restarted = env.Ok(env.Server.Post(env.Path_("/proxy"), new
        {
            enabled = true, host = "127.0.0.1", port = ((IPEndPoint)proxy.LocalEndpoint).Port, bypassList = "<-loopback>", restartCockpit = true,
        }));
        Assert.True(restarted.GetProperty("restartedBrowserCockpits").GetBoolean());
        Assert.False(BrowserCockpitServer.Alive(pid));
        var state = JsonDocument.Parse(File.ReadAllText(Path.Combine(env.DataDir, "cockpits-browser.json"))).RootElement;
        var newPid = state.GetProperty("entries")[0].GetProperty("brokerPid").GetInt32();
        Assert.NotEqual(pid, newPid);
        Assert.True(BrowserCockpitServer.Alive(newPid));
        env.Ok(env.Server.Post(env.Path_("/navigate"), new { url = env.PageUrl }));
        WaitFor(() => env.Evaluate("document.title") == "via proxy");
        // The proxy receives the request line with the absolute URL, which shows that the loopback
        // page went through it.
        Assert.Contains("GET " + env.PageUrl + " HTTP/1.1", proxied);

        var stopped = env.Ok(env.Server.Post(env.Path_("/stop"))).GetProperty("cockpit");
        Assert.False(stopped.GetProperty("isRunning").GetBoolean());
        WaitFor(() => !BrowserCockpitServer.Alive(newPid));
        // Once stopped, the cockpit refuses navigation with 409.
        Assert.Equal(HttpStatusCode.Conflict, env.Server.Post(env.Path_("/navigate"), new { url = env.PageUrl }).StatusCode);
    }

    [Fact]
    public void Remote_cockpit_entry_drives_the_local_one_through_the_routes()
    {
        using var env = new BrowserCockpitServer();
        // In-memory empty state and a save callback that does nothing, so the remote entry is
        // never written to disk.
        var registry = new BrowserCockpitRegistry(() => new BrowserCockpitState(), _ => { });
        // The remote entry points at this server's own URL and token and targets the local
        // cockpit, which it starts through the routes.
        var entry = registry.AddRemote(new AddRemoteRequest
        {
            Name = "peer", RemoteUrl = env.Server.Url(""), RemoteToken = env.Server.Token,
            RemoteCockpitId = BrowserCockpitServer.CockpitId,
        });
        var remote = registry.GetOrStartAsync(entry.Id, CancellationToken.None).Result;
        Assert.Equal(BrowserCockpitMode.Remote, remote.Mode);
        Assert.True(registry.Get(entry.Id)!.IsRunning);

        remote.NavigateAsync(env.PageUrl + "?remote", CancellationToken.None).Wait();
        // The remote EvaluateAsync returns JSON text, so string results arrive quoted, unlike
        // env.Evaluate.
        WaitFor(() => remote.EvaluateAsync("location.search + ' ' + document.readyState", CancellationToken.None).Result == "\"?remote complete\"");
        Assert.Equal("\"" + BrowserCockpitServer.Title + "\"", remote.EvaluateAsync("document.title", CancellationToken.None).Result);
        var tab = remote.ListTabsAsync(CancellationToken.None).Result.Single();
        Assert.True(tab.IsActive);
        Assert.Equal(env.PageUrl + "?remote", tab.Url);
        var shot = remote.CaptureScreenshotAsync(new ScreenshotOptions { Format = "jpeg", Quality = 60 }, CancellationToken.None).Result;
        using (var image = SKBitmap.Decode(shot.Bytes))
            Assert.Equal(800, image.Width);

        remote.StopAsync(CancellationToken.None).Wait();
        // Stopping the remote also stops the local cockpit it drives, so the tabs route then
        // answers 409.
        Assert.Equal(HttpStatusCode.Conflict, env.Server.Get(env.Path_("/tabs")).StatusCode);
    }

    [Fact]
    public void A_chrome_that_does_not_start_fails_the_start_and_leaves_no_broker()
    {
        using var env = new BrowserCockpitServer(chromeExecutablePath: "/bin/false");
        var start = env.Server.Post(env.Path_("/start"));
        Assert.Equal(HttpStatusCode.Conflict, start.StatusCode);
        // /bin/false exits with code 1 at once, and the start reports the unreachable DevTools
        // together with that exit code.
        Assert.StartsWith("chrome_devtools_unreachable: chrome exited with code 1", RunningProgram.Json(start).GetProperty("error").GetString());
        // No kebab_broker started from this server's home may be left running.
        Assert.Empty(Process.GetProcessesByName("kebab_broker").Where(p => p.MainModule?.FileName?.StartsWith(env.Server.Home) == true));
        Assert.Equal(HttpStatusCode.Conflict, env.Server.Get(env.Path_("/tabs")).StatusCode);
    }

    [Fact]
    public void Unknown_cockpits_and_stopped_cockpits_are_refused()
    {
        using var env = new BrowserCockpitServer();
        Assert.Equal(HttpStatusCode.NotFound, env.Server.Post("/api/core/cockpit-browser/br-missing/start").StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, env.Server.Get(env.Path_("/tabs")).StatusCode);
        // GET on the start route is answered with 405.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, env.Server.Get(env.Path_("/start")).StatusCode);

        // A state that cannot be read is not overwritten by the empty fallback.
        var written = false;
        // The loader throws, and the constructor must not call the save callback with a fallback
        // state.
        _ = new BrowserCockpitRegistry(() => throw new IOException("read failed"), _ => written = true);
        Assert.False(written);
    }

    private static async Task ServeAsProxy(TcpListener proxy, System.Collections.Concurrent.ConcurrentQueue<string> requestLines)
    {
        while (true)
        {
            // Each connection carries exactly one request and is closed when client is disposed.
            using var client = await proxy.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            requestLines.Enqueue(await reader.ReadLineAsync() ?? "");
            // Skips the headers up to the blank line, and also stops at the end of the stream.
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
            const string body = "<html><head><title>via proxy</title></head></html>";
            // Content-Length is body.Length, which equals the byte count because the body is
            // ASCII.
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
        }
    }

    private static JsonElement[] Tabs(BrowserCockpitServer env) =>
        env.Ok(env.Server.Get(env.Path_("/tabs"))).GetProperty("tabs").EnumerateArray().ToArray();

    private static void WaitFor(Func<bool> condition)
    {
        // The 10 s deadline is taken once, so a condition that keeps failing ends the test with
        // this message.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met within 10 s");
            Thread.Sleep(100);
        }
    }
}
