using Microsoft.EntityFrameworkCore;

namespace PartyMode;

/// <summary>
/// Read-only view of the main app's library cache (its CachedTracks table). The main app creates and
/// fills the database; this context never creates, migrates or saves.
/// </summary>
public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
        ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
    }

    public DbSet<Track> Tracks { get; set; } = null!;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        var track = modelBuilder.Entity<Track>();
        track.ToTable("CachedTracks");
        track.Property(t => t.TrackNumber).HasColumnName("TrackNo");
        track.Property(t => t.FilePath).HasColumnName("Src");
    }
}

/// <summary>A cached library track; the columns PartyMode reads from CachedTracks.</summary>
public class Track
{
    public int Id { get; set; }
    public string? Title { get; set; }
    public string? Artist { get; set; }
    public string? Album { get; set; }
    public string? Genre { get; set; }

    /// <summary>Duration in milliseconds.</summary>
    public long Duration { get; set; }

    public int TrackNumber { get; set; }

    /// <summary>The track's source path/URL, which the player takes as the track URI.</summary>
    public string? FilePath { get; set; }
}
