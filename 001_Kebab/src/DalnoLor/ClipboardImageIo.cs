using System.Diagnostics;
using Kebab.Shared.Clipboard;

namespace Kebab.DalnoLor;

/// <summary>
/// Reads the OS clipboard image. On Linux through xclip (X11 CLIPBOARD selection); other systems
/// throw InvalidOperationException, so callers must catch it or use the base64 upload route.
/// </summary>
internal sealed class OsClipboardImageReader : IClipboardImageReader
{
    public ClipboardImageRead Read()
    {
        XClip.EnsureAvailable("reader");
        // The clipboard owner lists its formats as TARGETS; PNG is preferred, then any image type.
        // An empty clipboard has no owner, and xclip then fails: that reads as no image.
        var listed = XClip.Run("-o -t TARGETS", null, emptyOnFailure: true);
        var targets = System.Text.Encoding.UTF8.GetString(listed)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var mime = targets.Contains("image/png") ? "image/png" : targets.FirstOrDefault(t => t.StartsWith("image/", StringComparison.Ordinal));
        if (mime == null) return new ClipboardImageRead { HasImage = false, MimeType = "" };
        var bytes = XClip.Run("-o -t " + mime, null);
        return new ClipboardImageRead { HasImage = bytes.Length > 0, Base64 = Convert.ToBase64String(bytes), MimeType = mime };
    }
}

/// <summary>Puts an image on the OS clipboard; on Linux through xclip, which keeps serving it.</summary>
internal sealed class OsClipboardImageWriter : IClipboardImageWriter
{
    public ClipboardWriteResult Write(string base64, string? mimeType)
    {
        XClip.EnsureAvailable("writer");
        var bytes = Convert.FromBase64String(base64 ?? "");
        var mime = string.IsNullOrEmpty(mimeType) ? "image/png" : mimeType;
        XClip.Run("-i -t " + mime, bytes);
        return new ClipboardWriteResult { Ok = true, Size = bytes.Length };
    }
}

internal static class XClip
{
    public static void EnsureAvailable(string part)
    {
        if (!OperatingSystem.IsLinux())
            throw new InvalidOperationException("clipboard image " + part + " back-end not yet wired (Win32). Use base64 upload via /api/clipboard/image/save.");
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            throw new InvalidOperationException("clipboard unavailable: no X display (DISPLAY is not set)");
    }

    /// <summary>
    /// Runs xclip on the CLIPBOARD selection. With input, xclip forks a child that owns the
    /// selection, so only stdin is redirected: a redirected stdout would stay open in that child.
    /// </summary>
    public static byte[] Run(string args, byte[]? input, bool emptyOnFailure = false)
    {
        var psi = new ProcessStartInfo("xclip", "-selection clipboard " + args)
        {
            UseShellExecute = false,
            RedirectStandardInput = input != null,
            RedirectStandardOutput = input == null,
            RedirectStandardError = input == null,
        };
        Process p;
        try { p = Process.Start(psi)!; }
        catch (Exception ex) { throw new InvalidOperationException("xclip not available: " + ex.Message); }
        using (p)
        {
            if (input != null)
            {
                p.StandardInput.BaseStream.Write(input);
                p.StandardInput.Close();
                if (!p.WaitForExit(10000)) { try { p.Kill(); } catch { } throw new InvalidOperationException("xclip timed out"); }
                if (p.ExitCode != 0) throw new InvalidOperationException("xclip failed with exit code " + p.ExitCode);
                return Array.Empty<byte>();
            }
            var err = p.StandardError.ReadToEndAsync();
            using var ms = new MemoryStream();
            var copy = p.StandardOutput.BaseStream.CopyToAsync(ms);
            if (!copy.Wait(10000)) { try { p.Kill(); } catch { } throw new InvalidOperationException("xclip timed out"); }
            p.WaitForExit();
            if (p.ExitCode != 0 && emptyOnFailure) return Array.Empty<byte>();
            if (p.ExitCode != 0) throw new InvalidOperationException("xclip: " + err.Result.Trim());
            return ms.ToArray();
        }
    }
}
