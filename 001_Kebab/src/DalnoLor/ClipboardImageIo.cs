using Kebab.Shared.Clipboard;

namespace Kebab.DalnoLor;

/// <summary>
/// Every call throws InvalidOperationException, so callers must catch it or use the base64 upload
/// route.
/// </summary>
internal sealed class NotImplementedClipboardReader : IClipboardImageReader
{
    public ClipboardImageRead Read() =>
        throw new InvalidOperationException("clipboard image reader back-end not yet wired (xclip/Win32). Use base64 upload via /api/clipboard/image/save.");
}

internal sealed class NotImplementedClipboardWriter : IClipboardImageWriter
{
    public ClipboardWriteResult Write(string base64, string? mimeType) =>
        throw new InvalidOperationException("clipboard image writer back-end not yet wired.");
}
