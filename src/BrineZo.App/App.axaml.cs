using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using BrineZo.App.Agents;
using BrineZo.App.Assistants;
using BrineZo.App.Plugins;
using BrineZo.App.Reports;
using BrineZo.App.Services;
using BrineZo.App.Tray;
using BrineZo.App.Views;
using BrineZo.App.Views.Settings;
using BrineZo.App.Views.Wizard;
using BrineZo.Core;
using BrineZo.Core.Agents;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using BrineZo.Meters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using BrineZo.Sources.Online.Calendar;
using BrineZo.Sources.Online.Google;
using BrineZo.Sources.Online.Microsoft;
using BrineZo.Sources.Online.Slack;
using BrineZo.Sources.Online.Teams;
using BrineZo.Sources.Windows;
using Serilog;

namespace BrineZo.App;

/// <summary>
/// Composition root. Starts/stops the engine with the app lifecycle, wires up
/// the tray, flyout, settings, and first-run wizard, and keeps Windows auto-start in sync
/// with the settings.
/// </summary>
public class App : Application, IShell
{
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Where the report preview is written; leftovers are cleared at startup.</summary>
    private static string ReportPreviewFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BrineZo", "report-preview");

    private IHost? _host;
    private AppController _controller = null!;
    private TrayController? _tray;
    private PowerEvents? _power;
    private SourceManager _sourceManager = null!;
    private AppCommands _commands = null!;
    private FlyoutWindow? _flyout;
    private FlyoutViewModel? _flyoutModel;
    private SettingsWindow? _settings;
    private SettingsViewModel? _settingsModel;
    // Like Settings: one wizard, brought forward if asked for again.
    private WizardWindow? _wizard;
    private WizardViewModel? _wizardModel;
    private ILogger<App>? _log;
    private Updater? _updater;
    private PluginService? _plugins;
    private Avalonia.Controls.Window? _report;
    /// <summary>
    /// 0 while running, 1 once quitting or restarting to update. Only Interlocked.Exchange sets it,
    /// so just the first of Quit or RestartToUpdateAsync goes on.
    /// </summary>
    private int _quitting;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // A crash on the UI thread should reach the crash reporter too.
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
                Program.Crashes?.Write(e.Exception, "UI thread", fatal: !e.Handled);

            _host = BuildHost();
            _log = _host.Services.GetRequiredService<ILogger<App>>();
            _controller = _host.Services.GetRequiredService<AppController>();

            _commands = new AppCommands(_controller, this, _host.Services.GetRequiredService<ILogger<AppCommands>>());
            _tray = new TrayController(_commands);
            _tray.LeftClicked += ToggleFlyout;

