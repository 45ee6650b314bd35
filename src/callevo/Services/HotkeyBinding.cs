namespace callevo.Services;

/// <summary>
/// A global hotkey registered with the system and the action it triggers.
/// </summary>
public class HotkeyBinding
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public ModifierKeys Modifiers { get; set; }
    public Keys Key { get; set; }
    public HotkeyAction Action { get; set; }
    public bool IsEnabled { get; set; } = true;

    /// <summary>The initiator-action script for custom bindings.</summary>
    public string? CustomData { get; set; }
}

public class HotkeyEventArgs : EventArgs
{
    public int HotkeyId { get; set; }
    public HotkeyBinding Binding { get; set; } = new();
}
