using System;
using System.ComponentModel.DataAnnotations;

namespace callevo.Data.Entities
{
    /// <summary>
    /// Entity for caching playlist metadata
    /// </summary>
    public class CachedPlaylist
    {
        /// <summary>
        /// Gets or sets the playlist ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the playlist name
        /// </summary>
        [Required]
        [MaxLength(255)]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the number of tracks in the playlist
        /// </summary>
        public int TrackCount { get; set; }

        /// <summary>
        /// Gets or sets the total playlist duration in milliseconds
        /// </summary>
        public long Duration { get; set; }

        /// <summary>
        /// Gets or sets the date this playlist was cached
        /// </summary>
        public DateTime CachedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Gets the display name for the playlist
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(Name) ? "Unknown Playlist" : Name;

        /// <summary>
        /// Gets the track count as formatted text
        /// </summary>
        public string TrackCountText => TrackCount == 1 ? "1 track" : $"{TrackCount} tracks";

        /// <summary>
        /// Gets the duration as a TimeSpan
        /// </summary>
        public TimeSpan DurationTimeSpan => TimeSpan.FromMilliseconds(Duration);

        /// <summary>
        /// Gets the duration formatted as a readable string
        /// </summary>
        public string FormattedDuration
        {
            get
            {
                var duration = DurationTimeSpan;
                // From one day up, seconds are dropped and whole days lead: 90,061,000 ms gives
                // "1d 1h 1m".
                if (duration.TotalDays >= 1)
                {
                    return $"{(int)duration.TotalDays}d {duration.Hours}h {duration.Minutes}m";
                }
                else if (duration.TotalHours >= 1)
                {
                    // Reached only under one day, so the hours component is the full hour count:
                    // 3,725,000 ms gives "1:02:05".
                    return duration.ToString(@"h\:mm\:ss");
                }
                else
                {
                    // Under an hour, minutes are not padded: 65,000 ms gives "1:05", and 0 gives
                    // "0:00".
                    return duration.ToString(@"m\:ss");
                }
            }
        }

        /// <summary>
        /// Gets a summary string with track count and duration
        /// </summary>
        public string Summary => $"{TrackCountText}, {FormattedDuration}";

        /// <summary>
        /// Returns a string representation of this playlist
        /// </summary>
        /// <returns>String with the playlist name</returns>
        public override string ToString()
        {
            // Name only; Summary carries the track count and duration.
            return DisplayName;
        }
    }
}
