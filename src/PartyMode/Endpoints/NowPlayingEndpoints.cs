/*
 * Exposes three GET routes that report the current playback state, lyrics and album cover held by
 * the NowPlayingStateService singleton. Every handler checks the request's token against the
 * SessionStore first and returns 401 before reading any playback data. The cover route turns
 * stored base64 text into raw image bytes.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Logging;
using PartyMode.Services;
using callevo.Services;

namespace PartyMode.Endpoints;

public static class NowPlayingEndpoints
{
    public static void MapNowPlayingEndpoints(this WebApplication app)
    {
        app.MapGet("/api/nowplaying", GetNowPlaying);
        app.MapGet("/api/nowplaying/lyrics", GetLyrics);
        app.MapGet("/api/nowplaying/cover", GetCover);
    }

    private static IResult GetNowPlaying(
        HttpRequest http,
        SessionStore sessions,
        ILogger<SessionStore> logger)
    {
        if (!http.ValidateToken(sessions))
        {
            logger.LogDebug("GetNowPlaying unauthorized - invalid or missing token");
            return Results.Unauthorized();
        }

        var state = NowPlayingStateService.Instance.GetState();
        return Results.Ok(state);
    }

    private static IResult GetLyrics(
        HttpRequest http,
        SessionStore sessions,
        ILogger<SessionStore> logger)
    {
        if (!http.ValidateToken(sessions))
        {
            logger.LogDebug("GetLyrics unauthorized - invalid or missing token");
            return Results.Unauthorized();
        }

        // A null lyrics value becomes an empty string, so clients always receive a string in the
        // lyrics field rather than null.
        return Results.Ok(new { lyrics = NowPlayingStateService.Instance.Lyrics ?? "" });
    }

    private static IResult GetCover(
        HttpRequest http,
        SessionStore sessions,
        ILogger<SessionStore> logger)
    {
        if (!http.ValidateToken(sessions))
        {
            logger.LogDebug("GetCover unauthorized - invalid or missing token");
            return Results.Unauthorized();
        }

        var base64 = NowPlayingStateService.Instance.GetCover();
        // Null and empty both mean no art is stored and give 404, which leaves 400 for data that
        // exists but cannot be decoded.
        if (string.IsNullOrEmpty(base64))
        {
            return Results.NotFound(new { error = "No album art available" });
        }

        try
        {
            var bytes = Convert.FromBase64String(base64);
            // The bytes are always labelled image/jpeg, and the real format of the stored data is
            // not inspected.
            return Results.File(bytes, "image/jpeg");
        }
        catch
        {
            logger.LogWarning("Failed to decode album cover from base64");
            return Results.BadRequest(new { error = "Invalid cover data" });
        }
    }
}
