using Microsoft.EntityFrameworkCore;
using NLog;
using callevo.Data;
using callevo.Data.Entities;
using callevo.Protocol;

namespace callevo.Services;

/// <summary>
/// Service for handling library sync events and updating the local SQLite cache.
/// </summary>
public class LibrarySyncService : ILibrarySyncService {
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly IDbContextFactory<MusicBeeContext> _contextFactory;

    // Thread-safe collections for concurrent access
    private readonly object _lock = new();
    private readonly List<SyncActivityEntry> _activityLog = new();

    private bool _isSubscribed;
    private List<string> _subscribedEvents = new();
    private int _eventsProcessed;
    private DateTime? _lastSyncTime;
    private DateTime? _subscriptionStartTime;

    // Maximum number of activity log entries to keep
    private const int MaxActivityLogSize = 50;

    /// <summary>
    /// Event raised when a track's metadata has been updated.
    /// </summary>
    public event EventHandler<LibrarySyncUpdateEventArgs>? TrackUpdated;

    /// <summary>
    /// Event raised when a new track has been added to the library.
    /// </summary>
    public event EventHandler<LibrarySyncUpdateEventArgs>? TrackAdded;

    /// <summary>
    /// Event raised when a track has been removed from the library.
    /// </summary>
    public event EventHandler<LibrarySyncUpdateEventArgs>? TrackRemoved;

    /// <summary>
    /// Event raised when subscription status changes.
    /// </summary>
    public event EventHandler<LibrarySubscriptionStatusEventArgs>? SubscriptionStatusChanged;

    #region Public Properties

    /// <summary>
    /// Gets whether the library sync subscription is currently active.
    /// </summary>
    public bool IsSubscribed => _isSubscribed;

    /// <summary>
    /// Gets the list of currently subscribed events.
    /// </summary>
    public IReadOnlyList<string> SubscribedEvents => _subscribedEvents.AsReadOnly();

    /// <summary>
    /// Gets the total number of events that have been processed since subscription started.
    /// </summary>
    public int EventsProcessed => _eventsProcessed;

    /// <summary>
    /// Gets the timestamp of the last sync operation.
    /// </summary>
    public DateTime? LastSyncTime => _lastSyncTime;

    /// <summary>
    /// Gets the timestamp when the subscription was started.
    /// </summary>
    public DateTime? SubscriptionStartTime => _subscriptionStartTime;

    /// <summary>
    /// Gets a copy of the recent sync activity log (up to 50 most recent entries).
    /// </summary>
    public IReadOnlyList<SyncActivityEntry> ActivityLog {
        get {
            lock (_lock) {
                return _activityLog.ToList().AsReadOnly();
            }
        }
    }

    #endregion

    /// <summary>
    /// Initializes a new instance of the LibrarySyncService.
    /// </summary>
    /// <param name="contextFactory">Database context factory for cache operations.</param>
    public LibrarySyncService(IDbContextFactory<MusicBeeContext> contextFactory) {
        _contextFactory = contextFactory;
    }

    #region Activity Log Management

    /// <summary>
    /// Adds an entry to the activity log, maintaining the maximum log size.
    /// </summary>
    private void AddActivityLogEntry(string eventType, string filePath, string description, string trackInfo = "") {
        var entry = new SyncActivityEntry {
            Timestamp = DateTime.Now,
            EventType = eventType,
            FilePath = filePath,
            Description = description,
            TrackInfo = trackInfo
        };

        lock (_lock) {
            _activityLog.Insert(0, entry);

            // Trim the log if it exceeds the maximum size
            while (_activityLog.Count > MaxActivityLogSize) {
                _activityLog.RemoveAt(_activityLog.Count - 1);
            }

            _lastSyncTime = entry.Timestamp;
        }
    }

    #endregion

    #region ILibrarySyncService Implementation

