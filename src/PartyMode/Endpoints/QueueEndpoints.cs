/*
 * Handles guest song requests and status polling. An add request must pass four checks in a fixed
 * order before the queue service is asked to enqueue it: the session token, a per-token rate
 * limit, a per-session pending cap, and a database lookup that the track exists. A successful
 * enqueue raises the session's pending counter in the SessionStore, and later cap checks read that
 * counter. The rate limiter keeps its per-token counters in IMemoryCache.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using PartyMode.Services;
using PartyMode.Models;
using callevo.Services;

namespace PartyMode.Endpoints;

public static class QueueEndpoints
{
    public static void MapQueueEndpoints(this WebApplication app)
    {
        app.MapPost("/api/queue/add", AddToQueue);
        app.MapGet("/api/status", GetStatus);
    }

    private static async Task<IResult> AddToQueue(
        QueueAddRequest request,
        HttpRequest http,
        SessionStore sessions,
        IDbContextFactory<AppDbContext> dbFactory,
        IQueueService queueService,
        IMemoryCache cache,
        PartyModeOptions options,
        ILogger<IQueueService> logger)
    {
        var clientIp = http.HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        var token = http.ExtractToken();
        
        if (token == null || !sessions.ValidateSession(token, out _))
        {
            logger.LogWarning("Queue add rejected: unauthorized request from {ClientIp}", clientIp);
            return Results.Unauthorized();
        }

        // The rate check runs before the cap and track checks, so requests that are later rejected
        // for those reasons still use up the minute's budget.
        if (IsRateLimited(token, cache, options.RateLimitPerMinute, logger))
        {
            logger.LogWarning("Queue add rejected: rate limit exceeded for session from {ClientIp}", clientIp);
            return Results.StatusCode(429);
        }

        var pendingCount = sessions.GetPendingCount(token);
        // With the default cap of 3, a session that already has 3 pending tracks is refused here
        // with 400, not 429.
        if (pendingCount >= options.MaxQueuePerSession)
        {
            logger.LogWarning("Queue add rejected: session cap reached ({Pending}/{Max}) from {ClientIp}",
                pendingCount, options.MaxQueuePerSession, clientIp);
            return Results.BadRequest(new { error = $"session queue cap reached (max {options.MaxQueuePerSession} pending)" });
        }

        // A new context is created from the factory for each request, and AsNoTracking is used
        // because the track is only tested for existence.
        await using var db = dbFactory.CreateDbContext();
        var exists = await db.Tracks.AsNoTracking().AnyAsync(t => t.Id == request.TrackId);
        if (!exists)
        {
            logger.LogWarning("Queue add rejected: track {TrackId} not found - requested by {Requester} from {ClientIp}",
                request.TrackId, request.Requester ?? "Guest", clientIp);
            return Results.BadRequest(new { error = "track not found" });
        }

        var requester = request.Requester ?? "Guest";
        logger.LogInformation("Queue add: track {TrackId} requested by '{Requester}' from {ClientIp}",
            request.TrackId, requester, clientIp);

        var result = await queueService.EnqueueAsync(request.TrackId, requester);

        if (result.Success)
        {
            // Only a successful enqueue counts toward the session's pending cap.
            sessions.IncrementPending(token);
            logger.LogInformation("Queue add success: track {TrackId} at position {Position} for '{Requester}'",
                request.TrackId, result.Position, requester);
        }
        else
        {
            logger.LogError("Queue add failed: track {TrackId} for '{Requester}'",
                request.TrackId, requester);
        }

        // A failed enqueue still returns 200 with status set to failed, so callers must read the
        // status field.
        return Results.Ok(new { status = result.Success ? "queued" : "failed", position = result.Position });
    }

    private static IResult GetStatus(
        SessionStore sessions,
        ILogger<IQueueService> logger)
    {
        logger.LogDebug("Status poll requested");
        // Returns the same state object as /api/nowplaying, but without checking a token.
        var state = NowPlayingStateService.Instance.GetState();
        return Results.Ok(state);
    }

    private static bool IsRateLimited(string token, IMemoryCache cache, int maxRequestsPerMinute, ILogger logger)
    {
        // The key is per session token, so guests who share one IP address get separate budgets.
        var cacheKey = $"rl:queue:{token}";
        // The first call in a window seeds the counter at 0 with a one-minute expiry.
        var count = cache.GetOrCreate(cacheKey, entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(1);
            return 0;
        });

        if (count >= maxRequestsPerMinute)
        {
            logger.LogDebug("Rate limit check: {Count}/{Max} (blocked)", count, maxRequestsPerMinute);
            return true;
        }

        // Set replaces the entry with a fresh one-minute expiry, so the window restarts after
        // every allowed request and the count clears only a minute after the last allowed one.
        // Blocked requests write nothing and do not extend it. With a limit of 10, calls 1 to 10
        // store counts of 1 to 10, and the 11th call reads 10 and is blocked.
        cache.Set(cacheKey, count + 1, TimeSpan.FromMinutes(1));
        logger.LogDebug("Rate limit check: {Count}/{Max} (allowed)", count + 1, maxRequestsPerMinute);
        return false;
    }
}
