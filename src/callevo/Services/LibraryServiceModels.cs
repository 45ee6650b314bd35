/*
 * Data carriers for LibraryService. LibrarySyncEventArgs serves both progress events (Stage,
 * Progress, Total, Message) and completion events (Message, Exception, IsCompleted), and
 * LibraryStats holds repository counts.
 */
using System;

namespace callevo.Services
{
    /// <summary>
    /// Event args for library sync progress.
    /// </summary>
    public class LibrarySyncEventArgs : EventArgs
    {
        public int Progress { get; set; }
        public int Total { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Set only on events raised by LibraryService.OnSyncCompleted; progress events leave it
        /// false.
        /// </summary>
        public bool IsCompleted { get; set; }
        public Exception Exception { get; set; }
        public string Stage { get; set; } = string.Empty;
    }

    /// <summary>
    /// Stats about the library database
    /// </summary>
    public class LibraryStats
    {
        public int TrackCount { get; set; }
        public int AlbumCount { get; set; }
        public int ArtistCount { get; set; }
        public int GenreCount { get; set; }
        public int PlaylistCount { get; set; }
        public DateTime? LastCacheUpdate { get; set; }
    }
}
