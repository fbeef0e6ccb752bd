/*
 * Exercises the cockpit stream routes of one running dalnolor over HTTP and WebSocket, and checks
 * every binary reply with CockpitStreamWire.TryParseFrame. The first test goes from the stream
 * summary to a diagnostic snapshot and a short clip. It then opens a remote session whose base URL
 * is this same server and reads it both as a snapshot and over WebSocket. The second test checks
 * that switching a diagnostic WebSocket to pull flow limits it to one frame per ready message.
 * WsReader reads whole messages with a wait limit, and a null result means nothing arrived in that
 * time.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using Kebab.Shared.Streaming;
using Kebab.Tests.Support;
using Xunit;

namespace Kebab.Tests.Cockpits;

public class CockpitStreamTests
{
    [Fact]
    public void Streams_summary_diagnostic_snapshot_clip_and_a_remote_session_on_the_same_server()
    {
        // Each test starts its own server, which is disposed when the method ends.
        using var server = new DalnolorProgram();
        var summary = RunningProgram.Json(server.Get("/api/core/streams"));
        Assert.Equal("KBS1", summary.GetProperty("protocol").GetString());

        var snapshot = server.Get("/api/core/streams/diagnostic/snapshot?width=320&height=180");
        Assert.Equal(HttpStatusCode.OK, snapshot.StatusCode);
        // The snapshot body is raw bytes rather than JSON, and the payload size stated in its
        // metadata must match the payload bytes actually carried.
        Assert.True(CockpitStreamWire.TryParseFrame(snapshot.Content.ReadAsByteArrayAsync().Result, out var frame));
        Assert.Equal("diagnostic", frame!.Metadata.Source);
        Assert.Equal(frame.Payload.Length, frame.Metadata.PayloadBytes);

        var clip = RunningProgram.Json(server.Get("/api/core/streams/diagnostic/clip?frames=3&fps=30"));
        Assert.Equal(3, clip.GetProperty("frames").GetInt32());
        // With frames=3 the items' sequence numbers must be exactly 0, 1, 2 in that order, so a
        // clip counts from zero.
        var sequences = clip.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("metadata").GetProperty("sequence").GetInt64()).ToArray();
        Assert.Equal(new long[] { 0, 1, 2 }, sequences);

        // The session points back at this server with its own token, so the remote snapshot still
        // comes from the local diagnostic source.
        var created = server.Post("/api/core/streams/remote-sessions", new { baseUrl = server.Url("/"), remoteToken = server.Token, source = "diagnostic" });
        var session = RunningProgram.Json(created).GetProperty("session");
        Assert.True(session.GetProperty("hasToken").GetBoolean());
        // The reply reports hasToken as true but must not echo the token itself anywhere in its
        // body.
        Assert.DoesNotContain(server.Token, created.Content.ReadAsStringAsync().Result);
        var remote = server.Get($"/api/core/streams/remote-sessions/{session.GetProperty("id").GetString()}/snapshot");
        Assert.Equal(HttpStatusCode.OK, remote.StatusCode);
        Assert.True(CockpitStreamWire.TryParseFrame(remote.Content.ReadAsByteArrayAsync().Result, out var remoteFrame));
        Assert.Equal("diagnostic", remoteFrame!.Metadata.Source);
        using (var ws = WsReader.Connect(server.Port, $"/ws/cockpit-stream/remote/{session.GetProperty("id").GetString()}?token={server.Token}"))
        {
            Assert.Equal("remote-diagnostic", JsonDocument.Parse(ws.NextText()).RootElement.GetProperty("source").GetString());
            // Text messages after the first one are skipped. The first non-text message must parse
            // as a frame, and a null from a timeout fails at the Value access.
            var proxied = ws.Next();
            while (proxied is { Type: WebSocketMessageType.Text }) proxied = ws.Next();
            Assert.True(CockpitStreamWire.TryParseFrame(proxied!.Value.Data, out _));
        }

        // Only the scheme differs from the valid request above, and an ftp base URL must get 400.
        var bad = server.Post("/api/core/streams/remote-sessions", new { baseUrl = "ftp://127.0.0.1/", remoteToken = "x" });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Fact]
    public void Diagnostic_websocket_sends_kbs1_frames_and_after_pull_only_one_frame_per_ready()
    {
        using var server = new DalnolorProgram();
        // With fps=30 the stream pushes frames unasked until the client changes the flow.
        using var ws = WsReader.Connect(server.Port, $"/ws/cockpit-stream/diagnostic?token={server.Token}&fps=30");
        Assert.Equal("hello", JsonDocument.Parse(ws.NextText()).RootElement.GetProperty("type").GetString());
        var first = ws.Next()!.Value;
        Assert.Equal(WebSocketMessageType.Binary, first.Type);
        Assert.True(CockpitStreamWire.TryParseFrame(first.Data, out _));

        ws.Send("{\"type\":\"stream-control\",\"flow\":\"pull\"}");
        // Frames already on the way drain, then the stream waits for a ready.
        var drained = 0;
        while (ws.Next(600) is not null) Assert.True(++drained < 100, "frames kept coming after pull");
        // The drain above ends at the first 600 ms gap, and fails once 100 frames arrive, since
        // that would mean pushing never stopped.
        ws.Send("{\"type\":\"ready\"}");
        var granted = ws.Next()!.Value;
        Assert.True(CockpitStreamWire.TryParseFrame(granted.Data, out _));
        // A null after a 600 ms wait shows that one ready granted exactly one frame.
        Assert.Null(ws.Next(600));
    }
}
