using System;
using System.ComponentModel.DataAnnotations;

namespace callevo.Data.Entities
{
    /// <summary>
    /// Entity for caching track metadata
    /// </summary>
    public class CachedTrack
    {
        /// <summary>
        /// Gets or sets the track ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the track source path/URL
        /// </summary>
        [MaxLength(1000)]
        public string? Src { get; set; }

        /// <summary>
        /// Gets or sets the track title
        /// </summary>
        [MaxLength(500)]
        public string? Title { get; set; }

        /// <summary>
        /// Gets or sets the track artist
        /// </summary>
        [MaxLength(255)]
        public string? Artist { get; set; }

        /// <summary>
        /// Gets or sets the track album
        /// </summary>
        [MaxLength(255)]
        public string? Album { get; set; }

        /// <summary>
        /// Gets or sets the track album artist
        /// </summary>
        [MaxLength(255)]
        public string? AlbumArtist { get; set; }

        /// <summary>
        /// Gets or sets the track genre
        /// </summary>
        [MaxLength(100)]
        public string? Genre { get; set; }
        
        /// <summary>
        /// Gets or sets the track year
        /// </summary>
        [MaxLength(4)]
        public string? Year { get; set; }
        
        /// <summary>
        /// Gets or sets the track duration in milliseconds
        /// </summary>
        public long Duration { get; set; }
        
        /// <summary>
        /// Gets or sets the track number
        /// </summary>
        public int TrackNo { get; set; }

        /// <summary>
        /// Gets or sets the disc number
        /// </summary>
        public int DiscNo { get; set; }
        
        /// <summary>
        /// Gets or sets the bitrate (in kbps)
        /// </summary>
        public int Bitrate { get; set; }
        
        /// <summary>
        /// Gets or sets the track format (mp3, flac, etc)
        /// </summary>
        [MaxLength(10)]
        public string? Format { get; set; }
        
        /// <summary>
        /// Gets or sets the track rating
        /// </summary>
        public int Rating { get; set; }
        
        /// <summary>
        /// Gets or sets the track playcount
        /// </summary>
        public int PlayCount { get; set; }
        
        /// <summary>
        /// Gets or sets the track skip count
        /// </summary>
        public int SkipCount { get; set; }
        
        /// <summary>
        /// Gets or sets the last played time as a timestamp
        /// </summary>
        public DateTime? LastPlayed { get; set; }
        
        /// <summary>
        /// Gets or sets the date added to library
        /// </summary>
        public DateTime? DateAdded { get; set; }

        /// <summary>
        /// Gets or sets the love status of the track
        /// </summary>
        /// <value>"L" for loved, "B" for banned, or null/empty for normal status</value>
        [MaxLength(1)]
        public string? Loved { get; set; }

        /// <summary>
        /// Gets or sets the cache date for this track
        /// </summary>
        public DateTime CachedAt { get; set; } = DateTime.UtcNow;
        
        /// <summary>
        /// Gets the display title for the track
        /// </summary>
        public string DisplayTitle => string.IsNullOrEmpty(Title) ? "Unknown Title" : Title;
        
        /// <summary>
        /// Gets the display artist for the track
        /// </summary>
        public string DisplayArtist => string.IsNullOrEmpty(Artist) ? "Unknown Artist" : Artist;
        
        /// <summary>
        /// Gets the display album for the track
        /// </summary>
        public string DisplayAlbum => string.IsNullOrEmpty(Album) ? "Unknown Album" : Album;

        /// <summary>
        /// Gets the display genre for the track
        /// </summary>
        public string DisplayGenre => string.IsNullOrEmpty(Genre) ? "Unknown Genre" : Genre;
        
        /// <summary>
        /// Gets the duration as a TimeSpan
        /// </summary>
        public TimeSpan DurationTimeSpan => TimeSpan.FromMilliseconds(Duration);
        
