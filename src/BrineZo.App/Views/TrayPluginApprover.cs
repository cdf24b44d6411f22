/*
 * Builds a PluginPromptViewModel from the prompt, shows it in a topmost window on the UI thread,
 * and waits on the model's Answer task. Deny, closing the window and cancellation of the token all
 * end in TrySetResult(false), and Allow ends in TrySetResult(true). Only the first of these
 * counts. PluginPromptWindow builds the window from the model's text properties and binds its
 * buttons to the model's commands. It also arms Allow a moment after opening and routes the
 * window's Closed event to Expire, so every path ends the shared Answer task.
 */
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BrineZo.App.Plugins;
using BrineZo.App.Services;

namespace BrineZo.App.Views;

/// <summary>Shows the ask as its own small window and waits for the answer (the window's buttons, or closing it,
/// count as Deny; so does cancellation).</summary>
public sealed class TrayPluginApprover : IPluginApprover
{
    public async Task<bool> AskAsync(
        PluginPrompt prompt,
        CancellationToken ct)
    {
        var model = new PluginPromptViewModel(prompt);
        Window? window = null;
        // InvokeAsync is awaited so that the window exists before the token is registered and
        // before Answer is awaited.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            window = PluginPromptWindow.Create(model);
            window.Show();
            window.Activate();
        });
        // If the token is already cancelled, Register runs Expire at once, so Answer completes
        // false without waiting for the user.
        var abort = ct.Register(model.Expire);
        try
        {
            var allowed = await model.Answer;
            // Closing here raises Closed, which calls Expire again. That call does nothing because
            // Answer has already completed.
            await Dispatcher.UIThread.InvokeAsync(() => window?.Close());
            // A cancellation that arrives after Allow still yields false. For example, the user
            // clicks Allow, the token is cancelled while the window closes, and the result is
            // false.
            return allowed && !ct.IsCancellationRequested;
        }
        finally
        {
            // Disposing the registration stops a later cancellation from calling Expire on a model
            // that is finished with.
            await abort.DisposeAsync();
        }
    }
}

public static class PluginPromptWindow
{
    public static Window Create(PluginPromptViewModel model)
    {
        // IsCancel lets the Escape key run Deny.
        var deny = new Button
        {
            Content = "Deny",
            IsCancel = true,
            Command = model.DenyCommand,
        };
        var allow = new Button
        {
            Content = "Allow",
            Classes = { "primary" },
            Command = model.AllowCommand,
        };
        deny.SetValue(AutomationProperties.NameProperty, "Deny");
        // The accessible name includes the plugin name, so a screen reader says which plugin would
        // be allowed.
        allow.SetValue(AutomationProperties.NameProperty, "Allow " + model.Name);

        var body = new StackPanel { Margin = new Thickness(24), Spacing = 14 };
        body.Children.Add(new TextBlock { Text = "EXTERNAL CONNECTIONS", Classes = { "eyebrow" } });
        body.Children.Add(new TextBlock { Text = model.Title, Classes = { "title" }, TextWrapping = TextWrapping.Wrap });
        // The alert box appears only when the prompt replaces an allowed connection.
        if (model.Warning is { } warning)
        {
            var alert = new Border
            {
                Classes = { "warning" },
                Background = Tokens.Brush("AlertTint"),
                BorderBrush = Tokens.Brush("AlertBorder"),
                BorderThickness = new(1),
                CornerRadius = new(10),
                Padding = new(14, 10),
            };
            alert.Child = new TextBlock { Text = warning, Classes = { "help", "alert" }, TextWrapping = TextWrapping.Wrap };
            body.Children.Add(alert);
        }

        var card = new Border { Classes = { "card" }, Padding = new(16, 12) };
        var who = new StackPanel { Spacing = 4 };
        who.Children.Add(new TextBlock { Name = "CategoryLine", Text = model.Category, Classes = { "section" }, TextWrapping = TextWrapping.Wrap });
        who.Children.Add(new TextBlock { Name = "PluginName", Text = model.Name, FontWeight = FontWeight.Bold, FontSize = 16, TextWrapping = TextWrapping.Wrap });
        who.Children.Add(Mono(model.Id));
        who.Children.Add(new TextBlock { Text = model.Program, Classes = { "help" }, TextWrapping = TextWrapping.Wrap });
        // The optional lines are always added but hidden when their text is null, so the card
        // keeps a fixed order.
        who.Children.Add(new TextBlock { Text = model.Publisher, Classes = { "help" }, TextWrapping = TextWrapping.Wrap, IsVisible = model.Publisher is not null });
        who.Children.Add(new TextBlock { Text = model.ScriptHostNote, Classes = { "help", "alert" }, TextWrapping = TextWrapping.Wrap, IsVisible = model.ScriptHostNote is not null });
        who.Children.Add(new TextBlock { Text = model.ProgramWarning, Classes = { "help", "alert" }, TextWrapping = TextWrapping.Wrap, IsVisible = model.ProgramWarning is not null });
        who.Children.Add(new TextBlock { Text = model.CategoryNote, Classes = { "help" }, TextWrapping = TextWrapping.Wrap, IsVisible = model.CategoryNote is not null });
        who.Children.Add(new TextBlock { Text = model.CategoryOffNote, Classes = { "help", "alert" }, TextWrapping = TextWrapping.Wrap, IsVisible = model.CategoryOffNote is not null });
        card.Child = who;
        body.Children.Add(card);

        body.Children.Add(new TextBlock { Text = "SIGNALS AND SUGGESTED LEVELS", Classes = { "section" } });
        // Signals always has at least one line, because the model puts a placeholder in an empty
        // list. Wants can be empty, which leaves the heading with no items under it.
        foreach (var signal in model.Signals)
            body.Children.Add(new TextBlock { Text = signal, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock { Text = "IT WANTS TO", Classes = { "section" } });
        foreach (var want in model.Wants)
            body.Children.Add(new TextBlock { Text = "· " + want, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock { Text = model.Footnote, Classes = { "help" }, TextWrapping = TextWrapping.Wrap });

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10 };
        actions.Children.Add(deny);
        actions.Children.Add(allow);
        body.Children.Add(actions);

        var window = new Window
        {
            Title = "BrineZo: allow a connection?",
            Width = 480,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            Topmost = true,
            ShowInTaskbar = true,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        // The height follows the content up to 720, and beyond that the body scrolls instead of
        // growing.
        window.Content = new ScrollViewer { Content = body, MaxHeight = 720 };
        LookDialogs.KeyboardReady(window, deny);
        // AllowCommand's CanExecute follows AllowReady, so Allow stays disabled until AllowDelay
        // (one second) after the window opens.
        window.Opened += (_, _) => DispatcherTimer.RunOnce(model.ArmAllow, PluginPromptViewModel.AllowDelay);
        // Closing the window from its frame counts as Deny. After an answer, this call does
        // nothing.
        window.Closed += (_, _) => model.Expire();
        return window;
    }

    /// <summary>Small muted text in the app's monospace font when it has one.</summary>
    private static TextBlock Mono(string text)
    {
        var block = new TextBlock { Text = text, FontSize = 12, Classes = { "muted" } };
        // The resource is used only when it exists and is a FontFamily. Otherwise the block keeps
        // the default font.
        if (Application.Current?.TryGetResource("BmMonoFont", null, out var font) == true && font is FontFamily family)
            block.FontFamily = family;
        return block;
    }
}
