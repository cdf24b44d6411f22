using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BrineZo.App.Services;
using BrineZo.App.ViewModels;
using BrineZo.App.Views.Settings;

namespace BrineZo.App.Views.Wizard;

public partial class WizardWindow : Window
{
    public WizardWindow()
    {
        // Loads the paired XAML; without it the row template and resources never apply.
        InitializeComponent();
    }
}
