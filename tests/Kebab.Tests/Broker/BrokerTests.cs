/*
 * Drives a real kebab_broker process through its HTTP routes, websockets, state files and shared
 * output ring. BrokerTests shares one long-lived broker through the class fixture, so each test
 * makes a bash terminal with its own id. CreateBash returns only once a prompt is on screen, and
 * later input relies on that. BrokerLifetimeTests starts brokers with short timers instead, to
 * watch them exit, reap idle temporary terminals and share a data folder. Shell arithmetic such as
 * $((6*7)) means an expected result appears only after bash has run the command, never in the echo
 * of the typed line.
 */
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Kebab.Tests.Cockpits;
using Kebab.Tests.Support;
using Xunit;

namespace Kebab.Tests.Broker;

/// <summary>One kebab_broker (terminal kind) shared by the route tests; it never empties out on its own.</summary>
public sealed class BrokerHost : IDisposable
{
    /// <summary>
    /// 600000 ms is ten minutes, so the shared broker stays up through gaps with no terminals. The
    /// lifetime tests below set 1000 ms to watch a broker leave.
    /// </summary>
    public BrokerProgram Broker { get; } = new(new Dictionary<string, string> { ["KEBAB_BROKER_EMPTY_EXIT_MS"] = "600000" });

    public void Dispose() => Broker.Dispose();
}

public sealed class BrokerTests : IClassFixture<BrokerHost>
{
    private readonly BrokerHost _host;
    private BrokerProgram B => _host.Broker;

    public BrokerTests(BrokerHost host) => _host = host;

    internal static JsonElement Ok(HttpResponseMessage res) => RunningProgram.Ok(res);

    /// <summary>
    /// Builds a create request for an 80x24 bash started without profile or rc files. It then polls
    /// the AI TUI view until a '#' or '$' prompt sign shows, and fails with "no prompt" otherwise.
    /// </summary>
    internal static string CreateBash(RunningProgram broker, string id, object? extra = null)
    {
        var body = new Dictionary<string, object> { ["id"] = id, ["name"] = id, ["command"] = new[] { "bash", "--noprofile", "--norc" }, ["cols"] = 80, ["rows"] = 24 };
        // Each public property of the optional anonymous object is copied into the body and
        // replaces a default of the same name. new { temporary = true } adds "temporary": true,
        // and null adds nothing.
        foreach (var p in extra?.GetType().GetProperties() ?? Array.Empty<System.Reflection.PropertyInfo>()) body[p.Name] = p.GetValue(extra)!;
        Ok(broker.Post("/api/terminal/create", body));
        Assert.True(Wait.Until(() => Tui(broker, id).GetProperty("tui").GetString()!.Contains('#') || Tui(broker, id).GetProperty("tui").GetString()!.Contains('$')), "no prompt");
        return id;
    }

    internal static JsonElement Tui(RunningProgram broker, string id) => Ok(broker.Get($"/api/ai/terminal/{id}/tui"));

    /// <summary>
    /// Joins the last 50 output lines with newlines, so a match on "\nvalue" only hits a line that
    /// begins with that value.
    /// </summary>
    private string Output(string id) =>
        string.Join("\n", Ok(B.Get($"/api/terminal/{id}/output?n=50")).GetProperty("lines").EnumerateArray().Select(l => l.GetString()));

    [Fact]
    public void BashTerminalTakesInputWithSubmitAndShowsOutputAndTheScreen()
    {
        var id = CreateBash(B, "hello");
        // With submit set, the text runs without the trailing \r that the raw inputs in the other
        // tests carry.
        Ok(B.Post($"/api/terminal/{id}/input", new { text = "echo hello-$((6*7))", submit = true, submitDelayMs = 0 }));
        Assert.True(Wait.Until(() => Output(id).Contains("\nhello-42")), Output(id));

        var tui = Tui(B, id);
        var lines = tui.GetProperty("lines").EnumerateArray().Select(l => l.GetString()!).ToList();
        Assert.Contains("hello-42", lines);
        // The cursor sits on the prompt after the output: the last line, column past the prompt.
        Assert.Equal(0, tui.GetProperty("cursor").GetProperty("rowfromtail").GetInt32());
        Assert.True(tui.GetProperty("cursor").GetProperty("col").GetInt32() > 0);
        // The screen object and the plain tui string carry the same rows: tui is the lines joined
        // by \n.
        Assert.Equal(lines, tui.GetProperty("screen").GetProperty("lines").EnumerateArray().Select(l => l.GetString()!).ToList());
        Assert.Equal(string.Join("\n", lines), tui.GetProperty("tui").GetString());
        Assert.Contains(Ok(B.Get("/api/terminals")).EnumerateArray(), t => t.GetProperty("id").GetString() == id && t.GetProperty("status").GetString() == "running");
    }

