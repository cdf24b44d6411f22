using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BrineZo.App.Services;
using BrineZo.App.Tray;
using BrineZo.Core;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using BrineZo.Meters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.App.Views;

/// <summary>What the flyout shows for one snapshot: the level on the meters and why, the chips that
/// pick a level, the sources it listens to and the meters. Its buttons go through
/// <see cref="AppCommands"/>, as the tray menu's do.</summary>
public sealed partial class FlyoutViewModel(AppCommands commands) : ObservableObject
{
    [ObservableProperty] public partial string ModeLabel { get; set; } = "";
    [ObservableProperty] public partial string Caption { get; set; } = "";
    [ObservableProperty] public partial string LevelName { get; set; } = "";
    [ObservableProperty] public partial IBrush? LevelBrush { get; set; }
    [ObservableProperty] public partial string Detail { get; set; } = "";
    [ObservableProperty] public partial string Hint { get; set; } = "";
    [ObservableProperty] public partial string ActionLabel { get; set; } = "Back to automatic";
    [ObservableProperty] public partial bool HasAction { get; set; }
    [ObservableProperty] public partial bool NeedsMeter { get; set; }
    /// <summary>The first source that needs the user, or null.</summary>
    [ObservableProperty] public partial string? Alert { get; set; }
    [ObservableProperty] public partial string ListeningSummary { get; set; } = "";
    /// <summary>A held level or a pause: the sources don't decide what the meter shows.</summary>
    [ObservableProperty] public partial bool SourcesDimmed { get; set; }
    [ObservableProperty] public partial bool NoSources { get; set; }
    [ObservableProperty] public partial string FooterLabel { get; set; } = "";
    [ObservableProperty] public partial Status Shown { get; set; } = Status.Off;
    [ObservableProperty] public partial LookSection Look { get; set; } = new();
    [ObservableProperty] public partial LevelLabels Labels { get; set; } = LevelLabels.Default;

    public ObservableCollection<ChipViewModel> Chips { get; } = [];
    public ObservableCollection<FlyoutSourceRowViewModel> Sources { get; } = [];
    public ObservableCollection<MeterRowViewModel> Meters { get; } = [];

    public void Update(AppSnapshot s)
    {
        var why = s.Why;
        var paused = why.Mode == EngineMode.Paused;
        Shown = why.Shown;
        Look = s.ShownLook;
        Labels = s.Labels;
        ModeLabel = Words.ModePill(why.Mode);
        Caption = Words.Eyebrow(why.Shown);
        LevelName = Words.Name(why.Shown, s.Labels);
        LevelBrush = Brush(TrayLook.ColorOf(s.ShownLook, why.Shown));
        Detail = Words.Tagline(why.Shown);
        Hint = Words.StatusLine(why, s.HasMeter, s.Labels)
            + (s.HasMeter && s.Night is { Active: true, Until: { } until } ? " " + Words.NightLine(s.Night.Action, until) : "");
        NeedsMeter = !s.HasMeter;
        // Ends a held level; a pause is ended by the footer's button.
        HasAction = s.HasMeter && !paused && why.ManualLevel is not null;
        FooterLabel = paused ? "Resume syncing" : "Pause syncing";
        SourcesDimmed = why.Mode != EngineMode.Automatic;

        Sync(Chips, LevelLabels.Levels.Select(level => new ChipViewModel(level, Words.Chip(level, s.Labels), Digit(level),
            Brush(TrayLook.ColorOf(s.ShownLook, level)), Words.Tagline(level), Words.MenuItem(level, s.Labels),
            !paused && why.ManualLevel == level, s.HasMeter)).ToList());

        var states = s.Sources.Where(st => st.Health is not (SourceHealth.Off or SourceHealth.NotSetUp)
            && SourceManager.Enabled(st.Kind, s.Settings)).OrderBy(st => st.Kind).ToList();
        var rows = states.Select(st => Row(st, why)).ToList();
        Sync(Sources, rows);
        NoSources = rows.Count == 0;
        var asking = rows.Count(r => r.Value.Length > 0);
        ListeningSummary = paused ? "paused" : why.ManualLevel is not null ? "held" : asking == 0 ? "quiet" : $"{asking} active";
        Alert = states.FirstOrDefault(st => st.NeedsAttention) is { } problem
            ? $"{SourceName(problem.Kind)}: {problem.Problem ?? problem.Detail}" : null;

        Sync(Meters, s.Meters.Select(m => new MeterRowViewModel(m.Label,
            m.Link switch { LinkKind.Usb => "USB", LinkKind.Wifi => "Wi-Fi", _ => "" },
            Words.ConnectionText(m),
            m.Connection switch
            {
                MeterConnection.Connected => Token("Ok"),
                MeterConnection.Connecting => Token("Muted"),
                _ => Token("AlertText"),
            })).ToList());
    }

