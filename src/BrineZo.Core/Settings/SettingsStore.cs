using System.Text;
using System.Text.Json;

namespace BrineZo.Core.Settings;

/// Reads and writes the settings file, by default %APPDATA%\BrineZo\settings.json.
public sealed class SettingsStore
{
    private readonly string _path;
    private readonly TimeProvider _time;
    private readonly object _lock = new();

    public static string DefaultPath { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BrineZo",
        "settings.json");

    public SettingsStore(string path, TimeProvider? time = null)
    {
        _path = path;
        _time = time ?? TimeProvider.System;
    }

    public string FilePath => _path;

    public SettingsLoad Load()
    {
        lock (_lock)
        {
            if (!File.Exists(_path))
                return new(SettingsNormalizer.Normalize(null), SettingsLoadOutcome.Defaults, null);

            try
            {
                // A literal "null" in the file becomes a JsonException so it goes through the same
                // set-aside path as broken JSON.
                var settings = SettingsJson.Deserialize(File.ReadAllText(_path, Encoding.UTF8))
                               ?? throw new JsonException("The file is empty or null.");
                // Migration has to run before Normalize, which stamps version 3, or the version
                // checks would never fire.
                return new(SettingsNormalizer.Normalize(Migrate(settings)), SettingsLoadOutcome.Loaded, null);
            }
            catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException or ArgumentException)
            {
                // Set the bad file aside (never delete), then run on built-ins.
                var backup = SetAside();
                return new(SettingsNormalizer.Normalize(null), SettingsLoadOutcome.Recovered, backup);
            }
        }
    }

    /// Validates and writes to a temp file, then moves it over the real file.
    public AppSettings Save(AppSettings settings)
    {
        // Normalizing and serializing happen outside the lock; only the file work is serialized.
        var s = SettingsNormalizer.Normalize(settings);
        var json = SettingsJson.Serialize(s);
        lock (_lock)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_path))!);
            var temp = _path + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(Encoding.UTF8.GetBytes(json));
                // The data is forced to disk before the rename, so a crash leaves either the old
                // file or the complete new one.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, _path, overwrite: true);
        }
        return s;
    }

    /// Older schemas carry two values we no longer want. A calendar poll left at the old built-in
    /// default is changed, and the old night choice is folded into a dim percent.
    private static AppSettings Migrate(AppSettings settings)
    {
        // Only the exact old default of 5 is changed; a poll interval the user chose is left
        // alone.
        if (settings.SchemaVersion < 2 && settings.Sources?.CalendarLink is { PollMinutes: 5 } link)
            settings = settings with { Sources = settings.Sources with { CalendarLink = link with { PollMinutes = 1 } } };
        if (settings.SchemaVersion < 3 && settings.Look?.Night is { } night)
            settings = settings with { Look = settings.Look with { Night = SettingsNormalizer.Night(night) } };
        return settings;
    }

    /// Names never repeat, so a second breakage in the same second can't overwrite the first.
    private string SetAside()
    {
        var stamp = _time.GetUtcNow().ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_path))!;
        var target = System.IO.Path.Combine(dir, $"settings.bad-{stamp}.json");
        // The -n suffix is increased until the name is free.
        for (var n = 1; File.Exists(target); n++)
            target = System.IO.Path.Combine(dir, $"settings.bad-{stamp}-{n}.json");
        File.Move(_path, target);
        return target;
    }
}
