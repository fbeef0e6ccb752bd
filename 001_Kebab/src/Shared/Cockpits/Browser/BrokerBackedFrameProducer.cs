using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Kebab.Shared.Ipc;
using Kebab.Shared.Streaming;

namespace Kebab.Shared.Cockpits.Browser
{
    /// <summary>
    /// Client-side producer that attaches to the per-broker shared frame
    /// ring written by VisualBrowser's ring publisher and exposes it as a
    /// <see cref="IRawFrameProducer"/>. This is how kebab and the
    /// standalone VisualBrowser share ONE CDP session per Chrome: the
    /// broker owns the CDP screencast and publishes frames; every host
    /// (kebab, VisualBrowser's own server) attaches here instead of
    /// spinning up its own CdpFrameProducer (which would conflict with
    /// the broker's CDP on the same debug port).
    /// </summary>
    public sealed class BrokerBackedFrameProducer : IRawFrameProducer, IDisposable
    {
        // Use the same ring geometry as the broker's frame publisher.
        // The broker can carry enough page frames plus a standalone
        // viewer frame. A larger payload lane keeps one close-up JPEG
        // from vanishing while smaller page frames are flowing, while
        // the extra preallocated ring is still only about 16 MB.
        private static int FrameRingSlotCount => BrokerFrameRingGeometry.SlotCount;
        private static int FrameRingSlotCapacityBytes => BrokerFrameRingGeometry.SlotCapacityBytes;

        private readonly string _cockpitId;
        private readonly int _brokerPid;
        private readonly string _ringName;
        private readonly object _attachLock = new();
        private SharedFrameRing? _ring;
        private bool _disposed;

        // Metrics surfaced via GetMetrics(). The broker publishes
        // CDP screencast frames directly to the ring; the only pacing
        // done here is the per-consumer pacer in ReadFramesAsync,
        // whose skipped frames are counted in _pacedFrames.
        private long _totalFrames;
        private long _droppedFrames;
        private long _pacedFrames;
        private long _encodedBytesThisSecond;
        private long _lastSecondBytes;
        private DateTime _lastSecondReset = DateTime.UtcNow;
        private DateTime? _lastFrameAt;
        private double _emaFps;

        public string SourceId => "broker-" + _cockpitId;

        /// <summary>Cockpit-tab routing: which CDP target this cockpit
        /// is "focused on". When set to a non-empty value, frames
        /// arriving from the broker ring with a DIFFERENT TargetId are
        /// dropped at this layer (the broker tags every published frame
        /// with the source target's id; see BrokerFrameRecord.Pack).
        /// Frames with an empty TargetId pass through unconditionally
        /// for backward compatibility with any pre-tagging producer.
        /// Empty viewing-target preserves the original single-cockpit
        /// behaviour: every frame is forwarded.</summary>
        private readonly object _lastFrameLock = new();
        // Cache the last RawFrame to support keyframe replay. When
        // downstream (socket client) reconnects, it calls TryTakeLatest
        // which sees the same seq as checked last, hitting the
        // "Thread.Sleep(1) + continue" path forever. A tab caller that
        // flips focus expects the new tab to paint —
        // without keyframes the new tab's last frame is stuck and the
        // WPF window shows the old content. The cache lets us replay.
        private RawFrame _lastFrame;
        private readonly object _tabLock = new();
        private string _viewingTargetId = "";
        private long _keyFrameRequests;
        private long _injectedSeq;
        private readonly Dictionary<string, RawFrame> _lastFrameByTarget = new();

        public BrokerBackedFrameProducer(string cockpitId, int brokerPid)
        {
            if (string.IsNullOrEmpty(cockpitId)) throw new ArgumentException("cockpitId required");
            if (brokerPid <= 0) throw new ArgumentException("brokerPid required");
            _cockpitId = cockpitId;
            _brokerPid = brokerPid;
            // The ring name depends only on the broker pid, so every producer for one broker reads
            // the same ring whatever its cockpitId.
            _ringName = BrokerFrameRingGeometry.RingName(brokerPid);
        }

