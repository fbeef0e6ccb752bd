using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Kebab.Tests.Support;
using Xunit;

namespace Kebab.Tests.Services;

/// <summary>The showcase plugin against the Showcase service stand-in (stubs/showcase).</summary>
public sealed class ShowcaseTests : IDisposable
{
    readonly StubProcess _service = new("showcase/showcase_stub.py", "--password", "pw1");
    readonly string _data = TestPaths.NewTempDir("showcase-data");
    readonly DalnolorProgram _app;

    public ShowcaseTests()
    {
        File.WriteAllText(Path.Combine(_data, "showcase.json"), JsonSerializer.Serialize(new
        {
            ApiBase = _service.Url("/api"),
            EdgeWs = $"ws://127.0.0.1:{_service.Port}/showcase/ws",
            Email = "owner@example.com",
        }));
        _app = new DalnolorProgram(new() { ["dataDir"] = _data });
    }

    public void Dispose()
    {
        _app.Dispose();
        _service.Dispose();
        try { Directory.Delete(_data, true); } catch { }
    }

    [Fact]
    public void Register_opens_a_tunnel_that_carries_a_public_request_to_the_local_port()
    {
        var state = RunningProgram.Json(_app.Get("/api/plugins/showcase/state"));
        Assert.Equal(_service.Url("/api"), state.GetProperty("apiBase").GetString());
        var ui = _app.Get("/api/plugins/showcase/ui");
        Assert.Equal("text/html; charset=utf-8", ui.Content.Headers.ContentType!.ToString());

        // A wrong password is 401 and must not open a tunnel.
        Assert.Equal(HttpStatusCode.Unauthorized, _app.Post("/api/plugins/showcase/register", new { name = "show1", port = _app.Port, password = "bad" }).StatusCode);
        var reg = RunningProgram.Json(_app.Post("/api/plugins/showcase/register", new { name = "show1", port = _app.Port, password = "pw1" }));
        // The public host is the registered name followed by ".showcase.localhost".
        Assert.Equal("show1.showcase.localhost", reg.GetProperty("host").GetString());

        // The public side: a request for the showcase host reaches dalnolor's /health through the edge.
        using var plain = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        HttpResponseMessage? res = null;
        var deadline = DateTime.UtcNow.AddSeconds(15);
        // The tunnel comes up asynchronously, and until then the edge answers 404 for the host, so
        // requests are retried for up to 15 seconds.
        while (DateTime.UtcNow < deadline)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, _service.Url("/health"));
            // The Host header selects the tunnel. The edge forwards this /health request to the
            // registered local port, which is dalnolor's own.
            req.Headers.Host = "show1.showcase.localhost";
            res = plain.SendAsync(req).Result;
            if (res.StatusCode != HttpStatusCode.NotFound) break;
            Thread.Sleep(200);
        }
        Assert.Equal(HttpStatusCode.OK, res!.StatusCode);
        Assert.Contains("\"ok\":true", res.Content.ReadAsStringAsync().Result);

        var tunnel = RunningProgram.Json(_app.Get("/api/plugins/showcase/state")).GetProperty("tunnels")[0];
        Assert.Equal("online", tunnel.GetProperty("status").GetString());
        // Exactly one request counts, so retries that got 404 never reached the tunnel.
        Assert.Equal(1, tunnel.GetProperty("reqCount").GetInt64());
        var id = tunnel.GetProperty("id").GetString();
        // Stop keeps the tunnel listed with status stopped. Only delete removes it.
        Assert.Equal("stopped", RunningProgram.Json(_app.Post($"/api/plugins/showcase/tunnels/{id}/stop")).GetProperty("tunnels")[0].GetProperty("status").GetString());
        Assert.True(RunningProgram.Json(_app.Send(HttpMethod.Delete, $"/api/plugins/showcase/tunnels/{id}")).GetProperty("ok").GetBoolean());
        Assert.Empty(RunningProgram.Json(_app.Get("/api/plugins/showcase/state")).GetProperty("tunnels").EnumerateArray());
    }
    [Fact]
    public void The_demo_served_through_a_tunnel_echoes_a_public_websocket()
    {
        var demoPort = TestPaths.FreePort();
        Assert.True(RunningProgram.Json(_app.Post("/api/plugins/showcase/demo/start", new { port = demoPort })).GetProperty("running").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, _app.Post("/api/plugins/showcase/register", new { name = "demo", port = demoPort, password = "pw1" }).StatusCode);

        ClientWebSocket ws;
        var deadline = DateTime.UtcNow.AddSeconds(15);
        // A ClientWebSocket cannot connect again after a failure, so each attempt uses a new one.
        // Past the deadline the filter no longer matches and the error fails the test.
        while (true)
        {
            ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("Host", "demo.showcase.localhost");
            try { ws.ConnectAsync(new Uri($"ws://127.0.0.1:{_service.Port}/ws"), CancellationToken.None).Wait(); break; }
            catch (AggregateException) when (DateTime.UtcNow < deadline) { ws.Dispose(); Thread.Sleep(200); }
        }
        using var _ = ws;
        string Receive()
        {
            var buf = new byte[4096];
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // One receive with a 4096-byte buffer assumes each message fits in a single frame. It
            // has a 10-second timeout.
            var r = ws.ReceiveAsync(buf, cts.Token).Result;
            return Encoding.UTF8.GetString(buf, 0, r.Count);
        }
        // The demo greets on connect before anything is sent, then echoes each message with an
        // "echo: " prefix.
        Assert.Equal("hello from kebab showcase demo /ws echo", Receive());
        ws.SendAsync(Encoding.UTF8.GetBytes("hi"), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        Assert.Equal("echo: hi", Receive());
        // The WebSocket connection through the tunnel is counted in wsCount.
        Assert.Equal(1, RunningProgram.Json(_app.Get("/api/plugins/showcase/state")).GetProperty("tunnels")[0].GetProperty("wsCount").GetInt64());
        Assert.False(RunningProgram.Json(_app.Post("/api/plugins/showcase/demo/stop")).GetProperty("running").GetBoolean());
    }
}
