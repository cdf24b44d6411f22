using System.Text.Json;
using BrineZo.Sources.Windows;

namespace BrineZo.Tests.Windows;

/// <summary>Start at sign-in through the Run key in the registry stand-in.</summary>
[Collection(StandInCollection.Name)]
public sealed class WindowsAutoStartTests : StandInTest
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private string? RunValue() =>
        JsonDocument.Parse(File.ReadAllText(RegistryFile)).RootElement
            .GetProperty(@"HKEY_CURRENT_USER\" + RunKey).TryGetProperty("BrineZo", out var v) ? v.GetString() : null;

    [Fact]
    public void Enable_disable_and_a_Run_value_for_another_copy()
    {
        var here = new WindowsAutoStart(@"C:\Users\u\AppData\Local\BrineZo\current\BrineZo.exe", RunKey, "BrineZo");
        var moved = new WindowsAutoStart(@"D:\Apps\BrineZo\BrineZo.exe", RunKey, "BrineZo");
        Assert.False(here.IsEnabled);
        Assert.False(here.IsStale);

        here.SetEnabled(true);
        Assert.True(here.IsEnabled);
        Assert.False(here.IsStale);
        Assert.Equal($"\"C:\\Users\\u\\AppData\\Local\\BrineZo\\current\\BrineZo.exe\" {WindowsAutoStart.LaunchFlag}", RunValue());
        Assert.True(moved.IsStale);

        moved.SetEnabled(true);
        Assert.True(here.IsStale);
        Assert.False(moved.IsStale);

        here.SetEnabled(false);
        Assert.False(moved.IsEnabled);
        Assert.False(moved.IsStale);
        Assert.Null(RunValue());
        here.SetEnabled(false);
    }
}
