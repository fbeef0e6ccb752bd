using System.Collections.Concurrent;
using Kebab.Shared.Ipc;

namespace Kebab.DalnoLor;

/// <summary>
/// Shared hub that reads each Codex broker's output ring and fans the bytes out to every
/// WebSocket subscriber of that terminal.
///
/// Why a hub and not a reader per WebSocket: the broker publishes its output through a
/// Single-Producer/Single-Consumer ring, and that ring's contract is exactly one writer and one
/// reader. WebSockets can fan out to several clients on one terminal, so exactly one reader per
/// broker is the hard constraint and this class is how we honour it.
/// </summary>
internal static class TerminalOutputHub
{
    private const int RingCapacityBytes = 1048576;
    private const int ReadBufferBytes = 65536;
    private const int SubscriberQueueMaxBytes = 4 * 1024 * 1024;

    private static readonly Dictionary<int, Pump> Pumps = new();
    private static readonly object PumpsLock = new();

    /// <summary>
    /// Registers a new subscriber for a broker's output, starting the broker's single pump if there
    /// is not one already. Every WebSocket on the same terminal calls this and shares the pump, so
    /// the broker ring still has exactly one reader.
    /// </summary>
    internal static Subscription Subscribe(int brokerPid)
    {
        lock (PumpsLock)
        {
            // A pump that has been stopped stays in the dictionary until its thread reaches its
            // finally block. Checking Stopped here means a new subscriber gets a fresh pump
            // instead of a reader that is about to exit. The fresh pump then overwrites the old
            // entry below.
            if (Pumps.TryGetValue(brokerPid, out var existing) && !existing.Stopped)
            {
                var shared = new Subscription { Owner = existing };
                existing.Add(shared);
                return shared;
            }

            var pump = new Pump(brokerPid);
            var first = new Subscription { Owner = pump };
            pump.Add(first);
            Pumps[brokerPid] = pump;
            // Start runs while PumpsLock is held. If Run fails at once, its Unregister blocks on
            // the same lock until this registration is complete, so it can never run before the
            // pump is in the dictionary.
            pump.Start();
            return first;
        }
    }

    /// <summary>
    /// Called by a pump on its way out (broker exited or ring could not be opened) so a later
    /// <see cref="Subscribe"/> starts a fresh pump rather than attaching to a dead one.
    /// </summary>
    private static void Unregister(Pump pump)
    {
        lock (PumpsLock)
        {
            // The reference check matters when a stopped pump has already been replaced under the
            // same pid. Without it, the old pump's late Unregister would remove the new, live pump
            // from the dictionary.
            if (Pumps.TryGetValue(pump.Pid, out var current) && ReferenceEquals(current, pump))
            {
                Pumps.Remove(pump.Pid);
            }
        }
    }

    /// <summary>
    /// Explicit terminal close/kill path. Unlike a WebSocket reconnect, this stops the single
    /// ring reader for the given broker so it does not keep draining output after the user has
    /// requested that the terminal be closed.
    /// </summary>
    internal static void StopFor(int brokerPid)
    {
        lock (PumpsLock)
        {
            if (Pumps.TryGetValue(brokerPid, out var pump))
            {
                // This only sets a flag. The pump leaves its loop after the current read or sleep,
                // then unregisters itself and disposes the ring.
                pump.Stop();
            }
        }
    }

    /// <summary>Per-broker pump counters: subscriber count and forwarded/discarded byte totals.</summary>
    internal static object DiagnosticsSnapshot()
    {
        var pumps = new List<object>();
        lock (PumpsLock)
        {
            foreach (var entry in Pumps)
            {
                pumps.Add(new
                {
                    Pid = entry.Key,
                    Subscribers = entry.Value.SubscriberCount,
                    entry.Value.ForwardedBytes,
                    entry.Value.DiscardedBytes,
                });
            }
        }

        return pumps;
    }

    /// <summary>A subscription attached to a pump that is never started and never registered.</summary>
    internal static (Subscription, Pump) CreateDetachedSubscriptionForTests()
    {
        // Pid -1 is never added to Pumps, and Start is never called, so no ring is opened and no
        // thread runs.
        var pump = new Pump(-1);
        var subscription = new Subscription { Owner = pump };
        pump.Add(subscription);
        return (subscription, pump);
    }