    /// <summary>
    /// Handles a subscription status update from the server.
    /// </summary>
    public Task HandleSubscriptionAsync(LibrarySubscriptionEventArgs args) {
        lock (_lock) {
            _isSubscribed = args.Success;
            _subscribedEvents = args.SubscribedEvents.ToList();
            _eventsProcessed = 0;

            if (_isSubscribed) {
                _subscriptionStartTime = DateTime.Now;
                _activityLog.Clear();
            } else {
                _subscriptionStartTime = null;
            }
        }

        Logger.Info($"Library subscription status: {(_isSubscribed ? "Active" : "Inactive")}, Events: [{string.Join(", ", _subscribedEvents)}]");

        // Add initial activity log entry
        if (_isSubscribed) {
            AddActivityLogEntry("Subscription", "", $"Subscribed to: {string.Join(", ", _subscribedEvents)}");
        }

        // Notify subscribers of the status change
        SubscriptionStatusChanged?.Invoke(this, new LibrarySubscriptionStatusEventArgs {
            IsSubscribed = _isSubscribed,
            Events = _subscribedEvents
        });

        return Task.CompletedTask;
    }

    /// <summary>
    /// Handles a tag changed event from the server.
    /// Updates the local SQLite cache with the new tag values.
    /// </summary>
    public async Task HandleTagChangedAsync(LibraryTagChangedEventArgs args) {
        if (string.IsNullOrEmpty(args.FilePath)) {
            Logger.Warn("HandleTagChangedAsync: Empty file path");
            return;
        }

        try {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Find the existing track by file path
            var track = await context.CachedTracks
                .FirstOrDefaultAsync(t => t.Src == args.FilePath);

            if (track == null) {
                Logger.Warn($"HandleTagChangedAsync: Track not found in cache: {args.FilePath}");
                return;
            }

            // Update track metadata based on changed fields
            var updated = false;

            if (args.Artist != null && track.Artist != args.Artist) {
                track.Artist = args.Artist;
                updated = true;
            }

            if (args.Album != null && track.Album != args.Album) {
                track.Album = args.Album;
                updated = true;
            }

            if (args.Title != null && track.Title != args.Title) {
                track.Title = args.Title;
                updated = true;
            }

            if (args.Genre != null && track.Genre != args.Genre) {
                track.Genre = args.Genre;
                updated = true;
            }

            if (args.Year != null && track.Year != args.Year) {
                track.Year = args.Year;
                updated = true;
            }

            // Also update any specific tag changes
            foreach (var change in args.Changes) {
                switch (change.Key.ToLower()) {
                    case "artist":
                        track.Artist = change.Value;
                        updated = true;
                        break;
                    case "album":
                        track.Album = change.Value;
                        updated = true;
                        break;
                    case "title":
                        track.Title = change.Value;
                        updated = true;
                        break;
                    case "genre":
                        track.Genre = change.Value;
                        updated = true;
                        break;
                    case "year":
                        track.Year = change.Value;
                        updated = true;
                        break;
                    case "albumartist":
                        track.AlbumArtist = change.Value;
                        updated = true;
                        break;
                    case "loved":
                        track.Loved = change.Value;
                        updated = true;
                        break;
                }
            }

            if (updated) {
                track.CachedAt = DateTime.UtcNow;
                await context.SaveChangesAsync();

                // Increment events processed counter
                IncrementEventsProcessed();

                var trackInfo = $"{track.Artist} - {track.Title}";
                var changesList = string.Join(", ", args.Changes.Keys);
                Logger.Info($"Track tags updated: {args.FilePath} ({changesList})");

                // Add to activity log
                AddActivityLogEntry("TagChanged", args.FilePath, $"Tags updated: {changesList}", trackInfo);

                // Notify subscribers
                TrackUpdated?.Invoke(this, new LibrarySyncUpdateEventArgs {
                    FilePath = args.FilePath,
                    UpdateType = "Updated",
                    Track = track
                });
            }
        } catch (Exception ex) {
            Logger.Error(ex, $"Error handling tag changed event for: {args.FilePath}");
        }
    }

