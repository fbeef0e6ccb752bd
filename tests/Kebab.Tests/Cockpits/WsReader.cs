using System.Net.WebSockets;
using System.Text;
using Xunit;

namespace Kebab.Tests.Cockpits;

/// <summary>
/// Reads whole WebSocket messages with a wait limit. A receive that outlives its wait is kept for
/// the next call, since cancelling it would abort the socket.
/// </summary>
internal sealed class WsReader : IDisposable
{
    public ClientWebSocket Socket { get; } = new();
    private Task<(WebSocketMessageType Type, byte[] Data)>? _pending;

    public static WsReader Connect(int port, string pathAndQuery)
    {
        var r = new WsReader();
        r.Socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}{pathAndQuery}"), CancellationToken.None).Wait(10000);
        return r;
    }

    /// <summary>Null when nothing arrived within the wait.</summary>
    public (WebSocketMessageType Type, byte[] Data)? Next(int waitMs = 10000)
    {
        _pending ??= ReceiveAsync();
        if (!_pending.Wait(waitMs)) return null;
        var result = _pending.Result;
        _pending = null;
        return result;
    }

    public string NextText(int waitMs = 10000)
    {
        var m = Next(waitMs) ?? throw new TimeoutException("no message");
        Assert.Equal(WebSocketMessageType.Text, m.Type);
        return Encoding.UTF8.GetString(m.Data);
    }

    public void Send(string text) =>
        Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);

    private async Task<(WebSocketMessageType, byte[])> ReceiveAsync()
    {
        var buffer = new byte[64 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await Socket.ReceiveAsync(buffer, CancellationToken.None);
            ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return (result.MessageType, ms.ToArray());
    }

    public void Dispose()
    {
        try { Socket.Abort(); } catch { }
        Socket.Dispose();
    }
}
