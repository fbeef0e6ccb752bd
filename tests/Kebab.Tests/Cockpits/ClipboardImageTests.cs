/*
 * Runs the server against a private Xvfb display and sends an image round the X clipboard. The
 * image is saved from a request body and put on the clipboard from the shared image store by a
 * ClipboardImageService in the test process. The server then reads it back and saves it again from
 * the clipboard.
 */
using System.Diagnostics;
using System.Net;
using Kebab.DalnoLor;
using Kebab.Shared.Clipboard;
using Kebab.Tests.Support;
using Xunit;

namespace Kebab.Tests.Cockpits;

public class ClipboardImageTests
{
    // A 1x1 PNG.
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC";

    [Fact]
    public void Shared_image_goes_onto_the_X_clipboard_and_is_saved_back_from_it()
    {
        // With -displayfd 1, Xvfb prints its display number on stdout once it is ready, and the
        // line below turns that into the display name.
        using var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { RedirectStandardOutput = true, UseShellExecute = false })!;
        try
        {
            var display = ":" + xvfb.StandardOutput.ReadLine()!.Trim();
            using var server = new DalnolorProgram(env: new() { ["DISPLAY"] = display });

            // A save with no body and no image on the clipboard is a 400.
            var empty = server.Post("/api/clipboard/image/save");
            Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
            Assert.Contains("clipboard image not found", empty.Content.ReadAsStringAsync().Result);

            var saved = RunningProgram.Json(server.Post("/api/clipboard/image/save", new { base64 = Png, mimeType = "image/png" }));
            var id = saved.GetProperty("id").GetString();
            Assert.Equal(Convert.FromBase64String(Png), File.ReadAllBytes(saved.GetProperty("path").GetString()!));

            // Put it on the clipboard as the server would, from the same shared image store.
            Environment.SetEnvironmentVariable("DISPLAY", display);
            var service = new ClipboardImageService(new OsClipboardImageReader(), new OsClipboardImageWriter(),
                new SharedImageStoreImpl(server.DataDir), Path.GetFullPath);
            Assert.True(service.LoadIntoClipboard(id: id).Ok);

            var clipboard = RunningProgram.Json(server.Get("/api/clipboard"));
            Assert.True(clipboard.GetProperty("hasImage").GetBoolean());
            Assert.Equal(Png, clipboard.GetProperty("base64").GetString());

            // Without a body, the save reads the clipboard and stores it as a new image with a
            // different id but the same bytes.
            var fromClipboard = RunningProgram.Json(server.Post("/api/clipboard/image/save"));
            Assert.NotEqual(id, fromClipboard.GetProperty("id").GetString());
            Assert.Equal("image/png", fromClipboard.GetProperty("mimeType").GetString());
            Assert.Equal(Convert.FromBase64String(Png), File.ReadAllBytes(fromClipboard.GetProperty("path").GetString()!));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DISPLAY", null);
            try { xvfb.Kill(); } catch { }
            xvfb.WaitForExit(5000);
        }
    }
}
