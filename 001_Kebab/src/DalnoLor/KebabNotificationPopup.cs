/*
 * Shows notification popups as Windows message boxes, each on its own background STA thread, and
 * opens the chosen action once a box is answered. Configure must run first with the server's port
 * and a token provider; until then Enqueue refuses. Enqueue and the popup threads share the
 * counters and last error under Gate: Enqueue reserves a slot, Show releases it when the box
 * closes, and StatusSnapshot reads all of them together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Threading;

namespace Kebab.DalnoLor;

/// <summary>One button of a notification: a label and the http(s) URL or kebab path it opens.</summary>
public sealed class KebabNotificationAction
{
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}

public sealed class KebabNotificationPopupRequest
{
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Source { get; set; } = "";
    public string Level { get; set; } = "info";
    public IReadOnlyList<KebabNotificationAction> Actions { get; set; } = [];
}

/// <summary>
/// The native popup channel of NotifyPlugin. On Windows each request is shown as a message box on
/// its own thread; OK opens the first action (kebab paths on this server's port, with the token).
/// Elsewhere the channel reports that it is unavailable.
/// </summary>
internal static class KebabNotificationPopup
{
    /// <summary>
    /// Caps the popups in flight: a fifth Enqueue while four boxes are open fails instead of
    /// starting a thread.
    /// </summary>
    private const int MaxOpen = 4;
    private static readonly object Gate = new();
    private static int _port;
    private static Func<string>? _token;
    private static int _open;
    private static long _shown;
    private static string _lastError = "";

    public static void Configure(int port, Func<string> token)
    {
        lock (Gate) { _port = port; _token = token; }
    }

    /// <summary>http(s) URLs with a host, or a kebab path with a single leading slash.</summary>
    public static bool IsSupportedActionUrl(string? url)
    {
        var u = (url ?? "").Trim();
        if (u.Length == 0) return false;
        if (u.StartsWith('/')) return !u.StartsWith("//", StringComparison.Ordinal) && !u.Contains('\\');
        return Uri.TryCreate(u, UriKind.Absolute, out var abs)
            && (abs.Scheme == Uri.UriSchemeHttp || abs.Scheme == Uri.UriSchemeHttps)
            && !string.IsNullOrEmpty(abs.Host);
    }

    public static (bool ok, string error) Enqueue(KebabNotificationPopupRequest req)
    {
        if (!OperatingSystem.IsWindows()) return (false, "not Windows");
        lock (Gate)
        {
            if (_port <= 0) return Fail("popup is not configured (no tray)");
            if (_open >= MaxOpen) return Fail($"{MaxOpen} popups are already open");
            // The slot is taken under the same lock as the checks, so two concurrent calls cannot
            // both slip under the cap. Show's finally block gives the slot back.
            _open++;
        }
        var t = new Thread(() => Show(req)) { IsBackground = true, Name = "kebab-popup" };
        // The box runs on an STA thread, and IsBackground keeps an open box from holding the
        // process alive at exit.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return (true, "");
    }

    public static object StatusSnapshot()
    {
        lock (Gate)
            return new
            {
                supported = OperatingSystem.IsWindows(),
                configured = _port > 0,
                open = _open,
                shown = _shown,
                lastError = _lastError,
            };
    }

    private static (bool, string) Fail(string error)
    {
        _lastError = error;
        return (false, error);
    }

    private static void Show(KebabNotificationPopupRequest req)
    {
        try
        {
            // With an action, the text gains an "OK: label" line (the label is "Open" when blank)
            // and the box gets OK and Cancel. Without an action the box has only OK.
            var first = req.Actions is { Count: > 0 } ? req.Actions[0] : null;
            var text = req.Body ?? "";
            if (first != null) text += "\n\nOK: " + (string.IsNullOrWhiteSpace(first.Label) ? "Open" : first.Label);
            if (!string.IsNullOrWhiteSpace(req.Source)) text += "\n— " + req.Source;
            // Level picks one of three icon flags; any level other than "error" or "warn" falls
            // back to the third.
            uint icon = req.Level switch { "error" => 0x10u, "warn" => 0x30u, _ => 0x40u };
            uint buttons = first != null ? 0x1u : 0x0u; // MB_OKCANCEL or MB_OK
            lock (Gate) _shown++;
            var answer = MessageBoxW(IntPtr.Zero, text, string.IsNullOrWhiteSpace(req.Title) ? "dalnolor" : req.Title, buttons | icon | 0x40000u /* MB_TOPMOST */);
            // Only the OK answer (1) opens the first action; any other answer ends the popup with
            // nothing more.
            if (answer == 1 && first != null) Open(first.Url);
        }
        catch (Exception ex) { lock (Gate) _lastError = ex.Message; }
        finally { lock (Gate) _open--; }
    }

    private static void Open(string url)
    {
        if (url.StartsWith('/'))
        {
            int port; Func<string>? token;
            lock (Gate) { port = _port; token = _token; }
            var t = "";
            try { t = token?.Invoke() ?? ""; } catch { }
            url = "http://127.0.0.1:" + port + url + (url.Contains('?') ? "&" : "?") + "token=" + Uri.EscapeDataString(t);
        }
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
}
