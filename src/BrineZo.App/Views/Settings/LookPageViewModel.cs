using BrineZo.App.Services;
using BrineZo.Core;
using BrineZo.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.App.Views.Settings;

/// <summary>
/// The Look page: the star colour of each level, the accent light, brightness, the flash and the
/// night, saved as they are picked. A level picked under Preview shows the look on the meters
/// until the page is left.
/// </summary>
public sealed partial class LookPageViewModel : PageViewModel
{
    /// <summary>The colours offered for the stars and the accent light.</summary>
    public static IReadOnlyList<(string Name, string Hex)> Palette { get; } =
    [
        ("Gold", LookSection.Gold), ("Soft white", LookSection.SoftWhite), ("Red", "#FF3B55"), ("Orange", "#FF8A3D"),
        ("Green", "#3DDC84"), ("Teal", "#2EC4B6"), ("Blue", "#4A83FF"), ("Purple", "#8A2BE2"),
    ];

    /// <summary>The night actions the settings keep, in NightAction's order; the percentage has its own control.</summary>
    public static IReadOnlyList<string> NightChoices { get; } = ["Dim", "Turn off"];

    private readonly AppController _controller;
    private readonly Func<string, string, Task<string?>> _pickColor;
    private readonly Func<string, string, string, Task<bool>> _confirmReset;
    private readonly Func<Task<bool>> _askKeepDark;
    private bool _loading;
    private bool _previewing;

    public LookPageViewModel(AppController controller, Func<string, string, Task<string?>> pickColor,
        Func<string, string, string, Task<bool>> confirmReset, Func<Task<bool>> askKeepDark)
    {
        _controller = controller;
        _pickColor = pickColor;
        _confirmReset = confirmReset;
        _askKeepDark = askKeepDark;
        Chips = [.. LevelLabels.Levels.Select(l => new PreviewChipViewModel(l, PreviewLevel))];
        StarSwatches = [.. Palette.Select(p => new SwatchViewModel(p.Name, p.Hex, s => _ = SetStarColorAsync(s.Color)))];
        AccentSwatches = [.. Palette.Select(p => new SwatchViewModel(p.Name, p.Hex, s => _ = SetLipColorAsync(s.Color)))];
        LevelColors = [.. Enumerable.Range(1, 6).Select(n => new SwatchViewModel(n.ToString(), LookSection.Gold, SelectLevel))];
        Update(controller.Snapshot);
    }

    public override SettingsPage Page => SettingsPage.Look;
    public override string Title => "Look";
    public override string Description => "How the meter shows your levels: its colors, brightness, the flash and the night.";
    public override string HeaderActionText => "Reset look";
    public override System.Windows.Input.ICommand HeaderAction => ResetCommand;

    public IReadOnlyList<PreviewChipViewModel> Chips { get; }
    public IReadOnlyList<SwatchViewModel> StarSwatches { get; }
    public IReadOnlyList<SwatchViewModel> AccentSwatches { get; }
    /// <summary>One button per level, 1 to 6, each in its star colour; picking one chooses the
    /// level the star colours go to.</summary>
    public IReadOnlyList<SwatchViewModel> LevelColors { get; }

    /// <summary>The look as saved, which the drawing of the meter shows.</summary>
    [ObservableProperty] public partial LookSection Look { get; set; } = new();
    [ObservableProperty] public partial LevelLabels Labels { get; set; } = LevelLabels.Default;
    /// <summary>The level the drawing shows.</summary>
    [ObservableProperty] public partial Status Shown { get; set; } = Status.InAMeeting;
    /// <summary>The level whose star colour the swatches set, while each level has its own.</summary>
    [ObservableProperty] public partial int SelectedLevel { get; set; } = 1;

