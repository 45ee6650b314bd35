using System;
using System.ComponentModel.DataAnnotations;

namespace callevo.Data.Entities
{
    /// <summary>
    /// Entity for caching album metadata
    /// </summary>
    public class CachedAlbum
    {
        /// <summary>
        /// Gets or sets the album ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the album name
        /// </summary>
        [Required]
        [MaxLength(255)]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the album artist
        /// </summary>
        [MaxLength(255)]
        public string? Artist { get; set; }

        /// <summary>
        /// Gets or sets the album year
        /// </summary>
        [MaxLength(4)]
        public string? Year { get; set; }

        /// <summary>
        /// Gets or sets the number of tracks
        /// </summary>
        public int TrackCount { get; set; }

        /// <summary>
        /// Gets or sets the album cover art hash
        /// </summary>
        [MaxLength(64)]
        public string? CoverArtHash { get; set; }

        /// <summary>
        /// Gets or sets the date this album was cached
        /// </summary>
        public DateTime CachedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Gets the display name for the album
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(Name) ? "Unknown Album" : Name;

        /// <summary>
        /// Gets the display name for the artist
        /// </summary>
        public string DisplayArtist => string.IsNullOrEmpty(Artist) ? "Unknown Artist" : Artist;

        /// <summary>
        /// Gets the display name for the year
        /// </summary>
        public string DisplayYear => string.IsNullOrEmpty(Year) ? "-" : Year;

        /// <summary>
        /// Gets the track count as formatted text
        /// </summary>
        public string TrackCountText => TrackCount == 1 ? "1 track" : $"{TrackCount} tracks";

        /// <summary>
        /// Returns a string representation of this album
        /// </summary>
        /// <returns>String in format: "Artist - Album Name"</returns>
        public override string ToString()
        {
            // Empty or null parts fall back to placeholders, so the result always has both sides:
            // a blank Artist and Name "Blue" gives "Unknown Artist - Blue". Year, TrackCount and
            // CoverArtHash are left out, so two albums with the same artist and name print
            // identically.
            return $"{DisplayArtist} - {DisplayName}";
        }
    }
}
