// Stands in for Microsoft.Win32.RegistryKey (a Windows registry key) in the Linux configuration.
// The registry is a JSON file, BM_REGISTRY_FILE, else BrineZo/registry.json in the user's local
// app data. It maps each key's full path ("HKEY_CURRENT_USER\Software\...") to an object of its
// values: REG_SZ as JSON strings, REG_DWORD and REG_QWORD as numbers, read back as long. A key
// exists when it or a key below it is listed. Names match ignoring case, as on Windows. Every
// call reads the file afresh, so whatever else writes it (a test, a person, another process)
// shows at once. Only the members the code calls.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Win32;

internal sealed class RegistryKey : IDisposable
{
    private static readonly object Gate = new();
    private static readonly JsonNodeOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };
    private readonly string _path;
    private readonly bool _writable;

    internal RegistryKey(string path, bool writable) => (_path, _writable) = (path, writable);

    private static string FilePath =>
        Environment.GetEnvironmentVariable("BM_REGISTRY_FILE") is { Length: > 0 } file
            ? file
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrineZo", "registry.json");

    public RegistryKey? OpenSubKey(string name, bool writable = false)
    {
        var path = Child(name);
        var prefix = path + "\\";
        lock (Gate)
            return Load().Any(k => k.Key.Equals(path, StringComparison.OrdinalIgnoreCase) ||
                                   k.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                ? new RegistryKey(path, writable)
                : null;
    }

    public RegistryKey CreateSubKey(string subkey)
    {
        var path = Child(subkey);
        Change(keys => keys[path] ??= new JsonObject(CaseInsensitive));
        return new RegistryKey(path, writable: true);
    }

    public string[] GetSubKeyNames()
    {
        var prefix = _path + "\\";
        lock (Gate)
            return Load().Select(k => k.Key)
                .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(k => k[prefix.Length..].Split('\\')[0])
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public object? GetValue(string name)
    {
        lock (Gate)
            return (Load()[_path] as JsonObject)?[name] is JsonValue value
                ? value.GetValueKind() == JsonValueKind.Number ? value.GetValue<long>() : value.GetValue<string>()
                : null;
    }

    public void SetValue(string name, object value) => Change(keys =>
    {
        var values = (JsonObject)(keys[_path] ??= new JsonObject(CaseInsensitive));
        values[name] = value is string s ? JsonValue.Create(s) : JsonValue.Create(Convert.ToInt64(value));
    });

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        var found = false;
        Change(keys => found = (keys[_path] as JsonObject)?.Remove(name) == true);
        if (!found && throwOnMissingValue) throw new ArgumentException("No value exists with that name.", nameof(name));
    }

    public void Dispose() { }

    private string Child(string name) => _path + "\\" + name.Trim('\\');

    private void Change(Action<JsonObject> change)
    {
        if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
        lock (Gate)
        {
            var keys = Load();
            change(keys);
            var file = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            File.WriteAllText(file + ".tmp", keys.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(file + ".tmp", file, overwrite: true);
        }
    }

    /// <summary>A damaged file is an I/O error, as a damaged hive is on Windows.</summary>
    private static JsonObject Load()
    {
        var file = FilePath;
        if (!File.Exists(file)) return new JsonObject(CaseInsensitive);
        try
        {
            return JsonNode.Parse(File.ReadAllText(file), CaseInsensitive) as JsonObject
                ?? throw new JsonException("not an object");
        }
        catch (JsonException e)
        {
            throw new IOException($"The registry file {file} is damaged", e);
        }
    }
}
