/*
 * Core enumerations for combine, engine and hold modes, label packs, secret kinds, source ids and
 * statuses, all numbered implicitly.
 */
namespace BrineZo.Core;

public enum CombineMode
{
    HighestWins,
    Ranked,
}

public enum EngineMode
{
    Automatic,
    Manual,
    CameraOverManual,
    Paused,
}

public enum HoldMode
{
    UntilNextChange,
    ForDuration,
    UntilCleared,
}

public enum LabelPack
{
    Meeting,
    Gamer,
}

public enum SecretKind
{
    TeamsPairingToken,
    MicrosoftTokenCache,
    SlackTokens,
    CalendarLinkUrl,
    GoogleTokens,
    PluginTokenHashes,
}

public enum SourceId
{
    Webcam,
    Microphone,
    TeamsLocal,
    TeamsPresence,
    Calendar,
    Slack,
    Plugin,
    TeamsLog,
    Agents,
}

public enum Status
{
    /// <summary>
    /// Off is -1, which makes Free 0 and the default(Status) value, with each following member one
    /// higher up to Camera at 7.
    /// </summary>
    Off = -1,
    Free,
    Away,
    Focus,
    OnACall,
    InAMeeting,
    Presenting,
    DoNotDisturb,
    Camera,
}
