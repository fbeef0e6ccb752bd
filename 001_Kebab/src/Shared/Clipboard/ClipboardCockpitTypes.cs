/*
 * Moves images between the clipboard, a shared image store, local files and HTTP(S) URLs, and
 * every public method starts by pruning expired images from the store. SaveSharedImage turns
 * caller base64, or the clipboard's current image, into bytes and saves them in the store.
 * LoadIntoClipboard takes base64 directly, or from a stored image id or a file path, and writes it
 * to the clipboard. ImportSharedImage saves a local file or a fetched URL straight into the store.
 * Paths go through the injected safePath delegate, and file checks, file reads and HTTP fetches
 * are injected delegates too.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Kebab.Shared.Clipboard;

public sealed class ClipboardImageRead
{
    public bool HasImage { get; set; }
    public string Base64 { get; set; } = "";
    public string MimeType { get; set; } = "image/png";
}

public sealed class ClipboardWriteResult
{
    public bool Ok { get; set; }
    public int Size { get; set; }
    public string? Path { get; set; }
    public string? Id { get; set; }
    public string? SourcePath { get; set; }
    public string? MimeType { get; set; }
}

public sealed class SharedImage
{
    public string? Id { get; set; }
    public string? Path { get; set; }
    public long Size { get; set; }
    public string? MimeType { get; set; }
}

public sealed class ClipboardImageService
{
    private readonly IClipboardImageReader _reader;
    private readonly IClipboardImageWriter _writer;
    private readonly ISharedImageStore _store;
    private readonly Func<string, string> _safePath;
    private readonly Func<string, bool> _fileExists;
    private readonly Func<string, byte[]> _readFile;
    /// <summary>
    /// Left null when no fetch delegate is given, which makes URL imports fail with "remote image
    /// import is unavailable".
    /// </summary>
    private readonly Func<string, Task<HttpResponseMessage>>? _fetch;

    /// <param name="fetch">Optional HTTP fetch for remote import sources.</param>
    public ClipboardImageService(IClipboardImageReader reader, IClipboardImageWriter writer,
        ISharedImageStore store, Func<string, string> safePath,
        Func<string, bool>? fileExists = null, Func<string, byte[]>? readFile = null,
        Func<string, Task<HttpResponseMessage>>? fetch = null)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _safePath = safePath ?? throw new ArgumentNullException(nameof(safePath));
        // When omitted, existence checks and reads go straight to the local filesystem.
        _fileExists = fileExists ?? File.Exists;
        _readFile = readFile ?? File.ReadAllBytes;
        _fetch = fetch;
    }

    public SharedImage SaveSharedImage(string? base64 = null, string? mimeType = null)
    {
        _store.PruneExpiredImages();

        // Non-empty caller base64 takes precedence over the clipboard; an empty string counts as
        // absent, so base64 "" falls back to _reader.Read().
        var read = !string.IsNullOrEmpty(base64)
            ? new ClipboardImageRead
            {
                HasImage = true,
                Base64 = base64,
                MimeType = string.IsNullOrEmpty(mimeType) ? "image/png" : mimeType,
            }
            : _reader.Read();
        // A null reader result, HasImage false and an empty payload all end in the same "clipboard
        // image not found" error.
        if (read is null || !read.HasImage || string.IsNullOrEmpty(read.Base64))
            throw new InvalidOperationException("clipboard image not found");

        // Convert.FromBase64String throws FormatException on malformed input, and nothing here
        // catches it.
        var bytes = Convert.FromBase64String(read.Base64);
        // When the image came from the base64 argument, read.MimeType is already mimeType or
        // "image/png", so the fallbacks only matter for a clipboard read that reports no mime
        // type.
        var mime = !string.IsNullOrEmpty(read.MimeType)
            ? read.MimeType!
            : (!string.IsNullOrEmpty(mimeType) ? mimeType! : "image/png");
        return _store.SaveImage(bytes, mime);
    }

    public ClipboardWriteResult LoadIntoClipboard(string? id = null, string? path = null,
        string? base64 = null, string? mimeType = null)
    {
        _store.PruneExpiredImages();

        string? outId = string.IsNullOrEmpty(id) ? null : id;
        string? sourcePath = null;
        string mime = string.IsNullOrEmpty(mimeType) ? "image/png" : mimeType!;
        // With non-empty base64, file resolution is skipped: SourcePath stays null, Id is the
        // caller's id unchanged, and the mime type is mimeType or "image/png".
        var data = base64 ?? "";
        if (string.IsNullOrEmpty(data))
        {
            string filePath;
            // An id wins over a path when both are supplied.
            if (!string.IsNullOrEmpty(id))
            {
                var image = _store.ResolveImage(id!);
                if (image is null)
                    throw new InvalidOperationException("shared image not found: " + id);
                // The result reports the id returned by the store rather than the one passed in,
                // and the stored mime type overrides the caller's.
                outId = image.Id;
                filePath = image.Path!;
                if (!string.IsNullOrEmpty(image.MimeType))
                    mime = image.MimeType!;
            }
            else if (!string.IsNullOrEmpty(path))
            {
                // An empty result from _safePath is rejected with "path required".
                filePath = _safePath(path!);
                if (string.IsNullOrEmpty(filePath))
                    throw new InvalidOperationException("path required");
            }
            else
            {
                throw new InvalidOperationException("id, path, or base64 required");
            }

            sourcePath = filePath;
            // The existence check covers both store-resolved files and caller paths.
            if (!_fileExists(filePath))
                throw new InvalidOperationException("image file not found: " + filePath);
            data = Convert.ToBase64String(_readFile(filePath));
        }

        // A null writer result becomes a default result (Ok false, Size 0); Id, SourcePath and
        // MimeType are always overwritten afterwards.
        var result = _writer.Write(data, mime) ?? new ClipboardWriteResult();
        result.Id = outId;
        result.SourcePath = sourcePath;
        result.MimeType = mime;
        return result;
    }

    /// <summary>
    /// Import an image from a local filesystem path or a remote http/https
    /// URL into the shared store as a standalone entry (no clipboard involvement).
    /// Rejects non-image payloads (uniform "remote source is not an image" error).
    /// </summary>
    public async Task<SharedImage> ImportSharedImage(string? path = null, string? url = null,
        string? mimeType = null)
    {
        _store.PruneExpiredImages();

        // All three inputs are trimmed, so whitespace-only values count as absent.
        var explicitMime = (mimeType ?? "").Trim();
        var rawPath = (path ?? "").Trim();
        var rawUrl = (url ?? "").Trim();
        if (rawPath.Length == 0 && rawUrl.Length == 0)
            throw new InvalidOperationException("path or url required");

        // A path wins over a URL when both are given; the URL is then ignored.
        if (rawPath.Length > 0)
        {
            var filePath = _safePath(rawPath);
            if (string.IsNullOrEmpty(filePath))
                throw new InvalidOperationException("path required");
            if (!_fileExists(filePath))
                throw new InvalidOperationException("image file not found: " + filePath);
            var bytes = _readFile(filePath);
            // Explicit caller mime wins, otherwise derive from the path
            // extension (default image/png when unknown).
            var inferred = explicitMime.Length > 0
                ? explicitMime
                : (MimeType.FromPath(filePath) ?? "image/png");
            return _store.SaveImage(bytes, inferred);
        }

        if (_fetch is null)
            throw new InvalidOperationException("remote image import is unavailable");

        Uri parsed;
        // The Uri constructor throws for malformed or relative strings such as "img/a.png", and
        // that becomes an "invalid image url" error.
        try { parsed = new Uri(rawUrl); }
        catch { throw new InvalidOperationException("invalid image url: " + rawUrl); }

        if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("unsupported image url protocol: " + parsed.Scheme);

        var resp = await _fetch(parsed.ToString());
        if (resp is null || !resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"failed to fetch image url: {parsed}");

        var contentType = (resp.Content?.Headers?.ContentType?.MediaType ?? "")
            .Trim().ToLowerInvariant();
        var inferredImport = explicitMime.Length > 0
            ? explicitMime
            : (!contentType.StartsWith("image/")
                ? (MimeType.FromPath(parsed.AbsolutePath) ?? (contentType.Length == 0 || contentType == "application/octet-stream" ? "image/png" : contentType))
                : contentType);
        // The type check runs before the body is read.
        if (!inferredImport.StartsWith("image/"))
            throw new InvalidOperationException($"remote source is not an image: {parsed}");

        var data = await resp.Content!.ReadAsByteArrayAsync();
        if (data is null || data.Length == 0)
            throw new InvalidOperationException($"remote image is empty: {parsed}");

        return _store.SaveImage(data, inferredImport);
    }
}

public static class MimeType
{
    // Derive a canonical image/* mime from a file path extension.
    public static string? FromPath(string? filePath)
    {
        // Matching is a case-insensitive suffix test on the whole string; for URLs the query is
        // excluded, so "/x.PNG?v=2" gives image/png. Unknown extensions return null and leave the
        // default to the caller.
        var lower = (filePath ?? "").Trim().ToLowerInvariant();
        if (lower.EndsWith(".png")) return "image/png";
        if (lower.EndsWith(".jpg") || lower.EndsWith(".jpeg")) return "image/jpeg";
        if (lower.EndsWith(".gif")) return "image/gif";
        if (lower.EndsWith(".webp")) return "image/webp";
        if (lower.EndsWith(".bmp")) return "image/bmp";
        if (lower.EndsWith(".svg")) return "image/svg+xml";
        return null;
    }
}
