using System.Runtime.InteropServices;

namespace BrineZo.App.Tray;

/// <summary>
/// The notification-area icon, straight on Shell_NotifyIcon (version 4): a hidden window gets its
/// clicks through Avalonia's message loop on the UI thread. Left click raises
/// <see cref="Selected"/>; right click shows a native popup menu from <see cref="MenuItems"/>
/// (TrackPopupMenuEx places it by the icon itself). The icon is added again when Explorer
/// restarts, and a DPI or display change raises <see cref="DisplayChanged"/> so it is redrawn.
/// Create and use it on the UI thread.
/// </summary>
public sealed class Win32TrayIcon : IDisposable
{
    private const int WmNull = 0x0000, WmDestroy = 0x0002, WmDisplayChange = 0x007E, WmContextMenu = 0x007B,
        WmDpiChanged = 0x02E0, WmApp = 0x8000, NinSelect = 0x0400, NinKeySelect = 0x0401;
    private const int CallbackMessage = WmApp + 1;
    private const uint NimAdd = 0, NimModify = 1, NimDelete = 2, NimSetVersion = 4;
    private const uint NifMessage = 1, NifIcon = 2, NifTip = 4, NifShowTip = 0x80;
    private const uint MfString = 0, MfGrayed = 1, MfChecked = 8, MfSeparator = 0x800, MfByCommand = 0;
    private const uint TpmRightButton = 2, TpmReturnCmd = 0x100, TpmNoNotify = 0x80;

    private static int _classes;
    private readonly WndProc _proc;   // held so the delegate outlives the window that calls it
    private readonly string _className = "BrineZo.Tray." + Interlocked.Increment(ref _classes);
    private readonly nint _window;
    private readonly uint _taskbarCreated;
    private nint _icon;
    private string _tooltip = "BrineZo";
    private bool _added;

    public Win32TrayIcon()
    {
        _proc = OnMessage;
        var wc = new WndClassEx
        {
            cbSize = (uint)Marshal.SizeOf<WndClassEx>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            hInstance = GetModuleHandleW(null),
            lpszClassName = _className,
        };
        RegisterClassExW(ref wc);
        // A top-level window that never shows: a message-only one would miss the TaskbarCreated broadcast.
        _window = CreateWindowExW(0, _className, "BrineZo tray", 0, 0, 0, 0, 0, 0, 0, wc.hInstance, 0);
        _taskbarCreated = RegisterWindowMessageW("TaskbarCreated");
    }

    public event Action? Selected;
    public event Action<int>? MenuItemPicked;
    public event Action? DisplayChanged;

    /// <summary>Asked for each time the menu opens, so it shows the state of that moment.</summary>
    public Func<IReadOnlyList<NativeMenuEntry>>? MenuItems { private get; set; }

    /// <summary>The icon's place on screen in pixels; null before it is shown or when the shell won't say.</summary>
    public (int X, int Y, int W, int H)? IconRect()
    {
        var id = new NotifyIconIdentifier { cbSize = (uint)Marshal.SizeOf<NotifyIconIdentifier>(), hWnd = _window, uID = 1 };
        return _added && Shell_NotifyIconGetRect(ref id, out var r) == 0
            ? (r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top)
            : null;
    }

    /// <summary>Shows the icon drawn from <paramref name="ico"/> (an .ico of one image) with the tooltip.</summary>
    public unsafe void Update(byte[] ico, int size, string tooltip)
    {
        var offset = BitConverter.ToInt32(ico, 18);
        nint icon;
        fixed (byte* bits = &ico[offset])
            icon = CreateIconFromResourceEx(bits, (uint)(ico.Length - offset), true, 0x00030000, size, size, 0);
        var old = _icon;
        (_icon, _tooltip) = (icon, tooltip);
        Notify(_added ? NimModify : NimAdd);
        if (old != 0) DestroyIcon(old);
    }

    public void SetTooltip(string tooltip)
    {
        _tooltip = tooltip;
        if (_added) Notify(NimModify);
    }

