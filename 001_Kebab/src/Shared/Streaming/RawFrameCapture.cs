/*
 * Defines the JSON request and result shapes for pulling frames from an IRawFrameProducer, plus
 * two helpers that drive it. CaptureSnapshotAsync times a single CaptureOnceAsync call.
 * CaptureShortVideoAsync calls it repeatedly at the requested rate until a duration, frame-count
 * or cancellation limit is hit. Both read the producer's GetMetrics only after capturing.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace Kebab.Shared.Streaming;

public class FrameRequest
{
    [JsonPropertyName("fps")]
    public int Fps { get; set; } = 15;

    [JsonPropertyName("maxWidth")]
    public int? MaxWidth { get; set; }

    [JsonPropertyName("maxHeight")]
    public int? MaxHeight { get; set; }

    [JsonPropertyName("preferredCodec")]
    public string PreferredCodec { get; set; } = "jpeg";

    [JsonPropertyName("quality")]
    public int Quality { get; set; } = 80;

    /// <summary>
    /// Non-positive values take the default before clamping: Fps 0 becomes 15 and 120 becomes 60;
    /// Quality 0 becomes 80 and 150 becomes 100.
    /// </summary>
    public int ClampedFps => Math.Clamp(Fps <= 0 ? 15 : Fps, 1, 60);
    public int ClampedQuality => Math.Clamp(Quality <= 0 ? 80 : Quality, 1, 100);
}

public sealed class ShortVideoRequest : FrameRequest
{
    [JsonPropertyName("durationMs")]
    public int DurationMs { get; set; } = 2000;

    [JsonPropertyName("maxFrames")]
    public int MaxFrames { get; set; } = 30;

    /// <summary>
    /// Same pattern: duration defaults to 2000 ms within 100..10000, and the frame cap to 30 within
    /// 1..300.
    /// </summary>
    public int ClampedDurationMs => Math.Clamp(DurationMs <= 0 ? 2000 : DurationMs, 100, 10000);
    public int ClampedMaxFrames => Math.Clamp(MaxFrames <= 0 ? 30 : MaxFrames, 1, 300);
}

public sealed class RawFrame
{
    [JsonPropertyName("seq")]
    public long Seq { get; set; }

    [JsonPropertyName("capturedAt")]
    public string CapturedAt { get; set; } = "";

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("isKeyFrame")]
    public bool IsKeyFrame { get; set; }

    [JsonPropertyName("codec")]
    public string Codec { get; set; } = "jpeg";

    [JsonPropertyName("targetId")]
    public string TargetId { get; set; } = "";

    public ReadOnlyMemory<byte> Payload { get; set; }
}

public sealed class FrameSourceMetrics
{
    [JsonPropertyName("fps")]
    public double Fps { get; set; }

    [JsonPropertyName("totalFrames")]
    public long TotalFrames { get; set; }

    [JsonPropertyName("lastFrameAgeMs")]
    public double LastFrameAgeMs { get; set; }

    [JsonPropertyName("encodedBytesPerSec")]
    public long EncodedBytesPerSec { get; set; }

    [JsonPropertyName("droppedFrames")]
    public long DroppedFrames { get; set; }

    [JsonPropertyName("pacedFrames")]
    public long PacedFrames { get; set; }

    [JsonPropertyName("sourcePath")]
    public string SourcePath { get; set; }

    [JsonPropertyName("skippedDuplicateFrames")]
    public long SkippedDuplicateFrames { get; set; }
}

public sealed class FrameCaptureResult
{
    [JsonPropertyName("sourceId")]
    public string SourceId { get; set; } = "";

    [JsonPropertyName("capturedAt")]
    public string CapturedAt { get; set; } = "";

    [JsonPropertyName("captureMs")]
    public double CaptureMs { get; set; }

    [JsonPropertyName("metrics")]
    public FrameSourceMetrics Metrics { get; set; } = new();

    public RawFrame Frame { get; set; } = null!;
}

public sealed class ShortVideoCaptureResult
{
    [JsonPropertyName("sourceId")]
    public string SourceId { get; set; } = "";

    [JsonPropertyName("startedAt")]
    public string StartedAt { get; set; } = "";

    [JsonPropertyName("endedAt")]
    public string EndedAt { get; set; } = "";

    [JsonPropertyName("durationMs")]
    public double DurationMs { get; set; }

    /// <summary>
    /// Computed from Frames, so it cannot disagree with the list.
    /// </summary>
    [JsonPropertyName("frameCount")]
    public int FrameCount => Frames.Count;

    [JsonPropertyName("metrics")]
    public FrameSourceMetrics Metrics { get; set; } = new();

    public List<RawFrame> Frames { get; } = new();
}

public static class RawFrameCapture
{
    public static async Task<FrameCaptureResult> CaptureSnapshotAsync(
        IRawFrameProducer producer,
        FrameRequest? request,
        CancellationToken ct)
    {
        if (producer == null) throw new ArgumentNullException(nameof(producer));
        request ??= new FrameRequest();

        // CapturedAt records the time before the capture call, and CaptureMs records how long the
        // call took.
        var started = DateTime.UtcNow;
        var sw = Stopwatch.StartNew();
        var frame = await producer.CaptureOnceAsync(request, ct).ConfigureAwait(false);
        sw.Stop();

        return new FrameCaptureResult
        {
            SourceId = producer.SourceId ?? "",
            CapturedAt = started.ToString("O"),
            CaptureMs = sw.Elapsed.TotalMilliseconds,
            Metrics = producer.GetMetrics() ?? new FrameSourceMetrics(),
            Frame = frame
        };
    }

    public static async Task<ShortVideoCaptureResult> CaptureShortVideoAsync(
        IRawFrameProducer producer,
        ShortVideoRequest? request,
        CancellationToken ct)
    {
        if (producer == null) throw new ArgumentNullException(nameof(producer));
        request ??= new ShortVideoRequest();

        var started = DateTime.UtcNow;
        var result = new ShortVideoCaptureResult
        {
            SourceId = producer.SourceId ?? "",
            StartedAt = started.ToString("O")
        };
        var sw = Stopwatch.StartNew();
        // At 15 fps the interval is about 66.7 ms. With the defaults, 2000 ms at 15 fps and a
        // 30-frame cap end at about the same point.
        var interval = TimeSpan.FromMilliseconds(1000.0 / request.ClampedFps);
        // Limits are checked only before each capture, so the last capture can finish after the
        // duration; DurationMs reports the real elapsed time.
        while (!ct.IsCancellationRequested && sw.ElapsedMilliseconds < request.ClampedDurationMs && result.Frames.Count < request.ClampedMaxFrames)
        {
            var frameStarted = DateTime.UtcNow;
            result.Frames.Add(await producer.CaptureOnceAsync(request, ct).ConfigureAwait(false));
            // Pacing subtracts the capture time from the interval. A 20 ms capture at 15 fps waits
            // about 46.7 ms, and a capture slower than the interval starts the next one at once.
            var wait = interval - (DateTime.UtcNow - frameStarted);
            // Cancellation during this delay throws from Task.Delay, so no partial result is
            // returned. Cancellation seen at the loop check ends normally with the frames captured
            // so far.
            if (wait.TotalMilliseconds > 1)
                await Task.Delay(wait, ct).ConfigureAwait(false);
        }
        sw.Stop();
        result.EndedAt = DateTime.UtcNow.ToString("O");
        result.DurationMs = sw.Elapsed.TotalMilliseconds;
        result.Metrics = producer.GetMetrics() ?? new FrameSourceMetrics();
        return result;
    }
}