    [Fact]
    public void KeyWithAStaleTuiHashIsRefusedAndWithTheCurrentOneGoesThrough()
    {
        var id = CreateBash(B, "hash");
        // Taken before typing, so its hash no longer matches once "changed" is on screen.
        var stale = Tui(B, id).GetProperty("tui").GetString()!;
        Ok(B.Post($"/api/terminal/{id}/input", new { text = "echo changed\r" }));
        Assert.True(Wait.Until(() => Tui(B, id).GetProperty("tui").GetString()!.Contains("\nchanged")));

        // A key guarded by an out-of-date SHA-256 of the TUI text is refused with 409, and the
        // answer carries the hash of the screen as it is now.
        var res = B.Post($"/api/ai/terminal/{id}/key", new { key = "x", expectedTuiHash = Hash(stale), senderName = "t", reason = "r" });
        Assert.Equal(HttpStatusCode.Conflict, res.StatusCode);
        var current = Tui(B, id).GetProperty("tui").GetString()!;
        Assert.Equal(Hash(current), RunningProgram.Json(res).GetProperty("currentTuiHash").GetString());

        // With the current hash the key is sent. seqHex is the hex of the bytes typed, and "x" is
        // 0x78.
        Assert.Equal("78", Ok(B.Post($"/api/ai/terminal/{id}/key", new { key = "x", expectedTuiHash = Hash(current), senderName = "t", reason = "r" })).GetProperty("seqHex").GetString());
        // No Enter follows, so the x stays on the prompt line as the last thing on screen.
        Assert.True(Wait.Until(() => Tui(B, id).GetProperty("tui").GetString()!.EndsWith("# x") || Tui(B, id).GetProperty("tui").GetString()!.EndsWith("$ x")));
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 TUI text; it has to match the broker's own hashing for
    /// the guarded key above to be accepted.
    /// </summary>
    private static string Hash(string tui) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(tui))).ToLowerInvariant();

    [Fact]
    public void ResizeRenameTemporaryResetAndPendingDelivery()
    {
        var id = CreateBash(B, "manage");
        Ok(B.Post($"/api/terminal/{id}/resize", new { cols = 100, rows = 30 }));
        // stty size prints "rows cols", so the 100x30 resize shows as "30 100".
        Ok(B.Post($"/api/terminal/{id}/input", new { text = "stty size\r" }));
        Assert.True(Wait.Until(() => Output(id).Contains("30 100")), Output(id));

        // The name comes back trimmed; a name made only of blanks is a 400.
        Assert.Equal("renamed", Ok(B.Post($"/api/terminal/{id}/rename", new { name = " renamed " })).GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, B.Post($"/api/terminal/{id}/rename", new { name = " " }).StatusCode);

        // Marking the terminal temporary reports the reason "temporary-idle"; a value that is not
        // a JSON boolean is refused with 400.
        var temp = Ok(B.Post($"/api/terminal/{id}/temporary", new { temporary = true }));
        Assert.True(temp.GetProperty("temporary").GetBoolean());
        Assert.Equal("temporary-idle", temp.GetProperty("reason").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, B.Post($"/api/terminal/{id}/temporary", new { temporary = "yes" }).StatusCode);

        // A pending delivery can be read through its own route and in the AI TUI view. After
        // DELETE the delivery property is absent altogether.
        Ok(B.Post($"/api/terminal/{id}/pending-delivery", new { senderName = "bot", reason = "r", messageText = "hi" }));
        Assert.Equal("hi", Ok(B.Get($"/api/terminal/{id}/pending-delivery")).GetProperty("delivery").GetProperty("messageText").GetString());
        Assert.Equal("bot", Tui(B, id).GetProperty("pendingAiDelivery").GetProperty("senderName").GetString());
        Ok(B.Send(HttpMethod.Delete, $"/api/terminal/{id}/pending-delivery"));
        Assert.False(Ok(B.Get($"/api/terminal/{id}/pending-delivery")).TryGetProperty("delivery", out _));

        // Reset restarts the shell: the pid changes and the name stays, while the earlier output
        // is gone and the screen is back to one prompt line.
        var pid = Ok(B.Get($"/api/terminal/{id}")).GetProperty("pid").GetInt32();
        var reset = Ok(B.Post($"/api/terminal/{id}/reset", new { }));
        Assert.Equal("running", reset.GetProperty("status").GetString());
        var after = Ok(B.Get($"/api/terminal/{id}"));
        Assert.NotEqual(pid, after.GetProperty("pid").GetInt32());
        Assert.Equal("renamed", after.GetProperty("name").GetString());
        Assert.True(Wait.Until(() => !Output(id).Contains("30 100") && Tui(B, id).GetProperty("lines").GetArrayLength() == 1));
    }

    [Fact]
    public void WebSocketStreamsOutputAndTakesInputAndResize()
    {
        var id = CreateBash(B, "ws");
        using var ws = WsReader.Connect(B.Port, $"/ws/terminal/{id}?token={B.Token}");
        // The second client only listens, to hear the resize broadcast at the end.
        using var other = WsReader.Connect(B.Port, $"/ws/terminal/{id}?token={B.Token}");
        // The same clientId+seq twice is typed once.
        var frame = JsonSerializer.Serialize(new { type = "terminal-input", text = "echo ws-$((5*5))\r", clientId = "c", seq = 1 });
        ws.Send(frame);
        ws.Send(frame);
        var seen = new StringBuilder();
        // Text frames are gathered until the echo arrives, since the output can come split over
        // several frames.
        Assert.True(Wait.Until(() => { seen.Append(ws.NextText(2000)); return seen.ToString().Contains("ws-25"); }), seen.ToString());
        Assert.True(Wait.Until(() => Output(id).Contains("\nws-25")));
        // Exactly one output line is "ws-25", so the repeated frame ran once.
        Assert.Single(Output(id).Split('\n'), l => l == "ws-25");

        // A size that is not a number is a resize of 0, not text typed into the shell.
        ws.Send("""{"type":"resize","cols":"90","rows":null}""");
        ws.Send(JsonSerializer.Serialize(new { type = "terminal-input", text = "echo after-$((2*3))\r" }));
        Assert.True(Wait.Until(() => Output(id).Contains("\nafter-6")), Output(id));
        // None of the resize JSON reached the shell as typed text.
        Assert.DoesNotContain("resize", Output(id));

        ws.Send(JsonSerializer.Serialize(new { type = "resize", cols = 90, rows = 20 }));
        // The other client hears of the new size as a binary control message.
        (WebSocketMessageType Type, byte[] Data)? m;
        // A null from Next also fails the pattern, so the loop stops on the first non-text message
        // or on null, and NotNull then rejects the null.
        do m = other.Next(5000); while (m is { Type: WebSocketMessageType.Text });
        Assert.NotNull(m);
        Assert.Equal("""{"type":"resize","cols":90,"rows":20}""", Encoding.UTF8.GetString(m.Value.Data));
        // The new size also reaches the terminal's own record in the REST view.
        Assert.Equal(90, Ok(B.Get($"/api/terminal/{id}")).GetProperty("cols").GetInt32());
    }

    [Fact]
    public void KillLeavesTheTerminalExitedAndDeleteRemovesIt()
    {
        var id = CreateBash(B, "kill");
        Ok(B.Post($"/api/terminal/{id}/kill", new { }));
        var info = Ok(B.Get($"/api/terminal/{id}"));
        Assert.Equal("exited", info.GetProperty("status").GetString());
        Assert.Equal("terminal-kill-requested", info.GetProperty("exitReason").GetString());
        // Input to an exited terminal is answered with 500.
        Assert.Equal(HttpStatusCode.InternalServerError, B.Post($"/api/terminal/{id}/input", new { text = "x" }).StatusCode);

        // The AI delete route refuses a body without senderName and reason with 400, then deletes
        // once they are given.
        Assert.Equal(HttpStatusCode.BadRequest, B.Post($"/api/ai/terminal/{id}/delete", new { }).StatusCode);
        Ok(B.Post($"/api/ai/terminal/{id}/delete", new { senderName = "t", reason = "done" }));
        Assert.Equal(HttpStatusCode.NotFound, B.Get($"/api/terminal/{id}").StatusCode);
        Assert.DoesNotContain(Ok(B.Get("/api/terminals")).EnumerateArray(), t => t.GetProperty("id").GetString() == id);
    }

    [Fact]
    public void TokenUnknownIdAndDuplicateIdAnswers()
    {
        using var plain = new HttpClient();
        // Without the token the API answers 401; the same token in the query string is accepted.
        Assert.Equal(HttpStatusCode.Unauthorized, plain.GetAsync(B.Url("/api/terminals")).Result.StatusCode);
        Assert.Equal(HttpStatusCode.OK, plain.GetAsync(B.Url("/api/terminals?token=" + B.Token)).Result.StatusCode);
        using var ws = new ClientWebSocket();
        // A websocket upgrade without a token fails. Wait rethrows that failure wrapped in an
        // AggregateException, which ThrowsAny accepts.
        Assert.ThrowsAny<Exception>(() => ws.ConnectAsync(new Uri($"ws://127.0.0.1:{B.Port}/ws/terminal/x"), CancellationToken.None).Wait(5000));

        Assert.Equal(HttpStatusCode.NotFound, B.Get("/api/terminal/no-such/tui").StatusCode);
        var id = CreateBash(B, "dup");
        // Creating again with an id already in use is a 409.
        Assert.Equal(HttpStatusCode.Conflict, B.Post("/api/terminal/create", new { id }).StatusCode);
    }

    [Fact]
    public void BrokerStateFileListsTheRunningSessions()
    {
        var id = CreateBash(B, "state");
        // Each session entry in broker-state.json names the broker's port, and broker.pid is this
        // broker's process.
        var file = Path.Combine(B.DataDir, "broker-state.json");
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        var session = doc.RootElement.GetProperty("sessions").EnumerateArray().Single(s => s.GetProperty("id").GetString() == id);
        Assert.Equal("running", session.GetProperty("status").GetString());
        Assert.Equal(B.Port, session.GetProperty("brokerPort").GetInt32());
        Assert.Equal(B.Process.Id, doc.RootElement.GetProperty("broker").GetProperty("pid").GetInt32());
    }

    [Fact]
    public void OutputRingCarriesTheTerminalsBytesToAnotherProcess()
    {
        // Opens the broker's output ring by its pid-based name with 1 MiB capacity. The loop first
        // drains bytes already there, so only output after this point is searched.
        using var ring = Kebab.Shared.Ipc.SharedRingBuffer.OpenConsumer($"kebab-broker-pid{B.Process.Id}-out", 1024 * 1024);
        var buffer = new byte[65536];
        while (ring.TryRead(buffer) > 0) { }
        var id = CreateBash(B, "ring");
        Ok(B.Post($"/api/terminal/{id}/input", new { text = "echo ring-$((8*8))\r" }));
        var got = new StringBuilder();
        Assert.True(Wait.Until(() =>
        {
            // Each poll appends whatever bytes arrived, since the echo can span several reads.
            var n = ring.TryRead(buffer);
            got.Append(Encoding.UTF8.GetString(buffer, 0, n));
            return got.ToString().Contains("ring-64");
        }), got.ToString());
    }
}

