// Stand-ins for the devices and services BrineZo talks to, none of which this machine has: each
// runs on 127.0.0.1 at the port its command line gives, `StandIns <kind> <port> [options]`.
// The README's start runs them; tests may start them in-process.
namespace StandIns;

public static class Program
{
    /// <summary>Each kind of stand-in, by the name its command line uses.</summary>
    private static readonly Dictionary<string, Func<int, string[], CancellationToken, Task>> Kinds = new()
    {
        ["teams"] = Teams.TeamsStandIn.RunAsync,
        ["slack"] = Slack.SlackStandIn.RunAsync,
        ["google"] = Google.GoogleStandIn.RunAsync,
        ["graph"] = Graph.GraphStandIn.RunAsync,
        ["ics"] = Ics.IcsStandIn.RunAsync,
        ["report"] = Report.ReportStandIn.RunAsync,
        ["meter"] = Meter.MeterStandIn.RunAsync,
    };

    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 2 || !Kinds.TryGetValue(args[0], out var run) || !int.TryParse(args[1], out var port))
        {
            Console.Error.WriteLine($"usage: StandIns <{string.Join('|', Kinds.Keys)}> <port> [options]");
            return 2;
        }
        // Not disposed: ProcessExit still cancels it after Main has returned.
        var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();
        await run(port, args[2..], stop.Token);
        return 0;
    }
}