    [ObservableProperty] public partial bool PerLevelColors { get; set; }
    [ObservableProperty] public partial bool AccentLight { get; set; }
    [ObservableProperty] public partial double Brightness { get; set; }
    [ObservableProperty] public partial double FlashPerSecond { get; set; }
    [ObservableProperty] public partial string FlashColorA { get; set; } = "";
    [ObservableProperty] public partial string FlashColorB { get; set; } = "";
    [ObservableProperty] public partial bool NightEnabled { get; set; }
    [ObservableProperty] public partial TimeSpan? NightFrom { get; set; }
    [ObservableProperty] public partial TimeSpan? NightTo { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DimsByPercent))] public partial int NightActionIndex { get; set; }
    /// <summary>Dim uses the percentage of its own.</summary>
    public bool DimsByPercent => NightActionIndex == (int)NightAction.Dim;
    [ObservableProperty] public partial double DimPercent { get; set; }
    [ObservableProperty] public partial string? NightError { get; set; }

    public override void Update(AppSnapshot snapshot)
    {
        // The assignments below fire their change handlers; while loading those save nothing.
        _loading = true;
        var look = Look = snapshot.Settings.Look;
        Labels = snapshot.Labels;
        PerLevelColors = look.PerLevelColors;
        AccentLight = look.AccentLight;
        Brightness = look.BrightnessPercent;
        FlashPerSecond = look.FlashPerSecond;
        (FlashColorA, FlashColorB) = (look.FlashColors[0], look.FlashColors[1]);
        NightEnabled = look.Night.Enabled;
        // Times the person is still fixing (start and end the same) stay in the boxes.
        if (NightError is null)
            (NightFrom, NightTo) = (look.Night.From.ToTimeSpan(), look.Night.To.ToTimeSpan());
        NightActionIndex = (int)look.Night.Action;
        DimPercent = look.Night.DimPercent;
        for (var i = 0; i < LevelColors.Count; i++)
        {
            LevelColors[i].Color = look.StarColors[i];
            LevelColors[i].IsSelected = PerLevelColors && SelectedLevel == i + 1;
        }
        var star = look.StarColors[EditedStar];
        foreach (var swatch in StarSwatches)
            swatch.IsSelected = string.Equals(swatch.Color, star, StringComparison.OrdinalIgnoreCase);
        foreach (var swatch in AccentSwatches)
            swatch.IsSelected = string.Equals(swatch.Color, look.LipColor, StringComparison.OrdinalIgnoreCase);
        // The drawing follows the meters, except through Off and Free, where no star is lit to see.
        if (!_previewing && snapshot.Why.Shown > Status.Free)
            Shown = snapshot.Why.Shown;
        foreach (var chip in Chips)
        {
            chip.Labels = Labels;
            chip.IsSelected = _previewing && chip.Status == Shown;
        }
        _loading = false;
    }

    /// <summary>The meters go back to what they show once the page isn't showing.</summary>
    public override void Left()
    {
        if (!_previewing) return;
        _previewing = false;
        foreach (var chip in Chips)
            chip.IsSelected = false;
        _ = _controller.Meters.EndPreviewAsync();
    }

    /// <summary>The star the swatches stand for: the picked level's with a colour per level, else
    /// the first, which all six share.</summary>
    private int EditedStar => PerLevelColors ? SelectedLevel - 1 : 0;

    private void PreviewLevel(Status level)
    {
        _previewing = true;
        Shown = level;
        foreach (var chip in Chips)
            chip.IsSelected = chip.Status == level;
        _ = _controller.Meters.PreviewAsync(Look.ToLook(_controller.Settings.Labels), level);
    }

    private void SelectLevel(SwatchViewModel level)
    {
        SelectedLevel = int.Parse(level.Name, System.Globalization.CultureInfo.InvariantCulture);
        Update(_controller.Snapshot);
    }

    /// <summary>A star colour: the picked level's with a colour per level, else all six. A colour
    /// too dark to light is asked about first.</summary>
    private async Task SetStarColorAsync(string hex)
    {
        if (IsDark(hex) && !await _askKeepDark()) return;
        var star = EditedStar;
        var perLevel = PerLevelColors;
        await SaveAsync(l => l with
        {
            StarColors = perLevel ? [.. l.StarColors.Select((c, i) => i == star ? hex : c)] : [.. Enumerable.Repeat(hex, 6)],
        });
    }

    private async Task SetLipColorAsync(string hex)
    {
        if (IsDark(hex) && !await _askKeepDark()) return;
        await SaveAsync(l => l with { LipColor = hex });
    }

    /// <summary>Below a quarter of full on every channel an LED barely glows.</summary>
    internal static bool IsDark(string hex)
    {
        var c = Avalonia.Media.Color.Parse(hex);
        return Math.Max(c.R, Math.Max(c.G, c.B)) < 0x40;
    }

    [RelayCommand]
    private async Task CustomStarColor()
    {
        if (Validation.NormalizeColor(await _pickColor("Star color", Look.StarColors[EditedStar])) is { } hex)
            await SetStarColorAsync(hex);
    }

    [RelayCommand]
    private async Task CustomAccentColor()
    {
        if (Validation.NormalizeColor(await _pickColor("Accent light color", Look.LipColor)) is { } hex)
            await SetLipColorAsync(hex);
    }

    [RelayCommand]
    private async Task PickFlashColorA()
    {
        if (Validation.NormalizeColor(await _pickColor("First flash color", FlashColorA)) is { } hex)
            await SaveAsync(l => l with { FlashColors = [hex, l.FlashColors[1]] });
    }

    [RelayCommand]
    private async Task PickFlashColorB()
    {
        if (Validation.NormalizeColor(await _pickColor("Second flash color", FlashColorB)) is { } hex)
            await SaveAsync(l => l with { FlashColors = [l.FlashColors[0], hex] });
    }

    /// <summary>Puts the look back as BrineZo came, once the person confirms.</summary>
    [RelayCommand]
    private async Task Reset()
    {
        if (await _confirmReset("Reset the look?",
                "Colors, brightness, the flash and the night go back to how BrineZo came.", "Reset"))
            await SaveAsync(_ => new LookSection());
    }

    private Task SaveAsync(Func<LookSection, LookSection> change) =>
        _controller.UpdateSettingsAsync(s => s with { Look = change(s.Look) });

    private void Save(Func<LookSection, LookSection> change)
    {
        if (!_loading) _ = SaveAsync(change);
    }

    partial void OnPerLevelColorsChanged(bool value)
    {
        // Back to one colour for all: every level takes the colour the swatches showed.
        Save(l => l with { PerLevelColors = value, StarColors = value ? l.StarColors : [.. Enumerable.Repeat(l.StarColors[SelectedLevel - 1], 6)] });
    }

    partial void OnAccentLightChanged(bool value) => Save(l => l with { AccentLight = value });
    partial void OnBrightnessChanged(double value) => Save(l => l with { BrightnessPercent = (int)Math.Round(value) });
    partial void OnFlashPerSecondChanged(double value) => Save(l => l with { FlashPerSecond = value });
    partial void OnNightEnabledChanged(bool value) => Save(l => l with { Night = l.Night with { Enabled = value } });
    partial void OnNightActionIndexChanged(int value)
    {
        if (Enum.IsDefined((NightAction)value))
            Save(l => l with { Night = l.Night with { Action = (NightAction)value } });
    }
    partial void OnDimPercentChanged(double value) => Save(l => l with { Night = l.Night with { DimPercent = (int)Math.Round(value) } });
    partial void OnNightFromChanged(TimeSpan? value) => SaveNightTimes();
    partial void OnNightToChanged(TimeSpan? value) => SaveNightTimes();

    /// <summary>Start and end are saved together, and only while they differ.</summary>
    private void SaveNightTimes()
    {
        if (_loading || NightFrom is not { } from || NightTo is not { } to) return;
        var (f, t) = (TimeOnly.FromTimeSpan(from), TimeOnly.FromTimeSpan(to));
        NightError = Validation.NightTimesError(f, t);
        if (NightError is null)
            Save(l => l with { Night = l.Night with { From = f, To = t } });
    }
}