    internal static int PumpCountForTests()
    {
        lock (PumpsLock)
        {
            return Pumps.Count;
        }
    }

    /// <summary>
    /// One consumer attachment. The owning WebSocket drains it with a short timeout in its own loop
    /// and decides when to unsubscribe (i.e. when that client's socket has died).
    /// </summary>
    internal sealed class Subscription : IDisposable
    {
        /// <summary>
        /// Subscribe and the test factory always set this before the subscription is handed out.
        /// </summary>
        internal Pump Owner = default!;
        // Byte-bounded, not chunk-bounded: the pump forwards up to 64 KiB per chunk, so a chunk-count
        // cap could let one slow subscriber hold far more than intended. Chunks are appended whole and
        // dropped whole.
        internal readonly ConcurrentQueue<byte[]> Queue = new();
        internal readonly SemaphoreSlim Signal = new(0);
        private int _queuedBytes;
        private long _droppedBytes;
        private bool _disposed;

        public long DroppedBytes => Interlocked.Read(ref _droppedBytes);

        /// <summary>Called by the pump thread. Never blocks the pump: a slow consumer sheds whole chunks from its own queue.</summary>
        internal void Enqueue(byte[] chunk)
        {
            if (_disposed || chunk == null || chunk.Length == 0)
            {
                return;
            }

            // The chunk goes into the queue before the semaphore is released. A Take that wakes on
            // the release therefore finds the chunk already there.
            Queue.Enqueue(chunk);
            int queued = Interlocked.Add(ref _queuedBytes, chunk.Length);
            Signal.Release();

            // Oldest chunks are dropped first, so a slow client loses older output and keeps the
            // newest. With 64 KiB chunks the 4 MiB cap holds about 64 of them. The loop also stops
            // once the queue is empty, even if the count is still over the cap.
            while (queued > SubscriberQueueMaxBytes && Queue.TryDequeue(out var dropped))
            {
                queued = Interlocked.Add(ref _queuedBytes, -dropped.Length);
                Interlocked.Add(ref _droppedBytes, dropped.Length);
                try
                {
                    // Each dropped chunk takes back one permit so the semaphore count keeps
                    // tracking the queue length. If the permits run ahead of the queue, Take sees
                    // a permit with nothing to dequeue and returns null early.
                    Signal.Wait(0);
                }
                catch
                {
                    // Shedding is best-effort.
                }
            }
        }

        /// <summary>Called by the owning WebSocket loop. Returns null on timeout or once disposed.</summary>
        public byte[]? Take(int timeoutMs)
        {
            if (_disposed)
            {
                return null;
            }

            try
            {
                if (!Signal.Wait(timeoutMs))
                {
                    return null;
                }
            }
            catch (ObjectDisposedException)
            {
                return null;
            }

            // This can happen when shedding removed a chunk but took back no permit. The caller
            // sees it the same way as a timeout.
            if (!Queue.TryDequeue(out var chunk))
            {
                return null;
            }

            Interlocked.Add(ref _queuedBytes, -chunk.Length);
            return chunk;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Removal stops future Enqueue calls from the pump's next snapshot. A snapshot already
            // taken may still enqueue once, and the _disposed check drops that chunk.
            Owner?.Remove(this);
        }
    }

    /// <summary>One background thread per broker, owning that broker's single ring reader.</summary>
    internal sealed class Pump
    {
        internal readonly int Pid;
        private readonly object _lock = new();
        private readonly List<Subscription> _subscribers = new();
        private volatile bool _stop;
        private Thread? _thread;

        internal long ForwardedBytes;
        internal long DiscardedBytes;

        internal Pump(int pid)
        {
            Pid = pid;
        }

        internal bool Stopped => _stop;
        internal int SubscriberCount { get { lock (_lock) return _subscribers.Count; } }

        internal void Add(Subscription sub)
        {
            lock (_lock)
            {
                _subscribers.Add(sub);
            }
        }

        internal void Remove(Subscription sub)
        {
            lock (_lock)
            {
                _subscribers.Remove(sub);
            }
        }

        internal void Stop()
        {
            _stop = true;
        }

