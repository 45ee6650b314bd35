using System;
using System.ComponentModel.DataAnnotations;

namespace callevo.Data.Entities
{
    /// <summary>
    /// Entity for caching genre metadata
    /// </summary>
    public class CachedGenre
    {
        /// <summary>
        /// Gets or sets the genre ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the genre name
        /// </summary>
        [Required]
        [MaxLength(100)]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the number of artists in this genre
        /// </summary>
        public int ArtistCount { get; set; }

        /// <summary>
        /// Gets or sets the date this genre was cached
        /// </summary>
        public DateTime CachedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Gets the display name for the genre
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(Name) ? "Unknown Genre" : Name;

        /// <summary>
        /// Gets the artist count as formatted text
        /// </summary>
        public string ArtistCountText => ArtistCount == 1 ? "1 artist" : $"{ArtistCount} artists";

        /// <summary>
        /// Returns a string representation of this genre
        /// </summary>
        /// <returns>String with the genre name</returns>
        public override string ToString()
        {
            // An empty Name prints "Unknown Genre" rather than a blank entry. ArtistCount is left
            // out of this text.
            return DisplayName;
        }
    }
}
