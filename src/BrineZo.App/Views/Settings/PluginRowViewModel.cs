using BrineZo.Core.Plugins;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.App.Views.Settings;

/// <summary>One program you allowed to connect: its switch and its Revoke.</summary>
public sealed partial class PluginRowViewModel(string id, string name, string summary,
    Func<PluginRowViewModel, Task> revoke) : ObservableObject
{
    private bool _loading;

    public string Id { get; } = id;
    public string Name { get; } = name;
    public string Summary { get; } = summary;
    public PluginCategory Category => PluginCategories.Of(Id);

    /// <summary>A flip of the switch by hand, with the program's id.</summary>
    public Action<string, bool>? EnabledChanged { get; init; }

    [ObservableProperty] public partial bool Enabled { get; set; }

    /// <summary>Shows the saved value without reporting it back as a flip.</summary>
    public void Load(bool enabled)
    {
        _loading = true;
        Enabled = enabled;
        _loading = false;
    }

    partial void OnEnabledChanged(bool value)
    {
        if (!_loading)
            EnabledChanged?.Invoke(Id, value);
    }

    [RelayCommand]
    private Task Revoke() => revoke(this);
}
