/*
 * Runs a library search across tracks, albums, artists, genres and playlists and returns the hits
 * reordered by a relevance score. SearchAsync starts one internal search per enabled category at
 * the same time; each opens its own DI scope, asks the library repository for up to the requested
 * number of rows, and passes them to that category's static ranker. Rankers add fixed points for
 * an exact, prefix or substring match of the lower-cased query, then capped bonuses from counts or
 * ratings, and sort highest total first.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using callevo.Data.Entities;
using callevo.Data.Repositories;

namespace callevo.Services;

public class SearchService : ISearchService
{
    private readonly IServiceProvider _serviceProvider;

    public SearchService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// A null, empty or whitespace query returns an empty result with no repository calls and a
    /// zero SearchDuration; a null options argument becomes a default SearchOptions, which includes
    /// every category with up to 20 results each.
    /// </summary>
    public async Task<SearchResults> SearchAsync(string query, SearchOptions options = null)
    {
        if (string.IsNullOrWhiteSpace(query))
            return new SearchResults { Query = query };

        var stopwatch = Stopwatch.StartNew();
        options ??= new SearchOptions();

        var results = new SearchResults { Query = query };
        // Each enabled category's task starts running here, before any await, so the searches
        // overlap; a disabled category gets an already completed task holding an empty sequence,
        // so the WhenAll below needs no special case.
        var tracksTask = options.IncludeTracks 
            ? SearchTracksInternalAsync(query, options.MaxResultsPerCategory, options.ExactMatch)
            : Task.FromResult(Enumerable.Empty<CachedTrack>());
        var albumsTask = options.IncludeAlbums 
            ? SearchAlbumsInternalAsync(query, options.MaxResultsPerCategory, options.ExactMatch)
            : Task.FromResult(Enumerable.Empty<CachedAlbum>());
        var artistsTask = options.IncludeArtists 
            ? SearchArtistsInternalAsync(query, options.MaxResultsPerCategory, options.ExactMatch)
            : Task.FromResult(Enumerable.Empty<CachedArtist>());
        var genresTask = options.IncludeGenres 
            ? SearchGenresInternalAsync(query, options.MaxResultsPerCategory, options.ExactMatch)
            : Task.FromResult(Enumerable.Empty<CachedGenre>());
        var playlistsTask = options.IncludePlaylists 
            ? SearchPlaylistsInternalAsync(query, options.MaxResultsPerCategory, options.ExactMatch)
            : Task.FromResult(Enumerable.Empty<CachedPlaylist>());

        // If any category search throws, WhenAll rethrows and the whole search fails with no
        // partial results; otherwise every task is already complete and the awaits below just read
        // their values.
        await Task.WhenAll(tracksTask, albumsTask, artistsTask, genresTask, playlistsTask);

        results.Tracks = await tracksTask;
        results.Albums = await albumsTask;
        results.Artists = await artistsTask;
        results.Genres = await genresTask;
        results.Playlists = await playlistsTask;

        stopwatch.Stop();
        results.SearchDuration = stopwatch.Elapsed;

        return results;
    }

    /// <summary>
    /// The single-category public methods default to 50 results, take no SearchOptions and always
    /// pass exactMatch as false.
    /// </summary>
    public async Task<IEnumerable<CachedTrack>> SearchTracksAsync(string query, int maxResults = 50)
    {
        return await SearchTracksInternalAsync(query, maxResults, false);
    }

    public async Task<IEnumerable<CachedAlbum>> SearchAlbumsAsync(string query, int maxResults = 50)
    {
        return await SearchAlbumsInternalAsync(query, maxResults, false);
    }

    public async Task<IEnumerable<CachedArtist>> SearchArtistsAsync(string query, int maxResults = 50)
    {
        return await SearchArtistsInternalAsync(query, maxResults, false);
    }

    public async Task<IEnumerable<CachedGenre>> SearchGenresAsync(string query, int maxResults = 50)
    {
        return await SearchGenresInternalAsync(query, maxResults, false);
    }

    public async Task<IEnumerable<CachedPlaylist>> SearchPlaylistsAsync(string query, int maxResults = 50)
    {
        return await SearchPlaylistsInternalAsync(query, maxResults, false);
    }

    private async Task<IEnumerable<CachedTrack>> SearchTracksInternalAsync(string query, int maxResults, bool exactMatch)
    {
        // A new scope per search gives each concurrently running category its own scoped
        // repository instance; the scope and what it resolved are disposed when this method
        // returns.
        using var scope = _serviceProvider.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ILibraryRepository>();
        
        // Use repository search with relevance ranking
        var results = await repository.SearchTracksAsync(query, 0, maxResults);
        // Ranking only reorders the rows the repository returned, so maxResults limits the
        // candidates before scoring and a higher-scoring row beyond that limit is never seen.
        return RankTrackResults(results, query);
    }

    private async Task<IEnumerable<CachedAlbum>> SearchAlbumsInternalAsync(string query, int maxResults, bool exactMatch)
    {
        using var scope = _serviceProvider.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ILibraryRepository>();
        
        var results = await repository.SearchAlbumsAsync(query, 0, maxResults);
        return RankAlbumResults(results, query);
    }

    private async Task<IEnumerable<CachedArtist>> SearchArtistsInternalAsync(string query, int maxResults, bool exactMatch)
    {
        using var scope = _serviceProvider.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ILibraryRepository>();
        
        var results = await repository.SearchArtistsAsync(query, 0, maxResults);
        return RankArtistResults(results, query);
    }

    private async Task<IEnumerable<CachedGenre>> SearchGenresInternalAsync(string query, int maxResults, bool exactMatch)
    {
        using var scope = _serviceProvider.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ILibraryRepository>();
        
        var results = await repository.SearchGenresAsync(query, 0, maxResults);
        return RankGenreResults(results, query);
    }

    private async Task<IEnumerable<CachedPlaylist>> SearchPlaylistsInternalAsync(string query, int maxResults, bool exactMatch)
    {
        using var scope = _serviceProvider.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ILibraryRepository>();
        
        var results = await repository.SearchPlaylistsAsync(query, 0, maxResults);
        return RankPlaylistResults(results, query);
    }

    /// <summary>
    /// Title, artist and album each add points for at most one match kind, tested exact, then
    /// prefix, then substring, weighted 100/80/60 and halved and quartered for the weaker kinds; a
    /// null field adds nothing. Rating doubled and PlayCount capped at 10 follow. Example, query
    /// "love": title "Love Song", no artist or album match, Rating 4, PlayCount 25 scores 50 + 8 +
    /// 10 = 68; a title of exactly "Love" with zero rating and plays scores 100. Ties keep
    /// repository order, as OrderByDescending is stable.
    /// </summary>
    private static IEnumerable<CachedTrack> RankTrackResults(IEnumerable<CachedTrack> results, string query)
    {
        var queryLower = query.ToLower();
        
        return results.OrderByDescending(track =>
        {
            var score = 0;
            
            // Exact matches get highest priority
            if (track.Title?.ToLower() == queryLower) score += 100;
            else if (track.Title?.ToLower().StartsWith(queryLower) == true) score += 50;
            else if (track.Title?.ToLower().Contains(queryLower) == true) score += 25;

            if (track.Artist?.ToLower() == queryLower) score += 80;
            else if (track.Artist?.ToLower().StartsWith(queryLower) == true) score += 40;
            else if (track.Artist?.ToLower().Contains(queryLower) == true) score += 20;

            if (track.Album?.ToLower() == queryLower) score += 60;
            else if (track.Album?.ToLower().StartsWith(queryLower) == true) score += 30;
            else if (track.Album?.ToLower().Contains(queryLower) == true) score += 15;

            // Boost highly rated tracks
            score += track.Rating * 2;

            // Boost frequently played tracks
            score += Math.Min(track.PlayCount, 10);

            return score;
        });
    }

    private static IEnumerable<CachedAlbum> RankAlbumResults(IEnumerable<CachedAlbum> results, string query)
    {
        var queryLower = query.ToLower();
        
        return results.OrderByDescending(album =>
        {
            var score = 0;
            
            if (album.Name.ToLower() == queryLower) score += 100;
            else if (album.Name.ToLower().StartsWith(queryLower)) score += 50;
            else if (album.Name.ToLower().Contains(queryLower)) score += 25;

            if (album.Artist?.ToLower() == queryLower) score += 80;
            else if (album.Artist?.ToLower().StartsWith(queryLower) == true) score += 40;
            else if (album.Artist?.ToLower().Contains(queryLower) == true) score += 20;

            // TrackCount adds at most 20 points, so a substring-only name match on a large album
            // (25 + 20 = 45) still ranks below a prefix match (50) with the same artist score.
            score += Math.Min(album.TrackCount, 20);

            return score;
        });
    }

    private static IEnumerable<CachedArtist> RankArtistResults(IEnumerable<CachedArtist> results, string query)
    {
        var queryLower = query.ToLower();
        
        return results.OrderByDescending(artist =>
        {
            var score = 0;
            
            if (artist.Name.ToLower() == queryLower) score += 100;
            else if (artist.Name.ToLower().StartsWith(queryLower)) score += 50;
            else if (artist.Name.ToLower().Contains(queryLower)) score += 25;

            // Albums are worth 5 points each up to 50 (ten albums) and tracks one point each up to
            // 100, so popularity can outweigh name closeness: for query "beat", an artist named
            // exactly "Beat" with 1 album and 3 tracks scores 100 + 5 + 3 = 108, while "Beatbox
            // Crew" with 12 albums and 150 tracks scores 50 + 50 + 100 = 200.
            score += Math.Min(artist.AlbumCount * 5, 50);
            score += Math.Min(artist.TrackCount, 100);

            return score;
        });
    }

    private static IEnumerable<CachedGenre> RankGenreResults(IEnumerable<CachedGenre> results, string query)
    {
        var queryLower = query.ToLower();
        
        return results.OrderByDescending(genre =>
        {
            var score = 0;
            
            if (genre.Name.ToLower() == queryLower) score += 100;
            else if (genre.Name.ToLower().StartsWith(queryLower)) score += 50;
            else if (genre.Name.ToLower().Contains(queryLower)) score += 25;

            // Two points per artist, capped at 50 once a genre has 25 artists.
            score += Math.Min(genre.ArtistCount * 2, 50);

            return score;
        });
    }

    private static IEnumerable<CachedPlaylist> RankPlaylistResults(IEnumerable<CachedPlaylist> results, string query)
    {
        var queryLower = query.ToLower();
        
        return results.OrderByDescending(playlist =>
        {
            var score = 0;
            
            if (playlist.Name.ToLower() == queryLower) score += 100;
            else if (playlist.Name.ToLower().StartsWith(queryLower)) score += 50;
            else if (playlist.Name.ToLower().Contains(queryLower)) score += 25;

            // One point per track up to 50, so a prefix match on a playlist of 50 or more tracks
            // ties an exact match on an empty one at 100.
            score += Math.Min(playlist.TrackCount, 50);

            return score;
        });
    }
}
