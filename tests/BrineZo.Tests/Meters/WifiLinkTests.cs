using System.Text.Json.Nodes;
using BrineZo.Meters;

namespace BrineZo.Tests.Meters;

public sealed class WifiLinkTests : IAsyncLifetime
{
    private readonly FakeMeter _meter = new();

    public Task InitializeAsync() => Task.CompletedTask;

    public Task DisposeAsync() => _meter.DisposeAsync().AsTask();

    [Theory]
    [InlineData("status", "answered 500")]
    [InlineData("slow", "in time")]
    [InlineData("not json", "wasn't JSON")]
    [InlineData("large", "too large")]
    [InlineData("large, chunked", "too large")]
    public async Task AFailedExchangeIsAMeterLinkException(string fault, string message)
    {
        _meter.StatusCode = fault == "status" ? 500 : 200;
        _meter.Delay = TimeSpan.FromSeconds(fault == "slow" ? 1 : 0);
        _meter.NotJson = fault == "not json";
        _meter.Padding = fault.StartsWith("large") ? WifiLink.MaxMessageBytes : 0;
        _meter.Chunked = fault.EndsWith("chunked");
        await using var link = new WifiLink(_meter.Address, timeout: TimeSpan.FromMilliseconds(fault == "slow" ? 300 : 3000));

        var e = await Assert.ThrowsAsync<MeterLinkException>(() => link.GetStateAsync());

        Assert.Contains(message, e.Message);
    }

    [Fact]
    public async Task ReconnectsAfterTheMeterDropsTheSocketWaitingLongerEachFailedTry()
    {
        var attempts = new List<int>();
        await using var link = new WifiLink(_meter.Address, backoff: a =>
        {
            lock (attempts)
                attempts.Add(a);
            return TimeSpan.FromMilliseconds(20);
        });
        link.Start();
        await Wait.Until(() => link.IsConnected);

        _meter.RefuseSocket = true;
        await _meter.DropSocketsAsync();
        await Wait.Until(() => { lock (attempts) return attempts.Count >= 3; });
        _meter.RefuseSocket = false;
        await Wait.Until(() => link.IsConnected);

        lock (attempts)
            Assert.Equal([0, 1, 2], attempts.Take(3));
    }

    [Fact]
    public async Task AnOversizedPushDropsTheSocket()
    {
        await using var link = new WifiLink(_meter.Address, backoff: _ => TimeSpan.FromMinutes(1));
        var down = new TaskCompletionSource();
        link.ConnectionChanged += up => { if (!up) down.TrySetResult(); };
        link.Start();
        await Wait.Until(() => link.IsConnected);

        await _meter.PushRawAsync(new string(' ', WifiLink.MaxMessageBytes + 1));

        await down.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Contains("too large", link.LastDisconnectReason);
    }

    [Theory]
    [InlineData(0, 1)]
    [InlineData(4, 16)]
    [InlineData(5, 30)]
    [InlineData(12, 30)]
    public void WaitsDoubleUpToHalfAMinute(int attempt, int seconds) =>
        Assert.Equal(TimeSpan.FromSeconds(seconds), WifiLink.DefaultBackoff(attempt));

    [Theory]
    [InlineData("""{"ps":3,"nl":{"on":true}}""", 3, true)]
    [InlineData("""{"state":{"ps":-1,"nl":{"on":false}},"info":{"ps":5}}""", -1, false)]
    [InlineData("""{"ps":4}""", 4, false)]
    [InlineData("""{"success":true}""", null, false)]
    [InlineData("""[{"ps":3}]""", null, false)]
    public void ReadsAStateBareOrAsPushed(string json, int? preset, bool nightlight)
    {
        var state = MeterState.Parse(JsonNode.Parse(json));

        Assert.Equal(preset is null ? null : new MeterState(preset.Value, nightlight), state);
    }
}
