namespace BrineZo.App.Services;

/// <summary>The windows the program opens, as the commands ask for them; the App implements it.</summary>
public interface IShell
{
    void OpenSettings(SettingsPage? page = null);
    void OpenReportProblem(string? crashFile = null);
    void OpenWizard(string? connectMac = null);
    void ToggleFlyout();
    void Quit();
}