/// <summary>Brokers with their own settings: the ones that end or reap by themselves.</summary>
public sealed class BrokerLifetimeTests
{
    [Fact]
    public void BrokerExitsOnceItHasHadNoSessionForTheEmptyExitTime()
    {
        // The broker leaves after 1000 ms with no session, and the sweep runs every 250 ms.
        using var broker = new BrokerProgram(new Dictionary<string, string> { ["KEBAB_BROKER_EMPTY_EXIT_MS"] = "1000", ["KEBAB_SWEEP_MS"] = "250" });
        var pid = broker.Process.Id;
        BrokerTests.CreateBash(broker, "short");
        BrokerTests.Ok(broker.Post("/api/terminal/short/delete", new { }));
        // Half a second after the last terminal goes, the broker is still up because the empty
        // time has not run out; within five more seconds it exits with code 0.
        Assert.False(broker.Process.WaitForExit(500));
        Assert.True(broker.Process.WaitForExit(5000), "still running: " + broker.Output);
        Assert.Equal(0, broker.Process.ExitCode);
        // On exit the broker removes its pid-named info descriptor and its output ring file from
        // the temp folder.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), $"kebab-broker-pid{pid}-info")));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), $"kebab-broker-pid{pid}-out")));
    }

    [Fact]
    public void BrokersSharingADataFolderEachKeepTheirSliceOfTheStateFile()
    {
        using var first = new BrokerProgram(new Dictionary<string, string> { ["KEBAB_BROKER_EMPTY_EXIT_MS"] = "600000" });
        // The second broker uses the first one's data folder and leaves one second after it has no
        // sessions.
        using var second = new BrokerProgram(new Dictionary<string, string>
        {
            ["KEBAB_DATA_DIR"] = first.DataDir, ["KEBAB_BROKER_EMPTY_EXIT_MS"] = "1000", ["KEBAB_SWEEP_MS"] = "250",
        });
        BrokerTests.CreateBash(first, "one");
        BrokerTests.CreateBash(second, "two");
        var file = Path.Combine(first.DataDir, "broker-state.json");
        // Session ids from the shared state file, sorted so the check does not depend on which
        // broker wrote first.
        string[] Ids() => JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("sessions").EnumerateArray()
            .Select(s => s.GetProperty("id").GetString()!).OrderBy(i => i).ToArray();
        Assert.Equal(new[] { "one", "two" }, Ids());

        BrokerTests.Ok(second.Post("/api/terminal/two/delete", new { }));
        Assert.True(second.Process.WaitForExit(5000));
        // Once the second broker has exited, only the first one's session is left, and the broker
        // entry names the first broker's pid.
        Assert.Equal(new[] { "one" }, Ids());
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        Assert.Equal(first.Process.Id, doc.RootElement.GetProperty("broker").GetProperty("pid").GetInt32());
    }

