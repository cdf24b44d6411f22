using BrineZo.Core.Agents;

namespace BrineZo.AgentHelper;

/// <summary>
/// bm-agent, the hook helper: <c>bm-agent hook &lt;tool&gt; --from-brinezo</c> with the hook's JSON on
/// stdin moves that session's file in the agents folder on by one event, for the App to read.
/// A hook must never break or slow its agent, so every run exits 0 and a failure only goes to the log.
/// </summary>
public static class Program
{
    /// <summary>How long a run waits for other runs on the same session (parallel tool calls) to let go of the
    /// lock: within the hooks' shortest timeouts but for the end events' one second.</summary>
    static readonly TimeSpan LockWait = TimeSpan.FromSeconds(2);

    /// <summary>A log past this starts afresh, so a fault met on every hook can't grow it for ever.</summary>
    const long MaxLogBytes = 1 << 20;

    // The App's folder even before it exists: unverified, a missing local app data folder would come
    // back empty and the files would land in whatever folder the agent runs in.
    public static int Main(string[] args) =>
        Run(args, Console.OpenStandardInput(), AgentPaths.ForUser(localAppData: Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify)).AgentsFolder, TimeProvider.System);

    /// <summary>One hook run against <paramref name="folder"/>; always 0.</summary>
    public static int Run(string[] args, Stream stdin, string folder, TimeProvider time)
    {
        try
        {
            // Only the command form the hooks are written with; anything else does nothing.
            if (args is not ["hook", var name, AgentProtocol.Marker] || AgentProtocol.CleanTool(name) is not { } tool)
                return 0;
            var input = ReadInput(stdin, out var complete);
            var hook = AgentProtocol.ReadHookInput(input, complete);
            var e = hook.HookEventName is not { } hookEvent ? null : tool switch
            {
                AgentProtocol.ClaudeTool => AgentProtocol.ClaudeEvent(hookEvent, hook.NotificationType),
                AgentProtocol.CodexTool => AgentProtocol.CodexEvent(hookEvent),
                _ => null,
            };
            // An event that moves no state leaves the file as it is.
            if (e is null)
                return 0;
            var session = AgentProtocol.CleanSession(hook.SessionId) ?? AgentProtocol.DefaultSession;
            Directory.CreateDirectory(folder);
            // Runs on one session take turns, so none reads a state another is about to replace.
            using var held = Lock(Path.Combine(folder, AgentProtocol.LockName(tool, session)));
            var path = Path.Combine(folder, AgentProtocol.FileName(tool, session));
            var previous = AgentFolder.ReadSmall(path, AgentProtocol.MaxFileBytes) is { } bytes ? AgentProtocol.Parse(bytes) : null;
            // Call ids go through the same cleaning as sessions, since the file takes only clean ids.
            var next = AgentProtocol.Next(previous, tool, session, e.Value, AgentProtocol.CleanSession(hook.ToolUseId),
                hook.Source, time.GetUtcNow(), hook.ToolName);
            // Written aside and moved over, so a reader never meets half a file.
            var temp = Path.Combine(folder, AgentProtocol.TempName(tool, session, Environment.ProcessId, Guid.NewGuid().ToString("N")));
            try
            {
                File.WriteAllBytes(temp, AgentProtocol.Serialize(next));
                File.Move(temp, path, overwrite: true);
            }
            finally
            {
                File.Delete(temp);
            }
        }
        catch (Exception ex)
        {
            Log(folder, time, ex);
        }
        return 0;
    }

    /// <summary>Stdin up to <see cref="AgentProtocol.MaxHookInputBytes"/>; complete when it ended within that.</summary>
    static ReadOnlySpan<byte> ReadInput(Stream stdin, out bool complete)
    {
        var buffer = new byte[AgentProtocol.MaxHookInputBytes];
        int at = 0, read = 1;
        while (at < buffer.Length && (read = stdin.Read(buffer, at, buffer.Length - at)) > 0)
            at += read;
        complete = read == 0;
        return buffer.AsSpan(0, at);
    }

    /// <summary>The session's lock file opened for this run alone, tried again until <see cref="LockWait"/>
    /// is up. It stays in the folder; the App removes dot-named files once they are old.</summary>
    static FileStream Lock(string path)
    {
        var until = Environment.TickCount64 + (long)LockWait.TotalMilliseconds;
        while (true)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (Environment.TickCount64 < until)
            {
                Thread.Sleep(10);
            }
        }
    }

    static void Log(string folder, TimeProvider time, Exception ex)
    {
        try
        {
            var path = Path.Combine(folder, AgentProtocol.LogFileName);
            var mode = new FileInfo(path) is { Exists: true, Length: > MaxLogBytes } ? FileMode.Create : FileMode.Append;
            using var log = new StreamWriter(new FileStream(path, mode, FileAccess.Write, FileShare.ReadWrite));
            log.WriteLine($"{time.GetUtcNow():O} {ex.GetType().Name}: {ex.Message}");
        }
        catch (Exception)
        {
            // Nowhere left to tell; the hook still succeeds.
        }
    }
}