        internal void Start()
        {
            if (_thread != null)
            {
                // A pump is single-use. Once Run has exited, the pump is replaced rather than
                // restarted, because the ring allows exactly one reader.
                throw new InvalidOperationException("pump already started");
            }

            _thread = new Thread(Run)
            {
                IsBackground = true,
                Name = $"pty-out-pump-{Pid}",
            };
            _thread.Start();
        }

        private void Run()
        {
            SharedRingBuffer ring;
            try
            {
                // The ring name must match the one the broker creates for this pid. The capacity
                // must also match that ring's size.
                ring = SharedRingBuffer.OpenConsumer($"kebab-broker-pid{Pid}-out", RingCapacityBytes);
            }
            catch (Exception ex)
            {
                // The error is logged only to standard error. Callers see nothing except a
                // subscription that never receives data.
                System.Console.Error.WriteLine($"[dalnolor] output pump could not open ring for broker {Pid}: {ex.Message}");
                Unregister(this);
                return;
            }

            var buffer = new byte[ReadBufferBytes];

            // The broker creates its ring and starts writing immediately, and the first WebSocket for
            // a terminal can attach an arbitrarily long time later. Drain whatever backlog is already
            // in the ring before forwarding live output.
            try
            {
                while (ring.TryRead(buffer) > 0)
                {
                    // discard: there are no subscribers yet
                }
            }
            catch
            {
                // Best-effort: a broker that already left just yields an empty ring.
            }

            // The leftover overflow flag describes bytes we just discarded and would make the first
            // live read report lost data.
            try
            {
                ring.ClearOverflowFlag();
            }
            catch
            {
                // Best-effort.
            }

            // This is the time of the last non-empty read. It drives the idle backoff even when
            // that output was discarded for lack of subscribers.
            long lastOutputTick = Environment.TickCount64;

            try
            {
                while (!_stop)
                {
                    int read;
                    try
                    {
                        read = ring.TryRead(buffer);
                    }
                    catch (Exception ex)
                    {
                        // Surface the loss rather than exiting silently: the owning WebSocket loop only
                        // sees its subscription's queue go quiet, not the cause.
                        System.Console.Error.WriteLine($"[dalnolor] output pump read error for broker {Pid}: {ex.Message}");
                        return;
                    }

                    if (read == 0)
                    {
                        // Idle backoff: 1 ms while output is flowing, 4 ms through a lull, 15 ms
                        // once the terminal has been quiet for a few seconds.
                        var idle = Environment.TickCount64 - lastOutputTick;
                        try
                        {
                            // For example, 200 ms after the last output the pump sleeps 1 ms. At 1
                            // s it sleeps 4 ms, and from 3 s onward it sleeps 15 ms. This trades
                            // latency on the first keystroke echo after a lull against CPU use.
                            Thread.Sleep(idle < 300 ? 1 : (idle < 3000 ? 4 : 15));
                        }
                        catch
                        {
                            return;
                        }

                        continue;
                    }

                    lastOutputTick = Environment.TickCount64;

                    Subscription[] snapshot;
                    lock (_lock)
                    {
                        // Enqueue runs on a copy outside the lock. A WebSocket that adds or
                        // disposes a subscription therefore never waits behind a fan-out.
                        snapshot = _subscribers.Count == 0 ? Array.Empty<Subscription>() : _subscribers.ToArray();
                    }

                    if (snapshot.Length == 0)
                    {
                        // No client is watching right now; the bytes are intentionally discarded. A
                        // client that reconnects gets a fresh subscription.
                        DiscardedBytes += read;
                        continue;
                    }

                    // The read buffer is reused on the next iteration, so each read gets its own
                    // array. That one array is shared by every subscriber and must not be modified
                    // after it is queued.
                    var chunk = new byte[read];
                    Buffer.BlockCopy(buffer, 0, chunk, 0, read);
                    // This is counted once per read, not once per subscriber.
                    ForwardedBytes += read;

                    foreach (var sub in snapshot)
                    {
                        sub.Enqueue(chunk);
                    }
                }
            }
            finally
            {
                // This runs on every exit path, including Stop, a read error and an interrupted
                // sleep. Existing subscriptions stay attached to the dead pump and simply go
                // quiet, so clients must resubscribe to get a new reader.
                Unregister(this);
                try
                {
                    ring.Dispose();
                }
                catch
                {
                    // best-effort teardown
                }
            }
        }
    }
}
