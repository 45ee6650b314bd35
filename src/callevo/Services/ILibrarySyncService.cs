using callevo.Protocol;

namespace callevo.Services;

/// <summary>
/// Interface for managing library event synchronization with the Party Mode server.
/// Handles subscription status, event processing, and activity logging.
/// </summary>
public interface ILibrarySyncService
{
    /// <summary>
    /// Event raised when a track's metadata is updated
    /// </summary>
    event EventHandler<LibrarySyncUpdateEventArgs> TrackUpdated;

    /// <summary>
    /// Event raised when a new track is added to the library
    /// </summary>
    event EventHandler<LibrarySyncUpdateEventArgs> TrackAdded;

    /// <summary>
    /// Event raised when a track is removed from the library
    /// </summary>
    event EventHandler<LibrarySyncUpdateEventArgs> TrackRemoved;

    /// <summary>
    /// Event raised when subscription status changes
    /// </summary>
    event EventHandler<LibrarySubscriptionStatusEventArgs> SubscriptionStatusChanged;

    /// <summary>
    /// Current subscription status
    /// </summary>
    bool IsSubscribed { get; }

    /// <summary>
    /// Events currently subscribed to
    /// </summary>
    IReadOnlyList<string> SubscribedEvents { get; }

    /// <summary>
    /// Total number of events processed in current session
    /// </summary>
    int EventsProcessed { get; }

    /// <summary>
    /// Timestamp of last successful sync
    /// </summary>
    DateTime? LastSyncTime { get; }

    /// <summary>
    /// Timestamp when subscription was started
    /// </summary>
    DateTime? SubscriptionStartTime { get; }

    /// <summary>
    /// Recent sync activity log entries
    /// </summary>
    IReadOnlyList<SyncActivityEntry> ActivityLog { get; }

    /// <summary>
    /// Process a library subscription status change
    /// </summary>
    Task HandleSubscriptionAsync(LibrarySubscriptionEventArgs args);

    /// <summary>
    /// Process a library tag change event
    /// </summary>
    Task HandleTagChangedAsync(LibraryTagChangedEventArgs args);

    /// <summary>
    /// Process a library file added event
    /// </summary>
    Task HandleFileAddedAsync(LibraryFileAddedEventArgs args);

    /// <summary>
    /// Process a library file deleted event
    /// </summary>
    Task HandleFileDeletedAsync(LibraryFileDeletedEventArgs args);

    /// <summary>
    /// Process a library rating change event
    /// </summary>
    Task HandleRatingChangedAsync(LibraryRatingChangedEventArgs args);

    /// <summary>
    /// Process a play count change event
    /// </summary>
    Task HandlePlayCountChangedAsync(LibraryPlayCountChangedEventArgs args);
}
