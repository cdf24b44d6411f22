/*
 * Builds recipe CLI command lines, runs them through local Python candidates until one answers,
 * and turns the JSON it prints into recipe states. ListAsync and RunAsync both go through
 * RunCliAsync. RunCliAsync puts the remembered interpreter first, sorts each exit code into skip,
 * too-old or answer, and stores the answering interpreter in _chosen for the next call. Recipe
 * names are checked against Bundled before they become arguments, settings paths or parsed
 * entries. SettingsFile finds a per-recipe JSON file under the local app data folder, and
 * OpenSettings opens it in Notepad through the same runner.
 */
using System.Text.Json;

namespace BrineZo.App.Plugins;

// Runs the recipe CLI through a local Python and reads its JSON strictly. Each
// candidate interpreter is started with -E and a bootstrap that exits 97 when the
// brinezo package cannot be imported. A candidate that exits 97 or 103 is skipped;
// one that exits 2 is remembered as "too old" and reported only if nothing else answers.
public sealed class RecipeTools
{
    /// <summary>
    /// Matches the sys.exit(97) inside Bootstrap, so RunCliAsync can tell "package missing" apart
    /// from a CLI failure.
    /// </summary>
    public const int NoPackageExitCode = 97;
    public const int NoRuntimeExitCode = 103;

    /// <summary>
    /// Words appended after the -c script land in sys.argv[1:], so main receives exactly the list
    /// from Arguments or ListArguments, and its return value becomes the exit code that RunCliAsync
    /// sorts.
    /// </summary>
    public const string Bootstrap =
        "import sys; sys.path[:] = [p for p in sys.path if p not in ('', '.')]; " +
        "import importlib.util; sys.exit(97) if importlib.util.find_spec('brinezo') is None else None; " +
        "from brinezo.cli import main; sys.exit(main(sys.argv[1:]))";

    private readonly ICommandRunner _runner;
    private readonly Func<IReadOnlyList<PythonCommand>> _pythons;
    private readonly string _localAppData;

