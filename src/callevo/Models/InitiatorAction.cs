namespace callevo.Models
{
    /// <summary>
    /// A named action script (e.g. "sndKeys(CTRL ALT A)") sent to the player, optionally bound to a
    /// global hotkey such as "CTRL ALT A".
    /// </summary>
    public class InitiatorAction
    {
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public string? Hotkey { get; set; }
        public string? ActionScript { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsGlobal { get; set; }
    }
}
