/*
 * Settings enumerations; members marked with JsonStringEnumMemberName use lowercase JSON names
 * such as "off" or "beta" when serialized as strings, while the other enums keep their member
 * names.
 */
using System.Text.Json.Serialization;

namespace BrineZo.Core.Settings;

public enum AgentConnection
{
    [JsonStringEnumMemberName("off")]
    Off,
    [JsonStringEnumMemberName("files")]
    Files,
    [JsonStringEnumMemberName("hooks")]
    Hooks,
}

public enum AgentNudge
{
    [JsonStringEnumMemberName("off")]
    Off,
    [JsonStringEnumMemberName("once")]
    Once,
    [JsonStringEnumMemberName("repeat")]
    Repeat,
}

public enum AgentStack
{
    [JsonStringEnumMemberName("off")]
    Off,
    [JsonStringEnumMemberName("lip")]
    Lip,
}

public enum FacesMode
{
    Mirror,
    Different,
}

/// <summary>
/// Numbered from 0 with Dim first, so Off is 1, Dim20 is 2 and Dim50 is 3.
/// </summary>
public enum NightAction
{
    Dim,
    Off,
    Dim20,
    Dim50,
}

public enum SettingsLoadOutcome
{
    Defaults,
    Loaded,
    Recovered,
}

public enum UpdateChannel
{
    [JsonStringEnumMemberName("stable")]
    Stable,
    [JsonStringEnumMemberName("beta")]
    Beta,
}