        private static RawFrame CreateJpegFrame(long seq, byte[] jpeg, string targetId, bool isKeyFrame = false)
        {
            JpegFrameDimensions.TryRead(jpeg, out int w, out int h);
            return new RawFrame
            {
                Seq = seq,
                CapturedAt = DateTime.UtcNow.ToString("O"),
                Width = w,
                Height = h,
                Codec = "jpeg",
                IsKeyFrame = isKeyFrame,
                Payload = jpeg,
                TargetId = targetId ?? ""
            };
        }

        /// <summary>Set the cockpit's currently-viewing CDP target id.
        /// When non-empty, only frames whose TargetId matches will be
        /// returned from TryTakeLatest. When empty/null, every frame
        /// from the broker ring is forwarded (broker default behaviour).
        /// Called by the cockpit tab UI when the user activates a
        /// different tab. Old/stale messages from the previous target
        /// will be dropped at the ring-read boundary — no AnyNet/socket
        /// hop, no JPEG decode happens.</summary>
        public void SetViewingTarget(string? targetId)
        {
            // Null is stored as empty, so clearing the target and passing null both mean
            // unfiltered.
            lock (_tabLock) _viewingTargetId = targetId ?? "";
        }

        public string GetViewingTarget()
        {
            lock (_tabLock) return _viewingTargetId ?? "";
        }

        /// <summary>Lock-guarded read against the shared ring.
        /// Handles concurrent disposal gracefully.</summary>
        private bool TryReadRing(byte[] buffer, out int count, out long sequence)
        {
            lock (_attachLock)
            {
                if (_disposed) { count = 0; sequence = 0; return false; }
                if (_ring == null)
                {
                    // The consumer is opened lazily on first use and reused until Dispose. Slot
                    // count and capacity must match the writer's layout for the same named ring.
                    try { _ring = SharedFrameRing.OpenConsumer(_ringName, FrameRingSlotCount, FrameRingSlotCapacityBytes); }
                    catch { count = 0; sequence = 0; return true; }
                }
                count = _ring.TryRead(buffer);
                // A sequence is queried only when bytes were read. A zero count reports sequence
                // 0.
                sequence = count > 0 ? _ring.LastReadSeq() : 0;
                return true;
            }
        }

        /// <summary>Current ring-writer seq without consuming.
        /// Used by stream coordinators to detect writer restarts and to
        /// build ring-seq-based TakeReadySequence cursors on the
        /// broker-backed hot path. Returns 0 when disposed or when the
        /// ring cannot be opened — caller treats that as "no writer activity."</summary>
        public long WriterSeq()
        {
            lock (_attachLock)
            {
                if (_disposed) return 0;
                try
                {
                    if (_ring == null)
                        _ring = SharedFrameRing.OpenConsumer(_ringName, FrameRingSlotCount, FrameRingSlotCapacityBytes);
                }
                catch { return 0; }
                // The ring is non-null here, because a failed open has already returned 0.
                return _ring!.CurrentWriterSeq();
            }
        }

        public RawFrame TryTakeLatest(byte[] buffer, ref long cursor)
        {
            int count;
            lock (_attachLock)
            {
                if (_disposed) return null;
                try
                {
                    if (_ring == null)
                        _ring = SharedFrameRing.OpenConsumer(_ringName, FrameRingSlotCount, FrameRingSlotCapacityBytes);
                }
                catch { return null; }
                // The lock covers only the ring access. Unpacking, metrics and caching run outside
                // it, so Dispose and other readers wait on the ring call alone.
                count = _ring.TryReadLatest(buffer, ref cursor);
            }
            if (count <= 0) return null;
            if (!BrokerFrameRecord.TryUnpack(buffer, count, out var payload, out var recTargetId)) return null;
            RecordFrame(payload.Length);
            // The advanced cursor becomes the frame's Seq, so Seq follows the caller's ring cursor
            // rather than a counter of this producer.
            RawFrame frame = CreateJpegFrame(cursor, payload, recTargetId);
            // Caching comes before the target filter, so frames for tabs not being viewed still
            // fill the per-target cache and a later tab switch can replay them.
            CacheLatestFrame(frame);

            // Cockpit-tab routing: drop frames whose target doesn't match
            // the cockpit's current viewing-target. This is the "no IPC
            // for stale messages" guarantee — a backlog of frames from
            // other tabs gets discarded here without
            // ever reaching the JPEG decode + WPF render path.
            if (!ShouldEmitTarget(recTargetId)) return null;

            return frame;
        }

