using SkiaSharp;

namespace Kebab.DalnoLor;

/// <summary>
/// Draws a terminal screen (its text lines and the cursor) to an image, light monospace text on a
/// dark background with the cursor cell as a block, so a vision model or a browser can look at
/// the TUI.
/// </summary>
internal static class TuiPngRenderer
{
    public enum ImageFormat { Png, Jpeg }

    private const float FontSize = 14f;
    private const int Padding = 8;
    private const int MaxLines = 300;
    private const int MaxColumns = 400;
    private static readonly SKColor Background = new(0x1e, 0x1e, 0x1e);
    private static readonly SKColor Foreground = new(0xd4, 0xd4, 0xd4);
    private static readonly SKColor CursorColor = new(0xf0, 0xf0, 0xf0, 0xc0);

    /// <summary>
    /// <paramref name="cursorRow"/> is the cursor's line index from the top and <paramref name="cursorCol"/>
    /// its column; a negative value draws no cursor. Only the last 300 lines are drawn.
    /// </summary>
    public static byte[] Render(IReadOnlyList<string> lines, int cursorRow, int cursorCol, ImageFormat format = ImageFormat.Png)
    {
        lines ??= Array.Empty<string>();
        var skip = Math.Max(0, lines.Count - MaxLines);
        var shown = lines.Skip(skip).Select(l => (l ?? "").TrimEnd('\r', '\n')).ToList();
        if (shown.Count == 0) shown.Add("");
        cursorRow -= skip;

        using var typeface = SKTypeface.FromFamilyName("monospace") ?? SKTypeface.Default;
        using var font = new SKFont(typeface, FontSize);
        var cellWidth = Math.Max(1f, font.MeasureText("M"));
        var lineHeight = (float)Math.Ceiling(font.Spacing);
        var columns = Math.Clamp(Math.Max(shown.Max(l => l.Length), cursorCol + 1), 20, MaxColumns);
        var width = (int)Math.Ceiling(columns * cellWidth) + 2 * Padding;
        var height = (int)Math.Ceiling(shown.Count * lineHeight) + 2 * Padding;

        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(Background);
        using var text = new SKPaint { Color = Foreground, IsAntialias = true };
        using var cursor = new SKPaint { Color = CursorColor, Style = SKPaintStyle.Fill };
        if (cursorRow >= 0 && cursorRow < shown.Count && cursorCol >= 0 && cursorCol < MaxColumns)
        {
            var x = Padding + cursorCol * cellWidth;
            var y = Padding + cursorRow * lineHeight;
            canvas.DrawRect(SKRect.Create(x, y, cellWidth, lineHeight), cursor);
        }
        var baseline = -font.Metrics.Ascent;
        for (var i = 0; i < shown.Count; i++)
        {
            var line = shown[i].Length > MaxColumns ? shown[i].Substring(0, MaxColumns) : shown[i];
            if (line.Length == 0) continue;
            canvas.DrawText(line, Padding, Padding + i * lineHeight + baseline, SKTextAlign.Left, font, text);
        }
        canvas.Flush();

        using var image = surface.Snapshot();
        using var data = format == ImageFormat.Jpeg
            ? image.Encode(SKEncodedImageFormat.Jpeg, 85)
            : image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
