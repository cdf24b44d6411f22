using System.Diagnostics;
using System.Text;

namespace BrineZo.App.Plugins;

/// <summary>
/// Runs commands as child processes with no window. The run ends when the process exits, not when
/// its output closes: a recipe's install starts a long-lived process that inherits the output
/// pipe, so waiting for the end of output would wait for that process too.
/// </summary>
public sealed class ProcessCommandRunner : ICommandRunner
{
    /// <summary>How long output still arriving after the exit is waited for.</summary>
    private static readonly TimeSpan OutputGrace = TimeSpan.FromMilliseconds(500);

    public async Task<CommandResult> RunAsync(string fileName, IReadOnlyList<string> args, string? workingDirectory,
        TimeSpan timeout, bool killTree = true, CancellationToken ct = default)
    {
        var start = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
            WorkingDirectory = workingDirectory ?? "",
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);

        using var process = Process.Start(start) ?? throw new InvalidOperationException("The process didn't start.");
        var output = new StringBuilder();
        // Read by hand rather than with BeginOutputReadLine, because WaitForExitAsync would then
        // also wait for the end of output.
        var reading = ReadAsync(process.StandardOutput, output);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(deadline.Token);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(killTree); } catch (InvalidOperationException) { }
            ct.ThrowIfCancellationRequested();
            return new CommandResult(-1, Text(output), TimedOut: true);
        }
        await Task.WhenAny(reading, Task.Delay(OutputGrace, CancellationToken.None));
        return new CommandResult(process.ExitCode, Text(output));
    }

    public void Launch(string fileName, IReadOnlyList<string> args)
    {
        var start = new ProcessStartInfo(fileName) { UseShellExecute = false };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        Process.Start(start)?.Dispose();
    }

    private static async Task ReadAsync(StreamReader reader, StringBuilder output)
    {
        var buffer = new char[4096];
        try
        {
            int read;
            while ((read = await reader.ReadAsync(buffer)) > 0)
                lock (output) output.Append(buffer, 0, read);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    private static string Text(StringBuilder output)
    {
        lock (output) return output.ToString();
    }
}