    /// <summary>
    /// Handles a file added event from the server.
    /// Adds new track to the local SQLite cache.
    /// </summary>
    public async Task HandleFileAddedAsync(LibraryFileAddedEventArgs args) {
        if (string.IsNullOrEmpty(args.FilePath)) {
            Logger.Warn("HandleFileAddedAsync: Empty file path");
            return;
        }

        try {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Check if track already exists
            var existing = await context.CachedTracks
                .FirstOrDefaultAsync(t => t.Src == args.FilePath);

            if (existing != null) {
                Logger.Debug($"HandleFileAddedAsync: Track already exists, updating: {args.FilePath}");

                // Update existing track with new metadata
                existing.Artist = args.Artist ?? existing.Artist;
                existing.Album = args.Album ?? existing.Album;
                existing.Title = args.Title ?? existing.Title;
                existing.Genre = args.Genre ?? existing.Genre;
                existing.Year = args.Year ?? existing.Year;
                existing.Duration = args.Duration > 0 ? args.Duration : existing.Duration;
                existing.TrackNo = args.TrackNo > 0 ? args.TrackNo : existing.TrackNo;
                existing.DiscNo = args.DiscNo > 0 ? args.DiscNo : existing.DiscNo;
                existing.Rating = (int)args.Rating;
                existing.Loved = args.Loved;
                existing.CachedAt = DateTime.UtcNow;

                await context.SaveChangesAsync();

                // Increment events processed counter
                IncrementEventsProcessed();

                var trackInfo = $"{existing.Artist} - {existing.Title}";
                AddActivityLogEntry("FileUpdated", args.FilePath, "Track re-added/updated", trackInfo);

                TrackUpdated?.Invoke(this, new LibrarySyncUpdateEventArgs {
                    FilePath = args.FilePath,
                    UpdateType = "Updated",
                    Track = existing
                });

                return;
            }

            // Create new track entry
            var newTrack = new CachedTrack {
                Src = args.FilePath,
                Artist = args.Artist ?? "",
                Album = args.Album ?? "",
                Title = args.Title ?? "",
                Genre = args.Genre ?? "",
                Year = args.Year ?? "",
                Duration = args.Duration,
                TrackNo = args.TrackNo,
                DiscNo = args.DiscNo,
                Rating = (int)args.Rating,
                Loved = args.Loved ?? "",
                PlayCount = 0,
                SkipCount = 0,
                CachedAt = DateTime.UtcNow,
                DateAdded = args.Timestamp
            };

            context.CachedTracks.Add(newTrack);
            await context.SaveChangesAsync();

            // Increment events processed counter
            IncrementEventsProcessed();

            var trackDescription = $"{newTrack.Artist} - {newTrack.Title}";
            Logger.Info($"Track added to cache: {args.FilePath} - {trackDescription}");

            // Add to activity log
            AddActivityLogEntry("FileAdded", args.FilePath, "New track added to library", trackDescription);

            // Notify subscribers
            TrackAdded?.Invoke(this, new LibrarySyncUpdateEventArgs {
                FilePath = args.FilePath,
                UpdateType = "Added",
                Track = newTrack
            });
        } catch (Exception ex) {
            Logger.Error(ex, $"Error handling file added event for: {args.FilePath}");
        }
    }

    /// <summary>
    /// Handles a file deleted event from the server.
    /// Removes track from the local SQLite cache.
    /// </summary>
    public async Task HandleFileDeletedAsync(LibraryFileDeletedEventArgs args) {
        if (string.IsNullOrEmpty(args.FilePath)) {
            Logger.Warn("HandleFileDeletedAsync: Empty file path");
            return;
        }

        try {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Find the track by file path
            var track = await context.CachedTracks
                .FirstOrDefaultAsync(t => t.Src == args.FilePath);

            if (track == null) {
                Logger.Debug($"HandleFileDeletedAsync: Track not in cache: {args.FilePath}");
                return;
            }

            // Get track info before removal
            var trackInfo = $"{track.Artist} - {track.Title}";

            // Remove the track from cache
            context.CachedTracks.Remove(track);
            await context.SaveChangesAsync();

            // Increment events processed counter
            IncrementEventsProcessed();

            Logger.Info($"Track removed from cache: {args.FilePath} - {trackInfo}");

            // Add to activity log
            AddActivityLogEntry("FileDeleted", args.FilePath, "Track removed from library", trackInfo);

            // Notify subscribers
            TrackRemoved?.Invoke(this, new LibrarySyncUpdateEventArgs {
                FilePath = args.FilePath,
                UpdateType = "Removed",
                Track = track  // Include the removed track for reference
            });
        } catch (Exception ex) {
            Logger.Error(ex, $"Error handling file deleted event for: {args.FilePath}");
        }
    }

