/*
 * Shows the player's now playing list in a details view and sends play, remove, move and clear
 * commands for it. The rows change only in OnQueueDataReceived, which is moved onto the UI thread
 * and rebuilds every row from the reply, storing each QueueItem in its row's Tag. Commands read
 * the player's index from that Tag, so they act on the list as last received rather than on the
 * row's position. The theme manager and message handler are optional services: the constructor
 * subscribes to them and disposal unsubscribes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using RemoteViewer;
using callevo.Protocol;
using callevo.Services;

namespace callevo.UX
{
    /// <summary>
    /// The Queue tab: the player's now playing list. The list fills from
    /// MessageHandler.QueueDataReceived; play, remove, drag-and-drop move and clear go out through
    /// RemoteController, each followed by a fresh list request so the view shows the player's state.
    /// </summary>
    public class AdvancedQueueView : Form
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly RemoteController _controller;
        /// <summary>
        /// Null when no MessageHandler is registered; the list then never fills, since replies
        /// arrive only through its event.
        /// </summary>
        private readonly MessageHandler? _messageHandler;
        private readonly IThemeManager? _themeManager;

        private ListView lstQueue = null!;
        private Label lblTitle = null!;
        private Label lblCount = null!;
        private Label lblStatus = null!;
        private Button btnRefresh = null!;
        private Button btnPlay = null!;
        private Button btnRemove = null!;
        private Button btnClear = null!;
        private readonly ToolTip toolTip = new ToolTip();
        /// <summary>
        /// Created for the first playing row and reused for every later one; it is disposed with
        /// the form.
        /// </summary>
        private Font? _playingFont;

        public AdvancedQueueView(RemoteController controller, IServiceProvider serviceProvider)
        {
            _controller = controller;
            _themeManager = serviceProvider.GetService<IThemeManager>();
            _messageHandler = serviceProvider.GetService<MessageHandler>();

            InitializeComponent();

            if (_themeManager != null)
            {
                _themeManager.ApplyThemeToForm(this);
                _themeManager.ThemeChanged += OnThemeChanged;
            }
            if (_messageHandler != null)
            {
                _messageHandler.QueueDataReceived += OnQueueDataReceived;
            }
            // Removing the handlers here stops the services from holding a reference to this form
            // and calling into it after disposal.
            Disposed += (s, e) =>
            {
                if (_themeManager != null) _themeManager.ThemeChanged -= OnThemeChanged;
                if (_messageHandler != null) _messageHandler.QueueDataReceived -= OnQueueDataReceived;
                _playingFont?.Dispose();
            };

            // The first load; the tab calls RefreshQueue on every later selection.
            Shown += (s, e) => RefreshQueue();
        }

        private void InitializeComponent()
        {
            this.Text = "Now Playing List";
            this.Size = new Size(700, 600);
            this.MinimumSize = new Size(450, 400);
            this.StartPosition = FormStartPosition.CenterParent;

            var pnlTop = new Panel
            {
                Dock = DockStyle.Top,
                Height = 75,
                BackColor = Color.FromArgb(240, 240, 240),
                Padding = new Padding(15, 15, 15, 10)
            };

            lblTitle = new Label
            {
                Text = "🎵 Now Playing",
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(15, 12)
            };

            lblCount = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9F),
                ForeColor = Color.Gray,
                AutoSize = true,
                Location = new Point(18, 45)
            };

            var headerButtons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Right
            };

            btnRefresh = CreateHeaderButton("🔄", "Refresh the now playing list");
            btnClear = CreateHeaderButton("🗑️", "Clear the now playing list");
            btnRemove = CreateHeaderButton("➖", "Remove the selected track");
            btnPlay = CreateHeaderButton("▶️", "Play the selected track");
            headerButtons.Controls.AddRange(new Control[] { btnRefresh, btnClear, btnRemove, btnPlay });

            pnlTop.Controls.Add(headerButtons);
            pnlTop.Controls.Add(lblTitle);
            pnlTop.Controls.Add(lblCount);

            lstQueue = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                AllowDrop = true,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 10F)
            };
            lstQueue.Columns.Add("#", 50);
            lstQueue.Columns.Add("Title", 220);
            lstQueue.Columns.Add("Artist", 160);
            lstQueue.Columns.Add("Album", 160);
            lstQueue.Columns.Add("Time", 60, HorizontalAlignment.Right);

            lblStatus = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 28,
                Text = "Double-click a track to play it, drag tracks to reorder",
                Font = new Font("Segoe UI", 9F),
                ForeColor = Color.Gray,
                BackColor = Color.FromArgb(245, 245, 245),
                Padding = new Padding(10, 6, 10, 0)
            };

            this.Controls.Add(lstQueue);
            this.Controls.Add(lblStatus);
            this.Controls.Add(pnlTop);

            btnRefresh.Click += (s, e) => RefreshQueue();
            btnPlay.Click += async (s, e) => await RunOnSelectedAsync(item => _controller.PlayNowPlayingTrackAsync(item.Index), "Playing");
            btnRemove.Click += async (s, e) => await RunOnSelectedAsync(item => _controller.RemoveNowPlayingTrackAsync(item.Index), "Removed");
            btnClear.Click += async (s, e) => await RunCommandAsync(() => _controller.ClearQueueAsync(), "Now playing list cleared");
            lstQueue.DoubleClick += (s, e) => btnPlay.PerformClick();
            lstQueue.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) btnPlay.PerformClick();
                else if (e.KeyCode == Keys.Delete) btnRemove.PerformClick();
            };

            lstQueue.ItemDrag += (s, e) => lstQueue.DoDragDrop(e.Item, DragDropEffects.Move);
            lstQueue.DragEnter += OnDragOver;
            lstQueue.DragOver += OnDragOver;
            lstQueue.DragDrop += OnDragDrop;
        }

        private Button CreateHeaderButton(string text, string tip)
        {
            var button = new Button
            {
                Text = text,
                Font = new Font("Segoe UI", 10F),
                Size = new Size(50, 42),
                FlatStyle = FlatStyle.Flat
            };
            button.FlatAppearance.BorderSize = 0;
            toolTip.SetToolTip(button, tip);
            return button;
        }

        /// <summary>
        /// Asks the player for the first 500 entries; the reply arrives through QueueDataReceived.
        /// </summary>
        public async void RefreshQueue()
        {
            // RefreshQueue is async void, so an exception not caught here would not reach any
            // caller.
            try
            {
                lblStatus.Text = "Loading now playing list...";
                // Only sending the request is awaited; the Loading text stays until
                // OnQueueDataReceived replaces it.
                await _controller.GetNowPlayingListAsync(0, 500);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Requesting the now playing list failed");
                lblStatus.Text = $"Error: {ex.Message}";
            }
        }

        private void OnQueueDataReceived(object? sender, QueueDataEventArgs e)
        {
            // Raised on the socket thread.
            if (IsDisposed) return;
            // BeginInvoke queues this same call on the UI thread without blocking the socket
            // thread, and the IsDisposed check runs again there.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => OnQueueDataReceived(sender, e)));
                return;
            }

            lstQueue.BeginUpdate();
            lstQueue.Items.Clear();
            foreach (var track in e.QueueItems)
            {
                // The playing row is matched on the player's index: with CurrentIndex 2, the track
                // whose Index is 2 shows as ▶ 3, since the # column counts from one.
                var playing = track.Index == e.CurrentIndex;
                // Duration is in milliseconds, so 215000 shows as 3:35; zero or less leaves the
                // cell blank.
                var item = new ListViewItem(new[]
                {
                    playing ? $"▶ {track.Index + 1}" : (track.Index + 1).ToString(),
                    track.Title,
                    track.Artist,
                    track.Album,
                    track.Duration > 0 ? TimeSpan.FromMilliseconds(track.Duration).ToString(@"m\:ss") : ""
                })
                {
                    Tag = track
                };
                if (playing)
                {
                    item.Font = _playingFont ??= new Font(lstQueue.Font, FontStyle.Bold);
                }
                lstQueue.Items.Add(item);
            }
            lstQueue.EndUpdate();

            // The count is the player's TotalTracks, which can differ from the number of rows
            // shown because only 500 entries are requested.
            lblCount.Text = e.TotalTracks == 1 ? "1 track" : $"{e.TotalTracks} tracks";
            // This also replaces a command's done message once the refreshed list arrives.
            lblStatus.Text = e.QueueItems.Count == 0
                ? "The now playing list is empty"
                : "Double-click a track to play it, drag tracks to reorder";
        }

        private async Task RunOnSelectedAsync(Func<QueueItem, Task> command, string verb)
        {
            if (lstQueue.SelectedItems.Count == 0 || lstQueue.SelectedItems[0].Tag is not QueueItem track)
            {
                lblStatus.Text = "Select a track first";
                return;
            }
            await RunCommandAsync(() => command(track), $"{verb}: {track.Title}");
        }

        private async Task RunCommandAsync(Func<Task> command, string done)
        {
            try
            {
                // The list is requested again only after the command succeeds; on failure the rows
                // stay as they were.
                await command();
                lblStatus.Text = done;
                await _controller.GetNowPlayingListAsync(0, 500);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Queue command failed");
                lblStatus.Text = $"Error: {ex.Message}";
            }
        }

        private void OnDragOver(object? sender, DragEventArgs e)
        {
            // Only ListViewItem data, as started by ItemDrag, can be dropped; anything else
            // dragged in shows the no-drop cursor.
            e.Effect = e.Data?.GetDataPresent(typeof(ListViewItem)) == true ? DragDropEffects.Move : DragDropEffects.None;
        }

        /// <summary>
        /// Dropping on a row moves the dragged track to that row's position; dropping below the
        /// last row moves it to the end.
        /// </summary>
        private async void OnDragDrop(object? sender, DragEventArgs e)
        {
            if (e.Data?.GetData(typeof(ListViewItem)) is not ListViewItem dragged || dragged.Tag is not QueueItem track)
                return;

            var point = lstQueue.PointToClient(new Point(e.X, e.Y));
            // A drop below the last row falls back to the last row; on an empty list both are null
            // and nothing is sent.
            var target = lstQueue.GetItemAt(point.X, point.Y) ?? lstQueue.Items.Cast<ListViewItem>().LastOrDefault();
            // Dropping a track on itself sends nothing. Indexes are the player's, so dragging
            // Index 4 onto the row with Index 1 sends a move from 4 to 1 and reports "to 2".
            if (target?.Tag is not QueueItem targetTrack || targetTrack.Index == track.Index)
                return;

            await RunCommandAsync(() => _controller.MoveNowPlayingTrackAsync(track.Index, targetTrack.Index),
                $"Moved: {track.Title} to {targetTrack.Index + 1}");
        }

        private void OnThemeChanged(object? sender, ThemeChangedEventArgs e)
        {
            // ThemeChanged can be raised off the UI thread, so the call is queued again on it.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => OnThemeChanged(sender, e)));
                return;
            }
            _themeManager?.ApplyThemeToForm(this);
        }
    }
}
