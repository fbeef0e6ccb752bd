/*
 * Tests terminals and their broker processes through both of dalnolor's HTTP ports. The Kebab port
 * is reached through the DalnolorProgram's own Get and Post, and the ASP.NET port through a plain
 * HttpClient. TerminalHost starts one program shared by every test in TerminalTests, so each test
 * makes and removes its own terminals. Besides the REST routes, the tests use the SignalR live
 * hub, the terminal WebSocket, the screen JPEG, the token checks and the Blazor page.
 * BrokerRediscoveryTests starts a separate program and kills it while its broker keeps running. It
 * then checks that a second program on the same home finds the terminal again.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Kebab.Tests.Support;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace Kebab.Tests.Terminals;

/// <summary>One dalnolor with the ASP.NET port on, shared by the terminal tests (they run one after another).</summary>
public sealed class TerminalHost : IDisposable
{
    /// <summary>
    /// Starts the program with its ASP.NET port on and passes brokerEmptyExitMs set to 1000 among
    /// its settings.
    /// </summary>
    public DalnolorProgram Dalnolor { get; } = DalnolorProgram.WithAspNet(new() { ["brokerEmptyExitMs"] = 1000 });
    public int AspNetPort => Dalnolor.AspNetPort;
    public HttpClient AspNet => Dalnolor.AspNet;

    public void Dispose() => Dalnolor.Dispose();
}

public sealed class TerminalTests : IClassFixture<TerminalHost>
{
    private readonly TerminalHost _host;
    private DalnolorProgram D => _host.Dalnolor;

    public TerminalTests(TerminalHost host) => _host = host;

    /// <summary>
    /// Requests to the ASP.NET port go through a plain HttpClient, so request bodies are serialized
    /// to JSON here.
    /// </summary>
    private static StringContent JsonBody(object body) => new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    private static JsonElement Json(HttpResponseMessage res) => RunningProgram.Ok(res);

    /// <summary>
    /// Starts bash with --noprofile --norc so that no startup files change its output, on an 80 by
    /// 24 screen. Returns the new terminal's id.
    /// </summary>
    private string CreateOnKebabPort(string name) =>
        Json(D.Post("/api/terminal/create", new { name, command = new[] { "bash", "--noprofile", "--norc" }, cols = 80, rows = 24 }))
            .GetProperty("id").GetString()!;

    /// <summary>
    /// The last 200 output lines, joined into one string.
    /// </summary>
    private string OutputText(string id) =>
        string.Join("\n", Json(D.Get($"/api/terminal/{id}/output?n=200")).GetProperty("lines").EnumerateArray().Select(l => l.GetString()));

    [Fact]
    public void TerminalCreatedOnTheKebabPortRunsInputOutputTuiKeyResizeRenameKillDelete()
    {
        var id = CreateOnKebabPort("jobs");
        Assert.Contains(Json(D.Get("/api/terminals")).EnumerateArray(), t => t.GetProperty("id").GetString() == id);

        // The shell expands $((6*7)) to 42, so "out-42" can only appear once bash has run the
        // command, not from the echoed input. The trailing \r acts as Enter.
        Json(D.Post($"/api/terminal/{id}/input", new { text = "echo out-$((6*7))\r" }));
        Assert.True(Wait.Until(() => OutputText(id).Contains("out-42")), "output: " + OutputText(id));
        // The rendered screen shows the same result.
        Assert.True(Wait.Until(() => Json(D.Get($"/api/ai/terminal/{id}/tui")).GetProperty("tui").GetString()!.Contains("out-42")));

        Json(D.Post($"/api/terminal/{id}/key", new { key = "enter" }));
        Json(D.Post($"/api/terminal/{id}/resize", new { cols = 100, rows = 30 }));
        // After the resize, the screen reports 100 columns.
        Assert.Equal(100, Json(D.Get($"/api/ai/terminal/{id}/tui")).GetProperty("cols").GetInt32());
        Json(D.Post($"/api/terminal/{id}/rename", new { name = "renamed" }));
        Assert.Equal("renamed", Json(D.Get($"/api/terminal/{id}")).GetProperty("name").GetString());

        // Kill ends the process and delete removes the terminal. After that the terminal is no
        // longer listed and its output route answers 404.
        Json(D.Post($"/api/terminal/{id}/kill", new { }));
        Json(D.Post($"/api/terminal/{id}/delete", new { }));
        Assert.DoesNotContain(Json(D.Get("/api/terminals")).EnumerateArray(), t => t.GetProperty("id").GetString() == id);
        Assert.Equal(HttpStatusCode.NotFound, D.Get($"/api/terminal/{id}/output").StatusCode);
    }

    [Fact]
    public void TerminalSkillsNameTheTerminalRoutes()
    {
        // The terminal skills text names its routes in backticks.
        var skills = D.Get("/api/skills/terminal").Content.ReadAsStringAsync().Result;
        Assert.Contains("`POST /api/terminal/create`", skills);
        Assert.Contains("`POST /api/terminal/{id}/input`", skills);
    }

    [Fact]
    public void TerminalCreatedOnTheAspNetPortIsListedOnBothPortsAndTakesInputWithASource()
    {
        // A terminal made on the ASP.NET port shows up in the listings of both ports.
        var created = Json(_host.AspNet.PostAsync("/api/ai/terminal/create",
            JsonBody(new { name = "aspnet", command = new[] { "bash", "--noprofile", "--norc" } })).Result);
        var id = created.GetProperty("id").GetString()!;
        Assert.Contains(Json(_host.AspNet.GetAsync("/api/terminals").Result).EnumerateArray(), t => t.GetProperty("id").GetString() == id);
        Assert.Contains(Json(D.Get("/api/ai/terminals")).EnumerateArray(), t => t.GetProperty("id").GetString() == id);

        // The ASP.NET port wants to know which plugin sends input.
        Assert.Equal(HttpStatusCode.BadRequest,
            _host.AspNet.PostAsync($"/api/terminal/{id}/input", JsonBody(new { text = "x" })).Result.StatusCode);
        Json(_host.AspNet.PostAsync($"/api/terminal/{id}/input",
            JsonBody(new { text = "echo asp-$((7*7))\r", sourcePlugin = "tests", sourceFunction = "input" })).Result);
        Assert.True(Wait.Until(() => Json(_host.AspNet.GetAsync($"/api/terminal/{id}/output").Result)
            .GetProperty("lines").EnumerateArray().Any(l => l.GetString()!.Contains("asp-49"))));

        Json(_host.AspNet.PostAsync($"/api/terminal/{id}/delete", JsonBody(new { })).Result);
        Assert.DoesNotContain(Json(_host.AspNet.GetAsync("/api/terminals").Result).EnumerateArray(), t => t.GetProperty("id").GetString() == id);
    }

    [Fact]
    public void InventoryShowsTheTerminalsBrokerAndKillAllEndsIt()
    {
        var id = CreateOnKebabPort("inventory");
        var inventory = Json(D.Get("/api/brokers/inventory"));
        // Exactly one broker must list the new terminal. Its pid leads to a process named
        // kebab_broker and to an output ring file in the temp directory named after that pid.
        var broker = inventory.GetProperty("brokers").EnumerateArray()
            .Single(b => b.GetProperty("terminals").EnumerateArray().Any(t => t.GetString() == id));
        var pid = broker.GetProperty("pid").GetInt32();
        Assert.Equal("kebab_broker", System.Diagnostics.Process.GetProcessById(pid).ProcessName);
        var ring = Path.Combine(Path.GetTempPath(), $"kebab-broker-pid{pid}-out");
        Assert.True(File.Exists(ring));

        // kill-all is posted with no body and reports a result for each broker; this broker's
        // result must be ok.
        var killed = Json(_host.AspNet.PostAsync("/api/brokers/kill-all", null).Result);
        Assert.Contains(killed.GetProperty("results").EnumerateArray(), r => r.GetProperty("pid").GetInt32() == pid && r.GetProperty("ok").GetBoolean());
        // Waits until no process has the broker's pid. After that the inventory is empty, the ring
        // file is gone and the terminal answers 404.
        Assert.True(Wait.Until(() => System.Diagnostics.Process.GetProcesses().All(p => p.Id != pid), 5000));
        Assert.Equal(0, Json(D.Get("/api/brokers/inventory")).GetProperty("count").GetInt32());
        Assert.False(File.Exists(ring)); // the killed broker's output ring goes with it
        Assert.Equal(HttpStatusCode.NotFound, D.Get($"/api/terminal/{id}").StatusCode);
    }

    [Fact]
    public void BrokerKillAnswersAnUnknownPidWithoutKilling()
    {
        // The test runner's own pid is not a broker, so the kill answers ok false and leaves the
        // runner running. A body without a pid is answered the same way.
        var result = Json(D.Post("/api/brokers/kill", new { pid = Environment.ProcessId }));
        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.False(Json(D.Post("/api/brokers/kill", new { })).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void SignalRLiveTickCarriesTheTerminalRow()
    {
        var id = CreateOnKebabPort("live");
        var rows = new List<string>();
        var got = new ManualResetEventSlim();
        // The hub takes the token in the X-Kebab-Token header.
        var connection = new HubConnectionBuilder()
            .WithUrl($"http://127.0.0.1:{_host.AspNetPort}/app/hub/live", o => o.Headers["X-Kebab-Token"] = D.Token)
            .Build();
        // Each LiveTick carries every terminal row. The handler looks only at this test's
        // terminal, checks its name and that agentState and hookStatus are present, then signals
        // the waiting test.
        connection.On<JsonElement>("LiveTick", tick =>
        {
            foreach (var t in tick.GetProperty("terminals").EnumerateArray())
            {
                if (t.GetProperty("id").GetString() != id) continue;
                Assert.Equal("live", t.GetProperty("name").GetString());
                Assert.True(t.TryGetProperty("agentState", out _) && t.TryGetProperty("hookStatus", out _));
                got.Set();
            }
        });
        connection.StartAsync().Wait(10000);
        try
        {
            // The resize is a write, which makes the hub send a tick straight away.
            Json(D.Post($"/api/terminal/{id}/resize", new { cols = 90, rows = 25 })); // a write nudges a tick at once
            Assert.True(got.Wait(10000), "no LiveTick with the terminal");
        }
        finally
        {
            // Closes the hub connection and deletes the terminal even when the wait failed, since
            // the program is shared with the other tests.
            connection.DisposeAsync().AsTask().Wait(5000);
            D.Post($"/api/terminal/{id}/delete", new { });
        }
    }

    [Fact]
    public void VisTuiIsAJpegOfTheScreen()
    {
        var id = CreateOnKebabPort("vis");
        try
        {
            Json(D.Post($"/api/terminal/{id}/input", new { text = "echo picture\r" }));
            Assert.True(Wait.Until(() => OutputText(id).Contains("picture")));
            // The same image is fetched through the Kebab port and through the ASP.NET port.
            foreach (var get in new Func<string, HttpResponseMessage>[] { p => D.Get(p), p => _host.AspNet.GetAsync(p).Result })
            {
                var res = get($"/api/ai/terminal/{id}/vistui.jpg");
                Assert.Equal(HttpStatusCode.OK, res.StatusCode);
                Assert.Equal("image/jpeg", res.Content.Headers.ContentType!.MediaType);
                var bytes = res.Content.ReadAsByteArrayAsync().Result;
                // A JPEG file starts with the bytes 0xFF 0xD8, and the body must also be longer
                // than 1000 bytes.
                Assert.True(bytes.Length > 1000 && bytes[0] == 0xFF && bytes[1] == 0xD8, "not a JPEG");
            }
        }
        finally { D.Post($"/api/terminal/{id}/delete", new { }); }
    }

    [Fact]
    public void NoTokenGives401OnBothPorts()
    {
        // A client without the token gets 401 on both ports, for reads, for terminal creation and
        // for the broker inventory.
        using var plain = new HttpClient();
        Assert.Equal(HttpStatusCode.Unauthorized, plain.GetAsync(D.Url("/api/terminals")).Result.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, plain.GetAsync($"http://127.0.0.1:{_host.AspNetPort}/api/terminals").Result.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized,
            plain.PostAsync($"http://127.0.0.1:{_host.AspNetPort}/api/terminal/create", JsonBody(new { })).Result.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, plain.GetAsync(D.Url("/api/brokers/inventory")).Result.StatusCode);
    }

    [Fact]
    public void UnknownTerminalIs404()
    {
        // An unknown id gives 404 on either port.
        Assert.Equal(HttpStatusCode.NotFound, D.Get("/api/terminal/nosuchid/tui").StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, _host.AspNet.GetAsync("/api/terminal/nosuchid").Result.StatusCode);
    }

    [Fact]
    public void TerminalWebSocketStreamsOutputAndTakesInput()
    {
        var id = CreateOnKebabPort("ws");
        using var ws = new ClientWebSocket();
        try
        {
            // The WebSocket takes the token in the query string, and text sent on it is typed into
            // the terminal.
            ws.ConnectAsync(new Uri($"ws://127.0.0.1:{D.Port}/ws/terminal/{id}?token={D.Token}"), CancellationToken.None).Wait(10000);
            ws.SendAsync(Encoding.UTF8.GetBytes("echo ws-$((5*5))\r"), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
            var seen = new StringBuilder();
            var buffer = new byte[65536];
            var deadline = DateTime.UtcNow.AddSeconds(15);
            // Output arrives in frames of any size, so frames are appended until "ws-25" (5*5)
            // appears or 15 seconds pass. Each receive also has its own 15-second cancellation, so
            // a silent socket cannot hang the test.
            while (!seen.ToString().Contains("ws-25") && DateTime.UtcNow < deadline)
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var r = ws.ReceiveAsync(buffer, cts.Token).Result;
                seen.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
            }
            Assert.Contains("ws-25", seen.ToString());
        }
        finally { D.Post($"/api/terminal/{id}/delete", new { }); }
    }

    [Fact]
    public void BlazorScriptAndIconAreServedAndThePageTokenLetsTheCircuitNegotiate()
    {
        // The handler keeps cookies between requests, so whatever the page response sets is sent
        // with the later negotiate call.
        var handler = new HttpClientHandler { CookieContainer = new CookieContainer() };
        using var browser = new HttpClient(handler) { BaseAddress = new Uri($"http://127.0.0.1:{_host.AspNetPort}") };
        var script = browser.GetAsync("/_framework/blazor.web.js").Result;
        Assert.Equal(HttpStatusCode.OK, script.StatusCode);
        Assert.True(script.Content.ReadAsByteArrayAsync().Result.Length > 10000);
        var icon = browser.GetAsync("/favicon.ico").Result;
        Assert.Equal("image/x-icon", icon.Content.Headers.ContentType?.MediaType);
        // An ICO file starts with the bytes 0, 0, 1, 0.
        Assert.Equal(new byte[] { 0, 0, 1, 0 }, icon.Content.ReadAsByteArrayAsync().Result[..4]);

        // Negotiating the Blazor circuit fails with 401 before the page is loaded. It succeeds
        // once the page has been fetched with the token in its query string.
        Assert.Equal(HttpStatusCode.Unauthorized, browser.PostAsync("/_blazor/negotiate?negotiateVersion=1", null).Result.StatusCode);
        var page = browser.GetAsync("/plugins/agent-composer?token=" + D.Token).Result;
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("_framework/blazor.web.js", page.Content.ReadAsStringAsync().Result);
        Assert.Equal(HttpStatusCode.OK, browser.PostAsync("/_blazor/negotiate?negotiateVersion=1", null).Result.StatusCode);
    }
}

/// <summary>
/// These tests start and kill their own program instead of using the shared host, so the host is
/// left untouched.
/// </summary>
public sealed class BrokerRediscoveryTests
{
    [Fact]
    public void ARestartedDalnolorFindsTheLiveBrokerAndItsTerminal()
    {
        using var first = new DalnolorProgram();
        var id = RunningProgram.Json(first.Post("/api/terminal/create", new { name = "survivor", command = new[] { "bash", "--noprofile", "--norc" } }))
            .GetProperty("id").GetString();
        // Only the dalnolor process is killed, not its process tree, so the broker keeps running.
        first.Process.Kill(entireProcessTree: false); // the broker lives on, as after a crash or an update
        first.Process.WaitForExit(5000);

        // A second program is started from the same home directory as the first.
        var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(first.Home, "dalnolor"))
        {
            WorkingDirectory = first.Home,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var second = System.Diagnostics.Process.Start(psi)!;
        // Output and error are read and thrown away so that the redirected pipes do not fill up.
        second.OutputDataReceived += (_, _) => { };
        second.ErrorDataReceived += (_, _) => { };
        second.BeginOutputReadLine();
        second.BeginErrorReadLine();
        try
        {
            // Polls through first's client for up to 30 seconds until a program answers with
            // success. While nothing is listening, the blocking call throws AggregateException,
            // which is ignored.
            HttpResponseMessage? list = null;
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < deadline)
            {
                try { list = first.Get("/api/terminals"); if (list.IsSuccessStatusCode) break; }
                catch (AggregateException) { }
                Thread.Sleep(200);
            }
            // The terminal made before the kill is listed again and takes input.
            Assert.Contains(RunningProgram.Json(list!).EnumerateArray(), t => t.GetProperty("id").GetString() == id);
            Assert.Equal(HttpStatusCode.OK, first.Post($"/api/terminal/{id}/input", new { text = "true\r" }).StatusCode);
        }
        finally
        {
            // The second program is killed with its process tree, and any error is ignored.
            try { second.Kill(entireProcessTree: true); } catch { }
            second.WaitForExit(5000);
        }
    }
}
