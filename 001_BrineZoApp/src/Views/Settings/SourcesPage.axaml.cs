using Avalonia.Controls;

namespace BrineZo.App.Views.Settings;

public partial class SourcesPage : UserControl
{
    /// <summary>
    /// Must match the row's x:Name in the XAML. If the lookup by this name fails, the view model is
    /// told the agents row is unavailable.
    /// </summary>
    public const string AgentsRowName = "AiAgentsRow";

    public SourcesPage()
    {
        InitializeComponent();
        this.DataContextChanged += (_, _) =>
        {
            if (DataContext is not SourcesPageViewModel vm) return;
            vm.Microsoft.UseLinkInsteadRequested += FocusCalendarLink;
            vm.External.AgentsRowAvailable = this.FindControl<Control>(AgentsRowName) != null;
            vm.External.AgentsRowRequested += BringAgentsRow;
        };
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
