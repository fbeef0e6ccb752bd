using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Kebab.Shared.Ipc;
using Kebab.Shared.Protocol;

namespace Kebab.Shared.Cockpits.Browser;

/// <summary>
/// The cockpit's end of a browser broker's command channel: each call is a
/// <see cref="SharedCommand"/> on the broker's input ring, answered on its CDP reply ring under
/// the same correlation id. Errors that say the page session is gone are kept as the page fault.
/// </summary>
public sealed class CdpInputRingClient : IDisposable
{
    private const int RingCapacityBytes = 256 * 1024;
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(60);

    private readonly string _cockpitId;
    private readonly int _brokerPid;
    private readonly object _writeLock = new();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<string>> _pending = new();
    private readonly CancellationTokenSource _readerCts = new();
    private SharedRingBuffer? _input;
    private SharedRingBuffer? _replies;
    private Task? _reader;
    // A random start keeps this client's ids apart from answers left for an earlier client.
    private int _nextId = Random.Shared.Next(1, int.MaxValue / 2);
    private bool _disposed;

    public string? LastPageFault { get; private set; }
    public DateTime LastPageFaultUtc { get; private set; }
    public DateTime LastOkUtc { get; private set; }
    /// <summary>True after a page-session failure until the next successful command.</summary>
    public bool PageFaulted { get; private set; }

    public CdpInputRingClient(string cockpitId, int brokerPid)
    {
        _cockpitId = cockpitId ?? "";
        _brokerPid = brokerPid;
    }

    /// <summary>Sends a CDP or Kebab.* command and returns the JSON text of its result.</summary>
    public async Task<string> SendAsync(string method, object? @params, CancellationToken ct)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(CdpInputRingClient));
        EnsureAttached();
        var id = Interlocked.Increment(ref _nextId);
        if (id == 0) id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;
        try
        {
            var record = new SharedCommand
            {
                CorrelationId = id,
                Method = method ?? "",
                Params = @params == null ? null : JsonSerializer.SerializeToNode(@params, KebabJson.Options),
            }.Pack();
            WriteRecord(record);

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ReplyTimeout);
            using var reg = timeout.Token.Register(() => tcs.TrySetCanceled());
            string reply;
            try
            {
                reply = await tcs.Task.ConfigureAwait(false);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException($"broker {_brokerPid} did not answer {method} within {ReplyTimeout.TotalSeconds:0} s");
            }
            return ReadResult(method ?? "", reply);
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    private string ReadResult(string method, string reply)
    {
        var node = JsonNode.Parse(reply) as JsonObject;
        if (node != null && node.TryGetPropertyValue("error", out var error) && error != null)
        {
            var message = error.GetValueKind() == JsonValueKind.String ? error.GetValue<string>() : error.ToJsonString();
            if (IsPageFault(message))
            {
                LastPageFault = method + ": " + message;
                LastPageFaultUtc = DateTime.UtcNow;
                PageFaulted = true;
            }
            throw new InvalidOperationException(message);
        }
        LastOkUtc = DateTime.UtcNow;
        PageFaulted = false;
        return node?["result"]?.ToJsonString() ?? "{}";
    }

    private static bool IsPageFault(string message) =>
        message.Contains("CDP not ready", StringComparison.OrdinalIgnoreCase)
        || message.Contains("Session with given id not found", StringComparison.OrdinalIgnoreCase)
        || message.Contains("No target with given id", StringComparison.OrdinalIgnoreCase)
        || message.Contains("Target closed", StringComparison.OrdinalIgnoreCase);

    private void EnsureAttached()
    {
        lock (_writeLock)
        {
            if (_input != null) return;
            // Both rings are the broker's; before it made them this throws and the next call retries.
            var input = SharedRingBuffer.OpenProducer(IpcChannels.CockpitInputRingName(_brokerPid), RingCapacityBytes);
            try
            {
                _replies = SharedRingBuffer.OpenConsumer(IpcChannels.CdpReplyRingName(_brokerPid), RingCapacityBytes);
            }
            catch
            {
                input.Dispose();
                throw;
            }
            _input = input;
            var replies = _replies;
            _reader = Task.Run(() => ReadRepliesAsync(replies, _readerCts.Token));
        }
    }

    /// <summary>The whole record goes in one piece, once the broker has drained enough room.</summary>
    private void WriteRecord(byte[] record)
    {
        if (record.Length > RingCapacityBytes / 2)
            throw new ArgumentException($"command of {record.Length} bytes is too large for the input ring");
        var deadline = DateTime.UtcNow.AddSeconds(10);
        lock (_writeLock)
        {
            while (!_input!.TryWrite(record))
            {
                if (DateTime.UtcNow > deadline)
                    throw new InvalidOperationException($"CDP not ready: broker {_brokerPid} input ring is full (cockpit {_cockpitId})");
                Thread.Sleep(1);
            }
        }
    }

    private async Task ReadRepliesAsync(SharedRingBuffer ring, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        var records = new RingRecordReader(CdpReplyRingProtocol.MaxPayloadBytes);
        var idleMs = 0;
        while (!ct.IsCancellationRequested)
        {
            int read;
            try { read = ring.TryRead(buffer); }
            catch { read = 0; }
            if (read <= 0)
            {
                idleMs = Math.Min(idleMs + 1, 10);
                try { await Task.Delay(idleMs, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                continue;
            }
            idleMs = 0;
            records.Append(buffer.AsSpan(0, read));
            try
            {
                while (records.TryTake(out var id, out var body))
                {
                    // Answers for ids nobody waits on any more (timed out, or an earlier client) are dropped.
                    if (_pending.TryGetValue(id, out var tcs))
                        tcs.TrySetResult(Encoding.UTF8.GetString(body));
                }
            }
            catch (InvalidDataException)
            {
                // A torn stream cannot be resynchronised; what was buffered is dropped.
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _readerCts.Cancel(); } catch { }
        try { _reader?.Wait(TimeSpan.FromSeconds(1)); } catch { }
        foreach (var pending in _pending.Values)
            pending.TrySetException(new ObjectDisposedException(nameof(CdpInputRingClient)));
        lock (_writeLock)
        {
            try { _input?.Dispose(); } catch { }
            try { _replies?.Dispose(); } catch { }
        }
    }
}