            _controller.SnapshotChanged += _tray.Show;
            // Snapshots may be raised off the UI thread, so the view models are updated through
            // the Dispatcher. Each model is null until its window has been opened once, and until
            // then it gets no update.
            _controller.SnapshotChanged += snapshot => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                _flyoutModel?.Update(snapshot);
                _settingsModel?.Update(snapshot);
                _wizardModel?.Update(snapshot);
            });

            _power = new PowerEvents(_controller, _host.Services.GetRequiredService<ILogger<PowerEvents>>());
            // A Windows session end is turned into an ordinary desktop shutdown. That shutdown
            // then raises ShutdownRequested below.
            _power.SessionEnded += () => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                desktop.TryShutdown());

            // Whatever asks the app to close gets the controller saying why first, so the session log
            // explains an absence instead of showing a gap.
            desktop.ShutdownRequested += (_, _) => _ = _controller.ShutdownAsync("shutdown requested", TimeSpan.FromSeconds(2));

            _sourceManager = _host.Services.GetRequiredService<SourceManager>();
            _plugins = _host.Services.GetRequiredService<PluginService>();
            _updater = _host.Services.GetRequiredService<Updater>();

            // A second launch hands off here instead of dying. Posted because the signal arrives on
            // a thread-pool thread and opening a window from it throws — the same rule that keeps the
            // event handlers above this one on the Dispatcher.
            Program.Instance?.Listen(
                onShow: () => Avalonia.Threading.Dispatcher.UIThread.Post(() => OpenSettings()),
                onQuit: () => Avalonia.Threading.Dispatcher.UIThread.Post(Quit));

            // Fire and forget is fine — both log their own failures, so an unexpected
            // exception never kills the tray process.
            _ = StartAsync();
            _ = CheckUpdatesAsync();
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Check 30 seconds after launch, then ask every ten minutes for as long as the app runs;
    /// the Updater checks at most once per <see cref="Updater.Interval"/> (6 hours).</summary>
    private async Task CheckUpdatesAsync()
    {
        // The first check waits 30 seconds so it does not compete with startup. After that the
        // loop asks every ten minutes, and a real check happens once Updater.Interval has passed.
        await Task.Delay(TimeSpan.FromSeconds(30));
        // This reads the same flag that Quit and RestartToUpdateAsync set. It is only checked
        // between ticks, so a loop already in its ten-minute delay sleeps that delay out before it
        // stops.
        while (Volatile.Read(ref _quitting) == 0)
        {
            try { await _updater!.TickAsync(); }
            catch (Exception ex) { _log?.LogWarning(ex, "Update check loop"); }
            await Task.Delay(TimeSpan.FromMinutes(10));
        }
    }

    private async Task RestartToUpdateAsync()
    {
        // Stop the engine first so the relaunch finds nothing left holding it; a second call is a no-op.
        if (Interlocked.Exchange(ref _quitting, 1) == 1) { return; }
        // Run on a pool thread so the shutdown does not capture the UI-thread context. The engine
        // gets up to 3 seconds before the relaunch.
        await Task.Run(() => _controller.ShutdownAsync("restart to update", TimeSpan.FromSeconds(3)));
        // Called only after the engine shutdown above has returned.
        _updater!.RestartNow();
    }

    private async Task StartAsync()
    {
        try
        {
            await _controller.StartAsync(wireUpHandlers: true);
            // Plugins are applied only after the controller has started, because they read its
            // loaded settings.
            await _plugins!.ApplyAsync(_controller.Settings);
            // Not awaited. It catches and logs its own exceptions.
            _ = RepairAgentHooksAsync();
            _tray.Show(_controller.Snapshot);
            // Runs after start so the settings it compares against the Run key are the loaded
            // ones.
            SyncAutoStart();

            // Keep the MCP entry pointed at this copy. Every update moves the install, so
            // the path an assistant was given stops existing after it. Off the UI thread.
            if (_controller.Settings.Plugins.Enabled)
            {
                _ = Task.Run(RepairAssistantsAsync);
            }

            // First run: the setup wizard opens itself.
            // Never when Windows starts this app hidden in the tray — a login launch shows nothing.
            if (!_controller.Settings.App.FirstRunDone && !Program.StartedByWindows)
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() => OpenWizard());
            }

            // Clear report previews left over from an earlier run.
            ReportProblemViewModel.DeletePreview(ReportPreviewFolder);

            // A crash that ended the last run: offer to report it once this one has settled.
            if (Program.Crashes?.TakeUnreported() is { } crash)
            {
                // Posted as an async lambda, so an exception in it goes to the UI-thread handler
                // wired up in OnFrameworkInitializationCompleted.
                Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                {
                    if (await ReportProblemWindow.OfferAfterCrashAsync())
                    {
                        OpenReportProblem(crash);
                    }
                });
            }
        }
        catch (Exception ex)
        {
            _log?.LogError(ex, "Start failed");
        }
    }

    /// <summary>Keep the bm-mcp entries the assistants read pointed at this copy of the app. Every update
    /// moves the install, so a path written earlier stops existing after it. Never throws.</summary>
    private async Task RepairAssistantsAsync()
    {
        try
        {
            var found = await AssistantSetup.ForThisPc(_host!.Services.GetRequiredService<ILogger<AssistantSetup>>()).RepairAsync();
            if (found.Count > 0)
            {
                _log?.LogInformation("Pointed {Assistants} at this copy's bm-mcp.exe",
                    string.Join(", ", found));
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, never its message or stack.
            _log?.LogWarning("Assistant repair: {Error}", ex.GetType().Name);
        }
    }

    /// <summary>Re-point the agent hooks at this copy's bm-agent.exe, once at startup. Hooks whose
    /// agent is gone are marked disconnected in the settings.</summary>
    private async Task RepairAgentHooksAsync()
    {
        if (_sourceManager?.Find<AgentSource>() is not { } agents)
        {
            return;
        }
        try
        {
            // Returns the hooks whose agent is gone. An empty result leaves the settings
            // untouched.
            var gone = await Task.Run(() => agents.Repair(_controller.Settings));
            if (gone.Count > 0)
            {
                // Settings are written only when something was lost, so a clean startup writes
                // nothing.
                await _controller.UpdateSettingsAsync(s => s with
                {
                    Sources = s.Sources with
                    {
                        Agents = Agents.AgentSettings.Disconnected(s.Sources.Agents, gone),
                    },
                });
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Agent hook repair failed");
        }
    }

    /// <summary>True when the exe is running from our own install — %LOCALAPPDATA%\BrineZo\current —
    /// as opposed to a dev build or a test run launched from somewhere else.</summary>
    public static bool IsInstalled =>
        Environment.ProcessPath?.Contains(@"\BrineZo\current\", StringComparison.OrdinalIgnoreCase) == true;

    // Before first run is done, an installed copy carries the auto-start choice into the Run key;
    // otherwise a stale Run entry is pointed at this copy. The settings then follow the Run key.
    private void SyncAutoStart()
    {
        var auto = _host!.Services.GetRequiredService<IAutoStart>();
        var s = _controller.Settings;
        // Only an installed copy writes the Run key on a first run, so a dev build or test run
        // never registers itself with Windows.
        if (!s.App.FirstRunDone && s.App.StartWithWindows && !auto.IsEnabled && IsInstalled)
        {
            auto.SetEnabled(true);
        }
        else if (auto is WindowsAutoStart { IsStale: true })
        {
            // The Run entry no longer points at this copy of the app.
            auto.SetEnabled(true);
        }

        // From here the Run key is the truth and the setting follows it. The one exception is a
        // copy that is not installed and not yet through first run, which leaves the setting
        // alone. For example, an installed copy whose Run entry was removed outside the app turns
        // StartWithWindows off.
        if (auto.IsEnabled != s.App.StartWithWindows && (IsInstalled || s.App.FirstRunDone))
        {
            _ = _controller.UpdateSettingsAsync(set => set with { App = set.App with { StartWithWindows = auto.IsEnabled } });
        }
    }

    /// <summary>Composition root: wires every concrete service behind the application's DI
    /// container.</summary>
    private static IHost BuildHost()
    {
        // DisableDefaults skips the default configuration and logging providers. Serilog, added
        // below, is the only log sink.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        builder.Logging.ClearProviders();
        builder.Logging.AddSerilog();

        var services = builder.Services;
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton(_ => new SettingsStore(SettingsStore.DefaultPath));
        services.AddSingleton<ISecretStore>(_ => new DpapiSecretStore());
        services.AddSingleton<IAutoStart>(_ => new WindowsAutoStart(
            Environment.ProcessPath,
            runKeyPath: RunKey,
            runValueName: "BrineZo"));
        services.AddSingleton(sp => new MeterScanner(
            mdns: new ZeroconfMdnsSource(),
            ports: new WindowsComPortSource()));
        services.AddSingleton<IMeterLocator>(sp =>
            new ScannerLocator(sp.GetRequiredService<MeterScanner>()));
        services.AddSingleton(sp => new MeterHub(
            sp.GetRequiredService<IMeterLocator>(),
            sp.GetRequiredService<TimeProvider>()));
        services.AddSingleton(sp => new AppController(
            sp.GetRequiredService<SettingsStore>(),
            sp.GetRequiredService<MeterHub>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<ILogger<AppController>>(),
            channelSource: VelopackFeed.InstalledChannel));

        services.AddSingleton(sp => new PluginService(
            sp.GetRequiredService<AppController>(),
            sp.GetRequiredService<ISecretStore>(),
            new TrayPluginApprover(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<ILogger<PluginService>>()));

        services.AddSingleton<IUpdateFeed>(_ => new VelopackFeed());
        // Settings are read through a lambda each time rather than captured at build time, so
        // later changes apply. It also keeps AppController from being resolved while this service
        // is built.
        services.AddSingleton<IAgentReportSource>(sp => new AgentReportSource(
            AgentPaths.ForUser(),
            () => sp.GetRequiredService<AppController>().Settings,
            sp.GetRequiredService<TimeProvider>()));
        services.AddSingleton<IReportUploader>(_ => new HttpReportUploader());
        services.AddSingleton<IMeterReportReader>(_ => new HttpMeterReportReader());
        // The channel is read on every tick, so switching channels in settings takes effect at the
        // next check.
        services.AddSingleton(sp => new Updater(
            sp.GetRequiredService<IUpdateFeed>(),
            () => sp.GetRequiredService<AppController>().Settings.App.UpdateChannel,
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<ILogger<Updater>>()));

        services.AddSingleton(sp =>
        {
            var controller = sp.GetRequiredService<AppController>();
            var microphone = new DeviceInUseSource(
                SourceKind.Microphone,
                UsageStore("microphone"),
                () => controller.Settings.Sources.Microphone.ExcludedApps
                    .Select(a => a.Id).ToHashSet(StringComparer.OrdinalIgnoreCase),
                ignoreObs: () => controller.Settings.Sources.Microphone.IgnoreObs);
            // Shared between the microphone and Teams sources. It is true while the last
            // microphone report held at least one signal, and false before the first report.
            var micInUse = false;
            microphone.Reported += (_, signals) => micInUse = signals.Count > 0;
            var microsoft = new Microsoft365Source(
                new MsalMicrosoftAuth(
                    new MicrosoftOptions(AppConfig.MicrosoftClientId,
                        AppConfig.MicrosoftAuthority?.AbsoluteUri ?? "https://login.microsoftonline.com/organizations",
                        "http://localhost"),
                    sp.GetRequiredService<ISecretStore>(),
                    sp.GetRequiredService<ILogger<MsalMicrosoftAuth>>()),
                new GraphClient(new HttpClient { Timeout = TimeSpan.FromSeconds(20) }, AppConfig.Graph),
                controller.Calendar,
                controller.Settings,
                logger: sp.GetRequiredService<ILogger<Microsoft365Source>>());
            var sources = new List<Core.Sources.IStatusSource>
            {
                new DeviceInUseSource(SourceKind.Camera, UsageStore("webcam")),
                microphone,
                new TeamsLocalSource(
                    sp.GetRequiredService<ISecretStore>(),
                    appVersion: Services.Diagnostics.AppVersion,
                    log: sp.GetRequiredService<ILogger<TeamsLocalSource>>())
                {
                    LogFolder = TeamsLogReader.DefaultFolder,
                    MicInUse = () => micInUse,
                    // Gated on the toggle: Work or school left on while not signed in to Teams said
                    // "Available" and dimmed every meter. Signed out is now genuinely unknown, which
                    // is what not choosing that state means.
                    SignedInPresence = () => microsoft.Account is not null
                        && microsoft.Problem == MsProblem.None
                        && controller.Settings.Sources.Microsoft.UsePresence,
                },
                new CalendarLinkSource(
                    sp.GetRequiredService<ISecretStore>(),
                    controller.Calendar,
                    controller.Settings,
                    log: sp.GetRequiredService<ILogger<CalendarLinkSource>>()),
                microsoft,
            };
            sources.Add(new SlackSource(
                new SlackClient(new HttpClient { Timeout = TimeSpan.FromSeconds(20) }, AppConfig.SlackClientId, AppConfig.SlackApi, AppConfig.SlackAuthorize),
                sp.GetRequiredService<ISecretStore>(),
                uri => AppLinks.Open(uri),
                log: sp.GetRequiredService<ILogger<SlackSource>>()));
            sources.Add(new AgentSource(
                AgentPaths.ForUser(),
                Agents.AgentSettings.HelperPath,
                IsInstalled,
                log: sp.GetRequiredService<ILogger<AgentSource>>()));
            // Only present when Google credentials are configured.
            if (AppConfig.Google is { } google)
            {
                // One client with a 20-second timeout, shared by the OAuth and calendar clients.
                var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                sources.Add(new GoogleCalendarSource(
                    new GoogleOAuthClient(http, google),
                    new GoogleCalendarClient(http, AppConfig.GoogleCalendarApi),
                    sp.GetRequiredService<ISecretStore>(),
                    controller.Calendar,
                    controller.Settings,
                    uri => AppLinks.Open(uri),
                    log: sp.GetRequiredService<ILogger<GoogleCalendarSource>>()));
            }
            return new SourceManager(controller, sources, sp.GetRequiredService<ILogger<SourceManager>>());
        });

        return builder.Build();
    }

    private static IUsageStore UsageStore(string capability) =>
        new RegistryUsageStore(capability);

    /// <summary>Show the settings window. Called from the tray menu and first-run wizard. Opens the given
    /// page, or reopens the current one.</summary>
    public void OpenSettings(Services.SettingsPage? page = null)
    {
        _flyout?.HideFlyout();
        if (_settings is null)
        {
            // The settings model and window are built on the first open and reused from then on.
            var aboutPage = new AboutPageViewModel(_controller, _commands, _host!.Services.GetRequiredService<IAutoStart>(),
                CopyToClipboard, _updater, () => _ = RestartToUpdateAsync());
            aboutPage.NoticesRequested += () => new NoticesWindow().Show(_settings);

            _settingsModel = new SettingsViewModel(new PageViewModel[]
            {
                new MetersPageViewModel(
                    _controller,
                    _commands,
                    new MeterSetup(_host!.Services.GetRequiredService<IMeterLocator>(), null),
                    owner: () => _settings),
                new SourcesPageViewModel(_controller, _sourceManager, () => _settings, RecipeTools.ForThisPc(), AssistantSetup.ForThisPc(_host!.Services.GetRequiredService<ILogger<AssistantSetup>>())),
                new LevelsPageViewModel(_controller, owner: () => _settings),
                new HoldPageViewModel(_controller),
                new LookPageViewModel(_controller,
                    pickColor: (title, current) => LookDialogs.PickColorAsync(_settings!, title, current),
                    confirmReset: (title, text, confirm) => ConfirmDialog.AskAsync(_settings!, title, text, confirm, destructive: true),
                    askKeepDark: () => LookDialogs.AskLeaveAsync(_settings!)),
                aboutPage,
            });
            // Snapshots that arrived before this model existed were dropped, so it is brought up
            // to date before the window shows.
            _settingsModel.Update(_controller.Snapshot);
            _settings = new SettingsWindow { DataContext = _settingsModel };
        }

        if (page is { } target)
        {
            _settingsModel!.Show(target);
        }
        else
        {
            // With no page asked for, the page already showing is told it was reopened.
            _settingsModel!.Current?.Opened();
        }
        _settings.ShowAndFocus();
    }

    public void OpenReportProblem(string? crashFile = null)
    {
        _flyout?.HideFlyout();

        // One report window at a time. A second request only brings it forward, and a crashFile
        // passed with that request is not used.
        if (_report is not null)
        {
            _report.Activate();
            return;
        }

        var services = _host!.Services;
        var controller = _controller;
        var secrets = services.GetRequiredService<ISecretStore>();
        var builder = new ProblemReportBuilder(new ReportSources
        {
            Snapshot = () => controller.Snapshot,
            EngineTrace = controller.EngineTrace,
            // Live, not captured here: the names this install knows later — meter serials, entered
            // contact details — are what stop those reaching the public report.
            KnownSecrets = () => ReportRedactor.KnownSecrets(secrets, controller.Calendar.Subjects()),
            KnownNames = () => ReportRedactor.KnownNames(secrets),
            CrashFolder = Program.Crashes?.Folder ?? CrashReporter.DefaultFolder,
            Meters = services.GetRequiredService<IMeterReportReader>(),
            Agents = services.GetRequiredService<IAgentReportSource>(),
            InstalledChannel = VelopackFeed.InstalledChannel,
        });

        // Declared before the model so pickPath can reach the window. Until Create returns it is
        // null, and pickPath then yields null, meaning no path.
        Avalonia.Controls.Window? window = null;
        var model = new ReportProblemViewModel(
            // Off the UI thread.
            build: (request, ct) => Task.Run(() => builder.BuildAsync(request, ct), ct),
            services.GetRequiredService<IReportUploader>(),
            pickSavePath: name => window is null ? Task.FromResult<string?>(null) : ReportProblemWindow.PickSavePathAsync(window, name),
            openFolder: AppLinks.OpenFolder,
            previewFolder: ReportPreviewFolder,
            crashFile: crashFile);

        window = ReportProblemWindow.Create(model);
        window.Closed += (_, _) =>
        {
            // Cleared only if this is still the current window, so a later report window is not
            // forgotten.
            if (ReferenceEquals(_report, window))
            {
                _report = null;
            }
        };
        _report = window;
        // Logs only whether it followed a crash, not the crash file path.
        _log?.LogInformation("Open report a problem{Crash}", crashFile is null ? "" : " after a crash");
        window.Show();
        window.Activate();
    }

    private async Task CopyToClipboard(string text)
    {
        // The clipboard comes from the settings window. Without one the copy does nothing.
        if (_settings?.Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(text);
        }
    }

    /// <summary>Open the setup wizard. <paramref name="connectMac"/> opens it at the Wi-Fi step for that meter.
    /// One wizard: while one is open, opening it again brings it forward, unless a meter is given or the open
    /// one is connect-only, which closes it first.</summary>
    public void OpenWizard(string? connectMac = null)
    {
        _flyout?.HideFlyout();
        if (_wizard is not null)
        {
            // A meter to connect, or a connect-only wizard already open, needs a fresh wizard.
            // Anything else reuses the open one.
            if (connectMac is not null || _wizardModel!.ConnectOnly)
            {
                _wizard.Close();
            }
            else
            {
                _wizard.ShowAndFocus();
                return;
            }
        }
        _log?.LogInformation(connectMac is null
            ? "Open setup"
            : "Open setup at Wi-Fi for meter {Meter}", connectMac?[^4..].ToUpperInvariant());
        WizardWindow? window = null;
        // This sources page belongs to this wizard alone and is disposed when it closes.
        var sources = new SourcesPageViewModel(_controller, _sourceManager, () => window);
        var controller = _controller;
        var setup = new MeterSetup(_host!.Services.GetRequiredService<IMeterLocator>(), null);

        Action finish = () => window?.Close();
        // This only ever opens the flyout. An already visible flyout is left as it is.
        Action showFlyout = () => { if (_flyout?.IsVisible != true) ToggleFlyout(); };

        var model = new WizardViewModel(
            controller,
            setup,
            sources,
            finish,
            showFlyout,
            connectMac,
            networks: new WlanNearbyNetworks());

        window = new WizardWindow { DataContext = model };
        window.Closed += (_, _) =>
        {
            sources.Dispose();
            // The flag of the one that closed, not of whichever `window` is by now:
            // the next wizard may already be open when this one's Closed arrives.
            if (ReferenceEquals(_wizard, window)) { _wizard = null; _wizardModel = null; }
        };
        // Set these before ShowAndFocus.
        (_wizard, _wizardModel) = (window, model);
        window.ShowAndFocus();
    }

    /// <summary>Toggle the flyout window near the tray icon, creating it on first use.</summary>
    public void ToggleFlyout()
    {
        // The flyout and its model are created on first use. The model is brought up to date
        // before the window exists.
        if (_flyout is null)
        {
            _flyoutModel = new FlyoutViewModel(_commands);
            _flyoutModel.Update(_controller.Snapshot);
            _flyout = new FlyoutWindow { DataContext = _flyoutModel };
        }
        _flyout.Toggle(_tray?.IconRect);
    }

    /// <summary>Stop the engine and exit.</summary>
    public async void Quit()
    {
        // This is the same flag RestartToUpdateAsync uses, so a quit during a restart, or a second
        // quit, does nothing.
        if (Interlocked.Exchange(ref _quitting, 1) == 1)
        {
            return;
        }
        // Whatever fails below, the finally block still shuts the lifetime down so the process
        // exits.
        try
        {
            // Runs on a pool thread so the caller's UI-thread context is not captured.
            await Task.Run(() => _controller.ShutdownAsync("quit", TimeSpan.FromSeconds(3)));
            // Teardown goes engine first, then plugins, sources and controller, then windows. The
            // host goes last because every service above was resolved from it.
            _updater?.OnQuit();
            if (_plugins is not null)
            {
                await _plugins.DisposeAsync();
            }
            if (_sourceManager is not null)
            {
                await _sourceManager.DisposeAsync();
            }
            await _controller.DisposeAsync();
            _power?.Dispose();
            _tray?.Dispose();
            if (_settings is not null)
            {
                // Set before Close because this close is the final one.
                _settings.AllowClose = true;
                _settings.Close();
            }
            _wizard?.Close();
            // Awaited: Dispose would block this UI thread on services whose disposal resumes on it.
            if (_host is IAsyncDisposable host) await host.DisposeAsync();
        }
        catch (Exception ex)
        {
            _log?.LogError(ex, "Quit failed");
        }
        finally
        {
            (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        }
    }
}
