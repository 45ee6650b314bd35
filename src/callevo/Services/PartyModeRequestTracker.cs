using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NLog;

namespace callevo.Services;

/// <summary>
/// Tracks Party Mode guest requests and provides analytics
/// </summary>
public class PartyModeRequestTracker
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Lazy singleton with a private constructor; the default Lazy mode builds exactly one instance
    /// even under concurrent first access.
    /// </summary>
    private static readonly Lazy<PartyModeRequestTracker> _instance = new(() => new PartyModeRequestTracker());
    public static PartyModeRequestTracker Instance => _instance.Value;

    // Pending requests waiting to be played
    private readonly ConcurrentDictionary<string, TrackedRequest> _pendingRequests = new();

    // Request history for analytics (limited size)
    private readonly ConcurrentQueue<TrackedRequest> _requestHistory = new();
    /// <summary>
    /// Only changed through Interlocked; ClearAll leaves it as is, so ids keep rising for the life
    /// of the process.
    /// </summary>
    private int _requestIdCounter;
    private const int MaxHistorySize = 500;
    private const int MaxActivityLogSize = 200;

    // Guest activity log (all guest actions, not just requests)
    private readonly ConcurrentQueue<GuestActivity> _activityLog = new();

    private readonly object _lock = new();

    private PartyModeRequestTracker()
    {
        Logger.Info("PartyModeRequestTracker initialized");
    }

    /// <summary>
    /// Track a new request from a guest
    /// </summary>
    public string TrackRequest(int trackId, string trackTitle, string trackArtist, string mode, string sessionId, string? clientIp = null)
    {
        // Ids start at "1" and stay unique across threads; the counter wraps to negative past
        // int.MaxValue.
        var requestId = Interlocked.Increment(ref _requestIdCounter).ToString();

        var request = new TrackedRequest
        {
            RequestId = requestId,
            TrackId = trackId,
            TrackTitle = trackTitle,
            TrackArtist = trackArtist,
            Mode = mode,
            SessionId = sessionId,
            ClientIp = clientIp ?? "unknown",
            RequestedAt = DateTime.UtcNow,
            Status = mode == "now" ? RequestStatus.Played : RequestStatus.Queued
        };

        // Add to pending if it's a queue or next request
        if (mode == "queue" || mode == "next")
        {
            // The history entry is this same object, so later status changes made through the
            // pending map also show in history.
            _pendingRequests[requestId] = request;
        }

        // Always add to history
        AddToHistory(request);

        Logger.Info($"Tracked request {requestId}: {trackTitle} by {trackArtist} ({mode}) from session {sessionId}");
        return requestId;
    }

    /// <summary>
    /// Mark a request as played (when the track starts playing)
    /// </summary>
    public void MarkPlayed(string requestId)
    {
        // An unknown, already played or removed id is a silent no-op.
        if (_pendingRequests.TryRemove(requestId, out var request))
        {
            request.Status = RequestStatus.Played;
            request.PlayedAt = DateTime.UtcNow;
            Logger.Debug($"Request {requestId} marked as played");
        }
    }

    /// <summary>
    /// Remove a pending request (admin or requester action)
    /// </summary>
    public bool RemoveRequest(string requestId, string requestingSessionId)
    {
        // If another thread removes the entry between this lookup and TryRemove, the call returns
        // false.
        if (_pendingRequests.TryGetValue(requestId, out var request))
        {
            // Only allow removal by the original requester or admin
            if (request.SessionId == requestingSessionId || requestingSessionId == "admin")
            {
                if (_pendingRequests.TryRemove(requestId, out var removed))
                {
                    removed.Status = RequestStatus.Removed;
                    Logger.Info($"Request {requestId} removed by session {requestingSessionId}");
                    return true;
                }
            }
            else
            {
                Logger.Warn($"Session {requestingSessionId} tried to remove request {requestId} owned by {request.SessionId}");
            }
        }
        return false;
    }

    /// <summary>
    /// Get pending requests sorted by request time
    /// </summary>
    public IReadOnlyList<TrackedRequest> GetPendingRequests()
    {
        // Snapshot copy; empty when nothing is pending.
        return _pendingRequests.Values
            .OrderBy(r => r.RequestedAt)
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// Get request history
    /// </summary>
    public IReadOnlyList<TrackedRequest> GetRequestHistory(int limit = 100)
    {
        // Take returns everything when limit exceeds the count, and nothing when limit is zero or
        // negative.
        return _requestHistory.OrderByDescending(r => r.RequestedAt)
            .Take(limit)
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// Get all requests from today
    /// </summary>
    public IReadOnlyList<TrackedRequest> GetTodaysRequests()
    {
        // "Today" is the UTC date, matching the UTC RequestedAt stamps.
        var today = DateTime.UtcNow.Date;
        return _requestHistory
            .Where(r => r.RequestedAt.Date == today)
            .OrderByDescending(r => r.RequestedAt)
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// Get request analytics
    /// </summary>
    public RequestAnalytics GetAnalytics()
    {
        var today = DateTime.UtcNow.Date;
        // Reads only the history, which holds at most 500 entries, so the day's figures and
        // TotalRequestsAllTime never exceed 500.
        var todaysRequests = _requestHistory.Where(r => r.RequestedAt.Date == today).ToList();

        // Group by track
        var trackGroups = todaysRequests
            .GroupBy(r => new { r.TrackTitle, r.TrackArtist })
            .Select(g => new TopTrackInfo
            {
                TrackTitle = g.Key.TrackTitle,
                TrackArtist = g.Key.TrackArtist,
                RequestCount = g.Count()
            })
            .OrderByDescending(t => t.RequestCount)
            .Take(10)
            .ToList();

        // Group by session (guest)
        var uniqueSessions = todaysRequests.Select(r => r.SessionId).Distinct().Count();

        // Group by hour
        var hourlyBreakdown = todaysRequests
            .GroupBy(r => r.RequestedAt.Hour)
            .OrderBy(g => g.Key)
            .ToDictionary(g => g.Key, g => g.Count());

        return new RequestAnalytics
        {
            TotalRequestsToday = todaysRequests.Count,
            UniqueSessions = uniqueSessions,
            TopTracks = trackGroups,
            RequestsByHour = hourlyBreakdown,
            PendingCount = _pendingRequests.Count,
            TotalRequestsAllTime = _requestHistory.Count
        };
    }

    /// <summary>
    /// Clear all pending requests (admin action)
    /// </summary>
    public void ClearPending()
    {
        // History entries for these requests keep their Queued status.
        _pendingRequests.Clear();
        Logger.Info("Cleared all pending requests");
    }

    /// <summary>
    /// Clear all request history and activity (admin action)
    /// </summary>
    public void ClearAll()
    {
        // Drains by dequeuing until empty; items added concurrently during the drain may survive.
        _pendingRequests.Clear();
        while (_requestHistory.TryDequeue(out _)) { }
        while (_activityLog.TryDequeue(out _)) { }
        Logger.Info("Cleared all request tracking data");
    }

    /// <summary>
    /// Log a session start
    /// </summary>
    public void LogSessionStart(string sessionId, string? clientIp = null)
    {
        LogActivity(GuestActivityType.SessionStart, sessionId, clientIp, "Session started");
    }

    /// <summary>
    /// Log a search activity
    /// </summary>
    public void LogSearch(string sessionId, string searchQuery, string? clientIp = null)
    {
        LogActivity(GuestActivityType.Search, sessionId, clientIp, $"Searched: {searchQuery}");
    }

    /// <summary>
    /// Log any guest activity
    /// </summary>
    public void LogActivity(GuestActivityType type, string sessionId, string? clientIp, string? details = null)
    {
        var activity = new GuestActivity
        {
            Type = type,
            SessionId = sessionId,
            ClientIp = clientIp ?? "unknown",
            Timestamp = DateTime.UtcNow,
            Details = details
        };

        _activityLog.Enqueue(activity);

        // Trim if too large
        while (_activityLog.Count > MaxActivityLogSize)
        {
            _activityLog.TryDequeue(out _);
        }
    }

    /// <summary>
    /// Get recent guest activity log
    /// </summary>
    public IReadOnlyList<GuestActivity> GetRecentActivity(int limit = 50)
    {
        // Sorted by timestamp, because concurrent enqueues need not land in time order.
        return _activityLog
            .OrderByDescending(a => a.Timestamp)
            .Take(limit)
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// Get activity breakdown by type
    /// </summary>
    public Dictionary<GuestActivityType, int> GetActivityStats(DateTime since)
    {
        // Timestamps are UTC, so since should be UTC too; types with no activity since then have
        // no key.
        return _activityLog
            .Where(a => a.Timestamp >= since)
            .GroupBy(a => a.Type)
            .ToDictionary(g => g.Key, g => g.Count());
    }

    /// <summary>
    /// Oldest entries drop past 500; a dropped request can still be pending.
    /// </summary>
    private void AddToHistory(TrackedRequest request)
    {
        _requestHistory.Enqueue(request);

        // Trim if too large
        while (_requestHistory.Count > MaxHistorySize)
        {
            _requestHistory.TryDequeue(out _);
        }
    }
}

/// <summary>
/// A tracked request from a guest
/// </summary>
public class TrackedRequest
{
    public string RequestId { get; set; } = "";
    public int TrackId { get; set; }
    public string TrackTitle { get; set; } = "";
    public string TrackArtist { get; set; } = "";
    public string Mode { get; set; } = "queue"; // "now", "next", "queue"
    public string SessionId { get; set; } = "";
    public string ClientIp { get; set; } = "";
    public DateTime RequestedAt { get; set; }
    public DateTime? PlayedAt { get; set; }
    public RequestStatus Status { get; set; }

    /// <summary>
    /// First six characters of the session id at most: "abc123xyz" gives "Guest-abc123", "abc"
    /// gives "Guest-abc", empty gives "Guest".
    /// </summary>
    public string RequesterDisplay => !string.IsNullOrEmpty(SessionId) 
        ? $"Guest-{SessionId.Substring(0, Math.Min(6, SessionId.Length))}" 
        : "Guest";
    
    /// <summary>
    /// Values are truncated: 90 minutes gives "1h ago", 59.9 minutes "59m ago"; a future
    /// RequestedAt gives "just now".
    /// </summary>
    public string TimeAgo
    {
        get
        {
            var diff = DateTime.UtcNow - RequestedAt;
            if (diff.TotalMinutes < 1) return "just now";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h ago";
            return $"{(int)diff.TotalDays}d ago";
        }
    }
}

/// <summary>
/// Analytics data for requests
/// </summary>
public class RequestAnalytics
{
    public int TotalRequestsToday { get; set; }
    public int UniqueSessions { get; set; }
    public int PendingCount { get; set; }
    public int TotalRequestsAllTime { get; set; }
    public List<TopTrackInfo> TopTracks { get; set; } = new();
    /// <summary>
    /// Key is the UTC hour, 0 to 23; value is the request count.
    /// </summary>
    public Dictionary<int, int> RequestsByHour { get; set; } = new();
}

/// <summary>
/// Top track info for analytics
/// </summary>
public class TopTrackInfo
{
    public string TrackTitle { get; set; } = "";
    public string TrackArtist { get; set; } = "";
    public int RequestCount { get; set; }
}

/// <summary>
/// A guest activity event (search, request, session, etc.)
/// </summary>
public class GuestActivity
{
    public GuestActivityType Type { get; set; }
    public string SessionId { get; set; } = "";
    public string ClientIp { get; set; } = "";
    public DateTime Timestamp { get; set; }
    public string? Details { get; set; }
    
    /// <summary>
    /// Same rules as TrackedRequest.RequesterDisplay and TimeAgo, applied to Timestamp.
    /// </summary>
    public string GuestDisplay => !string.IsNullOrEmpty(SessionId) 
        ? $"Guest-{SessionId.Substring(0, Math.Min(6, SessionId.Length))}" 
        : "Guest";
    
    public string TimeAgo
    {
        get
        {
            var diff = DateTime.UtcNow - Timestamp;
            if (diff.TotalMinutes < 1) return "just now";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h ago";
            return $"{(int)diff.TotalDays}d ago";
        }
    }
}
