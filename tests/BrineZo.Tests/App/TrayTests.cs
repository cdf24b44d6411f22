using System.Buffers.Binary;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BrineZo.App.Services;
using BrineZo.App.Tray;
using BrineZo.Core;
using BrineZo.Tests.Meters;

namespace BrineZo.Tests.App;

public sealed class TrayTests
{
#if BRINEZO_STUBS
    // The menu as it opens here: the Linux stand-in builds it from the tray's entries.
    [AvaloniaFact]
    public async Task TheMenuSaysWhatIsShownAndItsPicksReachTheProgram()
    {
        await using var app = new AppHarness(meter: true);
        await app.StartAsync();
        using var tray = new TrayController(app.Commands);
        app.Commands.SetManual(Status.Focus);
        await Wait.Until(() => app.Controller.Snapshot.Why.Mode == EngineMode.Manual);
        tray.Show(app.Controller.Snapshot);
        Dispatcher.UIThread.RunJobs();

        var items = Menu(tray);
        Assert.Equal("Focus · manual", items[0].Header);
        Assert.False(items[0].IsEnabled);
        var levels = items.Where(i => i.ToggleType == MenuItemToggleType.Radio).ToList();
        Assert.Equal(8, levels.Count);
        Assert.Equal("2 · Focus", Assert.Single(levels, l => l.IsChecked).Header);
        Assert.All(levels, l => Assert.True(l.IsEnabled));
        Assert.True(items.Single(i => (string?)i.Header == "Resume automatic").IsEnabled);
        Assert.False(items.Single(i => (string?)i.Header == "Pause syncing").IsChecked);

        Click(items, "1 · Away");
        await Wait.Until(() => app.Controller.Snapshot.Why.ManualLevel == Status.Away);
        Click(items, "Pause syncing");
        await Wait.Until(() => app.Controller.Snapshot.Why.Mode == EngineMode.Paused);
        Click(items, "Settings…");
        Click(items, "Set up a meter…");
        Click(items, "Report a problem…");
        Click(items, "Quit BrineZo");
        Assert.Equal(["settings ", "wizard ", "report", "quit"], app.Opened.Calls);

        tray.Show(app.Controller.Snapshot);
        Dispatcher.UIThread.RunJobs();
        items = Menu(tray);
        Assert.True(items.Single(i => (string?)i.Header == "Pause syncing").IsChecked);
        Assert.DoesNotContain(items, i => i.IsChecked && i.ToggleType == MenuItemToggleType.Radio);
    }

    private static List<MenuItem> Menu(TrayController tray)
    {
        var icon = (Win32TrayIcon)typeof(TrayController).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray)!;
        return icon.BuildMenu().Items.OfType<MenuItem>().ToList();
    }

    private static void Click(List<MenuItem> items, string header) =>
        items.Single(i => (string?)i.Header == header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
#endif

    [Fact]
    public async Task TheGlyphLightsAsManyBarsAsTheLevelAndRedrawsOnlyWhenItChanges()
    {
        await using var app = new AppHarness();
        await app.StartAsync();
        var free = app.Controller.Snapshot;
        await app.Controller.SetManualAsync(Status.Away);
        var away = app.Controller.Snapshot;
        await app.Controller.SetManualAsync(Status.Focus);
        var focus = app.Controller.Snapshot;
        await app.Controller.SetPausedAsync(true);
        var off = app.Controller.Snapshot;

        Assert.Equal(TrayLook.From(free), TrayLook.From(free with { At = free.At.AddMinutes(1) }));
        Assert.True(TrayLook.From(free).Muted);
        var lit = new[] { free, away, focus, off }.Select(s => Lit(TrayLook.From(s), 32)).ToList();
        Assert.True(lit[2] > lit[1] && lit[1] > lit[0], string.Join(",", lit));
        Assert.Equal(0, lit[3]);
    }

    /// <summary>Pixels in the look's colour, read back from the .ico: one 32-bit image of <paramref name="size"/>.</summary>
    private static int Lit(TrayLook look, int size)
    {
        var ico = TrayIconRenderer.IcoBytes(look, size);
        Assert.Equal((1, 1, size, 32), (BinaryPrimitives.ReadUInt16LittleEndian(ico.AsSpan(2)), BinaryPrimitives.ReadUInt16LittleEndian(ico.AsSpan(4)),
            (int)ico[6], (int)BinaryPrimitives.ReadUInt16LittleEndian(ico.AsSpan(12))));
        var color = (look.Muted ? 0x66000000u : 0xFF000000u) | ((uint)look.Color.R << 16) | ((uint)look.Color.G << 8) | look.Color.B;
        var count = 0;
        for (var i = 0; i < size * size; i++)
            if (BinaryPrimitives.ReadUInt32LittleEndian(ico.AsSpan(22 + 40 + i * 4)) == color) count++;
        return count;
    }
}