    public void Dispose()
    {
        if (_added) Notify(NimDelete);
        _added = false;
        DestroyWindow(_window);
        if (_icon != 0) DestroyIcon(_icon);
        UnregisterClassW(_className, GetModuleHandleW(null));
    }

    private void Notify(uint message)
    {
        var data = new NotifyIconData
        {
            cbSize = (uint)Marshal.SizeOf<NotifyIconData>(),
            hWnd = _window,
            uID = 1,
            uFlags = NifMessage | NifIcon | NifTip | NifShowTip,
            uCallbackMessage = CallbackMessage,
            hIcon = _icon,
            szTip = _tooltip.Length > 127 ? _tooltip[..127] : _tooltip,
            uVersion = 4,
        };
        Shell_NotifyIconW(message, ref data);
        if (message == NimAdd)
        {
            // Version 4 sends NIN_SELECT for a click and WM_CONTEXTMENU with the icon's anchor.
            Shell_NotifyIconW(NimSetVersion, ref data);
            _added = true;
        }
    }

    private nint OnMessage(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == CallbackMessage)
        {
            switch ((int)(lParam & 0xFFFF))
            {
                case NinSelect or NinKeySelect: Selected?.Invoke(); break;
                case WmContextMenu: ShowMenu((short)(wParam & 0xFFFF), (short)((wParam >> 16) & 0xFFFF)); break;
            }
            return 0;
        }
        if (msg == _taskbarCreated && _taskbarCreated != 0)
        {
            // Explorer restarted and forgot every icon.
            _added = false;
            if (_icon != 0) Notify(NimAdd);
            return 0;
        }
        if (msg is WmDpiChanged or WmDisplayChange)
        {
            DisplayChanged?.Invoke();
        }
        return msg == WmDestroy ? 0 : DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    private void ShowMenu(int x, int y)
    {
        var entries = MenuItems?.Invoke() ?? [];
        if (entries.Count == 0) return;
        var menu = CreatePopupMenu();
        try
        {
            foreach (var e in entries)
            {
                if (e.IsSeparator) { AppendMenuW(menu, MfSeparator, 0, null); continue; }
                AppendMenuW(menu, MfString | (e.Enabled ? 0 : MfGrayed) | (e.Checked && !e.Radio ? MfChecked : 0), (nuint)e.Id, e.Text);
                if (e.Checked && e.Radio) CheckMenuRadioItem(menu, (uint)e.Id, (uint)e.Id, (uint)e.Id, MfByCommand);
            }
            // Without the foreground the menu wouldn't close on a click elsewhere.
            SetForegroundWindow(_window);
            var picked = TrackPopupMenuEx(menu, TpmRightButton | TpmReturnCmd | TpmNoNotify, x, y, _window, 0);
            PostMessageW(_window, WmNull, 0, 0);
            if (picked > 0) MenuItemPicked?.Invoke(picked);
        }
        finally { DestroyMenu(menu); }
    }

    private delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClassEx
    {
        public uint cbSize, style;
        public nint lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID, uFlags, uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NotifyIconIdentifier
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public Guid guidItem;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassExW(ref WndClassEx wc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool UnregisterClassW(string name, nint instance);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(uint exStyle, string className, string title, uint style, int x, int y, int w, int h,
        nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern nint DefWindowProcW(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterWindowMessageW(string name);
    [DllImport("user32.dll")] private static extern bool PostMessageW(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern nint CreatePopupMenu();
    [DllImport("user32.dll")] private static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool AppendMenuW(nint menu, uint flags, nuint id, string? text);
    [DllImport("user32.dll")] private static extern bool CheckMenuRadioItem(nint menu, uint first, uint last, uint check, uint flags);
    [DllImport("user32.dll")] private static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint tpm);
    [DllImport("user32.dll")] private static extern unsafe nint CreateIconFromResourceEx(byte* bits, uint size, bool icon, uint version, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string? name);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern bool Shell_NotifyIconW(uint message, ref NotifyIconData data);
    [DllImport("shell32.dll")] private static extern int Shell_NotifyIconGetRect(ref NotifyIconIdentifier id, out Rect rect);
}
