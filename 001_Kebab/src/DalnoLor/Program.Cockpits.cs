/*
 * Sets up the clipboard image service and its HTTP routes. InitCockpits builds ClipboardImages
 * from an OS clipboard reader and writer, a shared image store under the data folder, and a URL
 * fetch delegate. It then registers a GET that reads the OS clipboard, a POST that saves a shared
 * image, and the diagnostic stream socket. ClipboardJson turns the save route's status and payload
 * into a UTF-8 JSON reply.
 */
using System.Text;
using System.Text.Json;
using Kebab.Shared.Clipboard;

namespace Kebab.DalnoLor;

public static partial class Program
{
    /// <summary>
    /// A single client serves every fetch the service makes, so all URL fetches share its
    /// connections and give up after 30 seconds.
    /// </summary>
    private static readonly HttpClient ClipboardFetchClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Shared images and the OS clipboard; also the task chat's image import.</summary>
    public static ClipboardImageService ClipboardImages { get; private set; } = null!;

    static partial void InitCockpits()
    {
        // This reader instance backs both the service and the GET /api/clipboard route below.
        var reader = new OsClipboardImageReader();
        ClipboardImages = new ClipboardImageService(reader, new OsClipboardImageWriter(),
            new SharedImageStoreImpl(Config.DataDir), Path.GetFullPath,
            fetch: url => ClipboardFetchClient.GetAsync(url));

        KebabHttp.AddGetHandler("/api/clipboard", () =>
        {
            var read = reader.Read();
            return new { ok = true, hasImage = read.HasImage, mimeType = read.MimeType, base64 = read.Base64 };
        });
        // {base64?, mimeType?}: without base64 the image is taken from the OS clipboard.
        KebabHttp.AddPostTextContextHandler("/api/clipboard/image/save", (ctx, body) =>
        {
            try
            {
                // A blank body skips parsing and leaves json as the default JsonElement. Malformed
                // JSON throws JsonException, which the catch turns into a 400.
                var json = string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<JsonElement>(body);
                var image = ClipboardImages.SaveSharedImage(KebabHttp.JsonString(json, "base64"), KebabHttp.JsonString(json, "mimeType"));
                return ClipboardJson(200, new { ok = true, id = image.Id, path = image.Path, size = image.Size, mimeType = image.MimeType });
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException or JsonException)
            {
                return ClipboardJson(400, new { ok = false, error = ex.Message });
            }
        });

        // The remote stream sessions of another server read this server's diagnostic stream here.
        KebabHttp.AddSpecialTreat("/api/ai/stream/diagnostic", CockpitStreamsCore.HandleDiagnosticWebSocket);
    }

    private static KebabHttp.BCType ClipboardJson(int status, object payload) => new()
    {
        statusCode = status,
        contentType = "application/json; charset=utf-8",
        bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload)),
    };
}
