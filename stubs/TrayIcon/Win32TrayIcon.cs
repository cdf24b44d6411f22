// Stand-in for the Windows notification-area icon (src/BrineZo.App/Tray/Win32TrayIcon.cs) in
// the Linux configuration: a small always-on-top window showing the icon image, with the tooltip.
// Left click raises Selected, right click opens a menu built from MenuItems, a pick raises
// MenuItemPicked, and IconRect gives the window's place on screen.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;

namespace BrineZo.App.Tray;

public sealed class Win32TrayIcon : IDisposable
{
    private readonly Window _window;
    private readonly Image _image = new() { Width = 32, Height = 32 };

    public Win32TrayIcon()
    {
        _window = new Window
        {
            Title = "BrineZo tray",
            Width = 40,
            Height = 40,
            CanResize = false,
            Topmost = true,
            ShowActivated = false,
            SystemDecorations = SystemDecorations.BorderOnly,
            Content = _image,
        };
        _window.PointerReleased += OnPointerReleased;
        _window.ScalingChanged += (_, _) => DisplayChanged?.Invoke();
        // Top right, where GNOME keeps its status icons: X without a desktop reserves no taskbar,
        // so the flyout, placed as over a bottom taskbar, would cover an icon at the bottom.
        _window.Opened += (_, _) =>
        {
            if ((_window.Screens.Primary ?? _window.Screens.All.FirstOrDefault()) is not { } screen) return;
            var side = (int)(48 * screen.Scaling);
            _window.Position = new PixelPoint(screen.WorkingArea.Right - side, screen.WorkingArea.Y + side - (int)(40 * screen.Scaling));
        };
        _window.Show();
    }

    public event Action? Selected;
    public event Action<int>? MenuItemPicked;
    public event Action? DisplayChanged;

    public Func<IReadOnlyList<NativeMenuEntry>>? MenuItems { private get; set; }

    /// <summary>The window's place and size in pixels; null once it is closed.</summary>
    public (int X, int Y, int W, int H)? IconRect() => _window.IsVisible
        ? (_window.Position.X, _window.Position.Y,
            (int)(_window.ClientSize.Width * _window.RenderScaling), (int)(_window.ClientSize.Height * _window.RenderScaling))
        : null;

    public void Update(byte[] ico, int size, string tooltip)
    {
        var old = _image.Source as IDisposable;
        _image.Source = new Bitmap(new MemoryStream(ico));
        old?.Dispose();
        SetTooltip(tooltip);
    }

    public void SetTooltip(string tooltip)
    {
        ToolTip.SetTip(_window, tooltip);
        _window.Title = tooltip;
    }

    public void Dispose() => _window.Close();

    /// <summary>The menu as the native one would show it, opened at the pointer.</summary>
    internal ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();
        foreach (var entry in MenuItems?.Invoke() ?? [])
        {
            if (entry.IsSeparator) { menu.Items.Add(new Separator()); continue; }
            var item = new MenuItem
            {
                Header = entry.Text,
                IsEnabled = entry.Enabled,
                ToggleType = entry.Radio ? MenuItemToggleType.Radio : entry.Checked ? MenuItemToggleType.CheckBox : MenuItemToggleType.None,
                IsChecked = entry.Checked,
            };
            var id = entry.Id;
            item.Click += (_, _) => MenuItemPicked?.Invoke(id);
            menu.Items.Add(item);
        }
        return menu;
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton == MouseButton.Left) Selected?.Invoke();
        else if (e.InitialPressMouseButton == MouseButton.Right) BuildMenu().Open(_window);
    }
}
