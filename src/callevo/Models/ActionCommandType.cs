namespace callevo.Models;

/// <summary>
/// Enumerates all available command types for button actions.
/// Each assigned action can hold any of these commands in any combination.
/// </summary>
public enum ActionCommandType
{
    /// <summary>
    /// Sends Windows Media keyboard keys (play, pause, next, etc.)
    /// </summary>
    SendKeys,

    /// <summary>
    /// Pauses command execution to allow rapid operations (e.g., Delay 100ms)
    /// </summary>
    Delay
}
