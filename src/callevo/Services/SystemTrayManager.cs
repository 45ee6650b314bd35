/*
 * Puts the app in the Windows notification area. Initialize builds a context menu and a hidden
 * NotifyIcon, and Show and Hide toggle it while IsVisible mirrors that state. Menu clicks either
 * send playback commands to the RemoteController or raise ShowMainWindow and ExitApplication for
 * the owner to handle. UpdatePlaybackState and UpdateTrackInfo rewrite the menu text and tooltip
 * as playback changes, and ShowMinimizedBalloon tries a toast before falling back to a balloon
 * tip. Initialize must run first, because the updaters return early while the icon or menu items
 * are still null, and Dispose ends all of it for good.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using RemoteViewer;

namespace callevo.Services;

/// <summary>
/// System tray manager for CALLEVO - handles tray icon, context menu, and notifications
/// </summary>
public class SystemTrayManager : ISystemTrayManager, IDisposable
{
    /// <summary>
    /// Target of the Play/Pause, Previous and Next menu items; each click catches its own failure.
    /// </summary>
    private readonly RemoteController _controller;
    /// <summary>
    /// Read at each icon lookup and notification rather than cached, so a changed setting takes
    /// effect on the next call.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly IThemeManager _themeManager;
    /// <summary>
    /// Null until Initialize runs and again after Dispose; the public methods check it before
    /// touching the icon.
    /// </summary>
    private NotifyIcon? _notifyIcon;
    private ContextMenuStrip? _contextMenu;
    /// <summary>
    /// Kept as fields so later updates can rewrite their text without searching the menu's items.
    /// </summary>
    private ToolStripMenuItem? _playPauseMenuItem;
    private ToolStripMenuItem? _trackInfoMenuItem;
    private bool _isVisible = false;
    /// <summary>
    /// Once set, Initialize, Show and the text updaters return without acting, so a disposed
    /// manager cannot be brought back.
    /// </summary>
    private bool _isDisposed = false;

    public event EventHandler ShowMainWindow;
    public event EventHandler ExitApplication;

    public bool IsVisible
    {
        get => _isVisible;
        private set => _isVisible = value;
    }

    public NotifyIcon NotifyIcon => _notifyIcon;

    public SystemTrayManager(RemoteController controller, AppSettings settings, IThemeManager? themeManager = null)
    {
        _controller = controller;
        _settings = settings;
        _themeManager = themeManager;
        // _themeManager manages theme changes (currently not used to adjust tray icon but keep reference)
    }

    /// <summary>
    /// The menu runs track label, separator, the three playback items, separator, show, separator,
    /// exit; the icon starts hidden and appears only when Show is called.
    /// </summary>
    public void Initialize()
    {
        if (_isDisposed) return;

        // Create context menu
        _contextMenu = new ContextMenuStrip();

        // Track info display (non-clickable)
        _trackInfoMenuItem = new ToolStripMenuItem("🎵 No track playing")
        {
            Enabled = false
        };
        // Disabled, so it works as a read-only label that UpdateTrackInfo rewrites.
        _contextMenu.Items.Add(_trackInfoMenuItem);
        _contextMenu.Items.Add(new ToolStripSeparator());

        // Play/Pause
        _playPauseMenuItem = new ToolStripMenuItem("▶️ Play", null, OnPlayPauseClick);
        _contextMenu.Items.Add(_playPauseMenuItem);

        // Previous
        var prevMenuItem = new ToolStripMenuItem("⏮️ Previous", null, OnPreviousClick);
        _contextMenu.Items.Add(prevMenuItem);

        // Next
        var nextMenuItem = new ToolStripMenuItem("⏭️ Next", null, OnNextClick);
        _contextMenu.Items.Add(nextMenuItem);

        _contextMenu.Items.Add(new ToolStripSeparator());

        // Show/Hide main window
        var showMenuItem = new ToolStripMenuItem("Show MBXRemote", null, OnShowClick);
        _contextMenu.Items.Add(showMenuItem);

        _contextMenu.Items.Add(new ToolStripSeparator());

        // Exit
        var exitMenuItem = new ToolStripMenuItem("❌ Exit", null, OnExitClick);
        _contextMenu.Items.Add(exitMenuItem);

        // Create notify icon
        _notifyIcon = new NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Text = "MBXRemote - MusicBee Remote Desktop Client",
            ContextMenuStrip = _contextMenu,
            Visible = false // Start hidden until minimized
        };

        // Double-click to show
        _notifyIcon.DoubleClick += OnDoubleClick;
        // Toast notifications are handled in ShowMinimizedBalloon() method
    }

    private System.Drawing.Icon LoadTrayIcon()
    {
        return GetIconForMode(_settings.TrayIconMode);
    }

    /// <summary>
    /// Values 1, 2 and 3 choose specific resources; 0, negatives and anything above 3 fall through
    /// to the default icon.
    /// </summary>
    private System.Drawing.Icon GetIconForMode(int iconMode)
    {
        return iconMode switch
        {
            1 => ResourceHelper.GetJellyIcon(), // Jelly fish
            2 => ResourceHelper.GetMbxIcon(), // MusicBee
            3 => ResourceHelper.GetMBXRemoteIcon(), // MBX Remote
            _ => ResourceHelper.GetAppIcon() // Flame (default)
        };
    }

    /// <summary>
    /// The icon depends only on TrayIconMode, so the theme flag does not change which one is
    /// chosen.
    /// </summary>
    public void UpdateIcon(bool isDarkTheme)
    {
        if (_notifyIcon == null || _isDisposed) return;
        _notifyIcon.Icon = GetIconForMode(_settings.TrayIconMode);
    }

    public void UpdateIconFromSettings()
    {
        if (_notifyIcon == null || _isDisposed) return;
        _notifyIcon.Icon = GetIconForMode(_settings.TrayIconMode);
    }

    /// <summary>
    /// Has no effect before Initialize or after Dispose, and IsVisible then stays false.
    /// </summary>
    public void Show()
    {
        if (_notifyIcon != null && !_isDisposed)
        {
            _notifyIcon.Visible = true;
            IsVisible = true;
        }
    }

    public void Hide()
    {
        if (_notifyIcon != null)
        {
            _notifyIcon.Visible = false;
            IsVisible = false;
        }
    }

    public void UpdatePlaybackState(bool isPlaying)
    {
        if (_playPauseMenuItem != null && !_isDisposed)
        {
            _playPauseMenuItem.Text = isPlaying ? "⏸️ Pause" : "▶️ Play";
        }
    }

    /// <summary>
    /// With both parts set the label reads "artist - title", with one set only that one shows, and
    /// with neither the placeholder returns.
    /// </summary>
    public void UpdateTrackInfo(string artist, string title)
    {
        if (_trackInfoMenuItem != null && !_isDisposed)
        {
            if (string.IsNullOrEmpty(artist) && string.IsNullOrEmpty(title))
            {
                _trackInfoMenuItem.Text = "🎵 No track playing";
            }
            else
            {
                var trackText = !string.IsNullOrEmpty(artist) && !string.IsNullOrEmpty(title)
                    ? $"🎵 {artist} - {title}"
                    : $"🎵 {(string.IsNullOrEmpty(title) ? artist : title)}";

                // Truncate if too long
                if (trackText.Length > 50)
                {
                    // Length counts UTF-16 units, so the leading emoji uses two of the 50; a
                    // 70-unit line keeps its first 47 and gains three dots, ending at exactly 50.
                    trackText = trackText.Substring(0, 47) + "...";
                }

                _trackInfoMenuItem.Text = trackText;
            }

            // Update tray icon tooltip with current track
            if (_notifyIcon != null)
            {
                // The track goes into the tooltip only when both artist and title are set; a lone
                // artist or title gets the fixed text instead.
                var tooltipText = !string.IsNullOrEmpty(artist) && !string.IsNullOrEmpty(title)
                    ? $"🔥🪼 MBXRemote - {artist} - {title}"
                    : "🔥🪼 MBXRemote - callevo technologies";

                // Truncate if too long (NotifyIcon.Text has 63 char limit)
                if (tooltipText.Length > 63)
                {
                    // 60 units plus the three dots land exactly on the 63 limit.
                    tooltipText = tooltipText.Substring(0, 60) + "...";
                }

                _notifyIcon.Text = tooltipText;
            }
        }
    }

    /// <summary>
    /// Being async void lets it serve as a Click handler; the catch turns any controller failure
    /// into a warning box, so the error is not left unhandled on the UI thread.
    /// </summary>
    private async void OnPlayPauseClick(object? sender, EventArgs e)
    {
        try
        {
            await _controller.PlayPauseAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to play/pause: {ex.Message}", "CALLEVO Error",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async void OnPreviousClick(object? sender, EventArgs e)
    {
        try
        {
            await _controller.PreviousAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to go to previous track: {ex.Message}", "CALLEVO Error",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async void OnNextClick(object? sender, EventArgs e)
    {
        try
        {
            await _controller.NextAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to go to next track: {ex.Message}", "CALLEVO Error",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Only raises the event; restoring the window is left to subscribers, and with none attached
    /// the click does nothing.
    /// </summary>
    private void OnShowClick(object? sender, EventArgs e)
    {
        ShowMainWindow?.Invoke(this, EventArgs.Empty);
    }

    private void OnExitClick(object? sender, EventArgs e)
    {
        ExitApplication?.Invoke(this, EventArgs.Empty);
    }

    private void OnDoubleClick(object? sender, EventArgs e)
    {
        ShowMainWindow?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Skipped when balloons are off or the user chose never to see them again. A toast that
    /// reports Failed or throws leads to the classic balloon tip instead.
    /// </summary>
    public async void ShowMinimizedBalloon()
    {
        if (_notifyIcon == null || _isDisposed) return;

        // Check if balloon tips are enabled
        if (!_settings.ShowTrayBalloonOnMinimize || _settings.DontShowTrayBalloonAgain)
            return;

        try
        {
            // Try to show modern toast notification
            var result = await ModernToast.TrayMinimized().ShowAsync();

            // If toast failed, fall back to balloon tip
            if (result == ToastResult.Failed)
            {
                ShowFallbackBalloon();
            }
        }
        catch
        {
            // If toast fails, fall back to balloon tip
            ShowFallbackBalloon();
        }
    }

    /// <summary>
    /// Both handlers are attached after the tip is shown, and each removes both, so whichever fires
    /// first ends the pair.
    /// </summary>
    private void ShowFallbackBalloon()
    {
        if (_notifyIcon == null) return;

        var title = "🔥🪼 CALLEVO Minimized to Tray";
        var message = "CALLEVO is still running in the background. Double-click this icon to restore.";

        // 5000 is the requested display time in milliseconds; Windows may apply its own timing.
        _notifyIcon.ShowBalloonTip(5000, title, message, ToolTipIcon.Info);

        // Handle balloon tip click to restore window
        _notifyIcon.BalloonTipClicked += OnBalloonTipClicked;
        _notifyIcon.BalloonTipClosed += OnBalloonTipClosed;
    }

    private void OnBalloonTipClicked(object? sender, EventArgs e)
    {
        // Restore main window when balloon is clicked
        ShowMainWindow?.Invoke(this, EventArgs.Empty);

        // Unsubscribe from events
        if (_notifyIcon != null)
        {
            _notifyIcon.BalloonTipClicked -= OnBalloonTipClicked;
            _notifyIcon.BalloonTipClosed -= OnBalloonTipClosed;
        }
    }

    /// <summary>
    /// The settings are checked again here because the user may have changed them while the tip was
    /// up; the dialog it opens can still restore the window.
    /// </summary>
    private void OnBalloonTipClosed(object? sender, EventArgs e)
    {
        // Show options dialog if user didn't interact with notification
        if (_settings.ShowTrayBalloonOnMinimize && !_settings.DontShowTrayBalloonAgain)
        {
            ShowBalloonOptionsDialog();
        }

        // Unsubscribe from events
        if (_notifyIcon != null)
        {
            _notifyIcon.BalloonTipClicked -= OnBalloonTipClicked;
            _notifyIcon.BalloonTipClosed -= OnBalloonTipClosed;
        }
    }

    private void OnToastActivated(object? sender, ToastActivatedEventArgs e)
    {
        // Lowercasing makes the match ignore case. Both the spaced and joined forms of the opt-out
        // are accepted, and saving the flag makes later calls to ShowMinimizedBalloon return
        // early. Any unknown argument restores the window.
        switch (e.Arguments.ToLower())
        {
            case "restore":
                ShowMainWindow?.Invoke(this, EventArgs.Empty);
                break;
            case "settings":
                // Show main window
                ShowMainWindow?.Invoke(this, EventArgs.Empty);
                break;
            case "don't show again":
            case "dontshowagain":
                _settings.DontShowTrayBalloonAgain = true;
                _settings.Save();
                break;
            default:
                // Default behavior - restore window
                ShowMainWindow?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    private void OnToastDismissed(object? sender, ToastDismissedEventArgs e)
    {
        // Show options dialog if user dismissed without choosing
        if (_settings.ShowTrayBalloonOnMinimize && !_settings.DontShowTrayBalloonAgain)
        {
            ShowBalloonOptionsDialog();
        }
    }

    /// <summary>
    /// Shows a modern toast notification for track changes
    /// </summary>
    public async void ShowTrackChangeNotification(string artist, string title, string? albumArtPath = null)
    {
        // Shows nothing when notifications are turned off or after Dispose; a toast failure is
        // swallowed, so playback is never interrupted.
        if (_isDisposed || !_settings.ShowNotifications) return;

        try
        {
            await ModernToast.TrackChanged(artist, title, albumArtPath).ShowAsync();
        }
        catch
        {
            // If toast fails, silently continue - track change notifications are not critical
        }
    }

    private void OnTrackNotificationActivated(object? sender, ToastActivatedEventArgs e)
    {
        // Previous and Next are started on the thread pool without waiting for them, so the
        // handler returns at once.
        switch (e.Arguments.ToLower())
        {
            case "show callevo":
                ShowMainWindow?.Invoke(this, EventArgs.Empty);
                break;
            case "previous":
                _ = Task.Run(async () => await _controller.PreviousAsync());
                break;
            case "next":
                _ = Task.Run(async () => await _controller.NextAsync());
                break;
            default:
                // Default behavior - show main window
                ShowMainWindow?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    /// <summary>
    /// The main window is found among the open forms, since this manager holds no form. Without a
    /// saved position, or when the window is not in the normal state, nothing moves.
    /// </summary>
    public void RestoreNormalWindowPosition()
    {
        if (_isDisposed || !_settings.WindowLeft.HasValue || !_settings.WindowTop.HasValue) return;

        // Only the first open TabbedMainForm is moved; a minimized or maximized one is left where
        // it is.
        var mainForm = Application.OpenForms.OfType<callevo.UX.TabbedMainForm>().FirstOrDefault();
        if (mainForm != null && mainForm.WindowState == FormWindowState.Normal)
        {
            mainForm.Location = new Point(_settings.WindowLeft.Value, _settings.WindowTop.Value);
        }
    }

    /// <summary>
    /// Modal, so the caller blocks until the dialog closes; only a Yes result raises
    /// ShowMainWindow, and any other result leaves the window hidden.
    /// </summary>
    private void ShowBalloonOptionsDialog()
    {
        var dialog = new callevo.UX.TrayBalloonOptionsDialog(_settings);
        if (dialog.ShowDialog() == DialogResult.Yes)
        {
            // User wants to show window - trigger the restore event
            ShowMainWindow?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The flag makes a second call return at once. Hiding the icon before disposing it removes it
    /// from the notification area right away, and nulling the fields makes the later guards return
    /// early.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed) return;
        _isDisposed = true;

        if (_notifyIcon != null)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }

        if (_contextMenu != null)
        {
            _contextMenu.Dispose();
            _contextMenu = null;
        }

        IsVisible = false;
    }
}
