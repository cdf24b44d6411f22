using BrineZo.Core;
using Microsoft.Extensions.Logging;

namespace BrineZo.App.Services;

/// <summary>
/// What the tray menu, the flyout and the pages ask of the program, in one place: levels, pause
/// and resume go to the controller; windows open through the shell.
/// </summary>
public sealed class AppCommands(AppController controller, IShell shell, ILogger<AppCommands> log)
{
    private static readonly TimeSpan IdentifyFor = TimeSpan.FromSeconds(3);

    /// <summary>Ends a held level and a pause.</summary>
    public void ResumeAutomatic() => Run(controller.ResumeAutomaticAsync(), "resume");

    public void TogglePause() => Run(controller.SetPausedAsync(controller.Snapshot.Why.Mode != EngineMode.Paused), "pause");

    /// <summary>Holds <paramref name="level"/> as the hold settings say.</summary>
    public void SetManual(Status level) => Run(controller.SetManualAsync(level), "set a level");

    public void OpenSettings(SettingsPage? page = null) => shell.OpenSettings(page);

    public void OpenWizard() => shell.OpenWizard();

    /// <summary>The wizard at its Wi-Fi step for one meter.</summary>
    public void OpenWizardAt(string mac) => shell.OpenWizard(mac);

    public void OpenReportProblem() => shell.OpenReportProblem();

    public void Quit() => shell.Quit();

    /// <summary>Flashes a meter for a few seconds so it can be told apart from the others.</summary>
    public Task IdentifyMeterAsync(string mac) => controller.Meters.IdentifyAsync(mac, IdentifyFor);

    /// <summary>Lets a meter go: turned off, dropped by the hub and from the settings.</summary>
    public async Task ForgetMeterAsync(string mac)
    {
        await controller.Meters.ForgetAsync(mac);
        await controller.UpdateSettingsAsync(s => s with { Meters = s.Meters.Where(m => m.Mac != mac).ToList() });
        log.LogInformation("Forgot meter {Meter}", mac[^4..]);
    }

    /// <summary>Menu commands return at once; a failure is logged, never thrown at the menu.</summary>
    private async void Run(Task work, string what)
    {
        try { await work; }
        catch (Exception e) { log.LogWarning(e, "Couldn't {What}", what); }
    }
}