        public async Task<RawFrame> CaptureOnceAsync(FrameRequest req, CancellationToken ct)
        {
            // The broker is authoritative for the live CDP socket. When the
            // browser-only stream is not active, the ring is expected to be
            // quiet. A screenshot request can be one-shot: wait briefly for
            // an actual frame if one is about to arrive, but never spin the
            // ring or introduce a second CDP owner while idle.
            var buf = new byte[FrameRingSlotCapacityBytes];
            // The deadline only ends the wait on an empty read. While frames for other targets
            // keep arriving, the loop goes on reading until cancellation, disposal or an empty
            // read after the deadline.
            var deadline = DateTime.UtcNow.AddMilliseconds(250);
            while (!ct.IsCancellationRequested)
            {
                if (!TryReadRing(buf, out var count, out var readSeq)) break;
                if (count > 0)
                {
                    if (BrokerFrameRecord.TryUnpack(buf, count, out var payload, out var targetId))
                    {
                        RecordFrame(payload.Length);
                        RawFrame snapshot = CreateJpegFrame(readSeq, payload, targetId);
                        CacheLatestFrame(snapshot);
                        if (ShouldEmitTarget(targetId)) return snapshot;
                    }
                    // Foreign or corrupted frame: keep polling the ring.
                }
                else if (DateTime.UtcNow >= deadline) break;
                else
                {
                    // At 20 ms per poll, an idle ring gets roughly a dozen empty reads before the
                    // 250 ms deadline.
                    try { await Task.Delay(20, ct).ConfigureAwait(false); }
                    catch { break; }
                }
            }
            // Timeout, cancellation and disposal all end here with an empty payload rather than
            // null. Seq, Width and Height stay 0, and callers detect the miss by Payload.Length ==
            // 0.
            return new RawFrame
            {
                Codec = "jpeg",
                Payload = Array.Empty<byte>(),
                CapturedAt = DateTime.UtcNow.ToString("O")
            };
        }

