/*
 * Keeps only the newest stream frame: publishing over an untaken frame replaces it and counts a
 * drop. One lock guards the slot and counters, so publishers and takers may run on different
 * threads.
 */
using System;

namespace Kebab.Shared.Streaming
{
    public sealed class LatestFrameSlot
    {
        private readonly object _sync = new();
        private CockpitStreamFrame? _latest;
        private long _published;
        private long _taken;
        private long _dropped;

        public long Published { get { lock (_sync) return _published; } }
        public long Taken { get { lock (_sync) return _taken; } }
        public long Dropped { get { lock (_sync) return _dropped; } }
        public bool HasFrame { get { lock (_sync) return _latest is not null; } }

        public long Publish(CockpitStreamFrame frame)
        {
            if (frame is null) throw new ArgumentNullException(nameof(frame));
            lock (_sync)
            {
                // An untaken frame is overwritten, so it counts as dropped.
                if (_latest is not null) _dropped++;
                _latest = frame;
                _published++;
                // Stamps the cumulative drop total onto the new frame.
                frame.Metadata.DroppedFrames = _dropped;
                return _dropped;
            }
        }

        public bool TryTake(out CockpitStreamFrame frame)
        {
            lock (_sync)
            {
                frame = _latest!;
                if (frame is null) return false;
                // Emptying the slot means the next publish is not counted as a drop.
                _latest = null;
                _taken++;
                return true;
            }
        }
    }
}
