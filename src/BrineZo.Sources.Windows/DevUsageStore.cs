using System.IO;
using System.Text.Json;
using BrineZo.Core;

namespace BrineZo.Sources.Windows;

/// <summary>
/// Dev aid: wraps a capability's usage store and adds one pretend record for each
/// name listed under the capability's key in a JSON file. The file is watched next
/// to the inner store's own change signals, so editing it takes effect with no restart.
/// </summary>
public sealed class DevUsageStore : IUsageStore
{
    private readonly IUsageStore _inner;
    private readonly string _capability;
    private readonly string _file;

    public DevUsageStore(IUsageStore inner, string capability, string file)
        => (_inner, _capability, _file) = (inner, capability, file);

    public UsageSnapshot Read()
    {
        var snap = _inner.Read();
        var pretend = Pretend();
        // With no pretend names the inner snapshot is returned unchanged, including its Readable
        // flag.
        if (pretend.Count == 0) return snap;
        var records = snap.Records
            .Concat(pretend.Select(n => new UsageRecord(
                "Dev." + n.Replace(" ", "") + "_dev", true, 1, 0)))
            .ToList();
        // Readable is forced true so pretend records show even when the inner store could not be
        // read.
        return snap with { Readable = true, Records = records };
    }

    public IDisposable Watch(Action changed)
    {
        var inner = _inner.Watch(changed);
        var dir = Path.GetDirectoryName(_file)!;
        // The watcher throws if its directory is missing, so it is created first.
        Directory.CreateDirectory(dir);
        var watcher = new FileSystemWatcher(dir, Path.GetFileName(_file))
        { EnableRaisingEvents = true };
        // Inner and file changes both call the same callback; disposing the result stops both.
        FileSystemEventHandler on = (_, _) => changed();
        watcher.Changed += on; watcher.Created += on; watcher.Deleted += on;
        return new Both(inner, watcher);
    }

    private List<string> Pretend()
    {
        try
        {
            if (!File.Exists(_file)) return new();
            using var d = JsonDocument.Parse(File.ReadAllText(_file));
            // Only string array items under the capability key count; a root that is no object,
            // a missing key, a non-array value or an item of another kind adds nothing.
            return d.RootElement.ValueKind == JsonValueKind.Object &&
                   d.RootElement.TryGetProperty(_capability, out var v) &&
                   v.ValueKind == JsonValueKind.Array
                ? v.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList()
                : new();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        { return new(); }
    }

    private sealed class Both(IDisposable a, IDisposable b) : IDisposable
    {
        public void Dispose() { a.Dispose(); b.Dispose(); }
    }
}
