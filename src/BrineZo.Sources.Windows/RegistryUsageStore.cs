using System.IO;
using System.Security;
using Microsoft.Win32;

namespace BrineZo.Sources.Windows;

/// <summary>
/// One capability's consent store under HKCU, where Windows stamps LastUsedTimeStart and
/// LastUsedTimeStop (FILETIME) on each app as it opens and closes the device. Packaged apps are
/// subkeys named by package family; other apps sit under NonPackaged, named by exe path with '#'
/// for '\'.
///
/// .NET gives no change notice for a registry key, so Watch polls and calls back when the answer
/// differs.
/// </summary>
public sealed class RegistryUsageStore : IUsageStore
{
    private const string ConsentStore =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";
    private const string NonPackaged = "NonPackaged";

    /// <summary>How often Watch re-reads the store.</summary>
    public static readonly TimeSpan WatchInterval = TimeSpan.FromSeconds(1);

    private readonly string _path;
    private readonly TimeProvider _time;

    /// <param name="capability">The consent store's name for the device: "webcam" or "microphone".</param>
    public RegistryUsageStore(string capability, TimeProvider? time = null)
    {
        _path = ConsentStore + capability;
        _time = time ?? TimeProvider.System;
    }

    public UsageSnapshot Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_path);
            // No key: this Windows keeps no consent store for the device, so nothing can be told.
            if (key is null) return UsageSnapshot.Unreadable;
            var records = new List<UsageRecord>();
            foreach (var name in key.GetSubKeyNames())
                if (!name.Equals(NonPackaged, StringComparison.OrdinalIgnoreCase))
                    Add(key, name, packaged: true, records);
            using (var others = key.OpenSubKey(NonPackaged))
                foreach (var name in others?.GetSubKeyNames() ?? [])
                    Add(others!, name, packaged: false, records);
            // "Value" is the capability's own switch in the privacy settings: Allow or Deny.
            var allowed = string.Equals(key.GetValue("Value") as string, "Allow", StringComparison.OrdinalIgnoreCase);
            return new UsageSnapshot(true, allowed, records);
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            return UsageSnapshot.Unreadable;
        }
    }

    public IDisposable Watch(Action changed)
    {
        var last = Key(Read());
        return _time.CreateTimer(_ =>
        {
            var now = Key(Read());
            if (Interlocked.Exchange(ref last, now) != now) changed();
        }, null, WatchInterval, WatchInterval);
    }

    private static void Add(RegistryKey parent, string name, bool packaged, List<UsageRecord> into)
    {
        using var app = parent.OpenSubKey(name);
        // A key removed between the listing and the open is simply gone.
        if (app is null) return;
        into.Add(new UsageRecord(name, packaged, Stamp(app, "LastUsedTimeStart"), Stamp(app, "LastUsedTimeStop")));
    }

    /// <summary>A FILETIME stamp, stored as REG_QWORD; absent reads as 0, never used.</summary>
    private static long Stamp(RegistryKey key, string name) => key.GetValue(name) is long v ? v : 0;

    private static string Key(UsageSnapshot s) => $"{s.Readable}|{s.Allowed}|{string.Join(",", s.Records)}";
}