    /// <summary>
    /// Handles a rating changed event from the server.
    /// Updates the local SQLite cache with the new rating.
    /// </summary>
    public async Task HandleRatingChangedAsync(LibraryRatingChangedEventArgs args) {
        if (string.IsNullOrEmpty(args.FilePath)) {
            Logger.Warn("HandleRatingChangedAsync: Empty file path");
            return;
        }

        try {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Find the existing track by file path
            var track = await context.CachedTracks
                .FirstOrDefaultAsync(t => t.Src == args.FilePath);

            if (track == null) {
                Logger.Warn($"HandleRatingChangedAsync: Track not found in cache: {args.FilePath}");
                return;
            }

            // Update rating
            var oldRating = track.Rating;
            track.Rating = (int)args.Rating;
            track.CachedAt = DateTime.UtcNow;

            await context.SaveChangesAsync();

            // Increment events processed counter
            IncrementEventsProcessed();

            var trackInfo = $"{track.Artist} - {track.Title}";
            var ratingStars = new string('★', track.Rating) + new string('☆', 5 - track.Rating);
            Logger.Info($"Track rating updated: {args.FilePath} - {oldRating} -> {track.Rating}");

            // Add to activity log
            AddActivityLogEntry("RatingChanged", args.FilePath, $"Rating: {ratingStars}", trackInfo);

            // Notify subscribers
            TrackUpdated?.Invoke(this, new LibrarySyncUpdateEventArgs {
                FilePath = args.FilePath,
                UpdateType = "Updated",
                Track = track
            });
        } catch (Exception ex) {
            Logger.Error(ex, $"Error handling rating changed event for: {args.FilePath}");
        }
    }

    /// <summary>
    /// Handles a play count changed event from the server.
    /// Updates the local SQLite cache with the new play/skip counts.
    /// </summary>
    public async Task HandlePlayCountChangedAsync(LibraryPlayCountChangedEventArgs args) {
        if (string.IsNullOrEmpty(args.FilePath)) {
            Logger.Warn("HandlePlayCountChangedAsync: Empty file path");
            return;
        }

        try {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Find the existing track by file path
            var track = await context.CachedTracks
                .FirstOrDefaultAsync(t => t.Src == args.FilePath);

            if (track == null) {
                Logger.Warn($"HandlePlayCountChangedAsync: Track not found in cache: {args.FilePath}");
                return;
            }

            // Update play count and skip count
            var oldPlayCount = track.PlayCount;
            track.PlayCount = args.PlayCount;
            track.SkipCount = args.SkipCount;

            // Update last played if provided
            if (args.LastPlayed.HasValue && args.LastPlayed != DateTime.MinValue) {
                track.LastPlayed = args.LastPlayed;
            }

            track.CachedAt = DateTime.UtcNow;

            await context.SaveChangesAsync();

            // Increment events processed counter
            IncrementEventsProcessed();

            var trackInfo = $"{track.Artist} - {track.Title}";
            Logger.Info($"Track play count updated: {args.FilePath} - PlayCount: {oldPlayCount} -> {track.PlayCount}, LastPlayed: {track.LastPlayed}");

            // Add to activity log
            AddActivityLogEntry("PlayCountChanged", args.FilePath, $"PlayCount: {track.PlayCount}", trackInfo);

            // Notify subscribers
            TrackUpdated?.Invoke(this, new LibrarySyncUpdateEventArgs {
                FilePath = args.FilePath,
                UpdateType = "Updated",
                Track = track
            });
        } catch (Exception ex) {
            Logger.Error(ex, $"Error handling play count changed event for: {args.FilePath}");
        }
    }

    /// <summary>
    /// Increments the events processed counter atomically.
    /// </summary>
    private void IncrementEventsProcessed() {
        System.Threading.Interlocked.Increment(ref _eventsProcessed);
    }

    #endregion
}
