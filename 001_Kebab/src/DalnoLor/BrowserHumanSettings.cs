/*
 * Lets a local human approve new browser limits through a Windows Yes/No dialog, without blocking
 * the HTTP request that asked for them. Request validates the limits, claims the single pending
 * slot, shows the dialog on a background thread and replies 202 straight away. Snapshot reports
 * the current limits, whether a dialog is still open and the last outcome. The _pending flag keeps
 * dialogs from overlapping: Request sets it and the dialog thread clears it when it ends, whatever
 * the answer. Only a Yes answer applies the limits, through SetLimitsFromHuman.
 */
using System.Runtime.InteropServices;
using Kebab.Shared.Cockpits.Browser;
using static Kebab.DalnoLor.KebabHttp;

namespace Kebab.DalnoLor;

// Human-only cockpit settings. The request returns immediately (202) while a
// native dialog on the local desktop asks the human to confirm the new limits.
internal static class BrowserHumanSettings
{
    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint owner, string text, string caption, uint flags);
    /// <summary>
    /// 1 while a dialog is open, 0 otherwise; Request sets it by compare-exchange and the dialog
    /// thread's finally block clears it.
    /// </summary>
    private static int _pending;
    /// <summary>
    /// Last outcome: awaiting_human, saved, cancelled or failed; it stays idle until the first
    /// request.
    /// </summary>
    private static string _status = "idle";

    public static object Snapshot(BrowserCockpitRegistry registry) => new {
        ok = true,
        limits = registry.GetLimits(),
        localOnly = true,
        confirmationPending = Volatile.Read(ref _pending) != 0,
        status = _status,
        nativeConfirmationAvailable = OperatingSystem.IsWindows() };

    public static void Request(HTTPCtx ctx, BrowserCockpitRegistry registry, BrowserLimits limits)
    {
        limits.Validate();
        if (!OperatingSystem.IsWindows()) {
            Json(ctx.Response, 403, new { ok = false, error = "native_human_confirmation_unavailable" });
            return;
        }
        // The atomic claim means a second request that arrives while a dialog is open gets 409
        // instead of opening a second dialog.
        if (Interlocked.CompareExchange(ref _pending, 1, 0) != 0) {
            Json(ctx.Response, 409, new { ok = false, error = "human_confirmation_pending" });
            return;
        }
        _status = "awaiting_human";
        // The current limits are read before the dialog opens so the message can show old → new
        // values.
        var old = registry.GetLimits();
        var thread = new Thread(() => {
            try {
                // MB_YESNO | MB_ICONWARNING | MB_DEFBUTTON2 | MB_TOPMOST | MB_SETFOREGROUND.
                // No is intentionally default so Enter/Space cannot accidentally raise limits.
                const uint flags = 0x00000004 | 0x00000030 | 0x00000100 | 0x00040000 | 0x00010000;
                var answer = MessageBoxW(0,
                    $"Browser limit: {old.MaxBrowsers} → {limits.MaxBrowsers}\n" +
                    $"Tabs per browser: {old.MaxTabsPerBrowser} → {limits.MaxTabsPerBrowser}\n\n" +
                    "Only the human owner may confirm. AI must not operate this dialog.\n" +
                    "Saved browsers count toward the limit. Existing sessions will not be deleted.",
                    "Kebab — Human-only cockpit settings", flags);
                // 6 is the Win32 IDYES result. Any other answer, including closing the dialog,
                // counts as cancelled and leaves the limits as they were.
                if (answer == 6) { registry.SetLimitsFromHuman(limits); _status = "saved"; }
                else _status = "cancelled";
            } catch { _status = "failed"; }
            finally { Volatile.Write(ref _pending, 0); }
        });
        // The dialog runs on its own STA thread, so the HTTP response below is sent without
        // waiting for the human.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The status here is usually awaiting_human; callers poll Snapshot to learn the outcome.
        Json(ctx.Response, 202, new { ok = true, pending = true, status = _status });
    }
}
