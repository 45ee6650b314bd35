namespace PartyMode;

/// <summary>Now-playing strip shown on the pages. Position and Duration are in seconds; State is lowercase.</summary>
public record NowPlayingInfo(string Title, string Artist, string State, int Position, int Duration, int QueueLength);

public record AlbumInfo(string Name, int TrackCount);

public record ArtistInfo(string Name, int TrackCount);

public record GenreInfo(string Name, int TrackCount);

public record TrackInfo(int Id, string? Title, string? Artist, string? Album, int DurationSeconds);

public record QueuedRequestInfo(string RequestId, string TrackTitle, string TrackArtist, string Mode, string SessionId,
    string RequesterDisplay, string TimeAgo, string Status);

public record AdminAnalyticsInfo(int TotalRequestsToday, int UniqueSessions, int PendingCount, int TotalRequestsAllTime,
    List<TopTrackEntry> TopTracks);

public record TopTrackEntry(string TrackTitle, string TrackArtist, int RequestCount);

/// <summary>A JSON body with a single "value" member.</summary>
public record ValueResponse<T>(T Value);
