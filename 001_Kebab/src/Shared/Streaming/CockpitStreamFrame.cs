/*
 * Holds one encoded stream frame (JSON metadata plus raw payload bytes) and keeps running
 * statistics for one stream. CockpitStreamMetrics takes Record for each frame and AddDropped for
 * frames discarded elsewhere, all under one lock. Snapshot turns the totals into a
 * CockpitStreamMetricsSnapshot whose JSON names are fixed by attributes.
 */
using System.Text.Json.Serialization;

namespace Kebab.Shared.Streaming;

public sealed class CockpitStreamFrame
{
    public CockpitStreamFrame(CockpitStreamFrameMetadata metadata, byte[] payload)
    {
        // Null arguments become an empty metadata object and an empty payload, so Metadata and
        // Payload are never null for readers such as CockpitStreamWire.BuildFrame.
        Metadata = metadata ?? new CockpitStreamFrameMetadata();
        Payload = payload ?? Array.Empty<byte>();
        // Overwrites any PayloadBytes the caller set on the passed metadata object itself, so the
        // recorded size always equals the held payload's length.
        Metadata.PayloadBytes = Payload.Length;
    }

    public CockpitStreamFrameMetadata Metadata { get; }
    public byte[] Payload { get; }
}

public sealed class CockpitStreamMetricsSnapshot
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "metrics";
    [JsonPropertyName("streamId")]
    public string StreamId { get; set; } = "";
    [JsonPropertyName("startedAt")]
    public string StartedAt { get; set; } = "";
    [JsonPropertyName("observedAt")]
    public string ObservedAt { get; set; } = "";
    [JsonPropertyName("frames")]
    public long Frames { get; set; }
    [JsonPropertyName("droppedFrames")]
    public long DroppedFrames { get; set; }
    [JsonPropertyName("fps")]
    public double Fps { get; set; }
    [JsonPropertyName("averagePayloadBytes")]
    public double AveragePayloadBytes { get; set; }
    [JsonPropertyName("lastPayloadBytes")]
    public long LastPayloadBytes { get; set; }
    [JsonPropertyName("averageEncodeMs")]
    public double AverageEncodeMs { get; set; }
    [JsonPropertyName("lastEncodeMs")]
    public double LastEncodeMs { get; set; }
}

public sealed class CockpitStreamMetrics
{
    private readonly object _sync = new();
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    private long _frames;
    private long _dropped;
    private long _payloadBytes;
    private long _lastPayloadBytes;
    private double _encodeMsTotal;
    private double _lastEncodeMs;

    public CockpitStreamMetrics(string streamId)
    {
        StreamId = streamId ?? "";
    }

    public string StreamId { get; }

    public void Record(CockpitStreamFrame frame)
    {
        if (frame == null) return;
        lock (_sync)
        {
            _frames++;
            _payloadBytes += frame.Payload.Length;
            _lastPayloadBytes = frame.Payload.Length;
            _encodeMsTotal += frame.Metadata.EncodeMs;
            _lastEncodeMs = frame.Metadata.EncodeMs;
            // Keeps the largest drop count any frame reported rather than summing, while
            // AddDropped adds on top: frames reporting 3 then 2 leave 3, AddDropped(4) makes 7,
            // and a later frame reporting 5 leaves 7.
            _dropped = Math.Max(_dropped, frame.Metadata.DroppedFrames);
        }
    }

    public void AddDropped(long count)
    {
        if (count <= 0) return;
        lock (_sync) _dropped += count;
    }

    public CockpitStreamMetricsSnapshot Snapshot()
    {
        lock (_sync)
        {
            // Elapsed time is floored at one millisecond so Fps never divides by zero. Fps
            // averages over the whole lifetime, e.g. 300 frames in 20 s gives 15, not a recent
            // rate.
            var elapsed = Math.Max(0.001, (DateTime.UtcNow - _startedUtc).TotalSeconds);
            return new CockpitStreamMetricsSnapshot
            {
                StreamId = StreamId,
                StartedAt = _startedUtc.ToString("O"),
                ObservedAt = DateTime.UtcNow.ToString("O"),
                Frames = _frames,
                DroppedFrames = _dropped,
                Fps = _frames / elapsed,
                AveragePayloadBytes = _frames == 0 ? 0 : (double)_payloadBytes / _frames,
                LastPayloadBytes = _lastPayloadBytes,
                AverageEncodeMs = _frames == 0 ? 0 : _encodeMsTotal / _frames,
                LastEncodeMs = _lastEncodeMs
            };
        }
    }
}
