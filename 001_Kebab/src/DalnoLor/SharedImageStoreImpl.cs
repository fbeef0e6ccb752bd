/*
 * Writes image buffers as files in a "shared-images" folder under the data directory, each named
 * by a short id plus an extension taken from its MIME type, and finds them again by id. Files
 * older than the time-to-live, 24 hours by default and judged by last write time, are deleted only
 * when PruneExpiredImages is called.
 */
using System.Linq;
using Kebab.Shared.Clipboard;

namespace Kebab.DalnoLor;

internal sealed class SharedImageStoreImpl : ISharedImageStore
{
    private readonly string _dir;
    private readonly TimeSpan _ttl;
    private readonly object _sync = new();

    /// <summary>
    /// A null dataDir falls back to the base directory; the folder is created at construction.
    /// </summary>
    public SharedImageStoreImpl(string? dataDir, TimeSpan? ttl = null)
    {
        _dir = Path.Combine(dataDir ?? AppContext.BaseDirectory, "shared-images");
        _ttl = ttl ?? TimeSpan.FromHours(24);
        Directory.CreateDirectory(_dir);
    }

    public string Dir => _dir;

    /// <summary>
    /// Errors are swallowed for each file and for the whole listing, so a file that cannot be
    /// deleted does not stop the rest.
    /// </summary>
    public void PruneExpiredImages()
    {
        try
        {
            DateTime cutoff = DateTime.UtcNow - _ttl;
            foreach (string file in Directory.EnumerateFiles(_dir))
            {
                try { if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file); }
                catch { }
            }
        }
        catch { }
    }

    public SharedImage SaveImage(byte[] buffer, string? mimeType)
    {
        // A null or empty buffer throws.
        if (buffer == null || buffer.Length == 0) throw new InvalidOperationException("buffer empty");
        string ext = ExtFromMime(mimeType);
        string id = Kebab.DalnoLor.Ids.NewShort();
        string filePath;
        lock (_sync)
        {
            filePath = Path.Combine(_dir, id + ext);
            File.WriteAllBytes(filePath, buffer);
        }
        // The reported MIME type is the caller's, or image/png when null, even when an unknown
        // type was saved as .bin.
        return new SharedImage { Id = id, Path = filePath, Size = buffer.Length, MimeType = mimeType ?? "image/png" };
    }

    public SharedImage? ResolveImage(string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // Ids with separators, wildcards, a colon, NUL or ".." return null, so the id is used only
        // as a plain file-name prefix.
        if (id.IndexOfAny(new[] { '/', '\\', '*', '?', ':', '\0' }) >= 0 || id.Contains("..")) return null;
        try
        {
            // Match by id prefix (id + any extension)
            string? found = Directory.EnumerateFiles(_dir, id + ".*").FirstOrDefault();
            // When several extensions exist for one id, the first one enumerated is returned.
            if (found == null) return null;
            FileInfo fi = new(found);
            return new SharedImage
            {
                Id = id,
                Path = found,
                Size = fi.Length,
                MimeType = MimeType.FromPath(found) ?? "image/png",
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Matching ignores case; null or any unlisted type maps to ".bin".
    /// </summary>
    private static string ExtFromMime(string? mime) => (mime ?? "").ToLowerInvariant() switch
    {
        "image/png" => ".png",
        "image/jpeg" => ".jpg",
        "image/jpg" => ".jpg",
        "image/webp" => ".webp",
        "image/gif" => ".gif",
        "image/bmp" => ".bmp",
        "image/svg+xml" => ".svg",
        _ => ".bin",
    };
}