        /// <summary>
        /// Gets the duration formatted as mm:ss or h:mm:ss
        /// </summary>
        public string FormattedDuration
        {
            // Duration is in milliseconds. Unlike CachedPlaylist.FormattedDuration there is no day
            // branch, so a track always renders as h:mm:ss or m:ss.
            get
            {
                var duration = DurationTimeSpan;
                // The hour form starts at exactly 3,600,000 ms: 3,725,000 ms gives "1:02:05". The
                // "h" specifier prints the hours component without padding, so a nine-hour track
                // reads "9:00:00", not "09:00:00".
                if (duration.TotalHours >= 1)
                {
                    return duration.ToString(@"h\:mm\:ss");
                }
                else
                {
                    // Minutes are not zero-padded: 65,000 ms gives "1:05", 600,000 ms gives
                    // "10:00", and a Duration of 0 gives "0:00".
                    return duration.ToString(@"m\:ss");
                }
            }
        }
        
        /// <summary>
        /// Gets the display year for the track
        /// </summary>
        public string DisplayYear => string.IsNullOrEmpty(Year) ? "Unknown" : Year;
        
        /// <summary>
        /// Gets the display album artist for the track
        /// </summary>
        public string DisplayAlbumArtist => string.IsNullOrEmpty(AlbumArtist) ? DisplayArtist : AlbumArtist;
        
        /// <summary>
        /// Gets the display track number for the track
        /// </summary>
        public string DisplayTrackNo => TrackNo <= 0 ? "" : (DiscNo > 1 ? $"{DiscNo}-{TrackNo:D2}" : $"{TrackNo:D2}");

        /// <summary>
        /// Gets the display bitrate for the track
        /// </summary>
        public string DisplayBitrate => Bitrate <= 0 ? "" : $"{Bitrate} kbps";
        
        /// <summary>
        /// Gets the display format for the track
        /// </summary>
        public string DisplayFormat => string.IsNullOrEmpty(Format) ? "" : Format.ToUpper();
        
        /// <summary>
        /// Gets the display rating for the track
        /// </summary>
        public string DisplayRating => Rating <= 0 ? "" : 
            (Rating > 5 ? new string('★', 5) : new string('★', Rating) + new string('☆', 5 - Rating));
        
        /// <summary>
        /// Gets the display play count for the track
        /// </summary>
        public string DisplayPlayCount => PlayCount <= 0 ? "" : PlayCount.ToString();
        
        /// <summary>
        /// Gets the display skip count for the track
        /// </summary>
        public string DisplaySkipCount => SkipCount <= 0 ? "" : SkipCount.ToString();
        
        /// <summary>
        /// Gets the display last played for the track
        /// </summary>
        public string DisplayLastPlayed => LastPlayed.HasValue ? LastPlayed.Value.ToString("g") : "Never";

        /// <summary>
        /// Gets a value indicating if the track is loved
        /// </summary>
        public bool IsLoved => Loved == "L";
        
        /// <summary>
        /// Gets a value indicating if the track is banned
        /// </summary>
        public bool IsBanned => Loved == "B";
        
        /// <summary>
        /// Gets the display loved status for the track
        /// </summary>
        public string DisplayLoved => Loved == "L" ? "♥" : Loved == "B" ? "⊘" : "";
        
        /// <summary>
        /// Gets the display date added for the track
        /// </summary>
        public string DisplayDateAdded => DateAdded.HasValue ? DateAdded.Value.ToString("d") : "";
        
        /// <summary>
        /// Returns a string representation of this track
        /// </summary>
        /// <returns>String in format: "Artist - Title"</returns>
        public override string ToString()
        {
            // Both parts fall back to placeholders when null or empty, so a track with no tags
            // prints "Unknown Artist - Unknown Title". AlbumArtist is not used here even when
            // Artist is blank; only DisplayAlbumArtist falls back between the two.
            return $"{DisplayArtist} - {DisplayTitle}";
        }
    }
}
