/*
 * Speaks the Chrome DevTools Protocol over one `ClientWebSocket`. Each request gets the next id
 * from a shared counter and is written under a shared lock. It completes when a single background
 * read loop receives a reply carrying that id. `ConnectAsync` creates the root session and starts
 * that loop; `ForSession` makes lightweight views that share the socket, routing state,
 * cancellation source and loop, differing only in the session id added to outgoing frames. Events
 * reach one handler per method name for all sessions of a socket, and disposing any of these
 * sessions shuts down the shared socket.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Kebab.Shared.Cockpits.Browser.Cdp;

/// <summary>
/// State shared by a root session and all of its children. The write lock admits one send at a
/// time, since a `ClientWebSocket` allows only one outstanding send.
/// </summary>
internal sealed class CdpRouting
{
    /// <summary>
    /// A field rather than a property so `Interlocked.Increment` can take it by reference; the
    /// first id issued is 1.
    /// </summary>
    public int NextId;
    public readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode?>> Pending = new();
    /// <summary>
    /// Holds one handler per event name: a later `On` for the same name replaces the earlier one,
    /// across every session sharing this routing.
    /// </summary>
    public readonly ConcurrentDictionary<string, EventHandler<JsonNode?>> EventHandlers = new();
    public readonly SemaphoreSlim WriteLock = new(1, 1);
}

/// <summary>
/// Chrome DevTools Protocol over one WebSocket. Child sessions share the socket, the request
/// routing and the write lock of the root session.
/// </summary>
public sealed class CdpSession : IAsyncDisposable
{
    private readonly ClientWebSocket _ws;
    private readonly Uri _endpoint;
    private readonly CancellationTokenSource _readCts;
    private readonly CdpRouting _routing;
    private Task? _readLoop;

    public string SessionId { get; }
    public string TargetId { get; }
    /// <summary>
    /// The root is built with an empty id, and the constructor turns a null id into "", so a child
    /// given null or "" also reports as root.
    /// </summary>
    public bool IsRoot => SessionId == "";

    private CdpSession(ClientWebSocket ws, Uri endpoint, string sessionId, string targetId, CdpRouting routing, CancellationTokenSource readCts)
    {
        _ws = ws;
        _endpoint = endpoint;
        SessionId = sessionId ?? "";
        TargetId = targetId ?? "";
        // The shown callers always pass both; the fallbacks only cover a null argument.
        _routing = routing ?? new CdpRouting();
        _readCts = readCts ?? new CancellationTokenSource();
    }

    public static async Task<CdpSession> ConnectAsync(Uri devtoolsWsUrl, CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        // A 20-second keep-alive interval keeps an idle DevTools connection pinged.
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        await ws.ConnectAsync(devtoolsWsUrl, ct).ConfigureAwait(false);
        var routing = new CdpRouting();
        var readCts = new CancellationTokenSource();
        var session = new CdpSession(ws, devtoolsWsUrl, "", "", routing, readCts);
        // The loop is started only after construction because it runs on the session instance. Its
        // exceptions are handled inside, so the task does not fault.
        session._readLoop = Task.Run(() => session.ReadLoopAsync(readCts.Token));
        return session;
    }

    /// <summary>
    /// Opens no new socket and starts no new loop. Replies are matched by id through the shared
    /// pending map, so the root's loop completes a child's requests.
    /// </summary>
    public CdpSession ForSession(string sessionId, string targetId)
        => new(_ws, _endpoint, sessionId, targetId, _routing, _readCts) { _readLoop = _readLoop };

    public async Task<JsonNode?> SendAsync(string method, object? @params = null, CancellationToken ct = default)
    {
        // Ids are unique across all sessions of one socket because the counter is shared;
        // `Interlocked.Increment` wraps past `int.MaxValue` instead of throwing.
        var id = Interlocked.Increment(ref _routing.NextId);
        var frame = new JsonObject { ["id"] = id, ["method"] = method };
        if (@params is not null) frame["params"] = JsonSerializer.SerializeToNode(@params, KebabJson.Options);
        // Only child sessions add `sessionId`; root frames address the browser connection itself.
        if (!string.IsNullOrEmpty(SessionId)) frame["sessionId"] = SessionId;

        // Asynchronous continuations keep the caller's code from running inline on the read loop,
        // which would stall reading of further frames.
        var tcs = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a reply that arrives right after the send still finds its
        // entry.
        _routing.Pending[id] = tcs;
        var bytes = Encoding.UTF8.GetBytes(frame.ToJsonString(KebabJson.Options));
        await SendBytesAsync(bytes, ct).ConfigureAwait(false);

        // If the token fires while waiting, the await ends as cancelled. An already-cancelled
        // token runs the callback at once.
        using var reg = ct.Register(() => tcs.TrySetCanceled(ct));
        return await tcs.Task.ConfigureAwait(false);
    }

    public void On(string eventName, EventHandler<JsonNode?> handler)
        => _routing.EventHandlers[eventName] = handler;

    public void Off(string eventName) => _routing.EventHandlers.TryRemove(eventName, out _);

    // ---- internals ------------------------------------------------------------------------

    private SemaphoreSlim _writeLock => _routing.WriteLock;

    private async Task SendBytesAsync(byte[] bytes, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _ws.SendAsync(bytes, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Receives in 64 KiB pieces and joins fragments into one buffer that is reset for each
    /// message, so replies larger than the buffer still parse whole.
    /// </summary>
    private async Task ReadLoopAsync(CancellationToken ct)
    {
        var buf = new byte[64 * 1024];
        using var ms = new MemoryStream();
        try
        {
            while (!ct.IsCancellationRequested && _ws.State == WebSocketState.Open)
            {
                ms.SetLength(0);
                WebSocketReceiveResult r;
                do
                {
                    r = await _ws.ReceiveAsync(buf, ct).ConfigureAwait(false);
                    // If a Close frame arrives partway through, every pending request is failed
                    // and the loop returns.
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        FailPending();
                        return;
                    }
                    ms.Write(buf, 0, r.Count);
                }
                while (!r.EndOfMessage);

                JsonNode? frameNode;
                // Frames that are not valid JSON, or that are not JSON objects, are skipped
                // without ending the loop.
                try { frameNode = JsonNode.Parse(ms.ToArray()); }
                catch { continue; }
                if (frameNode is not JsonObject frame) continue;

                // A frame with a numeric id is a reply; a frame with a method and no id is an
                // event. A reply whose id is not pending is dropped.
                if (frame.TryGetPropertyValue("id", out var idNode) && idNode is not null &&
                    idNode.GetValueKind() == JsonValueKind.Number)
                {
                    var id = idNode.GetValue<int>();
                    if (_routing.Pending.TryRemove(id, out var pend))
                    {
                        // A non-null `error` fails the request with the error object's JSON text;
                        // otherwise the `result` node, or null if absent, is returned.
                        if (frame.TryGetPropertyValue("error", out var err) && err is not null)
                            pend.TrySetException(new CdpRpcException(err.ToJsonString()));
                        else
                            pend.TrySetResult(frame["result"]);
                    }
                }
                else if (frame.TryGetPropertyValue("method", out var mNode) && mNode is not null)
                {
                    // Events are routed via _routing.EventHandlers.
                    var method = mNode.GetValue<string>();
                    // The environment variable is read for every event, so tracing follows its
                    // current value.
                    var traceEvents = Environment.GetEnvironmentVariable("KEBAB_CDP_TRACE") == "1";
                    if (traceEvents)
                    {
                        var sid = frame.TryGetPropertyValue("sessionId", out var s) ? s?.GetValue<string>() ?? "" : "";
                        var hasHandler = _routing.EventHandlers.ContainsKey(method);
                        Console.WriteLine($"[cdp] event method={method} sid={sid} handler={(hasHandler ? "yes" : "no")}");
                    }
                    if (_routing.EventHandlers.TryGetValue(method, out var ev))
                    {
                        try
                        {
                            // CDP carries the receiving session id at the TOP level (sibling to
                            // method/params), not inside params. Inject it so handlers can tell
                            // which attached session the event came from.
                            var @params = frame["params"];
                            // The injected id is added only when params is an object and the
                            // top-level sessionId is a string; it changes the same params node the
                            // handler receives.
                            if (@params is JsonObject paramsObj
                                && frame.TryGetPropertyValue("sessionId", out var sidNode)
                                && sidNode is not null
                                && sidNode.GetValueKind() == JsonValueKind.String)
                            {
                                paramsObj["__kebabCdpSessionId"] = sidNode.GetValue<string>() ?? "";
                            }
                            // Runs synchronously on the read loop, and the sender is always the
                            // root session that owns the loop, never the child that registered the
                            // handler.
                            ev(this, @params);
                        }
                        catch { /* handler faults are ignored */ }
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // Socket died: fail every in-flight request and drop out.
            FailPending();
        }
    }

    /// <summary>
    /// Only completes the requests; entries stay in the map, and already-completed ones are left as
    /// they are.
    /// </summary>
    private void FailPending()
    {
        foreach (var kv in _routing.Pending)
            kv.Value.TrySetException(new CdpRpcException("CDP socket closed unexpectedly"));
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling the shared source stops the read loop for the root and every child at once.
        try { _readCts.Cancel(); } catch { /* ignore */ }
        try
        {
            if (_ws.State == WebSocketState.Open)
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false);
        }
        catch { /* ignore */ }
        // The socket is disposed even when closing failed, and errors from cancel or close are
        // swallowed.
        _ws.Dispose();
    }
}

/// <summary>
/// The message carries either the CDP error object as JSON text or the socket-closed notice.
/// </summary>
public sealed class CdpRpcException : Exception
{
    public CdpRpcException(string message) : base(message) { }
}
