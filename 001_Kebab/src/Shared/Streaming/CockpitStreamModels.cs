/*
 * Defines the JSON shapes for a stream request and for the metadata sent with each frame, with
 * wire names fixed by JsonPropertyName. The options type adds computed getters that turn missing
 * or out-of-range quality and fps values into usable ones.
 */
using System.Text.Json.Serialization;

namespace Kebab.Shared.Streaming;

public sealed class CockpitStreamOptions
{
    [JsonPropertyName("source")]
    public string Source { get; set; } = "desktop";

    [JsonPropertyName("codec")]
    public string Codec { get; set; } = "avif";

    [JsonPropertyName("quality")]
    public int Quality { get; set; } = 80;

    [JsonPropertyName("fps")]
    public int Fps { get; set; } = 15;

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    /// <summary>
    /// A quality of 0 or less becomes 80, and other values are clamped to 1..100. This matches the
    /// rule AvifFrameEncoder uses before mapping quality to a quantizer.
    /// </summary>
    public int ClampedQuality
    {
        get { return Math.Clamp(Quality <= 0 ? 80 : Quality, 1, 100); }
    }

    public int ClampedFps
    {
        // An fps of 0 or less becomes 15, and other values are clamped to 1..60. For example, 120
        // becomes 60.
        get { return Math.Clamp(Fps <= 0 ? 15 : Fps, 1, 60); }
    }

    public TimeSpan FrameInterval
    {
        // Built from ClampedFps, so the divisor is never zero. 15 fps gives about 66.67 ms per
        // frame, and 60 gives about 16.67 ms.
        get { return TimeSpan.FromMilliseconds(1000.0 / ClampedFps); }
    }
}

/// <summary>
/// Per-frame header serialized as JSON. Type defaults to "frame", and the strings default to empty
/// rather than null.
/// </summary>
public sealed class CockpitStreamFrameMetadata
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "frame";

    [JsonPropertyName("streamId")]
    public string StreamId { get; set; } = "";

    [JsonPropertyName("source")]
    public string Source { get; set; } = "";

    [JsonPropertyName("targetId")]
    public string TargetId { get; set; } = "";

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("sequence")]
    public long Sequence { get; set; }

    [JsonPropertyName("capturedAtUnixMs")]
    public long CapturedAtUnixMs { get; set; }

    [JsonPropertyName("encodedAtUnixMs")]
    public long EncodedAtUnixMs { get; set; }

    [JsonPropertyName("codec")]
    public string Codec { get; set; } = "";

    [JsonPropertyName("mimeType")]
    public string MimeType { get; set; } = "";

    [JsonPropertyName("captureMs")]
    public double CaptureMs { get; set; }

    [JsonPropertyName("encodeMs")]
    public double EncodeMs { get; set; }

    [JsonPropertyName("payloadBytes")]
    public int PayloadBytes { get; set; }

    [JsonPropertyName("droppedFrames")]
    public long DroppedFrames { get; set; }

    [JsonPropertyName("quality")]
    public int Quality { get; set; }

    [JsonPropertyName("fpsTarget")]
    public int FpsTarget { get; set; }

    [JsonPropertyName("note")]
    public string Note { get; set; } = "";

    [JsonPropertyName("ackSeq")]
    public long AckSeq { get; set; }

    [JsonPropertyName("sentAtUnixMs")]
    public long SentAtUnixMs { get; set; }
}
