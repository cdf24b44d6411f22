/*
 * Source health and kind enumerations, numbered from 0, so Off and Camera are the defaults.
 */
namespace BrineZo.Core.Sources;

public enum SourceHealth
{
    Off,
    Ok,
    Waiting,
    NotSetUp,
    NeedsSignIn,
    Blocked,
    Error,
}

public enum SourceKind
{
    Camera,
    Microphone,
    TeamsApp,
    Microsoft365,
    Slack,
    CalendarLink,
    Google,
    Plugins,
    Agents,
}
