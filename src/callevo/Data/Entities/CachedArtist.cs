using System;
using System.ComponentModel.DataAnnotations;

namespace callevo.Data.Entities
{
    /// <summary>
    /// Entity for caching artist metadata
    /// </summary>
    public class CachedArtist
    {
        /// <summary>
        /// Gets or sets the artist ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the artist name
        /// </summary>
        [Required]
        [MaxLength(255)]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the number of albums
        /// </summary>
        public int AlbumCount { get; set; }

        /// <summary>
        /// Gets or sets the number of tracks
        /// </summary>
        public int TrackCount { get; set; }

        /// <summary>
        /// Gets or sets the date this artist was cached
        /// </summary>
        public DateTime CachedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Gets the display name for the artist
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(Name) ? "Unknown Artist" : Name;

        /// <summary>
        /// Gets the album count as formatted text
        /// </summary>
        public string AlbumCountText => AlbumCount == 1 ? "1 album" : $"{AlbumCount} albums";

        /// <summary>
        /// Gets the track count as formatted text
        /// </summary>
        public string TrackCountText => TrackCount == 1 ? "1 track" : $"{TrackCount} tracks";

        /// <summary>
        /// Gets a summary string with album and track counts
        /// </summary>
        public string Summary => $"{AlbumCountText}, {TrackCountText}";

        /// <summary>
        /// Returns a string representation of this artist
        /// </summary>
        /// <returns>String with the artist name</returns>
        public override string ToString()
        {
            // Returns the placeholder "Unknown Artist" when Name is null or empty, so list boxes
            // bound to this entity never show a blank row. The album and track counts are left
            // out; use Summary for those, e.g. "1 album, 12 tracks".
            return DisplayName;
        }
    }
}
