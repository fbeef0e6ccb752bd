/*
 * Generates synthetic animated frames whose picture depends on the sequence number, so consecutive
 * frames visibly differ. Create tries AVIF when the options ask for that codec and
 * AvifFrameEncoder is available; otherwise it builds an SVG document. A failed AVIF encode also
 * falls back to SVG, carrying the encoder's reason in the metadata Note. Both paths draw similar
 * rotating colour bands and a moving circle.
 */
using System.Diagnostics;
using System.Text;

namespace Kebab.Shared.Streaming;

public static class DiagnosticSvgFrameSource
{
    public static CockpitStreamFrame Create(string streamId, long sequence, CockpitStreamOptions options)
    {
        options ??= new CockpitStreamOptions();
        if (string.Equals(options.Codec, "avif", StringComparison.OrdinalIgnoreCase))
        {
            var avif = CreateAvif(streamId, sequence, options);
            if (avif != null) return avif;
        }
        // The fallback note is set only when AVIF was requested, meaning CreateAvif returned null
        // because the encoder is unavailable.
        return CreateSvg(streamId, sequence, options, string.Equals(options.Codec, "avif", StringComparison.OrdinalIgnoreCase) ? "libavif unavailable; svg diagnostic fallback" : "");
    }

    private static CockpitStreamFrame CreateSvg(string streamId, long sequence, CockpitStreamOptions options, string note)
    {
        // Non-positive sizes fall back to 960x540.
        var width = options.Width > 0 ? options.Width : 960;
        var height = options.Height > 0 ? options.Height : 540;
        var sw = Stopwatch.StartNew();
        var capturedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Hue advances 23 degrees per frame, e.g. sequence 20 gives 460 % 360 = 100.
        var hue = (sequence * 23) % 360;
        var bands = new[] { "#111821", "#273342", "#ffbd3f", "#54d2ff", "#37d67a", "#ff3b30" };
        var sb = new StringBuilder();
        sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"").Append(width.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("\" height=\"").Append(height.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("\" viewBox=\"0 0 ").Append(width.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(' ').Append(height.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("\">");
        sb.Append("<rect width=\"100%\" height=\"100%\" fill=\"#0b0f14\"/>");
        for (var i = 0; i < bands.Length; i++)
        {
            // Integer bounds make the bars tile the width exactly: at width 1000 the widths are
            // 166, 167, 167, 166, 167, 167. The palette shifts by one bar per frame.
            var x = i * width / bands.Length;
            var w = ((i + 1) * width / bands.Length) - x;
            sb.Append($"<rect x=\"{x}\" y=\"0\" width=\"{w}\" height=\"{height}\" fill=\"{bands[(i + sequence) % bands.Length]}\" opacity=\"0.72\"/>");
        }
        // The circle starts at x=80 and moves 19 px per frame, wrapping within width-160. At width
        // 960, sequence 50 gives 80 + 950 % 800 = 230.
        sb.Append($"<circle cx=\"{80 + (sequence * 19 % Math.Max(1, width - 160))}\" cy=\"{height / 2}\" r=\"54\" fill=\"hsl({hue} 82% 58%)\"/>");
        sb.Append("<text x=\"32\" y=\"58\" font-family=\"Segoe UI,Arial,sans-serif\" font-size=\"28\" fill=\"#e4e9ef\">dalnolor stream</text>");
        sb.Append("<text x=\"32\" y=\"96\" font-family=\"Consolas,monospace\" font-size=\"20\" fill=\"#e4e9ef\">seq ").Append(sequence).Append("  q").Append(options.ClampedQuality).Append("  ").Append(options.ClampedFps).Append(" fps</text>");
        sb.Append("<text x=\"32\" y=\"128\" font-family=\"Consolas,monospace\" font-size=\"15\" fill=\"#e4e9ef\">").Append(DateTimeOffset.UtcNow.ToString("O")).Append("</text>");
        sb.Append("</svg>");
        var payload = Encoding.UTF8.GetBytes(sb.ToString());
        sw.Stop();
        return new CockpitStreamFrame(new CockpitStreamFrameMetadata
        {
            StreamId = streamId ?? "",
            Source = "diagnostic",
            Codec = "svg-diagnostic",
            MimeType = "image/svg+xml",
            Width = width,
            Height = height,
            Sequence = sequence,
            CapturedAtUnixMs = capturedAt,
            EncodedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            EncodeMs = sw.Elapsed.TotalMilliseconds,
            Quality = options.ClampedQuality,
            FpsTarget = options.ClampedFps,
            Note = note ?? ""
        }, payload);
    }

    private static CockpitStreamFrame? CreateAvif(string streamId, long sequence, CockpitStreamOptions options)
    {
        if (!AvifFrameEncoder.IsAvailable) return null;
        var width = options.Width > 0 ? options.Width : 960;
        var height = options.Height > 0 ? options.Height : 540;
        var captureWatch = Stopwatch.StartNew();
        var capturedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // CaptureMs covers only building the pixel buffer; EncodeMs comes from the encoder.
        var rgba = CreateRgbaDiagnostic(width, height, sequence);
        captureWatch.Stop();
        var result = AvifFrameEncoder.EncodeRgba(rgba, width, height, options.ClampedQuality);
        if (!result.Ok) return CreateSvg(streamId, sequence, options, result.Note);
        return new CockpitStreamFrame(new CockpitStreamFrameMetadata
        {
            StreamId = streamId ?? "",
            Source = "diagnostic",
            Codec = "avif",
            MimeType = "image/avif",
            Width = width,
            Height = height,
            Sequence = sequence,
            CapturedAtUnixMs = capturedAt,
            EncodedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            CaptureMs = captureWatch.Elapsed.TotalMilliseconds,
            EncodeMs = result.EncodeMs,
            Quality = options.ClampedQuality,
            FpsTarget = options.ClampedFps,
            Note = result.Note
        }, result.Payload);
    }

    private static byte[] CreateRgbaDiagnostic(int width, int height, long sequence)
    {
        // The buffer is row-major RGBA with 4 bytes per pixel, so 960x540 needs 2,073,600 bytes.
        // checked makes an oversized width*height throw OverflowException instead of wrapping.
        var rgba = new byte[checked(width * height * 4)];
        var bands = new[]
        {
            (r: (byte)0x11, g: (byte)0x18, b: (byte)0x21),
            (r: (byte)0x27, g: (byte)0x33, b: (byte)0x42),
            (r: (byte)0xff, g: (byte)0xbd, b: (byte)0x3f),
            (r: (byte)0x54, g: (byte)0xd2, b: (byte)0xff),
            (r: (byte)0x37, g: (byte)0xd6, b: (byte)0x7a),
            (r: (byte)0xff, g: (byte)0x3b, b: (byte)0x30)
        };
        var cx = 80 + (int)(sequence * 19 % Math.Max(1, width - 160));
        var cy = height / 2;
        // The radius is a tenth of the shorter side with a 24 px floor. At 540 px high that is 54,
        // matching the SVG circle.
        var radius = Math.Max(24, Math.Min(width, height) / 10);
        var radius2 = radius * radius;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Each pixel is three quarters band colour and one quarter a vertical fade from 18
                // up to at most 59. For example, red 255 at the top gives (765 + 18) / 4 = 195.
                var band = bands[(x * bands.Length / Math.Max(1, width) + sequence) % bands.Length];
                var fade = (byte)Math.Clamp(18 + y * 42 / Math.Max(1, height), 0, 255);
                var r = (byte)((band.r * 3 + fade) / 4);
                var g = (byte)((band.g * 3 + fade) / 4);
                var b = (byte)((band.b * 3 + fade) / 4);
                // Two-pixel diagonal lines every 80 px are brightened by 44 and capped at 255;
                // they shift 11 px per frame.
                if (((x + y + sequence * 11) % 80) < 2)
                {
                    r = (byte)Math.Min(255, r + 44);
                    g = (byte)Math.Min(255, g + 44);
                    b = (byte)Math.Min(255, b + 44);
                }
                var dx = x - cx;
                var dy = y - cy;
                if (dx * dx + dy * dy <= radius2)
                {
                    // Inside the circle each channel is averaged toward a target. The green
                    // target, 64 + sequence * 7 % 128, cycles from frame to frame.
                    r = (byte)((r + 255) / 2);
                    g = (byte)((g + 64 + (sequence * 7 % 128)) / 2);
                    b = (byte)((b + 128) / 2);
                }
                var i = (y * width + x) * 4;
                rgba[i] = r;
                rgba[i + 1] = g;
                rgba[i + 2] = b;
                rgba[i + 3] = 255;
            }
        }
        return rgba;
    }
}
