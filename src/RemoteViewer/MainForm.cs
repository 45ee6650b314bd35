using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using RemoteViewer.Models;
using RemoteViewer.Networking;
using RemoteViewer.UX.Controls;
using callevo.Protocol;
using callevo.Services;
using callevo.UX;
using callevo.UX.Controls;
using callevo.ViewModels;
using Timer = System.Windows.Forms.Timer;

namespace RemoteViewer;

/// <summary>
/// The Now Playing screen: cover, track details, rating and love, transport, seek, volume and the
/// connection strip, all over EnhancedMainViewModel. TabbedMainForm embeds it as its first tab;
/// standalone it is a window with its own tray icon.
/// </summary>
public class MainForm : Form
{
    private readonly EnhancedMainViewModel _viewModel;
    private readonly RemoteController _controller;
    private readonly SocketClient _client;
    private readonly MessageHandler _messageHandler;
    private readonly ServiceDiscovery _discovery;
    private readonly AppSettings _settings;
    private readonly IThemeManager _themeManager;
    private readonly IServiceProvider _serviceProvider;

    // Connection strip
    private Label lblDevice;
    private Label lblConnection;
    private Button btnConnect;
    private Button btnFavorites;
    private Button btnConnections;
    private Button btnDiscover;
    private Button btnLyrics;
    private Button btnLog;
    private Button btnZoom;
    private CompactVolumeControl volumeControl;

    // Track
    private TableLayoutPanel trackPanel;
    private PictureBox picAlbumArt;
    private Label lblTitle;
    private Label lblArtist;
    private Label lblAlbum;
    private Label lblDetails;
    private readonly Label[] ratingStars = new Label[5];
    private Button btnLove;

    // Playback
    private SeekBar seekBar;
    private Button btnPrevious;
    private Button btnPlayPause;
    private Button btnStop;
    private Button btnNext;
    private Button btnShuffle;
    private Button btnRepeat;
    private Button btnAutoDj;
    private Label lblStatus;
    private ContextMenuStrip nowPlayingMenu;
    private readonly ToolTip toolTip = new ToolTip();
    private readonly Timer positionTimer = new Timer();

    private NotifyIcon? _trayIcon;
    private LogWindow? _logWindow;
    private LyricsDialog? _lyricsDialog;
    private Image? _placeholderImage;
    private Image? _coverImage;
    private readonly List<DiscoveredService> _discovered = new List<DiscoveredService>();

    /// <summary>
    /// _refreshPending folds a burst of model changes into one RefreshView. _syncingVolume keeps
    /// the volume control's own events from sending back what the player just reported.
    /// </summary>
    private int _refreshPending;
    private bool _syncingVolume;
    private int _shownPositionMs = -1;
    private int _shownTotalMs = -1;
    private string _notifiedTrack = "";

    private const int BaseArtSize = 260;
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    public MainForm(
        EnhancedMainViewModel viewModel,
        RemoteController controller,
        SocketClient client,
        MessageHandler messageHandler,
        ServiceDiscovery discovery,
        AppSettings settings,
        IThemeManager themeManager,
        IServiceProvider serviceProvider)
    {
        _viewModel = viewModel;
        _controller = controller;
        _client = client;
        _messageHandler = messageHandler;
        _discovery = discovery;
        _settings = settings;
        _themeManager = themeManager;
        _serviceProvider = serviceProvider;

        InitializeComponent();
        RefreshAlbumArtPlaceholder();
        ApplyZoom();
        ApplyTheme();

        _viewModel.PropertyChanged += OnModelChanged;
        _viewModel.Player.PropertyChanged += OnModelChanged;
        _viewModel.Track.PropertyChanged += OnTrackChanged;
        _viewModel.Connection.PropertyChanged += OnModelChanged;
        _client.StateChanged += OnClientStateChanged;
        _client.MessageReceived += OnClientMessageReceived;
        // The view-model reads playerstatus and playervolume; these are the player's other
        // state and volume messages, which only the message handler parses.
        _messageHandler.VolumeChanged += OnHandlerVolumeChanged;
        _messageHandler.PlayStateChanged += OnHandlerPlayStateChanged;
        _discovery.ServiceFound += OnServiceFound;
        _themeManager.ThemeChanged += OnThemeChanged;

        // Between the player's position messages the seek bar runs on its own; this asks again
        // every PositionUpdateInterval so it does not drift.
        positionTimer.Interval = Math.Max(1000, _settings.PositionUpdateInterval);
        positionTimer.Tick += (s, e) =>
        {
            if (_viewModel.Connection.IsConnected && _viewModel.Player.IsPlaying)
                Run(() => _controller.RequestPositionAsync());
        };
        positionTimer.Start();
    }

