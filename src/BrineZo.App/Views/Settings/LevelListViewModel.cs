/*
 * View models for a settings page where each level has a name box and each row of signals has a
 * level picker, with rows gathered into named groups. Name and row models are refreshed through
 * their Update methods from saved settings. User edits go back through the callback passed to each
 * constructor. During Update a _loading flag stops the change handlers from sending refreshed
 * values back as saves. Each group splits its rows into main and extra lists by the row's More
 * flag.
 */
using BrineZo.Core;
using BrineZo.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace BrineZo.App.Views.Settings;

/// One name box for a level. `Update` fills the prompt with the pack's name and the text with the saved name.
public sealed partial class LevelNameViewModel(Status level, Action<Status, string> save) : ObservableObject
{
    private readonly Action<Status, string> save = save;
    /// <summary>
    /// This is true only inside Update, so OnTextChanged ignores the text Update assigns instead of
    /// saving it straight back.
    /// </summary>
    private bool _loading;

    public Status Level { get; } = level;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    public partial string? Placeholder { get; set; } = "";

    [ObservableProperty] public partial string Text { get; set; } = "";
    [ObservableProperty] public partial string? Error { get; set; }

    /// The level's number, or Flash for that one.
    public string Number => Level == Status.Camera ? "Flash" : ((int)Level).ToString(System.Globalization.CultureInfo.InvariantCulture);
    public int MaxLength => LevelLabels.MaxLength;
    public string AccessibleName => Level == Status.Camera ? $"Name for Flash, default {Placeholder}" : $"Name for level {Number}, default {Placeholder}";

    public void Update(LabelsSection labels)
    {
        _loading = true;
        Placeholder = LevelLabels.PackName(labels.Pack, Level);
        // While an error is shown, Text keeps the invalid input the user typed rather than being
        // replaced by the saved name.
        if (Error is null)
            Text = labels.Names.TryGetValue(LevelLabels.Key(Level), out string? name) ? name : "";
        _loading = false;
    }

    partial void OnTextChanged(string value)
    {
        if (_loading)
            return;
        // Each edit is checked, with null treated as empty, and only a name with no error reaches
        // save.
        Error = LevelLabels.NameError(value ?? "");
        if (Error is null)
            save(Level, value ?? "");
    }
}

/// One row of signals and the level they map to.
public sealed partial class LevelRowViewModel(LevelRow row, Action<LevelRow, Status?> set) : ObservableObject
{
    private readonly Action<LevelRow, Status?> set = set;
    /// <summary>
    /// This is true only inside Update, so OnSelectedChanged ignores the selection Update makes.
    /// </summary>
    private bool _loading;

    public LevelRow Row { get; } = row;
    public string Label => Row.Label;
    public bool More => Row.More;
    public ObservableCollection<LevelChoice> Choices { get; } = [.. LevelChoice.All];

    [ObservableProperty] public partial LevelChoice? Selected { get; set; }
    [ObservableProperty] public partial bool Changed { get; set; }
    /// `(only when counted)` beside a row holding the tentative calendar signal while it isn't counted.
    [ObservableProperty] public partial string? Note { get; set; }

    public void Update(IReadOnlyDictionary<string, Status?> overrides, bool tentativeCounted, LevelLabels? labels = null, LevelMap? defaults = null)
    {
        _loading = true;
        IReadOnlyList<LevelChoice> narrowed = LevelChoice.For(labels ?? LevelLabels.Default);
        // Choices is rebuilt only when its leading items differ from the narrowed list, so a
        // trailing Mixed entry alone does not force a rebuild. For example, narrowed [A, B]
        // matches Choices [A, B, Mixed].
        if (!Choices.Take(narrowed.Count).SequenceEqual(narrowed))
        {
            Choices.Clear();
            foreach (LevelChoice c in narrowed)
                Choices.Add(c);
        }
        RowValue v = LevelRows.Value(Row, overrides, defaults);
        if (v.Mixed)
        {
            if (!Choices.Contains(LevelChoice.Mixed))
                Choices.Add(LevelChoice.Mixed);
            Selected = LevelChoice.Mixed;
        }
        else
        {
            Choices.Remove(LevelChoice.Mixed);
            // Requires the narrowed choices to include the row's level, because First throws when
            // nothing matches.
            Selected = Choices.First(c => c.Level == v.Level);
        }
        Changed = LevelRows.IsChanged(Row, overrides, defaults);
        Note = Row.Keys.Contains(Signal.Calendar.Tentative) && !tentativeCounted ? "(only when counted)" : null;
        _loading = false;
    }

    partial void OnSelectedChanged(LevelChoice? value)
    {
        // Mixed is display-only, so picking it sends nothing to set.
        if (!_loading && value is { } c && c != LevelChoice.Mixed)
            set(Row, c.Level);
    }
}

/// A named group of rows, split into the main rows and the extra ones.
public sealed partial class LevelGroupViewModel : ObservableObject
{
    public LevelGroupViewModel(string name, IReadOnlyList<LevelRowViewModel> rows, bool isPlugin = false)
    {
        Name = name;
        IsPlugin = isPlugin;
        // Each row goes into exactly one of the two lists, in its original order.
        Main = rows.Where(r => !r.More).ToList();
        More = rows.Where(r => r.More).ToList();
    }

    public string Name { get; }
    public bool IsPlugin { get; }
    public IReadOnlyList<LevelRowViewModel> Main { get; }
    public IReadOnlyList<LevelRowViewModel> More { get; }
    public bool HasMore => More.Count > 0;
    [ObservableProperty] public partial bool ShowMore { get; set; }
}
