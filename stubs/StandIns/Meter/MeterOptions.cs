// Part of the stand-in meter (MeterStandIn.cs): what its command line sets.
namespace StandIns.Meter;

/// <summary>Who the stand-in meter is and where it can be reached.</summary>
/// <param name="Port">Its Wi-Fi side's HTTP and WebSocket port on 127.0.0.1; 0 takes a free one.</param>
/// <param name="Name">Its name; the program takes only names starting "BrineZo" for meters.</param>
/// <param name="Mac">Twelve hex digits.</param>
/// <param name="Leds">21 (the desk edition) or 42 (the doorway edition).</param>
/// <param name="Com">The serial port name its USB line appears as, e.g. COM7; null for none.</param>
/// <param name="Ssid">The one network it can reach; null reaches any.</param>
/// <param name="Password">That network's password; null takes any.</param>
/// <param name="OnWifi">Whether it starts on Wi-Fi; otherwise its Wi-Fi side comes up when Improv provisions it.</param>
/// <param name="Announce">Whether it announces itself over mDNS while on Wi-Fi.</param>
/// <param name="PresetsFile">Where it keeps its saved presets, as the firmware keeps presets.json, so a later
/// start has them; null keeps them in memory only.</param>
public sealed record MeterOptions(int Port, string Name, string Mac, int Leds = 21, string? Com = null,
    string? Ssid = null, string? Password = null, bool OnWifi = true, bool Announce = true, string? PresetsFile = null)
{
    public const string Usage =
        "meter <port> [--name \"BrineZo …\"] [--mac aabbccddeeff] [--edition 21|42] [--com COMn] " +
        "[--ssid NETWORK] [--password TEXT] [--no-wifi] [--no-mdns] [--presets FILE]";

    /// <summary>Reads <c>--name</c>, <c>--mac</c>, <c>--edition</c>, <c>--com</c>, <c>--ssid</c>,
    /// <c>--password</c>, <c>--no-wifi</c>, <c>--no-mdns</c> and <c>--presets</c>; the name and MAC default from the
    /// edition and the port.</summary>
    public static MeterOptions Parse(int port, string[] args)
    {
        var given = new Dictionary<string, string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] is "--no-wifi" or "--no-mdns")
                given[args[i]] = "";
            else if (args[i].StartsWith("--") && i + 1 < args.Length)
                given[args[i]] = args[++i];
            else
                throw new ArgumentException($"unknown option {args[i]}; usage: {Usage}");
        }
        var leds = given.TryGetValue("--edition", out var edition) ? int.Parse(edition) : 21;
        if (leds is not (21 or 42))
            throw new ArgumentException("--edition is 21 or 42 (LEDs)");
        var mac = given.GetValueOrDefault("--mac", $"02b20e00{port:x4}").Replace(":", "").ToLowerInvariant();
        return new MeterOptions(port, given.GetValueOrDefault("--name", leds == 21 ? "BrineZo Desk" : "BrineZo Doorway"),
            mac, leds, given.GetValueOrDefault("--com"), given.GetValueOrDefault("--ssid"),
            given.GetValueOrDefault("--password"), !given.ContainsKey("--no-wifi"), !given.ContainsKey("--no-mdns"),
            given.GetValueOrDefault("--presets"));
    }
}
