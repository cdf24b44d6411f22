using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using BrineZo.App.Services;
using BrineZo.App.ViewModels.Forms;
using BrineZo.Core.Configuration;
using BrineZo.Core.Monitoring;
using BrineZo.Core.Signals;
using BrineZo.Meters;

namespace BrineZo.App.Views.Settings;

public partial class SourcesPage : UserControl
{
    public SourcesPage()
    {
        // Loads the markup, whose templates pick each row's layout by its view model type; without
        // it nothing renders.
        InitializeComponent();
    }
}
