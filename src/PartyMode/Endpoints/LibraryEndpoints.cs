/*
 * Serves three read-only GET endpoints over the track table: a paged list of albums with their
 * track counts, the tracks of one named album, and a paged search. Each handler first checks the
 * request's token against the session store and returns 401 before opening a database context. It
 * then validates or clamps its input and runs a no-tracking query on a short-lived context from
 * the factory. Rows are projected into anonymous objects with snake_case property names and
 * returned as 200 JSON.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using PartyMode.Services;

namespace PartyMode.Endpoints;

public static class LibraryEndpoints
{
    /// <summary>
    /// Registers the three handlers; their parameters are bound from the query string or resolved
    /// from dependency injection.
    /// </summary>
    public static void MapLibraryEndpoints(this WebApplication app)
    {
        app.MapGet("/api/library/albums", GetAlbums);
        app.MapGet("/api/album", GetAlbumTracks);
        app.MapGet("/api/search", SearchTracks);
    }

    /// <summary>
    /// Page is zero-based, so page=2 with pageSize=20 skips 40 albums and returns up to 20.
    /// </summary>
    private static async Task<IResult> GetAlbums(
        int page,
        int pageSize,
        IDbContextFactory<AppDbContext> dbFactory,
        HttpRequest http,
        SessionStore sessions,
        ILogger<SessionStore> logger)
    {
        if (!http.ValidateToken(sessions))
        {
            logger.LogDebug("GetAlbums unauthorized - invalid or missing token");
            return Results.Unauthorized();
        }

        // Keeps page size between 1 and 100, so 0 becomes 1 and 500 becomes 100.
        pageSize = Math.Clamp(pageSize, 1, 100);
        logger.LogDebug("GetAlbums page={Page} pageSize={PageSize}", page, pageSize);

        await using var ctx = dbFactory.CreateDbContext();
        // Groups by album name and sorts by title before Skip and Take, so page boundaries follow
        // alphabetical order.
        var result = await ctx.Tracks
            .AsNoTracking()
            .GroupBy(t => t.Album)
            .Select(g => new { title = g.Key, track_count = g.Count() })
            .OrderBy(a => a.title)
            .Skip(page * pageSize)
            .Take(pageSize)
            .ToListAsync();
        logger.LogDebug("GetAlbums returned {Count} albums", result.Count);
        return Results.Ok(result);
    }

    private static async Task<IResult> GetAlbumTracks(
        string name,
        IDbContextFactory<AppDbContext> dbFactory,
        HttpRequest http,
        SessionStore sessions,
        ILogger<SessionStore> logger)
    {
        if (!http.ValidateToken(sessions))
        {
            logger.LogDebug("GetAlbumTracks unauthorized - invalid or missing token");
            return Results.Unauthorized();
        }

        // A missing, empty or whitespace-only name gets 400 before any query runs.
        if (string.IsNullOrWhiteSpace(name))
        {
            return Results.BadRequest(new { error = "album name required" });
        }
        logger.LogDebug("GetAlbumTracks album={Album}", name);

        await using var ctx = dbFactory.CreateDbContext();
        // Matches the album name exactly and orders the tracks by track number.
        var tracks = await ctx.Tracks
            .AsNoTracking()
            .Where(t => t.Album == name)
            .OrderBy(t => t.TrackNumber)
            .Select(t => new
            {
                track_id = t.Id,
                title = t.Title,
                artist = t.Artist,
                duration = t.Duration
            })
            .ToListAsync();

        logger.LogDebug("GetAlbumTracks returned {Count} tracks for album {Album}", tracks.Count, name);
        return Results.Ok(tracks);
    }

    private static async Task<IResult> SearchTracks(
        string q,
        int page,
        int pageSize,
        IDbContextFactory<AppDbContext> dbFactory,
        HttpRequest http,
        SessionStore sessions,
        ILogger<SessionStore> logger)
    {
        if (!http.ValidateToken(sessions))
        {
            logger.LogDebug("SearchTracks unauthorized - invalid or missing token");
            return Results.Unauthorized();
        }

        // "a" or "  " is rejected, while "ab" passes.
        if (string.IsNullOrWhiteSpace(q) || q.Length < 2)
        {
            logger.LogDebug("SearchTracks rejected - query too short: '{Query}'", q);
            return Results.BadRequest(new { error = "query must be at least 2 characters" });
        }

        // Search pages are capped at 50 rows, lower than the 100 allowed for albums.
        pageSize = Math.Clamp(pageSize, 1, 50);
        // The term and each field are both lowercased, so the substring match ignores case in
        // title, artist and album.
        var searchTerm = q.ToLower();
        logger.LogDebug("SearchTracks query='{Query}' page={Page} pageSize={PageSize}", q, page, pageSize);

        await using var ctx = dbFactory.CreateDbContext();
        var result = await ctx.Tracks
            .AsNoTracking()
            .Where(t =>
                t.Title.ToLower().Contains(searchTerm) ||
                t.Artist.ToLower().Contains(searchTerm) ||
                t.Album.ToLower().Contains(searchTerm))
            .OrderBy(t => t.Title)
            .Skip(page * pageSize)
            .Take(pageSize)
            .Select(t => new
            {
                track_id = t.Id,
                title = t.Title,
                artist = t.Artist,
                album = t.Album,
                duration = t.Duration
            })
            .ToListAsync();

        logger.LogInformation("SearchTracks '{Query}' returned {Count} results", q, result.Count);
        return Results.Ok(result);
    }
}
