/*
 * Enumerations for agent events and states, config reads, edits, hooks, nudges and repairs; none
 * sets explicit values, so each enum's first member is 0 and is what default(T) yields.
 */
namespace BrineZo.Core.Agents;

public enum AgentEvent
{
    Start,
    Prompt,
    ToolStart,
    ToolEnd,
    NeedsUser,
    Answered,
    Finished,
    Interrupted,
    End,
}

public enum AgentState
{
    Idle,
    Working,
    Waiting,
    Finished,
    End,
}

public enum ConfigReadState
{
    Missing,
    Ok,
    Unparseable,
    TooLarge,
    Linked,
    OnlineOnly,
    Failed,
}

public enum EditResult
{
    Changed,
    Unchanged,
    Missing,
    Unparseable,
    Conflict,
    Failed,
    OnlineOnly,
    Linked,
    TooLarge,
}

public enum HookProblem
{
    None,
    UnsafePath,
}

public enum HookStatus
{
    NotInstalled,
    NotConnected,
    Connected,
    Stale,
    Unreadable,
}

/// <summary>
/// None is 0, so an unset NudgeSkip reads as no skip reason.
/// </summary>
public enum NudgeSkip
{
    None,
    SourceOff,
    Paused,
    Flash,
    CameraOn,
    MeterOff,
}

public enum RepairResult
{
    NothingToDo,
    Repaired,
    Gone,
    Failed,
}
