using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;

namespace BrineZo.App.Views.Settings;

public partial class SourcesPage : UserControl
{
    /// <summary>
    /// Must match the row's x:Name in the XAML. If the lookup by this name fails, the view model is
    /// told the agents row is unavailable.
    /// </summary>
    public const string AgentsRowName = "AiAgentsRow";

    private SourcesPageViewModel? _vm;

    public SourcesPage()
    {
        InitializeComponent();
        // The cards built in code: a calendar link, and an agent tool of the agents row.
        DataTemplates.Add(new FuncDataTemplate<CalendarLinkItemViewModel>((_, _) => BuildCalendarLinkCard()));
        DataTemplates.Add(new FuncDataTemplate<AgentToolRowViewModel>((_, _) => BuildAgentToolCard()));
        this.DataContextChanged += (_, _) => Attach();
    }

    /// <summary>
    /// The handlers go on the view model while this page shows it, and come off when it unloads,
    /// so a page built again for the same view model doesn't stack a second set.
    /// </summary>
    private void Attach()
    {
        Detach();
        if (DataContext is not SourcesPageViewModel vm) return;
        _vm = vm;
        vm.Microsoft.UseLinkInsteadRequested += FocusCalendarLink;
        vm.External.AgentsRowAvailable = this.FindControl<Control>(AgentsRowName) != null;
        vm.External.AgentsRowRequested += BringAgentsRow;
    }

    private void Detach()
    {
        if (_vm is null) return;
        _vm.Microsoft.UseLinkInsteadRequested -= FocusCalendarLink;
        _vm.External.AgentsRowRequested -= BringAgentsRow;
        _vm = null;
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        Attach();
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        Detach();
    }

    private void FocusCalendarLink()
    {
        if (this.FindControl<TextBox>("CalendarLinkBox") is not { } box) return;
        // Scroll first so the field is on screen when it takes keyboard focus.
        box.BringIntoView();
        box.Focus();
    }

    private void BringAgentsRow()
    {
        // With no such row on the page, the request is ignored rather than failing.
        if (this.FindControl<Control>(AgentsRowName) is not { } row) return;
        row.BringIntoView();
        row.Focus();
    }
}