    [RelayCommand] private void SetLevel(Status level) => commands.SetManual(level);
    [RelayCommand] private void OnAction() => commands.ResumeAutomatic();
    [RelayCommand] private void Footer() => commands.TogglePause();
    [RelayCommand] private void SetUpMeter() => commands.OpenWizard();
    [RelayCommand] private void OnAlert() => commands.OpenSettings(SettingsPage.Sources);
    [RelayCommand] private void OpenSources() => commands.OpenSettings(SettingsPage.Sources);
    [RelayCommand] private void OpenMeters() => commands.OpenSettings(SettingsPage.Meters);
    [RelayCommand] private void OpenSettings() => commands.OpenSettings();

    private FlyoutSourceRowViewModel Row(SourceState state, Explanation why)
    {
        var ids = IdsOf(state.Kind);
        var mine = why.Sources.Where(e => ids.Contains(e.Source)).ToList();
        var level = mine.Where(e => e.Level is not null).Select(e => e.Level!.Value).DefaultIfEmpty(Status.Off).Max();
        var asking = level != Status.Off;
        var problem = state.NeedsAttention;
        return new FlyoutSourceRowViewModel(
            SourceName(state.Kind),
            Tokens.Icon(state.Kind switch
            {
                SourceKind.Camera => "Camera",
                SourceKind.Microphone => "Microphone",
                SourceKind.TeamsApp => "TeamsApp",
                SourceKind.Microsoft365 => "WorkAccount",
                SourceKind.Slack => "Slack",
                SourceKind.Plugins => "Plugins",
                SourceKind.Agents => "Agents",
                _ => "Calendar",
            }),
            // Gold for the source whose level the meter shows.
            problem ? Token("AlertText") : mine.Any(e => e.Won) ? Token("Gold") : asking ? Token("Text") : Token("Muted"),
            asking ? Token("Text") : Token("Muted"),
            problem ? state.Problem ?? state.Detail : state.Detail,
            problem ? Token("AlertText") : Token("Muted"),
            asking ? Digit(level) : "");
    }

    /// <summary>The engine's sources each kind reports into.</summary>
    private static SourceId[] IdsOf(SourceKind kind) => kind switch
    {
        SourceKind.Camera => [SourceId.Webcam],
        SourceKind.Microphone => [SourceId.Microphone],
        SourceKind.TeamsApp => [SourceId.TeamsLocal, SourceId.TeamsLog],
        SourceKind.Microsoft365 => [SourceId.TeamsPresence, SourceId.Calendar],
        SourceKind.Slack => [SourceId.Slack],
        SourceKind.CalendarLink or SourceKind.Google => [SourceId.Calendar],
        SourceKind.Plugins => [SourceId.Plugin],
        SourceKind.Agents => [SourceId.Agents],
        _ => [],
    };

    private static string SourceName(SourceKind kind) => kind switch
    {
        SourceKind.TeamsApp => "Teams app",
        SourceKind.Microsoft365 => "Microsoft 365",
        SourceKind.CalendarLink => "Calendar links",
        SourceKind.Google => "Google Calendar",
        SourceKind.Plugins => "External connections",
        SourceKind.Agents => "AI coding agents",
        _ => kind.ToString(),
    };

    private static string Digit(Status level) => level == Status.Camera ? "!" : ((int)level).ToString();

    private static IBrush Brush(Core.Wled.Rgb c) => new ImmutableSolidColorBrush(Color.FromRgb(c.R, c.G, c.B));

    private static IBrush Token(string name) => new ImmutableSolidColorBrush(Tokens.Color(name));

    /// <summary>Replaces only the items that changed, so the list keeps its buttons (and their
    /// focus) while a snapshot a second goes by.</summary>
    private static void Sync<T>(ObservableCollection<T> items, IReadOnlyList<T> next)
    {
        for (var i = 0; i < next.Count; i++)
        {
            if (i == items.Count) items.Add(next[i]);
            else if (!Equals(items[i], next[i])) items[i] = next[i];
        }
        while (items.Count > next.Count) items.RemoveAt(items.Count - 1);
    }
}
