namespace callevo.Services
{
    /// <summary>
    /// Manager for global keyboard shortcuts system-wide
    /// </summary>
    public interface IGlobalHotkeyManager : IDisposable
    {
        /// <summary>
        /// Event fired when a registered hotkey is pressed
        /// </summary>
        event EventHandler<HotkeyEventArgs>? HotkeyPressed;

        /// <summary>
        /// Initializes the hotkey manager with a window handle
        /// </summary>
        /// <param name="windowHandle">Handle to the form that will receive hotkey messages</param>
        void Initialize(IntPtr windowHandle);

        /// <summary>
        /// Registers a global hotkey binding
        /// </summary>
        /// <param name="hotkeyId">Unique identifier for the hotkey (used to trigger actions)</param>
        /// <param name="modifiers">Modifier keys (Alt, Ctrl, Shift, Win)</param>
        /// <param name="key">The key to trigger the hotkey</param>
        /// <returns>True if registration was successful</returns>
        bool RegisterHotkey(int hotkeyId, ModifierKeys modifiers, Keys key);

        /// <summary>
        /// Unregisters a hotkey binding
        /// </summary>
        /// <param name="hotkeyId">The hotkey ID to unregister</param>
        /// <returns>True if unregistration was successful</returns>
        bool UnregisterHotkey(int hotkeyId);

        /// <summary>
        /// Unregisters all currently registered hotkeys
        /// </summary>
        void UnregisterAllHotkeys();

        /// <summary>
        /// Loads default hotkey bindings for common actions
        /// </summary>
        void LoadDefaultHotkeys();

        /// <summary>
        /// Saves current hotkey configuration to settings
        /// </summary>
        void SaveHotkeys();

        /// <summary>
        /// Processes a hotkey message from Windows
        /// </summary>
        /// <param name="hotkeyId">The hotkey ID from the Windows message</param>
        /// <returns>True if the hotkey was recognized and processed</returns>
        bool ProcessHotkey(int hotkeyId);

        /// <summary>
        /// Gets all registered hotkeys and their bindings
        /// </summary>
        Dictionary<int, HotkeyBinding> GetRegisteredHotkeys();
    }
}
