using System.Xml.Linq;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using BrineZo.App.Services;
using BrineZo.Core.Settings;
using BrineZo.Meters;
using Microsoft.Extensions.Logging.Abstractions;

[assembly: AvaloniaTestApplication(typeof(BrineZo.Tests.Settings.SettingsTestApp))]

namespace BrineZo.Tests.Settings;

/// <summary>The headless application the window tests run in: the Fluent theme and the design
/// tokens and icons of the program's App.axaml, read from the file itself.</summary>
public sealed class SettingsTestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<SettingsTestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "BrineZo.sln"))) dir = dir.Parent!;
        var xaml = XDocument.Load(Path.Combine(dir.FullName, "src", "BrineZo.App", "App.axaml"));
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        foreach (var e in xaml.Descendants().Where(e => e.Attribute(x + "Key") is not null))
        {
            var key = e.Attribute(x + "Key")!.Value;
            Resources[key] = e.Name.LocalName switch
            {
                "Color" => Color.Parse(e.Value),
                "SolidColorBrush" => new SolidColorBrush((Color)Resources[e.Attribute("Color")!.Value.Split(' ', '}')[1]]!),
                "StreamGeometry" => StreamGeometry.Parse(e.Value),
                "FontFamily" => new FontFamily(e.Value),
                _ => e.Value,
            };
        }
    }
}

/// <summary>The Settings tests share ConfirmDialog's answer, so they run one after another.</summary>
[CollectionDefinition("Settings")]
public sealed class SettingsCollection;

/// <summary>The program's controller on a settings file of its own, with the meter hub on the real
/// scanner (no mDNS, no serial ports) and the commands on a shell that records what it was asked.</summary>
internal sealed class SettingsHarness : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("bz-settings-").FullName;
    public readonly AppController Controller;
    public readonly AppCommands Commands;
    public readonly MeterSetup Setup;
    public readonly FakeShell Shell = new();

    public SettingsHarness(AppSettings? settings = null)
    {
        var store = new SettingsStore(Path.Combine(Folder, "settings.json"));
        if (settings is not null) store.Save(settings);
        var locator = new ScannerLocator(new MeterScanner(), TimeSpan.Zero);
        Controller = new AppController(store, new MeterHub(locator), TimeProvider.System, NullLogger<AppController>.Instance);
        Commands = new AppCommands(Controller, Shell, NullLogger<AppCommands>.Instance);
        Setup = new MeterSetup(locator, null);
    }

    public AppSettings Saved => Controller.Settings;

    public void Dispose()
    {
        BrineZo.App.Views.ConfirmDialog.Answer = null;
        Directory.Delete(Folder, true);
    }

    internal sealed class FakeShell : IShell
    {
        public readonly List<string> Asked = [];
        public void OpenSettings(SettingsPage? page = null) => Asked.Add("settings " + page);
        public void OpenReportProblem(string? crashFile = null) => Asked.Add("report");
        public void OpenWizard(string? connectMac = null) => Asked.Add("wizard " + connectMac);
        public void ToggleFlyout() => Asked.Add("flyout");
        public void Quit() => Asked.Add("quit");
    }
}

/// <summary>A web server on loopback: each GET gets the body the function gives for its path, or a
/// 404 for null.</summary>
internal sealed class LoopbackHttp : IDisposable
{
    private readonly System.Net.Sockets.TcpListener _listener = new(System.Net.IPAddress.Loopback, 0);
    private readonly Func<string, string?> _body;

    public LoopbackHttp(Func<string, string?> body)
    {
        _body = body;
        _listener.Start();
        _ = ServeAsync();
    }

    public int Port => ((System.Net.IPEndPoint)_listener.LocalEndpoint).Port;

    private async Task ServeAsync()
    {
        while (true)
        {
            using var client = await _listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var request = new byte[8192];
            var read = await stream.ReadAsync(request);
            var path = System.Text.Encoding.ASCII.GetString(request, 0, read).Split(' ') is [_, var p, ..] ? p : "";
            var body = System.Text.Encoding.UTF8.GetBytes(_body(path) ?? "");
            var status = _body(path) is null ? "404 Not Found" : "200 OK";
            await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(body);
        }
    }

    public void Dispose() => _listener.Stop();
}
