using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;

namespace BrineZo.App.Views.Settings;

/// <summary>
/// Settings → Sources page. Each registered <c>ISource</c> renders as a
/// card (name + description + master toggle + revoke button); the page's
/// meters are listed below as removable chips.
/// </summary>
public partial class SourcesPage : UserControl
{
    public SourcesPage()
    {
        // The view model is built before InitializeComponent so the compiled bindings see a
        // DataContext from the start; the toast service is optional and may be null.
        _viewModel = new SourcesPageViewModel(
            services.GetRequiredService<IEnumerable<ISource>>(),
            services.GetRequiredService<MeterService>(),
            services.GetRequiredService<SettingsService>(),
            services,
            toasts: services.GetService<ToastService>());

        DataContext = _viewModel;
        // Subscribed here and detached in OnUnloaded, so each page instance holds exactly one
        // handler per event.
        _viewModel.SourceRevoked += OnSourceRevoked;
        _viewModel.SourceAdded   += OnSourceAdded;
        InitializeComponent();
    }

    /// <summary>
    /// Called when the page is hidden (e.g. user navigates away). Cancels
    /// any in-flight refresh so the next open starts from a known-idle VM,
    /// and detaches event handlers so the next open's
    /// <c>new SourcesPage()</c> doesn't double-subscribe.
    /// </summary>
    protected override void OnUnloaded(RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        // Cancel first so no refresh finishing after unload raises events into a detached page.
        _viewModel.CancelPendingRefresh();
        _viewModel.SourceRevoked -= OnSourceRevoked;
        _viewModel.SourceAdded   -= OnSourceAdded;
    }

    private void OnSourceRevoked(object? sender, string displayName)
        => ShowSettingsToast("Disconnected", $"{displayName} disconnected.", ToastTone.Success);

    private void OnSourceAdded(object? sender, string displayName)
        => ShowSettingsToast("Connected", $"Connected to {displayName}.", ToastTone.Success);

    /// <summary>
    /// Raises the styled toast on the main window, so source
    /// connect/disconnect confirmations reuse the same design as every
    /// other notification.
    /// </summary>
    private void ShowSettingsToast(string title, string body, ToastTone tone)
    {
        // Only a MainWindow host shows the toast; when the page is detached or hosted elsewhere
        // the notice is silently dropped.
        if (TopLevel.GetTopLevel(this) is MainWindow win)
        {
            win.ShowToast(title, body, tone);
        }
    }
}
