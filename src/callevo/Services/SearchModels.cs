using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using callevo.Data;
using callevo.Data.Entities;

namespace callevo.Services;

/// <summary>
/// Search options for filtering results
/// </summary>
public class SearchOptions
{
    /// <summary>
    /// Search for exact match only
    /// </summary>
    public bool ExactMatch { get; set; }

    /// <summary>
    /// Include tracks in results
    /// </summary>
    public bool IncludeTracks { get; set; } = true;

    /// <summary>
    /// Include albums in results
    /// </summary>
    public bool IncludeAlbums { get; set; } = true;

    /// <summary>
    /// Include artists in results
    /// </summary>
    public bool IncludeArtists { get; set; } = true;

    /// <summary>
    /// Include genres in results
    /// </summary>
    public bool IncludeGenres { get; set; } = true;

    /// <summary>
    /// Include playlists in results
    /// </summary>
    public bool IncludePlaylists { get; set; } = true;

    /// <summary>
    /// Maximum results per category
    /// </summary>
    public int MaxResultsPerCategory { get; set; } = 20;
}

/// <summary>
/// Search results container
/// </summary>
public class SearchResults
{
    /// <summary>
    /// Search query that was executed
    /// </summary>
    public string Query { get; set; } = string.Empty;

    /// <summary>
    /// Total number of results across all categories
    /// </summary>
    public int TotalResults => TrackCount + AlbumCount + ArtistCount + GenreCount + PlaylistCount;

    /// <summary>
    /// Track results
    /// </summary>
    public IEnumerable<CachedTrack> Tracks { get; set; } = [];

    /// <summary>
    /// Album results
    /// </summary>
    public IEnumerable<CachedAlbum> Albums { get; set; } = [];

    /// <summary>
    /// Artist results
    /// </summary>
    public IEnumerable<CachedArtist> Artists { get; set; } = [];

    /// <summary>
    /// Genre results
    /// </summary>
    public IEnumerable<CachedGenre> Genres { get; set; } = [];

    /// <summary>
    /// Playlist results
    /// </summary>
    public IEnumerable<CachedPlaylist> Playlists { get; set; } = [];

    /// <summary>
    /// Count of tracks in results
    /// </summary>
    public int TrackCount => Tracks.Count();

    /// <summary>
    /// Count of albums in results
    /// </summary>
    public int AlbumCount => Albums.Count();

    /// <summary>
    /// Count of artists in results
    /// </summary>
    public int ArtistCount => Artists.Count();

    /// <summary>
    /// Count of genres in results
    /// </summary>
    public int GenreCount => Genres.Count();

    /// <summary>
    /// Count of playlists in results
    /// </summary>
    public int PlaylistCount => Playlists.Count();

    /// <summary>
    /// Duration of search operation
    /// </summary>
    public TimeSpan SearchDuration { get; set; }
}
