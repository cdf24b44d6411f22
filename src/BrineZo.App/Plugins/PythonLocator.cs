namespace BrineZo.App.Plugins;

/// <summary>
/// The Pythons this PC can run for the recipes, best first. On Windows: the <c>py -3</c> launcher,
/// then each python.exe on PATH and in the usual install folders (not the Store's placeholder in
/// WindowsApps, which opens the Store instead of running); elsewhere python3 on PATH.
/// </summary>
public static class PythonLocator
{
    public static IReadOnlyList<PythonCommand> Candidates()
    {
        var found = new List<PythonCommand>();
        void Add(string path, IReadOnlyList<string> prefix)
        {
            if (File.Exists(path) && found.All(c => !string.Equals(c.FileName, path, StringComparison.OrdinalIgnoreCase)))
                found.Add(new PythonCommand(path, prefix));
        }

        var path = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(Path.IsPathFullyQualified).ToList();
        if (!OperatingSystem.IsWindows())
        {
            foreach (var folder in path) Add(Path.Combine(folder, "python3"), []);
            return found;
        }

        Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "py.exe"), ["-3"]);
        foreach (var folder in path) Add(Path.Combine(folder, "py.exe"), ["-3"]);
        foreach (var folder in path.Where(f => !f.Contains(@"\Microsoft\WindowsApps", StringComparison.OrdinalIgnoreCase)))
            Add(Path.Combine(folder, "python.exe"), []);
        string[] roots =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Python"),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        ];
        foreach (var root in roots.Where(Directory.Exists))
            foreach (var folder in Directory.GetDirectories(root, "Python3*").OrderDescending(StringComparer.OrdinalIgnoreCase))
                Add(Path.Combine(folder, "python.exe"), []);
        return found;
    }
}
