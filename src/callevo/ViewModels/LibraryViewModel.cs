/*
 * Backs a music library browser with five observable collections (artists, albums, tracks, genres,
 * playlists), and the selected tab index decides which one a load or search refills. Setting
 * SearchQuery or SelectedTabIndex starts background work on the thread pool. Sync progress and
 * completion arrive as library-service events and are marshalled to the first open form when
 * needed. IsLoading and IsSyncing are written to their fields at once, with notifications posted
 * to the synchronization context captured at construction. Searches pass through a one-slot gate
 * plus a version counter, so only the newest query reaches the search service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using callevo.Data;
using callevo.Data.Entities;
using callevo.Protocol;
using callevo.Services;
using RemoteViewer.Networking;

namespace callevo.ViewModels;

/// <summary>
/// Exposes its state for binding through INotifyPropertyChanged. Construct it on the UI thread if
/// IsLoading and IsSyncing notifications should arrive there, because the synchronization context
/// is taken from the constructing thread.
/// </summary>
public class LibraryViewModel : INotifyPropertyChanged
{
    private readonly ILibraryService _libraryService;
    private readonly ISearchService _searchService;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// SynchronizationContext.Current of the constructing thread. It is null when the object is
    /// built on a thread without one, and then SetIsLoading and SetIsSyncing raise notifications
    /// inline on whatever thread changes the flag.
    /// </summary>
    private readonly SynchronizationContext? _syncContext;
    /// <summary>
    /// One-shot timer created by StartLoadingWatchdog and disposed by StopLoadingWatchdog; at most
    /// one is held at a time.
    /// </summary>
    private System.Threading.Timer? _loadingWatchdog;

    private readonly ObservableCollection<CachedTrack> _tracks;
    private readonly ObservableCollection<CachedAlbum> _albums;
    private readonly ObservableCollection<CachedArtist> _artists;
    private readonly ObservableCollection<CachedGenre> _genres;
    private readonly ObservableCollection<CachedPlaylist> _playlists;

    private string _searchQuery;
    private bool _isSyncing;
    private bool _isLoading;
    private string _statusMessage;
    private LibraryStats? _libraryStats;
    private int _selectedTabIndex;
    private int _currentPage;
    private int _syncProgressValue;
    /// <summary>
    /// Incremented on every SearchQuery change and again by ClearSearchAsync. A queued search runs
    /// only if the value it captured is still the current one, and _searchGate keeps searches and
    /// ClearSearchAsync's reload from overlapping.
    /// </summary>
    private int _searchVersion;
    private readonly SemaphoreSlim _searchGate = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Every loader asks the library service for offset 0 with this count, so each call requests
    /// the whole set in one go.
    /// </summary>
    private const int PageSize = int.MaxValue;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<CachedTrack> Tracks => _tracks;
    public ObservableCollection<CachedAlbum> Albums => _albums;
    public ObservableCollection<CachedArtist> Artists => _artists;
    public ObservableCollection<CachedGenre> Genres => _genres;
    public ObservableCollection<CachedPlaylist> Playlists => _playlists;

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            // SetProperty returns false for an unchanged value, so assigning the same text again
            // starts no search.
            if (SetProperty(ref _searchQuery, value))
            {
                var version = Interlocked.Increment(ref _searchVersion);
                _ = Task.Run(async () =>
                {
                    await _searchGate.WaitAsync();
                    // The counter is re-read after the gate is acquired, which drops stale
                    // queries. Typing "a", "ab", "abc" gives versions 1, 2 and 3; if search 1
                    // holds the gate, task 2 wakes to find 3 and skips, and only task 3 searches.
                    // Exceptions are logged because nothing awaits the discarded task.
                    try { if (version == Volatile.Read(ref _searchVersion)) await PerformSearchAsync(); }
                    catch (Exception ex) { Logger.Error(ex, "Search failed"); }
                    finally { _searchGate.Release(); }
                });
            }
        }
    }

    public bool IsSyncing
    {
        get => _isSyncing;
        private set => SetProperty(ref _isSyncing, value);
    }

    public int SyncProgressValue
    {
        get => _syncProgressValue;
        private set => SetProperty(ref _syncProgressValue, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public LibraryStats? LibraryStats
    {
        get => _libraryStats;
        private set => SetProperty(ref _libraryStats, value);
    }

    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            if (SetProperty(ref _selectedTabIndex, value))
            {
                // A tab change reloads on the thread pool. LoadCurrentTabDataAsync runs a search
                // instead when a query is set, so the new tab shows filtered results.
                _ = Task.Run(async () =>
                {
                    try { await LoadCurrentTabDataAsync(); }
                    catch (Exception ex) { Logger.Error(ex, "Failed to load tab data"); }
                });
            }
        }
    }

    public int CurrentPage
    {
        get => _currentPage;
        private set => SetProperty(ref _currentPage, value);
    }

    /// <summary>
    /// These are computed rather than stored, so OnPropertyChanged re-raises them whenever
    /// IsSyncing or IsLoading changes.
    /// </summary>
    public bool CanSync => !IsSyncing && !IsLoading;
    public bool CanLoadMore => !IsLoading;
    public bool HasSearchQuery => !string.IsNullOrWhiteSpace(SearchQuery);

    public IServiceProvider ServiceProvider => _serviceProvider;

    public LibraryViewModel(
        ILibraryService libraryService,
        ISearchService searchService,
        IServiceProvider serviceProvider)
    {
        _libraryService = libraryService;
        _searchService = searchService;
        _serviceProvider = serviceProvider;
        _syncContext = SynchronizationContext.Current;
        
        _tracks = new ObservableCollection<CachedTrack>();
        _albums = new ObservableCollection<CachedAlbum>();
        _artists = new ObservableCollection<CachedArtist>();
        _genres = new ObservableCollection<CachedGenre>();
        _playlists = new ObservableCollection<CachedPlaylist>();
        _searchQuery = string.Empty;
        _statusMessage = "Ready";
        
        // Progress and completion events from the service drive IsSyncing, SyncProgressValue and
        // StatusMessage; see OnSyncProgress and OnSyncCompleted.
        _libraryService.SyncProgress += OnSyncProgress;
        _libraryService.SyncCompleted += OnSyncCompleted;
        
        _ = Task.Run(async () =>
        {
            // The initial load runs off the constructor: stats first, then the current tab
            // (artists, since the tab index starts at 0). If either throws, IsLoading is forced
            // back to false so CanSync and CanLoadMore are not left false.
            try { await LoadLibraryStatsAsync(); await LoadCurrentTabDataAsync(); }
            catch (Exception ex) { Logger.Error(ex, "Failed to load initial library data"); SetIsLoading(false); }
        });
    }

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    public async Task SyncLibraryAsync()
    {
        Logger.Info($"SyncLibraryAsync: Starting... CanSync={CanSync}, IsSyncing={IsSyncing}, IsLoading={IsLoading}");
        
        // Clears a view-model syncing flag that is true while the service reports no sync in
        // progress, so the CanSync check below does not block every later attempt.
        if (IsSyncing && !_libraryService.IsSyncing)
        {
            Logger.Warn("SyncLibraryAsync: IsSyncing was stuck true, resetting");
            SetIsSyncing(false);
            OnPropertyChanged(nameof(CanSync));
        }
        
        // A sync is refused while either a sync or a load is active.
        if (!CanSync)
        {
            Logger.Info("SyncLibraryAsync: Cannot sync - CanSync is false");
            return;
        }
        
        try
        {
            Logger.Debug("SyncLibraryAsync: Getting socket client...");
            // The socket client is optional. When it is registered, its NetworkActivity events
            // become byte-count status text while the service call runs, and the handler is
            // removed after the call returns.
            var socketClient = _serviceProvider.GetService<SocketClient>();
            if (socketClient != null)
            {
                Logger.Debug("SyncLibraryAsync: Socket client found, subscribing to network activity");
                socketClient.NetworkActivity += OnNetworkActivity;
            }
            else
            {
                Logger.Warn("SyncLibraryAsync: Socket client is null");
            }
            
            Logger.Info("SyncLibraryAsync: Calling _libraryService.SyncLibraryAsync()");
            // No cancellation token is passed. IsSyncing is not set here; it turns true on the
            // first SyncProgress event and false on SyncCompleted.
            await _libraryService.SyncLibraryAsync(default(CancellationToken));
            
            if (socketClient != null)
            {
                socketClient.NetworkActivity -= OnNetworkActivity;
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "SyncLibraryAsync error");
            // On failure only the status text changes; IsSyncing is left to the service's events
            // and to the stale-flag check above.
            StatusMessage = "Sync failed: " + ex.Message;
        }
    }
    
    /// <summary>
    /// Builds the running total and rate text with the event args' own formatting helpers.
    /// </summary>
    private void OnNetworkActivity(object? sender, NetworkActivityEventArgs e)
    {
        var received = e.FormatBytes(e.TotalBytesReceived);
        var speed = e.FormatBytesPerSecond();
        StatusMessage = $"Syncing... {received} received @ {speed}";
    }

    public async Task LoadCurrentTabDataAsync()
    {
        // With a query set, the tab shows search results instead of the full list.
        // PerformSearchAsync calls back here when the query is blank, and both use the same
        // whitespace test, so the two never hand off to each other endlessly.
        if (HasSearchQuery)
        {
            await PerformSearchAsync();
            return;
        }

        SetIsLoading(true);
        // CurrentPage is reset to 0 on each full reload.
        CurrentPage = 0;

        try
        {
            // Tab indices are 0 artists, 1 albums, 2 tracks, 3 genres and 4 playlists. Any other
            // value loads nothing but still toggles IsLoading.
            switch (SelectedTabIndex)
            {
                case 0:
                    await LoadArtistsAsync();
                    break;
                case 1:
                    await LoadAlbumsAsync();
                    break;
                case 2:
                    await LoadTracksAsync();
                    break;
                case 3:
                    await LoadGenresAsync();
                    break;
                case 4:
                    await LoadPlaylistsAsync();
                    break;
            }
        }
        catch (Exception ex)
        {
            // Only LoadTracksAsync and LoadPlaylistsAsync let exceptions reach this catch; the
            // artist, album and genre loaders catch and report their own.
            StatusMessage = "Failed to load data: " + ex.Message;
        }
        finally
        {
            // The finally guarantees IsLoading returns to false, which is what re-enables CanSync
            // and CanLoadMore.
            SetIsLoading(false);
        }
    }

    public async Task LoadMoreAsync()
    {
        // Guarded by CanLoadMore, so a call made during a load returns at once.
        if (!CanLoadMore) return;
        
        SetIsLoading(true);
        // CurrentPage is incremented before loading and decremented in the catch if the loader
        // throws, so a failed attempt leaves the counter where it was.
        CurrentPage++;

        try
        {
            switch (SelectedTabIndex)
            {
                case 0:
                    await LoadArtistsAsync(append: false);
                    break;
                case 1:
                    await LoadAlbumsAsync(append: false);
                    break;
                case 2:
                    await LoadTracksAsync(append: false);
                    break;
                case 3:
                    await LoadGenresAsync(append: false);
                    break;
                case 4:
                    await LoadPlaylistsAsync(append: false);
                    break;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Failed to load more data: " + ex.Message;
            CurrentPage--;
        }
        finally
        {
            SetIsLoading(false);
        }
    }

    public async Task ClearSearchAsync()
    {
        // When the query is already empty the setter does nothing and queues no task; the reload
        // below still runs.
        SearchQuery = string.Empty;
        // The setter above queued a search with a new version, and this extra increment makes that
        // version stale. For example, the setter leaves 5, this makes 6, and the queued task
        // compares 5 with 6 and does nothing. Waiting on the gate then lets any running search
        // finish before the unfiltered reload.
        Interlocked.Increment(ref _searchVersion);
        await _searchGate.WaitAsync();
        try { await LoadCurrentTabDataAsync(); }
        finally { _searchGate.Release(); }
    }
    
    public async Task ClearCacheAsync()
    {
        try
        {
            // The service cache is cleared first. The in-memory collections are emptied only if
            // that succeeds, because an exception jumps straight to the catch.
            await _libraryService.ClearCacheAsync();
            
            _tracks.Clear();
            _albums.Clear();
            _artists.Clear();
            _genres.Clear();
            _playlists.Clear();
            
            // Stats are reloaded but the current tab is not, so the lists stay empty until the
            // next load or tab change.
            await LoadLibraryStatsAsync();
            
            StatusMessage = "Cache cleared successfully";
        }
        catch (Exception ex)
        {
            StatusMessage = "Failed to clear cache: " + ex.Message;
        }
    }

    private async Task PerformSearchAsync()
    {
        if (string.IsNullOrWhiteSpace(SearchQuery))
        {
            await LoadCurrentTabDataAsync();
            return;
        }

        SetIsLoading(true);

        try
        {
            // The result carries all five categories, but only the collection for the selected tab
            // is cleared and refilled.
            var results = await _searchService.SearchAsync(SearchQuery, null);
            
            switch (SelectedTabIndex)
            {
                case 0:
                    _artists.Clear();
                    foreach (var artist in results.Artists)
                        _artists.Add(artist);
                    break;
                case 1:
                    _albums.Clear();
                    foreach (var album in results.Albums)
                        _albums.Add(album);
                    break;
                case 2:
                    _tracks.Clear();
                    foreach (var track in results.Tracks)
                        _tracks.Add(track);
                    break;
                case 3:
                    _genres.Clear();
                    foreach (var genre in results.Genres)
                        _genres.Add(genre);
                    break;
                case 4:
                    _playlists.Clear();
                    foreach (var playlist in results.Playlists)
                        _playlists.Add(playlist);
                    break;
            }
            
            // Duration is formatted with F0, so 12.6 ms shows as 13ms.
            StatusMessage = $"Found {results.TotalResults} results in {results.SearchDuration.TotalMilliseconds:F0}ms";
        }
        catch (Exception ex)
        {
            StatusMessage = "Search failed: " + ex.Message;
        }
        finally
        {
            SetIsLoading(false);
        }
    }

    /// <summary>
    /// Loads every track in one call. With append false the list is cleared first; with true the
    /// results go after existing items. Unlike the artist, album and genre loaders, exceptions
    /// propagate to the caller.
    /// </summary>
    public async Task LoadTracksAsync(bool append = false)
    {
        var tracks = await _libraryService.GetTracksAsync(0, PageSize);
        var trackList = tracks.ToList();
        
        Logger.Info($"LoadTracksAsync: Retrieved {trackList.Count} tracks from database (ALL DATA)");
        
        if (!append)
            _tracks.Clear();
        
        foreach (var track in trackList)
            _tracks.Add(track);
        
        StatusMessage = $"Loaded {_tracks.Count} tracks";
    }

    public async Task LoadAlbumsAsync(bool append = false)
    {
        try
        {
            var albums = await _libraryService.GetAlbumsAsync(0, PageSize);
            var albumList = albums.ToList();
            
            Logger.Info($"LoadAlbumsAsync: Retrieved {albumList.Count} albums from database (ALL DATA)");
            
            // Fewer than 10 cached albums triggers a rebuild from track tags. A successful rebuild
            // replaces the database list entirely, even with fewer items; an empty track table
            // yields an empty list. If the rebuild throws, the database list is kept.
            if (albumList.Count < 10)
            {
                Logger.Info("LoadAlbumsAsync: Few albums in CachedAlbums, generating from tracks...");
                try
                {
                    albumList = await GenerateAlbumsFromTracksAsync();
                    Logger.Info($"LoadAlbumsAsync: Generated {albumList.Count} albums from tracks");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to generate albums from tracks");
                }
            }
            
            if (!append)
                _albums.Clear();

            foreach (var album in albumList)
                _albums.Add(album);

            StatusMessage = $"Loaded {_albums.Count} albums";
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "LoadAlbumsAsync failed");
            StatusMessage = "Failed to load albums";
        }
    }
    
    /// <summary>
    /// Builds album rows in memory from track metadata. A fresh DI scope supplies its own database
    /// context, which is disposed when the method returns.
    /// </summary>
    private async Task<List<CachedAlbum>> GenerateAlbumsFromTracksAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();
        
        var trackCount = await context.CachedTracks.CountAsync();
        if (trackCount == 0)
        {
            Logger.Info("GenerateAlbumsFromTracksAsync: No tracks in database, skipping");
            return new List<CachedAlbum>();
        }
        
        Logger.Info($"GenerateAlbumsFromTracksAsync: Processing {trackCount} tracks...");
        
        // Only the four needed columns are fetched, and rows with a null or empty album are
        // filtered in the database query; grouping then runs in memory.
        var tracks = await context.CachedTracks
            .Where(t => t.Album != null && t.Album != "")
            .Select(t => new
            {
                t.Album,
                t.AlbumArtist,
                t.Artist,
                t.Year
            })
            .ToListAsync();

        // Grouping ignores case on the album name and on the album artist, falling back to the
        // track artist. Tracks tagged "Blue"/"Ann" and "blue"/"ANN" form one album with TrackCount
        // 2, named and credited after the first row. Year is the first non-empty year in the
        // group, or an empty string.
        var albums = tracks
            .GroupBy(t => (t.Album?.ToLower() ?? "", (t.AlbumArtist ?? t.Artist ?? "").ToLower()))
            .Select(g => new CachedAlbum
            {
                Name = g.First().Album ?? "Unknown",
                Artist = g.First().AlbumArtist ?? g.First().Artist ?? "",
                Year = g.Select(t => t.Year).Where(y => !string.IsNullOrEmpty(y)).FirstOrDefault() ?? "",
                TrackCount = g.Count()
            })
            .OrderBy(a => a.Artist)
            .ThenBy(a => a.Name)
            .ToList();

        return albums;
    }

    public async Task LoadArtistsAsync(bool append = false)
    {
        try
        {
            var artists = await _libraryService.GetArtistsAsync(0, PageSize);
            var artistList = artists.ToList();
            
            Logger.Info($"LoadArtistsAsync: Retrieved {artistList.Count} artists from database (ALL DATA)");
            
            // Same fallback as albums: fewer than 10 cached artists rebuilds from track tags,
            // replacing the list on success and keeping it if the rebuild throws.
            if (artistList.Count < 10)
            {
                Logger.Info("LoadArtistsAsync: Few artists in CachedArtists, generating from tracks...");
                try
                {
                    artistList = await GenerateArtistsFromTracksAsync();
                    Logger.Info($"LoadArtistsAsync: Generated {artistList.Count} artists from tracks");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to generate artists from tracks");
                }
            }
            
            if (!append)
                _artists.Clear();

            foreach (var artist in artistList)
                _artists.Add(artist);

            StatusMessage = $"Loaded {_artists.Count} artists";
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "LoadArtistsAsync failed");
            StatusMessage = "Failed to load artists";
        }
    }
    
    private async Task<List<CachedArtist>> GenerateArtistsFromTracksAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();
        
        var trackCount = await context.CachedTracks.CountAsync();
        if (trackCount == 0)
        {
            Logger.Info("GenerateArtistsFromTracksAsync: No tracks in database, skipping");
            return new List<CachedArtist>();
        }
        
        Logger.Info($"GenerateArtistsFromTracksAsync: Processing {trackCount} tracks...");

        var artistNames = await context.CachedTracks
            .Where(t => t.Artist != null && t.Artist != "")
            .Select(t => t.Artist)
            .ToListAsync();

        // Artist names group without regard to case, keeping the spelling of the first row seen.
        // AlbumCount is 0 on every generated row, and the result is sorted by name.
        var artists = artistNames
            .GroupBy(a => a?.ToLower() ?? "")
            .Select(g => new CachedArtist
            {
                Name = g.First() ?? "Unknown",
                AlbumCount = 0
            })
            .OrderBy(a => a.Name)
            .ToList();

        return artists;
    }

    public async Task LoadGenresAsync(bool append = false)
    {
        try
        {
            var genres = await _libraryService.GetGenresAsync(0, PageSize);
            var genreList = genres.ToList();
            
            Logger.Info($"LoadGenresAsync: Retrieved {genreList.Count} genres from database");
            
            // Genres use a lower threshold of 5 before falling back to track tags. The
            // replace-or-keep rule matches the album and artist loaders.
            if (genreList.Count < 5)
            {
                Logger.Info("LoadGenresAsync: Few genres in CachedGenres, generating from tracks...");
                try
                {
                    genreList = await GenerateGenresFromTracksAsync();
                    Logger.Info($"LoadGenresAsync: Generated {genreList.Count} genres from tracks");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to generate genres from tracks");
                }
            }
            
            if (!append)
                _genres.Clear();

            foreach (var genre in genreList)
                _genres.Add(genre);

            StatusMessage = $"Loaded {_genres.Count} genres";
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "LoadGenresAsync failed");
            StatusMessage = "Failed to load genres";
        }
    }
    
    private async Task<List<CachedGenre>> GenerateGenresFromTracksAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();
        
        var trackCount = await context.CachedTracks.CountAsync();
        if (trackCount == 0)
        {
            Logger.Info("GenerateGenresFromTracksAsync: No tracks in database, skipping");
            return new List<CachedGenre>();
        }
        
        Logger.Info($"GenerateGenresFromTracksAsync: Processing {trackCount} tracks...");

        var genreNames = await context.CachedTracks
            .Where(t => t.Genre != null && t.Genre != "")
            .Select(t => t.Genre)
            .ToListAsync();

        // Genres group without regard to case, and ArtistCount receives the number of tracks
        // carrying that genre. Tracks tagged "Rock", "rock" and "ROCK" give one row with
        // ArtistCount 3, named with whichever spelling came first.
        var genres = genreNames
            .GroupBy(g => g?.ToLower() ?? "")
            .Select(g => new CachedGenre
            {
                Name = g.First() ?? "Unknown",
                ArtistCount = g.Count()
            })
            .OrderBy(g => g.Name)
            .ToList();

        return genres;
    }

    /// <summary>
    /// There is no fallback or local catch here; failures reach the caller's handler.
    /// </summary>
    public async Task LoadPlaylistsAsync(bool append = false)
    {
        var playlists = await _libraryService.GetPlaylistsAsync(0, PageSize);
        
        if (!append)
            _playlists.Clear();

        foreach (var playlist in playlists)
            _playlists.Add(playlist);

        StatusMessage = $"Loaded {_playlists.Count} playlists";
    }

    private async Task LoadLibraryStatsAsync()
    {
        try
        {
            // A failure keeps the previous LibraryStats and reports the error in the status text.
            LibraryStats = await _libraryService.GetLibraryStatsAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Failed to load library stats: " + ex.Message;
        }
    }

    /// <summary>
    /// Resolves ILibraryService from the provider on each call rather than using the injected
    /// field, then raises its data-received event with the given arguments. Awaiting the completed
    /// task adds no delay.
    /// </summary>
    public async Task ProcessLibraryDataAsync(LibraryDataEventArgs eventArgs)
    {
        var libraryService = _serviceProvider.GetService<ILibraryService>();
        if (libraryService != null)
        {
            libraryService.RaiseLibraryDataReceived(eventArgs);
            await Task.CompletedTask;
        }
        else
        {
            Logger.Warn("ProcessLibraryDataAsync: LibraryService is null");
        }
    }

    /// <summary>
    /// Progress events may come from another thread. When the first open form reports
    /// InvokeRequired, the update is queued onto its thread with BeginInvoke; otherwise it runs
    /// inline. Every progress event sets IsSyncing to true.
    /// </summary>
    private void OnSyncProgress(object? sender, LibrarySyncEventArgs e)
    {
        if (Application.OpenForms.Count > 0 && Application.OpenForms[0]?.InvokeRequired == true)
        {
            Application.OpenForms[0]?.BeginInvoke(new Action(() =>
            {
                SetIsSyncing(true);
                if (e.Total > 0)
                {
                    // The percentage is computed in double and then truncated: 250 of 1000 gives
                    // 25, and 999 of 1000 gives 99. A Total of 0 or less skips the division and
                    // shows only the stage and message.
                    var percent = (int)((e.Progress * 100.0) / e.Total);
                    SyncProgressValue = percent;
                    StatusMessage = $"{e.Stage}: {e.Progress:N0}/{e.Total:N0} ({percent}%) - {e.Message}";
                }
                else
                {
                    SyncProgressValue = 0;
                    StatusMessage = $"{e.Stage}: {e.Message}";
                }
            }));
        }
        else
        {
            SetIsSyncing(true);
            if (e.Total > 0)
            {
                var percent = (int)((e.Progress * 100.0) / e.Total);
                SyncProgressValue = percent;
                StatusMessage = $"{e.Stage}: {e.Progress:N0}/{e.Total:N0} ({percent}%) - {e.Message}";
            }
            else
            {
                SyncProgressValue = 0;
                StatusMessage = $"{e.Stage}: {e.Message}";
            }
        }
    }

    /// <summary>
    /// Clears IsSyncing and the progress value whatever the outcome. Stats and the current tab
    /// reload only when the event carries no exception, with the same thread choice as
    /// OnSyncProgress.
    /// </summary>
    private async void OnSyncCompleted(object? sender, LibrarySyncEventArgs e)
    {
        if (Application.OpenForms.Count > 0 && Application.OpenForms[0]?.InvokeRequired == true)
        {
            Application.OpenForms[0]?.BeginInvoke(new Action(async () =>
            {
                SetIsSyncing(false);
                SyncProgressValue = 0;
                StatusMessage = e.Message ?? "Sync completed";
                
                if (e.Exception == null)
                {
                    await LoadLibraryStatsAsync();
                    await LoadCurrentTabDataAsync();
                }
            }));
        }
        else
        {
            SetIsSyncing(false);
            SyncProgressValue = 0;
            StatusMessage = e.Message ?? "Sync completed";
            
            if (e.Exception == null)
            {
                await LoadLibraryStatsAsync();
                await LoadCurrentTabDataAsync();
            }
        }
    }

    /// <summary>
    /// Cascades dependent notifications: a change to IsSyncing or IsLoading also raises CanSync and
    /// CanLoadMore, and SearchQuery also raises HasSearchQuery. Handlers run on the thread that
    /// made the change.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        if (propertyName == nameof(IsSyncing) || propertyName == nameof(IsLoading))
        {
            OnPropertyChanged(nameof(CanSync));
            OnPropertyChanged(nameof(CanLoadMore));
        }
        if (propertyName == nameof(SearchQuery))
        {
            OnPropertyChanged(nameof(HasSearchQuery));
        }
    }

    /// <summary>
    /// Compares with the default equality comparer, so an equal value is ignored. Returns whether a
    /// change was stored and announced.
    /// </summary>
    protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(backingStore, value))
            return false;

        backingStore = value;
        OnPropertyChanged(propertyName);
        return true;
    }
    
    /// <summary>
    /// Writes the field immediately, so CanSync and CanLoadMore see the new value at once on any
    /// thread. The notifications are posted to the captured context so bound controls update on
    /// their own thread. An unchanged value returns early with no event.
    /// </summary>
    private void SetIsLoading(bool value)
    {
        if (_isLoading == value) return;
        _isLoading = value;
        if (_syncContext != null)
        {
            _syncContext.Post(_ =>
            {
                OnPropertyChanged(nameof(IsLoading));
                OnPropertyChanged(nameof(CanSync));
                OnPropertyChanged(nameof(CanLoadMore));
                Logger.Debug($"SetIsLoading: IsLoading={_isLoading}, CanSync={CanSync}");
            }, null);
        }
        else
        {
            OnPropertyChanged(nameof(IsLoading));
            OnPropertyChanged(nameof(CanSync));
            OnPropertyChanged(nameof(CanLoadMore));
            Logger.Debug($"SetIsLoading (no sync context): IsLoading={_isLoading}, CanSync={CanSync}");
        }
    }

    /// <summary>
    /// Same pattern as SetIsLoading, for the syncing flag. Raising IsSyncing also cascades CanSync
    /// and CanLoadMore through OnPropertyChanged.
    /// </summary>
    private void SetIsSyncing(bool value)
    {
        if (_isSyncing == value) return;
        _isSyncing = value;
        if (_syncContext != null)
        {
            _syncContext.Post(_ =>
            {
                OnPropertyChanged(nameof(IsSyncing));
                OnPropertyChanged(nameof(CanSync));
                Logger.Debug($"SetIsSyncing: IsSyncing={_isSyncing}, CanSync={CanSync}");
            }, null);
        }
        else
        {
            OnPropertyChanged(nameof(IsSyncing));
            OnPropertyChanged(nameof(CanSync));
            Logger.Debug($"SetIsSyncing (no sync context): IsSyncing={_isSyncing}, CanSync={CanSync}");
        }
    }
    
    /// <summary>
    /// Replaces any existing watchdog with a one-shot timer that fires once after timeoutMs, since
    /// the period is Infinite. If a load is still flagged, the callback clears IsLoading and posts
    /// a timeout message through the captured context; with no context, the message is not set.
    /// </summary>
    private void StartLoadingWatchdog(int timeoutMs)
    {
        StopLoadingWatchdog();
        Logger.Debug($"Starting loading watchdog with {timeoutMs}ms timeout");
        _loadingWatchdog = new System.Threading.Timer(state =>
        {
            if (_isLoading)
            {
                Logger.Warn($"Loading watchdog triggered after {timeoutMs}ms - forcing IsLoading to false");
                SetIsLoading(false);
                _syncContext?.Post(_ =>
                {
                    StatusMessage = "Loading timeout - please try again";
                }, null);
            }
        }, null, timeoutMs, Timeout.Infinite);
    }
    
    /// <summary>
    /// Disposing the timer cancels its pending due time, and clearing the field lets the next start
    /// create a fresh timer.
    /// </summary>
    private void StopLoadingWatchdog()
    {
        _loadingWatchdog?.Dispose();
        _loadingWatchdog = null;
    }
}
