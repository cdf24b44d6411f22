using Avalonia.Headless.XUnit;
using BrineZo.App.Services;
using BrineZo.App.Views;
using BrineZo.App.Views.Settings;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using BrineZo.Sources.Online.Calendar;
using BrineZo.Sources.Windows;

namespace BrineZo.Tests.Settings;

[Collection("Settings")]
public sealed class SourcesPageTests
{
    [AvaloniaTheory]
    [InlineData(SourceKind.Camera)]
    [InlineData(SourceKind.Microphone)]
    [InlineData(SourceKind.TeamsApp)]
    [InlineData(SourceKind.Slack)]
    [InlineData(SourceKind.CalendarLink)]
    public async Task A_source_switched_off_and_on_saves_its_setting(SourceKind kind)
    {
        using var h = new SettingsHarness();
        var page = new SourcesPageViewModel(h.Controller, new SourceManager(h.Controller, []), () => null);
        var row = page.Rows.Single(r => r.Kind == kind);
        Assert.True(row.Enabled);
        row.Enabled = false;
        await Until(() => !SourceManager.Enabled(kind, h.Saved));
        row.Enabled = true;
        await Until(() => SourceManager.Enabled(kind, h.Saved));
        // Loading a snapshot shows the saved value without saving it again.
        page.Update(h.Controller.Snapshot);
        Assert.True(row.Enabled);
    }

    [AvaloniaFact]
    public async Task A_calendar_link_is_added_and_removed_after_confirming()
    {
        using var h = new SettingsHarness();
        using var feed = new LoopbackHttp(path => path == "/work.ics"
            ? "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\nEND:VCALENDAR\r\n" : null);
        // The link is https, as the page asks for; the client takes it to the loopback server.
        var http = new HttpClient(new ToLoopback(feed.Port));
        var links = new CalendarLinkSource(new DpapiSecretStore(h.Folder), h.Controller.Calendar, h.Saved, http);
        var page = new SourcesPageViewModel(h.Controller, new SourceManager(h.Controller, [links]), () => null);

        page.CalendarLinks.LinkText = "webcal://calendar.test/nope.ics";
        await page.CalendarLinks.AddCommand.ExecuteAsync(null);
        Assert.True(page.CalendarLinks.MessageIsProblem);
        Assert.Empty(page.CalendarLinks.Links);

        page.CalendarLinks.LinkText = "https://calendar.test/work.ics";
        await page.CalendarLinks.AddCommand.ExecuteAsync(null);
        Assert.False(page.CalendarLinks.MessageIsProblem);
        Assert.Equal("", page.CalendarLinks.LinkText);
        var link = Assert.Single(page.CalendarLinks.Links);

        ConfirmDialog.Answer = _ => false;
        await page.CalendarLinks.RemoveCommand.ExecuteAsync(link);
        Assert.Single(page.CalendarLinks.Links);
        ConfirmDialog.Answer = _ => true;
        await page.CalendarLinks.RemoveCommand.ExecuteAsync(link);
        Assert.Empty(page.CalendarLinks.Links);
        Assert.Equal("Not set", page.CalendarLinks.Badge);
    }

    [AvaloniaFact]
    public async Task A_program_is_revoked_after_confirming()
    {
        var plugin = new PluginEntry { Id = "org.example.heart", Name = "Heart rate", Wants = ["signals"] };
        using var h = new SettingsHarness(new AppSettings { Plugins = new PluginsSection { Enabled = true, Approved = [plugin] } });
        var page = new SourcesPageViewModel(h.Controller, new SourceManager(h.Controller, []), () => null);
        var row = Assert.Single(page.External.Plugins);
        Assert.Same(row, Assert.Single(page.External.Programs.Rows));
        Assert.Equal("org.example.heart · 0 signals", row.Summary);

        row.Enabled = false;
        await Until(() => !h.Saved.Plugins.Approved[0].Enabled);

        ConfirmDialog.Answer = _ => true;
        await row.RevokeCommand.ExecuteAsync(null);
        page.Update(h.Controller.Snapshot);
        Assert.Empty(h.Saved.Plugins.Approved);
        Assert.Empty(page.External.Plugins);
        Assert.True(page.External.Programs.ShowEmpty);
    }

    internal static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(10);
        Assert.True(done());
    }

    private sealed class ToLoopback(int port) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
            return base.SendAsync(request, ct);
        }
    }
}
