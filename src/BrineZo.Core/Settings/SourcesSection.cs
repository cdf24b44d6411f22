using System.Text.Json;
using System.Text.Json.Serialization;
using BrineZo.Core.Wled;

namespace BrineZo.Core.Settings;

/// <summary>Sources settings. Camera / microphone / Teams (local) /
/// Microsoft Graph / Slack / calendar held-call link / agents.</summary>
public sealed record SourcesSection
{
    public CameraSection Camera { get; init; } = new();
    public MicrophoneSection Microphone { get; init; } = new();
    public Toggle TeamsLocal { get; init; } = new();
    public MicrosoftSection Microsoft { get; init; } = new();
    public Toggle Slack { get; init; } = new();
    public CalendarLinkSection CalendarLink { get; init; } = new();
    public AgentsSection Agents { get; init; } = new();
}

/// <summary>Agents. Per-tool settings, the nudge, the agent color,
/// and how stacked agents are shown.</summary>
public sealed record AgentsSection
{
    public const string DefaultColor = "#8A2BE2";

    public bool Enabled { get; init; }
    public AgentToolsSection Tools { get; init; } = new();
    public bool WaitingOnFinish { get; init; }
    [JsonConverter(typeof(SettingsJson.LenientAgentNudge))] public AgentNudge Nudge { get; init; } = AgentNudge.Repeat;
    [JsonConverter(typeof(SettingsJson.LenientColor))] public string? Color { get; init; } = DefaultColor;
    /// <summary>The color the agent layer actually sends (validated, falling back to the default).</summary>
    [JsonIgnore] public Rgb AiColor => Rgb.Hex(Validation.NormalizeColor(Color) ?? DefaultColor);
    /// <summary>
    /// No initializer, so Stack starts at the enum's zero value.
    /// </summary>
    [JsonConverter(typeof(SettingsJson.LenientAgentStack))] public AgentStack Stack { get; init; }
}

/// <summary>Per-agent-tool settings. Claude and Codex each carry their own configuration.</summary>
public sealed record AgentToolsSection
{
    /// <summary>
    /// Defaults differ per tool: Claude starts on Files and Codex Off, and a file lacking the
    /// Claude or Codex object keeps these.
    /// </summary>
    public AgentToolSection Claude { get; init; } = new() { Mode = AgentConnection.Files };
    public AgentToolSection Codex { get; init; } = new() { Mode = AgentConnection.Off };
}

/// <summary>Per-tool configuration: the preferred connection route.</summary>
public sealed record AgentToolSection
{
    [JsonConverter(typeof(SettingsJson.LenientAgentConnection))] public AgentConnection Mode { get; init; }
}

/// <summary>A feature on/off switch.</summary>
public sealed record Toggle
{
    /// <summary>
    /// Defaults to on, so TeamsLocal and Slack start enabled when absent from the file.
    /// </summary>
    public bool Enabled { get; init; } = true;
}

/// <summary>Camera source settings.</summary>
public sealed record CameraSection
{
    public bool Enabled { get; init; } = true;
    public bool FlashTimer { get; init; } = true;
    /// <summary>Options: 10 s (default), 30 s, 1 min, 5 min.</summary>
    public int FlashSeconds { get; init; } = 10;
    [JsonConverter(typeof(SettingsJson.LenientAfterFlash))] public Status AfterFlash { get; init; } = Status.InAMeeting;
    /// <summary>
    /// Offered FlashSeconds values in seconds: 60 is 1 min, 300 is 5 min.
    /// </summary>
    public static IReadOnlyList<int> FlashSecondsChoices { get; } = [10, 30, 60, 300];
}
