/*
 * Keeps a local cache of library data in an EF Core context and decides, per sync mode, which of
 * five data types ("Artists", "Albums", "Tracks", "Genres", "Playlists") to refresh.
 * SyncLibraryAsync is the only public entry. It takes a non-blocking semaphore slot, runs the
 * Full, Incremental or Smart path, and raises SyncCompleted whether the run succeeds or fails. The
 * Full path clears the repository cache and all SyncMetadata rows before walking the five types.
 * The Incremental path compares each stored CollectionHash with a fresh one, and the Smart path
 * checks age and item counts. Every path ends with SaveSyncMetadata, which upserts one metadata
 * row per type through UpdateSyncMetadata. The type names are the shared keys across the switches,
 * the metadata rows and the progress messages; a name outside the five falls into each switch's
 * default branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RemoteViewer;
using callevo.Data;
using callevo.Data.Entities;
using callevo.Data.Repositories;
using NLog;

namespace callevo.Services
{
    /// <summary>
    /// Service for managing incremental/differential library synchronization.
    /// Tracks what has been synced and only updates what has changed.
    /// </summary>
    public class IncrementalLibraryService : IDisposable
    {
        /// <summary>
        /// One NLog logger shared by every instance of this class.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Every query and SaveChangesAsync call here goes through this single context, and within
        /// this class they are awaited one after another inside the sync semaphore.
        /// </summary>
        private readonly MusicBeeContext _context;
        private readonly ILibraryRepository _repository;
        private readonly RemoteController _controller;
        /// <summary>
        /// Capacity one: at most one sync runs at a time. SyncLibraryAsync waits on it with a zero
        /// timeout, so a second caller returns at once instead of queueing.
        /// </summary>
        private readonly SemaphoreSlim _syncSemaphore = new SemaphoreSlim(1, 1);
        
        // Events for progress tracking
        public event EventHandler<SyncProgressEventArgs>? SyncProgress;
        /// <summary>
        /// Raised once for each call that obtained the semaphore, with Success false and the
        /// exception when the run threw. A call turned away because a sync was already running
        /// raises nothing.
        /// </summary>
        public event EventHandler<SyncCompletedEventArgs>? SyncCompleted;
        
        // State tracking
        public bool IsSyncing { get; private set; }
        
        public IncrementalLibraryService(
            MusicBeeContext context,
            ILibraryRepository repository,
            RemoteController controller)
        {
            _context = context;
            _repository = repository;
            _controller = controller;
        }
        
        /// <summary>
        /// Performs an incremental sync, only updating changed data
        /// </summary>
        public async Task SyncLibraryAsync(SyncMode mode = SyncMode.Smart, CancellationToken cancellationToken = default)
        {
            // WaitAsync(0) returns false immediately when the slot is taken. An already-cancelled
            // token throws here, before the try block, so neither completion event nor release
            // happens for that call.
            if (!await _syncSemaphore.WaitAsync(0, cancellationToken))
            {
                Logger.Warn("Sync already in progress");
                return;
            }
            
            // The finally block below is the only place the slot is released, so every path after
            // acquiring it, including exceptions, must pass through this try.
            try
            {
                IsSyncing = true;
                var startTime = DateTime.UtcNow;
                
                Logger.Info($"Starting library sync with mode: {mode}");
                // Progress handlers run synchronously inside this try, so an exception thrown by a
                // subscriber ends the sync as failed.
                OnSyncProgress("Initializing sync", 0, 100);
                
                // A mode value outside the three cases does no work but still reaches
                // OnSyncCompleted(true).
                switch (mode)
                {
                    case SyncMode.Full:
                        await PerformFullSyncAsync(cancellationToken);
                        break;
                        
                    case SyncMode.Incremental:
                        await PerformIncrementalSyncAsync(cancellationToken);
                        break;
                        
                    case SyncMode.Smart:
                        await PerformSmartSyncAsync(cancellationToken);
                        break;
                }
                
                // Wall-clock duration, used only for the log line.
                var duration = DateTime.UtcNow - startTime;
                Logger.Info($"Sync completed in {duration.TotalSeconds:F1} seconds");
                
                OnSyncCompleted(true);
            }
            catch (Exception ex)
            {
                // This catch also receives OperationCanceledException, so a cancelled sync is
                // reported as a failure carrying that exception.
                Logger.Error(ex, "Library sync failed");
                OnSyncCompleted(false, ex);
            }
            finally
            {
                // Cleared before Release so that the next caller to acquire the slot never
                // observes a stale true.
                IsSyncing = false;
                _syncSemaphore.Release();
            }
        }
        
        /// <summary>
        /// Performs a full sync, replacing all cached data
        /// </summary>
        private async Task PerformFullSyncAsync(CancellationToken cancellationToken)
        {
            // Metadata is deleted and saved before any type is synced. If a later step throws, the
            // table stays empty, and the next Incremental run sees zero rows and falls back to a
            // full sync.
            Logger.Info("Performing full sync - clearing cache");
            OnSyncProgress("Clearing cache", 5, 100);
            
            // Clear existing cache
            await _repository.ClearCacheAsync();
            
            // Clear sync metadata
            var existingMetadata = await _context.SyncMetadata.ToListAsync(cancellationToken);
            // RemoveRange only marks the rows for deletion; the SaveChangesAsync call that follows
            // commits the removal.
            _context.SyncMetadata.RemoveRange(existingMetadata);
            await _context.SaveChangesAsync(cancellationToken);
            
            // Sync each data type
            await SyncDataType("Artists", 20, cancellationToken);
            await SyncDataType("Albums", 40, cancellationToken);
            await SyncDataType("Tracks", 60, cancellationToken);
            await SyncDataType("Genres", 80, cancellationToken);
            await SyncDataType("Playlists", 90, cancellationToken);
            
            // Update sync metadata
            await SaveSyncMetadata("Full", cancellationToken);
        }
        
        /// <summary>
        /// Performs an incremental sync, checking for changes
        /// </summary>
        private async Task PerformIncrementalSyncAsync(CancellationToken cancellationToken)
        {
            // Only types that already have a metadata row are examined here. A type with no row is
            // not synced on this path, but SaveSyncMetadata at the end creates a row for it.
            Logger.Info("Performing incremental sync");
            OnSyncProgress("Checking for changes", 5, 100);
            
            // Get last sync metadata
            var lastSync = await GetSyncMetadata(cancellationToken);
            // An empty metadata table means no earlier sync finished, so the whole cache is
            // rebuilt instead.
            if (lastSync.Count == 0)
            {
                Logger.Info("No previous sync found, performing full sync");
                await PerformFullSyncAsync(cancellationToken);
                return;
            }
            
            // Check each data type for changes
            foreach (var meta in lastSync)
            {
                // The hash is derived from the local row count (see GetDataHash). It differs from
                // the stored one only when that count changed since the row was last written. For
                // example, stored "Tracks:40" against a current "Tracks:41" triggers a sync.
                var currentHash = await GetDataHash(meta.DataType, cancellationToken);
                if (currentHash != meta.CollectionHash)
                {
                    Logger.Info($"{meta.DataType} has changed, syncing...");
                    // Progress 0 is passed because this path reports no per-type milestones.
                    await SyncDataType(meta.DataType, 0, cancellationToken);
                }
                else
                {
                    Logger.Info($"{meta.DataType} unchanged, skipping");
                }
            }
            
            // Rewrites all five rows, including the types skipped above, so their LastSyncTime and
            // hash are refreshed as well.
            await SaveSyncMetadata("Incremental", cancellationToken);
        }
        
        /// <summary>
        /// Performs a smart sync, using heuristics to determine what needs updating
        /// </summary>
        private async Task PerformSmartSyncAsync(CancellationToken cancellationToken)
        {
            Logger.Info("Performing smart sync");
            // The decision for each type below stops at the first matching rule: no metadata row,
            // then age over 7 days, then a remote count that differs from the stored TotalCount.
            OnSyncProgress("Analyzing library state", 5, 100);
            
            // Check if we have any cached data
            var hasCache = await HasCachedData(cancellationToken);
            // HasCachedData looks only at tracks, albums and artists, so a cache holding only
            // genres or playlists still counts as empty and triggers a full sync.
            if (!hasCache)
            {
                Logger.Info("No cached data found, performing full sync");
                await PerformFullSyncAsync(cancellationToken);
                return;
            }
            
            // Get last sync times for each data type
            var metadata = await GetSyncMetadata(cancellationToken);
            // Captured once so that every type is aged against the same instant.
            var now = DateTime.UtcNow;
            
            // Determine what needs syncing based on age and changes
            var dataTypes = new[] { "Artists", "Albums", "Tracks", "Genres", "Playlists" };
            
            foreach (var dataType in dataTypes)
            {
                // A missing row means this type has never been recorded.
                var meta = metadata.FirstOrDefault(m => m.DataType == dataType);
                var needsSync = false;
                var reason = "";
                
                // A null row is also passed on to SyncDataTypeIncremental as lastSync.
                if (meta == null)
                {
                    needsSync = true;
                    reason = "Never synced";
                }
                else if ((now - meta.LastSyncTime).TotalDays > 7)
                {
                    // TotalDays > 7 is strict, so exactly 7.0 days does not qualify while 7.5 days
                    // does.
                    needsSync = true;
                    reason = "Last sync > 7 days ago";
                }
                else
                {
                    // Quick check for changes
                    var count = await GetRemoteCount(dataType, cancellationToken);
                    // Only the count is compared, so edits that keep the number of items unchanged
                    // are not detected here. For example, a stored 950 against a remote 960 logs
                    // "Count changed: 950 -> 960".
                    if (count != meta.TotalCount)
                    {
                        needsSync = true;
                        reason = $"Count changed: {meta.TotalCount} -> {count}";
                    }
                }
                
                if (needsSync)
                {
                    Logger.Info($"Syncing {dataType}: {reason}");
                    // The items are read from the cache and the remote side, and then diffed.
                    await SyncDataTypeIncremental(dataType, meta, cancellationToken);
                }
                else
                {
                    Logger.Info($"Skipping {dataType}: Up to date");
                }
            }
            
            // SaveSyncMetadata runs after the loop and overwrites each row's SyncDurationMs with 0
            // while keeping TotalCount. The duration that SyncDataTypeIncremental just stored
            // therefore does not survive this call.
            await SaveSyncMetadata("Smart", cancellationToken);
        }
        
        /// <summary>
        /// Incrementally syncs a data type, updating only changed items
        /// </summary>
        private async Task SyncDataTypeIncremental(string dataType, SyncMetadata? lastSync, CancellationToken cancellationToken)
        {
            // Progress restarts at 0 for each type synced this way.
            OnSyncProgress($"Syncing {dataType}", 0, 100);
            
            var startTime = DateTime.UtcNow;
            var addedCount = 0;
            var updatedCount = 0;
            var removedCount = 0;
            
            try
            {
                // Get current cached items
                var cachedItems = await GetCachedItems(dataType, cancellationToken);
                // ToDictionary throws on duplicate keys, and keys are compared ignoring case. Two
                // cached artists "Abba" and "ABBA" therefore make this type's sync throw into the
                // catch below, which rethrows.
                var cachedDict = cachedItems.ToDictionary(GetItemKey, StringComparer.OrdinalIgnoreCase);
                
                // Get current remote items
                var remoteItems = await GetRemoteItems(dataType, cancellationToken);
                // The remote dictionary is used only for the membership test in the removal pass.
                var remoteDict = remoteItems.ToDictionary(GetItemKey, StringComparer.OrdinalIgnoreCase);
                
                // Find changes
                foreach (var remote in remoteItems)
                {
                    // Items are matched by natural key rather than database Id. An item whose
                    // title or name changed appears as one addition plus one removal.
                    var key = GetItemKey(remote);
                    // Only items present on both sides are compared for content.
                    if (cachedDict.TryGetValue(key, out var cached))
                    {
                        // Check if item has changed
                        if (NeedsUpdate(cached, remote))
                        {
                            // Each changed item is saved with its own SaveChangesAsync call.
                            await UpdateItem(dataType, remote, cancellationToken);
                            updatedCount++;
                        }
                    }
                    else
                    {
                        // New item
                        await AddItem(dataType, remote, cancellationToken);
                        addedCount++;
                    }
                }
                
                // Remove deleted items
                foreach (var cached in cachedItems)
                {
                    // The removal pass walks the snapshot taken before any additions, so items
                    // added above are never removal candidates.
                    var key = GetItemKey(cached);
                    if (!remoteDict.ContainsKey(key))
                    {
                        // The removal relies on cached items coming from this context, so they are
                        // tracked and Remove can mark them deleted.
                        await RemoveItem(dataType, cached, cancellationToken);
                        removedCount++;
                    }
                }
                
                // UpdateSyncMetadata casts the duration to long, which truncates it (320.9 ms is
                // stored as 320), and stores the remote item count as TotalCount.
                var duration = (DateTime.UtcNow - startTime).TotalMilliseconds;
                
                // Update sync metadata
                await UpdateSyncMetadata(dataType, remoteItems.Count, duration, cancellationToken);
                
                Logger.Info($"{dataType} sync complete: +{addedCount}, ~{updatedCount}, -{removedCount}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to sync {dataType}");
                // Rethrowing aborts the Smart loop. Later types are not visited, SaveSyncMetadata
                // is skipped, and SyncLibraryAsync reports failure.
                throw;
            }
        }
        
        /// <summary>
        /// Gets a unique key for an item
        /// </summary>
        private string GetItemKey(object item)
        {
            // Composite keys join fields with '|'. For example, an album "Blue" by artist "Ann"
            // becomes "Blue|Ann", and a track adds its album as a third part. Any other object
            // type falls back to its hash code text.
            return item switch
            {
                CachedArtist artist => artist.Name,
                CachedAlbum album => $"{album.Name}|{album.Artist}",
                CachedTrack track => $"{track.Title}|{track.Artist}|{track.Album}",
                CachedGenre genre => genre.Name,
                CachedPlaylist playlist => playlist.Name,
                _ => item.GetHashCode().ToString()
            };
        }
        
        /// <summary>
        /// Checks if an item needs updating
        /// </summary>
        private bool NeedsUpdate(object cached, object remote)
        {
            // Both objects are serialized with Newtonsoft.Json and the text is compared. A
            // difference in any serialized property, or in property order or type, counts as a
            // change.
            var cachedJson = Newtonsoft.Json.JsonConvert.SerializeObject(cached);
            var remoteJson = Newtonsoft.Json.JsonConvert.SerializeObject(remote);
            return cachedJson != remoteJson;
        }
        
        /// <summary>
        /// Gets cached items for a data type
        /// </summary>
        private async Task<List<object>> GetCachedItems(string dataType, CancellationToken cancellationToken)
        {
            // Loads the whole table into memory and boxes the items as object so that one diff
            // routine can handle every type. An unknown name yields an empty list.
            switch (dataType)
            {
                case "Artists":
                    return (await _context.CachedArtists.ToListAsync(cancellationToken)).Cast<object>().ToList();
                    
                case "Albums":
                    return (await _context.CachedAlbums.ToListAsync(cancellationToken)).Cast<object>().ToList();
                    
                case "Tracks":
                    return (await _context.CachedTracks.ToListAsync(cancellationToken)).Cast<object>().ToList();
                    
                case "Genres":
                    return (await _context.CachedGenres.ToListAsync(cancellationToken)).Cast<object>().ToList();
                    
                case "Playlists":
                    return (await _context.CachedPlaylists.ToListAsync(cancellationToken)).Cast<object>().ToList();
                    
                default:
                    return new List<object>();
            }
        }
        
        /// <summary>
        /// Gets remote items for a data type
        /// </summary>
        private Task<List<object>> GetRemoteItems(string dataType, CancellationToken cancellationToken)
        {
            // Returns an empty list for every type. In SyncDataTypeIncremental this means nothing
            // is added or updated, every cached key is absent from remoteDict, so every cached
            // item of the type goes through RemoveItem, and TotalCount is stored as 0.
            Logger.Warn($"GetRemoteItems not fully implemented for {dataType}");
            return Task.FromResult(new List<object>());
        }
        
        /// <summary>
        /// Adds an item to the cache
        /// </summary>
        private async Task AddItem(string dataType, object item, CancellationToken cancellationToken)
        {
            // If the item's runtime type does not match the case, nothing is added, but
            // SaveChangesAsync below still runs.
            switch (dataType)
            {
                case "Artists":
                    if (item is CachedArtist artist)
                        _context.CachedArtists.Add(artist);
                    break;
                    
                case "Albums":
                    if (item is CachedAlbum album)
                        _context.CachedAlbums.Add(album);
                    break;
                    
                case "Tracks":
                    if (item is CachedTrack track)
                        _context.CachedTracks.Add(track);
                    break;
                    
                case "Genres":
                    if (item is CachedGenre genre)
                        _context.CachedGenres.Add(genre);
                    break;
                    
                case "Playlists":
                    if (item is CachedPlaylist playlist)
                        _context.CachedPlaylists.Add(playlist);
                    break;
            }
            
            // One database round trip per added item.
            await _context.SaveChangesAsync(cancellationToken);
        }
        
        /// <summary>
        /// Updates an existing item in the cache
        /// </summary>
        private async Task UpdateItem(string dataType, object item, CancellationToken cancellationToken)
        {
            // Persists whatever changes the context is currently tracking; the item and dataType
            // arguments are not read.
            await _context.SaveChangesAsync(cancellationToken);
        }
        
        /// <summary>
        /// Removes an item from the cache
        /// </summary>
        private async Task RemoveItem(string dataType, object item, CancellationToken cancellationToken)
        {
            // This method follows the same pattern as AddItem. A type mismatch removes nothing,
            // and each call saves separately.
            switch (dataType)
            {
                case "Artists":
                    if (item is CachedArtist artist)
                        _context.CachedArtists.Remove(artist);
                    break;
                    
                case "Albums":
                    if (item is CachedAlbum album)
                        _context.CachedAlbums.Remove(album);
                    break;
                    
                case "Tracks":
                    if (item is CachedTrack track)
                        _context.CachedTracks.Remove(track);
                    break;
                    
                case "Genres":
                    if (item is CachedGenre genre)
                        _context.CachedGenres.Remove(genre);
                    break;
                    
                case "Playlists":
                    if (item is CachedPlaylist playlist)
                        _context.CachedPlaylists.Remove(playlist);
                    break;
            }
            
            await _context.SaveChangesAsync(cancellationToken);
        }
        
        /// <summary>
        /// Syncs all items of a data type
        /// </summary>
        private async Task SyncDataType(string dataType, int progress, CancellationToken cancellationToken)
        {
            // Reports the stage percentage, then waits one second. Task.Delay honours the token,
            // so cancellation throws TaskCanceledException out of the Full path.
            OnSyncProgress($"Syncing {dataType}", progress, 100);
            
            await Task.Delay(1000, cancellationToken); // Simulate work
        }
        
        /// <summary>
        /// Gets the remote count for a data type (lightweight check)
        /// </summary>
        private Task<int> GetRemoteCount(string dataType, CancellationToken cancellationToken)
        {
            // Returns a fixed count for each known name and 0 for any other, with no I/O. Smart
            // sync compares these values with the stored TotalCount.
            return Task.FromResult(dataType switch
            {
                "Artists" => 100,
                "Albums" => 200,
                "Tracks" => 1000,
                "Genres" => 20,
                "Playlists" => 10,
                _ => 0
            });
        }
        
        /// <summary>
        /// Gets a hash of the current data state
        /// </summary>
        private async Task<string> GetDataHash(string dataType, CancellationToken cancellationToken)
        {
            // Get count as simple metric
            var count = dataType switch
            {
                "Artists" => await _context.CachedArtists.CountAsync(cancellationToken),
                "Albums" => await _context.CachedAlbums.CountAsync(cancellationToken),
                "Tracks" => await _context.CachedTracks.CountAsync(cancellationToken),
                "Genres" => await _context.CachedGenres.CountAsync(cancellationToken),
                "Playlists" => await _context.CachedPlaylists.CountAsync(cancellationToken),
                _ => 0
            };
            
            // Simple hash - combines data type and count
            using var sha256 = SHA256.Create();
            // The hashed text contains only the type name and the local row count, such as
            // "Tracks:41". Equal counts with different content give the same hash. The result is
            // the Base64 text of the 32-byte SHA-256 digest.
            var bytes = Encoding.UTF8.GetBytes($"{dataType}:{count}");
            var hash = sha256.ComputeHash(bytes);
            return Convert.ToBase64String(hash);
        }
        
        /// <summary>
        /// Checks if we have any cached data
        /// </summary>
        private async Task<bool> HasCachedData(CancellationToken cancellationToken)
        {
            // The || operator short-circuits, so querying stops at the first table that has any
            // row.
            return await _context.CachedTracks.AnyAsync(cancellationToken) || 
                   await _context.CachedAlbums.AnyAsync(cancellationToken) || 
                   await _context.CachedArtists.AnyAsync(cancellationToken);
        }
        
        /// <summary>
        /// Gets sync metadata from database
        /// </summary>
        private async Task<List<SyncMetadata>> GetSyncMetadata(CancellationToken cancellationToken)
        {
            // Loads every metadata row; callers filter in memory by DataType.
            return await _context.SyncMetadata.ToListAsync(cancellationToken);
        }
        
        /// <summary>
        /// Saves sync metadata to database
        /// </summary>
        private async Task SaveSyncMetadata(string mode, CancellationToken cancellationToken)
        {
            // Runs once per sync for all five types regardless of which types were actually
            // synced.
            var dataTypes = new[] { "Artists", "Albums", "Tracks", "Genres", "Playlists" };
            
            foreach (var dataType in dataTypes)
            {
                var existing = await _context.SyncMetadata
                    .FirstOrDefaultAsync(m => m.DataType == dataType, cancellationToken);
                // Carries the existing TotalCount forward (0 when no row exists) and passes a
                // duration of 0. Each row therefore gets a fresh LastSyncTime and hash, which
                // restarts Smart sync's 7-day clock even for skipped types.
                await UpdateSyncMetadata(dataType, existing?.TotalCount ?? 0, 0, cancellationToken);
            }
        }
        
        /// <summary>
        /// Updates sync metadata for a data type
        /// </summary>
        private async Task UpdateSyncMetadata(string dataType, int totalCount, double durationMs, CancellationToken cancellationToken)
        {
            // This is an upsert keyed by DataType. If duplicate rows exist, only the first one
            // returned is updated.
            var metadata = await _context.SyncMetadata
                .FirstOrDefaultAsync(m => m.DataType == dataType, cancellationToken);
                
            if (metadata == null)
            {
                // A new row has only DataType set before the shared assignments below.
                metadata = new SyncMetadata { DataType = dataType };
                _context.SyncMetadata.Add(metadata);
            }
            
            metadata.LastSyncTime = DateTime.UtcNow;
            metadata.TotalCount = totalCount;
            metadata.SyncDurationMs = (long)durationMs;
            // The hash is taken after this sync's changes, so the next Incremental run compares
            // against the post-sync row count.
            metadata.CollectionHash = await GetDataHash(dataType, cancellationToken);
            
            // Saves this row on its own, one round trip per type.
            await _context.SaveChangesAsync(cancellationToken);
        }
        
        /// <summary>
        /// Raises sync progress event
        /// </summary>
        private void OnSyncProgress(string message, int current, int total)
        {
            // Handlers run synchronously on the syncing thread, and the sync does not continue
            // until they return.
            SyncProgress?.Invoke(this, new SyncProgressEventArgs
            {
                Message = message,
                Current = current,
                Total = total
            });
        }
        
        /// <summary>
        /// Raises sync completed event
        /// </summary>
        private void OnSyncCompleted(bool success, Exception? error = null)
        {
            // Error is null on success and carries the caught exception on failure.
            SyncCompleted?.Invoke(this, new SyncCompletedEventArgs
            {
                Success = success,
                Error = error
            });
        }
        
        public void Dispose()
        {
            // Disposing while a sync holds the semaphore makes that sync's final Release throw
            // ObjectDisposedException.
            _syncSemaphore?.Dispose();
        }
    }
    
    /// <summary>
    /// Event args for sync progress updates
    /// </summary>
    public class SyncProgressEventArgs : EventArgs
    {
        public string Message { get; set; } = string.Empty;
        public int Current { get; set; }
        public int Total { get; set; }
        /// <summary>
        /// Integer division truncates: Current 45 and Total 200 give 4500 / 200 = 22. A Total of 0
        /// or less yields 0 instead of dividing by zero.
        /// </summary>
        public int PercentComplete => Total > 0 ? (Current * 100) / Total : 0;
    }
    
    /// <summary>
    /// Event args for sync completion
    /// </summary>
    public class SyncCompletedEventArgs : EventArgs
    {
        public bool Success { get; set; }
        /// <summary>
        /// Null when Success is true.
        /// </summary>
        public Exception? Error { get; set; }
    }
}
