using Avalonia;
using Avalonia.Controls;
using BrineZo.App.Assistants;
using BrineZo.App.Reports;
using BrineZo.App.Services;
using BrineZo.Sources.Windows;
using Serilog;
using Velopack;

namespace BrineZo.App;

/// <summary>
/// The program's start: Velopack's install hooks, the single copy, the log and the crash
/// reporter, then Avalonia's desktop lifetime. The program has no main window, so only an
/// explicit shutdown (Quit, or the session ending) ends it.
/// </summary>
public static class Program
{
    /// <summary>The argument an installer passes to close the running copy before it replaces it.</summary>
    private const string QuitFlag = "--quit";

    /// <summary>Null until Main has set it up (and in tests).</summary>
    public static CrashReporter? Crashes { get; private set; }

    /// <summary>The single-copy lock and its hand-off; null on Linux, which has no named events.</summary>
    public static SingleInstance? Instance { get; private set; }

    /// <summary>Started by Windows at sign-in (the Run value's flag): nothing opens by itself.</summary>
    public static bool StartedByWindows { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // First of all: Velopack runs its install hooks here and exits, and its locator, which
        // VelopackFeed reads, throws until this has run.
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ =>
            {
                if (!OperatingSystem.IsWindows()) return;
                SingleInstance.SignalQuit();
                AssistantSetup.RemoveOnUninstall();
                Agents.AgentSettings.RemoveOnUninstall();
                try { new WindowsAutoStart(Environment.ProcessPath, App.RunKey, "BrineZo").SetEnabled(false); }
                catch (Exception) { /* the uninstall goes on without it */ }
            })
            .Run();

        if (args.Contains(QuitFlag))
        {
            if (OperatingSystem.IsWindows()) SingleInstance.SignalQuit();
            return 0;
        }

        StartedByWindows = args.Contains(WindowsAutoStart.LaunchFlag);
        AppLogging.Configure();
        var crashes = Crashes = new CrashReporter(CrashReporter.DefaultFolder);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            crashes.Write(e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()), "AppDomain", e.IsTerminating);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            crashes.Write(e.Exception, "task", fatal: false);
            e.SetObserved();
        };

        // Named events throw on Linux, so the hand-off to a running copy is Windows only.
        if (OperatingSystem.IsWindows())
        {
            Instance = SingleInstance.TryAcquire();
            if (Instance is null)
            {
                SingleInstance.SignalFirst();
                Log.CloseAndFlush();
                return 0;
            }
        }

        try
        {
            Log.Information("BrineZo {Version} starting{How}", Diagnostics.AppVersion, StartedByWindows ? " at sign-in" : "");
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
        }
        catch (Exception ex)
        {
            crashes.Write(ex, "Main", fatal: true);
            return 1;
        }
        finally
        {
            // On this thread: the mutex belongs to the thread that took it.
            Instance?.Dispose();
            Log.CloseAndFlush();
        }
    }

    /// <summary>Avalonia's builder; the designer calls it too.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
