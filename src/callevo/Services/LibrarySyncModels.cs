using callevo.Data.Entities;
using callevo.Protocol;

namespace callevo.Services;

/// <summary>
/// Represents the progress of a library sync operation.
/// </summary>
public class LibrarySyncProgress {
    /// <summary>
    /// Category being synced: "artist", "album", or "genre".
    /// </summary>
    public string Category { get; set; } = "";

    /// <summary>
    /// Number of items processed so far.
    /// </summary>
    public int Current { get; set; }

    /// <summary>
    /// Total number of items to process.
    /// </summary>
    public int Total { get; set; }

    /// <summary>
    /// Whether the sync is complete.
    /// </summary>
    public bool IsComplete { get; set; }

    /// <summary>
    /// Status message describing current operation.
    /// </summary>
    public string Status { get; set; } = "";

    /// <summary>
    /// Percentage complete (0-100).
    /// </summary>
    public double PercentComplete => Total > 0 ? (double)Current / Total * 100 : 0;
}

/// <summary>
/// Event args for library sync status updates.
/// </summary>
public class LibrarySyncUpdateEventArgs : EventArgs {
    /// <summary>
    /// The track that was updated/added/removed.
    /// Null for Removed operations if track data not available.
    /// </summary>
    public CachedTrack? Track { get; set; }

    /// <summary>
    /// The file path of the affected track.
    /// </summary>
    public string FilePath { get; set; } = "";

    /// <summary>
    /// The type of update that occurred.
    /// </summary>
    public string UpdateType { get; set; } = "";

    /// <summary>
    /// Timestamp of when the event was processed.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
}

/// <summary>
/// Represents a single sync activity entry for logging.
/// </summary>
public class SyncActivityEntry {
    /// <summary>
    /// When the event was received.
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Type of event (TagChanged, FileAdded, FileDeleted).
    /// </summary>
    public string EventType { get; set; } = "";

    /// <summary>
    /// File path of the affected track.
    /// </summary>
    public string FilePath { get; set; } = "";

    /// <summary>
    /// Description of what was changed.
    /// </summary>
    public string Description { get; set; } = "";

    /// <summary>
    /// Track info after the change (if available).
    /// </summary>
    public string TrackInfo { get; set; } = "";
}

/// <summary>
/// Event args for subscription status changes.
/// </summary>
public class LibrarySubscriptionStatusEventArgs : EventArgs {
    /// <summary>
    /// Whether the subscription is active.
    /// </summary>
    public bool IsSubscribed { get; set; }

    /// <summary>
    /// List of subscribed events.
    /// </summary>
    public List<string> Events { get; set; } = new();
}
