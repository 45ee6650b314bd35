namespace RemoteViewer
{
    /// <summary>
    /// Repeat modes in the order EnhancedMainViewModel cycles them; Off is the reset value.
    /// </summary>
    public enum RepeatMode
    {
        Off,
        All,
        One
    }
}
