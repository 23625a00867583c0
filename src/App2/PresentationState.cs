/*
 * State and size enums for presentation; in RunState, Busy is an alias of Running (2).
 */
namespace App2;

public enum PresentationState
{
    Live = 0,
    Presenting = 1,
    Paused = 2,
    Starting = 3,
    Action = 4,
    Failed = 5,
}

public enum PresentationSize
{
    Small = 0,
    Medium = 1,
    Full = 2,
}

internal enum RunState
{
    Ready = 0,
    Loading = 1,
    Running = 2,
    On = 3,
    Held = 4,
    Off = 5,
    Busy = Running,
}
