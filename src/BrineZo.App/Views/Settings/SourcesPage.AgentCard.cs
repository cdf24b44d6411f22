/*
 * Builds a bordered card for one agent tool, whose text, visibility, enabled state and commands
 * all come from bindings on the inherited DataContext. The left column shows the name, a guide
 * link, a description, a status line and an optional problem message. The right column holds the
 * "How?", "Connect" and "Disconnect" buttons, each shown or hidden by its own flag. Theme brushes
 * are read from resources when the card is built.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using BrineZo.App.Services;

namespace BrineZo.App.Views.Settings;

public partial class SourcesPage : UserControl
{
    /// <summary>
    /// Creates a new control tree on every call and never sets a DataContext, so each binding path
    /// resolves against whatever DataContext the returned Border inherits.
    /// </summary>
    private Control BuildAgentToolCard()
    {
        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));

        var guideButton = new Button
        {
            Content = "Guide",
            Command = AppLinks.OpenGuideCommand,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        guideButton.Classes.Add("link");
        guideButton.Classes.Add("guide");
        // The shared OpenGuideCommand learns which guide to open only from GuideId, passed as the
        // command parameter.
        guideButton.Bind(Button.CommandParameterProperty, new Binding("GuideId"));
        // Every card shows the same "Guide" label, so the accessible name adds the tool name; for
        // Name "X", screen readers hear "Guide: X".
        guideButton.Bind(AutomationProperties.NameProperty, new Binding("Name") { StringFormat = "Guide: {0}" });

        // A WrapPanel lets the guide button move below a long name instead of being clipped.
        var titleRow = new WrapPanel();
        titleRow.Children.Add(nameText);
        titleRow.Children.Add(guideButton);

        var descriptionText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Help"));
        descriptionText.Classes.Add("muted");

        var statusText = new TextBlock
        {
            FontSize = 12
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
        statusText.Classes.Add("muted");
        // The third argument is left null, so no class is toggled while the binding path is
        // missing; "alert" is only added when StatusProblem is true.
        statusText.BindClass("alert", new Binding("StatusProblem"), null!);
        statusText.TextWrapping = TextWrapping.Wrap;

        var problemText = new TextBlock();
        problemText.Classes.Add("help");
        problemText.Classes.Add("alert");
        problemText.Bind(TextBlock.TextProperty, new Binding("Problem"));
        problemText.TextWrapping = TextWrapping.Wrap;
        // Only a null Problem hides this line, so an empty string still leaves it visible.
        problemText.Bind(Visual.IsVisibleProperty, new Binding("Problem") { Converter = ObjectConverters.IsNotNull });
        // A polite live region makes screen readers announce a new problem message without
        // interrupting current speech.
        AutomationProperties.SetLiveSetting(problemText, AutomationLiveSetting.Polite);

        var infoPanel = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        infoPanel.Children.Add(titleRow);
        infoPanel.Children.Add(descriptionText);
        infoPanel.Children.Add(statusText);
        infoPanel.Children.Add(problemText);

        var manualButton = new Button
        {
            Content = "How?",
            Command = AppLinks.OpenGuideCommand
        };
        manualButton.Classes.Add("guide");
        // Uses the same command as the guide link but opens the guide named by ByHandGuideId.
        manualButton.Bind(Button.CommandParameterProperty, new Binding("ByHandGuideId"));
        manualButton.Bind(Visual.IsVisibleProperty, new Binding("ShowByHand"));
        manualButton.Bind(AutomationProperties.NameProperty, new Binding("Name") { StringFormat = "Connect {0} by hand" });

        var connectButton = new Button
        {
            Content = "Connect"
        };
        connectButton.Classes.Add("primary");
        connectButton.Bind(Button.CommandProperty, new Binding("ConnectCommand"));
        // CanConnect controls whether the button is shown, while Busy (below) only disables it, so
        // it stays in place during an operation.
        connectButton.Bind(Visual.IsVisibleProperty, new Binding("CanConnect"));
        // The leading "!" negates Busy, disabling the button while an operation runs, so a
        // second connect cannot start.
        connectButton.Bind(InputElement.IsEnabledProperty, new Binding("!Busy"));
        connectButton.Bind(AutomationProperties.NameProperty, new Binding("Name") { StringFormat = "Connect {0}" });

        var disconnectButton = new Button
        {
            Content = "Disconnect"
        };
        disconnectButton.Bind(Button.CommandProperty, new Binding("DisconnectCommand"));
        disconnectButton.Bind(Visual.IsVisibleProperty, new Binding("CanDisconnect"));
        // Disabled while Busy, for the same reason as the connect button.
        disconnectButton.Bind(InputElement.IsEnabledProperty, new Binding("!Busy"));
        disconnectButton.Bind(AutomationProperties.NameProperty, new Binding("Name") { StringFormat = "Disconnect {0}" });

        var actionPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };
        // The action buttons sit in the Auto column; infoPanel stays in column 0 by default and
        // takes the remaining width.
        Grid.SetColumn(actionPanel, 1);
        actionPanel.Children.Add(manualButton);
        actionPanel.Children.Add(connectButton);
        actionPanel.Children.Add(disconnectButton);

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        layout.Children.Add(infoPanel);
        layout.Children.Add(actionPanel);

        // FindResource is a one-time lookup here. If a key is missing or isn't a brush, "as"
        // yields null and that brush is simply unset.
        return new Border
        {
            Background = this.FindResource("BmBgBrush") as IBrush,
            BorderBrush = this.FindResource("BmLineBrush") as IBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 8, 14, 8),
            Child = layout
        };
    }
}
