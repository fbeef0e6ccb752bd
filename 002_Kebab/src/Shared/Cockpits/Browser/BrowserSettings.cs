using System.Text.Json.Serialization;

namespace Kebab.Shared.Cockpits.Browser;

public sealed class BrowserDisplaySettings
{
    [JsonPropertyName("width")]               public int    Width { get; set; } = 1280;
    [JsonPropertyName("height")]              public int    Height { get; set; } = 800;
    [JsonPropertyName("deviceScaleFactor")]   public double DeviceScaleFactor { get; set; } = 1.0;
    [JsonPropertyName("mobile")]              public bool   Mobile { get; set; }

    /// <summary>
    /// This is a shallow copy, which is enough because every field is a value type. A caller can
    /// change the copy without touching the original.
    /// </summary>
    public BrowserDisplaySettings Copy() => (BrowserDisplaySettings)MemberwiseClone();

    /// <summary>Throws <see cref="ArgumentException"/> when a value is not a sane, in-range display geometry.</summary>
    public void Validate()
    {
        // Both sides are capped at 3840 and the pixel budget is 33,554,432 (32 * 1024 * 1024)
        // device pixels. For example, 3840x2160 at DPR 2 is 8,294,400 * 4 = 33,177,600, which
        // passes, while the same size at DPR 2.1 fails. The product is computed in double so the
        // multiplication cannot overflow int.
        if (Width is < 240 or > 3840 || Height is < 240 or > 3840 ||
            !double.IsFinite(DeviceScaleFactor) || DeviceScaleFactor is < 0.5 or > 4.0 ||
            (double)Width * Height * DeviceScaleFactor * DeviceScaleFactor > 33_554_432)
            throw new ArgumentException("display_out_of_range: width/height 240..3840, DPR 0.5..4, at most 32 megapixels");
    }

    /// <summary>
    /// The screen size is always set equal to the viewport size, so the page sees a window with no
    /// chrome around it.
    /// </summary>
    public object Metrics() => new { Width, Height, DeviceScaleFactor, Mobile, ScreenWidth = Width, ScreenHeight = Height };
}

public sealed class BrowserLimits
{
    /// <summary>Maximum number of concurrent Browser sessions (1..50, default 5).</summary>
    [JsonPropertyName("maxBrowsers")]        public int MaxBrowsers { get; set; } = 5;
    /// <summary>Maximum number of open tabs inside one Browser page (1..100, default 8).</summary>
    [JsonPropertyName("maxTabsPerBrowser")]  public int MaxTabsPerBrowser { get; set; } = 8;

    /// <summary>
    /// This is a shallow copy; both fields are ints.
    /// </summary>
    public BrowserLimits Copy() => (BrowserLimits)MemberwiseClone();

    /// <summary>Throws <see cref="ArgumentException"/> when a value is outside 1..50 / 1..100.</summary>
    public void Validate()
    {
        // Both limits must be at least 1, so a value of zero is rejected rather than read as
        // unlimited.
        if (MaxBrowsers is < 1 or > 50 || MaxTabsPerBrowser is < 1 or > 100)
            throw new ArgumentException("limits_out_of_range: browsers 1..50, tabs 1..100");
    }
}

/// <summary>
/// Byte layout for one CDP reply: an 8-byte little-endian header (request id + payload length)
/// followed by the raw UTF-8 bytes of the reply.
/// </summary>
public static class CdpReplyRingProtocol
{
    /// <summary>
    /// Ring capacity in bytes (256KB).
    /// </summary>
    public const int RingCapacityBytes = 262144;

    /// <summary>
    /// Payload-byte chunk size written per call.
    /// </summary>
    public const int WriteChunkBytes = 65536;

    /// <summary>
    /// Upper bound for a single CDP reply.
    /// </summary>
    public const int MaxPayloadBytes = 64 << 20;

    public const int HeaderBytes = 8; // uint32 request id + uint32 payload length, little-endian.

    public static byte[] Pack(int requestId, string json)
    {
        var payload = System.Text.Encoding.UTF8.GetBytes(json ?? "");
        if (payload.Length > MaxPayloadBytes)
            throw new ArgumentOutOfRangeException(nameof(json), $"CDP reply exceeds {MaxPayloadBytes} bytes");
        // The frame is always exactly HeaderBytes plus the payload length, with no padding or
        // trailer.
        var frame = new byte[HeaderBytes + payload.Length];
        // The request id is written low byte first, so a negative id stores its two's-complement
        // bits and reads back as a uint32.
        frame[0] = (byte)(requestId & 0xFF);
        frame[1] = (byte)((requestId >> 8) & 0xFF);
        frame[2] = (byte)((requestId >> 16) & 0xFF);
        frame[3] = (byte)((requestId >> 24) & 0xFF);
        // The length is always between 0 and MaxPayloadBytes (64 MiB), so it fits well inside the
        // uint32 field. A null json packs as a zero-length payload.
        frame[4] = (byte)(payload.Length & 0xFF);
        frame[5] = (byte)((payload.Length >> 8) & 0xFF);
        frame[6] = (byte)((payload.Length >> 16) & 0xFF);
        frame[7] = (byte)((payload.Length >> 24) & 0xFF);
        Buffer.BlockCopy(payload, 0, frame, HeaderBytes, payload.Length);
        return frame;
    }
}