    [Fact]
    public void IdleTemporaryTerminalIsReapedAndAPermanentOneStays()
    {
        // Sets an idle time of 2500 ms and a grace of 1000 ms for temporary terminals, with a
        // sweep every 250 ms; the wait below allows 8 s.
        using var broker = new BrokerProgram(new Dictionary<string, string>
        {
            ["KEBAB_BROKER_EMPTY_EXIT_MS"] = "600000",
            ["KEBAB_SWEEP_MS"] = "250",
            ["KEBAB_TEMP_TERMINAL_IDLE_MS"] = "2500",
            ["KEBAB_TEMP_TERMINAL_GRACE_MS"] = "1000",
        });
        BrokerTests.CreateBash(broker, "temp", new { temporary = true });
        BrokerTests.CreateBash(broker, "keep");
        Assert.True(Wait.Until(() => broker.Get("/api/terminal/temp").StatusCode == HttpStatusCode.NotFound, 8000));
        Assert.Equal("running", BrokerTests.Ok(broker.Get("/api/terminal/keep")).GetProperty("status").GetString());
        // The reap is logged in logs/terminal-activity.jsonl.
        Assert.Contains("terminal/reap", File.ReadAllText(Path.Combine(broker.DataDir, "logs", "terminal-activity.jsonl")));
    }

