using Microsoft.EntityFrameworkCore;
using callevo.Data.Entities;

namespace callevo.Data;

/// <summary>
/// The SQLite cache of the player's library and the saved connections. Tables are created by
/// EnsureCreated (no migrations) and take their names from the DbSet properties. The context is
/// pooled, so it has one constructor taking only its options and keeps no state of its own.
/// </summary>
public class MusicBeeContext : DbContext
{
    public MusicBeeContext(DbContextOptions<MusicBeeContext> options) : base(options)
    {
    }

    public DbSet<CachedTrack> CachedTracks { get; set; } = null!;
    public DbSet<CachedAlbum> CachedAlbums { get; set; } = null!;
    public DbSet<CachedArtist> CachedArtists { get; set; } = null!;
    public DbSet<CachedGenre> CachedGenres { get; set; } = null!;
    public DbSet<CachedPlaylist> CachedPlaylists { get; set; } = null!;
    public DbSet<Connection> Connections { get; set; } = null!;
    public DbSet<SyncMetadata> SyncMetadata { get; set; } = null!;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Library indexes are not unique: the cache may hold duplicates and case variants, which
        // RemoveDuplicatesAsync cleans up later.
        modelBuilder.Entity<CachedTrack>(track =>
        {
            track.HasIndex(t => t.Src);
            track.HasIndex(t => new { t.Title, t.Artist, t.Album, t.TrackNo, t.DiscNo });
            track.HasIndex(t => t.Artist);
            track.HasIndex(t => t.Album);
            track.HasIndex(t => t.Genre);
            track.HasIndex(t => t.CachedAt);
        });
        modelBuilder.Entity<CachedAlbum>().HasIndex(a => new { a.Name, a.Artist });
        modelBuilder.Entity<CachedArtist>().HasIndex(a => a.Name);
        modelBuilder.Entity<CachedGenre>().HasIndex(g => g.Name);

        modelBuilder.Entity<Connection>(connection =>
        {
            connection.HasIndex(c => new { c.Host, c.Port });
            connection.HasIndex(c => c.IsDefault);
        });

        // Each data type keeps at most one sync record.
        modelBuilder.Entity<SyncMetadata>().HasIndex(m => m.DataType).IsUnique();
    }
}
