/*
 * Keeps a local cache of music-library rows (tracks, albums, artists, genres and playlists) in an
 * Entity Framework Core context, and reads and writes it. Every public method resolves a fresh
 * context from a new dependency-injection scope, so no context or tracked entity is shared between
 * calls. Each entity type gets paged listing, case-insensitive substring search, lookup by key,
 * single add, update, delete and count. The bulk-add methods for tracks, albums, artists and
 * genres load the keys already stored into an in-memory set, update the rows that match and insert
 * the rest; tracks do this inside one explicit transaction. Maintenance methods empty all cache
 * tables, drop duplicate rows while keeping the lowest Id, rebuild the album and artist tables
 * from the track rows, and patch one cached track from now-playing data.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using callevo.Data.Entities;

namespace callevo.Data.Repositories;

/// <summary>
/// Holds only the service provider and a static logger, so an instance carries no database state
/// from one call to the next.
/// </summary>
public class LibraryRepository : ILibraryRepository
{
    /// <summary>
    /// Source of a new scope per method call; every method disposes that scope and the context
    /// inside it before returning, so returned entities are no longer tracked by any context.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public LibraryRepository(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// One shared NLog logger for the class; the bulk, maintenance and now-playing methods log
    /// counts and failures through it.
    /// </summary>
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Sorts by artist, then album, track number and title before paging, so Skip and Take cut a
    /// stable slice: skip 100, take 100 returns sorted positions 101 to 200. Rows tied on all four
    /// keys may come back in any order the database chooses.
    /// </summary>
    public async Task<IEnumerable<CachedTrack>> GetTracksAsync(int skip = 0, int take = 100)
    {
        // Creating the scope here and disposing it at method end gives this call its own context;
        // the same pattern repeats in every method below.
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        return await context.CachedTracks
            .OrderBy(t => t.Artist)
            .ThenBy(t => t.Album)
            .ThenBy(t => t.TrackNo)
            .ThenBy(t => t.Title)
            .Skip(skip)
            .Take(take)
            .ToListAsync();
    }

    /// <summary>
    /// Matches the term as a substring of title, artist or album, ignoring case, then applies the
    /// same ordering and paging as GetTracksAsync so results page the same way.
    /// </summary>
    public async Task<IEnumerable<CachedTrack>> SearchTracksAsync(string searchTerm, int skip = 0, int take = 100)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        // Both sides are lowered, so "ROCK" matches a title "Hard Rock Song". A null searchTerm
        // throws a NullReferenceException here, before any query runs.
        var term = searchTerm.ToLower();
        return await context.CachedTracks
            .Where(t => (t.Title != null && t.Title.ToLower().Contains(term)) ||
                        (t.Artist != null && t.Artist.ToLower().Contains(term)) ||
                        (t.Album != null && t.Album.ToLower().Contains(term)))
            .OrderBy(t => t.Artist)
            .ThenBy(t => t.Album)
            .ThenBy(t => t.TrackNo)
            .ThenBy(t => t.Title)
            .Skip(skip)
            .Take(take)
            .ToListAsync();
    }

    /// <summary>
    /// FindAsync looks up by primary key and returns null when no row has that id.
    /// </summary>
    public async Task<CachedTrack?> GetTrackByIdAsync(int id)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        return await context.CachedTracks.FindAsync(id);
    }

    /// <summary>
    /// Inserts one track with no duplicate check; after SaveChangesAsync, any store-generated
    /// values such as the key are written back into the same instance that is returned.
    /// </summary>
    public async Task<CachedTrack> AddTrackAsync(CachedTrack track)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        context.CachedTracks.Add(track);
        await context.SaveChangesAsync();
        return track;
    }

    /// <summary>
    /// Upserts a batch of tracks inside one transaction: tracks whose key is already stored get
    /// their metadata overwritten, the rest are inserted in chunks. Either every change in the
    /// batch is committed or, on any exception, the transaction is rolled back and the exception
    /// rethrown.
    /// </summary>
    public async Task AddTracksAsync(IEnumerable<CachedTrack> tracks)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        // Opening the transaction before any save ties the intermediate saves in the loop and the
        // final save together, so a failure in a later save also undoes rows already written by
        // earlier ones.
        using var transaction = await context.Database.BeginTransactionAsync();
        try
        {
            // Materialising once means the caller's sequence is enumerated only here, and Count
            // below and the loop both work on the same list.
            var tracksList = tracks.ToList();
            Logger.Debug($"AddTracksAsync: Processing {tracksList.Count} tracks");

            // Get existing tracks to avoid duplicates
            var existingTracks = await context.CachedTracks
                .Select(t => new { t.Title, t.Artist, t.Album, t.TrackNo, t.DiscNo })
                .ToListAsync();

            // The key joins lowered title, artist and album with track and disc numbers. For
            // example, Title "Song", Artist "Band", Album null, TrackNo 3, DiscNo 1 gives
            // "song|band||3|1". A null and an empty string give the same segment, so they count as
            // the same key.
            var existingKeys = new HashSet<string>(
                existingTracks.Select(t => $"{t.Title?.ToLower()}|{t.Artist?.ToLower()}|{t.Album?.ToLower()}|{t.TrackNo}|{t.DiscNo}")
            );

            var newTracks = new List<CachedTrack>();
            int updatedCount = 0;

            foreach (var track in tracksList)
            {
                // Built the same way as the stored keys above; the two formats must stay identical
                // or no incoming track would ever match an existing one.
                var trackKey = $"{track.Title?.ToLower()}|{track.Artist?.ToLower()}|{track.Album?.ToLower()}|{track.TrackNo}|{track.DiscNo}";

                // The set test ignores case, but the row lookup inside compares with ==, so
                // whether it finds the row depends on how the database compares strings. Each
                // matched track costs one extra database query.
                if (existingKeys.Contains(trackKey))
                {
                    // Update existing record
                    var existingTrack = await context.CachedTracks
                        .FirstOrDefaultAsync(t => t.Title == track.Title
                            && t.Artist == track.Artist
                            && t.Album == track.Album
                            && t.TrackNo == track.TrackNo
                            && t.DiscNo == track.DiscNo);

                    // When the lookup returns null, the incoming track is neither updated nor
                    // added, and updatedCount does not change.
                    if (existingTrack != null)
                    {
                        // Title, artist and album are not copied, because they are the fields the
                        // row was matched on; the remaining metadata and the cache time are
                        // overwritten.
                        existingTrack.Year = track.Year;
                        existingTrack.Genre = track.Genre;
                        existingTrack.TrackNo = track.TrackNo;
                        existingTrack.DiscNo = track.DiscNo;
                        existingTrack.Bitrate = track.Bitrate;
                        existingTrack.Duration = track.Duration;
                        existingTrack.Format = track.Format;
                        existingTrack.Rating = track.Rating;
                        existingTrack.PlayCount = track.PlayCount;
                        existingTrack.CachedAt = DateTime.UtcNow;
                        updatedCount++;
                    }
                }
                else
                {
                    // New rows get the current UTC time as their cache time, overriding any value
                    // the caller set.
                    track.CachedAt = DateTime.UtcNow;
                    newTracks.Add(track);
                    existingKeys.Add(trackKey); // Prevent duplicates within this batch
                }
            }

            if (newTracks.Any())
            {
                // Add in larger batches for better performance
                const int batchSize = 1000;
                // With 12,500 new tracks, batches start at 0, 1000, … 12000, the last one holding
                // 500. Saves inside the loop run at i = 0, 5000 and 10000, writing 1000, 5000 and
                // 5000 rows; the final save writes the remaining 1500. Updates to existing rows
                // are written by whichever save runs first.
                for (int i = 0; i < newTracks.Count; i += batchSize)
                {
                    // AddRange enumerates this Skip/Take query right away, so each pass starts
                    // tracking exactly one slice of up to 1000 tracks.
                    var batch = newTracks.Skip(i).Take(batchSize);
                    context.CachedTracks.AddRange(batch);

                    // Save every 5000 records to avoid memory issues with large transactions
                    if (i % 5000 == 0)
                    {
                        await context.SaveChangesAsync();
                    }
                }
            }

            // Final save
            // Holds only the rows written by this last save, not those written by the intermediate
            // saves in the loop.
            var finalCount = await context.SaveChangesAsync();

            // Nothing written in this method is visible outside its connection until this commit
            // succeeds.
            await transaction.CommitAsync();

            // The logged counts come from the in-memory lists and counter, so they reflect what
            // was queued rather than what the database reports.
            Logger.Info($"AddTracksAsync: Added {newTracks.Count} new tracks, updated {updatedCount} existing tracks (total changes: {finalCount})");
        }
        catch (Exception ex)
        {
            // Rolls back every save made in this call, including the ones inside the batch loop,
            // before the exception is logged and rethrown to the caller.
            await transaction.RollbackAsync();
            Logger.Error(ex, $"AddTracksAsync: Failed to save tracks - {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Attaches a detached track and marks it Modified, so every mapped column is written from this
    /// instance; the row is found by the track's key, and CachedAt is reset to the current UTC time
    /// first.
    /// </summary>
    public async Task<CachedTrack> UpdateTrackAsync(CachedTrack track)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        track.CachedAt = DateTime.UtcNow;
        context.Entry(track).State = EntityState.Modified;
        await context.SaveChangesAsync();
        return track;
    }

    /// <summary>
    /// Does nothing when no track has this id; otherwise it loads the row and then deletes it,
    /// using two round trips.
    /// </summary>
    public async Task DeleteTrackAsync(int id)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        var track = await context.CachedTracks.FindAsync(id);
        if (track != null)
        {
            context.CachedTracks.Remove(track);
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Counts every cached track row; the paging and search methods give no total, so callers page
    /// against this number.
    /// </summary>
    public async Task<int> GetTracksCountAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        return await context.CachedTracks.CountAsync();
    }

    // Album methods
    public async Task<IEnumerable<CachedAlbum>> GetAlbumsAsync(int skip = 0, int take = 100)
    {
        // Albums page in order of artist, then year, then name; as with tracks, Skip and Take
        // apply only after the ordering.
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        return await context.CachedAlbums
            .OrderBy(a => a.Artist)
            .ThenBy(a => a.Year)
            .ThenBy(a => a.Name)
            .Skip(skip)
            .Take(take)
            .ToListAsync();
    }

    /// <summary>
    /// Matches the lowered term against album name or artist only; year and track count are not
    /// searched. A null searchTerm throws at ToLower.
    /// </summary>
    public async Task<IEnumerable<CachedAlbum>> SearchAlbumsAsync(string searchTerm, int skip = 0, int take = 100)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        var term = searchTerm.ToLower();
        return await context.CachedAlbums
            .Where(a => (a.Name != null && a.Name.ToLower().Contains(term)) ||
                        (a.Artist != null && a.Artist.ToLower().Contains(term)))
            .OrderBy(a => a.Artist)
            .ThenBy(a => a.Year)
            .ThenBy(a => a.Name)
            .Skip(skip)
            .Take(take)
            .ToListAsync();
    }

    /// <summary>
    /// Returns null when no album has this primary key.
    /// </summary>
    public async Task<CachedAlbum?> GetAlbumByIdAsync(int id)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        return await context.CachedAlbums.FindAsync(id);
    }

    /// <summary>
    /// Inserts one album with no duplicate check against existing name and artist pairs, unlike
    /// AddAlbumsAsync.
    /// </summary>
    public async Task<CachedAlbum> AddAlbumAsync(CachedAlbum album)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        context.CachedAlbums.Add(album);
        await context.SaveChangesAsync();
        return album;
    }

    /// <summary>
    /// Upserts albums keyed by name and artist, ignoring case: matches get year and track count
    /// overwritten, the rest are inserted. Everything is written by one SaveChangesAsync, so the
    /// whole batch succeeds or fails together.
    /// </summary>
    public async Task AddAlbumsAsync(IEnumerable<CachedAlbum> albums)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        try
        {
            // Count() enumerates the caller's sequence here, and the foreach below enumerates it a
            // second time.
            Logger.Debug($"AddAlbumsAsync: Processing {albums.Count()} albums");

            // Get existing albums to avoid duplicates
            var existingAlbums = await context.CachedAlbums
                .Select(a => new { a.Name, a.Artist })
                .ToListAsync();

            // Keys are lowered and the set also compares ignoring case, so "Album|Band" and
            // "album|band" are the same entry; a null name or artist becomes an empty segment.
            var existingNamesSet = new HashSet<string>(
                existingAlbums.Select(a => $"{a.Name?.ToLower()}|{a.Artist?.ToLower()}"),
                StringComparer.OrdinalIgnoreCase
            );

            var newAlbums = new List<CachedAlbum>();
            int updatedCount = 0;

            foreach (var album in albums)
            {
                var albumKey = $"{album.Name?.ToLower()}|{album.Artist?.ToLower()}";

                // As with tracks, the set match ignores case, but the row lookup uses ==, so a
                // null result leaves that album neither updated nor added.
                if (existingNamesSet.Contains(albumKey))
                {
                    // Update existing record
                    var existingAlbum = await context.CachedAlbums
                        .FirstOrDefaultAsync(a => a.Name == album.Name && a.Artist == album.Artist);

                    if (existingAlbum != null)
                    {
                        existingAlbum.Year = album.Year;
                        existingAlbum.TrackCount = album.TrackCount;
                        existingAlbum.CachedAt = DateTime.UtcNow;
                        updatedCount++;
                    }
                }
                else
                {
                    // Stamps the new album's cache time; name, artist, year and track count are
                    // inserted exactly as the caller supplied them.
                    album.CachedAt = DateTime.UtcNow;
                    newAlbums.Add(album);
                    existingNamesSet.Add(albumKey); // Prevent duplicates within this batch
                }
            }

            if (newAlbums.Any())
            {
                context.CachedAlbums.AddRange(newAlbums);
            }

            // One save writes both the updates made to tracked rows in the loop and all inserted
            // albums, and returns the total number of rows affected.
            var savedCount = await context.SaveChangesAsync();
            Logger.Info($"AddAlbumsAsync: Added {newAlbums.Count} new albums, updated {updatedCount} existing albums (total changes: {savedCount})");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"AddAlbumsAsync: Failed to save albums - {ex.Message}");
            throw;
        }
    }

    public async Task<CachedAlbum> UpdateAlbumAsync(CachedAlbum album)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        album.CachedAt = DateTime.UtcNow;
        context.Entry(album).State = EntityState.Modified;
        await context.SaveChangesAsync();
        return album;
    }

    public async Task DeleteAlbumAsync(int id)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        var album = await context.CachedAlbums.FindAsync(id);
        if (album != null)
        {
            context.CachedAlbums.Remove(album);
            await context.SaveChangesAsync();
        }
    }

    public async Task<int> GetAlbumsCountAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        return await context.CachedAlbums.CountAsync();
    }

    // Artist methods
    public async Task<IEnumerable<CachedArtist>> GetArtistsAsync(int skip = 0, int take = 100)
    {
        // Artists are ordered by name only, so artists whose names are equal may swap places
        // between pages.
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        return await context.CachedArtists
            .OrderBy(a => a.Name)
            .Skip(skip)
            .Take(take)
            .ToListAsync();
    }

    /// <summary>
    /// Matches the term against the artist name alone, ignoring case because both sides are
    /// lowered; a null searchTerm throws at ToLower.
    /// </summary>
    public async Task<IEnumerable<CachedArtist>> SearchArtistsAsync(string searchTerm, int skip = 0, int take = 100)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        var term = searchTerm.ToLower();
        return await context.CachedArtists
            .Where(a => a.Name.ToLower().Contains(term))
            .OrderBy(a => a.Name)
            .Skip(skip)
            .Take(take)
            .ToListAsync();
    }

    /// <summary>
    /// Returns null when no artist has this id.
    /// </summary>
    public async Task<CachedArtist?> GetArtistByIdAsync(int id)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        return await context.CachedArtists.FindAsync(id);
    }

    /// <summary>
    /// Inserts the artist as given, with no duplicate check and no change to its cache time.
    /// </summary>
    public async Task<CachedArtist> AddArtistAsync(CachedArtist artist)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        context.CachedArtists.Add(artist);
        await context.SaveChangesAsync();
        return artist;
    }

    /// <summary>
    /// Upserts artists matched by name, ignoring case: existing rows get their album and track
    /// counts refreshed, the rest are inserted, all in one save.
    /// </summary>
    public async Task AddArtistsAsync(IEnumerable<CachedArtist> artists)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        try
        {
            Logger.Debug($"AddArtistsAsync: Processing {artists.Count()} artists");

            // Get existing artists to avoid duplicates
            var existingArtists = await context.CachedArtists
                .Select(a => a.Name)
                .ToListAsync();

            // Names are compared ignoring case, so "band" in the input matches a stored "Band".
            var existingNamesSet = new HashSet<string>(existingArtists, StringComparer.OrdinalIgnoreCase);  // Case-insensitive comparison

            var newArtists = new List<CachedArtist>();
            int updatedCount = 0;

            foreach (var artist in artists)
            {
                // The row lookup below uses ==, so when the database compares case-sensitively a
                // name that differs only in case can return null and that artist is skipped.
                if (existingNamesSet.Contains(artist.Name))
                {
                    // Update existing record
                    var existingArtist = await context.CachedArtists
                        .FirstOrDefaultAsync(a => a.Name == artist.Name);

                    if (existingArtist != null)
                    {
                        existingArtist.AlbumCount = artist.AlbumCount;
                        existingArtist.TrackCount = artist.TrackCount;
                        existingArtist.CachedAt = DateTime.UtcNow;
                        updatedCount++;
                    }
                }
                else
                {
                    // New artists are inserted with whatever CachedAt value they arrived with;
                    // only the update path stamps the current time.
                    newArtists.Add(artist);
                    existingNamesSet.Add(artist.Name); // Prevent duplicates within this batch
                }
            }

            if (newArtists.Any())
            {
                context.CachedArtists.AddRange(newArtists);
            }

            // Counts both updated and inserted rows, since the modified tracked entities and the
            // added ones are written together.
            var savedCount = await context.SaveChangesAsync();
            Logger.Info($"AddArtistsAsync: Added {newArtists.Count} new artists, updated {updatedCount} existing artists (total changes: {savedCount})");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"AddArtistsAsync: Failed to save artists - {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Marks the whole detached artist as Modified after setting its cache time, so every column is
    /// overwritten from this instance.
    /// </summary>
    public async Task<CachedArtist> UpdateArtistAsync(CachedArtist artist)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        artist.CachedAt = DateTime.UtcNow;
        context.Entry(artist).State = EntityState.Modified;
        await context.SaveChangesAsync();
        return artist;
    }

    /// <summary>
    /// Does nothing when the id is not found.
    /// </summary>
    public async Task DeleteArtistAsync(int id)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        var artist = await context.CachedArtists.FindAsync(id);
        if (artist != null)
        {
            context.CachedArtists.Remove(artist);
            await context.SaveChangesAsync();
        }
    }

    public async Task<int> GetArtistsCountAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        return await context.CachedArtists.CountAsync();
    }

    // Genre methods
    public async Task<IEnumerable<CachedGenre>> GetGenresAsync(int skip = 0, int take = 100)
    {
        // Genres are ordered by name alone before paging.
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        return await context.CachedGenres
            .OrderBy(g => g.Name)
            .Skip(skip)
            .Take(take)
            .ToListAsync();
    }

    /// <summary>
    /// Case-insensitive substring match on genre name, then ordered and paged like GetGenresAsync.
    /// </summary>
    public async Task<IEnumerable<CachedGenre>> SearchGenresAsync(string searchTerm, int skip = 0, int take = 100)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        var term = searchTerm.ToLower();
        return await context.CachedGenres
            .Where(g => g.Name.ToLower().Contains(term))
            .OrderBy(g => g.Name)
            .Skip(skip)
            .Take(take)
            .ToListAsync();
    }

    public async Task<CachedGenre?> GetGenreByIdAsync(int id)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        return await context.CachedGenres.FindAsync(id);
    }

    public async Task<CachedGenre> AddGenreAsync(CachedGenre genre)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        context.CachedGenres.Add(genre);
        await context.SaveChangesAsync();
        return genre;
    }

    /// <summary>
    /// Upserts genres matched by name, ignoring case: existing rows get their artist count and
    /// cache time refreshed, new names are inserted, and one save writes both.
    /// </summary>
    public async Task AddGenresAsync(IEnumerable<CachedGenre> genres)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        try
        {
            Logger.Debug($"AddGenresAsync: Processing {genres.Count()} genres");

            // Get existing genres to avoid duplicates
            var existingGenres = await context.CachedGenres
                .Select(g => g.Name)
                .ToListAsync();

            // Case-insensitive set, so an input of "Rock" and a stored "rock" count as the same
            // genre.
            var existingNamesSet = new HashSet<string>(existingGenres, StringComparer.OrdinalIgnoreCase);  // Case-insensitive comparison

            var newGenres = new List<CachedGenre>();
            int updatedCount = 0;

            foreach (var genre in genres)
            {
                if (existingNamesSet.Contains(genre.Name))
                {
                    // Update existing record
                    var existingGenre = await context.CachedGenres
                        .FirstOrDefaultAsync(g => g.Name == genre.Name);

                    if (existingGenre != null)
                    {
                        // Only the artist count and cache time are refreshed on a match; the
                        // stored name keeps its original casing.
                        existingGenre.ArtistCount = genre.ArtistCount;
                        existingGenre.CachedAt = DateTime.UtcNow;
                        updatedCount++;
                    }
                }
                else
                {
                    // Like new artists, new genres keep the CachedAt value they were given.
                    newGenres.Add(genre);
                    existingNamesSet.Add(genre.Name); // Prevent duplicates within this batch
                }
            }

            if (newGenres.Any())
            {
                context.CachedGenres.AddRange(newGenres);
            }

            var savedCount = await context.SaveChangesAsync();
            Logger.Info($"AddGenresAsync: Added {newGenres.Count} new genres, updated {updatedCount} existing genres (total changes: {savedCount})");

            // Final verification
            var finalCount = await context.CachedGenres.CountAsync();
            // The row count is taken after the save, so it covers every genre in the table, not
            // only those in this batch.
            Logger.Info($"AddGenresAsync: Database now contains {finalCount} total genres");
        }
        catch (Exception ex)
        {
            // Logs the exception type, message and stack trace, plus the same for one level of
            // inner exception, before rethrowing it unchanged.
            Logger.Error(ex, $"AddGenresAsync CRITICAL ERROR: {ex.GetType().FullName} - {ex.Message}");
            Logger.Error($"AddGenresAsync: Stack trace: {ex.StackTrace}");
            if (ex.InnerException != null)
            {
                Logger.Error($"AddGenresAsync: Inner exception: {ex.InnerException.GetType().FullName} - {ex.InnerException.Message}");
                Logger.Error($"AddGenresAsync: Inner stack trace: {ex.InnerException.StackTrace}");
            }
            throw;
        }
    }

    public async Task<CachedGenre> UpdateGenreAsync(CachedGenre genre)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        genre.CachedAt = DateTime.UtcNow;
        context.Entry(genre).State = EntityState.Modified;
        await context.SaveChangesAsync();
        return genre;
    }

    public async Task DeleteGenreAsync(int id)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        var genre = await context.CachedGenres.FindAsync(id);
        if (genre != null)
        {
            context.CachedGenres.Remove(genre);
            await context.SaveChangesAsync();
        }
    }

    public async Task<int> GetGenresCountAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        return await context.CachedGenres.CountAsync();
    }

    // Playlist methods
    public async Task<IEnumerable<CachedPlaylist>> GetPlaylistsAsync(int skip = 0, int take = 100)
    {
        // Playlists are ordered by name only before Skip and Take.
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        return await context.CachedPlaylists
            .OrderBy(p => p.Name)
            .Skip(skip)
            .Take(take)
            .ToListAsync();
    }

    /// <summary>
    /// Matches the lowered term inside the lowered playlist name.
    /// </summary>
    public async Task<IEnumerable<CachedPlaylist>> SearchPlaylistsAsync(string searchTerm, int skip = 0, int take = 100)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        var term = searchTerm.ToLower();
        return await context.CachedPlaylists
            .Where(p => p.Name.ToLower().Contains(term))
            .OrderBy(p => p.Name)
            .Skip(skip)
            .Take(take)
            .ToListAsync();
    }

    public async Task<CachedPlaylist?> GetPlaylistByIdAsync(int id)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        return await context.CachedPlaylists.FindAsync(id);
    }

    public async Task<CachedPlaylist> AddPlaylistAsync(CachedPlaylist playlist)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        context.CachedPlaylists.Add(playlist);
        await context.SaveChangesAsync();
        return playlist;
    }

    /// <summary>
    /// Unlike the other bulk methods, this inserts every playlist as given, with no lookup of
    /// existing rows and no change to CachedAt.
    /// </summary>
    public async Task AddPlaylistsAsync(IEnumerable<CachedPlaylist> playlists)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        context.CachedPlaylists.AddRange(playlists);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Overwrites every column of the playlist row that has this key, after stamping the current
    /// UTC time.
    /// </summary>
    public async Task<CachedPlaylist> UpdatePlaylistAsync(CachedPlaylist playlist)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        playlist.CachedAt = DateTime.UtcNow;
        context.Entry(playlist).State = EntityState.Modified;
        await context.SaveChangesAsync();
        return playlist;
    }

    public async Task DeletePlaylistAsync(int id)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        var playlist = await context.CachedPlaylists.FindAsync(id);
        if (playlist != null)
        {
            context.CachedPlaylists.Remove(playlist);
            await context.SaveChangesAsync();
        }
    }

    public async Task<int> GetPlaylistsCountAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        return await context.CachedPlaylists.CountAsync();
    }

    /// <summary>
    /// Each DELETE runs immediately as its own statement, in this order, and no transaction wraps
    /// them, so they are not committed together as a unit.
    /// </summary>
    public async Task ClearCacheAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        // Clear all tables individually to ensure they're empty
        await context.Database.ExecuteSqlRawAsync("DELETE FROM CachedTracks");
        await context.Database.ExecuteSqlRawAsync("DELETE FROM CachedAlbums");
        await context.Database.ExecuteSqlRawAsync("DELETE FROM CachedArtists");
        await context.Database.ExecuteSqlRawAsync("DELETE FROM CachedGenres");
        await context.Database.ExecuteSqlRawAsync("DELETE FROM CachedPlaylists");

        // The raw statements above bypass change tracking, so this save has no tracked changes of
        // its own to write.
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Removes rows that share the same identifying fields, keeping the row with the lowest Id in
    /// each group. Grouping happens in memory after loading each whole table, and all removals are
    /// written by one save at the end.
    /// </summary>
    public async Task RemoveDuplicatesAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        try
        {
            Logger.Info("RemoveDuplicatesAsync: Starting duplicate removal process");

            // Remove duplicate tracks (keep the first one by ID)
            var duplicateTracks = (await context.CachedTracks
                .ToListAsync())
                .GroupBy(t => new
                {
                    Title = t.Title,
                    Artist = t.Artist,
                    Album = t.Album,
                    TrackNo = t.TrackNo,
                    DiscNo = t.DiscNo
                })
                .Where(g => g.Count() > 1)
                .SelectMany(g => g.OrderBy(t => t.Id).Skip(1))
                .ToList();

            if (duplicateTracks.Any())
            {
                Logger.Info($"RemoveDuplicatesAsync: Found {duplicateTracks.Count} duplicate tracks to remove");
                context.CachedTracks.RemoveRange(duplicateTracks);
            }

            // Remove duplicate albums (keep the first one by ID)
            var duplicateAlbums = (await context.CachedAlbums
                .ToListAsync())
                .GroupBy(a => new { Name = a.Name, Artist = a.Artist })
                .Where(g => g.Count() > 1)
                .SelectMany(g => g.OrderBy(a => a.Id).Skip(1))
                .ToList();

            if (duplicateAlbums.Any())
            {
                Logger.Info($"RemoveDuplicatesAsync: Found {duplicateAlbums.Count} duplicate albums to remove");
                context.CachedAlbums.RemoveRange(duplicateAlbums);
            }

            // Remove duplicate artists (keep the first one by ID)
            var duplicateArtists = (await context.CachedArtists
                .ToListAsync())
                .GroupBy(a => a.Name)
                .Where(g => g.Count() > 1)
                .SelectMany(g => g.OrderBy(a => a.Id).Skip(1))
                .ToList();

            if (duplicateArtists.Any())
            {
                Logger.Info($"RemoveDuplicatesAsync: Found {duplicateArtists.Count} duplicate artists to remove");
                context.CachedArtists.RemoveRange(duplicateArtists);
            }

            // Remove duplicate genres (keep the first one by ID)
            var duplicateGenres = (await context.CachedGenres
                .ToListAsync())
                .GroupBy(g => g.Name)
                .Where(g => g.Count() > 1)
                .SelectMany(g => g.OrderBy(genre => genre.Id).Skip(1))
                .ToList();

            if (duplicateGenres.Any())
            {
                Logger.Info($"RemoveDuplicatesAsync: Found {duplicateGenres.Count} duplicate genres to remove");
                context.CachedGenres.RemoveRange(duplicateGenres);
            }

            // Only this save touches the database, so tracks, albums, artists and genres are
            // deleted together, and the returned count covers all four tables.
            var totalRemoved = await context.SaveChangesAsync();
            Logger.Info($"RemoveDuplicatesAsync: Removed {totalRemoved} duplicate records from database");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "RemoveDuplicatesAsync: Failed to remove duplicates");
            throw;
        }
    }

    /// <summary>
    /// Looks only at tracks, taking the newest CachedAt; it returns null when the track table is
    /// empty, even if other tables hold rows.
    /// </summary>
    public async Task<DateTime?> GetLastCacheUpdateAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

        var latestTrack = await context.CachedTracks
            .OrderByDescending(t => t.CachedAt)
            .FirstOrDefaultAsync();

        return latestTrack?.CachedAt;
    }

    /// <summary>
    /// Patches one cached track with metadata from the player. Title, artist and album must match
    /// exactly; a trackNo or discNo of 0 means "any number". String fields are replaced only when
    /// non-empty, and numbers only when greater than zero.
    /// </summary>
    public async Task UpdateTrackFromNowPlayingAsync(string title, string artist, string album,
        string albumArtist, string year, string genre, float rating, int bitrate, string format,
        int trackNo, int discNo)
    {
        // All failures, including a failure to resolve the context, are logged and swallowed here,
        // so the caller never sees an exception from this method.
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

            // Find the track in cache using more specific matching
            var cachedTrack = await context.CachedTracks
                .FirstOrDefaultAsync(t => t.Title == title &&
                                         t.Artist == artist &&
                                         t.Album == album &&
                                         (trackNo == 0 || t.TrackNo == trackNo) &&
                                         (discNo == 0 || t.DiscNo == discNo));

            if (cachedTrack != null)
            {
                // Update with newer data from MusicBee
                cachedTrack.AlbumArtist = !string.IsNullOrEmpty(albumArtist) ? albumArtist : cachedTrack.AlbumArtist;
                cachedTrack.Year = !string.IsNullOrEmpty(year) ? year : cachedTrack.Year;
                cachedTrack.Genre = !string.IsNullOrEmpty(genre) ? genre : cachedTrack.Genre;
                // The float rating is truncated toward zero: 4.5 becomes 4, and 0.5 is positive
                // but stores 0.
                cachedTrack.Rating = rating > 0 ? (int)rating : cachedTrack.Rating;
                cachedTrack.Bitrate = bitrate > 0 ? bitrate : cachedTrack.Bitrate;
                cachedTrack.Format = !string.IsNullOrEmpty(format) ? format : cachedTrack.Format;
                // Only positive numbers are written, so a 0 that was used as a wildcard in the
                // match leaves the stored number unchanged.
                cachedTrack.TrackNo = trackNo > 0 ? trackNo : cachedTrack.TrackNo;
                cachedTrack.DiscNo = discNo > 0 ? discNo : cachedTrack.DiscNo;
                cachedTrack.CachedAt = DateTime.UtcNow;

                await context.SaveChangesAsync();
                Logger.Info($"Updated track metadata from now playing: {artist} - {title} (Rating: {rating}, Bitrate: {bitrate})");
            }
            else
            {
                Logger.Debug($"Track not found in cache for update: {artist} - {title}");
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"Failed to update track metadata from now playing: {artist} - {title}");
        }
    }

    /// <summary>
    /// Replaces the whole album table with albums derived from the current tracks and returns how
    /// many were inserted. When no tracks exist it returns 0 and leaves the existing albums in
    /// place.
    /// </summary>
    public async Task<int> RebuildAlbumsFromTracksAsync()
    {
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

            Logger.Info("RebuildAlbumsFromTracksAsync: Starting album rebuild from track data");

            // Get all tracks
            var tracks = await context.CachedTracks.ToListAsync();

            if (!tracks.Any())
            {
                Logger.Info("RebuildAlbumsFromTracksAsync: No tracks found, skipping rebuild");
                return 0;
            }

            // Group tracks by album name and artist
            var albums = tracks
                .Where(t => !string.IsNullOrWhiteSpace(t.Album))
                .GroupBy(t => new { Album = t.Album ?? "", Artist = t.Artist ?? "" })
                .Select(g => new CachedAlbum
                {
                    Name = g.Key.Album,
                    Artist = g.Key.Artist,
                    Year = g.FirstOrDefault()?.Year,
                    TrackCount = g.Count(),
                    CachedAt = DateTime.UtcNow
                })
                .ToList();

            Logger.Info($"RebuildAlbumsFromTracksAsync: Found {albums.Count} unique albums from {tracks.Count} tracks");

            // Clear existing albums (full rebuild)
            await context.Database.ExecuteSqlRawAsync("DELETE FROM CachedAlbums");

            // Insert new albums
            if (albums.Any())
            {
                // The raw DELETE has already run as its own statement, so this save only inserts;
                // the new albums are not tracked alongside any deleted rows.
                context.CachedAlbums.AddRange(albums);
                await context.SaveChangesAsync();
            }

            Logger.Info($"RebuildAlbumsFromTracksAsync: Rebuilt {albums.Count} albums");
            // The returned number is the count of albums built, which equals the rows inserted
            // when the save succeeds.
            return albums.Count;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "RebuildAlbumsFromTracksAsync: Failed to rebuild albums");
            throw;
        }
    }

    /// <summary>
    /// Rebuilds the artist table from track rows, counting each artist's tracks and distinct
    /// albums, and returns the number of artists inserted. With no tracks it returns 0 without
    /// clearing the existing artists.
    /// </summary>
    public async Task<int> RebuildArtistsFromTracksAsync()
    {
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

            Logger.Info("RebuildArtistsFromTracksAsync: Starting artist rebuild from track data");

            // Get all tracks
            var tracks = await context.CachedTracks.ToListAsync();

            if (!tracks.Any())
            {
                Logger.Info("RebuildArtistsFromTracksAsync: No tracks found, skipping rebuild");
                return 0;
            }

            // Group tracks by artist and calculate artist statistics
            var artistGroups = tracks
                .Where(t => !string.IsNullOrWhiteSpace(t.Artist))
                .GroupBy(t => t.Artist ?? "")
                .Select(g => new
                {
                    Name = g.Key,
                    TrackCount = g.Count(),
                    AlbumCount = g.Select(t => t.Album).Distinct().Count()
                })
                .ToList();

            // Convert to CachedArtist entities
            var artists = artistGroups.Select(a => new CachedArtist
            {
                Name = a.Name,
                TrackCount = a.TrackCount,
                AlbumCount = a.AlbumCount,
                CachedAt = DateTime.UtcNow
            }).ToList();

            Logger.Info($"RebuildArtistsFromTracksAsync: Found {artists.Count} unique artists from {tracks.Count} tracks");

            // Clear existing artists (full rebuild)
            await context.Database.ExecuteSqlRawAsync("DELETE FROM CachedArtists");

            // Insert new artists
            if (artists.Any())
            {
                // The DELETE above has already emptied the table, so these rows are inserted into
                // an empty artist table.
                context.CachedArtists.AddRange(artists);
                await context.SaveChangesAsync();
            }

            Logger.Info($"RebuildArtistsFromTracksAsync: Rebuilt {artists.Count} artists");
            // Returns the number of artists built from the tracks, the same figure that was
            // logged.
            return artists.Count;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "RebuildArtistsFromTracksAsync: Failed to rebuild artists");
            throw;
        }
    }
}
