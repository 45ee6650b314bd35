using System;
using System.Collections.Generic;

namespace callevo.Protocol
{
    /// <summary>
    /// Represents "now playing" track metadata
    /// </summary>
    public class NowPlayingEventArgs : EventArgs
    {
        /// <summary>
        /// Every text field may be null, and the numbers stay 0 when they are not set.
        /// </summary>
        public string? Artist { get; set; }
        public string? Album { get; set; }
        public string? AlbumArtist { get; set; }
        public string? Title { get; set; }
        public string? Year { get; set; }
        public string? Genre { get; set; }
        public string? Path { get; set; }
        public int Position { get; set; }
        public int Duration { get; set; }
        public string? Cover { get; set; }
        public string? Lyrics { get; set; }
        public float Rating { get; set; }
        public int PlayCount { get; set; }
        public int Bitrate { get; set; }
        public string? Format { get; set; }
        public int TrackNo { get; set; }
        public int DiscNo { get; set; }
    }

    /// <summary>
    /// Represents library data response
    /// </summary>
    public class LibraryDataEventArgs : EventArgs
    {
        /// <summary>
        /// Data holds untyped items, so consumers must cast them according to DataType. DataType
        /// and Data start empty, not null.
        /// </summary>
        public string DataType { get; set; } = "";
        public List<dynamic> Data { get; set; } = new();
        /// <summary>
        /// Offset, Limit and Total are not checked against each other or against Data.Count here.
        /// </summary>
        public int Offset { get; set; }
        public int Limit { get; set; }
        public int Total { get; set; }
    }

    /// <summary>
    /// Represents playlist queue data
    /// </summary>
    public class QueueDataEventArgs : EventArgs
    {
        /// <summary>
        /// Starts as an empty list. CurrentIndex is not checked against its bounds.
        /// </summary>
        public List<QueueItem> QueueItems { get; set; } = new();
        public int CurrentIndex { get; set; }
        public int TotalTracks { get; set; }
    }

    /// <summary>
    /// Represents a queue item
    /// </summary>
    public class QueueItem
    {
        public int Index { get; set; }
        /// <summary>
        /// Text fields start as empty strings and stay non-null unless null is assigned.
        /// </summary>
        public string Artist { get; set; } = "";
        public string Album { get; set; } = "";
        public string Title { get; set; } = "";
        public int Duration { get; set; }
        public string Path { get; set; } = "";
    }

    /// <summary>
    /// Represents playlist list data
    /// </summary>
    public class PlaylistDataEventArgs : EventArgs
    {
        public List<PlaylistInfo> Playlists { get; set; } = new();
    }

    /// <summary>
    /// Represents playlist info
    /// </summary>
    public class PlaylistInfo
    {
        public string Name { get; set; } = "";
        public int TrackCount { get; set; }
        public string Url { get; set; } = "";
    }

    /// <summary>
    /// Represents volume change data
    /// </summary>
    public class VolumeEventArgs : EventArgs
    {
        /// <summary>
        /// No range is enforced here, and IsMuted is kept separately from Volume.
        /// </summary>
        public int Volume { get; set; }
        public bool IsMuted { get; set; }
    }
    /// <summary>
    /// Play state, shuffle and repeat. A message that carries only one of them leaves the others at
    /// their defaults.
    /// </summary>
    public class PlayStateEventArgs : EventArgs
    {
        public string State { get; set; } = "";
        public bool Shuffle { get; set; }
        public string Repeat { get; set; } = "none";
        public bool Scrobble { get; set; }
    }

    /// <summary>
    /// Common part of the live library events: which event, which file, when.
    /// </summary>
    public abstract class LibraryEventArgs : EventArgs
    {
        public string EventType { get; set; } = "";
        public string FilePath { get; set; } = "";
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Tag values are null when the event does not carry them; Changes maps field name to new value.
    /// </summary>
    public class LibraryTagChangedEventArgs : LibraryEventArgs
    {
        public string? Artist { get; set; }
        public string? Album { get; set; }
        public string? Title { get; set; }
        public string? Genre { get; set; }
        public string? Year { get; set; }
        public Dictionary<string, string> Changes { get; set; } = new();
    }

    public class LibraryFileAddedEventArgs : LibraryEventArgs
    {
        public string? Artist { get; set; }
        public string? Album { get; set; }
        public string? Title { get; set; }
        public string? Genre { get; set; }
        public string? Year { get; set; }
        /// <summary>Milliseconds.</summary>
        public int Duration { get; set; }
        public int TrackNo { get; set; }
        public int DiscNo { get; set; }
        public float Rating { get; set; }
        public string? Loved { get; set; }
    }

    public class LibraryFileDeletedEventArgs : LibraryEventArgs
    {
    }

    public class LibraryRatingChangedEventArgs : LibraryEventArgs
    {
        public float Rating { get; set; }
    }

    public class LibraryPlayCountChangedEventArgs : LibraryEventArgs
    {
        public int PlayCount { get; set; }
        public int SkipCount { get; set; }
        public DateTime? LastPlayed { get; set; }
    }

    public class LibrarySubscriptionEventArgs : EventArgs
    {
        public bool Success { get; set; }
        public List<string> SubscribedEvents { get; set; } = new();
    }

    public class InstanceIdEventArgs : EventArgs
    {
        public string InstanceId { get; set; } = "";
    }
}
