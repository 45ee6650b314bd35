namespace callevo.Services;

/// <summary>
/// Modifier keys used when registering global hotkeys
/// </summary>
[Flags]
public enum ModifierKeys : uint
{
    /// <summary>
    /// These are bit flags, so Control | Shift combines to 6.
    /// </summary>
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Win = 8
}
