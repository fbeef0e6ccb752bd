/*
 * Reads an image from the clipboard in a single synchronous call.
 */
namespace Kebab.Shared.Clipboard;

public interface IClipboardImageReader
{
    ClipboardImageRead Read();
}
