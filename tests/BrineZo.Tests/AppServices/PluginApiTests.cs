using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using BrineZo.App.Plugins;
using BrineZo.App.Services;
using BrineZo.Core;
using BrineZo.Core.Settings;
using BrineZo.Meters;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;

namespace BrineZo.Tests.AppServices;

/// <summary>Programs talking to the plugin API over loopback, with the controller the program
/// runs and an approver that answers for the user.</summary>
public sealed class PluginApiTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bm-plugins-").FullName;
    private readonly FakeTimeProvider _time = new(DateTimeOffset.UtcNow);
    private readonly Approver _approver = new();
    private readonly HttpClient _http = new();
    private AppController _controller = null!;
    private PluginService _service = null!;
    private int _port;

    public async Task InitializeAsync()
    {
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        _controller = new AppController(new SettingsStore(Path.Combine(_dir, "settings.json")), new MeterHub(new NoMeters()),
            TimeProvider.System, NullLogger<AppController>.Instance);
        await _controller.UpdateSettingsAsync(s => s with { Plugins = s.Plugins with { Enabled = true, Port = _port } });
        _service = new PluginService(_controller, new Secrets(), _approver, _time, discoveryPath: Path.Combine(_dir, "plugin-api.json"));
        _service.BodyReadDeadline = TimeSpan.FromSeconds(1);
        var n = 0;
        _service.ProgramOverride = _ => new RequestingProgram($"/apps/program-{Interlocked.Increment(ref n)}");
        await _service.ApplyAsync(_controller.Settings);
        _http.BaseAddress = new Uri($"http://127.0.0.1:{_port}/v1/");
    }

    public async Task DisposeAsync()
    {
        await _service.DisposeAsync();
        await _controller.DisposeAsync();
        _http.Dispose();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task AnApprovedProgramSetsALevelReadsStatusGetsATapShowsAnAlertAndIsRevoked()
    {
        Assert.Equal(PluginApiStatus.Listening, _service.State.Status);
        Assert.Equal(_port, (int)JsonNode.Parse(File.ReadAllText(Path.Combine(_dir, "plugin-api.json")))!["port"]!);
        _approver.Answer = true;

        var token = await ApprovedAsync("com.example.build");
        var prompt = Assert.Single(_approver.Asked);
        Assert.Equal(("com.example.build", "Build light", "/apps/program-1"), (prompt.Id, prompt.Name, prompt.ProgramPath));
        Assert.Equal("build", Assert.Single(prompt.Signals).Name);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var socket = await EventsAsync(token);
        Assert.Equal("status", (string?)(await ReceiveAsync(socket))["type"]);

        var set = await _http.PutAsJsonAsync("signals", new { level = 3, ttlSeconds = 60 });
        Assert.Equal(HttpStatusCode.OK, set.StatusCode);
        await Until(() => _controller.Snapshot.Why is { Shown: Status.OnACall, Winner: SourceId.Plugin });
        var status = (await _http.GetFromJsonAsync<JsonObject>("status"))!;
        Assert.Equal((3, "plugin", "com.example.build"), ((int)status["level"]!, (string?)status["source"], (string?)status["plugin"]));

        var touched = (MulticastDelegate)typeof(AppController).GetField("MeterTouched", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_controller)!;
        touched.DynamicInvoke("tap");
        JsonObject pushed;
        do pushed = await ReceiveAsync(socket); while ((string?)pushed["type"] == "status");
        Assert.Equal(("tap", "tap"), ((string?)pushed["type"], (string?)pushed["gesture"]));

        // With no meter to show it on, the alert is ignored, and it still uses up the interval.
        var alert = await _http.PostAsJsonAsync("alert", new { effect = "lip-pulse", color = "#FF8800" });
        Assert.Equal((HttpStatusCode.Conflict, "ignored"), (alert.StatusCode, await ErrorAsync(alert)));
        alert = await _http.PostAsJsonAsync("alert", new { effect = "lip-pulse" });
        Assert.Equal((HttpStatusCode.TooManyRequests, "rate_limited"), (alert.StatusCode, await ErrorAsync(alert)));

        await _controller.UpdateSettingsAsync(s => s with { Plugins = s.Plugins with { Approved = [] } });
        var buffer = new byte[4096];
        WebSocketReceiveResult end;
        do end = await socket.ReceiveAsync(buffer, new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
        while (end.MessageType != WebSocketMessageType.Close);
        Assert.Equal("Turned off or revoked in BrineZo", end.CloseStatusDescription);
        await Until(() => _http.GetAsync("status").Result.StatusCode == HttpStatusCode.Unauthorized);
        await Until(() => _controller.Snapshot.Why.Shown != Status.OnACall);
    }

    [Fact]
    public async Task TheEventsSocketHearsTheStatusOnlyWhenItChanges()
    {
        _approver.Answer = true;
        var token = await ApprovedAsync("com.example.quiet");
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var socket = await EventsAsync(token);
        Assert.Equal(0, (int)(await ReceiveAsync(socket))["level"]!);

        // The controller's ticks publish the same status again: nothing goes out for them.
        for (var i = 0; i < 3; i++) await _controller.TickAsync();
        await _http.PutAsJsonAsync("signals", new { level = 3, ttlSeconds = 60 });

        var next = await ReceiveAsync(socket);
        Assert.Equal(("status", 3), ((string?)next["type"], (int)next["level"]!));
    }

    [Fact]
    public async Task AnOpenEventsSocketIsToldWhyWhenExternalConnectionsTurnOff()
    {
        _approver.Answer = true;
        var token = await ApprovedAsync("com.example.stop");
        using var socket = await EventsAsync(token);
        await ReceiveAsync(socket);
        var closing = socket.ReceiveAsync(new byte[4096], new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);

        await _controller.UpdateSettingsAsync(s => s with { Plugins = s.Plugins with { Enabled = false } });
        var end = await closing;
        Assert.Equal((WebSocketMessageType.Close, "External connections turned off"), (end.MessageType, end.CloseStatusDescription));
    }

    [Fact]
    public async Task ADenialSilencesTheIdForTenMinutes()
    {
        var request = await RegisterAsync("com.example.nope");
        await Until(() => Poll(request)["state"]!.ToString() == "denied");

        var again = await _http.PostAsJsonAsync("registrations", new { id = "com.example.nope" });
        Assert.Equal((HttpStatusCode.TooManyRequests, "cooldown"), (again.StatusCode, await ErrorAsync(again)));
        _time.Advance(PluginService.DenyCooldown);
        Assert.Equal(HttpStatusCode.Accepted, (await _http.PostAsJsonAsync("registrations", new { id = "com.example.nope" })).StatusCode);
    }

    [Fact]
    public async Task WaitingRequestsRegistrationsAndUpdatesAreRateLimited()
    {
        _approver.Answer = null;   // the prompt stays open until the request is withdrawn
        var waiting = new List<string>();
        foreach (var id in new[] { "com.example.a", "com.example.b", "com.example.c" })
            waiting.Add(await RegisterAsync(id));
        Assert.Equal("too_many_pending", await ErrorAsync(await _http.PostAsJsonAsync("registrations", new { id = "com.example.d" })));
        Assert.Equal("already_pending", await ErrorAsync(await _http.PostAsJsonAsync("registrations", new { id = "com.example.a" })));
        foreach (var request in waiting) Assert.Equal(HttpStatusCode.OK, (await _http.DeleteAsync($"registrations/{request}")).StatusCode);
        for (var i = 0; i < 7; i++) await _http.DeleteAsync($"registrations/{await RegisterAsync($"com.example.e{i}")}");
        Assert.Equal("rate_limited", await ErrorAsync(await _http.PostAsJsonAsync("registrations", new { id = "com.example.f" })));

        _time.Advance(TimeSpan.FromMinutes(1));
        _approver.Answer = true;
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await ApprovedAsync("com.example.f"));
        var codes = new List<HttpStatusCode>();
        for (var i = 0; i < 11; i++) codes.Add((await _http.DeleteAsync("signals")).StatusCode);
        Assert.Equal([.. Enumerable.Repeat(HttpStatusCode.OK, 10), HttpStatusCode.TooManyRequests], codes);
    }

    [Theory]
    [InlineData("""{"id":"Not Valid"}""", "bad_id")]
    [InlineData("""{"id":"com.example.x","wants":["everything"]}""", "bad_want")]
    [InlineData("""{"id":"com.example.x","signals":[{"name":"level-3"}]}""", "bad_signal")]
    [InlineData("""{"id":"com.example.x","signals":[{"name":"a","suggest":9}]}""", "bad_level")]
    [InlineData("""[1,2]""", "bad_json")]
    public async Task ABadRegistrationIsRefused(string body, string error)
    {
        var answer = await _http.PostAsync("registrations", new StringContent(body, Encoding.UTF8, "application/json"));
        Assert.Equal((HttpStatusCode.BadRequest, error), (answer.StatusCode, await ErrorAsync(answer)));
    }

    [Fact]
    public async Task ARequestWithoutATokenOrWithASlowBodyIsRefused()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.GetAsync("status")).StatusCode);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, _port);
        var stream = client.GetStream();
        await stream.WriteAsync("POST /v1/registrations HTTP/1.1\r\nContent-Length: 10\r\n\r\n{"u8.ToArray());
        var answer = await new StreamReader(stream).ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.StartsWith("HTTP/1.1 408", answer);
    }

    private async Task<string> RegisterAsync(string id)
    {
        var answer = await _http.PostAsJsonAsync("registrations",
            new { id, name = "Build light", wants = new[] { "signals", "status", "taps", "effects" }, signals = new[] { new { name = "build", label = "Building", suggest = 2 } } });
        Assert.Equal(HttpStatusCode.Accepted, answer.StatusCode);
        return (string)(await answer.Content.ReadFromJsonAsync<JsonObject>())!["requestId"]!;
    }

    private async Task<string> ApprovedAsync(string id)
    {
        var request = await RegisterAsync(id);
        JsonObject poll = null!;
        await Until(() => (poll = Poll(request))["state"]!.ToString() == "approved");
        Assert.Equal(HttpStatusCode.NotFound, _http.GetAsync($"registrations/{request}").Result.StatusCode);
        return (string)poll["token"]!;
    }

    private JsonObject Poll(string request) => _http.GetFromJsonAsync<JsonObject>($"registrations/{request}").Result!;

    private static async Task<string?> ErrorAsync(HttpResponseMessage answer) =>
        (string?)(await answer.Content.ReadFromJsonAsync<JsonObject>())!["error"];

    /// <summary>The program's /v1/events WebSocket, opened with its token.</summary>
    private async Task<ClientWebSocket> EventsAsync(string token)
    {
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{_port}/v1/events"), CancellationToken.None);
        return socket;
    }

    private static async Task<JsonObject> ReceiveAsync(ClientWebSocket socket)
    {
        var buffer = new byte[4096];
        var read = await socket.ReceiveAsync(buffer, new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
        return JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, read.Count))!.AsObject();
    }

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 100; i++, await Task.Delay(50))
            if (done()) return;
        Assert.Fail("Not within 5 seconds.");
    }

    /// <summary>Answers the prompt for the user: yes, no, or not until the request is withdrawn.</summary>
    private sealed class Approver : IPluginApprover
    {
        public bool? Answer { get; set; } = false;
        public List<PluginPrompt> Asked { get; } = [];

        public async Task<bool> AskAsync(PluginPrompt prompt, CancellationToken ct)
        {
            Asked.Add(prompt);
            if (Answer is { } answer) return answer;
            await Task.Delay(Timeout.Infinite, ct);
            return false;
        }
    }

    private sealed class Secrets : ISecretStore
    {
        private readonly Dictionary<SecretKind, byte[]> _kept = [];
        public byte[]? Read(SecretKind kind) => _kept.GetValueOrDefault(kind);
        public void Write(SecretKind kind, byte[] value) => _kept[kind] = value;
        public void Delete(SecretKind kind) => _kept.Remove(kind);
    }

    private sealed class NoMeters : IMeterLocator
    {
        public IReadOnlyList<string> UsbPorts() => [];
        public Task<DiscoveredMeter?> ProbeUsbAsync(string port, CancellationToken ct) => Task.FromResult<DiscoveredMeter?>(null);
        public Task<DiscoveredMeter?> ProbeWifiAsync(string ip, CancellationToken ct) => Task.FromResult<DiscoveredMeter?>(null);
        public Task<IReadOnlyList<DiscoveredMeter>> BrowseWifiAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<DiscoveredMeter>>([]);
        public IMeterLink CreateLink(DiscoveredMeter meter) => throw new InvalidOperationException("No meters here.");
    }
}
