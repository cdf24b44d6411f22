using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BrineZo.Core.Settings;

namespace BrineZo.App.Views;

/// <summary>The small dialogs of the app's look: the colour picker, the dark-colour question, and
/// the keyboard start every dialog gets.</summary>
public static class LookDialogs
{
    /// <summary>Once the window shows, the given control has the keyboard, with its focus ring, so
    /// Enter and Space act on it and not on whatever the person clicked before.</summary>
    public static void KeyboardReady(Window window, Control focus) =>
        window.Opened += (_, _) => focus.Focus(NavigationMethod.Tab);

    /// <summary>Lets the person pick a colour, starting from <paramref name="hex"/>. The colour as
    /// #RRGGBB, or null when the dialog was cancelled.</summary>
    public static async Task<string?> PickColorAsync(Window owner, string title, string hex)
    {
        var picker = new ColorView
        {
            Color = Color.TryParse(Validation.NormalizeColor(hex) ?? LookSection.Gold, out var start) ? start : Colors.White,
            IsAlphaEnabled = false,
            IsAlphaVisible = false,
        };
        string? result = null;
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var use = new Button { Content = "Use this color", Classes = { "primary" } };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        use.Click += (_, _) =>
        {
            var c = picker.Color;
            result = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            dialog.Close();
        };
        cancel.Click += (_, _) => dialog.Close();
        KeyboardReady(dialog, use);
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 18,
            Children =
            {
                new TextBlock { Text = title, Classes = { "title" } },
                picker,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 10,
                    Children = { cancel, use },
                },
            },
        };
        await dialog.ShowDialog(owner);
        return result;
    }

    /// <summary>Asked when a picked colour is so dark that the stars barely light: true leaves it
    /// that dark.</summary>
    public static Task<bool> AskLeaveAsync(Window owner) =>
        ConfirmDialog.AskAsync(owner, "Leave it this dark?",
            "LEDs show very dark colors as almost off, so the meter can look switched off.",
            "Keep it", destructive: false, cancel: "Pick another");
}
