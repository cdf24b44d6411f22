/*
 * Backs the rows of a settings list of sources, one view model per source, with observable badge,
 * help and problem text for binding. Each subclass's Update turns a SourceState and an enabled
 * flag into a badge label and kind by testing cases in a fixed order; the first match wins. The
 * base class forwards user changes to Enabled through a callback unless Loading is set. The Teams
 * row also reads a live pairing state from a source factory and exposes Pair, Cancel and Unpair
 * commands that call into that source.
 */
using System.Threading.Tasks;
using Avalonia.Media;
using BrineZo.App.Services;
using BrineZo.Core;
using BrineZo.Core.Sources;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineZo.App.Views.Settings;

public abstract partial class SourceRowViewModel(SourceKind kind, string name, string icon) : ObservableObject
{
    public SourceKind Kind { get; } = kind;
    public string Name { get; } = name;
    /// <summary>
    /// The icon name is resolved to a Geometry once, at construction.
    /// </summary>
    public Geometry Icon { get; } = Tokens.Icon(icon);

    [ObservableProperty] public partial bool Enabled { get; set; }
    [ObservableProperty] public partial string Badge { get; set; } = "";
    /// <summary>
    /// Changing BadgeKind also raises change notifications for the three BadgeX flags, so bindings
    /// on them refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BadgeOk), nameof(BadgeActive), nameof(BadgeProblem))]
    public partial BadgeKind BadgeKind { get; set; }
    [ObservableProperty] public partial string Help { get; set; } = "";
    [ObservableProperty] public partial string? Problem { get; set; }
    [ObservableProperty] public partial string? GuideId { get; set; }
    /// <summary>
    /// This is a plain property with no change notification, so a new value only shows in Help text
    /// on the next Update.
    /// </summary>
    public LevelLabels Labels { get; set; } = LevelLabels.Default;

    public bool BadgeOk => BadgeKind == BadgeKind.Ok;
    public bool BadgeActive => BadgeKind == BadgeKind.Active;
    public bool BadgeProblem => BadgeKind == BadgeKind.Problem;

    internal System.Action<bool>? EnabledChanged { get; set; }
    internal bool Loading { get; set; }

    public abstract void Update(SourceState? state, bool enabled);

    /// <summary>
    /// While Loading is true, setting Enabled updates the property but does not invoke
    /// EnabledChanged, so stored values can be applied without being reported back as user changes.
    /// </summary>
    partial void OnEnabledChanged(bool value)
    {
        if (!this.Loading)
        {
            this.EnabledChanged?.Invoke(value);
        }
    }
}

public sealed partial class DeviceRowViewModel : SourceRowViewModel
{
    private readonly string _settingsPage;

    public DeviceRowViewModel(SourceKind kind, string name, string icon, string settingsPage) : base(kind, name, icon)
    {
        _settingsPage = settingsPage;
        // Camera rows get guide "S1"; every other kind gets "S2".
        GuideId = kind == SourceKind.Camera ? "S1" : "S2";
    }

    [ObservableProperty] public partial bool ShowOpenWindowsSettings { get; set; }

    /// <summary>
    /// Problem and ShowOpenWindowsSettings are cleared first, so a previous Blocked result does not
    /// linger once the state recovers.
    /// </summary>
    public override void Update(SourceState? state, bool enabled)
    {
        Help = this.Kind == SourceKind.Camera
            ? "Flashes red and blue when any app turns your camera on."
            : $"Shows {Words.Name(Status.OnACall, Labels)} whenever any app uses your microphone: Teams, Zoom, Meet, Discord.";
        ShowOpenWindowsSettings = false;
        Problem = null;

        if (!enabled || state == null || state.Health == SourceHealth.NotSetUp)
        {
            Badge = "Off"; BadgeKind = BadgeKind.Neutral;
            return;
        }

        if (state.Health == SourceHealth.Blocked)
        {
            Badge = "Can't read"; BadgeKind = BadgeKind.Problem;
            Problem = $"Windows privacy settings are stopping BrineZo from seeing this.";
            ShowOpenWindowsSettings = true;
            return;
        }

        // The app name is whatever follows the prefix, for example Detail "In use by Zoom" gives
        // badge "In use · Zoom".
        if (state.Detail.StartsWith("In use by ", System.StringComparison.Ordinal))
        {
            Badge = "In use · " + state.Detail["In use by ".Length..]; BadgeKind = BadgeKind.Active;
            return;
        }

        Badge = "Not in use"; BadgeKind = BadgeKind.Neutral;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void OpenWindowsSettings() => AppLinks.Open(new System.Uri(_settingsPage));
}

public sealed partial class TeamsRowViewModel : SourceRowViewModel
{
    /// <summary>
    /// The factory is called on every Update and command, so the source may be null or a different
    /// instance each time.
    /// </summary>
    private readonly System.Func<BrineZo.Sources.Online.Teams.TeamsLocalSource?> _source;

