using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Threading.Channels;
using Kebab.Shared.Ws;

namespace Kebab.Broker;

/// <summary>One websocket client. Frames queue up and one sender writes them in order, so a
/// slow client never holds up the terminal that produces them.</summary>
internal sealed class WsPeer
{
    private readonly Channel<(byte[] Bytes, bool Text)> _outbox = Channel.CreateUnbounded<(byte[], bool)>();

    public WsPeer(WebSocket socket) => Socket = socket;

    public WebSocket Socket { get; }

    /// <summary>Queues a frame built by <see cref="WebSocketFrame"/>: Text true goes as a text
    /// message (terminal output), false as a binary one (the resize control message).</summary>
    public void Enqueue((byte[] Bytes, bool Text) frame) => _outbox.Writer.TryWrite(frame);

    public void Complete() => _outbox.Writer.TryComplete();

    public async Task RunSenderAsync()
    {
        try
        {
            await foreach (var (bytes, text) in _outbox.Reader.ReadAllAsync())
            {
                if (Socket.State != WebSocketState.Open) break;
                await Socket.SendAsync(bytes, text ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, CancellationToken.None);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }
}

internal static partial class Program
{
    /// <summary>Websocket clients of each terminal, by session id.</summary>
    private static readonly ConcurrentDictionary<string, List<WsPeer>> TerminalPeers = new(StringComparer.Ordinal);

    /// <summary>
    /// WS /ws/terminal/{id}: the terminal's output goes out as it comes, and what the client
    /// sends (raw text, binary, or {type:"terminal-input"|"resize"|"terminal-ws-ping"}) goes in.
    /// A frame carrying clientId and seq is typed once even when the client sends it again.
    /// </summary>
    private static async Task HandleWebSocketAsync(HttpListenerContext ctx, string sessionId)
    {
        if (!Sessions.TryGetValue(sessionId, out var session))
        {
            ctx.Response.StatusCode = 404;
            ctx.Response.Close();
            return;
        }

        WebSocket socket;
        try
        {
            socket = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        }
        catch (Exception ex)
        {
            Log($"[ws] {sessionId} upgrade failed: {ex.Message}");
            try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { }
            return;
        }

        var peer = new WsPeer(socket);
        var peers = TerminalPeers.GetOrAdd(sessionId, _ => new List<WsPeer>());
        lock (peers) peers.Add(peer);
        var sender = peer.RunSenderAsync();
        var buffer = new byte[64 * 1024];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close) break;

                var frame = WebSocketFrame.Decode(message.ToArray(), result.MessageType == WebSocketMessageType.Binary);
                if (frame.Kind == WsFrameKind.Pty)
                {
                    if (frame.HasReliableId && !ReliableTerminalFrames.TryAdd($"{sessionId}|{frame.ClientId}|{frame.Seq}", 0))
                        continue;
                    if (frame.Text.Length == 0) continue;
                    try
                    {
                        session.Write(frame.Text);
                        session.HumanInput.ApplyText(frame.Text, NowMs());
                    }
                    catch (Exception ex)
                    {
                        Log($"[ws] {sessionId} input dropped: {ex.Message}");
                    }
                }
                else if (frame.Kind == WsFrameKind.Control && frame.Type == "resize" && frame.Cols > 0 && frame.Rows > 0)
                {
                    session.Resize(frame.Cols, frame.Rows);
                    BroadcastResize(sessionId, peer, session.Cols, session.Rows);
                    PersistRunningTerminalsState("resize");
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or HttpListenerException or ObjectDisposedException)
        {
        }
        finally
        {
            lock (peers) peers.Remove(peer);
            peer.Complete();
            await sender;
            try
            {
                if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch { }
            socket.Dispose();
        }
    }

    /// <summary>Tells a terminal's websocket clients (but <paramref name="except"/>, who asked
    /// for it) its new size.</summary>
    private static void BroadcastResize(string sessionId, WsPeer? except, int cols, int rows) =>
        SendToPeers(sessionId, except, WebSocketFrame.BuildResize(cols, rows));

    private static void SendToPeers(string sessionId, WsPeer? except, (byte[] Bytes, bool Text) frame)
    {
        if (!TerminalPeers.TryGetValue(sessionId, out var peers)) return;
        lock (peers)
        {
            foreach (var peer in peers)
                if (!ReferenceEquals(peer, except)) peer.Enqueue(frame);
        }
    }
}
