/*
 * Copies the MusicBee library over the remote connection into the local repository.
 * SyncLibraryAsync requests genres, albums, artists and tracks page by page and playlists in one
 * request, while replies arrive separately through message handler events. The two sides meet
 * through one TaskCompletionSource field per category: a sync loop stores a fresh source, sends
 * the browse request and waits, and the matching Handle method saves the page and completes the
 * source with whether more pages remain. A semaphore together with IsSyncing keeps syncs from
 * overlapping. Progress and completion are raised as events, and the finish time is persisted in
 * AppSettings. The paged getters and stats pass straight through to the repository.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using NLog;
using RemoteViewer;
using callevo.Data.Entities;
using callevo.Data.Repositories;
using callevo.Protocol;

namespace callevo.Services
{
    public class LibraryService : ILibraryService, IDisposable
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The per-page wait used by WaitForPageAsync. A page that does not answer within 90
        /// seconds ends that category's paging without raising an error.
        /// </summary>
        private const int BrowseTimeoutSeconds = 90;
        /// <summary>
        /// Requests step through offsets 0, 5000, 10000, and so on.
        /// </summary>
        private const int SyncPageSize = 5000;
        private const bool EnableAdaptiveProgress = false;

        /// <summary>
        /// Fixed progress percentages reported after each stage finishes, looked up by exact stage
        /// text.
        /// </summary>
        private static readonly (string Stage, int Percent)[] StageMilestones = new[]
        {
            ("Genres synced", 20),
            ("Albums synced", 35),
            ("Artists synced", 55),
            ("Tracks synced", 85),
            ("Playlists synced", 95)
        };

        /// <summary>
        /// A stage text not in the table produces the default tuple, whose Percent is 0, so it is
        /// reported at 0 percent.
        /// </summary>
        private void OnSyncProgressStage(string stage) {
            var milestone = StageMilestones.FirstOrDefault(m => m.Stage == stage);
            if (milestone.Percent > 0) {
                OnSyncProgress(stage, milestone.Percent, 100);
            } else {
                OnSyncProgress(stage, 0, 100);
            }
        }

        private readonly ILibraryRepository _libraryRepository;
        private readonly AppSettings _appSettings;
        private readonly RemoteController _remoteController;
        private readonly IMessageHandler _messageHandler;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Created with capacity one in the constructor and released only in SyncLibraryAsync,
        /// including its early exit.
        /// </summary>
        private readonly SemaphoreSlim _syncSemaphore;
        private readonly IProgress<LibrarySyncProgress> _syncProgress;
        private bool _disposed;

        // Completion tasks for pagination
        private TaskCompletionSource<bool>? _artistsCompletionSource;
        /// <summary>
        /// Each field is set by its sync loop before each request, read and completed by the
        /// matching Handle method when the reply arrives, and nulled in the loop's finally block. A
        /// reply arriving while the field is null or already completed is still saved but signals
        /// nothing.
        /// </summary>
        private TaskCompletionSource<bool>? _genresCompletionSource;
        private TaskCompletionSource<bool>? _albumsCompletionSource;
        private TaskCompletionSource<bool>? _tracksCompletionSource;
        private TaskCompletionSource<bool>? _playlistsCompletionSource;

        public event EventHandler<LibrarySyncEventArgs>? SyncProgress;
        public event EventHandler<LibrarySyncEventArgs>? SyncCompleted;

        /// <summary>
        /// Set and cleared only while the semaphore is held.
        /// </summary>
        private bool _isSyncing;
        private DateTime? _lastSyncTime;

        public bool IsSyncing
        {
            get => _isSyncing;
            private set => _isSyncing = value;
        }

        public DateTime? LastSyncTime
        {
            get => _lastSyncTime;
            private set => _lastSyncTime = value;
        }

        /// <summary>
        /// Event subscriptions made here are removed only in Dispose, so the handler keeps this
        /// instance reachable until then.
        /// </summary>
        public LibraryService(
            ILibraryRepository libraryRepository,
            AppSettings appSettings,
            RemoteController remoteController,
            IMessageHandler messageHandler,
            IServiceProvider serviceProvider)
        {
            _libraryRepository = libraryRepository ?? throw new ArgumentNullException(nameof(libraryRepository));
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            _remoteController = remoteController ?? throw new ArgumentNullException(nameof(remoteController));
            _messageHandler = messageHandler ?? throw new ArgumentNullException(nameof(messageHandler));
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _syncSemaphore = new SemaphoreSlim(1, 1);

            // Subscribe to library and playlist data events
            _messageHandler.LibraryDataReceived += OnLibraryDataReceived;
            _messageHandler.PlaylistDataReceived += OnPlaylistDataReceived;

            // Load last sync time
            LoadLastSyncTime();
        }

        /// <summary>
        /// The parameterless overload always runs a Full sync.
        /// </summary>
        public async Task SyncLibraryAsync(CancellationToken cancellationToken = default)
        {
            await SyncLibraryAsync(SyncMode.Full, cancellationToken);
        }

        public async Task SyncLibraryAsync(SyncMode syncMode, CancellationToken cancellationToken = default)
        {
            // Unlike a zero timeout, this waits, so concurrent callers queue and each runs its own
            // sync after the previous one releases.
            await _syncSemaphore.WaitAsync(cancellationToken);

            // Check inside the semaphore to prevent race conditions
            if (IsSyncing)
            {
                // The early return happens before the try block, so the semaphore is released by
                // hand here.
                OnSyncProgress("Sync already running", 0, 100);
                _syncSemaphore.Release();
                return;
            }

            var syncStopwatch = Stopwatch.StartNew();
            var stageStopwatch = new Stopwatch();

            try
            {
                IsSyncing = true;
                Logger.Info("=== LIBRARY SYNC STARTING ({SyncMode}) ===", syncMode);
                DiagnosticsService.Instance.LogMemorySnapshot("sync-start");
                OnSyncProgress($"Starting {syncMode} sync", 0, 100);

                // Check if we're connected
                var socketClient = _serviceProvider.GetService<RemoteViewer.Networking.SocketClient>();
                // A missing or disconnected socket ends the sync with a completion message and no
                // exception; the return still passes through the finally block.
                if (socketClient == null || !socketClient.IsConnected)
                {
                    OnSyncCompleted("Cannot sync - not connected to MusicBee");
                    return;
                }

                // Cancellation requested before any request is sent surfaces as the cancelled
                // completion below.
                cancellationToken.ThrowIfCancellationRequested();

                // Initialize _genresCompletionSource BEFORE calling BrowseGenresAsync
                // to prevent race condition where server response arrives before TCS is created
                if (syncMode == SyncMode.Full)
                {
                    // The source is assigned before the request goes out so that an immediate
                    // reply finds it. This first genre page doubles as a connectivity probe, and
                    // HandleGenreData saves it. SyncGenresAsync then requests genres again from
                    // offset 0.
                    _genresCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    await _remoteController.BrowseGenresAsync(0, SyncPageSize);

                    // Wait for first response to confirm connection
                    var connectionTest = true;
                    try
                    {
                        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        cts.CancelAfter(TimeSpan.FromSeconds(15));
                        // The linked source fires on either the 15-second limit or caller
                        // cancellation. Both land in the catch below and are reported as "unable
                        // to connect" rather than as cancelled.
                        await _genresCompletionSource.Task.WaitAsync(cts.Token);
                        OnSyncProgress("Connected to MusicBee, starting sync", 5, 100);
                    }
                    catch (OperationCanceledException)
                    {
                        connectionTest = false;
                    }

                    if (!connectionTest)
                    {
                        OnSyncCompleted("Cannot sync - unable to connect to MusicBee library");
                        return;
                    }
                }

                // Stage order matters: the rebuild reads the cached tracks, so it must follow
                // SyncTracksAsync. Stopwatch restarts give each stage its own timing.
                stageStopwatch.Restart();
                await SyncGenresAsync(cancellationToken);
                Logger.Info("SYNC_STAGE: Genres completed in {ElapsedMs}ms", stageStopwatch.ElapsedMilliseconds);
                OnSyncProgressStage("Genres synced");
                // The paging loops exit quietly when cancelled, so these checks between stages
                // turn cancellation into OperationCanceledException for the catch below.
                cancellationToken.ThrowIfCancellationRequested();

                stageStopwatch.Restart();
                await SyncAlbumsAsync(cancellationToken);
                Logger.Info("SYNC_STAGE: Albums completed in {ElapsedMs}ms", stageStopwatch.ElapsedMilliseconds);
                OnSyncProgressStage("Albums synced");
                cancellationToken.ThrowIfCancellationRequested();

                stageStopwatch.Restart();
                await SyncArtistsAsync(cancellationToken);
                Logger.Info("SYNC_STAGE: Artists completed in {ElapsedMs}ms", stageStopwatch.ElapsedMilliseconds);
                OnSyncProgressStage("Artists synced");
                cancellationToken.ThrowIfCancellationRequested();

                stageStopwatch.Restart();
                await SyncTracksAsync(cancellationToken);
                Logger.Info("SYNC_STAGE: Tracks completed in {ElapsedMs}ms", stageStopwatch.ElapsedMilliseconds);
                OnSyncProgressStage("Tracks synced");
                cancellationToken.ThrowIfCancellationRequested();

                // Rebuild albums and artists from track data after tracks are populated
                stageStopwatch.Restart();
                // The rebuild swallows its own exceptions, so a failed rebuild does not stop the
                // sync.
                await RebuildAlbumsAndArtistsFromTracksAsync();
                Logger.Info("SYNC_STAGE: Album/Artist rebuild completed in {ElapsedMs}ms", stageStopwatch.ElapsedMilliseconds);
                cancellationToken.ThrowIfCancellationRequested();

                stageStopwatch.Restart();
                await SyncPlaylistsAsync(cancellationToken);
                Logger.Info("SYNC_STAGE: Playlists completed in {ElapsedMs}ms", stageStopwatch.ElapsedMilliseconds);
                // No cancellation check follows playlists, so a cancellation at this point still
                // completes as successful.
                OnSyncProgressStage("Playlists synced");

                syncStopwatch.Stop();
                // Recorded only on the success path. The "O" round-trip format is what
                // LoadLastSyncTime parses back.
                LastSyncTime = DateTime.UtcNow;
                _appSettings.LastLibrarySync = LastSyncTime.Value.ToString("O");
                _appSettings.Save();

                Logger.Info("=== LIBRARY SYNC COMPLETED in {TotalMs}ms ===", syncStopwatch.ElapsedMilliseconds);
                DiagnosticsService.Instance.LogMemorySnapshot("sync-complete");
                // Progress reaches 100 only here, after settings are saved.
                OnSyncProgress("Finalizing", 100, 100);
                OnSyncCompleted("Library sync completed successfully");
            }
            catch (OperationCanceledException)
            {
                syncStopwatch.Stop();
                Logger.Warn("=== LIBRARY SYNC CANCELLED after {TotalMs}ms ===", syncStopwatch.ElapsedMilliseconds);
                // Cancellation leaves LastSyncTime unchanged.
                OnSyncCompleted("Library sync cancelled");
            }
            catch (Exception ex)
            {
                syncStopwatch.Stop();
                Logger.Error(ex, "Library sync fatal error after {TotalMs}ms", syncStopwatch.ElapsedMilliseconds);
                DiagnosticsService.Instance.LogMemorySnapshot("sync-error");
                // Raised with the exception so subscribers can tell failure from cancellation.
                OnSyncCompleted("Library sync failed", ex);
            }
            finally
            {
                // Cleared before Release so the next queued caller sees false.
                IsSyncing = false;
                _syncSemaphore.Release();
            }
        }

        /// <summary>
        /// Waits for a page response; returns false on timeout so paging stops
        /// instead of looping forever when the server does not answer.
        /// </summary>
        private async Task<bool> WaitForPageAsync(TaskCompletionSource<bool> tcs, string category, int pageNumber, CancellationToken ct)
        {
            // A null source means nothing is tracking this page, so paging stops.
            if (tcs == null)
            {
                return false; // No pagination tracking (single page response)
            }

            // Task.Delay honours the token. On cancellation the delay task itself completes (as
            // cancelled), WhenAny returns it, and this method takes the timeout path and returns
            // false instead of throwing.
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(BrowseTimeoutSeconds), ct);
            var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);

            if (completedTask == timeoutTask)
            {
                Logger.Warn($"{category}: page {pageNumber} timed out after {BrowseTimeoutSeconds}s");
                // Completing the source marks it done, so a late reply finds it already completed
                // and signals nothing.
                tcs.TrySetResult(false); // Release the TCS to prevent deadlock
                _syncProgress?.Report(new LibrarySyncProgress { Category = category, Status = $"Timeout page {pageNumber}", IsComplete = false });
                return false; // Stop paging on timeout, don't loop forever
            }

            // Returns the handler's hasMore value, which drives the paging loop.
            return await tcs.Task;
        }

        private async Task SyncArtistsAsync(CancellationToken cancellationToken)
        {
            try
            {
                var pageSize = SyncPageSize;
                var offset = 0;
                var hasMoreData = true;
                var pageNumber = 1;
                // For 12000 artists, requests go out at offsets 0, 5000 and 10000. The third reply
                // gives 10000 + 5000 ≥ 12000 (assuming its Limit is 5000), so hasMore is false and
                // the loop ends.
                while (hasMoreData && !cancellationToken.IsCancellationRequested)
                {
                    // Create fresh TCS for each page request
                    _artistsCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                    // The request is sent only after the fresh source is stored, so a fast reply
                    // cannot miss it.
                    await _remoteController.BrowseArtistsAsync(offset, pageSize);

                    // Wait for response with timeout
                    var continueLoop = await WaitForPageAsync(_artistsCompletionSource, "Artists", pageNumber, cancellationToken);
                    if (!continueLoop)
                    {
                        hasMoreData = false;
                        // With hasMoreData now false, continue falls back to the while condition
                        // and leaves the loop.
                        continue; // Just exit this iteration, don't call Report again
                    }

                    offset += pageSize;
                    pageNumber++;
                }

            }
            catch (Exception ex)
            {
                // Rethrown, so the sync ends as failed and LastSyncTime is not recorded.
                _syncProgress?.Report(new LibrarySyncProgress { Category = "Artists", Status = $"Error: {ex.Message}", IsComplete = true });
                throw;
            }
            finally
            {
                // Nulled even on failure, so replies that arrive after the loop ends are saved
                // without signalling.
                _artistsCompletionSource = null; // Release reference to prevent memory leak
            }
        }

        /// <summary>
        /// Same paging loop as SyncArtistsAsync, driven by HandleGenreData through
        /// _genresCompletionSource.
        /// </summary>
        private async Task SyncGenresAsync(CancellationToken cancellationToken)
        {
            try
            {
                var pageSize = SyncPageSize;
                var offset = 0;
                var hasMoreData = true;
                var pageNumber = 1;
                while (hasMoreData && !cancellationToken.IsCancellationRequested)
                {
                    // Create fresh TCS for each page request
                    _genresCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                    // In Full mode this repeats the offset 0 request that the connection probe
                    // already sent.
                    await _remoteController.BrowseGenresAsync(offset, pageSize);

                    var continueLoop = await WaitForPageAsync(_genresCompletionSource, "Genres", pageNumber, cancellationToken);
                    if (!continueLoop)
                    {
                        hasMoreData = false;
                        continue; // Just exit this iteration, don't call Report again
                    }

                    offset += pageSize;
                    pageNumber++;
                }
            }
            catch (Exception ex)
            {
                _syncProgress?.Report(new LibrarySyncProgress { Category = "Genres", Status = $"Error: {ex.Message}", IsComplete = true });
                // Rethrown, so the sync ends as failed.
                throw;
            }
            finally
            {
                _genresCompletionSource = null; // Release reference to prevent memory leak
            }
        }

        /// <summary>
        /// Same paging loop as SyncArtistsAsync, driven by HandleAlbumData.
        /// </summary>
        private async Task SyncAlbumsAsync(CancellationToken cancellationToken)
        {
            try
            {
                var pageSize = SyncPageSize;
                var offset = 0;
                var hasMoreData = true;
                var pageNumber = 1;
                while (hasMoreData && !cancellationToken.IsCancellationRequested)
                {
                    // Create fresh TCS for each page request
                    _albumsCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                    await _remoteController.BrowseAlbumsAsync(offset, pageSize);

                    var continueLoop = await WaitForPageAsync(_albumsCompletionSource, "Albums", pageNumber, cancellationToken);
                    if (!continueLoop)
                    {
                        hasMoreData = false;
                        continue; // Just exit this iteration, don't call Report again
                    }

                    offset += pageSize;
                    pageNumber++;
                }
            }
            catch (Exception ex)
            {
                _syncProgress?.Report(new LibrarySyncProgress { Category = "Albums", Status = $"Error: {ex.Message}", IsComplete = true });
                // Rethrown, so the sync ends as failed.
                throw;
            }
            finally
            {
                _albumsCompletionSource = null; // Release reference to prevent memory leak
            }
        }

        /// <summary>
        /// Same paging loop as SyncArtistsAsync, driven by HandleTrackData; tracks are the source
        /// for the rebuild stage that follows.
        /// </summary>
        private async Task SyncTracksAsync(CancellationToken cancellationToken)
        {
            try
            {
                var pageSize = SyncPageSize;
                var offset = 0;
                var hasMoreData = true;
                var pageNumber = 1;
                while (hasMoreData && !cancellationToken.IsCancellationRequested)
                {
                    // Create fresh TCS for each page request
                    _tracksCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                    await _remoteController.BrowseTracksAsync(offset, pageSize);

                    var continueLoop = await WaitForPageAsync(_tracksCompletionSource, "Tracks", pageNumber, cancellationToken);
                    if (!continueLoop)
                    {
                        hasMoreData = false;
                        continue; // Just exit this iteration, don't call Report again
                    }

                    offset += pageSize;
                    pageNumber++;
                }
            }
            catch (Exception ex)
            {
                // Unlike the other paging stages, track failures are also logged here before the
                // rethrow.
                Logger.Error(ex, $"SyncTracksAsync: Track sync failed - {ex.Message}");
                _syncProgress?.Report(new LibrarySyncProgress { Category = "Tracks", Status = $"Error: {ex.Message}", IsComplete = true });
                throw;
            }
            finally
            {
                _tracksCompletionSource = null; // Release reference to prevent memory leak
            }
        }

        /// <summary>
        /// Rebuild Albums and Artists from Track data after tracks are populated.
        /// This ensures accurate data even if album/artist browse responses were missing fields.
        /// </summary>
        private async Task RebuildAlbumsAndArtistsFromTracksAsync()
        {
            // Both rebuilds run in the repository after all track pages are stored. The returned
            // counts are only logged, and exceptions are logged and swallowed.
            try
            {
                Logger.Info("RebuildAlbumsAndArtistsFromTracksAsync: Starting rebuild from track data");
                // Reports a fixed 88 percent, between the tracks and playlists milestones.
                OnSyncProgress("Rebuilding albums/artists", 88, 100);

                // Rebuild albums from track data
                var albumCount = await _libraryRepository.RebuildAlbumsFromTracksAsync();

                // Rebuild artists from track data  
                var artistCount = await _libraryRepository.RebuildArtistsFromTracksAsync();

                Logger.Info("RebuildAlbumsAndArtistsFromTracksAsync: Rebuilt {AlbumCount} albums and {ArtistCount} artists", albumCount, artistCount);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "RebuildAlbumsAndArtistsFromTracksAsync: Failed to rebuild");
            }
        }

        private async Task SyncPlaylistsAsync(CancellationToken cancellationToken)
        {
            try
            {
                Logger.Info("SyncPlaylistsAsync: Starting playlist sync");
                // Playlists use one request and one reply. ProcessPlaylistDataAsync completes this
                // source with false.
                _playlistsCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                // Request playlists from plugin
                await _remoteController.GetPlaylistsAsync();
                Logger.Info("SyncPlaylistsAsync: Request sent, waiting for response");

                // Wait for playlist data response with 5 second timeout
                // If plugin doesn't support playlists or times out, continue
                var timeout = TimeSpan.FromSeconds(5);
                // This is a shorter wait than the paging timeout. A cancelled token completes the
                // delay task, so cancellation is logged as a timeout rather than thrown.
                var timeoutTask = Task.Delay(timeout, cancellationToken);

                if (await Task.WhenAny(_playlistsCompletionSource.Task, timeoutTask) == timeoutTask)
                {
                    Logger.Info("SyncPlaylistsAsync: Playlist sync timed out (no playlists or not supported)");
                }
                else
                {
                    // Reached only when a reply arrived; the value is false after
                    // ProcessPlaylistDataAsync completes it.
                    var hasData = await _playlistsCompletionSource.Task;
                    Logger.Info($"SyncPlaylistsAsync: Playlist sync completed, hasData={hasData}");
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("SyncPlaylistsAsync: Playlist sync failed - " + ex.Message);
                // Failures are not rethrown, so the sync still finishes successfully without
                // playlists.
                _syncProgress?.Report(new LibrarySyncProgress { Category = "Playlists", Status = $"Skipped: {ex.Message}", IsComplete = true });
            }
            finally
            {
                _playlistsCompletionSource = null; // Release reference to prevent memory leak
            }
        }

        public async Task<IEnumerable<CachedTrack>> GetTracksAsync(int page = 0, int pageSize = 100)
        {
            // Zero-based pages: page 3 with pageSize 100 reads from offset 300.
            var offset = page * pageSize;
            return await _libraryRepository.GetTracksAsync(offset, pageSize);
        }

        public async Task<IEnumerable<CachedAlbum>> GetAlbumsAsync(int page = 0, int pageSize = 100)
        {
            var offset = page * pageSize;
            return await _libraryRepository.GetAlbumsAsync(offset, pageSize);
        }

        public async Task<IEnumerable<CachedArtist>> GetArtistsAsync(int page = 0, int pageSize = 100)
        {
            var offset = page * pageSize;
            return await _libraryRepository.GetArtistsAsync(offset, pageSize);
        }

        public async Task<IEnumerable<CachedGenre>> GetGenresAsync(int page = 0, int pageSize = 100)
        {
            var offset = page * pageSize;
            return await _libraryRepository.GetGenresAsync(offset, pageSize);
        }

        public async Task<IEnumerable<CachedPlaylist>> GetPlaylistsAsync(int page = 0, int pageSize = 100)
        {
            var offset = page * pageSize;
            return await _libraryRepository.GetPlaylistsAsync(offset, pageSize);
        }

        public async Task<LibraryStats> GetLibraryStatsAsync()
        {
            // Six separate sequential repository calls, so during a running sync the counts can
            // come from different moments.
            var stats = new LibraryStats
            {
                TrackCount = await _libraryRepository.GetTracksCountAsync(),
                AlbumCount = await _libraryRepository.GetAlbumsCountAsync(),
                ArtistCount = await _libraryRepository.GetArtistsCountAsync(),
                GenreCount = await _libraryRepository.GetGenresCountAsync(),
                PlaylistCount = await _libraryRepository.GetPlaylistsCountAsync(),
                LastCacheUpdate = await _libraryRepository.GetLastCacheUpdateAsync()
            };

            return stats;
        }

        public async Task ClearCacheAsync()
        {
            // Settings are cleared too, so a later LoadLastSyncTime yields null.
            await _libraryRepository.ClearCacheAsync();
            LastSyncTime = null;
            _appSettings.LastLibrarySync = null;
            _appSettings.Save();
        }

        private void LoadLastSyncTime()
        {
            try
            {
                var lastSyncString = _appSettings.LastLibrarySync;
                // A value written with "O" ends in Z, and DateTime.TryParse converts it to local
                // time. Unparsable text yields null.
                LastSyncTime = string.IsNullOrEmpty(lastSyncString)
                    ? null
                    : DateTime.TryParse(lastSyncString, out var parsedTime)
                        ? parsedTime
                        : null;
            }
            catch
            {
                LastSyncTime = null;
            }
        }

        private void OnSyncProgress(string stage, int progress, int total, string? message = null)
        {
            // Handlers run synchronously on whichever thread raises progress, which includes the
            // reply handlers.
            SyncProgress?.Invoke(this, new LibrarySyncEventArgs
            {
                Stage = stage,
                Progress = progress,
                Total = total,
                Message = message
            });
        }

        private void OnSyncCompleted(string message, Exception? exception = null)
        {
            // Progress and Total stay 0 on completion events, and IsCompleted is set only here.
            SyncCompleted?.Invoke(this, new LibrarySyncEventArgs
            {
                Message = message,
                Exception = exception,
                IsCompleted = true
            });
        }

        /// <summary>
        /// An async void event handler is used, so exceptions must be caught here or they would
        /// escape to the message handler's thread. The raising code does not wait for processing to
        /// finish.
        /// </summary>
        private async void OnLibraryDataReceived(object? sender, LibraryDataEventArgs e)
        {
            try
            {
                Logger.Info($"OnLibraryDataReceived: Starting to process {e.DataType} with {e.Data.Count} items");
                await ProcessLibraryDataAsync(e);
                Logger.Info($"OnLibraryDataReceived: Successfully processed {e.DataType}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"OnLibraryDataReceived CRITICAL ERROR processing {e.DataType}: {ex.Message}");
                Logger.Error(ex, $"Exception type: {ex.GetType().FullName}");
                Logger.Error(ex, $"Stack trace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    Logger.Error(ex.InnerException, $"Inner exception: {ex.InnerException.Message}");
                    Logger.Error(ex.InnerException, $"Inner stack trace: {ex.InnerException.StackTrace}");
                }
            }
        }

        private async Task ProcessLibraryDataAsync(LibraryDataEventArgs e)
        {
            Logger.Info($"ProcessLibraryDataAsync: Received {e.DataType} data with {e.Data.Count} items");

            try
            {
                // Matching ignores case. Playlists arrive through their own event, and any other
                // type is ignored without completing a source, so a loop waiting on it ends by
                // timeout.
                switch (e.DataType.ToLower())
                {
                    case "artists":
                        await HandleArtistData(e);
                        break;

                    case "albums":
                        await HandleAlbumData(e);
                        break;

                    case "tracks":
                        await HandleTrackData(e);
                        break;

                    case "genres":
                        await HandleGenreData(e);
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Can fire mid-sync, so subscribers may see a completion event while
                // SyncLibraryAsync is still running. The page's source is not completed here, so
                // the loop waits for the timeout.
                Logger.Error(ex, $"Failed to process {e.DataType} data");
                OnSyncCompleted($"Error processing {e.DataType} data", ex);
            }
        }

        private async Task HandleArtistData(LibraryDataEventArgs e)
        {
            // Items are read as dynamic and resolved at run time. Any exception while reading one
            // item skips only that item.
            Logger.Info($"HandleArtistData: Processing {e.Data.Count} artists (offset: {e.Offset}, total: {e.Total})");

            // Log the raw JSON of first item for debugging
            if (e.Data.Count > 0)
            {
                var firstItemJson = JsonConvert.SerializeObject(e.Data[0]);
                Logger.Info($"Artist data sample: {firstItemJson}");
            }

            var artists = new List<CachedArtist>();

            foreach (var item in e.Data)
            {
                try
                {
                    var artistNameObj = item.artist;
                    // A missing artist name is stored as the placeholder "no-value" rather than
                    // skipped.
                    string artistName = artistNameObj?.ToString() ?? "no-value";
                    // The reply's count goes into TrackCount, and AlbumCount is left at 0.
                    var trackCount = item.count ?? 0;

                    artists.Add(new CachedArtist
                    {
                        Name = artistName,
                        AlbumCount = 0,
                        TrackCount = trackCount
                    });

                    Logger.Debug("Parsed artist: {0} with {1} tracks", artistName, trackCount);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"Failed to parse artist: {ex.Message}");
                    Logger.Error("Artist data: {0}", JsonConvert.SerializeObject(item));
                }
            }

            if (artists.Any())
            {
                try
                {
                    Logger.Info($"HandleArtistData: About to save {artists.Count} artists to database");
                    // The page is saved in one batch; the count query that follows is for logging
                    // only.
                    await _libraryRepository.AddArtistsAsync(artists);
                    Logger.Info($"HandleArtistData: Batch saved {artists.Count} artists");

                    // Verify save
                    var dbCount = await _libraryRepository.GetArtistsCountAsync();
                    Logger.Info($"HandleArtistData: Total artists in database after save: {dbCount}");

                    // Progress is the offset plus the items parsed. For example, offset 5000 with
                    // 3000 artists reports 8000 of Total. For artists this happens only when the
                    // save succeeded.
                    OnSyncProgress("Syncing Artists", e.Offset + artists.Count, e.Total, $"{artists.Count} items");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"HandleArtistData: Failed to save artists: {ex.Message}");
                    Logger.Error(ex, $"HandleArtistData: Stack trace: {ex.StackTrace}");
                }
            }

            // Use offset to determine if this was the last page
            if (_artistsCompletionSource != null && !_artistsCompletionSource.Task.IsCompleted)
            {
                // More pages exist when this page's end lies below Total and the page was not
                // empty. For example, offset 5000, limit 5000 and total 12000 give 10000 < 12000,
                // which is true. An empty page stops paging even if Total claims more.
                var hasMore = (e.Offset + e.Limit) < e.Total && e.Data.Count > 0;
                Logger.Info($"Artists completion: hasMore={hasMore}, offset={e.Offset}, limit={e.Limit}, total={e.Total}, count={e.Data.Count}");
                // Completing the source resumes SyncArtistsAsync, which then requests the next
                // page or stops.
                _artistsCompletionSource.TrySetResult(hasMore);
            }
            else
            {
                Logger.Warn("Artists completion source null or already completed");
            }
        }

        private async Task HandleAlbumData(LibraryDataEventArgs e)
        {
            var albums = new List<CachedAlbum>();

            foreach (var item in e.Data)
            {
                try
                {
                    // Album replies use PascalCase member names, unlike the lowercase names read
                    // for artists and genres.
                    var album = new CachedAlbum
                    {
                        Name = item.Name ?? "no-value",
                        Artist = item.Artist ?? "no-value",
                        Year = item.Year ?? "", // Empty string = year unknown in MusicBee
                        TrackCount = item.TrackCount ?? 0
                    };
                    albums.Add(album);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"Failed to parse album data: {ex.Message}");
                    Logger.Error("Album data: {0}", JsonConvert.SerializeObject(item));
                }
            }

            if (albums.Any())
            {
                try
                {
                    await _libraryRepository.AddAlbumsAsync(albums);
                    Logger.Info($"HandleAlbumData: Batch saved {albums.Count} albums");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"HandleAlbumData: Failed to save albums - {ex.Message}");
                }
                // Reported after the try, so progress advances even when the save failed.
                OnSyncProgress("Syncing Albums", e.Offset + albums.Count, e.Total, $"{albums.Count} items");
            }

            if (_albumsCompletionSource != null && !_albumsCompletionSource.Task.IsCompleted)
            {
                // Same end-of-paging rule as for artists.
                var hasMore = (e.Offset + e.Limit) < e.Total && e.Data.Count > 0;
                _albumsCompletionSource.TrySetResult(hasMore);
            }
        }

        private async Task HandleTrackData(LibraryDataEventArgs e)
        {
            Logger.Info($"HandleTrackData: Processing {e.Data.Count} tracks (offset: {e.Offset}, total: {e.Total})");
            var tracks = new List<CachedTrack>();

            foreach (var item in e.Data)
            {
                try
                {
                    // Parse dates safely
                    DateTime? lastPlayed = null;
                    // Several spellings of each field are accepted, and ?? takes the first
                    // non-null one. Unparsable dates become null rather than failing the item.
                    string lastPlayedStr = item.LastPlayed ?? item.lastPlayed ?? item.last_played;
                    if (!string.IsNullOrEmpty(lastPlayedStr) && DateTime.TryParse(lastPlayedStr, out var lastPlayedDate))
                    {
                        lastPlayed = lastPlayedDate;
                    }

                    DateTime? dateAdded = null;
                    string dateAddedStr = item.DateAdded ?? item.dateAdded ?? item.dateadded ?? item.date_added;
                    if (!string.IsNullOrEmpty(dateAddedStr) && DateTime.TryParse(dateAddedStr, out var dateAddedDate))
                    {
                        dateAdded = dateAddedDate;
                    }

                    // Missing text fields fall back to "" or "no-value", and missing numbers fall
                    // back to 0. For example, TrackNo tries seven member names before defaulting.
                    tracks.Add(new CachedTrack
                    {
                        // Store full file path
                        Src = item.Src ?? item.src ?? item.Path ?? item.path ?? "",
                        Title = item.Title ?? item.title ?? "no-value",
                        Artist = item.Artist ?? item.artist ?? "no-value",
                        Album = item.Album ?? item.album ?? "no-value",
                        AlbumArtist = item.AlbumArtist ?? item.albumArtist ?? item.album_artist ?? "",
                        Genre = item.Genre ?? item.genre ?? "",
                        Year = item.Year ?? item.year ?? "", // Empty string = year unknown in MusicBee
                        TrackNo = item.TrackNo ?? item.trackNo ?? item.track_no ?? item.track ?? item.trck ?? item.trackNumber ?? item.track_number ?? 0,
                        DiscNo = item.DiscNo ?? item.discNo ?? item.disc_no ?? item.disc ?? item.discNumber ?? item.disc_number ?? 0,
                        Duration = item.Duration ?? item.duration ?? 0,
                        Rating = item.Rating ?? item.rating ?? 0,
                        PlayCount = item.PlayCount ?? item.playCount ?? item.play_count ?? 0,
                        SkipCount = item.SkipCount ?? item.skipCount ?? item.skip_count ?? 0,
                        LastPlayed = lastPlayed,
                        DateAdded = dateAdded,
                        Loved = item.Loved ?? item.loved ?? "",
                        Bitrate = item.Bitrate ?? item.bitrate ?? 0,
                        Format = item.Format ?? item.format ?? item.codec ?? ""
                    });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"Failed to parse track data: {ex.Message}");
                    Logger.Error($"Exception type: {ex.GetType().FullName}");
                    Logger.Error($"Stack trace: {ex.StackTrace}");
                    // Serialization is wrapped in its own try so that logging a malformed item
                    // cannot throw out of the loop.
                    try { Logger.Error($"Track data causing error: {JsonConvert.SerializeObject(item)}"); } catch { Logger.Error("Could not serialize track data for logging"); }
                }
            }

            if (tracks.Any())
            {
                try
                {
                    await _libraryRepository.AddTracksAsync(tracks);
                    Logger.Info($"HandleTrackData: Batch saved {tracks.Count} tracks");

                    // Verify save by counting
                    var count = await _libraryRepository.GetTracksCountAsync();
                    // The count query only verifies the save in the log.
                    Logger.Info($"HandleTrackData: Total tracks in database after save: {count}");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"HandleTrackData: Failed to save tracks - {ex.Message}");
                }

                // As with albums, progress advances even if the save failed.
                OnSyncProgress("Syncing Tracks", e.Offset + tracks.Count, e.Total, $"{tracks.Count} items");
            }

            if (_tracksCompletionSource != null && !_tracksCompletionSource.Task.IsCompleted)
            {
                var hasMore = (e.Offset + e.Limit) < e.Total && e.Data.Count > 0;
                // Same end-of-paging rule as for artists.
                _tracksCompletionSource.TrySetResult(hasMore);
            }
        }

        private async Task HandleGenreData(LibraryDataEventArgs e)
        {
            Logger.Info($"HandleGenreData: Processing {e.Data.Count} genres (offset: {e.Offset}, total: {e.Total})");

            // Log the raw JSON of first item for debugging
            if (e.Data.Count > 0)
            {
                var firstItemJson = JsonConvert.SerializeObject(e.Data[0]);
                Logger.Info($"Genre data sample: {firstItemJson}");
            }

            var genres = new List<CachedGenre>();

            foreach (var item in e.Data)
            {
                try
                {
                    // Genre replies use lowercase "genre" and "count"; the count is stored as
                    // ArtistCount.
                    string genreName = item.genre ?? "no-value";
                    genres.Add(new CachedGenre
                    {
                        Name = genreName,
                        ArtistCount = item.count ?? 0,
                        CachedAt = DateTime.UtcNow
                    });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"Failed to parse genre data: {ex.Message}");
                    Logger.Error("Genre data: {0}", JsonConvert.SerializeObject(item));
                }
            }

            // Save ALL received data first - NO FILTERING
            if (genres.Any())
            {
                // The save runs for every parsed genre, and a failure is logged without stopping
                // the completion signal below.
                try
                {
                    Logger.Info($"HandleGenreData: About to save {genres.Count} genres");
                    await _libraryRepository.AddGenresAsync(genres);
                    Logger.Info($"HandleGenreData: Saved {genres.Count} genres");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"HandleGenreData: Failed to save genres - {ex.Message}");
                }

                // Reported whether or not the save succeeded.
                OnSyncProgress("Syncing Genres", e.Offset + genres.Count, e.Total, $"{genres.Count} items");
            }

            // Use offset to determine if this was the last page
            if (_genresCompletionSource != null && !_genresCompletionSource.Task.IsCompleted)
            {
                // Same end-of-paging rule as for artists. In Full mode the probe's reply also
                // passes through here.
                var hasMore = (e.Offset + e.Limit) < e.Total && e.Data.Count > 0;
                Logger.Info($"Genres completion: hasMore={hasMore}, offset={e.Offset}, limit={e.Limit}, total={e.Total}, count={e.Data.Count}");
                _genresCompletionSource.TrySetResult(hasMore);
            }
            else
            {
                Logger.Warn("Genres completion source null or already completed");
            }
        }

        /// <summary>
        /// An async void event handler is used, so every exception is caught and logged here.
        /// </summary>
        private async void OnPlaylistDataReceived(object? sender, PlaylistDataEventArgs e)
        {
            try
            {
                await ProcessPlaylistDataAsync(e);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to process playlist data");
            }
        }

        private async Task ProcessPlaylistDataAsync(PlaylistDataEventArgs e)
        {
            try
            {
                // Existing playlists are fetched with int.MaxValue as the page size and deleted
                // one by one before adding. An exception during deletion jumps to the outer catch,
                // leaving the list partly cleared, and the completion source stays pending until
                // SyncPlaylistsAsync's timeout.
                int processedCount = 0;

                // The reply is the player's whole list (no paging), so it replaces the cached one
                // instead of adding a second copy on every sync or playlist refresh.
                foreach (var cached in await _libraryRepository.GetPlaylistsAsync(0, int.MaxValue))
                    await _libraryRepository.DeletePlaylistAsync(cached.Id);

                foreach (var playlist in e.Playlists)
                {
                    try
                    {
                        // Add all playlists
                        var cachedPlaylist = new CachedPlaylist
                        {
                            Name = playlist.Name,
                            TrackCount = playlist.TrackCount
                        };
                        // A failed playlist is logged, and the remaining playlists are still
                        // saved.
                        await _libraryRepository.AddPlaylistAsync(cachedPlaylist);
                        processedCount++;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, $"Failed to save playlist: {playlist.Name}");
                    }
                }

                if (processedCount > 0)
                {
                    // Progress uses the reply's playlist count as Total, so failed saves show as a
                    // shortfall.
                    OnSyncProgress("Syncing Playlists", processedCount, e.Playlists.Count, $"{processedCount} items");
                }

                // Playlists don't use pagination, so complete immediately with no more data
                _playlistsCompletionSource?.TrySetResult(false);
            }
            catch (Exception ex)
            {
                // Like the library handler, this can raise a completion event while a sync is
                // still running.
                OnSyncCompleted("Error processing playlist data", ex);
            }
        }

        public void RaiseLibraryDataReceived(LibraryDataEventArgs args)
        {
            // Goes through the same async void handler, so this returns before the page has been
            // processed.
            OnLibraryDataReceived(this, args);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag prevents a second call from unsubscribing or disposing the semaphore
        /// again. Only the managed cleanup runs, and only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _messageHandler.LibraryDataReceived -= OnLibraryDataReceived;
                    _messageHandler.PlaylistDataReceived -= OnPlaylistDataReceived;
                    _syncSemaphore?.Dispose();
                }
                _disposed = true;
            }
        }
    }
}
