namespace BrineZo.App.Views.Settings;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BrineZo.App.Services;

public partial class SourcesPage : UserControl
{
    /// <summary>Card shown for each source in the list.</summary>
    public static readonly IDataTemplate RecipeCardTemplate =
        new FuncDataTemplate<object>((_, _) => BuildRecipeCard());

    /// <summary>
    /// The template builds each card in code with bindings relative to its DataContext, so every
    /// binding path must exist on the source item.
    /// </summary>
    private static Border BuildRecipeCard()
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 8),
            Margin = new Thickness(0, 0, 0, 8),
        };
        // Brushes come from resource observables rather than a one-time lookup so the card follows
        // theme changes while it is shown.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("BmBgBrush"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("BmLineBrush"));

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        card.Child = layout;

        // Name, status and hint.
        var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        layout.Children.Add(info);

        var name = new TextBlock { FontWeight = FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        info.Children.Add(name);

        var status = new TextBlock { FontSize = 12 };
        status.Classes.Add("muted");
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        info.Children.Add(status);

        var hint = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        hint.Classes.Add("muted");
        hint.Bind(TextBlock.TextProperty, new Binding("Note"));
        // The note shows either as plain text or as a link; ShowNoteText and ShowAgentsLink decide
        // which, and they should not both be true.
        hint.Bind(Visual.IsVisibleProperty, new Binding("ShowNoteText"));
        info.Children.Add(hint);

        var hintLink = new Button { HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(0) };
        hintLink.Classes.Add("link");
        hintLink.Bind(ContentControl.ContentProperty, new Binding("Note"));
        hintLink.Bind(Button.CommandProperty, new Binding("AgentsLinkCommand"));
        hintLink.Bind(Visual.IsVisibleProperty, new Binding("ShowAgentsLink"));
        info.Children.Add(hintLink);

        // While the BrineZo tools are missing or too old, the row links to the guide's install
        // steps, which the messages under the rows point to. The flag belongs to the tab, not the
        // row, so it is read from the page's view model.
        var toolsLink = new Button
        {
            Content = "How to install",
            Command = AppLinks.OpenGuideCommand,
            CommandParameter = "Plugins.Recipes.install",
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(0),
        };
        toolsLink.Classes.Add("link");
        toolsLink.Classes.Add("guide");
        toolsLink.Bind(Visual.IsVisibleProperty, new Binding("DataContext.External.RecipesNeedTools")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(SourcesPage) },
        });
        AutomationProperties.SetName(toolsLink, "How to install the BrineZo tools");
        info.Children.Add(toolsLink);

        // Actions.
        var actions = new WrapPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(actions, 1);
        // While a source is busy the whole action panel is disabled, which blocks a second command
        // before the first one finishes.
        actions.Bind(InputElement.IsEnabledProperty, new Binding("Idle"));
        layout.Children.Add(actions);

        actions.Children.Add(ActionButton("Install", "InstallCommand", "CanInstall", "Install {0}", "primary"));
        actions.Children.Add(ActionButton("Start", "StartCommand", "CanStart", "Start {0}"));
        actions.Children.Add(ActionButton("Stop", "StopCommand", "CanStop", "Stop {0}"));
        actions.Children.Add(ActionButton("Settings", "OpenSettingsCommand", "CanOpenSettings", "Settings for {0}"));
        actions.Children.Add(ActionButton("Remove", "RemoveCommand", "CanRemove", "Remove {0}", "destructive"));

        // Start at sign-in.
        var autostart = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 6, 0, 0),
        };
        Grid.SetRow(autostart, 1);
        // Spanning both columns lets the switch sit at the card's right edge under the actions.
        Grid.SetColumnSpan(autostart, 2);
        // The sign-in switch is only meaningful once the source is installed, so the row is hidden
        // until then.
        autostart.Bind(Visual.IsVisibleProperty, new Binding("ShowStartAtSignIn"));
        layout.Children.Add(autostart);

        var autostartLabel = new TextBlock
        {
            Text = "Start at sign-in",
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
        };
        autostartLabel.Classes.Add("muted");
        autostart.Children.Add(autostartLabel);

        var autostartSwitch = new ToggleSwitch();
        Grid.SetColumn(autostartSwitch, 1);
        autostartSwitch.Bind(ToggleSwitch.IsCheckedProperty, new Binding("StartsAtSignIn"));
        // Bound to Idle like the actions, so the setting cannot change while a command runs.
        autostartSwitch.Bind(InputElement.IsEnabledProperty, new Binding("Idle"));
        // Each switch gets a name that includes the source, since the visible label is the same on
        // every card.
        autostartSwitch.Bind(AutomationProperties.NameProperty, new Binding("Name") { StringFormat = "Start {0} at sign-in" });
        autostart.Children.Add(autostartSwitch);

        return card;
    }

    /// <summary>
    /// Builds one card action button; visibility follows the source's capability flag, so only the
    /// actions that apply to the source show. automationFormat gets Name, e.g. "Stop {0}"
    /// becomes "Stop Outlook" for screen readers, because every card has the same visible captions.
    /// </summary>
    private static Button ActionButton(string content, string commandPath, string visiblePath, string automationFormat, string? styleClass = null)
    {
        var button = new Button { Content = content, Margin = new Thickness(10, 0, 0, 0) };
        if (styleClass is not null)
            button.Classes.Add(styleClass);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        button.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        button.Bind(AutomationProperties.NameProperty, new Binding("Name") { StringFormat = automationFormat });
        return button;
    }
}
