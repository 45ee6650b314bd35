namespace callevo.Protocol;

/// <summary>
/// ProcessMessage is the single entry point, and each parsed message surfaces as one of these typed
/// events. The library events (tag, file added, file deleted, rating, play count, subscription)
/// match the ILibrarySyncService handlers one to one.
/// </summary>
public interface IMessageHandler
{
    /// <summary>
    /// Event raised when now playing information is updated
    /// </summary>
    event EventHandler<NowPlayingEventArgs> NowPlayingUpdated;

    /// <summary>
    /// Event raised when library data is received
    /// </summary>
    event EventHandler<LibraryDataEventArgs> LibraryDataReceived;

    /// <summary>
    /// Event raised when queue data is received
    /// </summary>
    event EventHandler<QueueDataEventArgs> QueueDataReceived;

    /// <summary>
    /// Event raised when playlist data is received
    /// </summary>
    event EventHandler<PlaylistDataEventArgs> PlaylistDataReceived;

    /// <summary>
    /// Event raised when volume changes
    /// </summary>
    event EventHandler<VolumeEventArgs> VolumeChanged;

    /// <summary>
    /// Event raised when play/pause state changes
    /// </summary>
    event EventHandler<PlayStateEventArgs> PlayStateChanged;

    /// <summary>
    /// Event raised when library tag is changed
    /// </summary>
    event EventHandler<LibraryTagChangedEventArgs> LibraryTagChanged;

    /// <summary>
    /// Event raised when library file is added
    /// </summary>
    event EventHandler<LibraryFileAddedEventArgs> LibraryFileAdded;

    /// <summary>
    /// Event raised when library file is deleted
    /// </summary>
    event EventHandler<LibraryFileDeletedEventArgs> LibraryFileDeleted;

    /// <summary>
    /// Event raised when library rating changes
    /// </summary>
    event EventHandler<LibraryRatingChangedEventArgs> LibraryRatingChanged;

    /// <summary>
    /// Event raised when library play count changes
    /// </summary>
    event EventHandler<LibraryPlayCountChangedEventArgs> LibraryPlayCountChanged;

    /// <summary>
    /// Event raised for library subscription status
    /// </summary>
    event EventHandler<LibrarySubscriptionEventArgs> LibrarySubscriptionChanged;

    /// <summary>
    /// Process an incoming JSON message
    /// </summary>
    void ProcessMessage(string jsonMessage);
}
