using System.Collections.ObjectModel;
using BrineZo.Core.Plugins;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineZo.App.Views.Settings;

/// <summary>One kind of connecting program (assistants, recipes, your own): its switch and the
/// programs of that kind you allowed.</summary>
public sealed partial class PluginCategoryViewModel(PluginCategory category, string help, string? emptyText)
    : ObservableObject
{
    private bool _loading;

    public PluginCategory Category { get; } = category;
    public string Title => PluginCategories.Title(Category);
    public string GuideId => "Plugins." + Category;
    public string Help { get; } = help;

    /// <summary>What the list says while it is empty; null for a kind that says nothing then.</summary>
    public string? EmptyText { get; } = emptyText;

    /// <summary>A flip of the category's switch by hand.</summary>
    public Action<PluginCategory, bool>? EnabledChanged { get; set; }

    [ObservableProperty] public partial bool Enabled { get; set; }

    [ObservableProperty] public partial bool ShowEmpty { get; set; }

    public ObservableCollection<PluginRowViewModel> Rows { get; } = [];

    /// <summary>Shows the saved switch and this kind's rows, reporting nothing back.</summary>
    public void Load(bool on, IReadOnlyList<PluginRowViewModel> rows)
    {
        _loading = true;
        Enabled = on;
        _loading = false;
        if (!Rows.SequenceEqual(rows))
        {
            Rows.Clear();
            foreach (var row in rows)
                Rows.Add(row);
        }
        ShowEmpty = EmptyText is not null && Rows.Count == 0;
    }

    partial void OnEnabledChanged(bool value)
    {
        if (!_loading)
            EnabledChanged?.Invoke(Category, value);
    }
}
