/*
 * Saves image bytes, resolves saved images by id, and prunes expired ones.
 */
namespace Kebab.Shared.Clipboard;

public interface ISharedImageStore
{
    void PruneExpiredImages();
    SharedImage SaveImage(byte[] buffer, string mimeType);
    SharedImage ResolveImage(string id);
}
