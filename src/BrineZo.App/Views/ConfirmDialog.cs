/*
 * Builds a modal confirm/cancel window centered on an owner and returns true only if the confirm
 * button was clicked. When the static hook is set, it supplies the answer and no window is shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace BrineZo.App.Views;

/// <summary>Theme-styled yes/no confirmation.</summary>
public static class ConfirmDialog
{
    /// <summary>Test seam: answers confirmation prompts with this function instead of showing a window; null in production.</summary>
    public static Func<string, bool>? Answer { get; set; }

    /// <summary>Shows a modal with <paramref name="title"/> <paramref name="text"/> and a confirm/cancel pair; the confirm button is destructive-styled by default.</summary>
    public static async Task<bool> AskAsync(Window? owner, string title, string text,
        string confirmText, bool destructive = true, string cancel = "Cancel")
    {
        // The hook receives only the title, not the body text, so it can tell prompts apart only
        // by title.
        if (Answer is { } test) return test(title);
        // With no owner, no window is shown and the prompt counts as declined.
        if (owner is null) return false;
        // This stays false unless the confirm handler runs, so Escape (through IsCancel) or
        // closing the window also gives false.
        var result = false;
        var dialog = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var confirmButton = new Button { Content = confirmText };
        confirmButton.Classes.Add(destructive ? "destructive" : "primary");
        var cancelButton = new Button { Content = cancel, IsCancel = true };
        confirmButton.Click += (_, _) => { result = true; dialog.Close(); };
        // For destructive prompts the cancel button is passed here, and for other prompts the
        // confirm button.
        LookDialogs.KeyboardReady(dialog, destructive ? cancelButton : confirmButton);
        cancelButton.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 18,
            Children =
            {
                new TextBlock { Text = title, Classes = { "title" } },
                new TextBlock { Text = text, Classes = { "help" } },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 10,
                    Children = { cancelButton, confirmButton },
                },
            },
        };
        // This returns after the window closes, when result already holds what the click set.
        await dialog.ShowDialog(owner);
        return result;
    }
}
