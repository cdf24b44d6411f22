using System.Runtime.InteropServices;
using System.Text.Json;

namespace BrineZo.Tests.Windows;

/// <summary>
/// The registry and wlanapi stand-ins read files named by process-wide environment settings, so
/// the tests that set them run one at a time, apart from the rest.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class StandInCollection
{
    public const string Name = "Windows stand-ins";
}

/// <summary>Points the stand-ins at files in a fresh temp folder for one test; subclasses join
/// <see cref="StandInCollection"/>.</summary>
public abstract class StandInTest : IDisposable
{
    protected const string ConsentStore =
        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";

    protected readonly string Folder = Directory.CreateTempSubdirectory("brinezo-win-").FullName;

    protected StandInTest()
    {
        Set("BM_REGISTRY_FILE", RegistryFile);
        Set("BM_WLAN_FILE", WlanFile);
    }

    protected string RegistryFile => Path.Combine(Folder, "registry.json");
    protected string WlanFile => Path.Combine(Folder, "wlan.json");

    /// <summary>The registry as Windows would hold it: key path, then value name and value.</summary>
    protected void WriteRegistry(Dictionary<string, Dictionary<string, object>> keys) =>
        File.WriteAllText(RegistryFile, JsonSerializer.Serialize(keys));

    public void Dispose()
    {
        Set("BM_REGISTRY_FILE", null);
        Set("BM_WLAN_FILE", null);
        Directory.Delete(Folder, recursive: true);
    }

    // .NET keeps its own copy of the environment on Unix; the C stand-in reads the process's.
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] private static extern int unsetenv(string name);

    private static void Set(string name, string? value)
    {
        Environment.SetEnvironmentVariable(name, value);
        _ = value is null ? unsetenv(name) : setenv(name, value, 1);
    }
}
