using BrineZo.Core;
using Microsoft.Win32;

namespace BrineZo.Sources.Windows;

/// <summary>
/// Start at sign-in through the current user's Run key: one value whose command line starts this
/// exe with <see cref="LaunchFlag"/>, so that Program can tell a start by Windows from one by the
/// user. Stale when the value starts anything else, as after the app moved.
/// </summary>
public sealed class WindowsAutoStart : IAutoStart
{
    /// <summary>The argument the Run value passes; Program reads it as StartedByWindows.</summary>
    public const string LaunchFlag = "--autostart";

    private readonly string? _command;
    private readonly string _runKeyPath;
    private readonly string _runValueName;

    public WindowsAutoStart(string? exePath, string runKeyPath, string runValueName)
    {
        _command = exePath is null ? null : $"\"{exePath}\" {LaunchFlag}";
        (_runKeyPath, _runValueName) = (runKeyPath, runValueName);
    }

    public bool IsEnabled => Current() is not null;

    /// <summary>A Run value other than this copy's whole command line.</summary>
    public bool IsStale =>
        _command is not null && Current() is { } value && !string.Equals(value, _command, StringComparison.OrdinalIgnoreCase);

    public void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            using var key = Registry.CurrentUser.CreateSubKey(_runKeyPath);
            key.SetValue(_runValueName, _command ?? throw new InvalidOperationException("No exe path to start at sign-in"));
        }
        else
        {
            using var key = Registry.CurrentUser.OpenSubKey(_runKeyPath, writable: true);
            key?.DeleteValue(_runValueName, throwOnMissingValue: false);
        }
    }

    private string? Current()
    {
        using var key = Registry.CurrentUser.OpenSubKey(_runKeyPath);
        return key?.GetValue(_runValueName) is string { Length: > 0 } value ? value : null;
    }
}
