/*
 * Gives a WPF window a notification-area icon using Win32 Shell_NotifyIcon and a window-procedure
 * hook. Attach must run first: it creates the window handle, installs the hook and ties Dispose to
 * the window's Closed event. The hook sends each message through TrayMessageRouter and acts on the
 * TrayAction it returns. The icon exists only while the window is hidden to the tray; _iconVisible
 * tracks that, and _iconData keeps the struct used to add, modify and delete it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Ro3.Launcher.Platform;

namespace Ro3.Launcher.Services;

/// <summary>
/// Notification-area behaviour for the WPF shell: close/minimize to tray with a balloon notice,
/// restore from the tray icon, and a restore/minimize/quit context menu.
/// </summary>
public sealed class TrayChrome : IDisposable
{
    private readonly Window _window;
    /// <summary>
    /// Read on every close request, so a changed setting takes effect without recreating this
    /// object.
    /// </summary>
    private readonly Func<bool> _closeMinimizesToTray;
    private HwndSource? _source;
    /// <summary>
    /// The hWnd and uID stored here identify the icon in later NIM_MODIFY and NIM_DELETE calls.
    /// </summary>
    private NOTIFYICONDATA _iconData;
    private bool _iconVisible;
    private bool _disposed;

    private const int NIF_MESSAGE = 0x1;
    private const int NIF_ICON = 0x2;
    private const int NIF_TIP = 0x4;
    private const int NIF_INFO = 0x10;
    private const int NIM_ADD = 0x0;
    private const int NIM_MODIFY = 0x1;
    private const int NIM_DELETE = 0x2;
    private const int NIIF_INFO = 0x1;
    private const uint MF_STRING = 0x0;
    private const uint MF_SEPARATOR = 0x800;
    private const uint TPM_RIGHTBUTTON = 0x2;
    private const uint TPM_LEFTALIGN = 0x0;
    private static readonly IntPtr IDI_APPLICATION = new(32512);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Unicode layout with fixed-size string buffers, so the struct marshals in the shape
    /// Shell_NotifyIcon expects. cbSize is filled in from Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public int uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public int dwInfoFlags;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int message, ref NOTIFYICONDATA data);

    [DllImport("user32.dll")]
    private static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr lpIconName);

    [DllImport("user32.dll")]
    private static extern IntPtr CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(IntPtr hMenu, uint uFlags, int uIDNewItem, string? lpNewItem);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(IntPtr hMenu);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool TrackPopupMenuEx(IntPtr hMenu, uint uFlags, int x, int y, IntPtr hWnd, IntPtr lptpm);

    public TrayChrome(Window window, Func<bool> closeMinimizesToTray)
    {
        _window = window;
        _closeMinimizesToTray = closeMinimizesToTray;
    }

    public void Attach()
    {
        var helper = new WindowInteropHelper(_window);
        // EnsureHandle creates the HWND even if the window has not been shown yet, so the hook can
        // be installed before Show.
        _source = HwndSource.FromHwnd(helper.EnsureHandle());
        _source!.AddHook(WndProcHook);
        // Disposing on close removes the tray icon, so no icon is left behind after the window is
        // gone.
        _window.Closed += (_, _) => Dispose();
    }

    private IntPtr WndProcHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Both message parameters are narrowed to int, and unchecked truncates 64-bit values
        // instead of throwing.
        switch (TrayMessageRouter.Route(msg, unchecked((int)wParam.ToInt64()), unchecked((int)lParam.ToInt64())))
        {
            case TrayAction.Restore:
            case TrayAction.ReShow:
                RestoreFromTray();
                handled = true;
                break;
            case TrayAction.Menu:
                ShowContextMenu();
                handled = true;
                break;
            case TrayAction.MinimizeRequest:
                _window.WindowState = WindowState.Minimized;
                handled = true;
                break;
            case TrayAction.Quit:
                Application.Current.Shutdown();
                handled = true;
                break;
            // When the callback says to close to the tray, the window is hidden rather than
            // closed. Marking the message handled stops the default close from running.
            case TrayAction.CloseRequest:
                if (_closeMinimizesToTray())
                {
                    MinimizeToTray();
                    handled = true;
                }
                else
                {
                    Application.Current.Shutdown();
                    handled = true;
                }
                break;
        }

        // Always returns zero; the handled flag decides whether WPF keeps processing the message.
        // Actions not listed leave handled false.
        return IntPtr.Zero;
    }

    public void MinimizeToTray()
    {
        MinimizeToTray("Background_Running_Title", "Background_Running_Text");
    }

    public void MinimizeToTray(string titleKey, string textKey)
    {
        // The icon is added once per hidden period. If it is already visible, only the balloon is
        // shown again.
        if (!_iconVisible)
        {
            // If the icon can't be added, the window just minimizes to the taskbar and stays
            // reachable; no balloon is shown.
            if (!AddIcon())
            {
                _window.WindowState = WindowState.Minimized;
                return;
            }

            _iconVisible = true;
        }

        // Hiding removes the window from the taskbar, which leaves the tray icon as the way back.
        _window.Hide();
        ShowBackgroundNotice(titleKey, textKey);
    }

    private void ShowBackgroundNotice(string titleKey, string textKey)
    {
        // Balloon pointing at the tray icon.
        var notice = _iconData;
        // Working on a copy means the stored flags stay as they were. Sending NIM_MODIFY with only
        // NIF_INFO changes just the balloon.
        notice.uFlags = NIF_INFO;
        notice.szInfoTitle = Loc.Get(titleKey);
        notice.szInfo = Loc.Get(textKey);
        notice.dwInfoFlags = NIIF_INFO;
        Shell_NotifyIcon(NIM_MODIFY, ref notice);
    }

    public void RestoreFromTray()
    {
        // Restoring deletes the icon, so the icon and the visible window never coexist through
        // this path.
        if (_iconVisible)
        {
            Shell_NotifyIcon(NIM_DELETE, ref _iconData);
            _iconVisible = false;
        }

        _window.Show();
        _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    private bool AddIcon()
    {
        var helper = new WindowInteropHelper(_window);
        // The callback message routes icon clicks back into WndProcHook through TrayMessageRouter.
        // The tip text comes from the loaded localization table.
        _iconData = new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
            hWnd = helper.Handle,
            uID = 2049,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
            uCallbackMessage = TrayMessageRouter.TrayCallback,
            hIcon = LoadIcon(IntPtr.Zero, IDI_APPLICATION),
            szTip = Loc.Get("Game_Name")
        };
        return Shell_NotifyIcon(NIM_ADD, ref _iconData);
    }

    private void ShowContextMenu()
    {
        IntPtr menu = CreatePopupMenu();
        // If the menu can't be created, nothing is shown.
        if (menu == IntPtr.Zero)
        {
            return;
        }

        try
        {
            // The command ids are the ones TrayMessageRouter maps to re-show, minimize and quit.
            AppendMenu(menu, MF_STRING, TrayMessageRouter.ReShowCommand, Loc.Get("ReShow"));
            AppendMenu(menu, MF_STRING, TrayMessageRouter.MinimizeCommand, Loc.Get("Minimize"));
            AppendMenu(menu, MF_SEPARATOR, 0, null);
            AppendMenu(menu, MF_STRING, TrayMessageRouter.QuitCommand, Loc.Get("QuitApp"));

            GetCursorPos(out var p);
            IntPtr owner = new WindowInteropHelper(_window).Handle;
            // Bringing the owner window to the foreground lets the menu dismiss when the user
            // clicks elsewhere. The chosen item is posted to the owner as a WM_COMMAND, which
            // comes back through the hook.
            SetForegroundWindow(owner);
            TrackPopupMenuEx(menu, TPM_RIGHTBUTTON | TPM_LEFTALIGN, p.X, p.Y, owner, IntPtr.Zero);
        }
        finally
        {
            // TrackPopupMenuEx returns only after the menu closes, so the menu can be destroyed
            // right away.
            DestroyMenu(menu);
        }
    }

    public void Dispose()
    {
        // Dispose may run both explicitly and from the Closed handler, so later calls return
        // early.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_iconVisible)
        {
            Shell_NotifyIcon(NIM_DELETE, ref _iconData);
            _iconVisible = false;
        }

        if (_source != null)
        {
            _source.RemoveHook(WndProcHook);
        }
    }
}
