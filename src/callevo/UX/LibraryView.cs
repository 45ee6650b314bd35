/*
 * Implements a library browser as a WinForms user control, with a toolbar (search box, sort
 * selector, sync button), a tab control and a status strip. Artists, albums and tracks use virtual
 * lists, genres use a plain list, and playlists use a tree. The Update*ListView methods build
 * ListViewItem rows from the view model's collections. They also query the cache database for
 * per-artist, per-album and per-genre counts, and they run again on view-model property changes
 * and when a sync ends. Typed text is debounced by two timers and then either queried in the
 * database for virtual lists or used to dim non-matching rows in plain lists. Context-menu and
 * keyboard actions read the selection of the list on the active tab and send play, queue, rating
 * and love commands through the optional remote controller. The selected tab and the playlist
 * tree's expanded folders are persisted through AppSettings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using callevo.ViewModels;
using callevo.Data.Entities;
using callevo.UX.Controls;
using callevo.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace callevo.UX;

/// <summary>
/// Windows Forms library view for displaying MusicBee music library data.
/// Provides hierarchical navigation through Artists, Albums, Tracks, Genres, and Playlists.
/// </summary>
public class LibraryView : UserControl
{
    /// <summary>
    /// Supplies the collections, status and sync flags that the view renders, and its
    /// ServiceProvider is used to open database scopes and resolve theme managers. The constructor
    /// subscribes to its PropertyChanged and Dispose unsubscribes that same handler.
    /// </summary>
    private readonly LibraryViewModel _viewModel;
    /// <summary>
    /// May be null. Every play, queue, rating and love handler checks it first and shows a message
    /// box instead of acting. PlaySingleItem and QueueSingleItem dereference it with the
    /// null-forgiving operator because their callers have already checked.
    /// </summary>
    private readonly RemoteViewer.RemoteController? _controller;

    private TabControl tabControl = null!;
    private TextBox searchTextBox = null!;
    private ComboBox searchTypeComboBox = null!;
    private ComboBox sortOrderComboBox = null!;
    private Button syncButton = null!;
    private Button clearCacheButton = null!;
    private Button clearSearchButton = null!;
    private StatusStrip statusStrip = null!;
    private ToolStripStatusLabel statusLabel = null!;
    private ToolStripProgressBar progressBar = null!;
    /// <summary>
    /// Debounce of 500 ms, restarted on every keystroke in the search box. Its tick copies the box
    /// text into _currentFilter and applies the filter, so only the text present when typing pauses
    /// is used.
    /// </summary>
    private System.Windows.Forms.Timer searchDelayTimer = null!;
    /// <summary>
    /// Second debounce of 300 ms, restarted on the same keystrokes. Its tick applies the filter
    /// from _currentFilter as already set, without re-reading the box, so one burst of typing
    /// applies the filter once at 300 ms and again at 500 ms.
    /// </summary>
    private System.Windows.Forms.Timer filterDelayTimer = null!;
    
    private TabPage artistsTabPage = null!;
    private TabPage albumsTabPage = null!;
    private TabPage tracksTabPage = null!;
    private TabPage genresTabPage = null!;
    private TabPage playlistsTabPage = null!;
    
    /// <summary>
    /// Virtual lists: rows are handed over as a whole list through SetVirtualItems rather than
    /// added to Items, and filtering for them goes through a database query instead of dimming
    /// rows.
    /// </summary>
    private VirtualListView artistsListView = null!;
    private VirtualListView albumsListView = null!;
    private VirtualListView tracksListView = null!;
    /// <summary>
    /// An ordinary ListView, so rows are added to Items directly and ApplyCurrentFilter dims
    /// non-matching genres instead of re-querying.
    /// </summary>
    private ListView genresListView = null!;
    /// <summary>
    /// Holds folders and playlists parsed from playlist display names, with expansion state saved
    /// to settings on every expand or collapse.
    /// </summary>
    private TreeView playlistsTreeView = null!;

    /// <summary>
    /// One jump bar per virtual list, each docked to the right edge of its tab page and wired to
    /// that list only.
    /// </summary>
    private AlphabetJumpBar artistsJumpBar = null!;
    private AlphabetJumpBar albumsJumpBar = null!;
    private AlphabetJumpBar tracksJumpBar = null!;
    /// <summary>
    /// These four are set to null in CreateToolbar. Most uses go through ?. or an explicit null
    /// check, but ApplyQuickFilters, the navigation helpers and OnAdvancedSearchTextChanged use the
    /// null-forgiving operator and so depend on the field having been assigned.
    /// </summary>
    private FilterSearchBox? filterSearchBox;
    private BreadcrumbNavigator? breadcrumbNavigator;
    private ViewModeSelector? viewModeSelector;
    private QuickFiltersBar? quickFiltersBar;
    /// <summary>
    /// The raw search text shared by every filter path. A null, empty or whitespace value means
    /// show everything, and it is cleared on Escape, on the clear button and on the filter-clear
    /// path when tabs change.
    /// </summary>
    private string _currentFilter = string.Empty;

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Control.Invoke&lt;T&gt;(Func&lt;T&gt;) of .NET Core, which net48's Control lacks.
    /// </summary>
    private T Invoke<T>(Func<T> method) => (T)base.Invoke(method)!;

    /// <summary>
    /// Thread-safe helper to get virtual list size
    /// </summary>
    private int GetVirtualListSizeSafe(ListView lv)
    {
        // InvokeRequired is true when the caller is not on the thread that created the control.
        // The read is then marshalled through the synchronous Invoke<T> helper, so the caller
        // blocks until the UI thread returns the value.
        if (this.InvokeRequired)
        {
            return this.Invoke(() => lv.VirtualListSize);
        }
        return lv.VirtualListSize;
    }

    /// <summary>
    /// Thread-safe helper to get item count
    /// </summary>
    private int GetItemCountSafe(ListView lv)
    {
        // Used for the genres list, which is not virtual, so its row count comes from Items rather
        // than VirtualListSize.
        if (this.InvokeRequired)
        {
            return this.Invoke(() => lv.Items.Count);
        }
        return lv.Items.Count;
    }

    /// <summary>
    /// Thread-safe helper to set status label text
    /// </summary>
    private void SetStatusSafe(string text)
    {
        // statusLabel is a ToolStripItem with no InvokeRequired of its own, so the check is made
        // on this control, which shares the UI thread with the strip.
        if (this.InvokeRequired)
        {
            this.Invoke(() => statusLabel.Text = text);
        }
        else
        {
            statusLabel.Text = text;
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LibraryView"/> class.
    /// </summary>
    /// <param name="viewModel">The library view model providing data and functionality.</param>
    /// <param name="controller">Optional remote controller for MusicBee playback control.</param>
    public LibraryView(LibraryViewModel viewModel, RemoteViewer.RemoteController? controller = null)
    {
        // Order matters here: the view-model handler and timers are set up before the controls
        // exist, and data loading waits for the Load event.
        Logger.Info("LibraryView: Constructor starting");
        _viewModel = viewModel;
        _controller = controller;

        // Main dispatcher for Artists, Albums, Tracks, Genres and LibraryStats changes. A second,
        // anonymous handler for IsSyncing is added in SetupDataBindings.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;

        // Initialize timers
        searchDelayTimer = new System.Windows.Forms.Timer
        {
            Interval = 500,
            Enabled = false
        };
        // The tick handler stops the timer first, which makes each Start behave as a one-shot
        // delay.
        searchDelayTimer.Tick += OnSearchDelayTimerTick;
        
        filterDelayTimer = new System.Windows.Forms.Timer
        {
            Interval = 300,
            Enabled = false
        };
        // Tick handler of the 300 ms delay, which applies the filter using the text already stored
        // in _currentFilter.
        filterDelayTimer.Tick += OnFilterDelayTimerTick;

        // Must run before SetupDataBindings, because the bindings target syncButton, statusLabel,
        // clearSearchButton and progressBar, which are only created here.
        InitializeComponent();
        // Binds the toolbar and status strip to view-model properties, so the controls they target
        // must already exist.
        SetupDataBindings();
        
        // Load initial data after the control is loaded
        this.Load += async (s, e) =>
        {
            // Load is raised once, before the control is first shown, so the first database load
            // starts only after the control has been placed in a window. LoadInitialDataAsync
            // catches and logs its own exceptions, which keeps this async lambda from throwing.
            await LoadInitialDataAsync();
        };
    }

    /// <summary>
    /// Initializes all user controls and components.
    /// </summary>
    private void InitializeComponent()
    {
        this.SuspendLayout();

        this.Size = new Size(1000, 700);
        this.MinimumSize = new Size(800, 500);

        // Enable double buffering to reduce flicker
        this.SetStyle(ControlStyles.DoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);

        // Initialize tooltip component
        var toolTip = new System.Windows.Forms.ToolTip();
        toolTip.AutoPopDelay = 5000;
        toolTip.InitialDelay = 500;
        toolTip.ReshowDelay = 100;
        toolTip.ShowAlways = true;

        // Create tab control
        tabControl = CreateTabControl();
        this.Controls.Add(tabControl);

        // Create status strip
        statusStrip = CreateStatusStrip();
        this.Controls.Add(statusStrip);

        // Create toolbar
        var toolbarPanel = CreateToolbar();
        this.Controls.Add(toolbarPanel);

        this.ResumeLayout();

        ApplyTheme();
    }

    /// <summary>
    /// Applies the current theme to this view
    /// </summary>
    public void ApplyTheme()
    {
        // Resolves IThemeManager lazily on every call. A missing provider or theme manager leaves
        // the default colors, and any exception is logged and swallowed so that theming never
        // stops construction.
        try
        {
            // Null when the view model was built without a service provider, in which case nothing
            // is themed.
            var serviceProvider = _viewModel.ServiceProvider;
            if (serviceProvider != null)
            {
                var themeManager = serviceProvider.GetService<IThemeManager>();
                if (themeManager != null)
                {
                    var colors = themeManager.CurrentColors;
                    // Starts the recursive walk at this control, so the toolbar, the tab pages and
                    // the status strip are all covered.
                    ApplyThemeToControl(this, colors);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to apply theme to LibraryView");
        }
    }

    /// <summary>
    /// Recolors one control by its type and then recurses into its children. Only the first
    /// matching branch of the if-chain applies. TabPage derives from Panel and is caught by the
    /// first test, and VirtualListView rows take the ListView branch. TreeView has no branch, and
    /// ToolStripStatusLabel is an item rather than a child control, so neither is touched here.
    /// </summary>
    private void ApplyThemeToControl(Control control, ThemeColors colors)
    {
        // Apply theme to common control types
        if (control is Panel || control is UserControl || control is TabPage)
        {
            control.BackColor = colors.Background;
            control.ForeColor = colors.TextPrimary;
        }
        else if (control is Button btn)
        {
            btn.BackColor = colors.ButtonBackground;
            btn.ForeColor = colors.ButtonText;
            // FlatAppearance.BorderColor only affects flat buttons. The sync and clear-search
            // buttons are created with FlatStyle.Flat.
            if (btn.FlatStyle == FlatStyle.Flat)
            {
                btn.FlatAppearance.BorderColor = colors.BorderColor;
            }
        }
        else if (control is TextBox txt)
        {
            txt.BackColor = colors.Surface;
            txt.ForeColor = colors.TextPrimary;
        }
        else if (control is ComboBox cb)
        {
            cb.BackColor = colors.Surface;
            cb.ForeColor = colors.TextPrimary;
        }
        else if (control is ListView lv)
        {
            lv.BackColor = colors.Surface;
            lv.ForeColor = colors.TextPrimary;
        }
        else if (control is Label lbl)
        {
            lbl.ForeColor = colors.TextPrimary;
        }
        else if (control is StatusStrip ss)
        {
            ss.BackColor = colors.StatusBarBackground;
            ss.ForeColor = colors.TextSecondary;
        }
        else if (control is TabControl tabControl)
        {
            tabControl.BackColor = colors.Background;
            tabControl.ForeColor = colors.TextPrimary;
        }
        
        // Recursively apply to child controls
        foreach (Control child in control.Controls)
        {
            // Recurses even after a branch matched, so the depth of the walk equals the nesting
            // depth of the control tree.
            ApplyThemeToControl(child, colors);
        }
    }

    /// <summary>
    /// Creates the toolbar with search and filter controls.
    /// </summary>
    /// <returns>A panel containing the toolbar controls.</returns>
    private Panel CreateToolbar()
    {
        // Fixed-height strip docked to the top. Its child controls use absolute locations, so
        // widening the view does not move them.
        var panel = new Panel
        {
            Height = 100,
            Dock = DockStyle.Top,
            BackColor = SystemColors.Control,
            Padding = new Padding(10, 5, 10, 5)
        };

        // Search box
        searchTextBox = new TextBox
        {
            Location = new Point(10, 25),
            Size = new Size(400, 50),
            Font = new Font("Segoe UI", 12),
            PlaceholderText = "🔍 Search library..."
        };
        // Typing goes to OnFilterTextChanged, the debounced local and database filter path. The
        // view model's SearchQuery is not set by typing here.
        searchTextBox.TextChanged += OnFilterTextChanged;
        // Handles Enter and Escape so they act at once, bypassing both delay timers.
        searchTextBox.KeyDown += OnSearchKeyDown;
        panel.Controls.Add(searchTextBox);

        // Clear search button
        this.clearSearchButton = new Button
        {
            Text = "✕",
            Location = new Point(415, 25),
            Size = new Size(50, 50),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 11),
            Enabled = false
        };
        // Clear() raises TextChanged, which restarts both timers. The filter is therefore applied
        // immediately here with an empty value and again when each timer fires.
        clearSearchButton.Click += (s, e) =>
        {
            searchTextBox.Clear();
            _currentFilter = string.Empty;
            ApplyCurrentFilter();
        };
        panel.Controls.Add(clearSearchButton);

        // Search type filter (not shown in the toolbar)
        this.searchTypeComboBox = new ComboBox();
        // Holds one entry and is never added to the panel, so its selection stays at index 0
        // ("All") and OnSearchTypeChanged reads that value.
        searchTypeComboBox.Items.Add("All");
        searchTypeComboBox.SelectedIndex = 0;

        // Sort options
        this.sortOrderComboBox = new ComboBox
        {
            Location = new Point(470, 25),
            Size = new Size(180, 50),
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Segoe UI", 10),
            DropDownWidth = 200
        };
        // These strings are compared literally in OnSortOrderChanged and OnJumpBarLetterClicked.
        // Renaming an entry without updating those switches sends it to the default Title-based
        // branch.
        sortOrderComboBox.Items.Add("AlbumArtist");
        sortOrderComboBox.Items.Add("Artist");
        sortOrderComboBox.Items.Add("Album");
        sortOrderComboBox.Items.Add("Genre");
        sortOrderComboBox.Items.Add("Title");
        // The index is set before SelectedIndexChanged is attached, so no sort runs while the
        // toolbar is being built.
        sortOrderComboBox.SelectedIndex = 0;
        // Sorting acts only on the rows currently held by the active list.
        sortOrderComboBox.SelectedIndexChanged += OnSortOrderChanged;
        panel.Controls.Add(sortOrderComboBox);

        // Sync button
        this.syncButton = new Button
        {
            Text = "🔄 Sync",
            Location = new Point(660, 25),
            Size = new Size(100, 50),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 11),
            BackColor = Color.FromArgb(0, 120, 215),
            ForeColor = Color.White
        };
        // Runs the sync on a background task after a confirmation dialog.
        syncButton.Click += OnSyncClick;
        panel.Controls.Add(syncButton);

        // Clear cache button (hidden, for programmatic use)
        this.clearCacheButton = new Button
        {
            Visible = false
        };
        // Enhanced UI components are not created
        this.breadcrumbNavigator = null;
        // None of the optional navigation, search, view-mode or quick-filter components is
        // created. Shortcut keys and handlers that use them check for null first.
        this.filterSearchBox = null;
        this.viewModeSelector = null;
        this.quickFiltersBar = null;

        // The caller adds this panel to the view's Controls after the tab control and status
        // strip.
        return panel;
    }

    /// <summary>
    /// Creates the main tab control with all tabs and views.
    /// </summary>
    /// <returns>A configured TabControl.</returns>
    private TabControl CreateTabControl()
    {
        // Filling control for the view. The tab headers are 120 x 35 pixels and use an 11 pt font.
        var tc = new TabControl
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 0),
            ItemSize = new Size(120, 35),
            Font = new Font("Segoe UI", 11)
        };

        // Create tab pages
        artistsTabPage = CreateTabPage("Artists", "👤");
        // Tab text is the icon, a space and the title. It is logged when loading cached data and
        // not compared anywhere.
        albumsTabPage = CreateTabPage("Albums", "💿");
        tracksTabPage = CreateTabPage("Tracks", "🎵");
        genresTabPage = CreateTabPage("Genres", "🏷️");
        playlistsTabPage = CreateTabPage("Playlists", "📋");

        // Create list views - Use virtual lists for large datasets to prevent UI blocking
        artistsListView = CreateVirtualListView(LibraryItemType.Artist);
        // Artists, albums and tracks use virtual lists, so large tables are not built as
        // individual ListView rows.
        albumsListView = CreateVirtualListView(LibraryItemType.Album);
        tracksListView = CreateVirtualListView(LibraryItemType.Track);
        // Genres use a plain ListView, so their rows live in Items and are counted with
        // GetItemCountSafe.
        genresListView = CreateListView(LibraryItemType.Genre);
        // Built with a placeholder node below. It is filled later by UpdatePlaylistsListView.
        playlistsTreeView = CreatePlaylistsTreeView();
        
        // Create alphabet jump bars
        artistsJumpBar = CreateAlphabetJumpBar(artistsListView);
        // The static type is VirtualListView, so the virtual overload is chosen. It follows
        // CacheVirtualItems rather than ItemSelectionChanged.
        albumsJumpBar = CreateAlphabetJumpBar(albumsListView);
        tracksJumpBar = CreateAlphabetJumpBar(tracksListView);
        
        // Diagnostic logging only. It records whether each list and jump bar exist and how many
        // controls each tab page holds.
        Logger.Info("Adding controls to tab pages...");
        Logger.Info($"  Artists: ListView={artistsListView != null}, JumpBar={artistsJumpBar != null}");
        
        // Add controls to tab pages - JumpBar first, then ListView
        artistsTabPage.Controls.Add(artistsJumpBar);
        artistsTabPage.Controls.Add(artistsListView); // ListView added last to be on top
        Logger.Info($"  Artists tab now has {artistsTabPage.Controls.Count} controls");
        
        Logger.Info($"  Albums: ListView={albumsListView != null}, JumpBar={albumsJumpBar != null}");
        albumsTabPage.Controls.Add(albumsJumpBar);
        albumsTabPage.Controls.Add(albumsListView); // ListView added last to be on top
        Logger.Info($"  Albums tab now has {albumsTabPage.Controls.Count} controls");
        
        Logger.Info($"  Tracks: ListView={tracksListView != null}, JumpBar={tracksJumpBar != null}");
        tracksTabPage.Controls.Add(tracksJumpBar);
        tracksTabPage.Controls.Add(tracksListView); // ListView added last to be on top
        Logger.Info($"  Tracks tab now has {tracksTabPage.Controls.Count} controls");
        
        genresTabPage.Controls.Add(genresListView);
        // Ensures the tree is the only child of the playlists page before it is added.
        playlistsTabPage.Controls.Clear(); // Clear any existing controls
        playlistsTabPage.Controls.Add(playlistsTreeView);

        // Show a placeholder until playlists are loaded
        if (playlistsTreeView != null)
        {
            // BeginUpdate and EndUpdate keep the tree from redrawing while the placeholder
            // replaces its nodes.
            playlistsTreeView.BeginUpdate();
            playlistsTreeView.Nodes.Clear();
            
            // The placeholder node has no Tag, so the double-click and select handlers, which
            // require a CachedPlaylist tag, ignore it.
            var placeholderNode = new TreeNode("No playlists loaded. Click Sync to load from MusicBee.")
            {
                ForeColor = Color.Gray,
                NodeFont = new Font("Segoe UI", 12, FontStyle.Italic)
            };
            playlistsTreeView.Nodes.Add(placeholderNode);
            playlistsTreeView.EndUpdate();
        }

        // Four pages are added in this order, so indices 0 to 3 mean Artists, Albums, Tracks and
        // Genres. GetActiveListView, the saved LastSelectedLibraryTab and the default of 2 rely on
        // this order. playlistsTabPage is filled above but not placed in this collection.
        tc.TabPages.AddRange(new[] { artistsTabPage, albumsTabPage, tracksTabPage, genresTabPage });
        // Keeps the view model's tab index, the saved setting and the per-tab data load in step
        // with the user's choice.
        tc.SelectedIndexChanged += OnTabSelectedIndexChanged;
        
        // Restore last selected library tab
        try
        {
            var savedSettings = RemoteViewer.AppSettings.Load();
            // A missing saved value falls back to 2, which is the Tracks page in the order above.
            var lastTab = savedSettings.LastSelectedLibraryTab ?? 2; // Default to Tracks tab
            // Clamps the saved index into the valid range. With four pages a saved 7 becomes
            // min(max(0, 7), 3) = 3, and a saved -1 becomes 0.
            tc.SelectedIndex = Math.Min(Math.Max(0, lastTab), tc.TabCount - 1);
        }
        catch
        {
            // Any failure while loading the settings falls back to the Tracks page.
            tc.SelectedIndex = 2; // Default to Tracks tab
        }

        // Logs the page count and each virtual list's mode and size right after construction.
        Logger.Info($"CreateTabControl: Created {tc.TabPages.Count} tabs");
        Logger.Info($"  Tracks ListView: {tracksListView?.GetType().Name} - VirtualMode: {tracksListView?.VirtualMode}, Size: {tracksListView?.VirtualListSize}");
        Logger.Info($"  Albums ListView: {albumsListView?.GetType().Name} - VirtualMode: {albumsListView?.VirtualMode}, Size: {albumsListView?.VirtualListSize}");
        Logger.Info($"  Artists ListView: {artistsListView?.GetType().Name} - VirtualMode: {artistsListView?.VirtualMode}, Size: {artistsListView?.VirtualListSize}");
        
        return tc;
    }

    /// <summary>
    /// Creates a tab page with the specified title and icon.
    /// </summary>
    /// <param name="title">The tab title.</param>
    /// <param name="icon">The tab icon (emoji).</param>
    /// <returns>A configured TabPage.</returns>
    private TabPage CreateTabPage(string title, string icon)
    {
        // UseVisualStyleBackColor lets the page take the visual-style background until a theme
        // overrides BackColor.
        var tabPage = new TabPage
        {
            Text = $"{icon} {title}",
            Padding = new Padding(8),
            UseVisualStyleBackColor = true
        };

        return tabPage;
    }

    /// <summary>
    /// Creates an alphabet jump bar for navigating list views by first letter.
    /// </summary>
    private AlphabetJumpBar CreateAlphabetJumpBar(ListView targetListView)
    {
        // Plain ListView variant. A letter click jumps to the first matching row, and the
        // highlighted letter follows the focused or newly selected row's text.
        var jumpBar = new AlphabetJumpBar
        {
            Width = 35,
            Dock = DockStyle.Right,
            Visible = true
        };
        
        // Wire up jump bar click event
        jumpBar.LetterClicked += (sender, letter) => OnJumpBarLetterClicked(targetListView, letter);
        
        // Update jump bar when selection changes
        targetListView.SelectedIndexChanged += (s, e) => 
        {
            // FocusedItem is null when nothing has focus, for example right after the selection is
            // cleared.
            if (targetListView.FocusedItem != null)
            {
                UpdateJumpBarFromItem(targetListView.FocusedItem, jumpBar);
            }
        };
        
        // ItemSelectionChanged also fires for deselection, so the IsSelected check keeps a
        // deselected row from moving the highlight.
        targetListView.ItemSelectionChanged += (s, e) =>
        {
            if (e.IsSelected && e.Item != null)
            {
                UpdateJumpBarFromItem(e.Item, jumpBar);
            }
        };
        
        return jumpBar;
    }

    /// <summary>
    /// Creates an alphabet jump bar for virtual ListView.
    /// </summary>
    private AlphabetJumpBar CreateAlphabetJumpBar(VirtualListView targetListView)
    {
        // Virtual variant: the highlighted letter comes from the list's GetCurrentLetter rather
        // than from an item's text.
        var jumpBar = new AlphabetJumpBar
        {
            Width = 35,
            Dock = DockStyle.Right,
            Visible = true
        };

        // Wire up jump bar click event
        jumpBar.LetterClicked += (sender, letter) => 
        {
            // Passes the target list so that the jump searches that list's rows.
            OnJumpBarLetterClicked(targetListView, letter);
        };

        // Update jump bar when visible items or selection change
        targetListView.CacheVirtualItems += (s, e) =>
        {
            // CacheVirtualItems is raised whenever the list needs a new range of rows, for example
            // while scrolling, so the highlight follows the visible part of the list. When no
            // letter is returned, the previous highlight stays.
            var currentLetter = targetListView.GetCurrentLetter();
            if (currentLetter.HasValue)
            {
                jumpBar.SelectedLetter = currentLetter.Value;
            }
        };
        
        // Also refreshes the highlight when the selection moves by keyboard or mouse without
        // triggering a new cache range.
        targetListView.SelectedIndexChanged += (s, e) =>
        {
            var currentLetter = targetListView.GetCurrentLetter();
            if (currentLetter.HasValue)
            {
                jumpBar.SelectedLetter = currentLetter.Value;
            }
        };

        return jumpBar;
    }

    /// <summary>
    /// Updates the jump bar's selected letter based on the current item.
    /// </summary>
    private void UpdateJumpBarSelection(ListView listView, AlphabetJumpBar jumpBar)
    {
        // Uses the first visible row (TopItem). A list with no rows leaves the bar unchanged.
        if (listView.TopItem != null)
        {
            UpdateJumpBarFromItem(listView.TopItem, jumpBar);
        }
    }

    /// <summary>
    /// Updates the jump bar's selected letter based on an item.
    /// </summary>
    private void UpdateJumpBarFromItem(ListViewItem item, AlphabetJumpBar jumpBar)
    {
        // Use the item's text
        var trimmedText = item.Text?.Trim() ?? "";
        // Text that is null or only whitespace leaves the previous highlight in place.
        if (!string.IsNullOrEmpty(trimmedText))
        {
            char firstChar = char.ToUpper(trimmedText[0]);
            // Any non-letter first character maps to '#'. For example "  beatles" highlights 'B',
            // and "2 Unlimited" highlights '#'.
            jumpBar.SelectedLetter = char.IsLetter(firstChar) ? firstChar : '#';
        }
    }

    /// <summary>
    /// Handles jump bar letter click events.
    /// </summary>
    private void OnJumpBarLetterClicked(ListView listView, char letter)
    {
        // With no sort item selected, keys come from the Title column. Column positions follow the
        // track layout in TrackColumns: Title 1, AlbumArtist 2, Album 3, Artist 4, Genre 6.
        // The sort columns are the tracks'; artist and album rows are keyed by their own text.
        string sortOrder = listView == tracksListView ? sortOrderComboBox.SelectedItem?.ToString() ?? "Title" : "";
        
        // Find the first item matching the letter based on current sort order
        for (int i = 0; i < listView.Items.Count; i++)
        {
            // Linear scan from row 0 that stops at the first row whose key starts with the letter.
            // It finds the start of a letter block only when the list is ordered by the same key;
            // otherwise it finds the first occurrence in the current order. Without a match,
            // nothing changes.
            var item = listView.Items[i];
            string? itemKey = null;
            
            // An empty sortOrder (artist and album lists) goes to the default branch and uses the
            // row text. A tracks list with no sort selected uses "Title".
            switch (sortOrder)
            {
                // Falls back to the row text when the row has too few sub-items to reach the Title
                // column.
                case "Title":
                    // Track titles for sorting (Title or Track sort)
                    itemKey = item.SubItems.Count > TrackColumns.Title
                        ? item.SubItems[TrackColumns.Title].Text?.Trim()
                        : item.Text?.Trim();
                    break;
                    
                // For the remaining columns, a row that is too short yields an empty key, and the
                // check below skips it.
                case "Album":
                    // Album titles for sorting
                    itemKey = item.SubItems.Count > TrackColumns.Album
                        ? (item.SubItems[TrackColumns.Album].Text?.Trim() ?? "")
                        : "";
                    break;
                    
                case "AlbumArtist":
                    // Album artists for sorting  
                    itemKey = item.SubItems.Count > TrackColumns.AlbumArtist
                        ? (item.SubItems[TrackColumns.AlbumArtist].Text?.Trim() ?? "")
                        : "";
                    break;
                    
                case "Artist":
                    // Track artists for sorting
                    itemKey = item.SubItems.Count > TrackColumns.Artist
                        ? (item.SubItems[TrackColumns.Artist].Text?.Trim() ?? "")
                        : "";
                    break;
                    
                case "Genre":
                    // Genres for sorting
                    itemKey = item.SubItems.Count > TrackColumns.Genre
                        ? (item.SubItems[TrackColumns.Genre].Text?.Trim() ?? "")
                        : "";
                    break;

                default:
                    itemKey = item.Text?.Trim();
                    break;
            }
            
            // IsNullOrEmpty already covers the zero-length test. Skipping here avoids indexing an
            // empty key.
            if (string.IsNullOrEmpty(itemKey) || itemKey.Length == 0) continue;
            
            // For example, with the key "abba" and the letter 'A', ToUpper gives 'A' and the row
            // matches.
            char firstChar = char.ToUpper(itemKey[0]);
            
            // '#' matches the first key that starts with a digit, punctuation or any other
            // non-letter.
            if (letter == '#')
            {
                if (!char.IsLetter(firstChar))
                {
                    // Scrolls the row into view and selects and focuses it. Earlier selections are
                    // not cleared here, and MultiSelect is on.
                    listView.EnsureVisible(i);
                    item.Selected = true;
                    item.Focused = true;
                    listView.Focus();
                    break;
                }
            }
            else
            {
                if (firstChar == letter)
                {
                    listView.EnsureVisible(i);
                    item.Selected = true;
                    item.Focused = true;
                    listView.Focus();
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Creates a virtual list view optimized for large datasets.
    /// </summary>
    /// <param name="itemType">The type of items this list will display.</param>
    /// <returns>A configured VirtualListView.</returns>
    private VirtualListView CreateVirtualListView(LibraryItemType itemType)
    {
        // Each list gets its own context menu from CreateContextMenu. The menu handlers find their
        // target through GetActiveListView, not through the menu's owner.
        var listView = new VirtualListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = false,
            MultiSelect = true,
            ShowItemToolTips = true,
            Font = new Font("Segoe UI", 12),
            HeaderStyle = ColumnHeaderStyle.Clickable,
            AllowColumnReorder = true,
            Sorting = SortOrder.None,
            Visible = true,
            BackColor = SystemColors.Window,
            ForeColor = SystemColors.WindowText
        };

        // The header order set here is the sub-item order that the Update methods and the filter
        // path must fill.
        ConfigureListViewColumns(listView, itemType);
        // Double-click shows the details dialog rather than starting playback.
        listView.DoubleClick += OnListViewDoubleClick;
        // Enter plays, Space queues, F4 shows details, and Ctrl+A or Ctrl+D select or clear.
        listView.KeyDown += OnListViewKeyDown;

        // Add context menu
        var contextMenu = CreateContextMenu();
        // A separate menu instance per list, built with the same items and handlers.
        listView.ContextMenuStrip = contextMenu;

        return listView;
    }

    /// <summary>
    /// Creates a standard list view for smaller datasets.
    /// </summary>
    /// <param name="itemType">The type of items this list will display.</param>
    /// <returns>A configured ListView.</returns>
    private ListView CreateListView(LibraryItemType itemType)
    {
        // Same setup as the virtual list, except that rows are stored in Items, so dimming-based
        // filtering and ListViewItemSorter sorting work on it.
        var listView = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = false,
            MultiSelect = true,
            ShowItemToolTips = true,
            CheckBoxes = false,
            Font = new Font("Segoe UI", 12),
            HeaderStyle = ColumnHeaderStyle.Clickable,
            AllowColumnReorder = true,
            Sorting = SortOrder.None
        };

        // Header order must match the sub-items added by the matching Update method.
        ConfigureListViewColumns(listView, itemType);
        // Double-click opens the details dialog for the first selected row.
        listView.DoubleClick += OnListViewDoubleClick;
        listView.KeyDown += OnListViewKeyDown;

        // Add context menu
        var contextMenu = CreateContextMenu();
        listView.ContextMenuStrip = contextMenu;

        // Returned list is used for the genres tab.
        return listView;
    }
    /// <summary>
    /// Configures the columns for a list view based on the item type.
    /// </summary>
    /// <param name="listView">The list view to configure.</param>
    /// <param name="itemType">The type of items the list will display.</param>
    private void ConfigureListViewColumns(ListView listView, LibraryItemType itemType)
    {
        // Adds headers for the item type. An item type without a case gets no columns.
        switch (itemType)
        {
            case LibraryItemType.Artist:
                listView.Columns.AddRange(new ColumnHeader[]
                {
                    new ColumnHeader { Text = "Artist Name", Width = 400 },
                    new ColumnHeader { Text = "Albums", Width = 100, TextAlign = HorizontalAlignment.Center },
                    new ColumnHeader { Text = "Tracks", Width = 100, TextAlign = HorizontalAlignment.Center }
                });
                break;

            case LibraryItemType.Album:
                listView.Columns.AddRange(new ColumnHeader[]
                {
                    new ColumnHeader { Text = "Album Title", Width = 350 },
                    new ColumnHeader { Text = "Artist", Width = 250 },
                    new ColumnHeader { Text = "Year", Width = 60, TextAlign = HorizontalAlignment.Center },
                    new ColumnHeader { Text = "Tracks", Width = 80, TextAlign = HorizontalAlignment.Center }
                });
                break;

            // Twelve headers whose positions are the TrackColumns constants, from "#" at 0 through
            // Format at 11.
            case LibraryItemType.Track:
                listView.Columns.AddRange(new ColumnHeader[]
                {
                    new ColumnHeader { Text = "#", Width = 40, TextAlign = HorizontalAlignment.Center },
                    new ColumnHeader { Text = "Track Title", Width = 250 },
                    new ColumnHeader { Text = "Album Artist", Width = 150 },
                    new ColumnHeader { Text = "Album", Width = 150 },
                    new ColumnHeader { Text = "Artist", Width = 120 },
                    new ColumnHeader { Text = "Duration", Width = 70, TextAlign = HorizontalAlignment.Center },
                    new ColumnHeader { Text = "Genre", Width = 100 },
                    new ColumnHeader { Text = "Year", Width = 50, TextAlign = HorizontalAlignment.Center },
                    new ColumnHeader { Text = "Rating", Width = 80, TextAlign = HorizontalAlignment.Center },
                    new ColumnHeader { Text = "♥", Width = 30, TextAlign = HorizontalAlignment.Center },
                    new ColumnHeader { Text = "Bitrate", Width = 70, TextAlign = HorizontalAlignment.Center },
                    new ColumnHeader { Text = "Format", Width = 60, TextAlign = HorizontalAlignment.Center }
                });
                break;

            // Two headers; UpdateGenresListView fills the second column with a count per genre.
            case LibraryItemType.Genre:
                listView.Columns.AddRange(new ColumnHeader[]
                {
                    new ColumnHeader { Text = "Genre Name", Width = 350 },
                    new ColumnHeader { Text = "Track Count", Width = 150, TextAlign = HorizontalAlignment.Center }
                });
                break;

            // Column layout for a playlist list. The playlists shown here are displayed in the
            // tree instead.
            case LibraryItemType.Playlist:
                listView.Columns.AddRange(new ColumnHeader[]
                {
                    new ColumnHeader { Text = "Playlist Name", Width = 350 },
                    new ColumnHeader { Text = "Tracks", Width = 100, TextAlign = HorizontalAlignment.Center },
                    new ColumnHeader { Text = "Duration", Width = 150, TextAlign = HorizontalAlignment.Center }
                });
                break;
        }
    }

    /// <summary>
    /// Creates the playlists tree view with hierarchical folder structure.
    /// </summary>
    private TreeView CreatePlaylistsTreeView()
    {
        // HideSelection false keeps the selected node highlighted when focus moves to another
        // control.
        var treeView = new TreeView
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 12),
            FullRowSelect = true,
            ShowLines = true,
            ShowPlusMinus = true,
            ShowRootLines = true,
            ShowNodeToolTips = true,
            HideSelection = false,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = SystemColors.Window,
            ForeColor = SystemColors.WindowText,
            Visible = true,
            ItemHeight = 28,
            Indent = 20
        };

        // Set up image list for icons (placeholder)
        treeView.ImageList = new ImageList { ImageSize = new Size(16, 16) };
        // Image keys "folder" and "playlist" are referenced by ImageKey and SelectedImageKey on
        // the nodes built in UpdatePlaylistsListView.
        treeView.ImageList.Images.Add("folder", SystemIcons.WinLogo);
        treeView.ImageList.Images.Add("playlist", SystemIcons.Application);

        // Set up context menu
        treeView.ContextMenuStrip = CreateContextMenu();

        // Wire up node events
        treeView.NodeMouseDoubleClick += OnPlaylistTreeNodeDoubleClick;
        // Selecting a playlist node shows its track count and duration in the status label.
        treeView.AfterSelect += OnPlaylistTreeAfterSelect;
        treeView.AfterExpand += OnPlaylistTreeAfterExpandCollapse;
        // Expand and collapse both save the full expansion state to settings.
        treeView.AfterCollapse += OnPlaylistTreeAfterExpandCollapse;

        return treeView;
    }

    /// <summary>
    /// Creates the context menu for list views and tree view.
    /// </summary>
    /// <returns>A configured ContextMenuStrip.</returns>
    private ContextMenuStrip CreateContextMenu()
    {
        // Builds a new menu on each call. The handlers act on the active tab's list, not on the
        // control the menu was opened from.
        var contextMenu = new ContextMenuStrip();

        // 🎯 ONE-CLICK ACTIONS
        var playNowMenuItem = new ToolStripMenuItem
        {
            Text = "▶️ Play Now",
            ShortcutKeyDisplayString = "Enter"
        };
        // ShortcutKeyDisplayString only adds text to the menu. The keys themselves are handled in
        // OnListViewKeyDown and ProcessCmdKey.
        playNowMenuItem.Click += OnPlayNowClick;

        var addToQueueMenuItem = new ToolStripMenuItem
        {
            Text = "➕ Add to Queue",
            ShortcutKeyDisplayString = "Space"
        };
        addToQueueMenuItem.Click += OnAddToQueueClick;

        var addToPlaylistMenuItem = new ToolStripMenuItem
        {
            Text = "📋 Add to Playlist..."
        };
        addToPlaylistMenuItem.Click += OnAddToPlaylistClick;

        var separator1 = new ToolStripSeparator();

        // 📊 SELECTION ACTIONS
        var selectAllMenuItem = new ToolStripMenuItem
        {
            Text = "✅ Select All",
            ShortcutKeyDisplayString = "Ctrl+A"
        };
        selectAllMenuItem.Click += OnSelectAllClick;

        var clearSelectionMenuItem = new ToolStripMenuItem
        {
            Text = "❌ Clear Selection",
            ShortcutKeyDisplayString = "Ctrl+D"
        };
        clearSelectionMenuItem.Click += OnClearSelectionClick;

        var separator2 = new ToolStripSeparator();

        // 🎯 QUICK ACTIONS
        var showDetailsMenuItem = new ToolStripMenuItem
        {
            Text = "ℹ️ Show Details",
            ShortcutKeyDisplayString = "F4"
        };
        showDetailsMenuItem.Click += OnShowDetailsClick;

        // ⭐ Rating submenu
        var setRatingMenuItem = new ToolStripMenuItem
        {
            Text = "⭐ Set Rating"
        };
        
        // Create rating submenu items (0-5 stars)
        for (int rating = 0; rating <= 5; rating++)
        {
            // Rating 0 is labelled "☆ No Rating". Otherwise filled stars come before empty ones,
            // so rating 3 gives "★★★☆☆".
            var stars = rating == 0 ? "☆ No Rating" : new string('★', rating) + new string('☆', 5 - rating);
            var ratingItem = new ToolStripMenuItem
            {
                Text = stars,
                Tag = rating
            };
            // The boxed int in Tag is read back by OnSetRatingClick, which ignores the click if
            // Tag is not an int.
            ratingItem.Click += OnSetRatingClick;
            setRatingMenuItem.DropDownItems.Add(ratingItem);
        }
        
        // ♥ Love Status submenu
        var setLoveMenuItem = new ToolStripMenuItem
        {
            Text = "♥ Love Status"
        };
        
        var lovedItem = new ToolStripMenuItem
        {
            Text = "♥ Love",
            Tag = "love"
        };
        // All three love items share this handler, which tells them apart by their string Tag.
        lovedItem.Click += OnSetLoveClick;
        setLoveMenuItem.DropDownItems.Add(lovedItem);
        
        var bannedItem = new ToolStripMenuItem
        {
            Text = "⊘ Ban",
            Tag = "ban"
        };
        bannedItem.Click += OnSetLoveClick;
        // "ban" is sent unchanged to the controller and stored locally as "B".
        setLoveMenuItem.DropDownItems.Add(bannedItem);
        
        setLoveMenuItem.DropDownItems.Add(new ToolStripSeparator());
        
        var clearLoveItem = new ToolStripMenuItem
        {
            Text = "Clear Status",
            Tag = "normal"
        };
        // "normal" takes the default branch of both switches in OnSetLoveClick, which stores an
        // empty Loved value.
        clearLoveItem.Click += OnSetLoveClick;
        setLoveMenuItem.DropDownItems.Add(clearLoveItem);

        // Order of the menu: playback actions, selection actions, details, then the rating and
        // love submenus.
        contextMenu.Items.AddRange(new ToolStripItem[]
        {
            playNowMenuItem,
            addToQueueMenuItem,
            addToPlaylistMenuItem,
            separator1,
            selectAllMenuItem,
            clearSelectionMenuItem,
            separator2,
            showDetailsMenuItem,
            new ToolStripSeparator(),
            setRatingMenuItem,
            setLoveMenuItem
        });

        return contextMenu;
    }

    /// <summary>
    /// Creates the status strip for displaying progress and information.
    /// </summary>
    /// <returns>A configured StatusStrip.</returns>
    private StatusStrip CreateStatusStrip()
    {
        // The status strip reports progress and results of loads, filters, sorts and remote
        // commands.
        var statusStrip = new StatusStrip();

        // Spring makes the label take the width left over by the progress bar.
        this.statusLabel = new ToolStripStatusLabel
        {
            Text = "Ready",
            Spring = true,
            TextAlign = ContentAlignment.MiddleLeft
        };

        // Hidden until the IsSyncing binding shows it.
        this.progressBar = new ToolStripProgressBar
        {
            Visible = false,
            Size = new Size(150, 16)
        };

        // Label first, so the progress bar sits at the right end of the strip.
        statusStrip.Items.AddRange(new ToolStripItem[] { statusLabel, progressBar });

        return statusStrip;
    }

    /// <summary>
    /// Sets up data bindings between UI controls and view model properties.
    /// </summary>
    private void SetupDataBindings()
    {
        // Simple bindings that update each control when the view model raises PropertyChanged for
        // the named property.
        syncButton.DataBindings.Add("Enabled", _viewModel, nameof(LibraryViewModel.CanSync));
        // Many handlers also write statusLabel.Text directly. Whichever write comes last wins, so
        // a later StatusMessage change replaces a handler's message and the reverse.
        statusLabel.DataBindings.Add("Text", _viewModel, nameof(LibraryViewModel.StatusMessage));
        // OnFilterTextChanged also sets this Enabled flag directly. The binding overrides it
        // whenever HasSearchQuery changes.
        clearSearchButton.DataBindings.Add("Enabled", _viewModel, nameof(LibraryViewModel.HasSearchQuery));
        progressBar.DataBindings.Add("Visible", _viewModel, nameof(LibraryViewModel.IsSyncing));
        // ToolStripProgressBar keeps its default 0 to 100 range, so SyncProgressValue is expected
        // to stay inside it.
        progressBar.DataBindings.Add("Value", _viewModel, nameof(LibraryViewModel.SyncProgressValue));

        // Refresh data after sync
        _viewModel.PropertyChanged += (sender, e) =>
        {
            // Reacts only to IsSyncing turning false. The sync runs inside Task.Run, so this event
            // can arrive on a worker thread, and BeginInvoke queues the refresh onto the UI thread
            // without blocking the sync.
            if (e.PropertyName == nameof(_viewModel.IsSyncing))
            {
                // Refresh current tab's data after sync ends
                if (!_viewModel.IsSyncing)
                {
                    // Refresh data to ensure UI shows latest content
                    BeginInvoke(new Action(() => 
                    {
                        Logger.Info("Sync completed, refreshing list views");
                        // UpdateListViews is async void and returns at its first await, so the
                        // stats line below can update before all lists are rebuilt.
                        UpdateListViews(); // Refresh the list view directly
                        UpdateLibraryStatsDisplay();
                    }));
                }
            }
        };
    }

    /// <summary>
    /// Loads the initial data for the view.
    /// </summary>
    private async Task LoadInitialDataAsync()
    {
        // Loads the data for the current tab through the view model, then rebuilds all four lists.
        // Failures are logged and swallowed. The navigate-home, search-clear and filter-reset
        // paths also call this method.
        try
        {
            Logger.Info("LoadInitialDataAsync: Starting initial data load");
            
            // Load data for the current tab
            await _viewModel.LoadCurrentTabDataAsync();
            
            // Logs the collection sizes after loading, before the lists are rebuilt.
            Logger.Info($"LoadInitialDataAsync: Data loaded - Tracks: {_viewModel.Tracks.Count}, Albums: {_viewModel.Albums.Count}, Artists: {_viewModel.Artists.Count}");
            
            // Force UI update
            UpdateListViews();
            
            Logger.Info("LoadInitialDataAsync: Views updated");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to load initial data");
        }
    }
    /// <summary>
    /// Async void, so callers cannot await it. It rebuilds the lists one after another, and each
    /// update catches and logs its own errors so one failure does not stop the next.
    /// </summary>
    private async void UpdateListViews()
    {
        // Update each tab's list view
        await UpdateArtistsListView();
        await UpdateAlbumsListView();
        await UpdateTracksListView();
        await UpdateGenresListView();
    }

    /// <summary>
    /// Updates the artists list view with current data.
    /// </summary>
    private async Task UpdateArtistsListView()
    {
        // Builds one row per artist with album and track counts. The counts come from grouping the
        // cached tracks in the database, not from the artist entities.
        try
        {
            // Load artists if not already loaded
            if (!_viewModel.Artists.Any())
            {
                // Loads only when the collection is empty, so a non-empty collection is not
                // re-read from the view model here.
                await _viewModel.LoadArtistsAsync();
            }

            // Prepare data for virtual list view
            var artistItems = new List<ListViewItem>();
            // Snapshot so that a change to the collection during the awaits below cannot break the
            // enumeration.
            var safeArtists = _viewModel.Artists.ToList();

            // A new DI scope per call gives a fresh DbContext that is disposed when the method
            // ends. This keeps overlapping updates from sharing one context.
            using var scope = _viewModel.ServiceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<callevo.Data.MusicBeeContext>();
            
            // Count tracks per artist
            var trackCountRows = await context.CachedTracks
                .Where(t => t.Artist != null && t.Artist != "")
                .GroupBy(t => t.Artist.ToLower())
                .Select(g => new { Artist = g.Key, TrackCount = g.Count() })
                .ToListAsync();

            // The database already groups by the lowercased artist, and the case-insensitive
            // dictionary adds up any keys that still differ only in case. For example, 8 tracks
            // under "ABBA" and 4 under "Abba" both become key "abba" with a count of 12.
            var trackCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in trackCountRows)
            {
                // First occurrence stores the count, and later ones add to it.
                if (!trackCounts.ContainsKey(row.Artist))
                {
                    trackCounts[row.Artist] = row.TrackCount;
                }
                else
                {
                    trackCounts[row.Artist] += row.TrackCount;
                }
            }
            
            // Count albums per artist (distinct album names per artist)
            // EF Core 3.1 cannot translate a distinct count inside a group, so the pairs are grouped here.
            var albumCountRows = (await context.CachedTracks
                .Where(t => t.Artist != null && t.Artist != "" && t.Album != null && t.Album != "")
                .Select(t => new { t.Artist, t.Album }).ToListAsync())
                .GroupBy(t => t.Artist.ToLower())
                .Select(g => new { Artist = g.Key, AlbumCount = g.Select(t => t.Album.ToLower()).Distinct().Count() })
                .ToList();

            // Counts distinct lowercased album names per lowercased artist. An artist with tracks
            // on "Gold", "gold" and "Arrival" gets 2. On a duplicate key the first count is kept.
            var albumCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in albumCountRows)
            {
                if (!albumCounts.ContainsKey(row.Artist))
                {
                    albumCounts[row.Artist] = row.AlbumCount;
                }
            }

            // Lookups use artist.Name through the case-insensitive dictionaries. An artist with no
            // matching tracks keeps the default 0 from TryGetValue.
            foreach (var artist in safeArtists)
            {
                trackCounts.TryGetValue(artist.Name, out int trackCount);
                albumCounts.TryGetValue(artist.Name, out int albumCount);
                
                // Row text is DisplayName while the counts are keyed by Name. The jump bar and the
                // default sort key use this text.
                var item = new ListViewItem(artist.DisplayName);
                item.SubItems.Add(albumCount.ToString());
                item.SubItems.Add(trackCount.ToString());
                // The entity in Tag is what the play, queue and details handlers switch on.
                item.Tag = artist;
                artistItems.Add(item);
            }

            // Replaces all artist rows at once with the list just built.
            artistsListView.SetVirtualItems(artistItems);

            Logger.Info($"UpdateArtistsListView: Displayed {artistItems.Count} artists");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to update artists list view");
        }
    }

    /// <summary>
    /// Updates the albums list view with current data.
    /// </summary>
    private async Task UpdateAlbumsListView()
    {
        // Builds one row per album with artist, year and a track count taken from the cached
        // tracks.
        try
        {
            if (!_viewModel.Albums.Any())
            {
                // Loads albums only when the collection is empty.
                await _viewModel.LoadAlbumsAsync();
            }

            // Prepare data for virtual list view
            var albumItems = new List<ListViewItem>();
            // Snapshot so later changes to Albums do not affect this enumeration.
            var safeAlbums = _viewModel.Albums.ToList();

            // Get track counts per album
            using var scope = _viewModel.ServiceProvider.CreateScope();
            // DbContext from a fresh scope, disposed when the method returns.
            var context = scope.ServiceProvider.GetRequiredService<callevo.Data.MusicBeeContext>();
            // Groups tracks by lowercased album title, counting rows per title regardless of
            // artist.
            var trackCounts = await context.CachedTracks
                .Where(t => t.Album != null && t.Album != "")
                .GroupBy(t => t.Album.ToLower())
                .Select(g => new { Album = g.Key, Count = g.Count() })
                .ToListAsync();
            
            // Aggregate track counts case-insensitively
            var albumCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            
            // Merges keys that differ only in case into a single count, as in the artists list.
            foreach (var trackCount in trackCounts)
            {
                if (!albumCounts.ContainsKey(trackCount.Album))
                {
                    albumCounts[trackCount.Album] = trackCount.Count;
                }
                else
                {
                    albumCounts[trackCount.Album] += trackCount.Count;
                }
            }
            
            foreach (var album in safeAlbums)
            {
                // Missing titles leave trackCount at 0.
                albumCounts.TryGetValue(album.Name, out int trackCount);
                
                var item = new ListViewItem(album.DisplayName);
                item.SubItems.Add(album.DisplayArtist);
                item.SubItems.Add(album.DisplayYear);
                // 1 gives "1 track", 12 gives "12 tracks", and 0 gives "0 tracks".
                item.SubItems.Add(trackCount > 0 ? (trackCount == 1 ? "1 track" : $"{trackCount} tracks") : "0 tracks");
                item.Tag = album;
                albumItems.Add(item);
            }

            // Replaces all album rows with the list just built.
            albumsListView.SetVirtualItems(albumItems);

            Logger.Info($"UpdateAlbumsListView: Displayed {albumItems.Count} albums");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to update albums list view");
        }
    }

    /// <summary>
    /// Updates the tracks list view with current data (async with loading).
    /// </summary>
    private async Task UpdateTracksListView()
    {
        // Writes statusLabel directly, so this method must run on the UI thread. The callers shown
        // start it from UI-thread handlers.
        try
        {
            // Load tracks if needed
            if (!_viewModel.Tracks.Any())
            {
                // Loads only when Tracks is empty; otherwise the current collection is shown as it
                // is.
                statusLabel.Text = "Loading tracks...";
                // Loads the track collection that the rows are built from.
                await _viewModel.LoadTracksAsync();
            }

            // Checked again after loading. When nothing came back, the list is emptied and a
            // status message replaces the rebuild.
            if (!_viewModel.Tracks.Any())
            {
                // Passes an empty list so that rows from an earlier state do not stay visible.
                tracksListView.SetVirtualItems(new List<ListViewItem>());
                statusLabel.Text = "No tracks loaded";
                return;
            }

            // Reports the track count before the rows are built.
            statusLabel.Text = $"Preparing {_viewModel.Tracks.Count} tracks...";

            var trackItems = new List<ListViewItem>();
            // Snapshot of the collection for the loop below.
            var safeTracks = _viewModel.Tracks.ToList();

            foreach (var track in safeTracks)
            {
                // Sub-items are added in TrackColumns order, from track number at 0 to Format at
                // 11. Sorting, the jump bar and UpdateTrackListItem read them by those indices.
                var item = new ListViewItem(track.DisplayTrackNo ?? "");
                item.SubItems.Add(track.DisplayTitle);
                item.SubItems.Add(track.DisplayAlbumArtist);
                item.SubItems.Add(track.DisplayAlbum);
                item.SubItems.Add(track.DisplayArtist);
                item.SubItems.Add(track.FormattedDuration);
                item.SubItems.Add(track.DisplayGenre);
                // A null year becomes an empty cell.
                item.SubItems.Add(track.Year ?? "");
                item.SubItems.Add(track.DisplayRating);
                item.SubItems.Add(track.DisplayLoved);
                item.SubItems.Add(track.DisplayBitrate);
                item.SubItems.Add(track.DisplayFormat);
                // Keeps the entity for the play, queue, rating and details handlers.
                item.Tag = track;
                trackItems.Add(item);
            }

            // Replaces all track rows with the list just built.
            tracksListView.SetVirtualItems(trackItems);

            Logger.Info($"UpdateTracksListView: Displayed {trackItems.Count} tracks");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to update tracks list view");
        }
    }

    /// <summary>
    /// Updates the genres list view with current data.
    /// </summary>
    private async Task UpdateGenresListView()
    {
        // Rebuilds the plain genres list in place, with a count per genre worked out from the
        // cached tracks.
        try
        {
            if (!_viewModel.Genres.Any())
            {
                // Loads genres only when the collection is empty.
                await _viewModel.LoadGenresAsync();
            }

            // BeginUpdate stops the list redrawing for each Items.Add until EndUpdate.
            genresListView.BeginUpdate();
            // Clears the old rows so the rebuild does not append duplicates.
            genresListView.Items.Clear();

            // Get distinct artist count per genre
            var safeGenres = _viewModel.Genres.ToList();
            
            // DbContext from a fresh scope, disposed when the method returns.
            using var scope = _viewModel.ServiceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<callevo.Data.MusicBeeContext>();
            // Fetches (genre, artist) pairs and groups them in memory by exact genre string,
            // counting distinct artist strings. Genre "Rock" with artists "A", "A" and "B" gives
            // 2, and a null artist counts as one value. GroupBy keys are unique, so ToDictionary
            // sees no duplicates.
            var genreCounts = (await context.CachedTracks
                .Where(t => t.Genre != null && t.Genre != "")
                .Select(t => new { t.Genre, t.Artist }).ToListAsync())
                .GroupBy(t => t.Genre)
                .Select(g => new { GenreName = g.Key, Count = g.Select(t => t.Artist).Distinct().Count() })
                .ToDictionary(x => x.GenreName, x => x.Count);

            foreach (var genre in safeGenres)
            {
                // The lookup uses DisplayName with the default case-sensitive comparer. A name
                // that differs in case from the stored genre gets 0.
                genreCounts.TryGetValue(genre.DisplayName, out int count);
                var item = new ListViewItem(genre.DisplayName);
                item.SubItems.Add(count.ToString());
                item.Tag = genre;
                // Adds the row directly, since this list is not virtual.
                genresListView.Items.Add(item);
            }

            // Ends the batch update started before the rows were cleared.
            genresListView.EndUpdate();

            Logger.Info($"UpdateGenresListView: Displayed {genresListView.Items.Count} genres");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to update genres list view");
        }
    }
    /// <summary>
    /// Updates the playlists list view with current data.
    /// </summary>
    private void UpdatePlaylistsListView()
    {
        // Rebuilds the playlist tree from the view model's Playlists.
        if (playlistsTreeView == null) return;

        playlistsTreeView.BeginUpdate();
        // Starts a batch update and removes every node, including an earlier placeholder.
        playlistsTreeView.Nodes.Clear();

        // Create a snapshot to avoid collection modified exceptions
        var safePlaylists = _viewModel.Playlists.ToList();
        
        // An empty snapshot shows a placeholder node without a Tag and ends the batch early.
        if (!safePlaylists.Any())
        {
            var placeholderNode = new TreeNode("No playlists loaded. Click Sync to load playlists.")
            {
                ForeColor = Color.Gray,
                NodeFont = new Font("Segoe UI", 12, FontStyle.Italic)
            };
            playlistsTreeView.Nodes.Add(placeholderNode);
            playlistsTreeView.EndUpdate();
            return;
        }

        // Build hierarchical tree structure for playlists
        var playlistFolders = new Dictionary<string, TreeNode>(StringComparer.OrdinalIgnoreCase);

        // Display names containing a slash or backslash become folder paths, and other names go to
        // the root.
        foreach (var playlist in safePlaylists)
        {
            TreeNode playlistNode;

            // Handle hierarchical playlist names (folder\subfolder\playlist.m3u)
            if (playlist.DisplayName.Contains('\\') || playlist.DisplayName.Contains('/'))
            {
                // Splits on both separators and drops empty parts. "Rock\80s/Hits" gives ["Rock",
                // "80s", "Hits"], while "Rock\" gives ["Rock"] and becomes a root playlist named
                // "Rock".
                var parts = playlist.DisplayName.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                TreeNode? parentNode = null;
                string currentPath = "";

                // Create/traverse hierarchy
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    // Folder keys join parts with a backslash whatever separator the name used, so
                    // "Rock/80s" and "Rock\80s" share one folder node.
                    currentPath = i == 0 ? parts[i] : currentPath + "\\" + parts[i];
                    
                    // The dictionary ignores case, so "rock" reuses a "Rock" folder and keeps the
                    // text of whichever name came first.
                    if (!playlistFolders.ContainsKey(currentPath))
                    {
                        var folderNode = new TreeNode(parts[i])
                        {
                            ImageKey = "folder",
                            SelectedImageKey = "folder",
                            NodeFont = new Font("Segoe UI", 12, FontStyle.Bold)
                        };

                        // A first-level folder goes to the tree root, and deeper folders go under
                        // the previous level.
                        if (parentNode == null)
                            playlistsTreeView.Nodes.Add(folderNode);
                        else
                            parentNode.Nodes.Add(folderNode);

                        // Records the folder so later playlists with the same path prefix attach
                        // to it.
                        playlistFolders[currentPath] = folderNode;
                        parentNode = folderNode;
                    }
                    else
                    {
                        // Existing folder: continue the descent from it.
                        parentNode = playlistFolders[currentPath];
                    }
                }

                // Add the playlist node
                playlistNode = new TreeNode($"{parts[parts.Length - 1]} ({playlist.TrackCountText}, {playlist.FormattedDuration})")
                {
                    Tag = playlist,
                    ImageKey = "playlist",
                    SelectedImageKey = "playlist",
                    NodeFont = new Font("Segoe UI", 12)
                };

                // parentNode stays null when only one part remained after splitting, so the
                // playlist is added at the root.
                if (parentNode != null)
                    parentNode.Nodes.Add(playlistNode);
                else
                    playlistsTreeView.Nodes.Add(playlistNode);
            }
            else
            {
                // No hierarchy, add directly to root
                playlistNode = new TreeNode($"{playlist.DisplayName} ({playlist.TrackCountText}, {playlist.FormattedDuration})")
                {
                    Tag = playlist,
                    ImageKey = "playlist",
                    SelectedImageKey = "playlist",
                    NodeFont = new Font("Segoe UI", 12)
                };
                // Root playlist node labelled with its name, track count text and duration.
                playlistsTreeView.Nodes.Add(playlistNode);
            }
        }

        // Collapses everything before the saved state is reapplied, so only folders recorded in
        // settings end up expanded.
        playlistsTreeView.CollapseAll();
        // Ends the batch update before the saved state is applied.
        playlistsTreeView.EndUpdate();
        
        // Restore saved tree view state
        RestoreTreeViewState();
        
        // Force repaint
        playlistsTreeView.Refresh();
    }

    /// <summary>
    /// Saves the current playlist tree view expand/collapse state.
    /// </summary>
    private void SaveTreeViewState()
    {
        // Writes the paths of all expanded nodes into settings, using a load, modify and save
        // round trip. Any failure is ignored.
        try
        {
            var expandedNodes = new List<string>();
            CollectExpandedNodes(playlistsTreeView.Nodes, expandedNodes, "");
            
            var settings = RemoteViewer.AppSettings.Load();
            settings.ExpandedPlaylistNodes = expandedNodes;
            settings.Save();
        }
        catch
        {
            // Ignore settings save errors
        }
    }

    /// <summary>
    /// Recursively collects paths of expanded tree nodes.
    /// </summary>
    private void CollectExpandedNodes(TreeNodeCollection nodes, List<string> expandedNodes, string parentPath)
    {
        // Depth-first walk that joins node texts with "/". If "Rock" and its child "80s" are
        // expanded, the list is ["Rock", "Rock/80s"].
        foreach (TreeNode node in nodes)
        {
            string currentPath = string.IsNullOrEmpty(parentPath) ? node.Text : parentPath + "/" + node.Text;
            
            // Each node is recorded on its own expansion flag, and its children are visited
            // whether or not it is expanded.
            if (node.IsExpanded)
            {
                expandedNodes.Add(currentPath);
            }
            
            if (node.Nodes.Count > 0)
            {
                CollectExpandedNodes(node.Nodes, expandedNodes, currentPath);
            }
        }
    }

    /// <summary>
    /// Restores the playlist tree view expand/collapse state.
    /// </summary>
    private void RestoreTreeViewState()
    {
        try
        {
            // Reads the expansion paths saved by SaveTreeViewState.
            var settings = RemoteViewer.AppSettings.Load();
            if (settings.ExpandedPlaylistNodes != null && settings.ExpandedPlaylistNodes.Count > 0)
            {
                // The default comparer is case-sensitive, unlike the folder dictionary used when
                // building the tree.
                var expandedSet = new HashSet<string>(settings.ExpandedPlaylistNodes);
                // Walks the rebuilt tree and expands each node whose path is in the set.
                ExpandNodes(playlistsTreeView.Nodes, expandedSet, "");
            }
        }
        catch
        {
            // Ignore restore errors - just use default collapse state
        }
    }

    /// <summary>
    /// Recursively expands nodes that match saved paths.
    /// </summary>
    private void ExpandNodes(TreeNodeCollection nodes, HashSet<string> expandedNodes, string parentPath)
    {
        // Builds paths the same way as CollectExpandedNodes, so a saved path matches only when
        // every node text along it is unchanged.
        foreach (TreeNode node in nodes)
        {
            string currentPath = string.IsNullOrEmpty(parentPath) ? node.Text : parentPath + "/" + node.Text;
            
            if (expandedNodes.Contains(currentPath))
            {
                node.Expand();
            }
            
            if (node.Nodes.Count > 0)
            {
                ExpandNodes(node.Nodes, expandedNodes, currentPath);
            }
        }
    }

    /// <summary>
    /// Called when the search delay timer ticks - performs the actual search.
    /// </summary>
    private void OnSearchDelayTimerTick(object? sender, EventArgs e)
    {
        // Stopping first makes the tick one-shot. The text is re-read, so the value present when
        // typing paused is the one applied.
        searchDelayTimer.Stop();
        _currentFilter = searchTextBox.Text;
        ApplyCurrentFilter();
    }

    /// <summary>
    /// Handles Enter key to perform search immediately from search box.
    /// </summary>
    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter applies the filter at once. Only the 500 ms timer is stopped, so a pending 300 ms
        // tick can apply it again.
        if (e.KeyCode == Keys.Enter)
        {
            searchDelayTimer.Stop();
            _currentFilter = searchTextBox.Text;
            ApplyCurrentFilter();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Escape)
        {
            // Clear() raises TextChanged, which restarts both timers, so the empty filter is
            // applied here and again on their ticks.
            searchTextBox.Clear();
            _currentFilter = string.Empty;
            ApplyCurrentFilter();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Handles search filter dropdown changes.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void OnSearchTypeChanged(object? sender, EventArgs e)
    {
        // A missing selection counts as "All".
        var selectedFilter = searchTypeComboBox.SelectedItem?.ToString() ?? "All";

        // Update placeholder text based on search type
        searchTextBox.PlaceholderText = selectedFilter switch
        {
            "Title" => "🎵 Search track titles...",
            "Artist" => "🎤 Search artists...",
            "Album" => "💿 Search albums...",
            "Genre" => "🏷️ Search genres...",
            _ => " Search your fire-breathing library..."
        };

        // Re-apply current filter with new search type
        if (!string.IsNullOrWhiteSpace(searchTextBox.Text))
        {
            // Pushes the text into the view model's SearchQuery, which is separate from the local
            // _currentFilter.
            _viewModel.SearchQuery = searchTextBox.Text;
        }
    }

    /// <summary>
    /// Handles sort order changes.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void OnSortOrderChanged(object? sender, EventArgs e)
    {
        // Genres is a plain ListView; any other tab index returns null and nothing is sorted.
        var activeListView = GetActiveListView();
        if (activeListView == null) return;

        // A missing selection is treated as "Title".
        var selectedSort = sortOrderComboBox.SelectedItem?.ToString() ?? "Title";

        // For virtual list views, we need to handle sorting specially
        if (activeListView is VirtualListView virtualListView)
        {
            // Get current virtual items and sort them
            var currentItems = virtualListView.GetVirtualItems();
            // A null or empty row set leaves the list and the status label unchanged.
            if (currentItems != null && currentItems.Count > 0)
            {
                List<ListViewItem> sortedItems;
                
                // All keys use TrackColumns positions. A row with fewer sub-items gets an empty
                // key (Title falls back to the row text), so such rows sort first. OrderBy uses
                // the default culture-aware string comparison and is stable, so ties keep their
                // previous order.
                switch (selectedSort)
                {
                    case "Title":
                        sortedItems = currentItems.OrderBy(i => i.SubItems.Count > TrackColumns.Title ? i.SubItems[TrackColumns.Title].Text ?? "" : i.Text ?? "").ToList();
                        break;
                    case "Album":
                        sortedItems = currentItems.OrderBy(i => i.SubItems.Count > TrackColumns.Album ? i.SubItems[TrackColumns.Album].Text ?? "" : "").ToList();
                        break;
                    case "Genre":
                        // Genre, then album artist, album and title. "Jazz" rows come before
                        // "Rock", and within a genre the rows group by album artist.
                        sortedItems = currentItems
                            .OrderBy(i => i.SubItems.Count > TrackColumns.Genre ? i.SubItems[TrackColumns.Genre].Text ?? "" : "")
                            .ThenBy(i => i.SubItems.Count > TrackColumns.AlbumArtist ? i.SubItems[TrackColumns.AlbumArtist].Text ?? "" : "")
                            .ThenBy(i => i.SubItems.Count > TrackColumns.Album ? i.SubItems[TrackColumns.Album].Text ?? "" : "")
                            .ThenBy(i => i.SubItems.Count > TrackColumns.Title ? i.SubItems[TrackColumns.Title].Text ?? "" : "")
                            .ToList();
                        break;
                    case "AlbumArtist":
                        sortedItems = currentItems
                            .OrderBy(i => i.SubItems.Count > TrackColumns.AlbumArtist ? i.SubItems[TrackColumns.AlbumArtist].Text ?? "" : "")
                            .ThenBy(i => i.SubItems.Count > TrackColumns.Album ? i.SubItems[TrackColumns.Album].Text ?? "" : "")
                            .ThenBy(i => i.SubItems.Count > TrackColumns.Title ? i.SubItems[TrackColumns.Title].Text ?? "" : "")
                            .ToList();
                        break;
                    case "Artist":
                        sortedItems = currentItems
                            .OrderBy(i => i.SubItems.Count > TrackColumns.Artist ? i.SubItems[TrackColumns.Artist].Text ?? "" : "")
                            .ThenBy(i => i.SubItems.Count > TrackColumns.Album ? i.SubItems[TrackColumns.Album].Text ?? "" : "")
                            .ThenBy(i => i.SubItems.Count > TrackColumns.Title ? i.SubItems[TrackColumns.Title].Text ?? "" : "")
                            .ToList();
                        break;
                    default:
                        sortedItems = currentItems.OrderBy(i => i.SubItems.Count > TrackColumns.Title ? i.SubItems[TrackColumns.Title].Text ?? "" : i.Text ?? "").ToList();
                        break;
                }
                
                // Replaces the rows with the sorted copy. A later rebuild from the view model
                // restores the collection's own order.
                virtualListView.SetVirtualItems(sortedItems);
                // Reports the sort key that was applied.
                statusLabel.Text = $" Sorted by {selectedSort}";
            }
        }
        else if (activeListView is ListView listView && !listView.VirtualMode)
        {
            // Store sort order for future data loads
            listView.ListViewItemSorter = new ListViewItemComparer(selectedSort);
            // The comparer is created from the selected sort name and kept on the list after
            // sorting.
            listView.Sort();
            statusLabel.Text = $" Sorted by {selectedSort}";
        }
    }

    /// <summary>
    /// Handles advanced search button click.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void OnAdvancedSearchClick(object? sender, EventArgs e)
    {
        // Shows an informational dialog and performs no search.
        MessageBox.Show(" Advanced Search Features Coming Soon!\n\nFeatures planned:\n• Date range filtering\n• Rating range selection\n• File type filtering\n• Genre combinations\n• Play count ranges\n• Smart playlist creation",
            "Advanced Search",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    /// <summary>
    /// Handles load more button click.
    /// </summary>
    private async void OnLoadMoreClick(object? sender, EventArgs e)
    {
        // Loading further data is done by the view model.
        await _viewModel.LoadMoreAsync();
    }

    /// <summary>
    /// Processes keyboard shortcuts for enhanced search features.
    /// </summary>
    /// <param name="msg">Windows message.</param>
    /// <param name="keyData">Key data.</param>
    /// <returns>True if key was processed.</returns>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Called before the focused child's KeyDown. A key handled here and answered with true
        // never reaches OnListViewKeyDown or OnSearchKeyDown, so this method decides what Ctrl+A,
        // F5 and Escape do anywhere in the view.
        switch (keyData)
        {
            // Returns true even when the search component is null, so Ctrl+F is consumed without
            // effect.
            case Keys.Control | Keys.F:
                // Ctrl+F: Focus search box
                filterSearchBox?.FocusSearchBox();
                return true;

            // When the navigator cannot go back, the break passes the key on to the base class.
            case Keys.Alt | Keys.Left:
                // Alt+Left: Back navigation
                if (breadcrumbNavigator?.CanGoBack == true)
                {
                    breadcrumbNavigator.GoBack();
                    return true;
                }
                break;

            case Keys.Alt | Keys.Right:
                // Alt+Right: Forward navigation
                if (breadcrumbNavigator?.CanGoForward == true)
                {
                    breadcrumbNavigator.GoForward();
                    return true;
                }
                break;

            // Clears the breadcrumbs and reloads the initial data through OnNavigateHome.
            case Keys.Alt | Keys.Home:
                // Alt+Home: Go to library root
                breadcrumbNavigator?.Clear();
                OnNavigateHome(this, EventArgs.Empty);
                return true;

            // Rebuilds only the list on the current tab.
            case Keys.F5:
                // F5: Refresh current view
                RefreshCurrentView();
                return true;

            // Ctrl+1 to Ctrl+4 are consumed even when no view-mode selector exists.
            case Keys.Control | Keys.D1:
                // Ctrl+1: List view mode
                if (viewModeSelector != null)
                    viewModeSelector.CurrentMode = ViewMode.List;
                return true;

            case Keys.Control | Keys.D2:
                // Ctrl+2: Grid view mode
                if (viewModeSelector != null)
                    viewModeSelector.CurrentMode = ViewMode.Grid;
                return true;

            case Keys.Control | Keys.D3:
                // Ctrl+3: Card view mode
                if (viewModeSelector != null)
                    viewModeSelector.CurrentMode = ViewMode.Card;
                return true;

            case Keys.Control | Keys.D4:
                // Ctrl+4: Compact view mode
                if (viewModeSelector != null)
                    viewModeSelector.CurrentMode = ViewMode.Compact;
                return true;

            // Does nothing when the quick-filter bar is null, but the key is still consumed.
            case Keys.Control | Keys.R:
                // Ctrl+R: Reset all filters
                quickFiltersBar?.OnResetFilters(this, EventArgs.Empty);
                return true;

            // Ctrl+A selects every row of the active list, including when focus is in the search
            // box.
            case Keys.Control | Keys.A:
                // Ctrl+A: Select all in current view
                SelectAllInCurrentView();
                return true;

            // Escape clears the search component's text if it has any; otherwise it clears the
            // selection of the active list.
            case Keys.Escape:
                // Esc: Clear search or selection
                if (!string.IsNullOrEmpty(filterSearchBox?.SearchText))
                {
                    filterSearchBox.SearchText = "";
                    return true;
                }
                ClearSelectionInCurrentView();
                return true;
        }

        // Keys not matched above follow normal processing.
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Refreshes the currently active view.
    /// </summary>
    private void RefreshCurrentView()
    {
        // Update calls are fire-and-forget. Each catches and logs its own errors.
        var currentTab = tabControl.SelectedTab;
        if (currentTab == artistsTabPage)
            _ = UpdateArtistsListView();
        else if (currentTab == albumsTabPage)
            _ = UpdateAlbumsListView();
        else if (currentTab == tracksTabPage)
            _ = UpdateTracksListView();
        else if (currentTab == genresTabPage)
            _ = UpdateGenresListView();
    }

    /// <summary>
    /// Selects all items in the current view.
    /// </summary>
    private void SelectAllInCurrentView()
    {
        // Selects every row of the active list.
        var activeListView = GetActiveListView();
        if (activeListView != null)
        {
            activeListView.BeginUpdate();
            // In virtual mode each index is added separately, so 20,000 tracks means 20,000 Add
            // calls inside one BeginUpdate and EndUpdate pair.
            if (activeListView.VirtualMode)
            {
                // For virtual mode, select all indices
                for (int i = 0; i < activeListView.VirtualListSize; i++)
                {
                    activeListView.SelectedIndices.Add(i);
                }
            }
            else
            {
                // For regular mode, select all items
                foreach (ListViewItem item in activeListView.Items)
                {
                    item.Selected = true;
                }
            }
            activeListView.EndUpdate();
        }
    }

    /// <summary>
    /// Clears selection in the current view.
    /// </summary>
    private void ClearSelectionInCurrentView()
    {
        // Clears the selection of the active list; other tabs are not affected.
        var activeListView = GetActiveListView();
        if (activeListView != null)
        {
            if (activeListView.VirtualMode)
            {
                activeListView.SelectedIndices.Clear();
            }
            else
            {
                ClearListViewSelection(activeListView);
            }
        }
    }

    /// <summary>
    /// Gets the count of selected items in a ListView (supports both modes).
    /// </summary>
    private int GetSelectedCount(ListView listView)
    {
        // SelectedIndices works in both modes, so both branches return the same value.
        if (listView.VirtualMode)
        {
            // In virtual mode, use SelectedIndices
            return listView.SelectedIndices.Count;
        }
        else
        {
            // SelectedIndices works in regular mode too
            return listView.SelectedIndices.Count;
        }
    }

    /// <summary>
    /// Clears selection in ListView (supports both modes).
    /// </summary>
    private void ClearListViewSelection(ListView listView)
    {
        // Virtual lists are cleared by index, plain lists through SelectedItems.
        if (listView.VirtualMode)
        {
            listView.SelectedIndices.Clear();
        }
        else
        {
            listView.SelectedItems.Clear();
        }
    }

    /// <summary>
    /// Gets the first selected item (supports both modes).
    /// </summary>
    private ListViewItem? GetFirstSelectedItem(ListView listView)
    {
        // Returns the row for the first entry in SelectedIndices, or null when nothing is
        // selected. In virtual mode, Items[index] asks the list for that row.
        if (listView.VirtualMode)
        {
            if (listView.SelectedIndices.Count > 0)
            {
                return listView.Items[listView.SelectedIndices[0]];
            }
        }
        else
        {
            if (listView.SelectedIndices.Count > 0)
            {
                return listView.Items[listView.SelectedIndices[0]];
            }
        }
        return null;
    }

    /// <summary>
    /// Gets all selected items (supports both modes).
    /// </summary>
    private IEnumerable<ListViewItem> GetSelectedItems(ListView listView)
    {
        // An iterator, so nothing runs until the caller enumerates. The selection snapshot is
        // taken when enumeration starts, and the awaits in the callers' loops cannot change the
        // indices being walked.
        if (listView.VirtualMode)
        {
            // For virtual mode, create ListViewItems on demand for selected indices
            if (listView is VirtualListView virtualListView)
            {
                // Create a copy of the selected indices array to avoid modification during enumeration
                var selectedIndices = new int[listView.SelectedIndices.Count];
                // Copies the indices so that selection changes during the caller's awaits do not
                // alter this loop. A virtual list that is not a VirtualListView yields nothing.
                listView.SelectedIndices.CopyTo(selectedIndices, 0);
                
                foreach (var index in selectedIndices)
                {
                    var item = virtualListView.GetVirtualItem(index);
                    // Rows for which GetVirtualItem returns null are skipped, so fewer items can
                    // be yielded than GetSelectedCount reports.
                    if (item != null)
                    {
                        yield return item;
                    }
                }
            }
        }
        else
        {
            // Create a copy of the selected items to avoid modification during enumeration
            var selectedItems = new ListViewItem[listView.SelectedItems.Count];
            // Copies the selected rows so the loop runs over a fixed array.
            listView.SelectedItems.CopyTo(selectedItems, 0);
            
            foreach (var item in selectedItems)
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Handles keyboard shortcuts for list views.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void OnListViewKeyDown(object? sender, KeyEventArgs e)
    {
        // Shortcut keys for the lists. Each action works on the active tab's list, which is the
        // list receiving the keys.
        if (sender is not ListView listView) return;

        switch (e.KeyCode)
        {
            // Enter does not set Handled, so the key also continues to the list's default
            // processing.
            case Keys.Enter:
                // Enter: Play now
                if (GetSelectedCount(listView) > 0)
                {
                    OnPlayNowClick(sender, e);
                }
                break;

            case Keys.Space:
                // Space: Add to queue
                if (GetSelectedCount(listView) > 0)
                {
                    OnAddToQueueClick(sender, e);
                    // Marks Space handled so the list does not also process the key itself.
                    e.Handled = true;
                }
                break;

            // The when guard requires Ctrl. A plain A goes to the list's default type-ahead
            // handling.
            case Keys.A when e.Control:
                // Ctrl+A: Select all
                OnSelectAllClick(sender, e);
                e.Handled = true;
                break;

            case Keys.D when e.Control:
                // Ctrl+D: Clear selection
                OnClearSelectionClick(sender, e);
                e.Handled = true;
                break;

            // F4 opens the details dialog for the first selected row only.
            case Keys.F4:
                // F4: Show details
                if (GetSelectedCount(listView) > 0)
                {
                    OnShowDetailsClick(sender, e);
                }
                break;
        }
    }

    /// <summary>
    /// Handles selection changes in the list view.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void OnListViewSelectionChanged(object? sender, EventArgs e)
    {
        // Both branches make the same call. UpdateBulkOperationUI shows the bulk controls for
        // counts above 1 and hides them for 0 or 1.
        if (sender is not ListView listView) return;

        // Works for virtual and plain lists alike.
        var count = GetSelectedCount(listView);
        if (count > 1)
        {
            // Bulk operation mode - update UI to show bulk actions
            UpdateBulkOperationUI(count);
        }
        else
        {
            // Single item selection - show detailed actions
            UpdateBulkOperationUI(count);
        }
    }

    /// <summary>
    /// Updates the UI to reflect bulk operation mode based on selection count.
    /// </summary>
    /// <param name="selectedCount">Number of selected items.</param>
    private void UpdateBulkOperationUI(int selectedCount)
    {
        // Find the control panel and look for bulk operation buttons
        var controlPanel = this.Controls.OfType<Panel>().FirstOrDefault();
        // Looks in the first Panel child of this view, then in that panel's first Panel child, and
        // reads its Tag. If any step finds nothing, the method changes nothing.
        var detailsPanel = controlPanel?.Controls.OfType<Panel>().FirstOrDefault();
        
        // The panel's Tag holds the UI controls
        var controlsPanel = detailsPanel?.Tag;
        // Proceeds only when a controls object was found in that panel's Tag.
        if (controlsPanel != null)
        {
            // Use reflection to access the UI controls
            var controlsType = controlsPanel.GetType();
            // Properties are found by exact name through reflection. A missing property or one of
            // another type gives null, and that control is skipped.
            var bulkPlayButton = controlsType.GetProperty("BulkPlayButton")?.GetValue(controlsPanel) as Button;
            var bulkQueueButton = controlsType.GetProperty("BulkQueueButton")?.GetValue(controlsPanel) as Button;
            var selectionLabel = controlsType.GetProperty("SelectionLabel")?.GetValue(controlsPanel) as Label;

            // More than one selected row shows the bulk buttons and the count label, for example "
            // 3 selected".
            if (selectedCount > 1)
            {
                // Show bulk operation buttons
                if (bulkPlayButton != null) bulkPlayButton.Visible = true;
                if (bulkQueueButton != null) bulkQueueButton.Visible = true;
                if (selectionLabel != null)
                {
                    selectionLabel.Text = $" {selectedCount} selected";
                    selectionLabel.Visible = true;
                }
            }
            else
            {
                // Hide bulk operation buttons for single selection
                if (bulkPlayButton != null) bulkPlayButton.Visible = false;
                if (bulkQueueButton != null) bulkQueueButton.Visible = false;
                if (selectionLabel != null) selectionLabel.Visible = false;
            }
        }
    }


    /// <summary>
    /// Handles play now button click - starts playback immediately.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">Event arguments.</param>
    private async void OnPlayNowClick(object? sender, EventArgs e)
    {
        // Check if we have MusicBee connection
        if (_controller == null)
        {
            // Without a controller the user is told to connect, and nothing is sent.
            MessageBox.Show(" MusicBee Connection Required\n\nConnect to MusicBee plugin to play tracks remotely.",
                "No Connection",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // Uses the active tab's list regardless of sender, so the menu item, Enter and the
        // handlers share one path.
        var activeListView = GetActiveListView();
        if (activeListView != null && GetSelectedCount(activeListView) > 0)
        {
            try
            {
                // Handle the first selected item
                var firstSelectedItem = GetFirstSelectedItem(activeListView);
                // Only the first selected row is played. Use OnBulkPlayClick to play the whole
                // selection.
                var entity = firstSelectedItem?.Tag;
                
                // A track needs a non-empty Src path, which is what PlayTrackNowAsync receives.
                if (entity is CachedTrack track)
                {
                    if (!string.IsNullOrEmpty(track.Src))
                    {
                        await _controller.PlayTrackNowAsync(track.Src);
                        statusLabel.Text = $" Playing: {track.DisplayTitle} by {track.DisplayArtist}";
                    }
                    else
                    {
                        // Tracks without a file path only produce a status message.
                        statusLabel.Text = " Cannot play: Track has no file path";
                    }
                }
                else if (entity is CachedAlbum album)
                {
                    // Play album by name
                    await _controller.PlayAlbumAsync(album.Name, album.Artist ?? "");
                    // Albums are played by name and artist, with a null artist sent as an empty
                    // string.
                    statusLabel.Text = $" Playing album: {album.DisplayName}";
                }
                else if (entity is CachedArtist artist)
                {
                    // Play artist by name
                    await _controller.PlayArtistAsync(artist.Name);
                    // Artists are played by name. Genre rows and other Tag types match no branch
                    // and do nothing.
                    statusLabel.Text = $" Playing artist: {artist.DisplayName}";
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the remote calls are shown in the status label instead of a
                // dialog.
                statusLabel.Text = $" Error playing: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Handles bulk play operations - plays all selected items.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">Event arguments.</param>
    private async void OnBulkPlayClick(object? sender, EventArgs e)
    {
        // Check if we have MusicBee connection
        if (_controller == null)
        {
            // Without a controller the user is told to connect, and nothing is sent.
            MessageBox.Show(" MusicBee Connection Required\n\nConnect to MusicBee plugin to play tracks remotely.",
                "No Connection",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        var activeListView = GetActiveListView();
        if (activeListView != null && GetSelectedCount(activeListView) > 0)
        {
            try
            {
                // The count shown is the number of selected rows, not the number of commands
                // actually sent.
                var selectedCount = GetSelectedCount(activeListView);
                statusLabel.Text = $" Playing {selectedCount} selected items...";

                // Play first item, queue the rest
                bool isFirst = true;
                // The first yielded item is played and the rest are queued in selection order,
                // each awaited in turn. For tracks t1, t2 and t3 that sends PlayTrackNow(t1),
                // QueueTrack(t2) and QueueTrack(t3). A first track without Src plays nothing, but
                // isFirst is still cleared.
                foreach (ListViewItem item in GetSelectedItems(activeListView))
                {
                    var entity = item.Tag;
                    if (isFirst)
                    {
                        // First item starts playing
                        await PlaySingleItem(entity);
                        isFirst = false;
                    }
                    else
                    {
                        // Queue subsequent items
                        await QueueSingleItem(entity);
                    }
                }
                // Reports the selected count once all commands have been sent.
                statusLabel.Text = $" Playing {selectedCount} items";
            }
            catch (Exception ex)
            {
                statusLabel.Text = $" Error playing bulk selection: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Handles bulk queue operations - adds all selected items to queue.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">Event arguments.</param>
    private async void OnBulkQueueClick(object? sender, EventArgs e)
    {
        // Check if we have MusicBee connection
        if (_controller == null)
        {
            // Without a controller the user is told to connect, and nothing is sent.
            MessageBox.Show(" MusicBee Connection Required\n\nConnect to MusicBee plugin to queue tracks remotely.",
                "No Connection",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        var activeListView = GetActiveListView();
        if (activeListView != null && GetSelectedCount(activeListView) > 0)
        {
            try
            {
                // Selected-row count, used for the messages before and after the loop.
                var selectedCount = GetSelectedCount(activeListView);
                statusLabel.Text = $" Queueing {selectedCount} selected items...";

                // Queue all selected items (don't interrupt current playback)
                foreach (ListViewItem item in GetSelectedItems(activeListView))
                {
                    var entity = item.Tag;
                    // Sent one at a time, so the items reach the queue in selection order. The
                    // first exception stops the loop, and the catch reports it.
                    await QueueSingleItem(entity);
                }
                statusLabel.Text = $" Added {selectedCount} items to queue";
            }
            catch (Exception ex)
            {
                statusLabel.Text = $" Error queueing bulk selection: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Plays a single entity (track, album, artist or playlist).
    /// </summary>
    private async Task PlaySingleItem(object? entity)
    {
        // Callers have checked _controller, hence the null-forgiving operators. Unknown Tag types,
        // and tracks with no Src, send nothing.
        switch (entity)
        {
            case CachedTrack track:
                if (!string.IsNullOrEmpty(track.Src))
                {
                    // Plays the track by its file path.
                    await _controller!.PlayTrackNowAsync(track.Src);
                }
                break;
            case CachedAlbum album:
                await _controller!.PlayAlbumAsync(album.Name, album.Artist ?? "");
                break;
            case CachedArtist artist:
                await _controller!.PlayArtistAsync(artist.Name);
                break;
            case CachedPlaylist playlist:
                // Playlists are started by name.
                await _controller!.PlayPlaylistAsync(playlist.Name);
                break;
        }
    }

    /// <summary>
    /// Queues a single entity (track, album, artist or playlist).
    /// </summary>
    private async Task QueueSingleItem(object? entity)
    {
        // Same dispatch as PlaySingleItem, but using the queue calls.
        switch (entity)
        {
            case CachedTrack track:
                if (!string.IsNullOrEmpty(track.Src))
                {
                    // Queues the track by its file path.
                    await _controller!.QueueTrackAsync(track.Src);
                }
                break;
            case CachedAlbum album:
                await _controller!.QueueAlbumAsync(album.Name, album.Artist ?? "");
                break;
            case CachedArtist artist:
                // Artists are queued by name.
                await _controller!.QueueArtistAsync(artist.Name);
                break;
            case CachedPlaylist playlist:
                // Playlists are played rather than queued
                await _controller!.PlayPlaylistAsync(playlist.Name);
                break;
        }
    }
    /// <summary>
    /// Handles select all button click.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void OnSelectAllClick(object? sender, EventArgs e)
    {
        // Determine which tab is active and select all items
        var activeListView = GetActiveListView();
        // Selects every row of the active list; for the plain list, each item is marked
        // individually.
        if (activeListView != null)
        {
            activeListView.BeginUpdate();
            // try/finally guarantees EndUpdate even if adding an index throws.
            try
            {
                if (activeListView.VirtualMode)
                {
                    // For virtual mode, select all indices
                    for (int i = 0; i < activeListView.VirtualListSize; i++)
                    {
                        // One Add per index, as in SelectAllInCurrentView.
                        activeListView.SelectedIndices.Add(i);
                    }
                }
                else
                {
                    // For regular mode, select all items
                    foreach (ListViewItem item in activeListView.Items)
                    {
                        item.Selected = true;
                    }
                }
            }
            finally
            {
                // Always paired with the BeginUpdate above.
                activeListView.EndUpdate();
            }
        }
    }

    /// <summary>
    /// Handles clear selection button click.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void OnClearSelectionClick(object? sender, EventArgs e)
    {
        // Clears the selection of the active list.
        var activeListView = GetActiveListView();
        if (activeListView != null)
        {
            ClearListViewSelection(activeListView);
        }
    }

    /// <summary>
    /// Handles add to queue button click - adds selected items to MusicBee queue.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">Event arguments.</param>
    private async void OnAddToQueueClick(object? sender, EventArgs e)
    {
        // Check if we have MusicBee connection
        if (_controller == null)
        {
            // Without a controller the user is told to connect, and nothing is sent.
            MessageBox.Show(" MusicBee Connection Required\n\nConnect to MusicBee plugin to queue tracks remotely.",
                "No Connection",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        var activeListView = GetActiveListView();
        if (activeListView != null && GetSelectedCount(activeListView) > 0)
        {
            try
            {
                // Taken before the loop, so the final message counts every selected row, including
                // skipped ones.
                var selectedCount = GetSelectedCount(activeListView);
                foreach (ListViewItem item in GetSelectedItems(activeListView))
                {
                    var entity = item.Tag;
                    
                    // Dispatches on the row's Tag type. Genre and other types are skipped.
                    if (entity is CachedTrack track)
                    {
                        if (!string.IsNullOrEmpty(track.Src))
                        {
                            await _controller.QueueTrackAsync(track.Src);
                        }
                        else
                        {
                            // This message is replaced by the final status line once the loop
                            // ends.
                            statusLabel.Text = " Cannot queue: Track has no file path";
                        }
                    }
                    else if (entity is CachedAlbum album)
                    {
                        // Queue album by name
                        await _controller.QueueAlbumAsync(album.Name, album.Artist ?? "");
                    }
                    else if (entity is CachedArtist artist)
                    {
                        // Queue artist by name
                        await _controller.QueueArtistAsync(artist.Name);
                    }
                }
                // Reports the selected-row count, for example " Added 5 item(s) to queue".
                statusLabel.Text = $" Added {selectedCount} item(s) to queue";
            }
            catch (Exception ex)
            {
                // The first failing remote call ends the loop, and its message is shown.
                statusLabel.Text = $" Error queuing: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Handles add to playlist button click.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void OnAddToPlaylistClick(object? sender, EventArgs e)
    {
        // Shows an informational dialog and adds nothing to a playlist.
        MessageBox.Show(" Playlist Management Coming Soon!\n\nThis will allow you to:\n• Create new playlists\n• Add tracks to existing playlists\n• Manage playlist order\n• Sync with MusicBee playlists",
            "Add to Playlist",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    /// <summary>
    /// Handles show details button click.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void OnShowDetailsClick(object? sender, EventArgs e)
    {
        // Shows details only for the first selected row.
        var activeListView = GetActiveListView();
        if (activeListView != null && GetSelectedCount(activeListView) > 0)
        {
            var firstSelectedItem = GetFirstSelectedItem(activeListView);
            if (firstSelectedItem != null)
            {
                // Passes the row's Tag entity to the details dialog.
                ShowItemDetails(firstSelectedItem.Tag);
            }
        }
    }
    /// <summary>
    /// Handles setting a rating for selected tracks.
    /// </summary>
    private async void OnSetRatingClick(object? sender, EventArgs e)
    {
        // Check if we have MusicBee connection
        if (_controller == null)
        {
            // Without a controller the user is told to connect, and nothing is sent.
            MessageBox.Show(" MusicBee Connection Required\n\nConnect to MusicBee plugin to set ratings remotely.",
                "No Connection",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // Rating items carry a boxed int from 0 to 5 in Tag. Any other sender or Tag ends the
        // handler.
        if (sender is not ToolStripMenuItem menuItem || menuItem.Tag is not int rating)
            return;

        var activeListView = GetActiveListView();
        // No active list or no selection means nothing to rate.
        if (activeListView == null || GetSelectedCount(activeListView) == 0)
            return;

        try
        {
            // Counts only the tracks actually sent. Rows that are not tracks, and tracks without
            // Src, are skipped silently.
            int successCount = 0;
            foreach (ListViewItem item in GetSelectedItems(activeListView))
            {
                var entity = item.Tag;
                
                // Ratings apply to tracks only; album and artist rows in the selection are
                // ignored.
                if (entity is CachedTrack track)
                {
                    // A track without Src cannot be addressed on the remote side.
                    if (!string.IsNullOrEmpty(track.Src))
                    {
                        // Send rating to plugin using Src path
                        await _controller.SetLibraryTrackRatingAsync(track.Src, rating);
                        
                        // Update local cache and UI
                        track.Rating = rating;
                        // The local entity and its row are updated only after the remote call
                        // returns. If a later call throws, tracks already sent stay updated and
                        // the catch shows the error.
                        UpdateTrackListItem(item, track);
                        successCount++;
                    }
                }
            }
            
            // When no track was sent, the status label is left as it was.
            if (successCount > 0)
            {
                // For example, rating 3 on 2 tracks shows " Set 3 star(s) on 2 track(s)", and
                // rating 0 shows "no rating".
                var ratingText = rating == 0 ? "no rating" : $"{rating} star(s)";
                statusLabel.Text = $" Set {ratingText} on {successCount} track(s)";
            }
        }
        catch (Exception ex)
        {
            statusLabel.Text = $" Error setting rating: {ex.Message}";
        }
    }

    /// <summary>
    /// Handles setting love status for selected tracks.
    /// </summary>
    private async void OnSetLoveClick(object? sender, EventArgs e)
    {
        // Check if we have MusicBee connection
        if (_controller == null)
        {
            // Without a controller the user is told to connect, and nothing is sent.
            MessageBox.Show(" MusicBee Connection Required\n\nConnect to MusicBee plugin to set love status remotely.",
                "No Connection",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // Love items carry "love", "ban" or "normal" as a string Tag.
        if (sender is not ToolStripMenuItem menuItem || menuItem.Tag is not string status)
            return;

        var activeListView = GetActiveListView();
        // No active list or no selection means there is nothing to update.
        if (activeListView == null || GetSelectedCount(activeListView) == 0)
            return;

        try
        {
            int successCount = 0;
            // Same per-track loop as the rating handler, counting only tracks that were sent.
            foreach (ListViewItem item in GetSelectedItems(activeListView))
            {
                var entity = item.Tag;
                
                if (entity is CachedTrack track)
                {
                    // Tracks without Src are skipped. Otherwise the status string is sent
                    // unchanged, then mapped locally: "love" to "L", "ban" to "B", anything else
                    // to an empty string.
                    if (!string.IsNullOrEmpty(track.Src))
                    {
                        // Send love status to plugin using Src path  
                        await _controller.SetLibraryTrackLoveAsync(track.Src, status);
                        
                        // Update local cache and UI
                        track.Loved = status switch
                        {
                            "love" => "L",
                            "ban" => "B",
                            _ => ""
                        };
                        // Refreshes the Rating and Loved cells of this row from the entity.
                        UpdateTrackListItem(item, track);
                        successCount++;
                    }
                }
            }
            
            if (successCount > 0)
            {
                // "normal" and any unknown tag are reported as a cleared status.
                var statusText = status switch
                {
                    "love" => "♥ Loved",
                    "ban" => "⊘ Banned",
                    _ => "cleared love status"
                };
                statusLabel.Text = $" Set {statusText} on {successCount} track(s)";
            }
        }
        catch (Exception ex)
        {
            statusLabel.Text = $" Error setting love status: {ex.Message}";
        }
    }
    /// <summary>
    /// Rows with fewer sub-items, such as album or artist rows, are left unchanged.
    /// </summary>
    private void UpdateTrackListItem(ListViewItem item, CachedTrack track)
    {
        // Update Rating column (index 8)
        if (item.SubItems.Count > TrackColumns.Rating)
        {
            // Track rows have 12 sub-items, so both guards pass. Album rows (4) and artist rows
            // (3) pass neither.
            item.SubItems[TrackColumns.Rating].Text = track.DisplayRating;
        }
        
        // Update Loved column (index 9)
        if (item.SubItems.Count > TrackColumns.Loved)
        {
            item.SubItems[TrackColumns.Loved].Text = track.DisplayLoved;
        }

    }
    /// <summary>
    /// Gets the active list view for the current tab.
    /// </summary>
    /// <returns>The current active ListView or null.</returns>
    private ListView? GetActiveListView()
    {
        // Maps the tab index to a list, so this must follow the page order of the AddRange in
        // CreateTabControl. The playlists tree is never returned, and callers receive null for it.
        return tabControl.SelectedIndex switch
        {
            0 => artistsListView,
            1 => albumsListView,
            2 => tracksListView,
            3 => genresListView,
            4 => null, // Playlists uses tree view
            _ => null
        };
    }

    /// <summary>
    /// Handles view model property changes to update UI bindings.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">Property change event arguments.</param>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ensure we're on the UI thread
        if (InvokeRequired)
        {
            // Invoke is synchronous, so the raising thread waits while the handler runs again on
            // the UI thread, where InvokeRequired is false.
            Invoke(new Action(() => OnViewModelPropertyChanged(sender, e)));
            return;
        }

        // Only these five property names are acted on; other changes are handled by the data
        // bindings or ignored.
        switch (e.PropertyName)
        {
            case nameof(_viewModel.Artists):
                // Fire-and-forget. If two updates of the same list overlap at their awaits, the
                // one whose SetVirtualItems runs last decides the rows.
                _ = UpdateArtistsListView();
                break;

            case nameof(_viewModel.Albums):
                _ = UpdateAlbumsListView();
                break;

            case nameof(_viewModel.Tracks):
                _ = UpdateTracksListView();
                break;

            case nameof(_viewModel.Genres):
                _ = UpdateGenresListView();
                break;

            case nameof(_viewModel.LibraryStats):
                // Stats changes only rewrite the stats label text.
                UpdateLibraryStatsDisplay();
                break;
        }
    }

    /// <summary>
    /// Updates the library stats display in the toolbar.
    /// </summary>
    private void UpdateLibraryStatsDisplay()
    {
        // Looks one level into each Panel child of this view for a Label whose text starts with
        // "Library:". The break stops only the inner loop, and no matching label means no change.
        if (_viewModel.LibraryStats != null)
        {
            var stats = _viewModel.LibraryStats;
            // For example "Library: 1200 tracks, 95 albums, 40 artists".
            var statsText = $"Library: {stats.TrackCount} tracks, {stats.AlbumCount} albums, {stats.ArtistCount} artists";

            // Find and update the stats label in the panels
            foreach (Control panelControl in this.Controls)
            {
                if (panelControl is Panel mainPanel)
                {
                    foreach (Control ctrl in mainPanel.Controls)
                    {
                        if (ctrl is Label label && label.Text.StartsWith("Library:"))
                        {
                            label.Text = statsText;
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Handles search text changes and triggers filtering.
    /// </summary>
    private void OnSearchTextChanged(object? sender, EventArgs e)
    {
        // Sets the view model's SearchQuery, independent of _currentFilter.
        _viewModel.SearchQuery = searchTextBox.Text;
    }

    /// <summary>
    /// Handles clear search button clicks.
    /// </summary>
    private async void OnClearSearchClick(object? sender, EventArgs e)
    {
        // Clears the box first, then asks the view model to clear its search state.
        searchTextBox.Clear();
        await _viewModel.ClearSearchAsync();
    }

    /// <summary>
    /// Handles sync button clicks.
    /// </summary>
    private async void OnSyncClick(object? sender, EventArgs e)
    {
        // Logged before the confirmation dialog.
        Logger.Info("OnSyncClick: SYNC BUTTON ACTUALLY CLICKED!");
        try
        {
            // Blocks for the user's answer. Only Yes starts the sync.
            var result = MessageBox.Show("This will sync the library from MusicBee and may take several minutes. Continue?",
                "Sync Library",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                Logger.Info("OnSyncClick: User clicked YES, starting sync");
                // Run on background thread to keep UI responsive
                await Task.Run(async () =>
                {
                    // Runs the sync on a thread-pool thread, so the view-model events it raises
                    // arrive off the UI thread and are marshalled by OnViewModelPropertyChanged
                    // and the IsSyncing handler. The await resumes on the UI thread, where the
                    // error dialog below is shown.
                    await _viewModel.SyncLibraryAsync();
                });
            }
            else
            {
                // No is logged and nothing else changes.
                Logger.Info("OnSyncClick: User clicked NO, cancelled");
            }
        }
        catch (Exception ex)
        {
            // Failures inside the task surface at the await and are reported in a dialog.
            Logger.Error(ex, "OnSyncClick failed");
            MessageBox.Show($"Sync failed: {ex.Message}", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Handles clear cache button clicks.
    /// </summary>
    private async void OnClearCacheClick(object? sender, EventArgs e)
    {
        // Only Yes clears the cache, through the view model.
        var result = MessageBox.Show("This will clear all cached library data. Continue?",
            "Clear Cache",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        if (result == DialogResult.Yes)
        {
            // The view model empties its cached library data.
            await _viewModel.ClearCacheAsync();
        }
    }

    /// <summary>
    /// Handles tab selection changes.
    /// </summary>
    private void OnTabSelectedIndexChanged(object? sender, EventArgs e)
    {
        // Order: tell the view model, persist the index, load data for the new tab, then clear any
        // filter.
        _viewModel.SelectedTabIndex = tabControl.SelectedIndex;
        
        // Save the selected tab
        try
        {
            // Load, modify and save on each switch. Failures are ignored, so an unsaved tab only
            // affects the next start-up.
            var settings = RemoteViewer.AppSettings.Load();
            settings.LastSelectedLibraryTab = tabControl.SelectedIndex;
            settings.Save();
        }
        catch
        {
            // Ignore settings save errors
        }
        
        // Load cached data for the selected tab
        var currentTab = tabControl.SelectedTab;
        // Passes the tab captured now, so a quick second switch does not change which tab this
        // call loads. Fire-and-forget; errors are logged inside.
        _ = LoadCachedDataForCurrentTab(currentTab);
        
        // Clear any filter when switching tabs
        if (!string.IsNullOrWhiteSpace(_currentFilter))
        {
            // Clearing goes through OnClearFilterClick, which acts only if its panel lookup finds
            // a FilterTextBox. The toolbar search box text is not changed here.
            OnClearFilterClick(sender, e);
        }
    }

    /// <summary>
    /// Handles double-click events on list view items.
    /// </summary>
    private void OnListViewDoubleClick(object? sender, EventArgs e)
    {
        // Double-click shows details; Enter or the menu start playback.
        if (sender is not ListView listView) return;

        // Nothing happens when no row is selected.
        if (GetSelectedCount(listView) > 0)
        {
            var firstSelectedItem = GetFirstSelectedItem(listView);
            if (firstSelectedItem != null)
            {
                ShowItemDetails(firstSelectedItem.Tag);
            }
        }
    }

    /// <summary>
    /// Shows details for the selected item.
    /// </summary>
    private void ShowItemDetails(object? item)
    {
        // A null Tag shows nothing.
        if (item == null) return;

        // Picks the text by entity type. The track rating is shown as a number, for example
        // "Rating: 4/5", and unknown types show "No details available".
        var detailsMessage = item switch
        {
            CachedTrack track => $"Track: {track.DisplayTitle}\nArtist: {track.DisplayArtist}\nAlbum: {track.DisplayAlbum}\nDuration: {track.FormattedDuration}\nRating: {track.Rating}/5\nGenre: {track.DisplayGenre}",
            CachedAlbum album => $"Album: {album.DisplayName}\nArtist: {album.DisplayArtist}\nYear: {album.DisplayYear}\nTracks: {album.TrackCount}",
            CachedArtist artist => $"Artist: {artist.DisplayName}\nAlbums: {artist.AlbumCount}\nTracks: {artist.TrackCount}",
            CachedGenre genre => $"Genre: {genre.DisplayName}\nArtists: {genre.ArtistCount}",
            CachedPlaylist playlist => $"Playlist: {playlist.DisplayName}\nTracks: {playlist.TrackCount}\nDuration: {playlist.FormattedDuration}",
            _ => "No details available"
        };

        // A modal dialog that blocks the UI until it is closed.
        MessageBox.Show(detailsMessage, "Item Details", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Handles filter delay timer tick - applies the filter after delay.
    /// </summary>
    private void OnFilterDelayTimerTick(object? sender, EventArgs e)
    {
        // Uses _currentFilter as set at the last keystroke, without re-reading the box.
        filterDelayTimer.Stop();
        ApplyCurrentFilter();
    }

    /// <summary>
    /// Handles filter text changes with debounced filtering.
    /// </summary>
    private void OnFilterTextChanged(object? sender, EventArgs e)
    {
        // Only TextBox senders are handled.
        if (sender is not TextBox textBox) return;

        // Stored at once, so any filter run before the timers fire, such as a tab switch, already
        // sees the new text.
        _currentFilter = textBox.Text;
        
        // Trigger search after delay
        searchDelayTimer.Stop();
        // Stop followed by Start restarts the countdown. Typing "abc" with 200 ms gaps applies the
        // filter 300 ms and 500 ms after the 'c'.
        searchDelayTimer.Start();
        
        // Enable/disable clear button based on text content
        clearSearchButton.Enabled = !string.IsNullOrWhiteSpace(_currentFilter);

        // Restart the timer for local filtering
        filterDelayTimer.Stop();
        // Restarts the 300 ms local-filter countdown as well.
        filterDelayTimer.Start();
    }

    /// <summary>
    /// Handles filter key events for immediate search.
    /// </summary>
    private void OnFilterKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter applies at once and Escape clears. Only the 300 ms timer is stopped here.
        if (sender is not TextBox textBox) return;

        switch (e.KeyCode)
        {
            case Keys.Enter:
                // Apply filter immediately on Enter
                filterDelayTimer.Stop();
                ApplyCurrentFilter();
                e.Handled = true;
                // Handled keeps the key from reaching the box's default behaviour.
                break;

            case Keys.Escape:
                // Clear filter on Escape
                textBox.Clear();
                _currentFilter = string.Empty;
                ApplyCurrentFilter();
                e.Handled = true;
                // Escape clears and applies the empty filter.
                break;
        }
    }

    /// <summary>
    /// Handles clear filter button click.
    /// </summary>
    private void OnClearFilterClick(object? sender, EventArgs e)
    {
        // Find the controls panel and filter textbox
        var controlPanel = this.Controls.OfType<Panel>().FirstOrDefault();
        // Same lookup as UpdateBulkOperationUI: the first Panel child, its first Panel child, then
        // that panel's Tag.
        var detailsPanel = controlPanel?.Controls.OfType<Panel>().FirstOrDefault();
        var controlsPanel = detailsPanel?.Tag;

        if (controlsPanel != null)
        {
            // Use reflection to access the FilterTextBox
            var controlsType = controlsPanel.GetType();
            // Found by exact property name. If it is absent or not a TextBox, _currentFilter is
            // left unchanged.
            var filterTextBox = controlsType.GetProperty("FilterTextBox")?.GetValue(controlsPanel) as TextBox;

            if (filterTextBox != null)
            {
                filterTextBox.Clear();
                _currentFilter = string.Empty;
                // Applies the now-empty filter to the active list.
                ApplyCurrentFilter();
            }
        }
    }

    /// <summary>
    /// Applies the current filter to the active list view.
    /// </summary>
    private void ApplyCurrentFilter()
    {
        // Chooses the filter path by list type: a database query for VirtualListView, a refusal
        // message for other virtual lists, and row dimming for plain lists.
        var activeListView = GetActiveListView();
        if (activeListView == null) return;

        // For virtual list views, use database-based filtering
        if (activeListView is VirtualListView virtualListView)
        {
            // Starts the async database filter without awaiting it, so this method returns before
            // the rows change.
            ApplyFilterToVirtualListView(virtualListView);
            return;
        }

        // Other list views in virtual mode cannot be filtered
        if (activeListView.VirtualMode)
        {
            // Virtual mode doesn't support traditional filtering
            statusLabel.Text = " Filtering not supported in virtual mode";
            // Other virtual lists get a status message and no filtering.
            return;
        }

        // Paired with EndUpdate in the finally block, so a failing row still ends the batch.
        activeListView.BeginUpdate();

        try
        {
            // A blank filter restores the normal colors on every row and reports the total.
            if (string.IsNullOrWhiteSpace(_currentFilter))
            {
                // Show all items
                foreach (ListViewItem item in activeListView.Items)
                {
                    item.BackColor = Color.Transparent;
                    item.ForeColor = SystemColors.ControlText;
                }
                statusLabel.Text = $" Showing all {activeListView.Items.Count} items";
            }
            else
            {
                // Matching is case-insensitive through invariant lowercasing of both sides.
                var filterLower = _currentFilter.ToLowerInvariant();
                int visibleCount = 0;
                int hiddenCount = 0;

                // Rows are dimmed, not removed. For genres "Rock" and "Jazz" with filter "ro", one
                // row is visible and one hidden.
                foreach (ListViewItem item in activeListView.Items)
                {
                    bool isVisible = false;

                    // Check main text
                    if (item.Text.ToLowerInvariant().Contains(filterLower))
                    {
                        isVisible = true;
                    }
                    else
                    {
                        // Check sub-items
                        foreach (ListViewItem.ListViewSubItem subItem in item.SubItems)
                        {
                            // SubItems includes the item's own text at index 0, so that is checked
                            // again here, along with every column.
                            if (subItem.Text.ToLowerInvariant().Contains(filterLower))
                            {
                                isVisible = true;
                                break;
                            }
                        }
                    }

                    if (isVisible)
                    {
                        item.BackColor = Color.Transparent;
                        item.ForeColor = SystemColors.ControlText;
                        visibleCount++;
                    }
                    else
                    {
                        // Dim non-matching items
                        item.BackColor = Color.FromArgb(240, 240, 240);
                        // Non-matching rows are grey on a light grey background.
                        item.ForeColor = Color.Gray;
                        hiddenCount++;
                    }
                }

                // Counts of matching and dimmed rows.
                statusLabel.Text = $" Filter: {visibleCount} visible, {hiddenCount} hidden";
            }
        }
        finally
        {
            // Ends the batch update whatever happened in the loop.
            activeListView.EndUpdate();
        }
    }

    /// <summary>
    /// Formats duration in milliseconds to readable string.
    /// </summary>
    /// <param name="milliseconds">Duration in milliseconds.</param>
    /// <returns>Formatted duration string.</returns>
    private string FormatDuration(long milliseconds)
    {
        // Zero or negative durations show "--:--".
        if (milliseconds <= 0) return "--:--";

        var totalSeconds = milliseconds / 1000;
        var minutes = totalSeconds / 60;
        var seconds = totalSeconds % 60;

        // Integer division truncates and minutes are not split into hours. 245000 ms gives "4:05",
        // 59999 ms gives "0:59", and 3725000 ms gives "62:05".
        return $"{minutes}:{seconds:D2}";
    }

    /// <summary>
    /// Formats rating value to star display.
    /// </summary>
    /// <param name="rating">Rating value (0-5).</param>
    /// <returns>Star rating string.</returns>
    private string FormatRating(int rating)
    {
        // 0 or less gives an empty string, and 3 gives "★★★☆☆". Above 5 the empty-star count is
        // negative and the string constructor throws, which the caller's catch reports as " Filter
        // error".
        if (rating <= 0) return "";
        return new string('★', rating) + new string('☆', 5 - rating);
    }

    /// <summary>
    /// Applies filter to virtual list views using a database search.
    /// </summary>
    /// <param name="virtualListView">The virtual list view to filter.</param>
    private async void ApplyFilterToVirtualListView(VirtualListView virtualListView)
    {
        // Async void and started without await. The tab is read when the method begins, and the
        // results go into the list passed in.
        try
        {
            // Read once, so the query and the target rows follow the tab selected when filtering
            // began.
            var activeTab = tabControl.SelectedTab;

            // If no filter, reload without search query
            if (string.IsNullOrWhiteSpace(_currentFilter))
            {
                // A blank filter rebuilds the current tab's list from the view model instead of
                // querying.
                if (activeTab == tracksTabPage) await UpdateTracksListView();
                else if (activeTab == albumsTabPage) await UpdateAlbumsListView();
                else if (activeTab == artistsTabPage) await UpdateArtistsListView();
                // Set after the rebuild finishes.
                statusLabel.Text = " Showing all items";
                return;
            }

            // EF Core translates ToLower and Contains into SQL, so the matching runs in the
            // database against this lowercased text.
            var filterLower = _currentFilter.ToLowerInvariant();
            var filteredItems = new List<ListViewItem>();
            
            // DbContext from a fresh scope, disposed when the method returns.
            using var scope = _viewModel.ServiceProvider.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<callevo.Data.MusicBeeContext>();
            
            if (activeTab == tracksTabPage)
            {
                // A match in title, artist, album, album artist or genre is enough. Results come
                // ordered by artist, album and track number, whatever the sort selector shows, and
                // every match is loaded.
                var trackResults = await dbContext.CachedTracks
                    .Where(t => t.Title.ToLower().Contains(filterLower) ||
                               t.Artist.ToLower().Contains(filterLower) ||
                               t.Album.ToLower().Contains(filterLower) ||
                               t.AlbumArtist.ToLower().Contains(filterLower) ||
                               t.Genre.ToLower().Contains(filterLower))
                    .OrderBy(t => t.Artist)
                    .ThenBy(t => t.Album)
                    .ThenBy(t => t.TrackNo)
                    .ToListAsync();
                
                foreach (var track in trackResults)
                {
                    // Built from raw entity fields in the same 12-column order as
                    // UpdateTracksListView, so the TrackColumns indices still apply.
                    var item = new ListViewItem(track.TrackNo.ToString());
                    item.SubItems.Add(track.Title ?? "");
                    item.SubItems.Add(track.AlbumArtist ?? "");
                    item.SubItems.Add(track.Album ?? "");
                    item.SubItems.Add(track.Artist ?? "");
                    item.SubItems.Add(FormatDuration(track.Duration));
                    item.SubItems.Add(track.Genre ?? "");
                    item.SubItems.Add(track.Year ?? "");
                    // Goes through FormatDuration and FormatRating above, so a zero duration shows
                    // "--:--" and rating 0 shows an empty cell.
                    item.SubItems.Add(FormatRating(track.Rating));
                    item.SubItems.Add(track.DisplayLoved);
                    item.SubItems.Add(track.Bitrate.ToString());
                    item.SubItems.Add(track.Format ?? "");
                    item.Tag = track;
                    filteredItems.Add(item);
                }
            }
            else if (activeTab == albumsTabPage)
            {
                // Albums match on their name or their artist.
                var albumResults = await dbContext.CachedAlbums
                    .Where(a => a.Name.ToLower().Contains(filterLower) ||
                               a.Artist.ToLower().Contains(filterLower))
                    .OrderBy(a => a.Artist)
                    .ThenBy(a => a.Name)
                    .ToListAsync();
                
                foreach (var album in albumResults)
                {
                    // Four columns: name, artist, year and the stored TrackCount.
                    var item = new ListViewItem(album.Name ?? "");
                    item.SubItems.Add(album.Artist ?? "");
                    item.SubItems.Add(album.Year ?? "");
                    item.SubItems.Add(album.TrackCount.ToString());
                    item.Tag = album;
                    filteredItems.Add(item);
                }
            }
            else if (activeTab == artistsTabPage)
            {
                // Artists match on name only.
                var matchingArtists = await dbContext.CachedArtists
                    .Where(a => a.Name.ToLower().Contains(filterLower))
                    .OrderBy(a => a.Name)
                    .ToListAsync();

                // Contains on this local list becomes an IN condition in the album query.
                var artistNames = matchingArtists.Select(a => a.Name).ToList();
                
                // Get album counts for the matching artists
                var albumCounts = await dbContext.CachedAlbums
                    .Where(a => a.Artist != null && artistNames.Contains(a.Artist))
                    .GroupBy(a => a.Artist)
                    .Select(g => new { ArtistName = g.Key, Count = g.Count() })
                    .ToDictionaryAsync(x => x.ArtistName, x => x.Count);
                
                foreach (var artist in matchingArtists)
                {
                    // Album counts come from CachedAlbums grouped by the exact Artist value.
                    // GroupBy keys are unique, so ToDictionaryAsync sees no duplicates, and a null
                    // name is looked up as an empty string.
                    albumCounts.TryGetValue(artist.Name ?? "", out int albumCount);
                    
                    var item = new ListViewItem(artist.Name ?? "");
                    item.SubItems.Add(albumCount.ToString());
                    // Uses the artist's stored TrackCount rather than a count over tracks.
                    item.SubItems.Add(artist.TrackCount.ToString());
                    item.Tag = artist;
                    filteredItems.Add(item);
                }
            }
            
            // Set filtered results in virtual list
            virtualListView.SetVirtualItems(filteredItems);
            
            // For example " Filter: 42 items matching 'rock'".
            statusLabel.Text = $" Filter: {filteredItems.Count} items matching '{_currentFilter}'";
            
            // Update search box result count if available
            if (filterSearchBox != null)
            {
                // Updated only when the search component exists.
                filterSearchBox.ResultCount = filteredItems.Count;
            }
        }
        catch (Exception ex)
        {
            // Any query or row-building error is logged and reported briefly in the status label.
            Logger.Error(ex, "Failed to apply filter to virtual list view");
            statusLabel.Text = " Filter error";
        }
    }

    #region Playlist Tree Handlers

    /// <summary>
    /// Plays the playlist on double-click.
    /// </summary>
    private void OnPlaylistTreeNodeDoubleClick(object? sender, TreeNodeMouseClickEventArgs e)
    {
        // Starts the playlist by name. Nothing happens without a controller, and the returned task
        // is discarded.
        if (e.Node?.Tag is CachedPlaylist playlist)
        {
            _ = _controller?.PlayPlaylistAsync(playlist.Name);
        }
    }

    /// <summary>
    /// Shows information about the selected playlist.
    /// </summary>
    private void OnPlaylistTreeAfterSelect(object? sender, TreeViewEventArgs e)
    {
        // Only playlist nodes update the status; folders and the placeholder carry no
        // CachedPlaylist tag.
        if (e.Node?.Tag is CachedPlaylist playlist)
        {
            statusLabel.Text = $"Selected: {playlist.DisplayName} - {playlist.TrackCountText}, {playlist.FormattedDuration}";
        }
    }

    /// <summary>
    /// Saves the tree state when a node is expanded or collapsed.
    /// </summary>
    private void OnPlaylistTreeAfterExpandCollapse(object? sender, TreeViewEventArgs e)
    {
        // Every expand or collapse writes the whole expansion state to settings.
        SaveTreeViewState();
    }

    #endregion

    /// <summary>
    /// Processes incoming library data from MusicBee plugin.
    /// </summary>
    public void ProcessLibraryResponse(string context, object data)
    {
        // BeginInvoke queues the call on the UI thread and returns at once, so the caller does not
        // wait for processing.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => ProcessLibraryResponse(context, data)));
            return;
        }

        try
        {
            // Only JObject payloads are handled; any other type is ignored without a status
            // change.
            if (data is Newtonsoft.Json.Linq.JObject jObject)
            {
                // Missing fields default to offset 0, limit 100 and total 0. A value that cannot
                // convert to int throws, and the catch below reports it.
                var offset = jObject["offset"]?.ToObject<int>() ?? 0;
                var limit = jObject["limit"]?.ToObject<int>() ?? 100;
                var total = jObject["total"]?.ToObject<int>() ?? 0;
                // A "data" field that is not an array gives null. Nothing is forwarded, and the
                // status still reports 0 items.
                var dataList = jObject["data"] as Newtonsoft.Json.Linq.JArray;

                // Forward received data to the ViewModel for UI update
                if (dataList != null)
                {
                    var items = new List<object>();
                    foreach (var item in dataList)
                    {
                        // Elements are kept as JToken objects for the view model to interpret.
                        items.Add(item);
                    }
                    
                    // Create the eventArgs for the ViewModel
                    var eventArgs = new callevo.Protocol.LibraryDataEventArgs
                    {
                        DataType = context.Replace("browse", ""), // Convert browseartists to artists
                        Data = items,
                        Offset = offset,
                        Limit = limit,
                        Total = total
                    };
                    
                    // Process data in ViewModel to update UI
                    _ = Task.Run(async () =>
                    {
                        // The view model processes the data on a thread-pool thread. Its property
                        // changes are marshalled back by OnViewModelPropertyChanged.
                        try
                        {
                            await _viewModel.ProcessLibraryDataAsync(eventArgs);
                            // Logged only after the view model has finished processing.
                            Logger.Info($"ProcessLibraryResponse: Forwarded {context} data to ViewModel - {items.Count} items (offset: {offset}, total: {total})");
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "ProcessLibraryResponse: Failed to forward data to ViewModel");
                        }
                    });
                }

                // Update UI based on context
                switch (context)
                {
                    // Only these four contexts update the status label; any other context leaves
                    // it unchanged.
                    case "browsegenres":
                        statusLabel.Text = $" Genres data received: {dataList?.Count ?? 0} items (Total: {total})";
                        break;
                    case "browseartists":
                        statusLabel.Text = $" Artists data received: {dataList?.Count ?? 0} items (Total: {total})";
                        break;
                    case "browsealbums":
                        statusLabel.Text = $" Albums data received: {dataList?.Count ?? 0} items (Total: {total})";
                        break;
                    case "browsetracks":
                        statusLabel.Text = $" Tracks data received: {dataList?.Count ?? 0} items (Total: {total})";
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            // Logs the error together with the payload type.
            Logger.Error(ex, $"ProcessLibraryResponse error for context: {context}");
            Logger.Error($"Data type: {data?.GetType()?.Name ?? "null"}");
            
            if (data != null)
            {
                // Log a truncated version of the data for debugging
                var dataString = Newtonsoft.Json.JsonConvert.SerializeObject(data);
                // Keeps at most the first 500 characters of the serialized payload. The ellipsis
                // is appended even when nothing was cut.
                Logger.Error($"Data content: {dataString.Substring(0, Math.Min(500, dataString.Length))}...");
            }
            
            // Update status to show processing error
            if (statusLabel != null)
            {
                // The null check allows this path to run before the status strip exists.
                statusLabel.Text = $" Error processing {context}: Check logs for details";
            }
        }
    }

    /// <summary>
    /// Applies the specified theme colors to the LibraryView.
    /// </summary>
    /// <param name="colors">Theme colors to apply.</param>
    public void ApplyTheme(ThemeColors colors)
    {
        // Apply to main user control
        this.BackColor = colors.Background;
        // Explicit-colors overload: recolors this control, then walks a fixed layout instead of
        // recursing.
        this.ForeColor = colors.TextPrimary;

        // Apply to all controls within
        if (this.Controls.Count > 0)
        {
            // Controls[0] is the first control added to this view. The branches below run only
            // when it is a Panel.
            var mainPanel = this.Controls[0] as Panel;
            if (mainPanel != null)
            {
                mainPanel.BackColor = colors.Background;

                // Apply to toolbar panel and controls
                foreach (Control control in mainPanel.Controls)
                {
                    // Inside that panel, a Panel docked to the top is treated as the toolbar.
                    if (control is Panel toolbarPanel && control.Dock == DockStyle.Top)
                    {
                        toolbarPanel.BackColor = colors.Surface;

                        foreach (Control toolbarControl in toolbarPanel.Controls)
                        {
                            if (toolbarControl is Button btn)
                            {
                                // Special styling for different button types
                                if (btn == syncButton || btn == clearCacheButton)
                                {
                                    // The sync and clear-cache buttons take the primary color with
                                    // white text; other buttons get the lighter surface color.
                                    btn.BackColor = colors.Primary;
                                    btn.ForeColor = Color.White;
                                    btn.FlatAppearance.BorderColor = colors.Primary;
                                }
                                else
                                {
                                    btn.BackColor = colors.SurfaceLight;
                                    btn.ForeColor = colors.TextPrimary;
                                    btn.FlatAppearance.BorderColor = colors.BorderColor;
                                }
                            }
                            else if (toolbarControl is TextBox txt)
                            {
                                txt.BackColor = colors.SurfaceLight;
                                txt.ForeColor = colors.TextPrimary;
                            }
                            else if (toolbarControl is ComboBox cmb)
                            {
                                cmb.BackColor = colors.SurfaceLight;
                                cmb.ForeColor = colors.TextPrimary;
                            }
                            else if (toolbarControl is Label lbl)
                            {
                                // Labels get a transparent background so they show the toolbar's
                                // surface color.
                                lbl.BackColor = Color.Transparent;
                                lbl.ForeColor = colors.TextPrimary;
                            }
                        }
                    }
                    else if (control is TabControl tabControl)
                    {
                        // The pattern variable shadows the tabControl field but refers to the
                        // control found in the panel.
                        tabControl.BackColor = colors.Background;
                        tabControl.ForeColor = colors.TextPrimary;

                        // Apply to each tab page
                        foreach (TabPage tabPage in tabControl.TabPages)
                        {
                            // Tab pages use Surface instead of Background.
                            tabPage.BackColor = colors.Surface;
                            tabPage.ForeColor = colors.TextPrimary;

                            // Apply to each list view within tab
                            foreach (Control tabControlChild in tabPage.Controls)
                            {
                                // VirtualListView rows also match here, since it is a ListView.
                                if (tabControlChild is ListView listView)
                                {
                                    listView.BackColor = colors.Surface;
                                    listView.ForeColor = colors.TextPrimary;
                                    
                                    // Disable owner draw for standard ListView to use normal theming
                                    if (listView.View == View.Details)
                                    {
                                        // Details lists are switched to system drawing so the
                                        // colors set above take effect.
                                        listView.OwnerDraw = false;
                                    }
                                }
                                else if (tabControlChild is TreeView treeView)
                                {
                                    treeView.BackColor = colors.Surface;
                                    treeView.ForeColor = colors.TextPrimary;
                                    // Tree connector lines use the secondary text color.
                                    treeView.LineColor = colors.TextSecondary;
                                }
                            }
                        }
                    }
                    else if (control is StatusStrip statusStrip)
                    {
                        statusStrip.BackColor = colors.SurfaceLight;
                        statusStrip.ForeColor = colors.TextPrimary;

                        // Status labels are ToolStripItems, so their colors are set separately
                        // from the strip.
                        foreach (ToolStripItem item in statusStrip.Items)
                        {
                            if (item is ToolStripStatusLabel statusLabel)
                            {
                                statusLabel.ForeColor = colors.TextPrimary;
                            }
                        }
                    }
                }
            }
        }

        // Without arguments Invalidate repaints only this control; the children repaint from their
        // own color changes.
        this.Invalidate(); // Force redraw
    }

    /// <summary>
    /// Disposes resources used by the view.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        // Runs only for explicit disposal. The finalizer path skips the managed cleanup.
        if (disposing)
        {
            if (_viewModel != null)
            {
                // Detaches the handler added in the constructor, so later view-model changes do
                // not call into a disposed control.
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }
        }

        // Disposes the child controls and releases the handle.
        base.Dispose(disposing);
    }

    #region Navigation Helpers

    /// <summary>
    /// Handles breadcrumb navigation item click.
    /// </summary>
    private void OnBreadcrumbItemClicked(object? sender, BreadcrumbItem item)
    {
        // Navigate to the selected breadcrumb level
        if (item.Tag is CachedArtist artist)
        {
            // A CachedArtist tag shows that artist's albums and adds breadcrumb levels.
            ShowAlbumsForArtist(artist.Name);
        }
        else if (item.Tag is CachedAlbum album)
        {
            // A CachedAlbum tag shows its tracks; any other tag type does nothing.
            ShowTracksForAlbum(album.Name, album.Artist ?? "");
        }
    }

    /// <summary>
    /// Handles home navigation click.
    /// </summary>
    private async void OnNavigateHome(object? sender, EventArgs e)
    {
        // Clears the breadcrumbs before reloading, so the trail matches the reloaded root view.
        breadcrumbNavigator?.Clear();
        await LoadInitialDataAsync();
    }

    /// <summary>
    /// Handles back navigation.
    /// </summary>
    private void OnNavigateBack(object? sender, EventArgs e)
    {
    }

    /// <summary>
    /// Handles forward navigation.
    /// </summary>
    private void OnNavigateForward(object? sender, EventArgs e)
    {
    }

    #endregion

    #region Advanced Search Handlers

    /// <summary>
    /// Handles advanced search text changes.
    /// </summary>
    private async void OnAdvancedSearchTextChanged(object? sender, string searchText)
    {
        // Blank text reloads all data and resets the result count. Otherwise the current tab's
        // list is filtered.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            // Clear filter - reload all data
            await LoadInitialDataAsync();
            // Assumes the search component exists, since this handler is raised by it.
            filterSearchBox!.ResultCount = 0;
        }
        else
        {
            // Apply filter based on current tab
            var currentTab = tabControl.SelectedTab;
            // The filter applied is whatever _currentFilter holds. searchText only decides whether
            // to reload or to filter.
            if (currentTab == tracksTabPage && tracksListView != null)
            {
                ApplyFilterToVirtualListView(tracksListView);
            }
            else if (currentTab == albumsTabPage && albumsListView != null)
            {
                ApplyFilterToVirtualListView(albumsListView);
            }
            else if (currentTab == artistsTabPage && artistsListView != null)
            {
                ApplyFilterToVirtualListView(artistsListView);
            }
        }
    }

    /// <summary>
    /// Handles advanced search clear.
    /// </summary>
    private async void OnAdvancedSearchCleared(object? sender, EventArgs e)
    {
        // Reloads everything through the same path as the initial load.
        await LoadInitialDataAsync();
    }

    #endregion

    #region View Mode Handlers

    /// <summary>
    /// Handles view mode changes.
    /// </summary>
    private void OnViewModeChanged(object? sender, ViewMode mode)
    {
        // The genres list can be switched too, but the playlists tab has no list and is ignored.
        var activeListView = GetActiveListView();
        if (activeListView == null) return;

        // The mode change runs inside one batch update, ended in the finally block.
        activeListView.BeginUpdate();

        try
        {
            // Each mode sets the ListView View, colors and image lists. Virtual lists have
            // restrictions, handled in each method.
            switch (mode)
            {
                case ViewMode.List:
                    ApplyListView(activeListView);
                    break;
                case ViewMode.Grid:
                    ApplyGridView(activeListView);
                    break;
                case ViewMode.Card:
                    ApplyCardView(activeListView);
                    break;
                case ViewMode.Compact:
                    ApplyCompactView(activeListView);
                    break;
            }

            // Reports the mode name, for example " Switched to Grid view".
            statusLabel.Text = $" Switched to {mode} view";
        }
        finally
        {
            // Ends the batch even if a mode method throws, for example when ThemeManager is not
            // registered.
            activeListView.EndUpdate();
        }
    }

    /// <summary>
    /// Applies list view mode.
    /// </summary>
    private void ApplyListView(ListView listView)
    {
        // Resolves the concrete ThemeManager with GetRequiredService, which throws if it is not
        // registered. ApplyTheme resolves IThemeManager optionally instead.
        listView.View = View.Details;
        listView.GridLines = false;
        listView.FullRowSelect = true;

        // Apply theme colors
        var themeManager = _viewModel.ServiceProvider.GetRequiredService<ThemeManager>();
        // Colors from the current theme.
        var colors = themeManager.CurrentColors;
        
        listView.BackColor = colors.Surface;
        listView.ForeColor = colors.TextPrimary;

        foreach (ColumnHeader column in listView.Columns)
        {
            // The first column gets 250 pixels and all others 100. In the track layout, the first
            // column is "#".
            if (column.Index == 0)
            {
                column.Width = 250;
            }
            else
            {
                column.Width = 100;
            }
        }
    }

    /// <summary>
    /// Applies grid view mode.
    /// </summary>
    private void ApplyGridView(ListView listView)
    {
        // LargeIcon view without row selection.
        listView.View = View.LargeIcon;
        listView.GridLines = false;
        listView.FullRowSelect = false;

        // Apply theme colors
        var themeManager = _viewModel.ServiceProvider.GetRequiredService<ThemeManager>();
        var colors = themeManager.CurrentColors;
        
        listView.BackColor = colors.Surface;
        listView.ForeColor = colors.TextPrimary;

        // Configure large icons
        if (listView.LargeImageList == null)
        {
            // The image list is created only when the list has none, so later calls reuse the
            // first placeholder even after a theme change.
            var imageList = new ImageList
            {
                ImageSize = new Size(128, 128),
                ColorDepth = ColorDepth.Depth32Bit
            };
            
            // Add placeholder images
            var bitmap = new Bitmap(128, 128);
            // Draws a single 128 x 128 placeholder tile in the surface color.
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(colors.SurfaceLight);
                
                // Add theme emoji as placeholder
                using (var font = new Font("Segoe UI", 48))
                {
                    // The emoji comes from the theme manager for the current theme.
                    var theme = themeManager.CurrentTheme;
                    var emoji = themeManager.GetThemeEmoji(theme);
                    var textSize = g.MeasureString(emoji, font);
                    using (var brush = new SolidBrush(colors.Accent))
                    {
                        // Centers the glyph: a 64-pixel-wide glyph starts at x = (128 - 64) / 2 =
                        // 32.
                        g.DrawString(emoji, font, brush, 
                            (128 - textSize.Width) / 2, (128 - textSize.Height) / 2);
                        imageList.Images.Add(bitmap);
                        listView.LargeImageList = imageList;
                    }
                }
            }
        }

        // Update items to use images
        if (!listView.VirtualMode)
        {
            // Only plain lists have Items to update; virtual rows are not touched here.
            foreach (ListViewItem item in listView.Items)
            {
                item.ImageIndex = 0; // Use placeholder
            }
        }
    }

    /// <summary>
    /// Applies card view mode.
    /// </summary>
    private void ApplyCardView(ListView listView)
    {
        // VirtualMode requires View.Details, so force that setting
        if (listView.VirtualMode)
        {
            // WinForms throws InvalidOperationException for Tile view in virtual mode, so virtual
            // lists stay in Details with the headers hidden.
            listView.View = View.Details;
            listView.HeaderStyle = ColumnHeaderStyle.None;
        }
        else
        {
            // Plain lists switch to Tile view.
            listView.View = View.Tile;
        }
        
        listView.GridLines = false;
        listView.FullRowSelect = false;

        // Apply theme colors
        var themeManager = _viewModel.ServiceProvider.GetRequiredService<ThemeManager>();
        var colors = themeManager.CurrentColors;
        
        listView.BackColor = colors.Surface;
        listView.ForeColor = colors.TextPrimary;

        // Tile size only applies to Tile view, not Details view
        if (!listView.VirtualMode)
        {
            // Set only for plain lists, where Tile view is in use.
            listView.TileSize = new Size(300, 80);
        }

        // Configure small icons for cards
        if (listView.SmallImageList == null)
        {
            // 64 x 64 placeholder, created once per list, as in grid mode.
            var imageList = new ImageList
            {
                ImageSize = new Size(64, 64),
                ColorDepth = ColorDepth.Depth32Bit
            };
            
            // Add placeholder images
            var bitmap = new Bitmap(64, 64);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(colors.SurfaceLight);
                
                // Add theme emoji as placeholder
                using (var font = new Font("Segoe UI", 24))
                {
                    var theme = themeManager.CurrentTheme;
                    var emoji = themeManager.GetThemeEmoji(theme);
                    var textSize = g.MeasureString(emoji, font);
                    // The glyph is drawn in the theme's primary color, centered as in the grid
                    // placeholder.
                    using (var brush = new SolidBrush(colors.Primary))
                    {
                        g.DrawString(emoji, font, brush, 
                            (64 - textSize.Width) / 2, (64 - textSize.Height) / 2);
                        imageList.Images.Add(bitmap);
                        listView.SmallImageList = imageList;
                    }
                }
            }
        }

        // Update items to use images
        if (!listView.VirtualMode)
        {
            // Only plain lists have Items to update; virtual rows are not touched here.
            foreach (ListViewItem item in listView.Items)
            {
                item.ImageIndex = 0; // Use placeholder
            }
        }
    }

    /// <summary>
    /// Applies compact view mode.
    /// </summary>
    private void ApplyCompactView(ListView listView)
    {
        // List view shows only the first column, in an 8 pt font.
        listView.View = View.List;
        listView.GridLines = false;
        listView.FullRowSelect = true;

        // Apply theme colors
        var themeManager = _viewModel.ServiceProvider.GetRequiredService<ThemeManager>();
        var colors = themeManager.CurrentColors;
        
        listView.BackColor = colors.Surface;
        listView.ForeColor = colors.TextPrimary;
        // The font is replaced here, and the other modes do not set it back.
        listView.Font = new Font("Segoe UI", 8f);

        // Configure small icons for compact view
        if (listView.SmallImageList == null)
        {
            // 16 x 16 placeholder with a note symbol on a transparent background, created only if
            // no small image list exists.
            var imageList = new ImageList
            {
                ImageSize = new Size(16, 16),
                ColorDepth = ColorDepth.Depth32Bit
            };
            
            // Add minimal placeholder images
            var bitmap = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.Transparent);
                
                // Add a small note symbol as placeholder
                using (var font = new Font("Segoe UI", 8))
                {
                    using (var brush = new SolidBrush(colors.TextSecondary))
                    {
                        // Drawn at the top-left corner instead of centered.
                        g.DrawString("♫", font, brush, 0, 0);
                        imageList.Images.Add(bitmap);
                        listView.SmallImageList = imageList;
                    }
                }
            }
        }

        // Update items to use images
        if (!listView.VirtualMode)
        {
            foreach (ListViewItem item in listView.Items)
            {
                // Each plain-list row points to the single note image.
                item.ImageIndex = 0; // Use minimal placeholder
            }
        }
    }

    #endregion

    #region Quick Filters Handlers

    /// <summary>
    /// Handles quick filters changes.
    /// </summary>
    private void OnQuickFiltersChanged(object? sender, EventArgs e)
    {
        // Recomputes with the bar's current values.
        ApplyQuickFilters();
    }

    /// <summary>
    /// Handles reset filters.
    /// </summary>
    private async void OnQuickFiltersReset(object? sender, EventArgs e)
    {
        // A reset reloads all data.
        await LoadInitialDataAsync();
    }

    /// <summary>
    /// Applies quick filters to current view.
    /// </summary>
    private void ApplyQuickFilters()
    {
        // Reads the bar's limits. A year that does not parse, such as an empty string, passes the
        // year test. With MinYear 2000, "1999" is dropped and "2001" kept.
        var minYear = quickFiltersBar!.MinYear;
        var minRating = quickFiltersBar.MinRating;
        var minBitrate = quickFiltersBar.MinBitrate;
        var selectedGenres = quickFiltersBar.SelectedGenres;
        var favoritesOnly = quickFiltersBar.FavoritesOnly;

        // Apply filters to Tracks view (most metadata)
        var filteredTracks = _viewModel.Tracks.Where(t =>
        {
            // Year filter
            if (int.TryParse(t.Year, out var year) && year < minYear)
                return false;

            // Rating filter
            if (t.Rating < minRating)
                return false;

            // Bitrate filter
            if (t.Bitrate < minBitrate)
                return false;

            // Genre filter
            if (selectedGenres.Any() && !selectedGenres.Contains(t.Genre ?? ""))
                return false;

            // Favorites filter (only rated 4-5 stars)
            if (favoritesOnly && t.Rating < 4)
                return false;

            // A track passes when its rating and bitrate are at least the minimums, its genre is
            // in the set (or the set is empty), and, with favorites on, its rating is 4 or more.
            // The tracks view is then rebuilt by UpdateTracksListView from _viewModel.Tracks.
            return true;
        }).ToList();

        // Refresh the tracks view
        _ = UpdateTracksListView();
    }

    #endregion

    #region Navigation Helpers

    /// <summary>
    /// Shows albums for a specific artist.
    /// </summary>
    private async void ShowAlbumsForArtist(string artistName)
    {
        // Pushes an "Artists" level with a null tag and then the artist level, builds a list of
        // the artist's albums, and rebuilds the albums list from _viewModel.Albums.
        breadcrumbNavigator!.AddLevel("Artists", null);
        breadcrumbNavigator.AddLevel(artistName, new { Type = "Artist", Name = artistName });

        // Filter albums by artist
        var artistAlbums = _viewModel.Albums.Where(a => 
            a.Artist?.Equals(artistName, StringComparison.OrdinalIgnoreCase) == true).ToList();
        
        // Refresh the albums view
        await UpdateAlbumsListView();
    }

    /// <summary>
    /// Shows tracks for a specific album.
    /// </summary>
    private async void ShowTracksForAlbum(string albumName, string artistName)
    {
        // Pushes the album level, builds a list of tracks whose album and artist match
        // case-insensitively, and rebuilds the tracks list from _viewModel.Tracks.
        breadcrumbNavigator!.AddLevel(albumName, new { Type = "Album", Name = albumName, Artist = artistName });

        // Filter tracks by album
        var albumTracks = _viewModel.Tracks.Where(t =>
            t.Album?.Equals(albumName, StringComparison.OrdinalIgnoreCase) == true &&
            t.Artist?.Equals(artistName, StringComparison.OrdinalIgnoreCase) == true).ToList();
        
        // Refresh the tracks view
        await UpdateTracksListView();
    }

    #endregion

    #region Public Navigation Methods (For Quick Links)

    /// <summary>
    /// Selects a specific tab by name.
    /// </summary>
    public void SelectTab(string tabName)
    {
        // Case-insensitive through ToLower. Unknown names, including "playlists", are ignored.
        // Changing SelectedTab raises the tab handler, which saves the index and loads data.
        switch (tabName.ToLower())
        {
            case "artists":
                tabControl.SelectedTab = artistsTabPage;
                break;
            case "albums":
                tabControl.SelectedTab = albumsTabPage;
                break;
            case "tracks":
                tabControl.SelectedTab = tracksTabPage;
                break;
            case "genres":
                tabControl.SelectedTab = genresTabPage;
                break;
        }
    }

    #endregion

    #region Cached Data Loading

    /// <summary>
    /// Loads cached data for the currently selected tab if needed.
    /// </summary>
    private async Task LoadCachedDataForCurrentTab(TabPage? currentTab = null)
    {
        // Loads a tab's data only when its list is empty, so a list that was already filled is not
        // reloaded on a tab switch. A filter that produced zero rows also counts as empty.
        try
        {
            // Get current tab on UI thread to avoid cross-thread issues
            if (currentTab == null)
            {
                // Reads SelectedTab on the UI thread when no tab was passed in.
                if (this.InvokeRequired)
                {
                    currentTab = this.Invoke(() => tabControl.SelectedTab);
                }
                else
                {
                    currentTab = tabControl.SelectedTab;
                }
            }
            
            // Logs the tab's display text, icon included.
            Logger.Info($"LoadCachedDataForCurrentTab: Current tab = {currentTab?.Text}");
            
            // GetVirtualListSizeSafe reads the size on the UI thread, so the check also works when
            // called off it.
            if (currentTab == artistsTabPage && GetVirtualListSizeSafe(artistsListView) == 0)
            {
                Logger.Info($"LoadCachedDataForCurrentTab: Loading artists");
                // The collection is loaded first, so the update's own empty check then skips a
                // second load.
                await _viewModel.LoadArtistsAsync();
                await UpdateArtistsListView();
                // SetStatusSafe marshals the status write to the UI thread when needed.
                SetStatusSafe($"Loaded {_viewModel.Artists.Count} artists");
                Logger.Info($"LoadCachedDataForCurrentTab: Loaded {_viewModel.Artists.Count} artists");
            }
            else if (currentTab == albumsTabPage && GetVirtualListSizeSafe(albumsListView) == 0)
            {
                Logger.Info($"LoadCachedDataForCurrentTab: Loading albums");
                // Loads albums before the list is rebuilt.
                await _viewModel.LoadAlbumsAsync();
                await UpdateAlbumsListView();
                SetStatusSafe($"Loaded {_viewModel.Albums.Count} albums");
                Logger.Info($"LoadCachedDataForCurrentTab: Loaded {_viewModel.Albums.Count} albums");
            }
            else if (currentTab == tracksTabPage && GetVirtualListSizeSafe(tracksListView) == 0)
            {
                Logger.Info($"LoadCachedDataForCurrentTab: Loading tracks");
                // Loads tracks before the list is rebuilt.
                await _viewModel.LoadTracksAsync();
                await UpdateTracksListView();
                SetStatusSafe($"Loaded {_viewModel.Tracks.Count} tracks");
                Logger.Info($"LoadCachedDataForCurrentTab: Loaded {_viewModel.Tracks.Count} tracks");
            }
            else if (currentTab == genresTabPage && GetItemCountSafe(genresListView) == 0)
            {
                // Genres are checked with GetItemCountSafe, since that list is not virtual.
                await _viewModel.LoadGenresAsync();
                await UpdateGenresListView();
                SetStatusSafe($"Loaded {_viewModel.Genres.Count} genres");
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and the status is reset to "Ready" on the UI thread.
            Logger.Error(ex, "Failed to load cached data");
            // statusLabel has no Invoke of its own, so the write is marshalled through this
            // control.
            if (this.InvokeRequired)
            {
                this.Invoke(() => statusLabel.Text = "Ready");
            }
            else
            {
                statusLabel.Text = "Ready";
            }
        }
    }

    #endregion

    /// <summary>
    /// Column indices of the tracks list.
    /// </summary>
    private static class TrackColumns
    {
        /// <summary>
        /// Sub-item positions of a track row. ConfigureListViewColumns' track headers,
        /// UpdateTracksListView, ApplyFilterToVirtualListView, the sort and jump-bar code and
        /// UpdateTrackListItem all follow this order, so a change here must be made in all of them.
        /// </summary>
        public const int TrackNumber = 0;
        public const int Title = 1;
        public const int AlbumArtist = 2;
        public const int Album = 3;
        public const int Artist = 4;
        public const int Duration = 5;
        public const int Genre = 6;
        public const int Year = 7;
        /// <summary>
        /// Rating and Loved are the two cells that UpdateTrackListItem rewrites after a remote
        /// rating or love command.
        /// </summary>
        public const int Rating = 8;
        public const int Loved = 9;
        public const int Bitrate = 10;
        public const int Format = 11;
    }
}
