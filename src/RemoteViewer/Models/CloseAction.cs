namespace RemoteViewer.Models
{
    /// <summary>
    /// What closing the main window does; stored as a number in settings.json.
    /// </summary>
    public enum CloseAction
    {
        MinimizeToTray,
        Exit
    }
}
