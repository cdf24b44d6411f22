using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BrineZo.App.Services;
using BrineZo.App.Views.Settings;

namespace BrineZo.App.Views.Wizard;

public partial class WizardWindow : Window
{
    public WizardWindow()
    {
        // Loads the paired XAML; without it the row template and resources never apply.
        InitializeComponent();
        StepStrip.ItemTemplate = new FuncDataTemplate<StepItem>((_, _) => BuildStepItem());
        // Picking a suggested network fills in its name, which can still be typed over.
        NetworkList.SelectionChanged += (_, _) =>
        {
            if (NetworkList.SelectedItem is NetworkChoice choice && DataContext is WizardViewModel model) model.Network = choice.Ssid;
        };
        // Closing stops a flash or a Wi-Fi claim still running and marks first run done.
        Closed += async (_, _) =>
        {
            if (DataContext is WizardViewModel model) await model.DisposeAsync();
        };
    }
}
