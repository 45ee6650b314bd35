using callevo.Data.Entities;
using callevo.Data.Repositories;

namespace callevo.Services;

/// <summary>
/// Service interface for searching cached library
/// </summary>
public interface ISearchService
{
    /// <summary>
    /// Search across tracks, albums, artists, genres, and playlists
    /// </summary>
    Task<SearchResults> SearchAsync(string query, SearchOptions? options = null);

    /// <summary>
    /// Search only tracks
    /// </summary>
    Task<IEnumerable<CachedTrack>> SearchTracksAsync(string query, int maxResults = 50);

    /// <summary>
    /// Search only albums
    /// </summary>
    Task<IEnumerable<CachedAlbum>> SearchAlbumsAsync(string query, int maxResults = 50);

    /// <summary>
    /// Search only artists
    /// </summary>
    Task<IEnumerable<CachedArtist>> SearchArtistsAsync(string query, int maxResults = 50);

    /// <summary>
    /// Search only genres
    /// </summary>
    Task<IEnumerable<CachedGenre>> SearchGenresAsync(string query, int maxResults = 50);

    /// <summary>
    /// Search only playlists
    /// </summary>
    Task<IEnumerable<CachedPlaylist>> SearchPlaylistsAsync(string query, int maxResults = 50);
}
