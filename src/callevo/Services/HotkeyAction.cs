namespace callevo.Services;

/// <summary>
/// Actions that can be triggered by a global hotkey
/// </summary>
public enum HotkeyAction
{
    /// <summary>
    /// Each member's int value comes from its position, so inserting a member renumbers all those
    /// after it.
    /// </summary>
    PlayPause,
    Next,
    Previous,
    Stop,
    VolumeUp,
    VolumeDown,
    Mute,
    ShowHide,
    ToggleShuffle,
    ToggleRepeat,
    ToggleHeart,
    Custom
}
