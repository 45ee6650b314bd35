/*
 * Declares the data-access contract for a local cache of music library entities. Tracks, albums,
 * artists, genres and playlists each get the same set of calls: paged listing, search, lookup by
 * id, single and batch insert, update, delete and a count. Cache-wide calls clear the cache,
 * remove duplicates and report the last update time. Two rebuild calls regenerate album and artist
 * data from stored tracks, and each returns an int. One update method takes loose now-playing tag
 * values instead of an entity.
 */
using callevo.Data.Entities;

namespace callevo.Data.Repositories;

/// <summary>
/// Repository interface for library data access.
/// </summary>
public interface ILibraryRepository
{
    // Track operations
    Task<IEnumerable<CachedTrack>> GetTracksAsync(int skip = 0, int take = 100);
    /// <summary>
    /// Paging is by offset: skip 200 with take 100 asks for items 201 to 300 of the matches.
    /// </summary>
    Task<IEnumerable<CachedTrack>> SearchTracksAsync(string searchTerm, int skip = 0, int take = 100);
    /// <summary>
    /// The nullable result lets a lookup with an unknown id return null instead of a track.
    /// </summary>
    Task<CachedTrack?> GetTrackByIdAsync(int id);
    Task<CachedTrack> AddTrackAsync(CachedTrack track);
    /// <summary>
    /// The batch form returns nothing, unlike AddTrackAsync, which hands back a CachedTrack.
    /// </summary>
    Task AddTracksAsync(IEnumerable<CachedTrack> tracks);
    Task<CachedTrack> UpdateTrackAsync(CachedTrack track);
    Task DeleteTrackAsync(int id);
    /// <summary>
    /// Used with skip/take, a count of 250 means three calls at take 100.
    /// </summary>
    Task<int> GetTracksCountAsync();

    // Album operations
    Task<IEnumerable<CachedAlbum>> GetAlbumsAsync(int skip = 0, int take = 100);
    Task<IEnumerable<CachedAlbum>> SearchAlbumsAsync(string searchTerm, int skip = 0, int take = 100);
    Task<CachedAlbum?> GetAlbumByIdAsync(int id);
    Task<CachedAlbum> AddAlbumAsync(CachedAlbum album);
    Task AddAlbumsAsync(IEnumerable<CachedAlbum> albums);
    Task<CachedAlbum> UpdateAlbumAsync(CachedAlbum album);
    Task DeleteAlbumAsync(int id);
    Task<int> GetAlbumsCountAsync();

    // Artist operations
    Task<IEnumerable<CachedArtist>> GetArtistsAsync(int skip = 0, int take = 100);
    Task<IEnumerable<CachedArtist>> SearchArtistsAsync(string searchTerm, int skip = 0, int take = 100);
    Task<CachedArtist?> GetArtistByIdAsync(int id);
    Task<CachedArtist> AddArtistAsync(CachedArtist artist);
    Task AddArtistsAsync(IEnumerable<CachedArtist> artists);
    Task<CachedArtist> UpdateArtistAsync(CachedArtist artist);
    Task DeleteArtistAsync(int id);
    Task<int> GetArtistsCountAsync();

    // Genre operations
    Task<IEnumerable<CachedGenre>> GetGenresAsync(int skip = 0, int take = 100);
    Task<IEnumerable<CachedGenre>> SearchGenresAsync(string searchTerm, int skip = 0, int take = 100);
    Task<CachedGenre?> GetGenreByIdAsync(int id);
    Task<CachedGenre> AddGenreAsync(CachedGenre genre);
    Task AddGenresAsync(IEnumerable<CachedGenre> genres);
    Task<CachedGenre> UpdateGenreAsync(CachedGenre genre);
    Task DeleteGenreAsync(int id);
    Task<int> GetGenresCountAsync();

    // Playlist operations
    Task<IEnumerable<CachedPlaylist>> GetPlaylistsAsync(int skip = 0, int take = 100);
    Task<IEnumerable<CachedPlaylist>> SearchPlaylistsAsync(string searchTerm, int skip = 0, int take = 100);
    Task<CachedPlaylist?> GetPlaylistByIdAsync(int id);
    Task<CachedPlaylist> AddPlaylistAsync(CachedPlaylist playlist);
    Task AddPlaylistsAsync(IEnumerable<CachedPlaylist> playlists);
    Task<CachedPlaylist> UpdatePlaylistAsync(CachedPlaylist playlist);
    Task DeletePlaylistAsync(int id);
    Task<int> GetPlaylistsCountAsync();

    // Cache management
    Task ClearCacheAsync();
    Task RemoveDuplicatesAsync();
    /// <summary>
    /// The result is nullable, so it may hold no time at all.
    /// </summary>
    Task<DateTime?> GetLastCacheUpdateAsync();

    // NowPlaying tag update
    Task UpdateTrackFromNowPlayingAsync(string title, string artist, string album, string albumArtist,
        string year, string genre, float rating, int bitrate, string format, int trackNo, int discNo);

    // Rebuild derived tables from tracks (used after loading legacy format cache)
    Task<int> RebuildAlbumsFromTracksAsync();
    Task<int> RebuildArtistsFromTracksAsync();
}
