using System.Windows.Forms;
using callevo.Services;

namespace RemoteViewer
{
    /// <summary>
    /// Represents a hotkey configuration with key combination and action
    /// </summary>
    public class HotkeyConfiguration
    {
        /// <summary>
        /// Display name for this hotkey configuration
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// Description of what this hotkey does
        /// </summary>
        public string Description { get; set; } = "";

        /// <summary>
        /// The main key for this hotkey
        /// </summary>
        public Keys Key { get; set; }

        /// <summary>
        /// Whether Ctrl modifier is required
        /// </summary>
        public bool Control { get; set; }

        /// <summary>
        /// Whether Alt modifier is required
        /// </summary>
        public bool Alt { get; set; }

        /// <summary>
        /// Whether Shift modifier is required
        /// </summary>
        public bool Shift { get; set; }

        /// <summary>
        /// Whether Windows modifier is required (separate from Keys.LWin/RWin for clarity)
        /// </summary>
        public bool Win { get; set; }

        /// <summary>
        /// The global hotkey action associated with this configuration
        /// </summary>
        public HotkeyAction Action { get; set; }

        /// <summary>
        /// Whether this hotkey is currently enabled
        /// </summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Gets the modifier keys as a ModifierKeys enum value
        /// </summary>
        /// <returns>Combined modifier keys</returns>
        public ModifierKeys GetModifiers()
        {
            // Built from the four bool flags only; Key is not folded in, and Win comes from its
            // own flag rather than Keys.LWin or Keys.RWin.
            var modifiers = ModifierKeys.None;
            
            if (Control) modifiers |= ModifierKeys.Control;
            if (Alt) modifiers |= ModifierKeys.Alt;
            if (Shift) modifiers |= ModifierKeys.Shift;
            if (Win) modifiers |= ModifierKeys.Win;
            
            return modifiers;
        }

        /// <summary>
        /// Gets a display string for this hotkey configuration
        /// </summary>
        /// <returns>Human-readable hotkey string (e.g., "Ctrl+Alt+Space")</returns>
        public string GetDisplayString()
        {
            // Order is fixed as Win, Ctrl, Alt, Shift whatever was set first: Control and Shift
            // with Key Space give "Ctrl+Shift+Space".
            var parts = new System.Collections.Generic.List<string>();
            
            if (Win) parts.Add("Win");
            if (Control) parts.Add("Ctrl");
            if (Alt) parts.Add("Alt");
            if (Shift) parts.Add("Shift");
            // Key is always appended using its enum name, so Keys.D1 shows as "D1", and no
            // modifiers with Keys.None shows "None".
            parts.Add(Key.ToString());
            
            return string.Join("+", parts);
        }
    }
}
