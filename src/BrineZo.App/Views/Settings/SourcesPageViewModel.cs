using Avalonia.Controls;
using BrineZo.App.Agents;
using BrineZo.App.Assistants;
using BrineZo.App.Plugins;
using BrineZo.App.Services;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using BrineZo.Sources.Online.Calendar;
using BrineZo.Sources.Online.Google;
using BrineZo.Sources.Online.Microsoft;
using BrineZo.Sources.Online.Slack;
using BrineZo.Sources.Online.Teams;

namespace BrineZo.App.Views.Settings;

/// <summary>
/// The Sources page: one row per source (camera, microphone, Teams, Microsoft 365, Slack, calendar
/// links, Google, AI coding agents), each with its switch, and the programs allowed to connect.
/// The settings window and the wizard each build their own.
/// </summary>
public sealed class SourcesPageViewModel : PageViewModel, IDisposable
{
    private readonly AppController _controller;
    private readonly Func<Window?> _owner;

    public SourcesPageViewModel(AppController controller, SourceManager sources, Func<Window?> owner,
        RecipeTools? recipeTools = null, AssistantSetup? assistants = null)
    {
        _controller = controller;
        _owner = owner;
        Camera = new DeviceRowViewModel(SourceKind.Camera, "Camera", "Camera", "ms-settings:privacy-webcam");
        Microphone = new DeviceRowViewModel(SourceKind.Microphone, "Microphone", "Microphone", "ms-settings:privacy-microphone");
        Teams = new TeamsRowViewModel(sources.Find<TeamsLocalSource>);
        Microsoft = new MicrosoftRowViewModel(sources.Find<Microsoft365Source>, controller);
        Slack = new SlackRowViewModel(() => sources.Find<SlackSource>()!);
        CalendarLinks = new CalendarLinkRowViewModel(sources.Find<CalendarLinkSource>, owner);
        Google = new GoogleRowViewModel(() => sources.Find<GoogleCalendarSource>()!);
        Agents = new AgentsRowViewModel(controller, sources.Find<AgentSource>,
            (title, hex) => owner() is { } window ? LookDialogs.PickColorAsync(window, title, hex) : Task.FromResult<string?>(null));
        Rows = [Camera, Microphone, Teams, Microsoft, Slack, CalendarLinks, Google, Agents];
        foreach (var row in Rows)
            row.EnabledChanged = on => _ = SetEnabledAsync(row.Kind, on);
        External = new ExternalConnectionsViewModel(controller, owner, recipeTools, assistants);
        Update(controller.Snapshot);
    }

    public override SettingsPage Page => SettingsPage.Sources;
    public override string Title => "Sources";
    public override string Description => "Where your status comes from. Switch off what you don't use.";

    public IReadOnlyList<SourceRowViewModel> Rows { get; }
    public DeviceRowViewModel Camera { get; }
    public DeviceRowViewModel Microphone { get; }
    public TeamsRowViewModel Teams { get; }
    public MicrosoftRowViewModel Microsoft { get; }
    public SlackRowViewModel Slack { get; }
    /// <summary>The calendar-link row, which edits the list of links.</summary>
    public CalendarLinkRowViewModel CalendarLinks { get; }
    public GoogleRowViewModel Google { get; }
    public AgentsRowViewModel Agents { get; }
    public ExternalConnectionsViewModel External { get; }

    public override void Update(AppSnapshot snapshot)
    {
        foreach (var row in Rows)
        {
            var enabled = SourceManager.Enabled(row.Kind, snapshot.Settings);
            // Loading keeps the saved value from being reported back as a flip of the switch.
            row.Loading = true;
            row.Enabled = enabled;
            row.Loading = false;
            row.Labels = snapshot.Labels;
            row.Update(snapshot.Sources.FirstOrDefault(s => s.Kind == row.Kind), enabled);
        }
        External.Update(snapshot);
    }

    public override void Opened() => External.Opened();

    public override void Left() => External.Left();

    /// <summary>A flip of a row's switch: saved into that source's setting, and the source manager
    /// starts or stops it from there. Turning the agents off first asks whether to take their hooks out.</summary>
    private Task SetEnabledAsync(SourceKind kind, bool on) => kind switch
    {
        SourceKind.Agents => Agents.SetEnabledAsync(on, () => ConfirmDialog.AskAsync(_owner(),
            "Take BrineZo's hooks out too?",
            "Claude Code and Codex keep running BrineZo's hooks until they are taken out. Leave them to switch back on later without connecting again.",
            "Take them out", destructive: false, cancel: "Leave them")),
        _ => _controller.UpdateSettingsAsync(s => s with { Sources = Switched(s.Sources, kind, on) }),
    };

    private static SourcesSection Switched(SourcesSection s, SourceKind kind, bool on) => kind switch
    {
        SourceKind.Camera => s with { Camera = s.Camera with { Enabled = on } },
        SourceKind.Microphone => s with { Microphone = s.Microphone with { Enabled = on } },
        SourceKind.TeamsApp => s with { TeamsLocal = s.TeamsLocal with { Enabled = on } },
        SourceKind.Slack => s with { Slack = s.Slack with { Enabled = on } },
        SourceKind.CalendarLink => s with { CalendarLink = s.CalendarLink with { Enabled = on } },
        // Microsoft 365 runs by its two switches of its own, and Google whenever it is set up.
        _ => s,
    };

    /// <summary>Stops the connections page's polling; the wizard's page goes with its window.</summary>
    public void Dispose() => External.Left();
}