    [Fact]
    public void PortZeroPicksAFreePortAndPublishesItInTheSidecarAndDescriptor()
    {
        var dir = TestPaths.NewTempDir("broker-sidecar");
        var sidecar = Path.Combine(dir, "broker.json");
        var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(TestPaths.Bin, "kebab_broker")) { RedirectStandardError = true, RedirectStandardOutput = true };
        // Port 0 lets the OS choose. The broker writes the chosen port, its pid and the token to
        // the sidecar path.
        psi.Environment["KEBAB_BROKER_PORT"] = "0";
        psi.Environment["KEBAB_BROKER_TOKEN"] = "side";
        psi.Environment["KEBAB_BROKER_SIDECAR"] = sidecar;
        psi.Environment["KEBAB_DATA_DIR"] = dir;
        using var process = System.Diagnostics.Process.Start(psi)!;
        try
        {
            Assert.True(Wait.Until(() => File.Exists(sidecar)), "no sidecar");
            using var doc = JsonDocument.Parse(File.ReadAllText(sidecar));
            var port = doc.RootElement.GetProperty("port").GetInt32();
            Assert.Equal(process.Id, doc.RootElement.GetProperty("pid").GetInt32());
            Assert.Equal("side", doc.RootElement.GetProperty("token").GetString());
            using var http = new HttpClient();
            Assert.True(http.GetAsync($"http://127.0.0.1:{port}/health").Result.IsSuccessStatusCode);
            // The pid-named descriptor in the temp folder carries the same port.
            var descriptor = File.ReadAllBytes(Path.Combine(Path.GetTempPath(), $"kebab-broker-pid{process.Id}-info"));
            Assert.Contains($"\"port\":{port}", Encoding.UTF8.GetString(descriptor));
            // With no session it goes by itself (default 3 s), and takes its sidecar with it.
            Assert.True(process.WaitForExit(8000));
            Assert.False(File.Exists(sidecar));
        }
        finally
        {
            // Cleanup ignores errors, since by now the process has usually exited and its files
            // may already be gone.
            try { process.Kill(); } catch { }
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
