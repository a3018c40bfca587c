namespace Ro3.Launcher.Platform;

public enum TrayAction
{
    None,
    Restore,
    ReShow,
    Menu,
    MinimizeRequest,
    Quit,
    CloseRequest,
}

/// <summary>Maps the window messages of the tray icon, its menu and the close box to an action.</summary>
public static class TrayMessageRouter
{
    /// <summary>The message the tray icon posts to its window.</summary>
    public const int TrayCallback = 0x300;
    /// <summary>Command ids of the tray menu's items.</summary>
    public const int ReShowCommand = 1537;
    public const int MinimizeCommand = 1538;
    public const int QuitCommand = 1539;
    private const int WmCommand = 0x111;
    private const int WmSysCommand = 0x112;
    private const int ScClose = 0xF060;
    private const int WmLButtonUp = 0x202;
    private const int WmLButtonDblClk = 0x203;
    private const int WmRButtonUp = 0x205;

    public static TrayAction Route(int msg, int wParam, int lParam)
    {
        switch (msg)
        {
            case TrayCallback:
                return lParam switch
                {
                    WmLButtonUp or WmLButtonDblClk => TrayAction.Restore,
                    WmRButtonUp => TrayAction.Menu,
                    _ => TrayAction.None,
                };
            case WmCommand:
                return (wParam & 0xFFFF) switch
                {
                    ReShowCommand => TrayAction.ReShow,
                    MinimizeCommand => TrayAction.MinimizeRequest,
                    QuitCommand => TrayAction.Quit,
                    _ => TrayAction.None,
                };
            case WmSysCommand:
                return (wParam & 0xFFF0) == ScClose ? TrayAction.CloseRequest : TrayAction.None;
            default:
                return TrayAction.None;
        }
    }
}
