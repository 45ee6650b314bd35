using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using NLog;
using RemoteViewer.Networking;
using RemoteViewer.Protocol;

namespace RemoteViewer;

/// <summary>
/// High-level controller for Winamp Remote operations
/// </summary>
public class RemoteController
{
    /// <summary>
    /// NLog logger for this class
    /// </summary>
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Every command is sent through this one client; none of these methods wait for or read a
    /// reply.
    /// </summary>
    private readonly SocketClient _client;

    /// <summary>
    /// Initializes a new instance of the RemoteController class
    /// </summary>
    /// <param name="client">The socket client to use for communication</param>
    public RemoteController(SocketClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Sends a play command
    /// </summary>
    public async Task PlayAsync()
    {
        await SendCommandAsync("playerplay");
    }

    /// <summary>
    /// Sends a pause command
    /// </summary>
    public async Task PauseAsync()
    {
        await SendCommandAsync("playerpause");
    }

    /// <summary>
    /// Sends a play/pause toggle command
    /// </summary>
    public async Task PlayPauseAsync()
    {
        await SendCommandAsync("playerplaypause");
    }

    /// <summary>
    /// Sends a next track command
    /// </summary>
    public async Task NextAsync()
    {
        await SendCommandAsync("playernext");
    }

    /// <summary>
    /// Sends a previous track command
    /// </summary>
    public async Task PreviousAsync()
    {
        await SendCommandAsync("playerprevious");
    }

    /// <summary>
    /// Sends a stop command
    /// </summary>
    public async Task StopAsync()
    {
        await SendCommandAsync("playerstop");
    }

    /// <summary>
    /// Skips to the next album
    /// </summary>
    public async Task NextAlbumAsync()
    {
        Logger.Debug("Skipping to next album");
        await SendCommandAsync("playernextalbum");
    }

    /// <summary>
    /// Goes to the previous album
    /// </summary>
    public async Task PreviousAlbumAsync()
    {
        Logger.Debug("Skipping to previous album");
        await SendCommandAsync("playerpreviousalbum");
    }

    /// <summary>
    /// Sets the volume level
    /// </summary>
    /// <param name="volume">Volume level (0-100)</param>
    public async Task SetVolumeAsync(int volume)
    {
        // Clamped before sending, and sent as text: 150 becomes "100", -3 becomes "0".
        volume = Math.Max(0, Math.Min(100, volume));
        await SendCommandAsync("playervolume", volume.ToString());
    }
    
    /// <summary>
    /// Toggles the mute state
    /// </summary>
    /// <param name="mute">Requested mute state; the command always toggles</param>
    public async Task SetMuteAsync(bool mute)
    {
        // The mute argument is not read. Two calls with true therefore flip mute twice and leave
        // it as it was.
        await SendCommandAsync("playermute", "toggle");
    }

    /// <summary>
    /// Sets the shuffle state
    /// </summary>
    public async Task SetShuffleAsync(bool shuffle)
    {
        // Sends the bool itself, whereas ToggleShuffleAsync sends the string "toggle" on the same
        // context.
        await SendCommandAsync("playershuffle", shuffle);
    }

    /// <summary>
    /// Sets the repeat mode
    /// </summary>
    public async Task SetRepeatAsync(RepeatMode mode)
    {
        // Every value outside All and One, including None, maps to "none".
        string repeatValue = mode switch
        {
            RepeatMode.All => "all",
            RepeatMode.One => "one",
            _ => "none"
        };
        
        await SendCommandAsync("playerrepeat", repeatValue);
    }

    /// <summary>
    /// Sets the AutoDJ state
    /// </summary>
    /// <param name="enable">Whether to enable AutoDJ</param>
    public async Task SetAutoDjAsync(bool enable)
    {
        await SendCommandAsync("playerautodj", enable);
    }

    /// <summary>
    /// Sets the current track's love status
    /// </summary>
    /// <param name="love">True to love track, false to clear love status</param>
    public async Task SetTrackLoveAsync(bool love)
    {
        // False sends "normal", never a ban. Banning is reachable only through
        // SetLibraryTrackLoveAsync.
        string loveValue = love ? "love" : "normal";

        Logger.Debug($"Sending heart command: {loveValue} via nowplayinglfmrating");
        await SendCommandAsync("nowplayinglfmrating", loveValue);
    }

    /// <summary>
    /// Navigates to a specific tab in the Winamp interface
    /// </summary>
    /// <param name="tabName">Tab name (e.g., "Playing", "Media Library", "Local Media")</param>
    public async Task NavigateToAsync(string tabName)
    {
        Logger.Debug($"Navigating to tab: {tabName}");
        await SendCommandAsync("playernavigateto", tabName);
    }

    /// <summary>
    /// Sets the rating for the current track
    /// </summary>
    /// <param name="rating">Rating value between 0.0 and 5.0</param>
    public async Task SetTrackRatingAsync(float rating)
    {
        // Clamp rating between 0.0 and 5.0
        rating = Math.Max(0.0f, Math.Min(5.0f, rating));
        // Invariant culture keeps the decimal point as '.': 4.26 becomes "4.3", and 7 is clamped
        // to "5.0". After the clamp a set never sends "-1", so it cannot collide with
        // RequestTrackRatingAsync.
        await SendCommandAsync("nowplayingrating", rating.ToString("0.0", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Requests the current track's rating
    /// </summary>
    public async Task RequestTrackRatingAsync()
    {
        // "-1" on the same context as the setter asks for the current rating instead of setting
        // one.
        await SendCommandAsync("nowplayingrating", "-1");
    }

    /// <summary>
    /// Requests the current track's love status
    /// </summary>
    public async Task RequestTrackLoveStatusAsync()
    {
        // "-1" on the same context as SetTrackLoveAsync asks for the love status instead of
        // setting it.
        await SendCommandAsync("nowplayinglfmrating", "-1");
    }

    /// <summary>
    /// Sets the rating for a library track (not necessarily what's playing)
    /// </summary>
    /// <param name="filePath">Path to the track file</param>
    /// <param name="rating">Rating value between 0.0 and 5.0</param>
    public async Task SetLibraryTrackRatingAsync(string filePath, float rating)
    {
        // Clamp rating between 0.0 and 5.0
        rating = Math.Max(0.0f, Math.Min(5.0f, rating));
        // Rating goes out as a one-decimal string inside the object, e.g. 3 becomes "3.0", not as
        // a number.
        var data = new { path = filePath, rating = rating.ToString("0.0", CultureInfo.InvariantCulture) };
        Logger.Debug($"Setting library track rating: {filePath} -> {rating}");
        await SendCommandAsync("librarysetrating", data);
    }

    /// <summary>
    /// Sets the love status for a library track (not necessarily what's playing)
    /// </summary>
    /// <param name="filePath">Path to the track file</param>
    /// <param name="status">Love status (love, normal, ban)</param>
    public async Task SetLibraryTrackLoveAsync(string filePath, string status)
    {
        // Status is passed through unchecked; the summary lists love, normal and ban as the
        // values.
        var data = new { path = filePath, status = status };
        Logger.Debug($"Setting library track love: {filePath} -> {status}");
        await SendCommandAsync("librarysetlove", data);
    }

    /// <summary>
    /// Requests the current player status information
    /// </summary>
    public async Task RequestPlayerStatusAsync()
    {
        // No data, so this is a request only.
        await SendCommandAsync("playerstatus");
    }

    /// <summary>
    /// Requests the current volume level
    /// </summary>
    public async Task RequestVolumeAsync()
    {
        // Without data this context reads the volume; SetVolumeAsync and the step methods send a
        // value on the same context.
        await SendCommandAsync("playervolume");
    }

    /// <summary>
    /// Requests information about the currently playing track
    /// </summary>
    public async Task RequestNowPlayingAsync()
    {
        await SendCommandAsync("nowplayingtrack");
    }

    /// <summary>
    /// Requests the current playback position
    /// </summary>
    public async Task RequestPositionAsync()
    {
        // Without data this reads the position; SeekAsync sends milliseconds on the same context.
        await SendCommandAsync("nowplayingposition");
    }
    
    /// <summary>
    /// Seeks to the specified position in the current track
    /// </summary>
    /// <param name="positionMs">Position to seek to in milliseconds</param>
    public async Task SeekAsync(int positionMs)
    {
        // Sent as a raw int in milliseconds, unclamped, e.g. 90000 seeks to 1:30.
        await SendCommandAsync("nowplayingposition", positionMs);
    }
    
    /// <summary>
    /// Requests the album cover art of the currently playing track
    /// </summary>
    public async Task RequestCoverAsync()
    {
        await SendCommandAsync("nowplayingcover");
    }
    
    /// <summary>
    /// Requests detailed metadata for the currently playing track
    /// </summary>
    public async Task RequestSongDetailsAsync()
    {
        await SendCommandAsync("nowplayingdetails");
    }

    /// <summary>
    /// Requests the plugin version
    /// </summary>
    public async Task RequestPluginVersionAsync()
    {
        await SendCommandAsync("pluginversion");
    }

    /// <summary>
    /// Requests the plugin instance ID for multi-instance support
    /// </summary>
    public async Task RequestPluginInstanceIdAsync()
    {
        await SendCommandAsync("plugininstanceid");
    }
    
    /// <summary>
    /// Requests the current now playing list with all tracks
    /// </summary>
    public async Task RequestNowPlayingListAsync()
    {
        // Always the first 500 entries only; longer lists need GetNowPlayingListAsync with a
        // larger offset.
        var pagination = new { offset = 0, limit = 500 };
        await SendCommandAsync("nowplayinglist", pagination);
    }
    
    /// <summary>
    /// Gets the current now playing list with paging support
    /// </summary>
    /// <param name="offset">Starting offset for results (0-based)</param>
    /// <param name="limit">Maximum number of items to return (default: 500)</param>
    public async Task GetNowPlayingListAsync(int offset = 0, int limit = 500)
    {
        // Offset and limit are sent unchecked, so negative values go out as given. A second page
        // of 500 starts at offset 500.
        var pagination = new { offset, limit };
        await SendCommandAsync("nowplayinglist", pagination);
    }
    
    /// <summary>
    /// Plays a specific track in the now playing list by index
    /// </summary>
    /// <param name="index">The zero-based index of the track to play</param>
    public async Task PlayNowPlayingTrackAsync(int index)
    {
        // Winamp uses 1-based indexing, while our UI uses 0-based indexing
        await SendCommandAsync("nowplayinglistplay", index + 1);
    }
    
    /// <summary>
    /// Removes a track from the now playing list by index
    /// </summary>
    /// <param name="index">The zero-based index of the track to remove</param>
    public async Task RemoveNowPlayingTrackAsync(int index)
    {
        // Index goes out as given, while PlayNowPlayingTrackAsync adds 1 to its index before
        // sending.
        await SendCommandAsync("nowplayinglistremove", index);
    }
    
    /// <summary>
    /// Browses the library genres with pagination support
    /// </summary>
    /// <param name="offset">Starting offset for results (0-based)</param>
    /// <param name="limit">Maximum number of items to return (default: 100)</param>
    public async Task BrowseGenresAsync(int offset = 0, int limit = 100)
    {
        // Default page size here is 100, against 500 for the now playing list. Paging step:
        // offsets 0, 100, 200 and so on.
        var pagination = new { offset, limit };
        await SendCommandAsync("browsegenres", pagination);
    }
    
    /// <summary>
    /// Browses the library artists with pagination support
    /// </summary>
    /// <param name="offset">Starting offset for results (0-based)</param>
    /// <param name="limit">Maximum number of items to return (default: 100)</param>
    public async Task BrowseArtistsAsync(int offset = 0, int limit = 100)
    {
        var pagination = new { offset, limit };
        await SendCommandAsync("browseartists", pagination);
    }
    
    /// <summary>
    /// Browses the library albums with pagination support
    /// </summary>
    /// <param name="offset">Starting offset for results (0-based)</param>
    /// <param name="limit">Maximum number of items to return (default: 100)</param>
    public async Task BrowseAlbumsAsync(int offset = 0, int limit = 100)
    {
        var pagination = new { offset, limit };
        await SendCommandAsync("browsealbums", pagination);
    }
    
    /// <summary>
    /// Browses the library tracks with pagination support
    /// </summary>
    /// <param name="offset">Starting offset for results (0-based)</param>
    /// <param name="limit">Maximum number of items to return (default: 100)</param>
    public async Task BrowseTracksAsync(int offset = 0, int limit = 100)
    {
        var pagination = new { offset, limit };
        await SendCommandAsync("browsetracks", pagination);
    }
    
    /// <summary>
    /// Gets the list of playlists
    /// </summary>
    public async Task GetPlaylistsAsync()
    {
        await SendCommandAsync("playlistlist");
    }
    
    /// <summary>
    /// Plays a playlist by Media Library URL
    /// </summary>
    public async Task PlayPlaylistAsync(string playlistUrl)
    {
        await SendCommandAsync("playlistplay", playlistUrl);
    }
    
    /// <summary>
    /// Queues a playlist at the end of the now playing list
    /// </summary>
    public async Task QueuePlaylistAsync(string playlistUrl)
    {
        await SendCommandAsync("playlistqueue", playlistUrl);
    }
    
    /// <summary>
    /// Queues a playlist next in the now playing list (after current track)
    /// </summary>
    public async Task QueuePlaylistNextAsync(string playlistUrl)
    {
        await SendCommandAsync("playlistqueuenext", playlistUrl);
    }
    
    /// <summary>
    /// Moves a track in the now playing list from one position to another
    /// </summary>
    /// <param name="from">The current index of the track (0-based)</param>
    /// <param name="to">The target index for the track (0-based)</param>
    public async Task MoveNowPlayingTrackAsync(int from, int to)
    {
        // Both indices go out as given, without the +1 that the play command applies.
        var moveRequest = new { from, to };
        await SendCommandAsync("nowplayinglistmove", moveRequest);
    }
    
    /// <summary>
    /// Increases the volume by a fixed step of 5
    /// </summary>
    /// <param name="increment">Not used; the step is fixed</param>
    public async Task VolumeUpAsync(int increment = 5)
    {
        // Relative text "+5" rather than an absolute level; the increment argument is never read.
        await SendCommandAsync("playervolume", "+5");
    }
    
    /// <summary>
    /// Decreases the volume by a fixed step of 5
    /// </summary>
    /// <param name="decrement">Not used; the step is fixed</param>
    public async Task VolumeDownAsync(int decrement = 5)
    {
        // Relative text "-5"; the decrement argument is never read.
        await SendCommandAsync("playervolume", "-5");
    }
    
    /// <summary>
    /// Toggles mute state
    /// </summary>
    public async Task ToggleMuteAsync()
    {
        await SendCommandAsync("playermute", "toggle");
    }
    
    /// <summary>
    /// Toggles shuffle state
    /// </summary>
    public async Task ToggleShuffleAsync()
    {
        await SendCommandAsync("playershuffle", "toggle");
    }
    
    /// <summary>
    /// Toggles repeat state
    /// </summary>
    public async Task ToggleRepeatAsync()
    {
        await SendCommandAsync("playerrepeat", "toggle");
    }
    
    /// <summary>
    /// Navigate to a specific tab in Winamp
    /// </summary>
    /// <param name="tabNumber">Tab number</param>
    public async Task NavigateToTabAsync(int tabNumber)
    {
        // Same context as the name overload; the number is sent as text, e.g. 2 becomes "2".
        await SendCommandAsync("playernavigateto", tabNumber.ToString());
    }
    
    /// <summary>
    /// Navigate to a specific tab in Winamp by name
    /// </summary>
    /// <param name="tabName">Tab name</param>
    public async Task NavigateToTabAsync(string tabName)
    {
        await SendCommandAsync("playernavigateto", tabName);
    }
    
    /// <summary>
    /// Plays a track by searching for title and artist
    /// </summary>
    /// <param name="title">Track title</param>
    /// <param name="artist">Artist name</param>
    public async Task PlayTrackAsync(string title, string artist)
    {
        var request = new { title, artist };
        await SendCommandAsync("library_play_track", request);
    }
    
    /// <summary>
    /// Plays an album by name and artist
    /// </summary>
    /// <param name="album">Album name</param>
    /// <param name="artist">Artist name</param>
    public async Task PlayAlbumAsync(string album, string artist)
    {
        var request = new { album, artist };
        await SendCommandAsync("library_play_album", request);
    }
    
    /// <summary>
    /// Plays all tracks by an artist
    /// </summary>
    /// <param name="artist">Artist name</param>
    public async Task PlayArtistAsync(string artist)
    {
        var request = new { artist };
        await SendCommandAsync("library_play_artist", request);
    }
    
    /// <summary>
    /// Queues a track to play next
    /// </summary>
    /// <param name="path">File path of the track</param>
    public async Task QueueNextAsync(string path)
    {
        // "play" is the string "false", not a bool. Path is not checked for null or empty here,
        // unlike QueueTrackAsync.
        var request = new { action = "next", paths = new[] { path }, play = "false" };
        await SendCommandAsync("nowplayingqueue", request);
    }
    
    /// <summary>
    /// Queues a track to play last
    /// </summary>
    /// <param name="path">File path of the track</param>
    public async Task QueueLastAsync(string path)
    {
        var request = new { action = "last", paths = new[] { path }, play = "false" };
        await SendCommandAsync("nowplayingqueue", request);
    }
    
    /// <summary>
    /// Queues a track at the end of the now playing list
    /// </summary>
    /// <param name="filePath">Path to the track file</param>
    public async Task QueueTrackAsync(string filePath)
    {
        // Rejects null or empty before anything is sent. The request is otherwise identical to
        // QueueLastAsync.
        if (string.IsNullOrEmpty(filePath))
        {
            throw new ArgumentException("File path is required for queue operations", nameof(filePath));
        }
        var request = new { action = "last", paths = new[] { filePath }, play = "false" };
        await SendCommandAsync("nowplayingqueue", request);
    }
    
    /// <summary>
    /// Plays a track immediately
    /// </summary>
    /// <param name="filePath">Path to the track file</param>
    public async Task PlayTrackNowAsync(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            throw new ArgumentException("File path is required for play operations", nameof(filePath));
        }
        // Uses a different context and shape from the queue methods: "operation"/"filePath"
        // instead of "action"/"paths".
        var request = new { operation = "now", filePath };
        await SendCommandAsync("libraryqueuetrack", request);
    }
    
    /// <summary>
    /// Clears the now playing list
    /// </summary>
    public async Task ClearQueueAsync()
    {
        await SendCommandAsync("nowplayinglistclear");
    }
    
    /// <summary>
    /// Plays a specific track at the given index in the now playing list
    /// </summary>
    /// <param name="index">Index of the track to play (0-based)</param>
    public async Task PlayAtIndexAsync(int index)
    {
        // Adds 1 to the index, same as PlayNowPlayingTrackAsync: index 0 is sent as 1.
        await SendCommandAsync("nowplayinglistplay", index + 1);
    }
    
    /// <summary>
    /// Removes a track from the now playing list
    /// </summary>
    /// <param name="index">Index of the track to remove (0-based)</param>
    public async Task RemoveFromQueueAsync(int index)
    {
        // Sent without the +1 shift applied by PlayAtIndexAsync.
        await SendCommandAsync("nowplayinglistremove", index);
    }
    
    /// <summary>
    /// Moves a track within the now playing list
    /// </summary>
    /// <param name="from">Current index of the track</param>
    /// <param name="to">Target index for the track</param>
    public async Task MoveQueueItemAsync(int from, int to)
    {
        await SendCommandAsync("nowplayinglistmove", new { from, to });
    }
    
    /// <summary>
    /// Queues an album at the end of current list (doesn't clear current list)
    /// </summary>
    /// <param name="album">Album name</param>
    /// <param name="artist">Artist name</param>
    public async Task QueueAlbumAsync(string album, string artist)
    {
        await SendCommandAsync("library_queue_album", new { album, artist });
    }
    
    /// <summary>
    /// Queues all tracks by an artist at the end of current list
    /// </summary>
    /// <param name="artist">Artist name</param>
    public async Task QueueArtistAsync(string artist)
    {
        await SendCommandAsync("library_queue_artist", new { artist });
    }
    
    /// <summary>
    /// Searches the library
    /// </summary>
    /// <param name="query">Search query</param>
    /// <param name="type">Type of search (track, album, artist, or all)</param>
    public async Task SearchLibraryAsync(string query, string type = "all")
    {
        await SendCommandAsync("library_search", new { query, type });
    }
    
    /// <summary>
    /// Gets library statistics including total tracks, albums, artists, etc.
    /// </summary>
    public async Task GetLibraryStatsAsync()
    {
        await SendCommandAsync("library_stats");
    }
    
    /// <summary>
    /// Creates a new playlist with the specified tracks
    /// </summary>
    /// <param name="name">Playlist name</param>
    /// <param name="tracks">List of track objects</param>
    public async Task CreatePlaylistAsync(string name, object tracks)
    {
        await SendCommandAsync("playlistadd", new { name, tracks });
    }

    /// <summary>
    /// Deletes a playlist
    /// </summary>
    /// <param name="url">Playlist URL in Winamp's library</param>
    public async Task DeletePlaylistAsync(string url)
    {
        await SendCommandAsync("playlistdelete", new { url });
    }

    /// <summary>
    /// Adds tracks to an existing playlist
    /// </summary>
    /// <param name="playlistUrl">Playlist URL in Winamp's library</param>
    /// <param name="tracks">List of track objects to add</param>
    public async Task AddTracksToPlaylistAsync(string playlistUrl, object tracks)
    {
        await SendCommandAsync("playlist_add_tracks", new { playlistUrl, tracks });
    }

    /// <summary>
    /// Requests tracks for a specific playlist (for editing)
    /// </summary>
    /// <param name="playlistUrl">Playlist URL in Winamp's library</param>
    public async Task RequestPlaylistTracksAsync(string playlistUrl)
    {
        await SendCommandAsync("playlist_tracks", new { url = playlistUrl });
    }
    
    /// <summary>
    /// Sends a command to Winamp
    /// </summary>
    /// <param name="context">Command context</param>
    /// <param name="data">Optional command data</param>
    private async Task SendCommandAsync(string context, object? data = null)
    {
        // Every command is a context name plus optional data; null data means the context alone.
        // Exceptions from SendMessageAsync reach the caller.
        var message = new SocketMessage(context, data);
        await _client.SendMessageAsync(message);
    }
    
    /// <summary>
    /// Tests whether the Winamp plugin is connected by sending a ping
    /// </summary>
    public async Task PingAsync()
    {
        await SendCommandAsync("ping");
    }
    
    /// <summary>
    /// Sets equalizer enabled state
    /// </summary>
    /// <param name="enabled">True to enable, false to disable</param>
    public async Task SetEqualizerEnabledAsync(bool enabled)
    {
        await SendCommandAsync("equalizer_enabled", enabled);
    }
    
    /// <summary>
    /// Sets a specific equalizer band value
    /// </summary>
    /// <param name="frequency">Frequency in Hz (e.g., 60, 170, 310, etc.)</param>
    /// <param name="value">Band value</param>
    public async Task SetEqualizerBandAsync(int frequency, int value)
    {
        // The band is identified by its frequency in Hz, not by a band index.
        await SendCommandAsync("equalizer_band", new { frequency, value });
    }
    
    /// <summary>
    /// Sets equalizer preamp value
    /// </summary>
    /// <param name="value">Preamp value</param>
    public async Task SetEqualizerPreampAsync(int value)
    {
        // Value is sent unclamped.
        await SendCommandAsync("equalizer_preamp", value);
    }
    
    /// <summary>
    /// Requests lyrics for the currently playing track
    /// </summary>
    public async Task RequestLyricsAsync()
    {
        await SendCommandAsync("nowplayinglyrics");
    }
    
    /// <summary>
    /// Saves lyrics to the current track's metadata
    /// </summary>
    /// <param name="lyrics">Lyrics text</param>
    public async Task SaveLyricsAsync(string lyrics)
    {
        // The lyrics text is sent as plain string data; an empty string is sent as is.
        await SendCommandAsync("nowplayinglyrics_save", lyrics);
    }
    
    /// <summary>
    /// Requests track tag editor information
    /// </summary>
    /// <param name="filePath">Path to the track file</param>
    public async Task RequestTrackTagsAsync(string filePath)
    {
        // The key is spelled "filepath" here and in track_tags_save, but "filePath" in
        // PlayTrackNowAsync.
        await SendCommandAsync("track_tags", new { filepath = filePath });
    }

    /// <summary>
    /// Writes edited tags for one file; the tags object is passed through as given.
    /// </summary>
    public async Task SaveTrackTagsAsync(string filePath, object tags)
    {
        await SendCommandAsync("track_tags_save", new { filepath = filePath, tags = tags });
    }
    
    /// <summary>
    /// Sends a player initiator action command to Winamp
    /// </summary>
    /// <param name="actionScript">ARiA action script</param>
    public async Task SendInitiatorActionAsync(string actionScript)
    {
        // Logged at Info, with the full script text, unlike the Debug logging used elsewhere.
        Logger.Info($"Sending ARiA command: playerinitiatoraction, Script: '{actionScript}'");
        await SendCommandAsync("playerinitiatoraction", actionScript);
    }
    
    /// <summary>
    /// Gets the list of available visualizers
    /// </summary>
    public async Task GetVisualizerListAsync()
    {
        Logger.Debug("Getting visualizer list");
        await SendCommandAsync("playervisualizerlist");
    }
    
    /// <summary>
    /// Shows or hides a visualizer
    /// </summary>
    /// <param name="name">Visualizer name</param>
    /// <param name="state">Display state (normal, fullscreen, or off)</param>
    public async Task ShowVisualizerAsync(string name, string state = "normal")
    {
        Logger.Debug($"Showing visualizer: {name} in {state} state");
        await SendCommandAsync("playervisualizer", new { name, state });
    }
    
    /// <summary>
    /// Hides the current visualizer
    /// </summary>
    public async Task HideVisualizerAsync()
    {
        Logger.Debug("Hiding visualizer");
        // An empty name together with state "off" is the hide request.
        await SendCommandAsync("playervisualizer", new { name = "", state = "off" });
    }

    /// <summary>
    /// Gets all podcast subscriptions
    /// </summary>
    public async Task GetPodcastSubscriptionsAsync()
    {
        Logger.Debug("Getting podcast subscriptions");
        await SendCommandAsync("podcastsubscriptions");
    }
    
    /// <summary>
    /// Gets episodes for a specific podcast subscription
    /// </summary>
    /// <param name="subscriptionId">The podcast subscription ID</param>
    public async Task GetPodcastEpisodesAsync(string subscriptionId)
    {
        Logger.Debug($"Getting podcast episodes for subscription: {subscriptionId}");
        // The subscription ID is sent as bare string data.
        await SendCommandAsync("podcastepisodes", subscriptionId);
    }
    
    /// <summary>
    /// Plays a podcast episode by its URL
    /// </summary>
    /// <param name="episodeUrl">The podcast episode URL</param>
    public async Task PlayPodcastEpisodeAsync(string episodeUrl)
    {
        Logger.Debug($"Playing podcast episode: {episodeUrl}");
        await SendCommandAsync("podcastplay", episodeUrl);
    }

    /// <summary>
    /// Subscribes to library events from the Winamp server.
    /// </summary>
    /// <param name="includeMetadata">Whether to include detailed item info in events</param>
    public async Task SubscribeToLibraryEventsAsync(bool includeMetadata = true)
    {
        // The event list is fixed; callers can only choose whether metadata is included.
        var subscription = new
        {
            events = new[] { "tagchanged", "fileadded", "filedeleted", "ratingchanged", "playcountchanged" },
            includeMetadata = includeMetadata
        };
        Logger.Info("Subscribing to library events");
        await SendCommandAsync("librarysubscribe", subscription);
    }

    /// <summary>
    /// Unsubscribes from library events from the Winamp server.
    /// </summary>
    public async Task UnsubscribeFromLibraryEventsAsync()
    {
        Logger.Info("Unsubscribing from library events");
        // Sent without data; no event list is needed to unsubscribe.
        await SendCommandAsync("libraryunsubscribe");
    }
}