        /// <summary>Stream mode: tight poll loop over the shared ring,
        /// paced per consumer. The broker ensures a single CDP socket on
        /// the target page, so consumers all share one source.</summary>
        public async IAsyncEnumerable<RawFrame> ReadFramesAsync(
            FrameRequest req,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
        {
            var buf = new byte[FrameRingSlotCapacityBytes];

            // Per-consumer pacer: minimum interval between frames emitted
            // to _this_ consumer, derived from the requested fps.
            int pacedIntervalMs = (req?.ClampedFps ?? 0) > 0
                ? Math.Max(1, 1000 / req!.ClampedFps)
                : 33;  // default 30fps pacing for the broker path
            DateTime nextReady = DateTime.MinValue;
            int idle = 0;

            while (!ct.IsCancellationRequested)
            {
                // Fresh-replay on keyframe request: when RequestKeyFrame()
                // has been called, emit the last cached frame stamped as a
                // fresh keyframe so the client sees the latest visual
                // content immediately, rather than waiting for the very
                // next CDP screencast frame.
                if (Interlocked.Exchange(ref _keyFrameRequests, 0) > 0 && TryGetLastFrame() is { Payload.Length: > 0 } lastFrame)
                {
                    // The replay skips both the target filter and the pacer and leaves nextReady
                    // untouched. When the viewing target has no cached frame, the global last
                    // frame is replayed whatever its TargetId.
                    yield return CloneForReplay(lastFrame);
                    continue;
                }

                if (!TryReadRing(buf, out var count, out var readSeq)) break;
                if (count == 0)
                {
                    // The idle backoff grows 1, 2, 3, 4 ms and stays at 4. Any non-empty read
                    // resets it.
                    idle = Math.Min(idle + 1, 4);
                    try { await Task.Delay(idle, ct).ConfigureAwait(false); }
                    catch { break; }
                    continue;
                }
                idle = 0;
                // Records that fail to unpack are skipped before RecordFrame, so they count in no
                // metric.
                if (!BrokerFrameRecord.TryUnpack(buf, count, out var payload, out var recTargetId)) continue;
                RecordFrame(payload.Length);
                RawFrame frame = CreateJpegFrame(readSeq, payload, recTargetId);
                CacheLatestFrame(frame);

                // Cockpit-tab routing: drop frames whose target doesn't
                // match the cockpit's viewing-target. The ring read
                // already advances the cursor past this frame, so the
                // next iteration picks up the freshest anyway. No
                // back-pressure: the loop is tight enough that discarding
                // a non-viewed frame is sub-microsecond.
                if (!ShouldEmitTarget(recTargetId)) continue;

                // Per-consumer pacer: skip frames that arrive faster than
                // the requested fps. The first frame always passes since
                // nextReady starts at DateTime.MinValue.
                DateTime now = DateTime.UtcNow;
                if (now < nextReady)
                {
                    // A paced-out frame has already been counted in TotalFrames and cached,
                    // because RecordFrame and CacheLatestFrame ran above.
                    _pacedFrames++;
                    continue;
                }
                // The next slot is measured from this emit, not from the previous slot, so a late
                // frame never causes a catch-up burst. The delivered rate can fall below the
                // requested one.
                nextReady = now.AddMilliseconds(pacedIntervalMs);
                yield return frame;
            }
        }

        public FrameSourceMetrics GetMetrics()
        {
            var now = DateTime.UtcNow;
            // The byte window rolls only when GetMetrics is called. If it is polled rarely,
            // EncodedBytesPerSec holds the bytes of the whole span since the previous roll.
            if ((now - _lastSecondReset).TotalMilliseconds >= 1000)
            {
                _lastSecondBytes = Interlocked.Exchange(ref _encodedBytesThisSecond, 0);
                _lastSecondReset = now;
            }
            return new FrameSourceMetrics
            {
                Fps = _emaFps,
                TotalFrames = Interlocked.Read(ref _totalFrames),
                LastFrameAgeMs = _lastFrameAt.HasValue ? (now - _lastFrameAt.Value).TotalMilliseconds : 0,
                EncodedBytesPerSec = _lastSecondBytes,
                DroppedFrames = Interlocked.Read(ref _droppedFrames),
                PacedFrames = Interlocked.Read(ref _pacedFrames),
                SourcePath = _ringName,
                SkippedDuplicateFrames = 0,
            };
        }

        public void RequestKeyFrame()
        {
            // Bump the keyframe-request counter. ReadFramesAsync's loop
            // (top of while) checks this each iteration and, on positive,
            // emits the cached last frame stamped with a fresh
            // CapturedAt timestamp via CloneForReplay(). The Payload is
            // referenced (not deep-copied) — RawFrame's Payload is a
            // read-only view, safe to share across the cache + the
            // outbound clone.
            Interlocked.Increment(ref _keyFrameRequests);
        }

        /// <summary>Injects a screenshot view produced by another
        /// process/page into the broker's live RawFrame stream. Standalone
        /// VisualBrowser's HTTP screenshot task renders a page viewport
        /// that is intentionally independent of CDP screencast resize
        /// state. Keep the injected JPEG as the newest frame for the
        /// source target and schedule a replay on the same websocket
        /// stream, so clients do not stall waiting for a later CDP frame
        /// which may itself be larger than the requested screenshot.</summary>
        public void InjectCapturedFrame(byte[] jpeg, string targetId = "")
        {
            if (jpeg == null || jpeg.Length == 0) return;
            // Injected frames draw Seq from their own counter starting at 1, separate from ring
            // sequences, so an injected Seq can equal a ring Seq. They are always marked as
            // keyframes.
            RawFrame frame = CreateJpegFrame(Interlocked.Increment(ref _injectedSeq), jpeg, targetId, true);
            RecordFrame(jpeg.Length);
            CacheLatestFrame(frame);
            // Only ReadFramesAsync consumers act on this request. TryTakeLatest and
            // CaptureOnceAsync callers never see the replay.
            RequestKeyFrame();
        }

        /// <summary>Last raw JPEG frame cached from the ring or from an
        /// injected capture. Returns null if no frame has been cached yet.
        /// Used as a last-resort fallback so a reconnect after a focus
        /// change can paint the new target synchronously even when no
        /// newer frame has been published.</summary>
        public RawFrame TryGetLastFrame()
        {
            lock (_lastFrameLock)
            {
                // Per-target replay cache (Chrome-window mode): if the
                // active viewing target has a cached frame, return it
                // first, so a focus change can switch target instantly
                // without waiting for a new frame.
                //
                // Fallback to _lastFrame (single-global) only when no
                // target is set OR the requested target has never had
                // a frame cached.
                var tgt = GetViewingTarget();
                // Lock order is _lastFrameLock, then _tabLock (through GetViewingTarget). _tabLock
                // holders must never take _lastFrameLock, or the two paths can deadlock.
                if (!string.IsNullOrEmpty(tgt)
                    && _lastFrameByTarget.TryGetValue(tgt, out var perTarget)
                    && perTarget != null)
                {
                    return perTarget;
                }
                return _lastFrame;
            }
        }

        private void CacheLatestFrame(RawFrame frame)
        {
            if (frame == null) return;
            lock (_lastFrameLock)
            {
                _lastFrame = frame;
                // Cache per-target as well so that switching tabs in
                // Chrome-window mode produces an instant visual update
                // for any target that has produced at least one frame
                // since this cockpit subscribed. Without this, the new
                // target's viewer panel stays stuck on the previous
                // target's last frame for the full screencast-cycle
                // window (~100+ms) until Page.screencastFrameAck on
                // the visible target triggers the next delivery.
                if (!string.IsNullOrEmpty(frame.TargetId))
                    _lastFrameByTarget[frame.TargetId] = frame;
            }
        }

        private static RawFrame CloneForReplay(RawFrame frame)
        {
            return new RawFrame
            {
                Seq = frame.Seq,
                CapturedAt = DateTime.UtcNow.ToString("O"),
                Width = frame.Width,
                Height = frame.Height,
                Codec = frame.Codec,
                IsKeyFrame = true,
                TargetId = frame.TargetId ?? "",
                Payload = frame.Payload
            };
        }

        private void RecordFrame(int byteLen)
        {
            Interlocked.Increment(ref _totalFrames);
            Interlocked.Add(ref _encodedBytesThisSecond, byteLen);
            var now = DateTime.UtcNow;
            // The first recorded frame only sets _lastFrameAt. The rate starts from the second
            // one.
            if (_lastFrameAt is not null)
            {
                var dt = (now - _lastFrameAt.Value).TotalMilliseconds;
                if (dt > 0) {
                    // For example, frames 25 ms apart give inst 40. With a previous average of 20,
                    // the new value is 0.8*20 + 0.2*40 = 24. Frames 5 ms apart would give 200 but
                    // count as 60, and dt of 0 is ignored.
                    var inst = Math.Min(60.0, 1000.0 / dt);
                    // A zero average is seeded with the first instantaneous value instead of being
                    // blended up from 0.
                    _emaFps = (_emaFps == 0) ? inst : (0.8 * _emaFps + 0.2 * inst);
                }
            }
            _lastFrameAt = now;
        }

        /// <summary>
        /// True iff a frame with this TargetId should be emitted on the
        /// cockpit's stream. Empty viewing-target acts as a "all-pass"
        /// filter (used by non-cockpit consumers that don't care which
        /// tab the broker is screencasting). Empty TargetId on a frame
        /// likewise passes — pre-tagging broker builds keep working.
        /// </summary>
        private bool ShouldEmitTarget(string? targetId)
        {
            lock (_tabLock)
            {
                if (string.IsNullOrEmpty(_viewingTargetId)) return true;     // unfiltered consumer
                if (string.IsNullOrEmpty(targetId)) return true;             // pre-tag frame
                // Target ids must match exactly, with case-sensitive ordinal comparison.
                return string.Equals(_viewingTargetId, targetId, StringComparison.Ordinal);
            }
        }

        public void Dispose()
        {
            lock (_attachLock)
            {
                if (_disposed) return;
                _disposed = true;
                // Disposing under _attachLock means no read can be using the ring while it closes.
                // After this point reads return false, null or 0, and the ring is never reopened.
                // Errors from closing the ring are ignored.
                try { _ring?.Dispose(); } catch { }
                _ring = null;
            }
        }
    }
}
