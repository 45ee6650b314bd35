/*
 * Queues a library track for a remote session by looking it up in the database and handing its
 * file path to the remote controller. Every failure path, whether a missing track, an empty file
 * path or any thrown exception, is logged and reported as a QueueResult of false with position -1
 * rather than thrown to the caller.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PartyMode;
using PartyMode.Models;
using PartyMode.Services;
using RemoteViewer;
using System;
using System.Threading.Tasks;

namespace callevo.Services;

/// <summary>
/// Remote queue service that queues tracks via RemoteController for remote sessions
/// </summary>
public class RemoteQueueService : IQueueService
{
    private readonly ILogger<RemoteQueueService> _logger;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly RemoteController _remoteController;

    public RemoteQueueService(
        ILogger<RemoteQueueService> logger,
        IDbContextFactory<AppDbContext> dbFactory,
        RemoteController remoteController,
        int maxQueuePerSession,
        int rateLimitPerMinute)
    {
        _logger = logger;
        _dbFactory = dbFactory;
        _remoteController = remoteController;

        _logger.LogInformation("RemoteQueueService initialized");
    }

    public async Task<QueueResult> EnqueueAsync(int trackId, string requester)
    {
        try
        {
            // A fresh context is created per call from the factory and disposed when the method
            // ends, so concurrent enqueues don't share one context.
            await using var db = await _dbFactory.CreateDbContextAsync();
            var track = await db.Tracks.FindAsync(trackId);

            if (track == null)
            {
                _logger.LogWarning("Track not found: {TrackId}", trackId);
                return new QueueResult(false, -1);
            }

            // FilePath is what the remote controller receives; a track row without one cannot be
            // played remotely, so it is rejected before any remote call is made.
            var filePath = track.FilePath;
            if (string.IsNullOrEmpty(filePath))
            {
                _logger.LogError("Track {TrackId} has no file path", trackId);
                return new QueueResult(false, -1);
            }

            _logger.LogInformation("Queueing track: {Title} by {Artist} (requested by {Requester})",
                track.Title, track.Artist, requester);

            await _remoteController.QueueTrackAsync(filePath);

            _logger.LogInformation("Track queued successfully: {Title}", track.Title);

            // Position is always 1 (next); the actual queue length is not tracked
            return new QueueResult(true, 1);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to enqueue track {TrackId}", trackId);
            return new QueueResult(false, -1);
        }
    }
}
