using Avalonia.Controls;

namespace BrineZo.App.Views;

/// <summary>What the app does to put one of its windows in front of the person.</summary>
public static class WindowExtensions
{
    /// <summary>Shows the window if it is hidden, restores it if minimised, and brings it to the
    /// front with the keyboard.</summary>
    public static void ShowAndFocus(this Window window)
    {
        if (!window.IsVisible)
            window.Show();
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
    }
}