    /// <summary>
    /// The tray icon of the standalone window; null when embedded, where the tray manager owns
    /// the icon.
    /// </summary>
    public NotifyIcon? SystemTrayIcon => _trayIcon;

    /// <summary>
    /// Embedded, the form drops its own chrome (tray icon, taskbar entry, title); the hosting
    /// window provides them. Needs no window handle.
    /// </summary>
    public void SetEmbeddedMode(bool embedded)
    {
        ShowInTaskbar = !embedded;
        if (embedded)
        {
            _trayIcon?.Dispose();
            _trayIcon = null;
            return;
        }

        Icon = ResourceHelper.GetAppIcon();
        if (_trayIcon == null)
        {
            _trayIcon = new NotifyIcon { Icon = Icon, Text = "MBXRemote", Visible = true };
            _trayIcon.DoubleClick += (s, e) =>
            {
                Show();
                WindowState = FormWindowState.Normal;
                Activate();
            };
        }
    }

    /// <summary>
    /// Reloads the "no cover" picture for the tray icon choice and theme, and shows it when the
    /// track has no cover.
    /// </summary>
    public void RefreshAlbumArtPlaceholder()
    {
        var old = _placeholderImage;
        _placeholderImage = ResourceHelper.GetPlaceholderImage(_settings.TrayIconMode, _themeManager.CurrentColors.IsDarkTheme);
        if (_coverImage == null)
        {
            picAlbumArt.Image = _placeholderImage;
        }
        old?.Dispose();
    }

    private void InitializeComponent()
    {
        Text = "MBXRemote - Now Playing";
        Size = new Size(600, 760);
        StartPosition = FormStartPosition.CenterScreen;

        // Connection strip
        var connectionPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 44,
            WrapContents = false,
            Padding = new Padding(8, 6, 8, 0)
        };

        lblDevice = new Label { Text = "●", AutoSize = true, Font = new Font("Segoe UI", 14F), Margin = new Padding(0, 0, 2, 0) };
        lblConnection = new Label { AutoSize = true, Font = new Font("Segoe UI", 9F), Margin = new Padding(0, 8, 8, 0) };
        btnConnect = NewButton("Connect", 90);
        btnConnect.Click += (s, e) => Run(() => _viewModel.ToggleConnectionAsync());
        btnFavorites = NewButton("⭐ Favorites", 100);
        btnFavorites.Click += (s, e) => ShowFavorites();
        btnConnections = NewButton("🔌 Saved", 80);
        btnConnections.Click += (s, e) => ShowConnections();
        btnDiscover = NewButton("📡 Find", 80);
        btnDiscover.Click += (s, e) => Run(DiscoverAsync);
        btnLyrics = NewButton("🎤 Lyrics", 85);
        btnLyrics.Click += (s, e) => ShowLyrics();
        btnLog = NewButton("📝 Log", 70);
        btnLog.Click += (s, e) => ShowLog();
        btnZoom = NewButton("", 80);
        btnZoom.Click += (s, e) => _viewModel.CycleZoomLevel();
        volumeControl = new CompactVolumeControl(_serviceProvider) { Margin = new Padding(4, 2, 0, 0) };
        volumeControl.VolumeChanged += OnVolumeControlChanged;
        volumeControl.MuteToggled += (s, e) =>
        {
            if (!_syncingVolume) Run(() => _viewModel.ToggleMuteAsync());
        };

