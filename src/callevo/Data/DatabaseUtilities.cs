using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using callevo.Services;

namespace callevo.Data;

/// <summary>
/// Row counts shown on the Settings Database tab.
/// </summary>
public class DatabaseStats
{
    public int TrackCount { get; set; }
    public int AlbumCount { get; set; }
    public int ArtistCount { get; set; }
    public int GenreCount { get; set; }
    public int PlaylistCount { get; set; }
    public int ConnectionCount { get; set; }

    /// <summary>
    /// Distinct non-empty Album values among the cached tracks.
    /// </summary>
    public int ActualAlbumCount { get; set; }

    /// <summary>
    /// Distinct non-empty Artist values among the cached tracks.
    /// </summary>
    public int ActualArtistCount { get; set; }
}

/// <summary>
/// Database maintenance for the Settings view, which has no injected services: every call opens
/// its own context on the application's database file.
/// </summary>
public static class DatabaseUtilities
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    public static string GetDatabasePath() => DatabasePathProvider.GetDatabasePath();

    /// <summary>
    /// All counts are zero when the database file does not exist; the file is not created.
    /// </summary>
    public static async Task<DatabaseStats> GetStatsAsync()
    {
        var stats = new DatabaseStats();
        if (!File.Exists(GetDatabasePath()))
        {
            return stats;
        }

        using var context = CreateContext();
        stats.TrackCount = await context.CachedTracks.CountAsync();
        stats.AlbumCount = await context.CachedAlbums.CountAsync();
        stats.ArtistCount = await context.CachedArtists.CountAsync();
        stats.GenreCount = await context.CachedGenres.CountAsync();
        stats.PlaylistCount = await context.CachedPlaylists.CountAsync();
        stats.ConnectionCount = await context.Connections.CountAsync();
        stats.ActualAlbumCount = await context.CachedTracks
            .Where(t => t.Album != null && t.Album != "")
            .Select(t => t.Album)
            .Distinct()
            .CountAsync();
        stats.ActualArtistCount = await context.CachedTracks
            .Where(t => t.Artist != null && t.Artist != "")
            .Select(t => t.Artist)
            .Distinct()
            .CountAsync();
        return stats;
    }

    /// <summary>
    /// Empties the five library tables in one transaction; connections are kept.
    /// </summary>
    public static async Task ClearLibraryCacheAsync()
    {
        using var context = CreateContext();
        using var transaction = await context.Database.BeginTransactionAsync();
        await context.Database.ExecuteSqlRawAsync("DELETE FROM CachedTracks");
        await context.Database.ExecuteSqlRawAsync("DELETE FROM CachedAlbums");
        await context.Database.ExecuteSqlRawAsync("DELETE FROM CachedArtists");
        await context.Database.ExecuteSqlRawAsync("DELETE FROM CachedGenres");
        await context.Database.ExecuteSqlRawAsync("DELETE FROM CachedPlaylists");
        await transaction.CommitAsync();
        Logger.Info("Library cache cleared");
    }

    /// <summary>
    /// Deletes the database file and creates it again empty, so the running application keeps
    /// working until it is restarted.
    /// </summary>
    public static async Task ResetDatabaseAsync()
    {
        using var context = CreateContext();
        await context.Database.EnsureDeletedAsync();
        await context.Database.EnsureCreatedAsync();
        Logger.Warn($"Database reset: {GetDatabasePath()}");
    }

    private static MusicBeeContext CreateContext()
    {
        // Same file and connection settings as the context registered at start-up.
        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = GetDatabasePath(),
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        }.ToString();
        var options = new DbContextOptionsBuilder<MusicBeeContext>().UseSqlite(connectionString).Options;
        return new MusicBeeContext(options);
    }
}
