using BrineZo.App.Services;
using BrineZo.Core;
using BrineZo.Core.Settings;
using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia.Threading;

namespace BrineZo.App.Tray;

/// <summary>
/// The tray entry: click to glance, right-click for the menu. No always-on window: the
/// window opens from here when the user asks, and there is no settings page waiting invisibly.
///
/// The icon is our own GDI glyph on a real Win32 tray icon (<see cref="Win32TrayIcon"/>) — not
/// Avalonia's <c>TrayIcon</c>, whose Windows backend mis-places right-click menus on multi-monitor
/// setups and hides them under the taskbar. The menu is a native <c>TrackPopupMenu</c> popup, which
/// owns its anchor, so it always lands by the tray icon and opens on its first right-click.
/// </summary>
public sealed class TrayController : IDisposable
{
    // Menu ids; check-style entries carry the tick when they are on.
    private const int ResumeId = 1;
    private const int PauseId = 2;
    private const int SettingsId = 3;
    private const int SetupId = 4;
    private const int QuitId = 5;
    private const int HeaderId = 6;
    private const int ExternalId = 7;
    private const int ReportId = 8;
    /// <summary>
    /// A level's id is 100 plus its Status value, so Status values must stay below the gap before
    /// any other use of ids at or above 100.
    /// </summary>
    private const int LevelBase = 100; // 100 + (int)Status

    private readonly AppCommands _commands;
    private readonly Win32TrayIcon _icon;
    private AppSnapshot? _snapshot;
    private TrayLook? _lastLook;

    public TrayController(AppCommands commands)
    {
        _commands = commands;
        _icon = new Win32TrayIcon();
        _icon.Selected += () => LeftClicked?.Invoke();
        _icon.MenuItems = BuildMenu;
        _icon.MenuItemPicked += OnPicked;
        _icon.DisplayChanged += () =>
        {
            // Clearing the last look forces Apply to redraw even though the glyph itself did not
            // change.
            _lastLook = null; // the DPI moved; redraw at the new size
            if (_snapshot is not null)
            {
                Apply(_snapshot);
            }
        };
    }

    /// <summary>A single left click: the glance shortcut.</summary>
    public event Action? LeftClicked;

    /// <summary>Where this entry sits on screen, in pixels — the anchor faded messages grow from.</summary>
    public (int X, int Y, int W, int H)? IconRect => _icon.IconRect();

    public void Show(AppSnapshot snapshot)
    {
        // Posted to the UI thread because snapshots can arrive from any thread and the icon and
        // menu state are touched there.
        Dispatcher.UIThread.Post(() => Apply(snapshot));
    }

    public void Dispose() => _icon.Dispose();

    private void Apply(AppSnapshot s)
    {
        _snapshot = s;
        var look = TrayLook.From(s);
        var tooltip = Words.Tooltip(s.Why, s.HasMeter, s.Labels);
        // Redraw only when the glyph changed or the display density moves the icon's pixel size.
        if (look != _lastLook)
        {
            // The size is read at each redraw, so a DPI change picked up here gives a correctly
            // sized icon.
            var size = TrayIconRenderer.TrayIconSize();
            _icon.Update(TrayIconRenderer.IcoBytes(look, size), size, tooltip);
            _lastLook = look;
        }
        else
        {
            _icon.SetTooltip(tooltip);
        }
    }

    private IReadOnlyList<NativeMenuEntry> BuildMenu()
    {
        // Before the first snapshot arrives the menu is empty rather than built from missing
        // state.
        if (_snapshot is not { } s)
        {
            return Array.Empty<NativeMenuEntry>();
        }
        var state = MenuState.From(s);
        var entries = new List<NativeMenuEntry>
        {
            new(HeaderId, state.Header, false, false, false)
        };
        if (state.External is { } external)
        {
            entries.Add(new NativeMenuEntry(ExternalId, external, false, false, false));
        }
        entries.Add(NativeMenuEntry.Separator);
        foreach (var level in Words.Pickable)
        {
            // Level entries are enabled together by state.LevelsEnabled, and only the current
            // manual level is ticked.
            entries.Add(new NativeMenuEntry(LevelBase + (int)level, Words.MenuItem(level, s.Labels),
                state.LevelsEnabled, state.Checked == level, true));
        }
        entries.Add(NativeMenuEntry.Separator);
        entries.Add(new NativeMenuEntry(ResumeId, "Resume automatic", state.ResumeEnabled, false, false));
        entries.Add(new NativeMenuEntry(PauseId, "Pause syncing", true, state.PauseChecked, false));
        entries.Add(NativeMenuEntry.Separator);
        entries.Add(new NativeMenuEntry(SettingsId, "Settings…", true, false, false));
        entries.Add(new NativeMenuEntry(SetupId, "Set up a meter…", true, false, false));
        entries.Add(new NativeMenuEntry(ReportId, "Report a problem…", true, false, false));
        entries.Add(NativeMenuEntry.Separator);
        entries.Add(new NativeMenuEntry(QuitId, "Quit BrineZo", true, false, false));
        return entries;
    }

    private void OnPicked(int id)
    {
        switch (id)
        {
            case ResumeId: _commands.ResumeAutomatic(); break;
            case PauseId: _commands.TogglePause(); break;
            case SettingsId: _commands.OpenSettings(); break;
            case SetupId: _commands.OpenWizard(); break;
            case ReportId: _commands.OpenReportProblem(); break;
            case QuitId: _commands.Quit(); break;
            // The header and the external-screen line are informational and disabled, so the native
            // menu never picks a greyed entry; nothing to do.
            case HeaderId or ExternalId: break;
            default:
                // Any unknown id at or above 100 is treated as a status level; ids below it that
                // match no case are ignored.
                if (id >= LevelBase)
                {
                    _commands.SetManual((Status)(id - LevelBase));
                }
                break;
        }
    }
}
