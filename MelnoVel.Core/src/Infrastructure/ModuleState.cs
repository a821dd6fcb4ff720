/*
 * Lifecycle states for modules and log severities ordered from Debug to Error.
 */
namespace MelnoVel.Core.Infrastructure;

/// <summary>États d'un module.</summary>
public enum ModuleState
{
    NotStarted,
    Starting,
    Ready,
    Degraded,
    Failed,
    Stopped,
}

public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
}
