namespace RemoteViewer.Networking
{
    /// <summary>
    /// States of the socket connection; Disconnected (0) is the initial state.
    /// </summary>
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Authenticating,
        Connected,
        Reconnecting,
        Error
    }

    /// <summary>
    /// Connection quality from best to worst.
    /// </summary>
    public enum ConnectionQuality
    {
        Excellent,
        Good,
        Fair,
        Poor
    }
}
