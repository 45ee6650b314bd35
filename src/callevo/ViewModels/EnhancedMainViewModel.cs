/*
 * Acts as the main view model between a remote-player socket connection and the UI, and keeps
 * three observable models (player, track, connection) in step with both sides. User commands such
 * as play, volume or rating either update a model first and then send the command through the
 * controller, or send first and then update. Incoming server messages travel from the socket
 * client's event through JSON parsing and a context switch into per-field update methods, which
 * overwrite the models with the server's values. The constructor subscribes to the client and
 * connection-manager events, restores saved host, port and zoom, and starts initialization without
 * awaiting it. Dispose removes those event subscriptions.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using RemoteViewer;
using RemoteViewer.Models;
using RemoteViewer.Networking;
using RemoteViewer.Protocol;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using callevo.Data.Entities;
using callevo.Data.Repositories;
using callevo.Services;

namespace callevo.ViewModels;

    /// <summary>
    /// Enhanced ViewModel that bridges all services with the UI
    /// </summary>
    public class EnhancedMainViewModel : INotifyPropertyChanged
    {
        private readonly SocketClient _client;
        private readonly RemoteController _controller;
        private readonly AppSettings _settings;
        private readonly IConnectionManager _connectionManager;
        private readonly ILibraryService _libraryService;
        private readonly ISearchService _searchService;
        private readonly ILibraryRepository _libraryRepository;
        /// <summary>
        /// Position in AppConstants.Zoom.LEVELS used by CycleZoomLevel; it starts at 0 and
        /// SetZoomLevel moves it only when the requested zoom matches an entry.
        /// </summary>
        private int _currentZoomIndex;

        #region Models
        
        /// <summary>
        /// The three models are created once in the constructor and never replaced, so UI bindings
        /// keep the same instances; on disconnect they are cleared through Reset instead.
        /// </summary>
        public PlayerState Player { get; }
        public TrackInfo Track { get; }
        public RemoteViewer.Models.ConnectionState Connection { get; }
        
        #endregion
        
        #region Sub-ViewModels
        
        /// <summary>
        /// Sub-view model over the connection manager; InitializeAsync uses it to load saved
        /// connections and auto-connect.
        /// </summary>
        public ConnectionManagerViewModel ConnectionManager { get; }
        public LibraryViewModel Library { get; }
        #endregion
        
        #region Additional Properties
        
        /// <summary>
        /// Changes smaller than 0.01 are ignored, so setting 1.005 while at 1.0 raises no
        /// notification; a real change also notifies ZoomPercentText, which is derived from this
        /// value.
        /// </summary>
        public float CurrentZoom
        {
            get => _currentZoom;
            set
            {
                if (Math.Abs(_currentZoom - value) > 0.01f)
                {
                    _currentZoom = value;
                    OnPropertyChanged(nameof(CurrentZoom));
                    OnPropertyChanged(nameof(ZoomPercentText));
                }
            }
        }
        
        /// <summary>
        /// Truncates to a whole percent, for example 1.25 gives 125 and the text "🔍 125%".
        /// </summary>
        public string ZoomPercentText => $"🔍 {(int)(CurrentZoom * 100)}%";
        
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }
        
        public bool IsInitialized
        {
            get => _isInitialized;
            private set => SetProperty(ref _isInitialized, value);
        }
        
        private float _currentZoom = 1.0f;
        private string _statusMessage = "Ready";
        private bool _isInitialized;
        #endregion


        #region Constructor
        
        /// <summary>
        /// Primary constructor for dependency injection
        /// </summary>
        public EnhancedMainViewModel(
            SocketClient client,
            RemoteController controller,
            AppSettings settings,
            IConnectionManager connectionManager,
            ILibraryService libraryService,
            ISearchService searchService,
            IServiceProvider serviceProvider,
            ILibraryRepository libraryRepository)
        {
            // Settings are loaded and event handlers attached only after every field and model
            // below exists, because the handlers and LoadSettings write into Player, Track and
            // Connection.
            _client = client;
            _controller = controller;
            _settings = settings;
            _connectionManager = connectionManager;
            _libraryService = libraryService;
            _searchService = searchService;
            _libraryRepository = libraryRepository;
            
            // Initialize models
            Player = new PlayerState();
            Track = new TrackInfo();
            Connection = new RemoteViewer.Models.ConnectionState();
            
            // Initialize sub-ViewModels
            ConnectionManager = new ConnectionManagerViewModel(connectionManager);
            Library = new LibraryViewModel(libraryService, searchService, serviceProvider);
            
            // Subscribe to events
            _client.ConnectionChanged += OnConnectionChanged;
            _client.MessageReceived += OnMessageReceived;
            _connectionManager.ConnectionStateChanged += OnConnectionManagerStateChanged;
            
            // Load settings
            LoadSettings();
            
            // Initialize async
            _ = InitializeAsync();
        }

        
        #endregion

        #region Initialization
        
        /// <summary>
        /// Initialize the view model and load saved connections
        /// </summary>
        public async Task InitializeAsync()
        {
            // Any exception from loading or auto-connecting lands in the catch, so IsInitialized
            // stays false and StatusMessage carries the error.
            try
            {
                StatusMessage = "Initializing...";
                
                // Load saved connections
                await ConnectionManager.LoadConnectionsAsync();
                
                // Try to auto-connect to default connection
                var defaultConnection = await _connectionManager.GetDefaultConnectionAsync();
                // With no default connection, initialization still finishes with IsInitialized
                // true and no connect attempt.
                if (defaultConnection != null)
                {
                    // The auto-connect goes through the connection manager, not this class's
                    // ConnectAsync; the resulting state comes back through
                    // OnConnectionManagerStateChanged.
                    ConnectionManager.SelectedConnection = defaultConnection;
                    StatusMessage = $"Auto-connecting to {defaultConnection}...";
                    await ConnectionManager.ConnectAsync();
                }
                
                IsInitialized = true;
                StatusMessage = "Ready";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Initialization failed: {ex.Message}";
            }
        }
        
        #endregion
        
        #region Connection Management
        
        /// <summary>
        /// Connect to MusicBee Remote
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            try
            {
                // Host and port come from Connection, which LoadSettings or
                // OnConnectionManagerStateChanged filled in.
                var success = await _client.ConnectAsync(Connection.Host, Connection.Port, false);
                // On success the endpoint is saved and the full initial state is requested before
                // the status reports the connection.
                if (success)
                {
                    // Save connection settings
                    _settings.SaveConnection(Connection.Host, Connection.Port, "", null);

                    // Request initial state
                    await RequestInitialState();

                    StatusMessage = $"Connected to {Connection.Host}:{Connection.Port}";
                }
                else
                {
                    StatusMessage = "Failed to connect";
                }
                return success;
            }
            catch (Exception ex)
            {
                // This catch also receives exceptions from RequestInitialState, so a socket that
                // did connect can still report an error and return false.
                Connection.StatusMessage = $"Connection error: {ex.Message}";
                StatusMessage = $"Connection error: {ex.Message}";
                return false;
            }
        }
        
        /// <summary>
        /// Disconnect from MusicBee
        /// </summary>
        public void Disconnect()
        {
            // Sets the status directly; OnConnectionChanged clears the models once the client
            // raises its disconnect event.
            _client.Disconnect(false);
            StatusMessage = "Disconnected";
        }
        
        /// <summary>
        /// Toggle connection state
        /// </summary>
        public async Task ToggleConnectionAsync()
        {
            // Decides from Connection.IsConnected, which both OnConnectionChanged and
            // OnConnectionManagerStateChanged maintain.
            if (Connection.IsConnected)
            {
                Disconnect();
            }
            else
            {
                await ConnectAsync();
            }
        }

        /// <summary>
        /// Request initial state from server
        /// </summary>
        private async Task RequestInitialState()
        {
            // Each request is awaited in turn; replies come back as messages and are applied in
            // ProcessMessage under contexts such as pluginversion, playerstatus and
            // nowplayingcover.
            await _controller.RequestPluginVersionAsync();
            await _controller.RequestPluginInstanceIdAsync();
            await _controller.RequestPlayerStatusAsync();
            await _controller.RequestVolumeAsync();
            await _controller.RequestNowPlayingAsync();
            await _controller.RequestCoverAsync();
            await _controller.RequestTrackRatingAsync();
            await _controller.RequestTrackLoveStatusAsync();
        }
        
        #endregion
        
        #region Playback Control
        
        public async Task PlayPauseAsync()
        {
            await _controller.PlayPauseAsync();
            // The local play flag flips only after the command is sent; a later playerstatus
            // message overwrites it with the server's actual state.
            Player.IsPlaying = !Player.IsPlaying;
            StatusMessage = Player.IsPlaying ? "Playing" : "Paused";
        }
        
        public async Task PreviousTrackAsync()
        {
            await _controller.PreviousAsync();
            StatusMessage = "Previous track";
        }
        
        public async Task NextTrackAsync()
        {
            await _controller.NextAsync();
            StatusMessage = "Next track";
        }
        
        public async Task StopPlaybackAsync()
        {
            await _controller.StopAsync();
            // Stopping also rewinds the local position to 0 without waiting for a position
            // message.
            Player.IsPlaying = false;
            Player.CurrentPositionMs = 0;
            StatusMessage = "Stopped";
        }
        
        public async Task SetVolumeAsync(int volume)
        {
            // The model changes before the command is sent, so the UI reflects the new volume at
            // once; a playerstatus or playervolume message can overwrite it later.
            Player.Volume = volume;
            await _controller.SetVolumeAsync(volume);
            StatusMessage = $"Volume: {volume}%";
        }
        
        public async Task ToggleMuteAsync()
        {
            // The flag is flipped before the await, and that new value is what gets sent; if the
            // send throws, the flipped value stays in the model.
            Player.IsMuted = !Player.IsMuted;
            await _controller.SetMuteAsync(Player.IsMuted);
            StatusMessage = Player.IsMuted ? "Muted" : "Unmuted";
        }
        
        public async Task ToggleShuffleAsync()
        {
            Player.IsShuffled = !Player.IsShuffled;
            await _controller.SetShuffleAsync(Player.IsShuffled);
            StatusMessage = Player.IsShuffled ? "Shuffle On" : "Shuffle Off";
        }
        
        public async Task ToggleRepeatAsync()
        {
            // Cycles through three enum values by integer value, for example value 2 becomes (2 +
            // 1) % 3 = 0.
            var nextMode = (RepeatMode)(((int)Player.RepeatMode + 1) % 3);
            Player.RepeatMode = nextMode;
            await _controller.SetRepeatAsync(nextMode);
            StatusMessage = $"Repeat: {nextMode}";
        }
        
        public async Task ToggleAutoDjAsync()
        {
            Player.IsAutoDjEnabled = !Player.IsAutoDjEnabled;
            await _controller.SetAutoDjAsync(Player.IsAutoDjEnabled);
            StatusMessage = Player.IsAutoDjEnabled ? "Auto DJ On" : "Auto DJ Off";
        }
        
        #endregion
        
        #region Track Management
        
        public async Task SetTrackRatingAsync(float rating)
        {
            // Set locally before sending; a later nowplayingrating message replaces it with the
            // server's value.
            Track.Rating = rating;
            await _controller.SetTrackRatingAsync(rating);
            StatusMessage = $"Rating: {rating} stars";
        }
        
        public async Task ToggleTrackLoveAsync()
        {
            // Flipped before sending, like the player toggles; a nowplayinglfmrating message can
            // overwrite it.
            Track.IsLoved = !Track.IsLoved;
            await _controller.SetTrackLoveAsync(Track.IsLoved);
            StatusMessage = Track.IsLoved ? "Track loved" : "Track unloved";
        }
        
        public async Task RefreshAlbumArtAsync()
        {
            // Only sends the request; the image arrives later as a nowplayingcover message handled
            // by UpdateAlbumArt.
            await _controller.RequestCoverAsync();
            StatusMessage = "Refreshing album art...";
        }
        #endregion
        
        #region Library Management

        public async Task SyncLibraryAsync()
        {
            // The guard reads the local connection flag, so a sync is refused until one of the
            // connection handlers has marked the connection as open.
            if (!Connection.IsConnected)
            {
                StatusMessage = "Not connected to MusicBee";
                return;
            }

            try
            {
                StatusMessage = "Starting library sync...";
                // Failures from the library view model surface here as a status message rather
                // than as an exception to the caller.
                await Library.SyncLibraryAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Library sync failed: {ex.Message}";
            }
        }

        public async Task ShowPlaylistsAsync()
        {
            // Only sends the request and sets the status; the reply arrives later through the
            // socket's message event.
            await _controller.GetPlaylistsAsync();
            StatusMessage = "Loading playlists...";
        }

        public async Task ShowNowPlayingListAsync()
        {
            await _controller.GetNowPlayingListAsync(0, 500);
            StatusMessage = "Loading now playing list...";
        }
        #endregion
        
        #region Zoom Controls
        
        public void CycleZoomLevel()
        {
            // Wraps around the level list, for example with four levels index 3 goes back to 0,
            // and the chosen level is saved at once.
            _currentZoomIndex = (_currentZoomIndex + 1) % AppConstants.Zoom.LEVELS.Length;
            CurrentZoom = AppConstants.Zoom.LEVELS[_currentZoomIndex];
            _settings.ZoomLevel = CurrentZoom;
            _settings.Save();
            StatusMessage = $"Zoom: {ZoomPercentText}";
        }
        
        public void SetZoomLevel(float zoom)
        {
            // Values outside 0.5 to 1.5 are ignored without any status change.
            if (zoom >= 0.5f && zoom <= 1.5f)
            {
                CurrentZoom = zoom;
                
                // Find closest zoom level index
                for (int i = 0; i < AppConstants.Zoom.LEVELS.Length; i++)
                {
                    // Takes the first level within 0.01 of the request; when none matches, the
                    // index keeps its old value, so the next CycleZoomLevel steps from there.
                    if (Math.Abs(AppConstants.Zoom.LEVELS[i] - zoom) < 0.01f)
                    {
                        _currentZoomIndex = i;
                        break;
                    }
                }
                
                _settings.ZoomLevel = CurrentZoom;
                _settings.Save();
            }
        }
        
        #endregion
        
        #region Event Handlers
        
        /// <summary>
        /// Handle connection state changes
        /// </summary>
        private void OnConnectionChanged(object? sender, bool connected)
        {
            // Raised by the socket client with the new connected flag.
            Connection.IsConnected = connected;
            // On disconnect both models are reset so no stale track or player data stays visible.
            if (!connected)
            {
                // Clear state on disconnect
                Player.Reset();
                Track.Reset();
                StatusMessage = "Disconnected";
            }
            else
            {
                StatusMessage = "Connected";
            }
        }
        
        /// <summary>
        /// Handle connection manager state changes
        /// </summary>
        private void OnConnectionManagerStateChanged(object? sender, ConnectionEventArgs e)
        {
            // Host and port are copied only when the event carries a connection, so later
            // ConnectAsync calls and ToggleConnectionAsync target that endpoint.
            if (e.Connection != null)
            {
                Connection.Host = e.Connection.Host;
                Connection.Port = e.Connection.Port;
            }
            
            Connection.IsConnected = e.IsConnected;
            // A null message falls back to a generic status text.
            StatusMessage = e.Message ?? "Connection state changed";
        }
        
        /// <summary>
        /// Handle messages from the server
        /// </summary>
        private void OnMessageReceived(object? sender, string message)
        {
            // Messages for which FromJson yields null are dropped without any status change.
            var socketMessage = SocketMessage.FromJson(message);
            if (socketMessage == null) return;
            
            ProcessMessage(socketMessage);
        }
            
            
        #endregion
        
        #region Message Processing
        
        /// <summary>
        /// Process incoming messages and update state
        /// </summary>
        private void ProcessMessage(SocketMessage message)
        {
            // Dispatches on the message context; contexts not listed here leave every model
            // unchanged.
            switch (message.Context)
            {
                case "nowplayingtrack":
                    UpdateNowPlaying(message.Data);
                    break;
                case "playerstatus":
                    UpdatePlayerStatus(message.Data);
                    break;
                case "playervolume":
                    UpdateVolume(message.Data);
                    break;
                case "nowplayingposition":
                    UpdatePosition(message.Data);
                    break;
                case "nowplayingcover":
                    UpdateAlbumArt(message.Data);
                    break;
                case "nowplayinglfmrating":
                    UpdateTrackLoveStatus(message.Data);
                    break;
                case "nowplayingrating":
                    UpdateTrackRatingStatus(message.Data);
                    break;
                case "nowplayingdetails":
                    UpdateSongDetails(message.Data);
                    break;
                case "pluginversion":
                    if (message.Data != null)
                    {
                        // Any non-null payload is stored as text; the fallback applies only when
                        // ToString returns null.
                        Player.PluginVersion = message.Data.ToString() ?? "Unknown";
                        StatusMessage = $"Plugin version: {Player.PluginVersion}";
                    }
                    break;
                case "plugininstanceid":
                    if (message.Data != null)
                    {
                        var instanceId = message.Data.ToString() ?? "";
                        Player.PluginInstanceId = instanceId;

                        // Check if server changed by comparing with saved instance ID
                        var settings = AppSettings.Load();
                        if (settings.LastConnection != null)
                        {
                            // If we have a different instance ID, the server changed
                            var serverChanged = settings.UpdateConnectionInstanceId(
                                settings.LastConnection.Host,
                                settings.LastConnection.Port,
                                instanceId);

                            // Only when the stored instance id differs is the cache warning shown
                            // and PluginInstanceIdChanged raised with the new id.
                            if (serverChanged)
                            {
                                StatusMessage = "Server changed - library cache may be stale";
                                PluginInstanceIdChanged?.Invoke(this, instanceId);
                            }
                        }
                    }
                    break;
            }
        }

        // Event to notify when server instance ID changes
        public event EventHandler<string>? PluginInstanceIdChanged;
        
        /// <summary>
        /// Update now playing information
        /// </summary>
        private void UpdateNowPlaying(object? data)
        {
            // Payloads that are not JSON objects are ignored; missing fields become empty strings.
            if (data is JObject info)
            {
                Track.Title = info["title"]?.ToString() ?? "";
                    Track.Artist = info["artist"]?.ToString() ?? "";
                    Track.Album = info["album"]?.ToString() ?? "";
                    Track.Year = info["year"]?.ToString() ?? "";
                    Track.Genre = info["genre"]?.ToString() ?? "";

                    // Request cover, rating, love status, and song details
                    if (Track.HasTrack)
                    {
                        StatusMessage = $"Now playing: {Track.Artist} - {Track.Title}";

                        // Reset track rating state immediately
                        // The actual rating values will come from the API response
                        Track.Rating = 0.0f;
                        Track.IsLoved = false;

                        // Update track in database with current NowPlaying data
                        // This ensures album artist is preserved from the server
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // Each field accepts several key spellings in order, for example
                                // the track number is read from trackNo, then track_no, then
                                // track, and defaults to 0 when none is present.
                                var albumArtist = info["albumArtist"]?.ToString() ?? info["album_artist"]?.ToString();
                                var rating = info.Value<float?>("rating") ?? 0f;
                                var bitrate = info.Value<int?>("bitrate") ?? 0;
                                var format = info["format"]?.ToString() ?? info["codec"]?.ToString();
                                var trackNo = info.Value<int?>("trackNo") ?? info.Value<int?>("track_no") ?? info.Value<int?>("track") ?? 0;
                                var discNo = info.Value<int?>("discNo") ?? info.Value<int?>("disc_no") ?? info.Value<int?>("disc") ?? 0;

                                await _libraryRepository.UpdateTrackFromNowPlayingAsync(
                                    Track.Title, Track.Artist, Track.Album,
                                    albumArtist, Track.Year, Track.Genre,
                                    rating, bitrate, format, trackNo, discNo);
                            }
                            catch (Exception)
                            {
                                // Silently fail - non-critical
                            }
                        });

                        // Asks for cover, rating, love status and details for the new track; their
                        // replies are applied by the matching update methods.
                        _ = Task.Run(async () =>
                        {
                            await _controller.RequestCoverAsync();
                            await _controller.RequestTrackRatingAsync();
                            await _controller.RequestTrackLoveStatusAsync();
                            await _controller.RequestSongDetailsAsync();
                        });
                    }
                    else
                    {
                        // When Track.HasTrack is false the whole track model is reset instead.
                        Track.Reset();
                        StatusMessage = "No track playing";
                    }
                }
        }
            
        /// <summary>
        /// Update player status
        /// </summary>
        private void UpdatePlayerStatus(object? data)
        {
            // Non-object payloads are ignored.
            if (data is JObject status)
            {
                var repeat = status.Value<string>("playerrepeat");
                var mute = status.Value<string>("playermute");
                var shuffle = status.Value<string>("playershuffle");
                // A missing volume becomes 0, and mute and shuffle are on only for the exact text
                // "on".
                var volume = status.Value<int?>("playervolume") ?? 0;
                var playerState = status.Value<string>("playerstate");

                Player.IsMuted = mute == "on";
                Player.IsShuffled = shuffle == "on";
                Player.Volume = volume;
                // Any repeat text other than "all" or "one", including a missing value, maps to
                // Off; for example "one" gives RepeatMode.One.
                Player.RepeatMode = repeat switch
                {
                    "all" => RepeatMode.All,
                    "one" => RepeatMode.One,
                    _ => RepeatMode.Off
                };

                // An empty or missing player state leaves IsPlaying as it was; otherwise the
                // comparison ignores case, so "Playing" counts as playing.
                if (!string.IsNullOrEmpty(playerState))
                {
                    Player.IsPlaying = playerState.Equals("playing", StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>
        /// Update volume level
        /// </summary>
        private void UpdateVolume(object? data)
        {
            // The payload is parsed as text, so "75" sets volume 75 and a non-numeric or null
            // payload leaves the volume unchanged.
            if (int.TryParse(data?.ToString(), out int volume))
            {
                Player.Volume = volume;
            }
        }

        /// <summary>
        /// Update playback position
        /// </summary>
        private void UpdatePosition(object? data)
        {
            if (data is Newtonsoft.Json.Linq.JObject posData)
            {
                // Missing position fields become 0, so a payload without a total also sets the
                // total to 0.
                Player.CurrentPositionMs = posData.Value<int?>("current") ?? 0;
                Player.TotalPositionMs = posData.Value<int?>("total") ?? 0;
            }
        }
        
        /// <summary>
        /// Update album art
        /// </summary>
        private void UpdateAlbumArt(object? data)
        {
            try
            {
                // Stays null when no usable cover is found, which clears the art further down.
                string? base64Data = null;

                // New format: data is just the string (covers data)
                if (data is string coverData)
                {
                    base64Data = coverData;
                }
                // Legacy format: data is JObject with status and cover fields
                else if (data is JObject coverObj)
                {
                    // An object with a status that is not 200, 404 or 1 leaves base64Data null, so
                    // the art is cleared below.
                    var status = coverObj.Value<int?>("status");
                    if (status == 200)
                    {
                        // New cover data
                        base64Data = coverObj.Value<string>("cover");
                    }
                    else if (status == 404)
                    {
                        // Album art was deleted
                        Track.AlbumArt = null;
                        return;
                    }
                    else if (status == 1)
                    {
                        // Silence - no album art for current track, but don't clear existing art
                        return;
                    }
                }

                if (!string.IsNullOrEmpty(base64Data))
                {
                    // Bad base64 or unreadable image bytes throw here and are handled by the
                    // catch, which clears the art.
                    var bytes = Convert.FromBase64String(base64Data);
                    using var ms = new MemoryStream(bytes);
                    using var img = Image.FromStream(ms);
                    // The image is copied into a new Bitmap because the stream and the image
                    // loaded from it are disposed when this block ends.
                    Track.AlbumArt = new Bitmap(img);
                    StatusMessage = "Album art loaded";
                }
                else
                {
                    // Reached with an empty string, a status 200 object without a cover, or a
                    // payload of any other type.
                    Track.AlbumArt = null;
                }
            }
            catch
            {
                // Invalid image data, clear album art
                Track.AlbumArt = null;
            }
        }

        /// <summary>
        /// Update track love status
        /// </summary>
        private void UpdateTrackLoveStatus(object? data)
        {
            // bool.TryParse accepts "true" or "false" in any letter case; any other payload leaves
            // the love flag unchanged.
            if (bool.TryParse(data?.ToString(), out bool loved))
            {
                Track.IsLoved = loved;
            }
        }

        /// <summary>
        /// Update track rating from server
        /// </summary>
        private void UpdateTrackRatingStatus(object? data)
        {
            // Parsing uses the current culture's number format; a payload that does not parse
            // leaves the rating unchanged.
            if (float.TryParse(data?.ToString(), out float rating))
            {
                Track.Rating = rating;
            }
        }

        /// <summary>
        /// Update song details (bitrate, format, etc.)
        /// </summary>
        private void UpdateSongDetails(object? data)
        {
            if (data is JObject details)
            {
                // Only the bitrate is read, as text; a missing value becomes an empty string.
                Track.Bitrate = details.Value<string>("bitrate") ?? "";
            }
        }
        
        #endregion
        
        #region Settings
        
        private void LoadSettings()
        {
            // Restores the last saved endpoint so ConnectAsync and the status text have a host and
            // port before any connection event.
            if (_settings.LastConnection != null)
            {
                Connection.Host = _settings.LastConnection.Host;
                Connection.Port = _settings.LastConnection.Port;
            }
            
            // Only stored zoom values above 0.5 and up to 1.5 are restored; otherwise CurrentZoom
            // keeps its default of 1.0.
            if (_settings.ZoomLevel > 0.5f && _settings.ZoomLevel <= 1.5f)
            {
                SetZoomLevel(_settings.ZoomLevel);
            }
        }
        
        #endregion
        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises no notification when the value is unchanged; otherwise it
        /// stores the value and notifies using the caller's property name.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #endregion


        #region Cleanup

        /// <summary>
        /// Disposes the track model first, then detaches every handler attached in the constructor
        /// so the client and connection manager no longer call into this instance.
        /// </summary>
        public void Dispose()
        {
            // Dispose model resources
            Track.Dispose();
            
            // Unsubscribe from events
            _client.ConnectionChanged -= OnConnectionChanged;
            _client.MessageReceived -= OnMessageReceived;
            _connectionManager.ConnectionStateChanged -= OnConnectionManagerStateChanged;
        }

        #endregion
    }
