/*
 * Writes an image, given as base64 text plus a MIME type, to the clipboard.
 */
namespace Kebab.Shared.Clipboard;

public interface IClipboardImageWriter
{
    ClipboardWriteResult Write(string base64, string mimeType);
}
