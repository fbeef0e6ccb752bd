using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Kebab.DalnoLor
{
    // The dalnolor "menu bar item": gives the running server a NOTIFICATION AREA (system tray)
    // icon so it stops being a nameless blank console window with no way to interact with it.
    //
    // The tray is built straight on the Win32 API: Shell_NotifyIcon + RegisterClassEx +
    // CreateWindowEx + a TrackPopupMenu context menu + a plain GetMessage pump on its own STA
    // thread, with no UI framework dependency. Windows may hide a brand-new icon under the
    // taskbar "overflow" (^) chevron — it is there; drag it onto the taskbar to keep it visible.
    internal static class KebabTray
    {
        // The actual tray implementation, set once the tray thread is up. Kept as a static so
        // status and balloon requests can reach it.
        private static volatile WinTray _tray;

        // Pure accessor used by the HTTP endpoints (which must not touch the Win32 notification
        // area themselves). Reports UNAVAILABLE honestly on non-Windows or before the tray
        // thread has started.
        internal static object StatusSnapshot()
        {
            // Read the volatile field once so the null check and the call use the same instance.
            var t = _tray;
            return t != null
                ? t.Status()
                : new { added = false, reason = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "tray thread has not started yet" : "not Windows", sessionId = CurrentSessionId(), inInteractiveSession = CurrentSessionId() > 0 };
        }

        internal static int CurrentSessionId()
        {
            // -1 means the session could not be read. Checks of "> 0" treat both -1 and session 0
            // as non-interactive.
            try { return Process.GetCurrentProcess().SessionId; } catch { return -1; }
        }

        // Shows a balloon and reports success/failure for the caller. `false` when the icon
        // isn't installed or the balloon call threw.
        internal static (bool ok, string error) Balloon(string title, string text)
        {
            // Same single read of the volatile field as in StatusSnapshot.
            var t = _tray;
            // Session 0 is singled out because no notification area exists there.
            if (t == null) return (false, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? (CurrentSessionId() == 0 ? "no notification area in Windows session 0" : "tray icon is not installed") : "not Windows");
            try
            {
                // A blank title falls back to the product name; a null text becomes empty.
                t.ShowBalloon(string.IsNullOrWhiteSpace(title) ? "dalnolor" : title, text ?? "");
                return (true, "");
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        /// <summary>Start the tray icon on its own STA thread (it owns a Win32 message loop).
        /// `quit` is invoked from a menu item; `appTokenProvider` is read at click time so it
        /// always reports the current token; `dataDir` backs "Open data
        /// folder"; `brokerLogPath` backs "Open broker log"; port is baked into the tooltip and
        /// the dashboard URL. No-op on non-Windows.</summary>
        public static void InstallIfWindows(string version, string dataDir, int port, Func<string> appTokenProvider, Func<string> brokerLogPath, Action quit)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
            KebabNotificationPopup.Configure(port, appTokenProvider);
            var sess = CurrentSessionId();
            // Installation continues anyway; AddIcon will then log the failure and Status reports
            // it.
            if (sess == 0) Console.WriteLine("[tray] running in Windows session 0 (service/S4U context) — no notification area exists here. Enable auto start from this build so the boot task runs at logon in your own session instead.");
            // As a background thread, the message loop does not keep the process alive once the
            // foreground threads end.
            var t = new Thread(() => RunTray(version, dataDir, port, appTokenProvider, brokerLogPath, quit))
            { IsBackground = true, Name = "kebab-tray" };
            // SetApartmentState must come before Start; calling it on a started thread throws.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        private static void RunTray(string version, string dataDir, int port, Func<string> appTokenProvider, Func<string> brokerLogPath, Action quit)
        {
            try
            {
                var tray = new WinTray();
                // Published before SetIcon, so StatusSnapshot can report the in-progress reason
                // ("not installed yet") instead of "tray thread has not started yet".
                _tray = tray;

                var icon = ReadEmbeddedIcon();
                var url = "http://127.0.0.1:" + port;
                tray.SetIcon(icon, "dalnolor " + version + "  ·  " + url);

                // Used by both the "Open dalnolor" menu item and a double-click on the icon.
                Action openDashboard = () =>
                {
                    try
                    {
                        // Escaping keeps characters such as +, / and = intact in the query string.
                        var token = Uri.EscapeDataString(CurrentToken(appTokenProvider));
                        Process.Start(new ProcessStartInfo(url + "/?token=" + token) { UseShellExecute = true });
                    }
                    catch (Exception e) { Console.Error.WriteLine("[tray] open dashboard: " + e.Message); }
                };
                tray.AddMenuItem("Open dalnolor  (" + url + ")", openDashboard);
                tray.AddMenuItem("Open data folder", () =>
                {
                    // Quoting keeps a folder path with spaces as one argument.
                    try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dataDir + "\"") { UseShellExecute = true }); }
                    catch (Exception e) { Console.Error.WriteLine("[tray] open data folder: " + e.Message); }
                });
                tray.AddMenuItem("Open broker log", () =>
                {
                    try
                    {
                        string log = brokerLogPath == null ? null : brokerLogPath();
                        // A missing provider, an empty path or a path not on disk all end here.
                        // The balloon then names whatever path was returned, possibly none.
                        if (string.IsNullOrEmpty(log) || !File.Exists(log))
                        {
                            Console.Error.WriteLine("[tray] broker log not found: " + log);
                            tray.ShowBalloon("dalnolor", "No broker log yet at " + log);
                            return;
                        }
                        Process.Start(new ProcessStartInfo("notepad.exe", "\"" + log + "\"") { UseShellExecute = true });
                    }
                    catch (Exception e) { Console.Error.WriteLine("[tray] open broker log: " + e.Message); }
                });
                tray.AddMenuItem("Copy auth token", () =>
                {
                    try
                    {
                        var psi = new ProcessStartInfo("cmd.exe", "/c clip")
                        { RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true };
                        using (var p = Process.Start(psi))
                        {
                            // The token is written with no trailing newline, so the clipboard
                            // holds exactly the token.
                            p.StandardInput.Write(CurrentToken(appTokenProvider));
                            // Closing stdin gives clip its end of input so it can finish and exit.
                            p.StandardInput.Close();
                            // Bounded wait so a slow or failing clip can't freeze the tray thread.
                            p.WaitForExit(2000);
                            tray.ShowBalloon("dalnolor", "Auth token copied to the clipboard.");
                        }
                    }
                    catch (Exception e) { Console.Error.WriteLine("[tray] copy token: " + e.Message); }
                });
                tray.AddSeparator();
                tray.AddMenuItem("Show console", () => WinTray.SetConsoleVisible(true));
                tray.AddMenuItem("Hide console", () => WinTray.SetConsoleVisible(false));
                tray.AddMenuItem("Auto start at logon (toggle)", () =>
                {
                    try
                    {
                        // The current state is read first so the click flips it.
                        var before = AutoStart.Status();
                        var after = AutoStart.Set(!before.Enabled);
                        // An error message, when present, is shown instead of the detail.
                        var detail = string.IsNullOrWhiteSpace(after.Error) ? after.Detail : after.Error;
                        tray.ShowBalloon("dalnolor auto start", (after.Enabled ? "Enabled — " : "Disabled — ") + detail);
                        Console.WriteLine($"[tray] auto start -> enabled={after.Enabled} {detail}");
                    }
                    catch (Exception e) { Console.Error.WriteLine("[tray] auto start: " + e.Message); }
                });
                tray.AddSeparator();
                tray.AddMenuItem("Quit dalnolor", () =>
                {
                    // The icon is removed before quit runs, so it does not linger in the
                    // notification area if quit ends the process.
                    try { tray.Discard(); quit?.Invoke(); }
                    catch (Exception e) { Console.Error.WriteLine("[tray] quit: " + e.Message); }
                });
                tray.OnDblClick = openDashboard;

                // This runs after AddIcon, because ShowBalloon does nothing until the icon is
                // added.
                tray.ShowBalloon("dalnolor is running", version + " · " + url + " — double-click this icon to open it.");
                // Blocks this thread. Every menu action and double-click runs here, inside
                // WndProc.
                tray.MessageLoop();
            }
            catch (Exception e) { Console.Error.WriteLine($"[tray] fatal: {e}"); }
        }

        // The token is read through the provider at click time rather than captured once.
        private static string CurrentToken(Func<string> appTokenProvider)
        {
            // A null provider, a null token or a throwing provider all give "", and surrounding
            // whitespace is dropped.
            try { return ((appTokenProvider == null ? null : appTokenProvider()) ?? "").Trim(); }
            catch { return ""; }
        }

        private static byte[] ReadEmbeddedIcon()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // The name must match the embedded resource exactly; a mismatch returns null.
                using (var s = asm.GetManifestResourceStream("dalnolor.kebab.ico"))
                {
                    if (s == null)
                    {
                        // Listing the .ico resource names makes a mismatch with the embedded name
                        // visible in the log.
                        Console.Error.WriteLine("[tray] embedded icon 'dalnolor.kebab.ico' not found; resources: " +
                            string.Join(", ", Array.FindAll(asm.GetManifestResourceNames(), n => n.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))));
                        // An empty result still lets the tray install, but the icon is blank.
                        return Array.Empty<byte>();
                    }
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch (Exception e) { Console.Error.WriteLine("[tray] embedded icon: " + e.Message); return Array.Empty<byte>(); }
        }
    }

    // -----------------------------------------------------------------
    // Win32 notification area (system tray) icon + context menu.
    // -----------------------------------------------------------------
    internal sealed class WinTray
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NOTIFYICONDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public uint uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NOTIFYICONDATA_FULL
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public uint uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
            public uint dwState;
            public uint dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
            public uint uVersionOrTimeout;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
            public uint dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WNDCLASSEX
        {
            public uint cbSize;
            public uint style;
            public WNDPROC lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public IntPtr hInstance;
            public IntPtr hIcon;
            public IntPtr hCursor;
            public IntPtr hbrBackground;
            public string lpszMenuName;
            public string lpszClassName;
            public IntPtr hIconSm;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)]
        private struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public POINT pt;
        }
        private delegate IntPtr WNDPROC(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool Shell_NotifyIcon(uint dwMessage, ref NOTIFYICONDATA pnid);
        [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool Shell_NotifyIconFull(uint dwMessage, ref NOTIFYICONDATA_FULL pnid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern ushort RegisterClassEx(ref WNDCLASSEX lpwcx);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr CreateWindowEx(int dwExStyle, string lpClassName, string lpWindowName, int dwStyle, int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterWindowMessage(string lpString);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool AppendMenu(IntPtr hMenu, uint uFlags, uint uIDNewItem, string lpNewItem);
        [DllImport("user32.dll")] private static extern IntPtr CreatePopupMenu();
        [DllImport("user32.dll")] private static extern IntPtr DefWindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
        [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG lpMsg);
        [DllImport("user32.dll")] private static extern IntPtr DispatchMessage(ref MSG lpmsg);
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT lpPoint);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool TrackPopupMenu(IntPtr hMenu, uint uFlags, int x, int y, int nReserved, IntPtr hWnd, IntPtr prcRect);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool DestroyMenu(IntPtr hMenu);
        [DllImport("kernel32.dll")] private static extern IntPtr GetModuleHandle(IntPtr lpModuleName);
        [DllImport("kernel32.dll")] private static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern IntPtr CreateIconFromResourceEx(byte[] pbIconBits, uint cbIconBits, bool fIcon, uint dwVersion, int cxDesired, int cyDesired, uint uFlags);
        [DllImport("user32.dll")] private static extern int GetSystemMetrics(int nIndex);

        private const uint NIF_MESSAGE = 0x01, NIF_ICON = 0x02, NIF_TIP = 0x04, NIF_INFO = 0x10;
        private const uint NIIF_INFO = 0x01;
        private const uint NIM_ADD = 0x0, NIM_MODIFY = 0x1, NIM_DELETE = 0x2;
        private const uint LR_DEFAULTCOLOR = 0x0;
        private const int SM_CXSMICON = 49;
        private const int WM_LBUTTONDBLCLK = 0x0203, WM_RBUTTONUP = 0x0205, WM_COMMAND = 0x0111, WM_TRAY = 0x400 + 1; // WM_USER+1
        private const int SW_HIDE = 0, SW_SHOW = 5;

        private IntPtr _hWnd, _hMenu, _hIcon;
        private NOTIFYICONDATA _nid;
        private WNDCLASSEX _wndClass;
        // Field (not a temp) so the GC can never collect the delegate while the window class
        // still points at it.
        private WNDPROC _wndProcDelegate;
        private uint _taskbarCreatedMsg;
        private bool _added;
        private int _reAdds;
        private string _tip = "";
        private string _reason = "not installed yet";
        private readonly Dictionary<int, Action> _actions = new Dictionary<int, Action>();

        public Action OnDblClick { get; set; }
        internal object Status() => new { added = _added, reason = _reason, hwnd = _hWnd.ToInt64(), iconOk = _hIcon != IntPtr.Zero, reAdds = _reAdds, sessionId = KebabTray.CurrentSessionId(), inInteractiveSession = KebabTray.CurrentSessionId() > 0, tip = _tip };

        public void SetIcon(byte[] iconBytes, string tip)
        {
            _tip = tip ?? "";
            _hIcon = CreateIconFromIco(iconBytes);
            if (_hIcon == IntPtr.Zero) Console.Error.WriteLine("[tray] icon could not be created from the embedded .ico — the entry would be blank");

            _wndProcDelegate = WndProc;
            _wndClass = new WNDCLASSEX
            {
                cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
                lpfnWndProc = _wndProcDelegate,
                hInstance = GetModuleHandle(IntPtr.Zero),
                lpszClassName = "KebabTrayClass",
                hIcon = _hIcon
            };
            // A second SetIcon in the same process would fail here, because the class name
            // "KebabTrayClass" would already be registered.
            ushort atom = RegisterClassEx(ref _wndClass);
            if (atom == 0)
            {
                _reason = "RegisterClassEx failed (win32 " + Marshal.GetLastWin32Error() + ")";
                Console.Error.WriteLine("[tray] " + _reason);
                return;
            }
            // This window is never shown; it exists only to receive tray callbacks and WM_COMMAND.
            // Its messages are dispatched on the thread that created it, so RunTray must call
            // SetIcon and MessageLoop on the same thread.
            _hWnd = CreateWindowEx(0, "KebabTrayClass", "dalnolor tray", 0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, _wndClass.hInstance, IntPtr.Zero);
            if (_hWnd == IntPtr.Zero)
            {
                _reason = "CreateWindowEx failed (win32 " + Marshal.GetLastWin32Error() + ")";
                Console.Error.WriteLine("[tray] " + _reason);
                return;
            }
            // Explorer broadcasts this message when the taskbar is recreated; WndProc uses it to
            // add the icon again.
            _taskbarCreatedMsg = RegisterWindowMessage("TaskbarCreated");
            _hMenu = CreatePopupMenu();

            _nid = new NOTIFYICONDATA
            {
                cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
                hWnd = _hWnd,
                uID = 0,
                uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
                uCallbackMessage = WM_TRAY,
                hIcon = _hIcon,
                szTip = _tip.Substring(0, Math.Min(127, _tip.Length))
            };
            AddIcon("first install");
        }

        private void AddIcon(string why)
        {
            var ok = Shell_NotifyIcon(NIM_ADD, ref _nid);
            // _added tracks the last add attempt, including re-adds after an Explorer restart.
            _added = ok;
            _reason = ok ? "icon added" : "Shell_NotifyIcon(NIM_ADD) returned false (win32 " + Marshal.GetLastWin32Error() + ")";
            Console.WriteLine($"[tray] {why}: Shell_NotifyIcon(NIM_ADD)={ok} hwnd={_hWnd} icon={(_hIcon != IntPtr.Zero ? "ok" : "MISSING")} " +
                              $"session={KebabTray.CurrentSessionId()} — {_reason}");
            if (ok)
                Console.WriteLine("[tray] Windows hides brand-new notification icons by default: if you cannot see it, open the taskbar overflow (^) and drag dalnolor out, or Settings > Taskbar > 'Select which icons appear'.");
        }

        private static string Trim(string s, int max) { if (s == null) s = ""; return s.Length <= max ? s : s.Substring(0, max); }

        /// <summary>Balloon tip via the native notification area (NIM_MODIFY + NIF_INFO +
        /// NIIF_INFO). Does nothing while the icon is not added.</summary>
        public void ShowBalloon(string title, string text)
        {
            // The Shell can only attach a balloon to an icon it currently shows.
            if (!_added) return;
            try
            {
                // Balloon fields come after szTip, so this uses the longer layout, and cbSize
                // tells the Shell which layout it is reading.
                var data = new NOTIFYICONDATA_FULL
                {
                    cbSize = Marshal.SizeOf<NOTIFYICONDATA_FULL>(),
                    hWnd = _hWnd,
                    uID = 0,
                    uFlags = NIF_INFO,
                    szInfo = Trim(text, 255),          // balloon message body
                    szInfoTitle = Trim(title, 63),     // Shell's own 63-char limit for NOTIFYICONDATA.szInfoTitle
                    dwInfoFlags = NIIF_INFO,
                    uVersionOrTimeout = 10000          // ms the balloon stays up (Shell clamps to a system minimum)
                };
                // With only NIF_INFO set, NIM_MODIFY changes the balloon and leaves the icon,
                // tooltip and callback as they are.
                var ok = Shell_NotifyIconFull(NIM_MODIFY, ref data);
                if (!ok) Console.Error.WriteLine("[tray] balloon failed (win32 " + Marshal.GetLastWin32Error() + ") — icon itself is unaffected");
            }
            catch (Exception ex) { Console.Error.WriteLine("[tray] balloon: " + ex.Message); }
        }

        public void AddMenuItem(string label, Action action)
        {
            // Small stable ids (>0, <0x10000) — WM_COMMAND packs the id in the low word of
            // wParam. Separators get ids of 1000 and up and carry no action.
            var id = _actions.Count + 1;
            _actions[id] = action;
            AppendMenu(_hMenu, 0x0, (uint)id, label);
        }
        /// <summary>
        /// Separator ids start at 1000 so they cannot collide with item ids while there are fewer
        /// than 999 items. Example: a separator added after 4 items gets 1004. That id is never in
        /// _actions, so a stray WM_COMMAND for it does nothing.
        /// </summary>
        public void AddSeparator() => AppendMenu(_hMenu, 0x800, (uint)(_actions.Count + 1000), null); // MF_SEPARATOR = 0x800

        public void Discard()
        {
            try { Shell_NotifyIcon(NIM_DELETE, ref _nid); } catch { /* nothing left to hide beats a crash on shutdown */ }
            try { DestroyMenu(_hMenu); } catch { }
            // Clearing _added makes later balloons no-ops.
            _added = false;
            _reason = "removed on quit";
        }

        public void MessageLoop()
        {
            while (GetMessage(out var m, IntPtr.Zero, 0, 0))
            { TranslateMessage(ref m); DispatchMessage(ref m); }
        }

        // Shows/hides the server's own console window. When the process has no console
        // window, this only logs that fact.
        internal static void SetConsoleVisible(bool visible)
        {
            try
            {
                var h = GetConsoleWindow();
                if (h == IntPtr.Zero) { Console.Error.WriteLine("[tray] this process has no console window"); return; }
                ShowWindow(h, visible ? SW_SHOW : SW_HIDE);
            }
            catch (Exception ex) { Console.Error.WriteLine("[tray] console window: " + ex.Message); }
        }

        private IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            // Explorer restarted: the icon is gone and has to be added again.
            if (_taskbarCreatedMsg != 0 && msg == _taskbarCreatedMsg)
            {
                _reAdds++;
                AddIcon("explorer restarted");
                // Returning here keeps the re-add from falling into the tray and command branches.
                return DefWindowProc(hWnd, msg, wParam, lParam);
            }

            if (msg == WM_TRAY)
            {
                // No NIM_SETVERSION call is made, so lParam carries the mouse message itself
                // rather than packing it with the icon id.
                var ev = (uint)lParam;
                if (ev == WM_LBUTTONDBLCLK)
                {
                    // Exceptions are swallowed so they never unwind through the native window
                    // procedure.
                    try { OnDblClick?.Invoke(); } catch { }
                }
                else if (ev == WM_RBUTTONUP)
                {
                    // Windows requires the window to be foreground briefly or the menu
                    // immediately dismisses on the next click elsewhere.
                    GetCursorPos(out var pt);
                    // The foreground switch must happen before TrackPopupMenu, which blocks until
                    // the menu closes.
                    SetForegroundWindow(hWnd);
                    TrackPopupMenu(_hMenu, 0x0001 /*TPM_LEFTALIGN*/, pt.X, pt.Y, 0, hWnd, IntPtr.Zero);
                    // Posting a no-op message lets the menu's modal loop finish cleanly, so the
                    // next right-click opens the menu instead of being swallowed.
                    PostMessage(hWnd, 0x0000 /*WM_NULL*/, IntPtr.Zero, IntPtr.Zero);
                }
            }
            else if (msg == WM_COMMAND)
            {
                // WM_COMMAND carries the menu id in the low word of wParam.
                var id = (int)(wParam.ToInt64() & 0xFFFF);
                if (_actions.TryGetValue(id, out var act))
                {
                    // A failing action is logged and the tray keeps running.
                    try { act(); }
                    catch (Exception e) { Console.Error.WriteLine($"[tray] menu action {id} threw: {e.Message}"); }
                }
            }
            // Every message, handled or not, still goes to DefWindowProc.
            return DefWindowProc(hWnd, msg, wParam, lParam);
        }

        // Builds an HICON from the RAW bytes of an .ico file: one image is picked out of the
        // container and its payload is handed to CreateIconFromResourceEx. Returns
        // IntPtr.Zero on any failure.
        private static IntPtr CreateIconFromIco(byte[] bytes)
        {
            // Six bytes is the ICONDIR header; anything shorter, including the empty array from
            // ReadEmbeddedIcon, yields no icon.
            if (bytes == null || bytes.Length < 6) return IntPtr.Zero;
            try
            {
                // ICONDIR header: reserved(2), type(2)=1 (icon; 2 for cursor), count(2).
                var type = BitConverter.ToUInt16(bytes, 2);
                var count = BitConverter.ToUInt16(bytes, 4);
                if (type != 1 || count == 0) return IntPtr.Zero;

                // Pick the image closest to the small-icon size. Every entry is 16 bytes:
                // width, height, colors, reserved, planes, bitCount, bytesInRes, imageOffset.
                int targetSize = 16;
                // Math.Max keeps the target at 16 or more even if the metric comes back as 0.
                try { targetSize = Math.Max(16, GetSystemMetrics(SM_CXSMICON)); } catch { /* fall back to 16px */ }

                int best = -1, bestScore = int.MaxValue;
                for (int i = 0; i < count; i++)
                {
                    int entry = 6 + i * 16;
                    // Stop at a directory that claims more entries than the file holds, scoring
                    // only the complete ones.
                    if (entry + 16 > bytes.Length) break;
                    // In an ICONDIRENTRY a width byte of 0 means 256 pixels.
                    int w = bytes[entry] == 0 ? 256 : bytes[entry];
                    // Prefer the smallest image still at least targetSize big; penalize undersizing
                    // more heavily than oversizing.
                    int score = w >= targetSize ? (w - targetSize) : (targetSize - w) * 4 + 1000;
                    if (score < bestScore) { bestScore = score; best = i; }
                }
                // best is still -1 only when even entry 0 is truncated. The read below then throws
                // and the catch returns IntPtr.Zero.
                if (best < 0) best = 0;

                int dirEntry = 6 + best * 16;
                int imageLength = BitConverter.ToInt32(bytes, dirEntry + 8);
                int imageOffset = BitConverter.ToInt32(bytes, dirEntry + 12);
                // Reject entries whose payload would fall outside the file.
                if (imageLength <= 0 || imageOffset < 0 || imageOffset + imageLength > bytes.Length) return IntPtr.Zero;

                var image = new byte[imageLength];
                Array.Copy(bytes, imageOffset, image, 0, imageLength);
                // 0x00030000 is the format version CreateIconFromResourceEx expects for icon
                // resource data.
                return CreateIconFromResourceEx(image, (uint)imageLength, true, 0x00030000, targetSize, targetSize, LR_DEFAULTCOLOR);
            }
            catch { return IntPtr.Zero; }
        }
    }
}
