using callevo.Data.Entities;

namespace callevo.Services;

/// <summary>
/// Interface for library management and caching
/// </summary>
public interface ILibraryService
{
    /// <summary>
    /// Event raised when library synchronization progress updates
    /// </summary>
    event EventHandler<LibrarySyncEventArgs> SyncProgress;

    /// <summary>
    /// Event raised when library synchronization completes
    /// </summary>
    event EventHandler<LibrarySyncEventArgs> SyncCompleted;

    /// <summary>
    /// Check if library is currently being synchronized
    /// </summary>
    bool IsSyncing { get; }

    /// <summary>
    /// Get the last synchronization time
    /// </summary>
    DateTime? LastSyncTime { get; }

    /// <summary>
    /// Synchronize library data from the Jukebox server
    /// </summary>
    Task SyncLibraryAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronize library data from the Jukebox server with specific sync mode
    /// </summary>
    Task SyncLibraryAsync(SyncMode syncMode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get cached tracks with pagination
    /// </summary>
    Task<IEnumerable<CachedTrack>> GetTracksAsync(int page = 0, int pageSize = 100);

    /// <summary>
    /// Get cached albums with pagination
    /// </summary>
    Task<IEnumerable<CachedAlbum>> GetAlbumsAsync(int page = 0, int pageSize = 100);

    /// <summary>
    /// Get cached artists with pagination
    /// </summary>
    Task<IEnumerable<CachedArtist>> GetArtistsAsync(int page = 0, int pageSize = 100);

    /// <summary>
    /// Get cached genres with pagination
    /// </summary>
    Task<IEnumerable<CachedGenre>> GetGenresAsync(int page = 0, int pageSize = 100);

    /// <summary>
    /// Get cached playlists with pagination
    /// </summary>
    Task<IEnumerable<CachedPlaylist>> GetPlaylistsAsync(int page = 0, int pageSize = 100);

    /// <summary>
    /// Get library statistics
    /// </summary>
    Task<LibraryStats> GetLibraryStatsAsync();

    /// <summary>
    /// Clear all cached library data
    /// </summary>
    Task ClearCacheAsync();

    /// <summary>
    /// Raise library data received event from external sources (e.g., RequestManager)
    /// </summary>
    void RaiseLibraryDataReceived(callevo.Protocol.LibraryDataEventArgs args);
}