    public TeamsRowViewModel(System.Func<BrineZo.Sources.Online.Teams.TeamsLocalSource?> source) : base(SourceKind.TeamsApp, "Teams app", "TeamsApp")
    {
        _source = source;
        GuideId = "S3";
    }

    [ObservableProperty] public partial bool CanPair { get; set; }
    [ObservableProperty] public partial bool CanCancel { get; set; }
    [ObservableProperty] public partial bool CanUnpair { get; set; }

    public override void Update(SourceState? state, bool enabled)
    {
        // A null source counts as not paired.
        var pairing = _source()?.Pairing ?? BrineZo.Sources.Online.Teams.TeamsPairing.NotPaired;
        Problem = null;
        GuideId = "S3";
        Help = "Follows your Teams status (Available, Away, Busy, Do not disturb) and sees when you're in a meeting, with no sign-in. Pair to also see your camera and screen sharing: press Pair, join or start a meeting, then click Allow in Teams.";
        // Pair and Cancel need the row enabled, but Unpair does not, so an existing pairing can
        // still be removed while the row is off.
        CanPair = enabled && pairing == BrineZo.Sources.Online.Teams.TeamsPairing.NotPaired;
        CanCancel = enabled && pairing == BrineZo.Sources.Online.Teams.TeamsPairing.Waiting;
        CanUnpair = pairing == BrineZo.Sources.Online.Teams.TeamsPairing.Paired;

        // The button flags are set before this early return, so they stay current even when the
        // row shows Off.
        if (!enabled || state == null || state.Health == SourceHealth.NotSetUp) { Badge = "Off"; BadgeKind = BadgeKind.Neutral; return; }

        // Things that don't need pairing.
        if (state.Detail == "Teams isn't running") { Badge = "Teams isn't running"; BadgeKind = BadgeKind.Neutral; return; }
        // The detail text is shown unchanged as an Ok badge, for example any Detail ending in
        // "from Teams' log".
        if (state.Detail.EndsWith("from Teams' log", System.StringComparison.Ordinal)) { Badge = state.Detail; BadgeKind = BadgeKind.Ok; return; }

        // The Teams API toggle is off no matter what pairing says, so it comes before all of those.
        if (state.Detail.StartsWith("Third-party app API is off", System.StringComparison.Ordinal))
        {
            Badge = "Third-party app API is off in Teams"; BadgeKind = BadgeKind.Problem;
            Problem = "In Teams, open Settings › Privacy › Third-party app API and turn it on.";
            GuideId = "S3.pair";
            return;
        }

        // What the pairing itself is doing. It must outrank "paired" and the state-specific text,
        // otherwise the row reads finished while Teams is still waiting for your approval.
        if (pairing == BrineZo.Sources.Online.Teams.TeamsPairing.Waiting) { Badge = "Waiting for you in Teams"; BadgeKind = BadgeKind.Active; return; }
        if (pairing == BrineZo.Sources.Online.Teams.TeamsPairing.Paired) { Badge = "Paired"; BadgeKind = BadgeKind.Ok; return; }

        // This is reached only when pairing is neither Waiting nor Paired, and it copies the
        // state's own problem text.
        if (state.Health == SourceHealth.Blocked) { Badge = "Error"; BadgeKind = BadgeKind.Problem; Problem = state.Problem; return; }

        Badge = "Not paired"; BadgeKind = BadgeKind.Neutral;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task Pair()
    {
        var source = _source();
        // With no source, the command completes without doing anything.
        if (source != null) await source.PairAsync();
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void CancelPair() => _source()?.CancelPairing();

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task Unpair()
    {
        var source = _source();
        if (source != null) await source.UnpairAsync();
    }
}

/// <summary>
/// The help text comes from the constructor. Update ignores both the state and the enabled flag, so
/// the badge always reads "Coming soon".
/// </summary>
public sealed class PendingAccountRowViewModel(SourceKind kind, string name, string icon, string help)
    : SourceRowViewModel(kind, name, icon)
{
    public override void Update(SourceState? state, bool enabled)
    {
        Help = help;
        Badge = "Coming soon";
        BadgeKind = BadgeKind.Neutral;
    }
}