    public RecipeTools(ICommandRunner runner, Func<IReadOnlyList<PythonCommand>> pythons, string? localAppData = null)
    {
        _runner = runner;
        _pythons = pythons;
        // This folder is the working directory of every CLI run and the root of RecipesFolder.
        _localAppData = localAppData
            ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    /// <summary>
    /// The lambda is invoked on every RunCliAsync call, so the candidate list is rebuilt for each
    /// run rather than cached.
    /// </summary>
    public static RecipeTools ForThisPc() => new(new ProcessCommandRunner(), () => PythonLocator.Candidates());

    /// <summary>
    /// Null until some candidate answers, and set back to null after a run in which none answers.
    /// </summary>
    public string? ChosenPython => _chosen;

    // Returns null when the name is not one of the bundled recipes.
    public static RecipeInfo? Find(string name) => Bundled.FirstOrDefault(r => r.Name == name);

    public string RecipesFolder => Path.Combine(_localAppData, "brinezo-plugins", "recipes");

    // The last Python that answered; it is tried first next time. Kept in memory only.
    private volatile string? _chosen;

    /// <summary>
    /// Rejects names outside Bundled before mapping; for example (StartAtSignIn, "focus_timer")
    /// yields ["autostart", "focus_timer", "on"], and Remove maps to the CLI word "uninstall".
    /// </summary>
    public static IReadOnlyList<string> Arguments(RecipeAction action, string recipe)
    {
        if (Find(recipe) is null)
        {
            throw new ArgumentException("Not a bundled recipe.", nameof(recipe));
        }
        return action switch
        {
            RecipeAction.Install => ["install", recipe],
            RecipeAction.Stop => ["stop", recipe],
            RecipeAction.Remove => ["uninstall", recipe],
            RecipeAction.StartAtSignIn => ["autostart", recipe, "on"],
            RecipeAction.DontStartAtSignIn => ["autostart", recipe, "off"],
            _ => throw new ArgumentOutOfRangeException(nameof(action)),
        };
    }

    public async Task<RecipeList> ListAsync(CancellationToken ct = default)
    {
        var (status, result) = await RunCliAsync(ListArguments, ListTimeout, true, ct);
        if (status != RecipeToolsStatus.Ready)
        {
            return new RecipeList(status, Array.Empty<RecipeState>());
        }
        // Result is non-null here because RunCliAsync pairs Ready only with the result of the run
        // that answered.
        var recipes = Parse(result!.Output);
        // Exit code 0 with output that is not the expected JSON shape is still reported as Failed.
        return recipes is not null
            ? new RecipeList(RecipeToolsStatus.Ready, recipes)
            : new RecipeList(RecipeToolsStatus.Failed, Array.Empty<RecipeState>());
    }

    public async Task<RecipeToolsStatus> RunAsync(RecipeAction action, string recipe, CancellationToken ct = default)
    {
        var arguments = Arguments(action, recipe);
        var timeout = action switch
        {
            RecipeAction.Install => InstallTimeout,
            RecipeAction.Stop => StopTimeout,
            _ => OtherTimeout,
        };
        // Install is the only action run with killTree false. Callers see only the status, which
        // is one of Ready, Failed, NeedsUpdate or NeedsTools.
        return (await RunCliAsync(arguments, timeout, action != RecipeAction.Install, ct)).Status;
    }

    public string? SettingsFile(string recipe)
    {
        if (Find(recipe) is null)
        {
            return null;
        }
        var folder = Path.GetFullPath(RecipesFolder);
        var file = Path.GetFullPath(Path.Combine(folder, recipe + ".json"));
        // The appended separator stops a sibling such as "recipes2\x.json" from passing a plain
        // prefix match. Both paths are full paths, so a name containing ".." is caught here as
        // well.
        if (!file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        try
        {
            // A missing file, or a file or recipes folder that is a reparse point such as a
            // symlink or junction, yields null rather than a path.
            if (!File.Exists(file)
                || File.GetAttributes(file).HasFlag(FileAttributes.ReparsePoint)
                || File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint))
            {
                return null;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Errors while reading attributes are treated as "no settings file" rather than passed
            // on to the caller.
            return null;
        }
        return file;
    }

    public bool OpenSettings(string recipe)
    {
        var file = SettingsFile(recipe);
        if (file is null)
        {
            // Returns false without launching anything when SettingsFile found no usable file.
            return false;
        }
        _runner.Launch(Path.Combine(Environment.SystemDirectory, "notepad.exe"), [file]);
        // With None's NoRunner, Launch does nothing, yet true is still returned for an existing
        // file.
        return true;
    }

    private async Task<(RecipeToolsStatus Status, CommandResult? Result)> RunCliAsync(
        IReadOnlyList<string> cli, TimeSpan timeout, bool killTree, CancellationToken ct)
    {
        var candidates = _pythons();
        var chosen = _chosen;
        // Example: candidates [A, B, C] with B chosen gives [B, A, C]. If the remembered name is
        // not in the list, the original order is kept.
        var ordered = candidates.Where(p => p.FileName == chosen)
            .Concat(candidates.Where(p => p.FileName != chosen))
            .ToList();
        // Holds the first exit-2 result only; later exit-2 candidates do not replace it.
        CommandResult? tooOld = null;
        foreach (var python in ordered)
        {
            var arguments = new List<string>();
            arguments.AddRange(python.Prefix);
            // -E makes Python ignore PYTHON* environment variables. Together with the bootstrap
            // dropping '' and '.' from sys.path, this keeps brinezo from being imported out of
            // the working directory.
            arguments.Add("-E");
            arguments.Add("-c");
            arguments.Add(Bootstrap);
            arguments.AddRange(cli);
            CommandResult result;
            try
            {
                result = await _runner.RunAsync(python.FileName, arguments, _localAppData, timeout, killTree, ct);
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception
                or IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                // A candidate that cannot be started is skipped like a missing package.
                continue;
            }
            // A run that timed out is never skipped, whatever its exit code, so it ends the search
            // as Failed.
            if (!result.TimedOut && result.ExitCode is NoPackageExitCode or NoRuntimeExitCode)
            {
                continue;
            }
            if (!result.TimedOut && result.ExitCode == 2)
            {
                tooOld ??= result;
                continue;
            }
            // Any outcome that is not a skip, including a timeout or a nonzero code, ends the
            // search and makes this interpreter the first one tried next time.
            _chosen = python.FileName;
            var status = result is { TimedOut: false, ExitCode: 0 }
                ? RecipeToolsStatus.Ready
                : RecipeToolsStatus.Failed;
            return (status, result);
        }
        _chosen = null;
        return tooOld is not null
            ? (RecipeToolsStatus.NeedsUpdate, tooOld)
            : (RecipeToolsStatus.NeedsTools, null);
    }

    /// <summary>
    /// Returns null for invalid JSON, nesting deeper than 8, or a root without a "recipes" array.
    /// Entries that are not objects, lack a string name, name an unbundled recipe or repeat a name
    /// are dropped. Example: {"recipes":[{"name":"vibe_meter","state":"paused","running":true}]}
    /// gives vibe_meter with running true, installed false and state "unknown".
    /// </summary>
    internal static IReadOnlyList<RecipeState>? Parse(string output)
    {
        try
        {
            // Trim removes surrounding whitespace, such as a trailing newline from print.
            using var document = JsonDocument.Parse(output.Trim(), new JsonDocumentOptions { MaxDepth = 8 });
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("recipes", out var recipes)
                || recipes.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            var states = new List<RecipeState>();
            foreach (var item in recipes.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var name = Text(item, "name");
                if (name is null || Find(name) is null || states.Any(r => r.Name == name))
                {
                    continue;
                }
                var state = Text(item, "state");
                states.Add(new RecipeState(
                    name,
                    Flag(item, "installed"),
                    Flag(item, "running"),
                    state is not null && RunStates.Contains(state) ? state : "unknown",
                    Flag(item, "startsAtSignIn"),
                    Flag(item, "signInSkipped")));
            }
            return states;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement item, string key) =>
        item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only the JSON literal true counts; "true" as a string, or 1, reads as false.
    /// </summary>
    private static bool Flag(JsonElement item, string key) =>
        item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Name, the first value, is what Find matches, using ordinal, case-sensitive string equality.
    /// </summary>
    public static IReadOnlyList<RecipeInfo> Bundled { get; } =
    [
        new RecipeInfo("focus_timer", "Focus timer", "com.thebrinezo.focus", false),
        new RecipeInfo("stream_status", "Stream status", "com.thebrinezo.stream", false),
        new RecipeInfo("game_state", "Game state receiver", "com.thebrinezo.gamestate", false),
        new RecipeInfo("vibe_meter", "Vibe meter", "com.thebrinezo.vibe", true),
    ];

    public static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan InstallTimeout = TimeSpan.FromSeconds(40);
    public static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(25);
    public static readonly TimeSpan OtherTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// An empty candidate list makes RunCliAsync return NeedsTools without ever calling
    /// NoRunner.RunAsync.
    /// </summary>
    public static RecipeTools None { get; } =
        new(new NoRunner(), () => Array.Empty<PythonCommand>(), Path.GetTempPath());

    public static IReadOnlyList<string> ListArguments { get; } = ["recipes", "--json"];

    /// <summary>
    /// Ordinal comparison, so a state such as "Running" is not listed and becomes "unknown".
    /// </summary>
    public static IReadOnlySet<string> RunStates { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "not_running", "starting", "waiting_for_app", "waiting_for_allow", "running", "switched_off", "stopped",
    };

    private sealed class NoRunner : ICommandRunner
    {
        public Task<CommandResult> RunAsync(string fileName, IReadOnlyList<string> arguments, string? workingDirectory,
            TimeSpan timeout, bool killTree = true, CancellationToken ct = default) =>
            throw new InvalidOperationException("No tools.");

        public void Launch(string fileName, IReadOnlyList<string> arguments)
        {
        }
    }
}
