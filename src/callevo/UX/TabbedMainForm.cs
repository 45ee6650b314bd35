/*
 * Hosts the application's main window: five tab pages whose views are created from the service
 * provider on first use, a back/forward tool strip, and a status strip carrying status text, a
 * live-sync badge and PartyMode indicators. Tab clicks, Ctrl+digit keys and back/forward are
 * routed to the navigation manager, and its TabChanged event syncs the tab control, button states
 * and status text. After the window is shown it may auto-connect. A successful auto-connection
 * starts PartyMode, and each socket connect requests the plugin instance ID before subscribing to
 * library events. Window bounds are written to AppSettings on move, resize and close, and read
 * back at construction, from the tray and on taskbar restore. Closing either hides to the tray or
 * runs CleanupAndExit, based on a remembered choice or a confirmation dialog.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using RemoteViewer;
using RemoteViewer.Networking;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using callevo.Data;
using callevo.Protocol;
using callevo.Services;
using callevo.Testing;
using callevo.ViewModels;

namespace callevo.UX;

/// <summary>
/// Modern tabbed main window for callevo with enhanced navigation and UX
/// </summary>
public class TabbedMainForm : Form
{
    /// <summary>
    /// Kept so that tab views and their dependencies (RemoteController, SocketClient, AppSettings
    /// and others) are resolved at the moment they are needed rather than held as fields.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Owns the current tab and the back/forward history; the tab control and navigation buttons
    /// follow its TabChanged event rather than the other way round.
    /// </summary>
    private readonly INavigationManager _navigationManager;
    /// <summary>
    /// These five services are fetched with GetService plus the null-forgiving operator, so they
    /// can still be null at runtime; every use in this class guards them with a null check or ?.
    /// before calling.
    /// </summary>
    private readonly ISystemTrayManager _systemTrayManager;
    private readonly IGlobalHotkeyManager _globalHotkeyManager;
    private readonly IAutoConnectionService _autoConnectionService;
    private readonly ThemeManager _themeManager;
    /// <summary>
    /// Only its Player property is used here, to attach a PropertyChanged handler in SetupServices.
    /// </summary>
    private readonly EnhancedMainViewModel _viewModel;

    // Main container
    private TabControl mainTabControl;

    // Navigation Bar
    private ToolStrip navigationToolStrip;
    /// <summary>
    /// Both buttons start disabled and are re-enabled only from OnNavigationTabChanged, which
    /// copies CanNavigateBack and CanNavigateForward from the navigation manager on every tab
    /// change.
    /// </summary>
    private ToolStripButton backButton;
    private ToolStripButton forwardButton;

    // Status area
    private StatusStrip statusStrip;
    /// <summary>
    /// Shared message area written by navigation, auto-connection status, global hotkeys and
    /// SetupServices; there is no queuing, so the last writer's text is what shows.
    /// </summary>
    private ToolStripStatusLabel statusLabel;
    /// <summary>
    /// Hidden until UpdateSyncDisplay sees an active subscription; its text, colours and multi-line
    /// tooltip are all rebuilt on each call.
    /// </summary>
    private ToolStripStatusLabel syncStatusLabel;       // Real-time sync indicator
    private ToolStripStatusLabel partyModeEmojiLabel;   // 🎉 emoji for PartyMode
    /// <summary>
    /// Its ToolTipText doubles as storage for the PartyMode address: OnPartyModeStatusChanged
    /// writes it with a fixed prefix, and this label's click handler strips that prefix to get the
    /// address to open.
    /// </summary>
    private ToolStripStatusLabel partyModeStatusLabel;  // PartyMode status indicator
    /// <summary>
    /// Null until a successful auto-connection or TogglePartyModeAsync creates it, and set back to
    /// null after CleanupAndExit disposes it; a null value is what lets
    /// OnAutoConnectionStatusChanged start PartyMode.
    /// </summary>
    private PartyModeHost _partyModeHost;
    /// <summary>
    /// Assigned in WireUpLibrarySyncService; UpdateSyncDisplay returns without touching the badge
    /// while this is still null.
    /// </summary>
    private ILibrarySyncService _librarySyncService;

    // Tab controls
    private TabPage nowPlayingTabPage;
    private TabPage queueTabPage;
    private TabPage playlistsTabPage;
    private TabPage libraryTabPage;
    private TabPage settingsTabPage;

    // UI Controls for each tab (cached instances)
    private global::RemoteViewer.MainForm nowPlayingControl;
    private AdvancedQueueView queueControl;  // Enhanced queue with tabs and drag-and-drop
    private global::RemoteViewer.PlaylistView playlistsControl;
    private LibraryView libraryControl;      // Library browser with search
    private SettingsView settingsControl;    // Settings View
    /// <summary>
    /// Set by the tray Exit command just before Application.Exit, so OnFormClosing skips the
    /// remembered-choice and dialog logic and cleans up straight away.
    /// </summary>
    private bool _forceExit = false;
    /// <summary>
    /// Guards OnFormClosing against re-entry: the modal exit dialog pumps messages, so a second
    /// close request can arrive while the first is still waiting for an answer.
    /// </summary>
    private bool _isShowingExitDialog = false;
    /// <summary>
    /// InitializeComponent sets Size to 900x800 before RestoreWindowPosition reads the stored
    /// bounds; the resulting OnResize would otherwise call SaveWindowPosition and overwrite the
    /// stored size with that default before it is read. The flag is cleared at the end of the
    /// constructor.
    /// </summary>
    private bool _isInitializing = true; // Prevent saving window position during startup

    /// <summary>
    /// The call order matters: controls must exist before SetupNavigation wires the buttons and
    /// ApplyCurrentTheme colours them, and SetupServices needs the form's window handle for hotkey
    /// registration.
    /// </summary>
    public TabbedMainForm(
        IServiceProvider serviceProvider,
        INavigationManager navigationManager)
    {
        _serviceProvider = serviceProvider;
        _navigationManager = navigationManager;
        _systemTrayManager = serviceProvider.GetService<ISystemTrayManager>()!;
        _globalHotkeyManager = serviceProvider.GetService<IGlobalHotkeyManager>()!;
        _autoConnectionService = serviceProvider.GetService<IAutoConnectionService>()!;
        _themeManager = serviceProvider.GetService<ThemeManager>()!;
        _viewModel = serviceProvider.GetService<EnhancedMainViewModel>()!;

        // Also calls RestoreWindowPosition and eagerly loads the Now Playing view, both while
        // _isInitializing is still true.
        InitializeComponent();
        SetupNavigation();
        // SetupServices is async void, so only the part up to its first await runs here; the
        // constructor then continues and the rest of setup finishes later on the UI thread.
        SetupServices();
        ApplyCurrentTheme();

        // Subscribe to theme changes
        if (_themeManager != null)
        {
            _themeManager.ThemeChanged += OnThemeChanged;
        }

        // Mark initialization complete - now allow saving window position
        _isInitializing = false;
    }

    /// <summary>
    /// ThemeManager may raise ThemeChanged from any thread, so the handler re-posts itself to the
    /// UI thread before touching controls.
    /// </summary>
    private void OnThemeChanged(object? sender, ThemeChangedEventArgs e)
    {
        // Ensure UI updates happen on the UI thread
        if (InvokeRequired)
        {
            // BeginInvoke queues the same call on the UI thread, where InvokeRequired is false and
            // the theme is applied; the raising thread does not wait for it.
            BeginInvoke(new Action(() => OnThemeChanged(sender, e)));
            return;
        }

        ApplyCurrentTheme();
    }

    /// <summary>
    /// Controls.Add order controls docking: WinForms docks from the back of the z-order forward, so
    /// the Fill tab control, added first and therefore frontmost, is laid out last and takes only
    /// the space left between the top tool strip and the bottom status strip.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "MBXRemote - MusicBee Remote Desktop Client";
        MinimumSize = new System.Drawing.Size(574, 600); // Reduced by 1/3: 860*0.67=574, 900*0.67=600
        Size = new System.Drawing.Size(900, 800);
        StartPosition = FormStartPosition.CenterScreen;

        // Set window icon
        Icon = LoadIcon();

        // Restore window position from settings
        RestoreWindowPosition();

        // Allow user to resize the window (don't set FormBorderStyle - defaults to Sizable)

        SuspendLayout();

        // Create main UI elements
        CreateNavigationToolStrip();
        CreateMainTabControl();
        CreateStatusStrip();

        // Add controls to form
        Controls.Add(mainTabControl);
        Controls.Add(navigationToolStrip);
        Controls.Add(statusStrip);

        ResumeLayout(false);
        PerformLayout();
    }

    private Icon LoadIcon()
    {
        return ResourceHelper.GetAppIcon();
    }

    /// <summary>
    /// Builds the top strip with back and forward buttons, a separator and a bold branding label;
    /// the buttons only forward clicks to the navigation manager and never move the tab control
    /// directly.
    /// </summary>
    private void CreateNavigationToolStrip()
    {
        navigationToolStrip = new ToolStrip()
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            Renderer = new ToolStripProfessionalRenderer(),
            Padding = new System.Windows.Forms.Padding(8, 4, 8, 4),
            Height = 36
        };

        // Back button
        backButton = new ToolStripButton("◀️ Back")
        {
            Enabled = false,
            ToolTipText = "Navigate back (Alt+Left)",
            Font = new Font("Segoe UI", 10),
            Padding = new System.Windows.Forms.Padding(4, 2, 4, 2)
        };
        // The tab switch itself happens later in OnNavigationTabChanged, when the manager raises
        // TabChanged for the history step.
        backButton.Click += (s, e) => _navigationManager.NavigateBack();

        // Forward button
        forwardButton = new ToolStripButton("▶️ Forward")
        {
            Enabled = false,
            ToolTipText = "Navigate forward (Alt+Right)",
            Font = new Font("Segoe UI", 10),
            Padding = new System.Windows.Forms.Padding(4, 2, 4, 2)
        };
        forwardButton.Click += (s, e) => _navigationManager.NavigateForward();

        // Add branding label
        navigationToolStrip.Items.AddRange(new ToolStripItem[]
        {
            backButton,
            forwardButton,
            new ToolStripSeparator(),
            new ToolStripLabel("🔥🪼 callevo") { Font = new Font("Segoe UI", 10, FontStyle.Bold) }
        });
    }

    /// <summary>
    /// OwnerDrawFixed hands all header painting to OnTabDrawItem, and the fixed 145x35 header size
    /// with Multiline wraps headers into extra rows when they do not fit: five headers need 725 px,
    /// more than the 574 px minimum window width.
    /// </summary>
    private void CreateMainTabControl()
    {
        mainTabControl = new TabControl()
        {
            Dock = DockStyle.Fill,
            Alignment = TabAlignment.Top,
            Font = new Font("Segoe UI", 9F, FontStyle.Regular),
            Padding = new System.Drawing.Point(15, 8),
            DrawMode = TabDrawMode.OwnerDrawFixed,
            ItemSize = new System.Drawing.Size(145, 35),
            Multiline = true
        };

        // Custom tab drawing for flat design with emojis
        mainTabControl.DrawItem += OnTabDrawItem;
        // Attached before any pages exist; user clicks on a header reach the navigation manager
        // through this handler, and OnNavigationTabChanged detaches it temporarily while it sets
        // SelectedIndex itself.
        mainTabControl.SelectedIndexChanged += OnTabSelectionChanged;

        // Create and add tab pages
        CreateTabPages();

        // Automatically load Now Playing tab to ensure album art placeholder is created
        LoadNowPlayingTab();
    }

    /// <summary>
    /// The page order here defines the index used everywhere else: the NavigationTab casts and the
    /// Ctrl+1 to Ctrl+5 shortcuts. Reordering pages means updating all of them.
    /// </summary>
    private void CreateTabPages()
    {
        // Now Playing Tab - Fixed width, no horizontal scrollbar
        nowPlayingTabPage = new TabPage("🎵 Now Playing")
        {
            UseVisualStyleBackColor = true,
            ToolTipText = "Current track and playback controls (Ctrl+1)"
        };

        // Queue Tab
        queueTabPage = new TabPage("📋 Queue")
        {
            UseVisualStyleBackColor = true,
            ToolTipText = "Playback queue management (Ctrl+2)"
        };

        // Playlists Tab
        playlistsTabPage = new TabPage("🎶 Playlists")
        {
            UseVisualStyleBackColor = true,
            ToolTipText = "Browse and manage playlists (Ctrl+3)"
        };

        // Library Tab
        libraryTabPage = new TabPage("📚 Library")
        {
            UseVisualStyleBackColor = true,
            ToolTipText = "Music library browser with search (Ctrl+4)"
        };

        // Settings Tab
        settingsTabPage = new TabPage("🔧 Settings")
        {
            UseVisualStyleBackColor = true,
            ToolTipText = "Application settings and preferences (Ctrl+5)"
        };

        // Add tab pages
        mainTabControl?.TabPages.AddRange([
            nowPlayingTabPage,
            queueTabPage,
            playlistsTabPage,
            libraryTabPage,
            settingsTabPage
        ]);
    }

    /// <summary>
    /// Items are laid out left to right in AddRange order, and statusLabel has Spring set, so it
    /// absorbs all spare width and pushes the sync, PartyMode, build and BETA items to the right
    /// edge.
    /// </summary>
    private void CreateStatusStrip()
    {
        statusStrip = new StatusStrip() { Height = 27 };

        statusLabel = new ToolStripStatusLabel("🔥🪼 Fire-breathing jellyfish ready to rock!")
        {
            Spring = true,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        };

        // Build stamp with hex timestamp
        var buildTime = new DateTimeOffset(2025, 12, 30, 0, 0, 0, TimeSpan.Zero);
        // The build stamp shows the build time as Unix seconds in lowercase hexadecimal after the
        // '+', next to the dotted version text.
        var unixSeconds = buildTime.ToUnixTimeSeconds();
        var hexTimestamp = unixSeconds.ToString("x");
        var buildStamp = new ToolStripStatusLabel($"v1.0.25.1230+{hexTimestamp} (jellybee)")
        {
            TextAlign = System.Drawing.ContentAlignment.MiddleRight
        };

        // BETA badge (yellow background, black text)
        var betaBadge = new ToolStripStatusLabel("BETA")
        {
            BackColor = Color.FromArgb(234, 179, 8), // Yellow (Tailwind yellow-500)
            ForeColor = Color.Black,
            Font = new Font("Segoe UI", 8, FontStyle.Bold),
            Margin = new System.Windows.Forms.Padding(4, 0, 0, 0), // Small left margin
            Padding = new System.Windows.Forms.Padding(4, 1, 4, 1) // Tighter padding around text
        };

        // Real-time sync status indicator (shows when subscribed to library events)
        syncStatusLabel = new ToolStripStatusLabel("")
        {
            Visible = false,
            Font = new Font("Segoe UI", 8, FontStyle.Bold),
            Margin = new System.Windows.Forms.Padding(4, 0, 0, 0), // Small left margin
            Padding = new System.Windows.Forms.Padding(4, 1, 4, 1) // Tighter padding around text
        };

        // PartyMode emoji (🎉) - clickable link to open Settings/DJ Control tab
        partyModeEmojiLabel = new ToolStripStatusLabel("🎉")
        {
            Visible = false,
            Margin = new System.Windows.Forms.Padding(4, 0, 0, 0), // Small left margin
            Padding = new System.Windows.Forms.Padding(0), // No padding for emoji
            IsLink = true,
            ToolTipText = "Open Firewall Settings"
        };
        // Jumps to Settings and then to an inner tab of the settings view, so it depends on both
        // the outer page order and the settings view's own tab order.
        partyModeEmojiLabel.Click += (s, e) =>
        {
            // Navigate to Settings tab (index 4: Now Playing=0, Queue=1, Playlists=2, Library=3, Settings=4)
            if (mainTabControl != null)
            {
                // Setting SelectedIndex raises SelectedIndexChanged, so this goes through
                // OnTabSelectionChanged, which informs the navigation manager and creates the
                // SettingsView if it has not been loaded yet; that is why Controls[0] can be read
                // next.
                mainTabControl.SelectedIndex = (int)NavigationTab.Settings;
                // Find the nested Firewall tab
                var settingsView = mainTabControl.SelectedTab?.Controls[0] as SettingsView;
                if (settingsView != null)
                {
                    // Only the settings view's direct children are searched, and the first
                    // TabControl found is used; if there is none, the click just leaves the user
                    // on the Settings page.
                    var innerTabControl = settingsView.Controls.OfType<TabControl>().FirstOrDefault();
                    if (innerTabControl != null)
                    {
                        innerTabControl.SelectedIndex = 3; // Firewall tab
                    }
                }
            }
        };

        // PartyMode status indicator with URL (clickable link)
        partyModeStatusLabel = new ToolStripStatusLabel("")
        {
            Visible = false,
            Font = new Font("Segoe UI", 8, FontStyle.Bold),
            Margin = new System.Windows.Forms.Padding(2, 0, 0, 0), // Small left margin
            Padding = new System.Windows.Forms.Padding(4, 1, 4, 1), // Tighter padding
            IsLink = true
        };
        // Gets the address back from the tooltip by removing the "PartyMode active - " prefix that
        // OnPartyModeStatusChanged writes when the server is running; the two strings must stay
        // identical for this to work.
        partyModeStatusLabel.Click += (s, e) =>
        {
            // Open party mode URL in default browser
            var url = partyModeStatusLabel.ToolTipText?.Replace("PartyMode active - ", "");
            // The tooltip is unset before PartyMode has ever reported a status, so this check
            // skips opening anything in that case.
            if (!string.IsNullOrEmpty(url))
            {
                try
                {
                    // UseShellExecute lets the Windows shell pick the default handler for the
                    // address; failures such as no registered handler are logged rather than
                    // shown.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to open PartyMode URL: {Error}", ex.Message);
                }
            }
        };

        // This order fixes the positions: the sync badge and PartyMode pair sit between the
        // springing status text and the build stamp, with BETA last.
        statusStrip.Items.AddRange(new ToolStripItem[] { statusLabel, syncStatusLabel, partyModeEmojiLabel, partyModeStatusLabel, buildStamp, betaBadge });
    }

    /// <summary>
    /// Called once per header because of OwnerDrawFixed; the index guard skips draw requests that
    /// arrive for indexes outside the current page range, for example during page changes.
    /// </summary>
    private void OnTabDrawItem(object sender, DrawItemEventArgs e)
    {
        if (mainTabControl == null || e.Index < 0 || e.Index >= mainTabControl.TabCount)
            return;

        var tabPage = mainTabControl.TabPages[e.Index];
        // GetTabRect gives the header's bounds in tab-control coordinates, which match e.Graphics
        // here, so the fill covers exactly the header.
        var tabRect = mainTabControl.GetTabRect(e.Index);

        // Determine if this tab is selected
        bool isSelected = (e.Index == mainTabControl.SelectedIndex);

        // Colors based on selection
        var backgroundColor = isSelected ? Color.FromArgb(70, 130, 180) : Color.FromArgb(240, 240, 240);
        // Header colours are fixed steel blue on white for the selected tab and light grey on
        // black otherwise; ApplyCurrentTheme does not change them.
        var textColor = isSelected ? Color.White : Color.Black;

        // Fill background
        using (var backgroundBrush = new SolidBrush(backgroundColor))
        {
            e.Graphics.FillRectangle(backgroundBrush, tabRect);
        }

        // Draw text with emoji (centered)
        var textRect = new Rectangle(tabRect.X + 2, tabRect.Y + 2, tabRect.Width - 4, tabRect.Height - 4);

        // The text rectangle is inset 2 px on each side, so a 145x35 header draws text in 141x31.
        // A Segoe UI Emoji font at the control's size is created and disposed per paint so emoji
        // render in colour, and long titles end in an ellipsis instead of overflowing.
        using (var textBrush = new SolidBrush(textColor))
        using (var emojiFont = new Font("Segoe UI Emoji", mainTabControl.Font.Size, FontStyle.Regular))
        {
            var stringFormat = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter
            };

            e.Graphics.DrawString(tabPage.Text, emojiFont, textBrush, textRect, stringFormat);
        }

        // Draw selection border for selected tab
        if (isSelected)
        {
            using (var borderPen = new Pen(Color.FromArgb(30, 60, 120), 2))
            {
                // A rectangle drawn with width w covers w+1 pixels, so subtracting one keeps the
                // right and bottom edges of the border inside the header bounds.
                e.Graphics.DrawRectangle(borderPen, tabRect.X, tabRect.Y, tabRect.Width - 1, tabRect.Height - 1);
            }
        }
    }

    /// <summary>
    /// Handles header clicks and programmatic SelectedIndex changes: it reports the new tab to the
    /// navigation manager, then makes sure that tab's view exists or is refreshed.
    /// </summary>
    private void OnTabSelectionChanged(object sender, EventArgs e)
    {
        if (mainTabControl == null) return;

        // The cast assumes page indexes equal NavigationTab values, which holds only while
        // CreateTabPages adds pages in enum order.
        var selectedTab = (NavigationTab)mainTabControl.SelectedIndex;

        // Update navigation manager if needed
        _navigationManager.NavigateToTab(selectedTab);

        // Load tab content based on selection
        LoadTabContent(selectedTab);
    }

    /// <summary>
    /// KeyPreview makes the form's KeyDown fire before the focused child control sees the key,
    /// which is what lets the shortcuts work while a list or text box has focus.
    /// </summary>
    private void SetupNavigation()
    {
        // Subscribe to navigation events
        _navigationManager.TabChanged += OnNavigationTabChanged;

        // Enable keyboard shortcuts
        KeyPreview = true;
        KeyDown += OnFormKeyDown;
    }

    /// <summary>
    /// Runs for every navigation source (clicks, shortcuts, back and forward); when e.Message is
    /// null the status falls back to the display name, for example "🔥🪼 Library" when ToTab is
    /// Library.
    /// </summary>
    private void OnNavigationTabChanged(object sender, NavigationEventArgs e)
    {
        // Update navigation buttons
        if (backButton != null)
            backButton.Enabled = _navigationManager.CanNavigateBack;

        if (forwardButton != null)
            forwardButton.Enabled = _navigationManager.CanNavigateForward;

        // Update status
        if (statusLabel != null)
            statusLabel.Text = e.Message ?? $"🔥🪼 {GetTabDisplayName(e.ToTab)}";

        // Ensure tab control is selected
        if (mainTabControl != null)
        {
            // Detach the selection handler while syncing the tab control. Otherwise setting
            // SelectedIndex would call NavigateToTab again from inside this TabChanged handler and
            // feed the change back into the navigation manager. Because the handler is off, the
            // tab's content is loaded here when this path (keys, back, forward) moved the tab.
            var moved = mainTabControl.SelectedIndex != (int)e.ToTab;
            mainTabControl.SelectedIndexChanged -= OnTabSelectionChanged;
            mainTabControl.SelectedIndex = (int)e.ToTab;
            mainTabControl.SelectedIndexChanged += OnTabSelectionChanged;
            if (moved) LoadTabContent(e.ToTab);
        }
    }

    /// <summary>
    /// Branches are tested in order, so Ctrl+Shift+Alt with T, U or P opens a dialog;
    /// Ctrl+Shift+Alt with another key falls through to the Ctrl+Alt branch; and Ctrl+digit is
    /// matched with or without Shift.
    /// </summary>
    private void OnFormKeyDown(object sender, KeyEventArgs e)
    {
        // Tab switching shortcuts (Ctrl+1, Ctrl+2, etc.)
        if (e.Control && e.Shift && e.Alt && e.KeyCode == Keys.T)
        {
            // Open Protocol Test Dialog (Ctrl+Shift+Alt+T)
            var settings = _serviceProvider.GetService<AppSettings>();
            var dbFactory = _serviceProvider.GetService<IDbContextFactory<MusicBeeContext>>();
            // The dialog gets the last saved host and port, or nulls when no connection was ever
            // saved; the using declaration disposes it once ShowDialog returns.
            using var testDialog = new ProtocolTestDialog(dbFactory, settings?.LastConnection?.Host, settings?.LastConnection?.Port);
            testDialog.ShowDialog(this);
            e.Handled = true;
        }
        else if (e.Control && e.Shift && e.Alt && e.KeyCode == Keys.U)
        {
            // Open UI Component Gallery (Ctrl+Shift+Alt+U)
            using var galleryDialog = new UIGalleryDialog(this, _serviceProvider);
            galleryDialog.ShowDialog(this);
            e.Handled = true;
        }
        else if (e.Control && e.Shift && e.Alt && e.KeyCode == Keys.P)
        {
            // Open PartyMode Test Dialog (Ctrl+Shift+Alt+P)
            var settings = _serviceProvider.GetService<AppSettings>();
            // Prefers the running host's own address; otherwise it builds a localhost address from
            // PartyModePort, using 8080 when settings are missing. The PIN falls back to an empty
            // string.
            var partyModeUrl = _partyModeHost?.Url ?? $"http://localhost:{settings?.PartyModePort ?? 8080}";
            var partyModePin = settings?.PartyModePin ?? "";
            using var partyModeTestDialog = new PartyModeTestDialog(partyModeUrl, partyModePin);
            partyModeTestDialog.ShowDialog(this);
            e.Handled = true;
        }
        else if (e.Control && !e.Alt)
        {
            // These keys only ask the navigation manager to switch; the tab control moves when its
            // TabChanged event reaches OnNavigationTabChanged. SuppressKeyPress stops the digit
            // from also being typed into the focused control.
            switch (e.KeyCode)
            {
                case Keys.D1:
                    _navigationManager.NavigateToTab(NavigationTab.NowPlaying);
                    e.Handled = e.SuppressKeyPress = true;
                    break;
                case Keys.D2:
                    _navigationManager.NavigateToTab(NavigationTab.Queue);
                    e.Handled = e.SuppressKeyPress = true;
                    break;
                case Keys.D3:
                    _navigationManager.NavigateToTab(NavigationTab.Playlists);
                    e.Handled = e.SuppressKeyPress = true;
                    break;
                case Keys.D4:
                    _navigationManager.NavigateToTab(NavigationTab.Library);
                    e.Handled = e.SuppressKeyPress = true;
                    break;
                case Keys.D5:
                    _navigationManager.NavigateToTab(NavigationTab.Settings);
                    e.Handled = e.SuppressKeyPress = true;
                    break;
            }
        }
        else if (e.Control && e.Alt)
        {
            // Direct tab switching (Ctrl+Alt+A, S, D, etc.)
            var controller = _serviceProvider.GetService<RemoteController>();
            // RemoteController is resolved on each key press, and the numbers sent are the ones
            // named in the trailing comments; the returned tasks are not awaited, so the key
            // handler does not wait for the remote side.
            if (controller != null)
            {
                switch (e.KeyCode)
                {
                    case Keys.A: controller.NavigateToTabAsync(1); break; // Artists
                    case Keys.S: controller.NavigateToTabAsync(2); break; // Songs
                    case Keys.D: controller.NavigateToTabAsync(3); break; // Albums
                    case Keys.F: controller.NavigateToTabAsync(4); break; // Genres
                    case Keys.G: controller.NavigateToTabAsync(5); break; // Years
                    case Keys.H: controller.NavigateToTabAsync(6); break; // Playlists
                    case Keys.J: controller.NavigateToTabAsync(7); break; // Left Sidebar
                    case Keys.K: controller.NavigateToTabAsync(8); break; // Right Sidebar
                    case Keys.L: controller.NavigateToTabAsync(9); break; // Filters
                    case Keys.Oem1: controller.NavigateToTabAsync(10); break; // HideMiniPlayer (Ctrl+Alt+;)
                }
            }
        }
        else if (e.Alt && !e.Control)
        {
            // Navigation shortcuts (Alt+Left, Alt+Right)
            switch (e.KeyCode)
            {
                // The key is marked handled even when there is no history to move through, so
                // Alt+Left and Alt+Right never reach the focused control.
                case Keys.Left:
                    if (_navigationManager.CanNavigateBack)
                        _navigationManager.NavigateBack();
                    e.Handled = e.SuppressKeyPress = true;
                    break;
                case Keys.Right:
                    if (_navigationManager.CanNavigateForward)
                        _navigationManager.NavigateForward();
                    e.Handled = e.SuppressKeyPress = true;
                    break;
            }
        }
    }

    /// <summary>
    /// Runs on every selection: Now Playing, Library and Settings create their views only once,
    /// while Queue and Playlists also refresh an existing view each time their tab is selected
    /// again.
    /// </summary>
    private void LoadTabContent(NavigationTab tab)
    {
        switch (tab)
        {
            case NavigationTab.NowPlaying:
                LoadNowPlayingTab();
                break;
            case NavigationTab.Queue:
                LoadQueueTab();
                break;
            case NavigationTab.Playlists:
                LoadPlaylistsTab();
                break;
            case NavigationTab.Library:
                LoadLibraryTab();
                break;
            case NavigationTab.Settings:
                LoadSettingsTab();
                break;
        }
    }

    /// <summary>
    /// Called from CreateMainTabControl during construction as well as on selection, so Now Playing
    /// is normally already present before the user ever clicks it; later calls find the field set
    /// and do nothing.
    /// </summary>
    private void LoadNowPlayingTab()
    {
        if (nowPlayingControl == null && nowPlayingTabPage != null)
        {
            // Create the actual MainForm control for Now Playing
            nowPlayingControl = _serviceProvider.GetRequiredService<global::RemoteViewer.MainForm>();

            // Run in embedded mode
            nowPlayingControl.SetEmbeddedMode(true);

            // Configure as embedded control
            nowPlayingControl.TopLevel = false;
            // A Form can only be placed inside another control once TopLevel is false; WinForms
            // rejects adding a top-level form as a child.
            nowPlayingControl.FormBorderStyle = FormBorderStyle.None;
            nowPlayingControl.Dock = DockStyle.Fill;

            // Add to tab page
            nowPlayingTabPage.Controls.Add(nowPlayingControl);
            // An embedded form stays invisible until Show is called, even after it has been added
            // to the tab page.
            nowPlayingControl.Show();

            // Force the control to bring itself to front and get focus
            nowPlayingControl.BringToFront();
            nowPlayingControl.Refresh();
        }
    }

    /// <summary>
    /// The first call builds an AdvancedQueueView around the shared RemoteController; later calls
    /// only ask the existing view to refresh. If the controller or view cannot be created, a
    /// descriptive placeholder label fills the page instead.
    /// </summary>
    private void LoadQueueTab()
    {
        if (queueControl == null && queueTabPage != null)
        {
            try
            {
                // Try to load the queue management control
                var controller = _serviceProvider.GetRequiredService<RemoteController>();
                // Create enhanced queue control with tabs and drag-and-drop
                queueControl = new AdvancedQueueView(controller, _serviceProvider);

                // Same embedding steps as Now Playing: not top-level, no border, filling the page,
                // then shown.
                queueControl.TopLevel = false;
                queueControl.FormBorderStyle = FormBorderStyle.None;
                queueControl.Dock = DockStyle.Fill;

                queueTabPage.Controls.Add(queueControl);
                queueControl.Show();
            }
            catch
            {
                // Fallback: Create a placeholder control
                var label = new Label
                {
                    Text = "🔥🪼 MusicBee Plugin Queue Control\n\nConnecting to MusicBee plugin...\n\nFeatures:\n• View MusicBee's current queue\n• Drag-and-drop reordering\n• Remote queue management\n• Play selected tracks",
                    Dock = DockStyle.Fill,
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 12F),
                    ForeColor = Color.FromArgb(70, 130, 180)
                };
                queueTabPage.Controls.Add(label);
            }
        }
        else if (queueControl != null)
        {
            // Refresh queue when tab is selected
            queueControl.RefreshQueue();
        }
    }

    /// <summary>
    /// Declared async void so LoadTabContent can call it without waiting. The first call creates
    /// and embeds the view and awaits the initial load. Any exception during creation or that first
    /// load adds a red error label showing the exception message.
    /// </summary>
    private async void LoadPlaylistsTab()
    {
        if (playlistsControl == null && playlistsTabPage != null)
        {
            try
            {
                var controller = _serviceProvider.GetRequiredService<RemoteController>();
                playlistsControl = new global::RemoteViewer.PlaylistView(controller, _serviceProvider);

                playlistsControl.TopLevel = false;
                playlistsControl.FormBorderStyle = FormBorderStyle.None;
                playlistsControl.Dock = DockStyle.Fill;

                playlistsTabPage.Controls.Add(playlistsControl);
                playlistsControl.Show();

                // Load playlists
                await playlistsControl.LoadPlaylistsAsync();
            }
            catch (Exception ex)
            {
                var errorLabel = new Label
                {
                    Text = $"Error loading playlists: {ex.Message}",
                    Dock = DockStyle.Fill,
                    TextAlign = System.Drawing.ContentAlignment.TopLeft,
                    Font = new Font("Segoe UI", 10F),
                    ForeColor = Color.Red,
                    Padding = new System.Windows.Forms.Padding(10)
                };
                playlistsTabPage.Controls.Add(errorLabel);
            }
        }
        else if (playlistsControl != null)
        {
            // Refresh playlists when tab is selected
            await playlistsControl.LoadPlaylistsAsync();
        }
    }

    /// <summary>
    /// LibraryView is added as an ordinary child control, so unlike the Form-based views it needs
    /// no TopLevel, border or Show changes; it is also never refreshed on reselection.
    /// </summary>
    private void LoadLibraryTab()
    {
        if (libraryControl == null && libraryTabPage != null)
        {
            try
            {
                // Get library services
                var libraryViewModel = _serviceProvider.GetRequiredService<LibraryViewModel>();
                var remoteController = _serviceProvider.GetRequiredService<RemoteController>();

                // Create library control
                libraryControl = new LibraryView(libraryViewModel, remoteController);
                libraryControl.Dock = DockStyle.Fill;

                // Add to tab page
                libraryTabPage.Controls.Add(libraryControl);

                // Apply theme
                if (_themeManager != null)
                {
                    // The view is themed as it is created, because earlier ApplyCurrentTheme calls
                    // ran while libraryControl was still null and skipped it.
                    libraryControl.ApplyTheme(_themeManager.CurrentColors);
                }
            }
            catch
            {
                // Fallback: Create a placeholder control
                var label = new Label
                {
                    Text = "🔥🪼 Library Browser Loading...",
                    Dock = DockStyle.Fill,
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 12F),
                    ForeColor = Color.FromArgb(70, 130, 180)
                };
                libraryTabPage.Controls.Add(label);
            }
        }
    }

    /// <summary>
    /// SettingsView receives the AppSettings instance from the service provider. If construction
    /// fails, the page shows a red label with the exception message, and settingsControl stays
    /// unset.
    /// </summary>
    private void LoadSettingsTab()
    {
        if (settingsControl == null && settingsTabPage != null)
        {
            try
            {
                // Create the actual SettingsView control
                var settings = _serviceProvider.GetRequiredService<AppSettings>();
                settingsControl = new SettingsView(settings, _serviceProvider);

                // Configure as embedded control
                settingsControl.TopLevel = false;
                settingsControl.FormBorderStyle = FormBorderStyle.None;
                settingsControl.Dock = DockStyle.Fill;

                // Add to tab page
                settingsTabPage.Controls.Add(settingsControl);
                settingsControl.Show();
            }
            catch (Exception ex)
            {
                // Fallback: Create error placeholder
                var errorLabel = new Label
                {
                    Text = $"🔥🪼 Settings Error\n\n{ex.Message}",
                    Dock = DockStyle.Fill,
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 12F),
                    ForeColor = Color.Red
                };
                settingsTabPage.Controls.Add(errorLabel);
            }
        }
    }

    /// <summary>
    /// async void because it is called from the constructor. Tray and hotkey setup run
    /// synchronously during construction; the code after the auto-connection await resumes later on
    /// the UI thread through the WinForms synchronization context. Any exception in the try is
    /// shown in the status label instead of being thrown.
    /// </summary>
    private async void SetupServices()
    {
        try
        {
            // Initialize system tray
            if (_systemTrayManager != null)
            {
                // Initialize is called before the ShowMainWindow and ExitApplication handlers are
                // attached.
                _systemTrayManager.Initialize();
                _systemTrayManager.ShowMainWindow += OnSystemTrayShowMainWindow;
                _systemTrayManager.ExitApplication += OnSystemTrayExit;
            }

            // Initialize global hotkeys
            if (_globalHotkeyManager != null)
            {
                // Reading Handle forces the native window to be created now if it does not exist
                // yet, so the hotkey manager gets a real window handle during construction.
                // WM_HOTKEY messages for its hotkeys then arrive in WndProc.
                _globalHotkeyManager.Initialize(Handle);
                _globalHotkeyManager.HotkeyPressed += OnGlobalHotkeyPressed;
            }

            // Initialize auto-connection (await to ensure connection attempt happens)
            if (_autoConnectionService != null)
            {
                // The status handler is attached before InitializeAsync so that messages raised
                // during the first attempt are not missed.
                _autoConnectionService.AutoConnectionStatusChanged += OnAutoConnectionStatusChanged;
                // Status messages raised during this await go to statusLabel. The final "ready"
                // message below is skipped when the current text contains "connected", so a
                // connection message stays visible.
                await _autoConnectionService.InitializeAsync();
            }

            // Update UI services with ViewModel
            if (_viewModel?.Player != null)
            {
                _viewModel.Player.PropertyChanged += OnPlayerPropertyChanged;
            }

            // Wire up LibrarySyncService to MessageHandler events
            WireUpLibrarySyncService();

            // Show service availability
            if (statusLabel != null && statusLabel.Text != null && !statusLabel.Text.Contains("connected"))
                statusLabel.Text = "🔥🪼 All systems initialized - ready to rock!";
        }
        catch (Exception ex)
        {
            // The exception message replaces whatever status was showing; setup steps after the
            // failing one are skipped.
            if (statusLabel != null)
                statusLabel.Text = $"🔥🪼 Initialization error: {ex.Message}";
        }
    }

    /// <summary>
    /// Wire up LibrarySyncService to MessageHandler events and UI status updates
    /// </summary>
    private void WireUpLibrarySyncService()
    {
        try
        {
            // All lookups are optional. Only MessageHandler and the sync service are required to
            // continue. The connect and disconnect handlers are attached only when SocketClient,
            // RemoteController and AppSettings are all available.
            var messageHandler = _serviceProvider.GetService<MessageHandler>();
            _librarySyncService = _serviceProvider.GetService<ILibrarySyncService>();
            var socketClient = _serviceProvider.GetService<SocketClient>();
            var remoteController = _serviceProvider.GetService<RemoteController>();
            var settings = _serviceProvider.GetService<AppSettings>();

            if (messageHandler == null || _librarySyncService == null)
            {
                _logger.Warn("LibrarySyncService or MessageHandler not available - skipping real-time sync wiring");
                return;
            }

            // Subscribe to library event messages from MessageHandler
            messageHandler.LibrarySubscriptionChanged += async (s, e) =>
                await _librarySyncService.HandleSubscriptionAsync(e);

            // Each handler passes the message event straight to the matching sync-service method.
            // Async lambdas become async void handlers, so MessageHandler does not wait for the
            // sync work to finish.
            messageHandler.LibraryTagChanged += async (s, e) =>
                await _librarySyncService.HandleTagChangedAsync(e);

            messageHandler.LibraryFileAdded += async (s, e) =>
                await _librarySyncService.HandleFileAddedAsync(e);

            messageHandler.LibraryFileDeleted += async (s, e) =>
                await _librarySyncService.HandleFileDeletedAsync(e);

            messageHandler.LibraryRatingChanged += async (s, e) =>
                await _librarySyncService.HandleRatingChangedAsync(e);

            messageHandler.LibraryPlayCountChanged += async (s, e) =>
                await _librarySyncService.HandlePlayCountChangedAsync(e);

            // Subscribe to LibrarySyncService status events for UI updates
            _librarySyncService.SubscriptionStatusChanged += OnSyncSubscriptionStatusChanged;
            // Track events are only logged and then update the badge; UpdateSyncDisplay switches
            // to the UI thread itself, so these handlers can run on whatever thread the sync
            // service uses.
            _librarySyncService.TrackUpdated += (s, e) =>
            {
                _logger.Info($"[SYNC] Track updated: {e.FilePath} ({e.UpdateType})");
                UpdateSyncDisplay();
            };
            _librarySyncService.TrackAdded += (s, e) =>
            {
                _logger.Info($"[SYNC] Track added: {e.FilePath} - {e.Track?.Title}");
                UpdateSyncDisplay();
            };
            _librarySyncService.TrackRemoved += (s, e) =>
            {
                _logger.Info($"[SYNC] Track removed: {e.FilePath}");
                UpdateSyncDisplay();
            };

            // Subscribe to instance ID messages for library mismatch detection
            messageHandler.InstanceIdReceived += OnInstanceIdReceived;

            _logger.Info("LibrarySyncService wired to MessageHandler events and UI");

            // Auto-subscribe to realtime events when connected (if enabled in settings)
            if (socketClient != null && remoteController != null && settings != null)
            {
                // Runs on every connect, not just the first. After a 500 ms pause it asks for the
                // plugin instance ID and only then subscribes to library events, so a
                // changed-instance warning can come before live updates. Each step has its own
                // try/catch, so a failed ID request does not stop the subscription.
                socketClient.Connected += async (s, e) =>
                {
                    // Small delay to let connection stabilize
                    await Task.Delay(500);

                    // FIRST: Request plugin instance ID to detect library changes
                    try
                    {
                        _logger.Debug("Requesting plugin instance ID...");
                        await remoteController.RequestPluginInstanceIdAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Failed to request plugin instance ID");
                    }

                    // THEN: Subscribe to library events if configured
                    if (settings.EnableRealTimeSync)
                    {
                        _logger.Info("Auto-subscribing to real-time library events...");
                        try
                        {
                            await remoteController.SubscribeToLibraryEventsAsync(true);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Failed to auto-subscribe to library events");
                        }
                    }
                };

                // After a drop, the badge is redrawn from the sync service's IsSubscribed value.
                socketClient.Disconnected += (s, e) =>
                {
                    UpdateSyncDisplay();
                };
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to wire up LibrarySyncService");
        }
    }

    /// <summary>
    /// Logs the subscribed flag and the comma-joined event list, then redraws the badge.
    /// </summary>
    private void OnSyncSubscriptionStatusChanged(object sender, LibrarySubscriptionStatusEventArgs e)
    {
        _logger.Info($"[SYNC] Subscription status changed: IsSubscribed={e.IsSubscribed}, Events=[{string.Join(", ", e.Events)}]");
        UpdateSyncDisplay();
    }

    /// <summary>
    /// The instance ID can arrive on a network thread, so the handler reposts itself to the UI
    /// thread before it reads settings or shows a message box.
    /// </summary>
    private void OnInstanceIdReceived(object sender, InstanceIdEventArgs e)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => OnInstanceIdReceived(sender, e)));
            return;
        }

        // Only the first eight characters are logged and shown; an ID of five characters is kept
        // whole, while a 36-character ID becomes its first 8.
        var newInstanceIdPrefix = e.InstanceId.Length > 8 ? e.InstanceId[..8] : e.InstanceId;
        _logger.Info($"Received plugin instance ID: {newInstanceIdPrefix}...");

        // Get current saved connection info
        var settings = _serviceProvider.GetService<AppSettings>();
        if (settings?.LastConnection == null)
        {
            _logger.Debug("No last connection to update instance ID for");
            return;
        }

        var host = settings.LastConnection.Host;
        var port = settings.LastConnection.Port;
        // The old ID is read before UpdateConnectionInstanceId stores the new one, so the warning
        // can show both. A missing old ID is shown as "unknown".
        var previousInstanceId = settings.LastConnection.InstanceId;
        var previousInstanceIdPrefix = string.IsNullOrEmpty(previousInstanceId)
            ? "unknown"
            : previousInstanceId.Length > 8 ? previousInstanceId[..8] : previousInstanceId;

        // Check if this is a different plugin instance (library may have changed)
        if (settings.UpdateConnectionInstanceId(host, port, e.InstanceId))
        {
            // A true result is treated as a changed instance. The modal warning blocks the UI
            // thread until it is dismissed, but the new ID has already been stored, so it is not
            // shown again for the same ID.
            _logger.Warn($"Plugin instance ID changed: {previousInstanceIdPrefix} -> {newInstanceIdPrefix}");

            // Show notification to user that library has changed
            MessageBox.Show(
                this,
                $"The MusicBee server instance has changed.\n\n" +
                $"Previous: {previousInstanceIdPrefix}\n" +
                $"Current: {newInstanceIdPrefix}\n\n" +
                $"Your local library cache may be out of sync.\n" +
                $"Consider re-syncing your library from the Library tab.",
                "Server Instance Changed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        else
        {
            _logger.Debug($"Instance ID matches: {newInstanceIdPrefix}");
        }
    }

    /// <summary>
    /// Rebuilds the live-sync badge from the sync service's current counters. It can be called from
    /// any thread, and it hides the badge whenever there is no active subscription.
    /// </summary>
    private void UpdateSyncDisplay()
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => UpdateSyncDisplay()));
            return;
        }

        if (syncStatusLabel == null || _librarySyncService == null)
            return;

        if (_librarySyncService.IsSubscribed)
        {
            var eventsProcessed = _librarySyncService.EventsProcessed;
            var lastSync = _librarySyncService.LastSyncTime;
            var subscriptionStart = _librarySyncService.SubscriptionStartTime;

            // Show "🔴 LIVE" with event count
            var statusText = eventsProcessed > 0
                ? $"🔴 LIVE ({eventsProcessed})"
                : "🔴 LIVE";

            if (lastSync.HasValue)
            {
                // With 12 events processed and a last sync at 14:03:05, the badge reads "🔴 LIVE
                // (12) | 14:03:05"; with no events it is just "🔴 LIVE".
                statusText += $" | {lastSync.Value:HH:mm:ss}";
            }

            syncStatusLabel.Text = statusText;
            // The colours are fixed green and white and are not taken from the theme.
            syncStatusLabel.BackColor = Color.FromArgb(34, 197, 94); // Green (Tailwind green-500)
            syncStatusLabel.ForeColor = Color.White;
            syncStatusLabel.Visible = true;

            // Detailed tooltip
            var tooltip = new System.Text.StringBuilder();
            tooltip.AppendLine("Real-time Library Sync Active");
            tooltip.AppendLine();
            if (subscriptionStart.HasValue)
                tooltip.AppendLine($"Connected: {subscriptionStart.Value:HH:mm:ss}");
            tooltip.AppendLine($"Events processed: {eventsProcessed}");
            if (lastSync.HasValue)
                tooltip.AppendLine($"Last event: {lastSync.Value:HH:mm:ss}");

            // Show recent activity
            var activity = _librarySyncService.ActivityLog;
            if (activity.Count > 0)
            {
                tooltip.AppendLine();
                tooltip.AppendLine("Recent Activity:");
                // At most the first five entries of the activity log are listed in the tooltip,
                // each as time, event type and, when present, track info.
                foreach (var entry in activity.Take(5))
                {
                    var trackInfo = string.IsNullOrEmpty(entry.TrackInfo) ? "" : $" - {entry.TrackInfo}";
                    tooltip.AppendLine($"  {entry.Timestamp:HH:mm:ss} {entry.EventType}{trackInfo}");
                }
            }

            syncStatusLabel.ToolTipText = tooltip.ToString();
        }
        else
        {
            // Not subscribed - hide the status label
            syncStatusLabel.Visible = false;
        }
    }

    /// <summary>
    /// Initialize PartyMode web server
    /// </summary>
    private async Task InitializePartyModeAsync()
    {
        // Each precondition failure is logged and returns early, as are exceptions from
        // StartAsync. In all of these cases the host is never assigned or stays unstarted.
        try
        {
            var settings = _serviceProvider.GetService<AppSettings>();
            var remoteController = _serviceProvider.GetService<RemoteController>();

            if (settings == null || remoteController == null)
            {
                _logger.Warn("Cannot initialize PartyMode - missing settings or RemoteController");
                return;
            }

            // Returning while disabled leaves _partyModeHost null, so the next successful
            // auto-connection checks the setting again.
            if (!settings.PartyModeEnabled)
            {
                _logger.Debug("PartyMode is disabled - not starting");
                return;
            }

            _partyModeHost = new PartyModeHost(settings, remoteController, _serviceProvider);
            // The status handler is attached before StartAsync, so the running or failed status
            // raised during start already updates the status bar.
            _partyModeHost.StatusChanged += OnPartyModeStatusChanged;
            await _partyModeHost.StartAsync();

            _logger.Info("PartyMode initialized successfully");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to initialize PartyMode");
        }
    }

    /// <summary>
    /// Handle PartyMode server status changes
    /// </summary>
    private void OnPartyModeStatusChanged(object sender, PartyModeStatusEventArgs e)
    {
        // This log line runs before the thread check, so an event raised off the UI thread is
        // logged twice: once here and again when the marshalled call re-enters.
        _logger.Info($"OnPartyModeStatusChanged: IsRunning={e.IsRunning}, Url={e.Url}, Error={e.Error}");

        if (InvokeRequired)
        {
            // Invoke, not BeginInvoke: the thread that raised the event waits until the labels are
            // updated.
            Invoke(new Action(() => OnPartyModeStatusChanged(sender, e)));
            return;
        }

        if (partyModeStatusLabel == null)
        {
            _logger.Warn("OnPartyModeStatusChanged: partyModeStatusLabel is null!");
            return;
        }

        // There are three display states: running shows a purple PARTY badge with the address in
        // its tooltip; enabled but stopped shows a grey badge with the error or "not running";
        // disabled hides both labels.
        if (e.IsRunning)
        {
            _logger.Info("PartyMode started at {Url}", e.Url);
            // Show party mode status indicator with purple normal styling
            partyModeStatusLabel.Text = "PARTY";
            partyModeStatusLabel.BackColor = Color.FromArgb(168, 85, 247); // Purple (Tailwind purple-500)
            partyModeStatusLabel.ForeColor = Color.White;
            // This prefix must match the one removed by the status label's click handler, which
            // opens the address taken from this tooltip.
            partyModeStatusLabel.ToolTipText = $"PartyMode active - {e.UrlWithKey}";

            // Show emoji and status together
            if (partyModeEmojiLabel != null)
                partyModeEmojiLabel.Visible = true;
            partyModeStatusLabel.Visible = true;
        }
        else
        {
            // Check if PartyMode is enabled
            var settings = _serviceProvider.GetService<AppSettings>();
            // Disabled is assumed when settings cannot be resolved, which hides both indicators.
            bool isEnabled = settings?.PartyModeEnabled ?? false;

            if (isEnabled)
            {
                // PartyMode enabled but not running - show gray status
                partyModeStatusLabel.Text = "PARTY";
                partyModeStatusLabel.BackColor = AppConstants.Colors.INACTIVE_GRAY;
                partyModeStatusLabel.ForeColor = Color.White;
                partyModeStatusLabel.ToolTipText = e.Error != null
                    ? $"PartyMode stopped: {e.Error}"
                    : "PartyMode not running";
                partyModeStatusLabel.Visible = true;

                // Show emoji if enabled
                if (partyModeEmojiLabel != null)
                    partyModeEmojiLabel.Visible = true;
            }
            else
            {
                // PartyMode disabled - hide indicators
                if (partyModeEmojiLabel != null)
                    partyModeEmojiLabel.Visible = false;
                partyModeStatusLabel.Visible = false;
            }

            if (e.Error != null)
            {
                _logger.Error("PartyMode error: {Error}", e.Error);
            }
        }
    }

    /// <summary>
    /// Toggle PartyMode on/off on-the-fly
    /// </summary>
    public async Task TogglePartyModeAsync(bool enabled)
    {
        // Requires settings and RemoteController; without them it logs a warning and changes
        // nothing.
        var settings = _serviceProvider.GetService<AppSettings>();
        var remoteController = _serviceProvider.GetService<RemoteController>();

        if (settings == null || remoteController == null)
        {
            _logger.Warn("Cannot toggle PartyMode - missing settings or RemoteController");
            return;
        }

        // Enabling with no host creates and starts one; enabling a stopped host restarts the same
        // instance. Disabling stops it but keeps the object for a later restart. Enabling a
        // running host, or disabling when none exists, does nothing.
        if (enabled && _partyModeHost == null)
        {
            // Start PartyMode
            _partyModeHost = new PartyModeHost(settings, remoteController, _serviceProvider);
            _partyModeHost.StatusChanged += OnPartyModeStatusChanged;
            await _partyModeHost.StartAsync();
        }
        else if (enabled && _partyModeHost != null && !_partyModeHost.IsRunning)
        {
            // Already initialized but not running - restart
            await _partyModeHost.StartAsync();
        }
        else if (!enabled && _partyModeHost != null)
        {
            // Stop PartyMode
            await _partyModeHost.StopAsync();
        }
    }

    private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
    }

    private void OnPlayerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// Refreshes the album art placeholder in the Now Playing view
    /// </summary>
    public void RefreshAlbumArtPlaceholder()
    {
        // Does nothing while the Now Playing view is null, though it is normally created during
        // construction.
        nowPlayingControl?.RefreshAlbumArtPlaceholder();
    }

    /// <summary>
    /// Used by the tray, the ShowHide hotkey and WndProc. It always shows the window, never hides
    /// it. It reads a freshly loaded RemoteViewer.AppSettings rather than the instance from the
    /// service provider.
    /// </summary>
    private void OnSystemTrayShowMainWindow(object sender, EventArgs e)
    {
        // Load settings to get saved window state and size
        var settings = RemoteViewer.AppSettings.Load();

        // Restore window to previous state
        if (settings.WindowState == FormWindowState.Maximized)
        {
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            // The state is set to Normal before the size is applied, so the saved width and height
            // become the normal-state size rather than being replaced by a later restore.
            WindowState = FormWindowState.Normal;

            // Restore size first
            if (settings.WindowWidth.HasValue && settings.WindowHeight.HasValue)
            {
                Size = new Size(settings.WindowWidth.Value, settings.WindowHeight.Value);
            }

            // Then restore position from SystemTray manager
            _systemTrayManager?.RestoreNormalWindowPosition();
        }

        // Show, Activate and BringToFront together make a hidden window visible, focused and on
        // top before the tray icon is hidden.
        this.Show();
        this.Activate();              // Activate the window
        this.BringToFront();          // Bring to front of z-order
        _systemTrayManager?.Hide();
    }

    private void OnSystemTrayExit(object sender, EventArgs e)
    {
        try
        {
            // The flag must be set before Application.Exit, because Exit raises OnFormClosing and
            // the flag is what makes that path skip the dialog and run cleanup.
            _forceExit = true;
            Application.Exit();
        }
        catch
        {
            // Ends the process outright if Application.Exit throws.
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// ShowHide always shows the window through the tray handler; every hotkey, including ShowHide,
    /// also writes its binding name to the status label.
    /// </summary>
    private void OnGlobalHotkeyPressed(object sender, HotkeyEventArgs e)
    {
        // Handle global hotkey actions
        if (e.Binding.Action == HotkeyAction.ShowHide)
        {
            OnSystemTrayShowMainWindow(this, EventArgs.Empty);
        }

        if (statusLabel != null)
            statusLabel.Text = $"🔥🪼 Hotkey: {e.Binding.Name} activated";
    }

    /// <summary>
    /// Marshals to the UI thread first, because the event can come from the background connection
    /// work.
    /// </summary>
    private async void OnAutoConnectionStatusChanged(object sender, AutoConnectionEventArgs e)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => OnAutoConnectionStatusChanged(sender, e)));
            return;
        }

        if (statusLabel != null)
        {
            // An attempt number above zero adds a counter, so the message "Connecting" on attempt
            // 2 of 5 becomes "🔥🪼 Connecting (2/5)".
            if (e.AttemptNumber > 0)
                statusLabel.Text = $"🔥🪼 {e.Message} ({e.AttemptNumber}/{e.MaxAttempts})";
            else
                statusLabel.Text = $"🔥🪼 {e.Message}";
        }

        // Initialize PartyMode when connection is established
        if (e.IsSuccess && e.Connection != null && _partyModeHost == null)
        {
            // PartyMode is started only from a successful status that carries a connection, and
            // only while no host exists, so reconnects do not create a second server.
            _logger.Info("Connection established - initializing PartyMode");
            await InitializePartyModeAsync();
        }
    }

    /// <summary>
    /// Runs once, when the window is first displayed. Auto-connect starts here rather than in the
    /// constructor so the window is already visible, and the task is discarded because
    /// TryAutoConnectAsync catches its own errors.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);

        // Ensure window is restored from minimized state (can happen after system sleep)
        if (WindowState == FormWindowState.Minimized)
        {
            // A window that starts minimized is switched back to Normal before it is brought
            // forward.
            WindowState = FormWindowState.Normal;
        }

        // Bring window to foreground
        Show();
        Activate();
        BringToFront();

        // Trigger auto-connect
        _ = TryAutoConnectAsync();
    }

    private async Task TryAutoConnectAsync()
    {
        try
        {
            var settings = _serviceProvider.GetService<AppSettings>();
            var socketClient = _serviceProvider.GetService<SocketClient>();

            if (settings != null && socketClient != null)
            {
                // Check if auto-connect is enabled and we have a stored connection
                if (settings.AutoConnect && settings.LastConnection != null)
                {
                    // Connects only when AutoConnect is on and a last connection exists, after
                    // waiting AutoConnectDelaySeconds: a value of 3 becomes a 3000 ms delay. With
                    // AutoConnect off, the saved connection is only logged.
                    NLog.LogManager.GetCurrentClassLogger().Info(
                        $"Auto-connecting to last connection: {settings.LastConnection.Host}:{settings.LastConnection.Port}");

                    // Small delay to let UI fully initialize
                    await Task.Delay(settings.AutoConnectDelaySeconds * 1000);
                    await socketClient.ConnectAsync(settings.LastConnection.Host, settings.LastConnection.Port, false);
                }
                else if (settings.LastConnection != null)
                {
                    NLog.LogManager.GetCurrentClassLogger().Info(
                        $"Last connection available: {settings.LastConnection.Host}:{settings.LastConnection.Port} (AutoConnect disabled)");
                }
            }
        }
        catch (Exception ex)
        {
            NLog.LogManager.GetCurrentClassLogger().Error(ex, "Auto-connect failed");
        }
    }

    /// <summary>
    /// Every non-minimized resize saves bounds, including maximize, which SaveWindowPosition stores
    /// using RestoreBounds. Minimizing with MinimizeToTray on hides the window and shows the tray
    /// icon instead.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);

        // Save window state on resize
        if (WindowState != FormWindowState.Minimized)
        {
            SaveWindowPosition();
        }

        // Handle minimize to tray
        var settings = _serviceProvider.GetService<AppSettings>();
        if (WindowState == FormWindowState.Minimized && settings?.MinimizeToTray == true)
        {
            MinimizeToSystemTray();
        }
    }

    /// <summary>
    /// Only normal-state moves are saved, so the maximized or minimized positions Windows reports
    /// are not stored as the user's position.
    /// </summary>
    protected override void OnMove(EventArgs e)
    {
        base.OnMove(e);
        // Save position when window is moved
        if (WindowState == FormWindowState.Normal)
        {
            SaveWindowPosition();
        }
    }

    /// <summary>
    /// Hide removes the window from the taskbar; it comes back through the tray's show handler.
    /// </summary>
    private void MinimizeToSystemTray()
    {
        this.Hide();
        _systemTrayManager?.Show();
    }

    /// <summary>
    /// Bounds are saved first because some later branches cancel the close or hide the window.
    /// Then, in order: a forced exit or any non-user close cleans up and closes; a remembered
    /// choice is applied; otherwise the exit dialog decides.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        var logger = LogManager.GetCurrentClassLogger();
        logger.Info($"[OnFormClosing] ENTRY - CloseReason={e.CloseReason}, _forceExit={_forceExit}");

        // Save window position first before any other processing
        try
        {
            var settings = _serviceProvider.GetService<AppSettings>();
            // Only normal-state bounds are saved here; when maximized, the values last written
            // from RestoreBounds by OnResize stay in place.
            if (settings != null && WindowState == FormWindowState.Normal)
            {
                settings.WindowLeft = Left;
                settings.WindowTop = Top;
                settings.WindowWidth = Width;
                settings.WindowHeight = Height;
                settings.WindowState = WindowState;
                settings.Save();
                logger.Info($"[OnFormClosing] Saved position: {Left},{Top}");
            }
        }
        catch { }

        // If we came from context menu exit, skip all dialog logic
        if (_forceExit)
        {
            // The tray Exit path skips the remembered choice and the dialog entirely.
            logger.Info("[OnFormClosing] Force exit - cleaning up");
            CleanupAndExit();
            base.OnFormClosing(e);
            return;
        }

        // Only show exit dialog when user clicks the close button
        if (e.CloseReason != CloseReason.UserClosing)
        {
            // Closes not started by the user, such as Windows shutdown or Application.Exit, always
            // clean up and close without asking.
            logger.Info($"[OnFormClosing] Non-user close: {e.CloseReason}");
            CleanupAndExit();
            base.OnFormClosing(e);
            return;
        }

        // Check if user has a saved preference
        var savedSettings = _serviceProvider.GetService<AppSettings>();
        // A remembered tray choice cancels the close and hides to the tray with a balloon; a
        // remembered Exit cleans up and closes without asking.
        if (savedSettings?.RememberedCloseAction == RemoteViewer.Models.CloseAction.MinimizeToTray)
        {
            logger.Info("[OnFormClosing] Saved pref: MinimizeToTray");
            e.Cancel = true;
            Hide();
            _systemTrayManager?.Show();
            _systemTrayManager?.ShowMinimizedBalloon();
            return;
        }
        else if (savedSettings?.RememberedCloseAction == RemoteViewer.Models.CloseAction.Exit)
        {
            logger.Info("[OnFormClosing] Saved pref: Exit");
            CleanupAndExit();
            base.OnFormClosing(e);
            return;
        }

        // Prevent multiple dialogs from showing
        if (_isShowingExitDialog)
        {
            // A second user close that arrives while the dialog is open is simply cancelled; the
            // first dialog's answer decides.
            logger.Info("[OnFormClosing] Dialog already showing - cancelling this close event");
            e.Cancel = true;
            return;
        }

        logger.Info("[OnFormClosing] Showing dialog");
        _isShowingExitDialog = true;

        try
        {
            using var exitDialog = new ExitConfirmationDialog();
            // ShowDialog blocks this handler but keeps pumping messages, which is why the
            // _isShowingExitDialog guard is needed.
            var dialogResult = exitDialog.ShowDialog(this);

            logger.Info($"[OnFormClosing] Dialog result: {dialogResult}, Action: {exitDialog.SelectedAction}");

            if (dialogResult == DialogResult.OK)
            {
                // Save the user's choice if they want to remember it
                if (exitDialog.RememberChoice && savedSettings != null)
                {
                    // The chosen action is stored only when RememberChoice is ticked, so later
                    // user closes take the remembered branch and skip the dialog.
                    savedSettings.RememberedCloseAction = exitDialog.SelectedAction;
                    savedSettings.Save();
                }

                if (exitDialog.SelectedAction == RemoteViewer.Models.CloseAction.Exit)
                {
                    logger.Info("[OnFormClosing] User chose exit - allowing close");
                    CleanupAndExit();
                }
                else
                {
                    // Any action other than Exit is handled as minimize-to-tray: the close is
                    // cancelled and the window hidden.
                    e.Cancel = true;
                    Hide();
                    _systemTrayManager?.Show();
                    _systemTrayManager?.ShowMinimizedBalloon();
                }
            }
            else
            {
                // Dismissing the dialog without OK keeps the window open.
                e.Cancel = true;
            }

            logger.Info("[OnFormClosing] Dialog processing complete");
        }
        finally
        {
            // Cleared in finally so a dialog exception does not leave every later close
            // permanently cancelled.
            _isShowingExitDialog = false;
        }
    }

    /// <summary>
    /// Shuts down in order: other open forms, the PartyMode server, the socket connection, the
    /// tray, hotkey and auto-connect services, and finally the tab views. Each risky step has its
    /// own try, so one failure does not skip the rest.
    /// </summary>
    private void CleanupAndExit()
    {
        try
        {
            // Close any other forms that might be open first
            var formsToClose = Application.OpenForms.Cast<Form>()
                .Where(f => f != this && !f.IsDisposed)
                .ToList();

            // The open forms are copied to a list first, because closing a form removes it from
            // Application.OpenForms while it is being walked.
            foreach (var form in formsToClose)
            {
                try
                {
                    form.Close();
                    // Dispose is called only if Close did not already dispose the form.
                    if (!form.IsDisposed)
                    {
                        form.Dispose();
                    }
                }
                catch { }
            }

            // Stop and destroy PartyMode server on exit
            if (_partyModeHost != null)
            {
                try
                {
                    try
                    {
                        _logger.Info("Stopping PartyMode server on exit...");
                        // Wait with a timeout returns after at most one second even if the stop
                        // has not finished, which caps how long exit blocks the UI thread; a
                        // failed stop arrives here wrapped in an AggregateException.
                        _partyModeHost.StopAsync().Wait(TimeSpan.FromSeconds(1)); // 1s timeout
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error stopping PartyMode");
                    }
                }
                finally
                {
                    // Always dispose, even if shutdown failed
                    try
                    {
                        _partyModeHost.Dispose();
                    }
                    catch { }
                    // Cleared so that TogglePartyModeAsync or a later connection does not reuse a
                    // disposed host.
                    _partyModeHost = null;
                }
            }

            // Disconnect from MusicBee
            var socketClient = _serviceProvider?.GetService<SocketClient>();
            if (socketClient != null)
            {
                try
                {
                    // The socket is disconnected and disposed before the services, and any
                    // exception from either call is ignored.
                    socketClient.Disconnect(false);
                    socketClient.Dispose();
                }
                catch { }
            }

            // Now close main application services
            _systemTrayManager?.Dispose();
            _globalHotkeyManager?.Dispose();
            _autoConnectionService?.Dispose();

            // Finally, close any UI controls
            nowPlayingControl?.Dispose();
            // The cached views are disposed last, after the services they call into have been shut
            // down.
            queueControl?.Dispose();
            playlistsControl?.Dispose();
            libraryControl?.Dispose();
            settingsControl?.Dispose();
        }
        catch (Exception ex)
        {
            try
            {
                // Even the logging call is wrapped, so cleanup never throws out of OnFormClosing.
                LogManager.GetCurrentClassLogger().Error(ex, "Error during cleanup");
            }
            catch { }
            // Continue with shutdown even if there's a cleanup error
        }
    }

    /// <summary>
    /// Runs once in the constructor and again on each ThemeChanged. It colours the form, tool
    /// strip, tab control and status strip. The Library view is the only tab view themed, and only
    /// once it exists; tab headers keep their fixed owner-drawn colours.
    /// </summary>
    private void ApplyCurrentTheme()
    {
        if (_themeManager == null) return;

        var colors = _themeManager.CurrentColors;

        // Apply to main form
        BackColor = colors.Background;
        ForeColor = colors.TextPrimary;

        // Apply to navigation toolstrip
        if (navigationToolStrip != null)
        {
            navigationToolStrip.BackColor = colors.Surface;
            navigationToolStrip.ForeColor = colors.TextPrimary;
        }

        // Apply to tab control
        if (mainTabControl != null)
        {
            mainTabControl.BackColor = colors.Background;
            mainTabControl.ForeColor = colors.TextPrimary;
        }

        // Apply to status bar
        if (statusStrip != null)
        {
            statusStrip.BackColor = colors.SurfaceLight;
            statusStrip.ForeColor = colors.TextPrimary;
        }

        // Apply theme to library control
        if (libraryControl != null)
        {
            // Views that have not been created yet are skipped here; LoadLibraryTab applies the
            // current colours when it creates the Library view.
            libraryControl.ApplyTheme(colors);
        }

        // Force refresh
        Invalidate();
    }

    /// <summary>
    /// Writes to the shared AppSettings and calls Save on each qualifying move or resize. Nothing
    /// is written while _isInitializing is true unless force is passed. Minimized windows are not
    /// saved.
    /// </summary>
    private void SaveWindowPosition(bool force = false)
    {
        // Don't save during initialization unless forced (e.g., user explicitly resized/moved)
        if (_isInitializing && !force)
            return;

        try
        {
            var settings = _serviceProvider.GetService<AppSettings>();
            if (settings != null)
            {
                // Only save if window has valid dimensions
                if (WindowState == FormWindowState.Normal)
                {
                    if (Left >= 0 || Top >= 0) // Valid position
                    {
                        settings.WindowLeft = Left;
                        settings.WindowTop = Top;
                        settings.WindowWidth = Width;
                        settings.WindowHeight = Height;
                        settings.WindowState = WindowState;
                        settings.Save();
                        NLog.LogManager.GetCurrentClassLogger().Debug($"SaveWindowPosition: Saved position Left={Left}, Top={Top}, Width={Width}, Height={Height}");
                    }
                }
                else if (WindowState == FormWindowState.Maximized)
                {
                    // Save maximized state together with the normal bounds
                    var normalBounds = RestoreBounds;
                    // RestoreBounds holds the normal-state rectangle while maximized, so a window
                    // that was 1000x700 before maximizing saves 1000x700 plus the Maximized state,
                    // and restores to that size when un-maximized.
                    if (!normalBounds.IsEmpty && normalBounds.Left >= 0)
                    {
                        settings.WindowLeft = normalBounds.Left;
                        settings.WindowTop = normalBounds.Top;
                        settings.WindowWidth = normalBounds.Width;
                        settings.WindowHeight = normalBounds.Height;
                        settings.WindowState = WindowState;
                        settings.Save();
                    }
                }
            }
        }
        catch (Exception)
        {
            // Ignore position save errors - not critical
        }
    }

    /// <summary>
    /// Called from InitializeComponent before the handle exists. It uses the service-provider
    /// settings, or AppSettings.Load() when none is registered. Any exception leaves the defaults:
    /// 900x800, centred on screen.
    /// </summary>
    private void RestoreWindowPosition()
    {
        try
        {
            // Use the service provider settings instead of loading independently
            var settings = _serviceProvider.GetService<AppSettings>() ?? AppSettings.Load();

            // Prioritize exact saved state if it is valid
            if (settings.WindowLeft.HasValue && settings.WindowTop.HasValue &&
                settings.WindowWidth.HasValue && settings.WindowHeight.HasValue)
            {
                // Validate the rect against visible screens
                var savedLocation = new Point(settings.WindowLeft.Value, settings.WindowTop.Value);
                var savedSize = new Size(settings.WindowWidth.Value, settings.WindowHeight.Value);
                var savedRect = new Rectangle(savedLocation, savedSize);

                bool isVisible = false;
                // The saved rectangle only needs to overlap some screen's working area. For
                // example, a window saved at x = -3000 after a left monitor was removed matches no
                // screen, so only the size is restored and CenterScreen positions it.
                foreach (var screen in Screen.AllScreens)
                {
                    if (screen.WorkingArea.IntersectsWith(savedRect))
                    {
                        isVisible = true;
                        break;
                    }
                }

                if (isVisible)
                {
                    // StartPosition must be Manual, or CenterScreen would replace the restored
                    // Location when the form is first shown.
                    StartPosition = FormStartPosition.Manual;
                    Location = savedLocation;
                    Size = savedSize;

                    // Only apply Maximized state if we have valid size info
                    if (settings.WindowState == FormWindowState.Maximized)
                    {
                        WindowState = FormWindowState.Maximized;
                        return;
                    }
                    else
                    {
                        WindowState = FormWindowState.Normal;
                        return;
                    }
                }
            }

            // Fallback: Restore size only if valid
            if (settings.WindowWidth.HasValue && settings.WindowHeight.HasValue)
            {
                // Used when the position is missing or off-screen: the saved size and state still
                // apply, while StartPosition stays CenterScreen.
                Size = new Size(settings.WindowWidth.Value, settings.WindowHeight.Value);
            }

            // Determine window state
            if (settings.WindowState == FormWindowState.Maximized)
            {
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                WindowState = FormWindowState.Normal;
            }
        }
        catch (Exception)
        {
            // Ignore position restore errors - use defaults
        }
    }

    /// <summary>
    /// Handle WM_SYSCOMMAND messages - specifically to handle restore from taskbar
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        // Standard Win32 system-command codes: restore and maximize actions from the taskbar or
        // caption buttons arrive as WM_SYSCOMMAND with these values in WParam.
        const int WM_SYSCOMMAND = 0x0112;
        const int SC_RESTORE = 0xF120;
        const int SC_MAXIMIZE = 0xF030;

        var logger = LogManager.GetCurrentClassLogger();
        logger.Debug($"[WndProc] Message received: 0x{m.Msg:X} ({m.Msg})");

        if (m.Msg == WM_SYSCOMMAND)
        {
            _logger.Debug($"[WndProc] WM_SYSCOMMAND detected - WParam={m.WParam.ToInt32():X} ({m.WParam.ToInt32()})");

            // Check if this is a restore command (window being restored)
            if ((m.WParam.ToInt32() & 0xFFF0) == SC_RESTORE)  // Mask off the lower 4 bits
            {
                // Windows uses the low four bits of WParam internally, so they are masked off
                // before comparing: 0xF122 masks to 0xF120 and matches SC_RESTORE.
                _logger.Debug($"[WndProc] SC_RESTORE detected - preserving saved position");

                // When restoring from taskbar, immediately restore saved position
                var restoreSettings = AppSettings.Load();

                // Prioritize maximized state if saved
                if (restoreSettings.WindowState == FormWindowState.Maximized)
                {
                    // Reads settings through AppSettings.Load() rather than the service-provider
                    // instance. A saved Maximized state wins; otherwise the saved location is
                    // applied, and the size only when both width and height exist.
                    WindowState = FormWindowState.Maximized;
                    _logger.Debug($"[WndProc] SC_RESTORE - Restored to maximized state");
                }
                // Fallback to explicit position/size if not maximized
                else if (restoreSettings.WindowLeft.HasValue && restoreSettings.WindowTop.HasValue)
                {
                    this.Location = new Point(restoreSettings.WindowLeft.Value, restoreSettings.WindowTop.Value);
                    if (restoreSettings.WindowWidth.HasValue && restoreSettings.WindowHeight.HasValue)
                    {
                        this.Size = new Size(restoreSettings.WindowWidth.Value, restoreSettings.WindowHeight.Value);
                        _logger.Debug($"[WndProc] SC_RESTORE - Restored to: {restoreSettings.WindowLeft.Value},{restoreSettings.WindowTop.Value} size {restoreSettings.WindowWidth.Value}x{restoreSettings.WindowHeight.Value}");
                    }
                }
            }
        }
        else if (m.Msg == 0x0312)  // WM_HOTKEY
        {
            // For WM_HOTKEY, WParam is the ID the hotkey was registered with, which is the key
            // into GetRegisteredHotkeys.
            int hotkeyId = m.WParam.ToInt32();
            _logger.Debug($"[WndProc] Global hotkey received: 0x{hotkeyId:X}");

            // Check if this is a ShowHide hotkey
            if (_globalHotkeyManager?.GetRegisteredHotkeys().TryGetValue(hotkeyId, out var binding) == true)
            {
                // ShowHide is handled here directly, so the manager's ProcessHotkey is not called
                // for it; all other IDs, including unknown ones, go to ProcessHotkey.
                if (binding.Action == HotkeyAction.ShowHide)
                {
                    // Show window via OnSystemTrayShowMainWindow
                    OnSystemTrayShowMainWindow(this, EventArgs.Empty);
                    return;
                }
            }

            // Fall back to generic hotkey handling
            _globalHotkeyManager?.ProcessHotkey(hotkeyId);
            // Hotkey messages return without calling base.WndProc, so default processing never
            // sees them.
            return;
        }

        // Every other message, including SC_RESTORE after the saved bounds were applied above,
        // goes on to default handling, which performs the actual restore.
        base.WndProc(ref m);
    }

    /// <summary>
    /// Indexes outside 0 to TabCount-1 are ignored. A valid index raises SelectedIndexChanged, so
    /// the change goes through OnTabSelectionChanged to the navigation manager and the tab loader.
    /// </summary>
    public void NavigateToTab(int tabIndex)
    {
        if (mainTabControl != null && tabIndex >= 0 && tabIndex < mainTabControl.TabCount)
        {
            mainTabControl.SelectedIndex = tabIndex;
        }
    }

    /// <summary>
    /// Get the PlaylistView control for event subscription
    /// </summary>
    public RemoteViewer.PlaylistView? GetPlaylistView()
    {
        // Returns null until the Playlists tab has been loaded at least once.
        return playlistsControl;
    }

    public AdvancedQueueView? GetQueueView()
    {
        return queueControl;
    }

    /// <summary>
    /// Any NavigationTab value not listed falls back to its enum name.
    /// </summary>
    private static string GetTabDisplayName(NavigationTab tab) => tab switch
    {
        NavigationTab.NowPlaying => "Now Playing",
        NavigationTab.Queue => "Queue",
        NavigationTab.Playlists => "Playlists",
        NavigationTab.Library => "Library",
        NavigationTab.Settings => "Settings",
        _ => tab.ToString()
    };

    // Logger instance
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
}
