using System.Net;
using System.Net.Sockets;
using System.Text;
using BrineZo.Meters;

namespace BrineZo.Tests.Meters;

public sealed class WifiSetupTests
{
    /// <summary>The meter's end of its serial line, answering one Wi-Fi RPC as <paramref name="device"/> says; returns what it read.</summary>
    private static async Task<int> DeviceAsync(Stream line, string device)
    {
        var read = await line.ReadAsync(new byte[256]);
        var url = Encoding.UTF8.GetBytes("http://127.0.0.1:8080/");
        if (device == "joins")
        {
            await line.WriteAsync(ImprovClient.BuildPacket(0x01, [(byte)ImprovState.Provisioning]));
            await line.WriteAsync(ImprovClient.BuildPacket(0x04, [0x01, (byte)(url.Length + 1), (byte)url.Length, .. url]));
        }
        if (device == "fails")
            await line.WriteAsync(ImprovClient.BuildPacket(0x02, [(byte)ImprovError.UnableToConnect]));
        return read;
    }

    [Theory]
    [InlineData("joins", WifiSetupOutcome.Connected, "127.0.0.1:8080")]
    [InlineData("fails", WifiSetupOutcome.CouldNotConnect, null)]
    [InlineData("silent", WifiSetupOutcome.NoAnswer, null)]
    [InlineData("too long", WifiSetupOutcome.InvalidInput, null)]
    [InlineData("busy", WifiSetupOutcome.PortBusy, null)]
    public async Task ProvisionsTheMetersWifiOverImprov(string device, WifiSetupOutcome outcome, string? address)
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var app = new TcpClient();
        await app.ConnectAsync((IPEndPoint)listener.LocalEndpoint);
        using var meter = await listener.AcceptTcpClientAsync();
        var answered = DeviceAsync(meter.GetStream(), device);
        var setup = new WifiSetup(_ => device == "busy" ? throw new UnauthorizedAccessException() : app.GetStream(), TimeSpan.FromMilliseconds(500));

        var result = await setup.ProvisionAsync("COM7", device == "too long" ? new string('n', 33) : "Home", "secret");
        app.Close();

        Assert.Equal(new WifiSetupResult(outcome, address), result);
        // Nothing goes out for credentials the meter can't take, or on a port that can't be had.
        Assert.Equal(device is "too long" or "busy", await answered == 0);
    }

    [Fact]
    public async Task AMeterThatStopsAnsweringHasNoState()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var app = new TcpClient();
        await app.ConnectAsync((IPEndPoint)listener.LocalEndpoint);
        using var meter = await listener.AcceptTcpClientAsync();
        var improv = new ImprovClient(app.GetStream());

        var asked = improv.GetStateAsync();
        await meter.GetStream().ReadAsync(new byte[256]);
        await meter.GetStream().WriteAsync(ImprovClient.BuildPacket(0x01, [(byte)ImprovState.Provisioned]));
        Assert.Equal(ImprovState.Provisioned, await asked);

        Assert.Null(await improv.GetStateAsync());
    }
}
