using callevo.Services;

namespace callevo.Services;

/// <summary>
/// Service interface for managing system tray functionality
/// </summary>
public interface ISystemTrayManager
{
    event EventHandler ShowMainWindow;
    event EventHandler ExitApplication;
    
    bool IsVisible { get; }
    NotifyIcon NotifyIcon { get; }
    
    void Initialize();
    void Show();
    void Hide();
    void UpdatePlaybackState(bool isPlaying);
    void UpdateTrackInfo(string artist, string title);
    /// <summary>
    /// Takes the dark or light choice that IThemeManager.IsDarkTheme reports.
    /// </summary>
    void UpdateIcon(bool isDarkTheme);
    void UpdateIconFromSettings();
    void ShowMinimizedBalloon();
    void ShowTrackChangeNotification(string artist, string title, string? albumArtPath = null);
    /// <summary>
    /// Moves the main window back to the saved WindowLeft/WindowTop, after the caller has set the
    /// normal state and size.
    /// </summary>
    void RestoreNormalWindowPosition();
    /// <summary>
    /// The interface does not extend IDisposable, so using cannot wrap it and Dispose must be
    /// called directly.
    /// </summary>
    void Dispose();
}