        connectionPanel.Controls.AddRange(new Control[]
        {
            lblDevice, lblConnection, btnConnect, btnFavorites, btnConnections, btnDiscover, btnLyrics, btnLog, btnZoom, volumeControl
        });
        toolTip.SetToolTip(btnFavorites, "Pick a saved or scanned player");
        toolTip.SetToolTip(btnConnections, "Saved connections: add, test, delete or connect, and set the default");
        toolTip.SetToolTip(btnDiscover, "Find players on the network");
        toolTip.SetToolTip(btnZoom, "Zoom the Now Playing view");

        // Track: cover, text and rating, centred in one column
        trackPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            AutoScroll = true,
            Padding = new Padding(10)
        };
        trackPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        picAlbumArt = new PictureBox
        {
            Size = new Size(BaseArtSize, BaseArtSize),
            SizeMode = PictureBoxSizeMode.Zoom,
            Anchor = AnchorStyles.None,
            Margin = new Padding(0, 0, 0, 10)
        };

        lblTitle = NewTrackLabel(16F, FontStyle.Bold);
        lblArtist = NewTrackLabel(12F, FontStyle.Regular);
        lblAlbum = NewTrackLabel(11F, FontStyle.Italic);
        lblDetails = NewTrackLabel(9F, FontStyle.Regular);

        var ratingPanel = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.None, WrapContents = false };
        for (int i = 0; i < ratingStars.Length; i++)
        {
            var stars = i + 1;
            ratingStars[i] = new Label
            {
                Text = "☆",
                AutoSize = true,
                Font = new Font("Segoe UI", 16F),
                Cursor = Cursors.Hand,
                Margin = new Padding(0)
            };
            ratingStars[i].Click += (s, e) => Run(() => _viewModel.SetTrackRatingAsync(stars));
            toolTip.SetToolTip(ratingStars[i], $"Rate {stars} of 5");
            ratingPanel.Controls.Add(ratingStars[i]);
        }
        btnLove = NewButton("♡", 44);
        btnLove.Font = new Font("Segoe UI", 14F);
        btnLove.Click += (s, e) => Run(() => _viewModel.ToggleTrackLoveAsync());
        toolTip.SetToolTip(btnLove, "Love / unlove on Last.fm");
        ratingPanel.Controls.Add(btnLove);

        foreach (var control in new Control[] { picAlbumArt, lblTitle, lblArtist, lblAlbum, lblDetails, ratingPanel })
        {
            trackPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            trackPanel.Controls.Add(control);
        }

        nowPlayingMenu = new ContextMenuStrip();
        nowPlayingMenu.Items.Add("Refresh album art", null, (s, e) => Run(() => _viewModel.RefreshAlbumArtAsync()));
        nowPlayingMenu.Items.Add("Lyrics...", null, (s, e) => ShowLyrics());
        nowPlayingMenu.Items.Add("Favorites...", null, (s, e) => ShowFavorites());
        nowPlayingMenu.Items.Add("Log window", null, (s, e) => ShowLog());
        trackPanel.ContextMenuStrip = nowPlayingMenu;
        picAlbumArt.ContextMenuStrip = nowPlayingMenu;

        // Seek bar and transport
        seekBar = new SeekBar { Dock = DockStyle.Bottom };
        seekBar.UserSeeked += (s, positionMs) =>
        {
            // The seek bar keeps its own position only until the next update, so the model takes
            // the new one at once.
            _viewModel.Player.CurrentPositionMs = positionMs;
            Run(() => _controller.SeekAsync(positionMs));
        };

        var transportPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 50,
            WrapContents = false,
            Padding = new Padding(10, 4, 10, 0)
        };
        btnPrevious = NewButton("◀◀", 50);
        btnPrevious.Click += (s, e) => Run(() => _viewModel.PreviousTrackAsync());
        btnPlayPause = NewButton("▶", 60);
        btnPlayPause.Click += (s, e) => Run(() => _viewModel.PlayPauseAsync());
        btnStop = NewButton("■", 50);
        btnStop.Click += (s, e) => Run(() => _viewModel.StopPlaybackAsync());
        btnNext = NewButton("▶▶", 50);
        btnNext.Click += (s, e) => Run(() => _viewModel.NextTrackAsync());
        btnShuffle = NewButton("", 120);
        btnShuffle.Click += (s, e) => Run(() => _viewModel.ToggleShuffleAsync());
        btnRepeat = NewButton("", 120);
        btnRepeat.Click += (s, e) => Run(() => _viewModel.ToggleRepeatAsync());
        btnAutoDj = NewButton("", 110);
        btnAutoDj.Click += (s, e) => Run(() => _viewModel.ToggleAutoDjAsync());
        transportPanel.Controls.AddRange(new Control[] { btnPrevious, btnPlayPause, btnStop, btnNext, btnShuffle, btnRepeat, btnAutoDj });
        foreach (var (button, tip) in new (Control, string)[] { (btnPrevious, "Previous"), (btnPlayPause, "Play/Pause"), (btnStop, "Stop"), (btnNext, "Next") })
        {
            button.Font = new Font("Segoe UI", 12F);
            toolTip.SetToolTip(button, tip);
        }

        lblStatus = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 24,
            Font = new Font("Segoe UI", 9F),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 0, 0)
        };

        // Fill first, then the edges: docking lays out in reverse order of addition.
        Controls.Add(trackPanel);
        Controls.Add(seekBar);
        Controls.Add(transportPanel);
        Controls.Add(lblStatus);
        Controls.Add(connectionPanel);
    }

    private static Button NewButton(string text, int width) => new Button
    {
        Text = text,
        Size = new Size(width, 32),
        Font = new Font("Segoe UI", 9F),
        FlatStyle = FlatStyle.Flat,
        Margin = new Padding(2)
    };

    private static Label NewTrackLabel(float size, FontStyle style) => new Label
    {
        AutoSize = true,
        Anchor = AnchorStyles.None,
        Font = new Font("Segoe UI", size, style),
        Tag = size,
        Margin = new Padding(0, 2, 0, 2)
    };

    #region Model to screen

    /// <summary>
    /// Model changes arrive on socket, timer and UI threads. They only schedule one RefreshView on
    /// the UI thread, which reads the whole state.
    /// </summary>
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EnhancedMainViewModel.CurrentZoom))
        {
            RunOnUi(ApplyZoom);
        }
        if (Interlocked.Exchange(ref _refreshPending, 1) == 0)
        {
            RunOnUi(RefreshView);
        }
    }

    /// <summary>
    /// The cover is copied here, on the thread that set it: the view-model disposes the previous
    /// image as soon as this returns.
    /// </summary>
    private void OnTrackChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TrackInfo.AlbumArt))
        {
            Image? copy = null;
            try
            {
                var art = _viewModel.Track.AlbumArt;
                if (art != null) copy = new Bitmap(art);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Album art could not be copied");
            }
            RunOnUi(() => ShowCover(copy));
        }
        else if (e.PropertyName == nameof(TrackInfo.Title) || e.PropertyName == nameof(TrackInfo.Artist))
        {
            // Title and artist of one track arrive one after the other; the refresh sees both.
            RunOnUi(OnTrackIdentityChanged);
        }
        OnModelChanged(sender, e);
    }

    private void RunOnUi(Action action)
    {
        if (IsDisposed) return;
        try
        {
            if (IsHandleCreated) BeginInvoke(action);
            else if (!InvokeRequired) action();
        }
        catch (InvalidOperationException)
        {
            // The handle went away between the check and the call: the form is closing.
        }
    }

    private void ShowCover(Image? cover)
    {
        if (IsDisposed)
        {
            cover?.Dispose();
            return;
        }
        var old = _coverImage;
        _coverImage = cover;
        picAlbumArt.Image = cover ?? _placeholderImage;
        old?.Dispose();
    }

    /// <summary>
    /// A new track: the tray menu and tooltip follow, the lyrics window follows, the position is
    /// asked for, and a notification shows while the main window is hidden or minimized.
    /// </summary>
    private void OnTrackIdentityChanged()
    {
        var track = _viewModel.Track;
        var trackKey = $"{track.Artist}\n{track.Title}";
        if (trackKey == _notifiedTrack) return;
        _notifiedTrack = trackKey;

        var tray = _serviceProvider.GetService<ISystemTrayManager>();
        tray?.UpdateTrackInfo(track.Artist, track.Title);
        if (!track.HasTrack) return;

        _lyricsDialog?.UpdateTrackInfo(track.Artist, track.Title);
        if (_viewModel.Connection.IsConnected)
            Run(() => _controller.RequestPositionAsync());

        var window = TopLevelControl as Form;
        if (window == null || !window.Visible || window.WindowState == FormWindowState.Minimized)
            tray?.ShowTrackChangeNotification(track.Artist, track.Title);
    }

    private void RefreshView()
    {
        Interlocked.Exchange(ref _refreshPending, 0);
        if (IsDisposed) return;

        var player = _viewModel.Player;
        var track = _viewModel.Track;
        var connection = _viewModel.Connection;

        // Connection strip
        lblDevice.ForeColor = connection.DeviceIconColor;
        lblConnection.Text = connection.IsConnected || _client.ConnectionState == Networking.ConnectionState.Disconnected
            ? connection.DeviceTooltip
            : $"{_client.ConnectionState}: {connection.ConnectionString}";
        toolTip.SetToolTip(lblDevice, connection.DeviceTooltip);
        btnConnect.Text = connection.ConnectionButtonText;
        btnConnect.ForeColor = connection.PowerButtonColor;
        btnZoom.Text = _viewModel.ZoomPercentText;
        lblStatus.Text = _viewModel.StatusMessage;

        // Track
        lblTitle.Text = track.HasTrack ? track.Title : "No track playing";
        lblArtist.Text = track.Artist;
        lblAlbum.Text = track.Album;
        var details = new List<string>();
        if (!string.IsNullOrEmpty(track.Year)) details.Add(track.Year);
        if (!string.IsNullOrEmpty(track.Genre)) details.Add(track.Genre);
        if (!string.IsNullOrEmpty(track.Bitrate)) details.Add($"{track.Bitrate} kbps");
        lblDetails.Text = string.Join(" · ", details);
        var filledStars = (int)Math.Round(track.Rating, MidpointRounding.AwayFromZero);
        for (int i = 0; i < ratingStars.Length; i++)
        {
            ratingStars[i].Text = i < filledStars ? "★" : "☆";
            ratingStars[i].ForeColor = i < filledStars ? Color.Goldenrod : _themeManager.CurrentColors.TextSecondary;
        }
        btnLove.Text = track.IsLoved ? "♥" : "♡";
        btnLove.ForeColor = track.IsLoved ? Color.Crimson : _themeManager.CurrentColors.TextSecondary;

        // Playback
        btnPlayPause.Text = player.IsPlaying ? "❚❚" : "▶";
        btnShuffle.Text = player.IsShuffled ? "🔀 Shuffle: On" : "🔀 Shuffle: Off";
        btnRepeat.Text = $"🔁 Repeat: {player.RepeatMode}";
        btnAutoDj.Text = player.IsAutoDjEnabled ? "Auto DJ: On" : "Auto DJ: Off";
        if (player.CurrentPositionMs != _shownPositionMs || player.TotalPositionMs != _shownTotalMs)
        {
            _shownPositionMs = player.CurrentPositionMs;
            _shownTotalMs = player.TotalPositionMs;
            seekBar.UpdatePosition(player.CurrentPositionMs, player.TotalPositionMs);
        }
        seekBar.SetPlaybackState(player.IsPlaying);
        _serviceProvider.GetService<ISystemTrayManager>()?.UpdatePlaybackState(player.IsPlaying);

        _syncingVolume = true;
        try
        {
            volumeControl.Volume = player.Volume;
            volumeControl.IsMuted = player.IsMuted;
        }
        finally
        {
            _syncingVolume = false;
        }
    }

    private void ApplyZoom()
    {
        if (IsDisposed) return;
        var zoom = _viewModel.CurrentZoom;
        var artSize = (int)(BaseArtSize * zoom);
        picAlbumArt.Size = new Size(artSize, artSize);
        foreach (var label in new[] { lblTitle, lblArtist, lblAlbum, lblDetails })
        {
            var oldFont = label.Font;
            label.Font = new Font(oldFont.FontFamily, (float)label.Tag * zoom, oldFont.Style);
            oldFont.Dispose();
        }
        btnZoom.Text = _viewModel.ZoomPercentText;
    }

    private void OnThemeChanged(object? sender, ThemeChangedEventArgs e)
    {
        RunOnUi(() =>
        {
            ApplyTheme();
            RefreshAlbumArtPlaceholder();
        });
    }

    /// <summary>
    /// The theme manager paints every control; the state colours (connection dot, stars, love)
    /// are put back by the refresh afterwards.
    /// </summary>
    private void ApplyTheme()
    {
        _themeManager.ApplyThemeToForm(this);
        volumeControl.IconColor = _themeManager.CurrentColors.TextPrimary;
        volumeControl.Invalidate();
        picAlbumArt.BackColor = _themeManager.CurrentColors.Background;
        RefreshView();
    }

    #endregion

    #region Player messages the view-model does not read

    private void OnHandlerVolumeChanged(object? sender, VolumeEventArgs e)
    {
        _viewModel.Player.Volume = e.Volume;
        _viewModel.Player.IsMuted = e.IsMuted;
    }

    /// <summary>
    /// playerstate carries the whole state. playershuffle and playerrepeat carry one field and
    /// leave the others at their defaults, so for them the full status is asked for instead.
    /// </summary>
    private void OnHandlerPlayStateChanged(object? sender, PlayStateEventArgs e)
    {
        if (string.IsNullOrEmpty(e.State))
        {
            Run(() => _controller.RequestPlayerStatusAsync());
            return;
        }

        var player = _viewModel.Player;
        player.IsPlaying = e.State.Equals("playing", StringComparison.OrdinalIgnoreCase);
        player.IsShuffled = e.Shuffle;
        player.RepeatMode = e.Repeat switch
        {
            "all" => RepeatMode.All,
            "one" => RepeatMode.One,
            _ => RepeatMode.Off
        };
    }

    private void OnClientStateChanged(object? sender, ConnectionStateChangedEventArgs e)
    {
        OnModelChanged(sender, new PropertyChangedEventArgs(nameof(SocketClient.ConnectionState)));
    }

    /// <summary>
    /// Raised on the socket's receive thread, which ends if a handler throws.
    /// </summary>
    private void OnClientMessageReceived(object? sender, string line)
    {
        try
        {
            var logWindow = _logWindow;
            if (logWindow != null && !logWindow.IsDisposed)
                logWindow.AddLog("<<< " + (line.Length > 300 ? line.Substring(0, 300) + "..." : line));
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Log window update failed");
        }
    }

    #endregion

    #region Screen to player

    /// <summary>
    /// Runs a command from a click; a failure shows in the status line instead of escaping to the
    /// message loop.
    /// </summary>
    private async void Run(Func<Task> command)
    {
        try
        {
            await command();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Now Playing command failed");
            _viewModel.StatusMessage = $"Error: {ex.Message}";
        }
    }

    private void OnVolumeControlChanged(object? sender, EventArgs e)
    {
        // Muting drops the control to 0 and unmuting restores the old level; neither is a new
        // volume for the player.
        if (_syncingVolume || volumeControl.IsMuted || volumeControl.Volume == _viewModel.Player.Volume) return;
        var volume = volumeControl.Volume;
        Run(() => _viewModel.SetVolumeAsync(volume));
    }

    /// <summary>
    /// A player picked in the favorites dialog becomes the connection, replacing the current one.
    /// </summary>
    private void ShowFavorites()
    {
        var connection = _viewModel.Connection;
        using var dialog = new FavoritesDialog(_settings, connection.Host, connection.Port);
        _themeManager.ApplyThemeToForm(dialog);
        if (dialog.ShowDialog(TopLevelControl as Form) == DialogResult.OK && !string.IsNullOrEmpty(dialog.SelectedHost))
        {
            Run(() => ConnectToAsync(dialog.SelectedHost, dialog.SelectedPort));
        }
    }

    private void ShowConnections()
    {
        using var dialog = new ConnectionsDialog(_viewModel.ConnectionManager);
        _themeManager.ApplyThemeToForm(dialog);
        dialog.ShowDialog(TopLevelControl as Form);
    }

    private async Task ConnectToAsync(string host, int port)
    {
        if (_viewModel.Connection.IsConnected)
            _viewModel.Disconnect();
        _viewModel.Connection.SetConnection(host, port);
        _viewModel.StatusMessage = $"Connecting to {host}:{port}...";
        await _viewModel.ConnectAsync();
    }

    /// <summary>
    /// Broadcasts for players and lists what answers in a menu under the button; one pick
    /// connects to it.
    /// </summary>
    private async Task DiscoverAsync()
    {
        lock (_discovered) _discovered.Clear();
        btnDiscover.Enabled = false;
        _viewModel.StatusMessage = "Searching for players...";
        try
        {
            await _discovery.StartDiscoveryAsync();
        }
        finally
        {
            btnDiscover.Enabled = true;
        }

        List<DiscoveredService> found;
        lock (_discovered) found = _discovered.ToList();
        if (found.Count == 0)
        {
            _viewModel.StatusMessage = "No players found";
            return;
        }

        _viewModel.StatusMessage = $"Found {found.Count} player(s)";
        var menu = new ContextMenuStrip();
        foreach (var service in found)
        {
            menu.Items.Add(service.ToString(), null, (s, e) => Run(() => ConnectToAsync(service.Address, service.Port)));
        }
        menu.Closed += (s, e) => BeginInvoke(new Action(menu.Dispose));
        menu.Show(btnDiscover, new Point(0, btnDiscover.Height));
    }

    private void OnServiceFound(object? sender, DiscoveredService service)
    {
        lock (_discovered) _discovered.Add(service);
    }

    /// <summary>
    /// The lyrics dialog closes through a DialogResult button, so it runs modal; while it is open
    /// it follows track changes.
    /// </summary>
    private void ShowLyrics()
    {
        using var dialog = new LyricsDialog(_controller);
        _themeManager.ApplyThemeToForm(dialog);
        var track = _viewModel.Track;
        if (track.HasTrack)
            dialog.UpdateTrackInfo(track.Artist, track.Title);
        _lyricsDialog = dialog;
        try
        {
            dialog.ShowDialog(TopLevelControl as Form);
        }
        finally
        {
            _lyricsDialog = null;
        }
    }

    /// <summary>
    /// The log window closes for good when the user closes it, so a new one is made each time.
    /// It shows the lines the player sends while it is open.
    /// </summary>
    private void ShowLog()
    {
        if (_logWindow == null || _logWindow.IsDisposed)
        {
            _logWindow = new LogWindow();
            _themeManager.ApplyThemeToForm(_logWindow);
        }
        _logWindow.Show();
        _logWindow.BringToFront();
        _logWindow.AddLog($"Log opened - {_viewModel.Connection.StatusText} ({_viewModel.Connection.ConnectionString})");
    }

    #endregion

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _viewModel.PropertyChanged -= OnModelChanged;
            _viewModel.Player.PropertyChanged -= OnModelChanged;
            _viewModel.Track.PropertyChanged -= OnTrackChanged;
            _viewModel.Connection.PropertyChanged -= OnModelChanged;
            _client.StateChanged -= OnClientStateChanged;
            _client.MessageReceived -= OnClientMessageReceived;
            _messageHandler.VolumeChanged -= OnHandlerVolumeChanged;
            _messageHandler.PlayStateChanged -= OnHandlerPlayStateChanged;
            _discovery.ServiceFound -= OnServiceFound;
            _themeManager.ThemeChanged -= OnThemeChanged;
            positionTimer.Dispose();
            toolTip.Dispose();
            _trayIcon?.Dispose();
            _trayIcon = null;
            _logWindow?.Dispose();
            _coverImage?.Dispose();
            _placeholderImage?.Dispose();
        }
        base.Dispose(disposing);
    }
}
