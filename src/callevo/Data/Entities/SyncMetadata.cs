using System;

namespace callevo.Data.Entities
{
    /// <summary>
    /// Entity for tracking library synchronization state
    /// </summary>
    public class SyncMetadata
    {
        /// <summary>
        /// Gets or sets the primary key
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the data type being synchronized (tracks, albums, artists, genres, playlists)
        /// </summary>
        public string DataType { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the last synchronization timestamp
        /// </summary>
        public DateTime LastSyncTime { get; set; }

        /// <summary>
        /// Gets or sets the synchronization mode used (Full, Incremental)
        /// </summary>
        public string SyncMode { get; set; } = "Full";

        /// <summary>
        /// Gets or sets the number of items synchronized in the last sync
        /// </summary>
        public int LastSyncCount { get; set; }

        /// <summary>
        /// Gets or sets the total count of items in the server's collection
        /// </summary>
        public int TotalCount { get; set; }

        /// <summary>
        /// Gets or sets a hash or checksum of the collection for change detection
        /// </summary>
        public string? CollectionHash { get; set; }

        /// <summary>
        /// Gets or sets the duration of the last sync in milliseconds
        /// </summary>
        public long SyncDurationMs { get; set; }

        /// <summary>
        /// Gets or sets any error message from the last sync attempt
        /// </summary>
        public string? LastError { get; set; }
    }
}
