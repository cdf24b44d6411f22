using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace BrineZo.App.Views;

/// <summary>
/// A frameless, always-on-top popover pinned over the tray icon. Hides when it loses focus
/// (Deactivated). Positioned against the taskbar edge, so it works wherever the taskbar sits.
/// </summary>
public partial class FlyoutWindow : Window
{
    /// <summary>An opacity dim for levels that are off — a calmer cue than a descriptive caption.</summary>
    public static readonly IValueConverter DimOpacity = new FuncValueConverter<bool, double>(dim => dim ? 0.45 : 1.0);

    /// <summary>
    /// How far the card sits in from its window edge. This transparent margin is the room the
    /// card's drop shadow bleeds into. Positioning has to subtract it back out, or tray geometry
    /// and the visible card end up 24px apart.
    /// </summary>
    private const double ShadowMargin = 24;

    /// <summary>Logical gap between the flyout's visible card and the edge of the work area.</summary>
    private const double EdgeGap = 12;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X; public int Y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    /// <summary>
    /// MinValue keeps the first Toggle clear of the 400 ms reopen guard.
    /// </summary>
    private DateTime _hiddenAt = DateTime.MinValue;

    public FlyoutWindow()
    {
        InitializeComponent();

        Deactivated += (_, _) => HideFlyout();
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) HideFlyout(); };

        // The shell owns the window; this window is hidden, not closed, on dismissal. An application
        // or OS shutdown closes it.
        Closing += (_, e) =>
        {
            if (e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown) return;
            e.Cancel = true;
            HideFlyout();
        };
    }

    /// <summary>
    /// Shows the flyout anchored above the taskbar, or hides it if it's already up.
    /// <paramref name="icon"/> is the tray icon's rectangle (left, top, width, height) in screen
    /// pixels; without one the flyout is anchored at the cursor.
    /// </summary>
    public void Toggle((int X, int Y, int W, int H)? icon = null)
    {
        if (IsVisible)
        {
            HideFlyout();
            return;
        }

        // A Deactivated-driven hide and a tray click share an instant; don't reopen what we just closed.
        if ((DateTime.UtcNow - _hiddenAt).TotalMilliseconds < 400) return;

        // Present before positioning — the screen can't be resolved for an unshown window.
        Opacity = 0; // stays hidden until positioned, so it doesn't flash at the wrong spot
        Show();
        PlaceNearTray(icon);
        Opacity = 1;
        // The window needs focus for Deactivated to fire and dismiss it later.
        Activate();
    }

    public void HideFlyout()
    {
        // Repeat calls from Deactivated, Escape or Closing return here without restamping
        // _hiddenAt.
        if (!IsVisible) return;
        _hiddenAt = DateTime.UtcNow;
        Hide();
    }

    /// <summary>
    /// Places the flyout against the taskbar edge nearest the tray icon, aligned to the icon along
    /// that edge and clamped inside the work area (the bit the taskbar doesn't reserve).
    /// </summary>
    private void PlaceNearTray((int X, int Y, int W, int H)? icon)
    {
        GetCursorPos(out var cursor);
        // A zero-width rectangle counts as no icon, and the cursor stays the anchor.
        if (icon is { W: > 0 } rect)
        {
            cursor.X = rect.X + rect.W / 2;
            cursor.Y = rect.Y + rect.H / 2;
        }
        var anchor = new PixelPoint(cursor.X, cursor.Y);

        // With no screen at all, the window keeps its last position.
        var screen = Screens.ScreenFromPoint(anchor) ?? Screens.Primary;
        if (screen == null) return;

        double scale = screen.Scaling;
        var bounds = screen.Bounds;
        var work = screen.WorkingArea;
        // Real pixels including the transparent shadow margins, for positioning against work area.
        // The measured size, known as soon as Show has laid the window out; Bounds follows the
        // platform's resize, which on X11 comes after this first placement.
        int w = (int)Math.Ceiling(DesiredSize.Width * scale);
        // The size is logical, so a 448-wide window at 125% spans 560 physical pixels, the unit
        // WorkingArea and Position use.
        int h = (int)Math.Ceiling(DesiredSize.Height * scale);
        // Gap between the visible card and the work area, less the window's transparent shadow margin.
        int gap = (int)Math.Round((EdgeGap - ShadowMargin) * scale);

        // gap is negative: (12 − 24) × 1.5 = −18 px at 150%. Adding it pushes the window outward
        // so only the card sits 12 logical px inside the work area.
        int x, y;
        // Which edge the taskbar hugs tells us where it sits; default to bottom.
        if (work.Bottom < bounds.Bottom || work == bounds) // taskbar at bottom
        {
            // Also taken when nothing is reserved, so a full-screen work area gets bottom
            // placement.
            x = anchor.X - w / 2;
            // Card (not window) clears the work area by a fixed gap; the window's own transparent
            // bottom margin rides along below it off-screen.
            y = work.Bottom - h - gap;
        }
        else if (work.Y > bounds.Y)                        // taskbar at top
        {
            x = anchor.X - w / 2;
            y = work.Y + gap;
        }
        else if (work.X > bounds.X)                        // taskbar at left
        {
            x = work.X + gap;
            y = anchor.Y - h / 2;
        }
        else                                               // taskbar at right
        {
            x = work.Right - w - gap;
            y = anchor.Y - h / 2;
        }

        // Clamp the visible card, not the offset window — so the card itself stays inside the
        // work area on every edge. Off an edge, the clamp just leaves the window's own transparent
        // shadow margin as the only thing hanging past the edge.
        x = Math.Clamp(x, work.X + gap, Math.Max(work.X + gap, work.Right - w - gap));
        // Math.Clamp throws when min exceeds max. Here and for x above, Math.Max keeps the upper
        // bound at least the lower, so a window bigger than the work area pins to its left or top
        // edge.
        y = Math.Clamp(y, work.Y + gap, Math.Max(work.Y + gap, work.Bottom - h - gap));

        Position = new PixelPoint(x, y);
    }
}
