namespace callevo.UX;

/// <summary>
/// Navigation tab types
/// </summary>
public enum NavigationTab
{
    /// <summary>
    /// NowPlaying is value 0, so an unset tab reads as NowPlaying. The history from
    /// GetNavigationHistory holds only these values, so it records tabs and not positions within a
    /// tab.
    /// </summary>
    NowPlaying,
    Queue,
    Playlists,
    Library,
    Settings
}

/// <summary>
/// Library item types
/// </summary>
public enum LibraryItemType
{
    /// <summary>
    /// Each kind matches a cached entity type: CachedArtist, CachedAlbum, CachedTrack, CachedGenre
    /// and CachedPlaylist.
    /// </summary>
    Artist,
    Album,
    Track,
    Genre,
    Playlist
}

/// <summary>
/// Interface for navigation management
/// </summary>
public interface INavigationManager
{
    /// <summary>
    /// Event raised when tab changes
    /// </summary>
    event EventHandler<NavigationEventArgs>? TabChanged;

    /// <summary>
    /// Event raised when tab change is requested
    /// </summary>
    event EventHandler<NavigationEventArgs>? TabRequested;

    /// <summary>
    /// Gets the current tab
    /// </summary>
    NavigationTab CurrentTab { get; }

    /// <summary>
    /// Gets whether back navigation is available
    /// </summary>
    bool CanNavigateBack { get; }

    /// <summary>
    /// Gets whether forward navigation is available
    /// </summary>
    bool CanNavigateForward { get; }

    /// <summary>
    /// Navigates to specific tab
    /// </summary>
    void NavigateToTab(NavigationTab tab);

    /// <summary>
    /// Navigates back in history
    /// </summary>
    void NavigateBack();

    /// <summary>
    /// Navigates forward in history
    /// </summary>
    void NavigateForward();

    /// <summary>
    /// Clears navigation history
    /// </summary>
    void ClearHistory();

    /// <summary>
    /// Gets navigation history
    /// </summary>
    List<NavigationTab> GetNavigationHistory();
}
