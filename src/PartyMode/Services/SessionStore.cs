using System.Collections.Concurrent;
using System.Security.Cryptography;
using PartyMode.Models;

namespace PartyMode.Services;

/// <summary>
/// Token sessions of the JSON API, with each session's count of queued requests. Thread-safe.
/// </summary>
public class SessionStore
{
    private readonly ConcurrentDictionary<string, SessionInfo> _sessions = new();
    private readonly ConcurrentDictionary<string, int> _pendingCounts = new();

    /// <summary>Stores <paramref name="session"/> and returns its new random token.</summary>
    public string CreateSession(SessionInfo session)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _sessions[token] = session;
        return token;
    }

    /// <summary>True when <paramref name="token"/> names a session that has not expired; expired ones are dropped.</summary>
    public bool ValidateSession(string token, out SessionInfo? session)
    {
        if (!_sessions.TryGetValue(token, out session)) return false;
        if (session.ExpiresAt > DateTime.UtcNow) return true;

        _sessions.TryRemove(token, out _);
        _pendingCounts.TryRemove(token, out _);
        session = null;
        return false;
    }

    public int GetPendingCount(string token) => _pendingCounts.TryGetValue(token, out var count) ? count : 0;

    public void IncrementPending(string token) => _pendingCounts.AddOrUpdate(token, 1, (_, n) => n + 1);
}
