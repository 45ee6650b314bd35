/*
 * Shows the remote player's playlists as a tree and lets the user play one now, insert it after
 * the current track, or append it to the queue. Loading is split into request and response:
 * showing the form or pressing refresh sends a request through the controller and leaves a
 * placeholder node, and the tree is rebuilt later when the message handler raises its playlist
 * event or when UpdatePlaylistList is given a JSON array. Both rebuild paths marshal onto the UI
 * thread first. Every playable node carries a PlaylistItem in its Tag, and the links, context menu
 * and double-click all act only when that Tag is present. Subscriptions to the theme and playlist
 * events are removed when the form is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using RemoteViewer.Networking;
using callevo.Protocol;
using callevo.Services;
using Microsoft.Extensions.DependencyInjection;

namespace RemoteViewer
{
    /// <summary>
    /// Takes its data from the controller and from services looked up in the optional provider, so
    /// it still opens without a provider, just with no theming, no pushed playlist data and a "Not
    /// connected" tree on load.
    /// </summary>
    public class PlaylistView : Form
    {
        /// <summary>
        /// Sends every playlist request and play or queue command; the form never talks to the
        /// socket directly.
        /// </summary>
        private readonly RemoteController _controller;
        /// <summary>
        /// Null when no provider was passed or it has no theme manager registered, so every use is
        /// null-checked.
        /// </summary>
        private readonly IThemeManager _themeManager;
        /// <summary>
        /// Kept so LoadPlaylistsAsync can look up the socket client at load time rather than at
        /// construction.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private TreeView treePlaylists;
        private LinkLabel lnkPlayNow;
        private LinkLabel lnkQueueNext;
        private LinkLabel lnkAddToQueue;
        private Button btnRefresh;
        private Button btnExpandAll;
        private Button btnCollapseAll;
        private Label lblTitle;
        private Panel pnlActions;
        private Panel pnlTop;
        private ContextMenuStrip treeContextMenu;
        /// <summary>
        /// One shared ToolTip; a second SetToolTip call for the same control replaces the earlier
        /// text.
        /// </summary>
        private readonly ToolTip toolTip = new ToolTip();

        /// <summary>
        /// The order matters: controls must exist before ApplyTheme paints them and before
        /// SetupEventHandlers attaches to them.
        /// </summary>
        public PlaylistView(RemoteController controller, IServiceProvider? serviceProvider = null)
        {
            _controller = controller;
            _serviceProvider = serviceProvider;
            _themeManager = serviceProvider?.GetService<IThemeManager>();
            InitializeComponent();
            ApplyTheme();
            SetupEventHandlers();

            // Subscribe to playlist data events
            if (serviceProvider != null)
            {
                // The event is only hooked when the handler is registered; without it the tree is
                // filled solely through UpdatePlaylistList.
                var messageHandler = serviceProvider.GetService<callevo.Protocol.MessageHandler>();
                if (messageHandler != null)
                {
                    messageHandler.PlaylistDataReceived += OnPlaylistDataReceived;
                    // Unhooking on Disposed keeps a long-lived message handler from holding this
                    // closed form alive and calling into disposed controls.
                    this.Disposed += (s, e) => messageHandler.PlaylistDataReceived -= OnPlaylistDataReceived;
                }
            }
        }

        /// <summary>
        /// The context menu lambdas read treePlaylists when clicked, not when built, so creating
        /// the menu before the tree is fine. The tree is added to Controls before the bottom and
        /// top panels because WinForms docks the last-added control first, which leaves the
        /// Fill-docked tree with the space the two panels don't take.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "MusicBee Playlists";
            this.Size = new Size(500, 700);
            this.MinimumSize = new Size(450, 600);
            this.StartPosition = FormStartPosition.CenterParent;

            // Modern top panel
            pnlTop = new Panel
            {
                Dock = DockStyle.Top,
                Height = 75,
                // The form's width, so the right-anchored header buttons keep their place when
                // the panel is docked (a new panel is 200 wide, which put them past its right edge).
                Width = this.ClientSize.Width,
                BackColor = Color.FromArgb(240, 240, 240),
                Padding = new Padding(15, 15, 15, 10)
            };

            lblTitle = new Label
            {
                Text = "📋 Playlists",
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(15, 20)
            };

            var headerButtons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Location = new Point(275, 16),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            btnRefresh = new Button
            {
                Text = "🔄",
                Font = new Font("Segoe UI", 10F),
                Size = new Size(50, 42),
                FlatStyle = FlatStyle.Flat
            };
            btnRefresh.FlatAppearance.BorderSize = 0;
            toolTip.SetToolTip(btnRefresh, "Refresh Playlists");

            btnCollapseAll = new Button
            {
                Text = "➖",
                Font = new Font("Segoe UI", 10F),
                Size = new Size(50, 42),
                FlatStyle = FlatStyle.Flat
            };
            btnCollapseAll.FlatAppearance.BorderSize = 0;
            btnCollapseAll.Click += (s, e) => treePlaylists.CollapseAll();
            toolTip.SetToolTip(btnCollapseAll, "Collapse All");

            btnExpandAll = new Button
            {
                Text = "➕",
                Font = new Font("Segoe UI", 10F),
                Size = new Size(50, 42),
                FlatStyle = FlatStyle.Flat
            };
            btnExpandAll.FlatAppearance.BorderSize = 0;
            btnExpandAll.Click += (s, e) => treePlaylists.ExpandAll();
            toolTip.SetToolTip(btnExpandAll, "Expand All");

            headerButtons.Controls.Add(btnRefresh);
            headerButtons.Controls.Add(btnCollapseAll);
            headerButtons.Controls.Add(btnExpandAll);

            pnlTop.Controls.Add(lblTitle);
            pnlTop.Controls.Add(headerButtons);

            // Context menu for tree
            treeContextMenu = new ContextMenuStrip();
            treeContextMenu.Items.AddRange(new ToolStripItem[]
            {
                new ToolStripMenuItem("Play Now", null, async (s, e) => {
                    if (treePlaylists.SelectedNode?.Tag is PlaylistItem pi)
                        await PlayPlaylistAsync(pi, PlaylistAction.PlayNow);
                }),
                new ToolStripMenuItem("Queue Next", null, async (s, e) => {
                    if (treePlaylists.SelectedNode?.Tag is PlaylistItem pi)
                        await PlayPlaylistAsync(pi, PlaylistAction.QueueNext);
                }),
                new ToolStripMenuItem("Add to End", null, async (s, e) => {
                    if (treePlaylists.SelectedNode?.Tag is PlaylistItem pi)
                        await PlayPlaylistAsync(pi, PlaylistAction.AddToEnd);
                }),
                new ToolStripSeparator(),
                new ToolStripMenuItem("Expand Node", null, (s, e) => {
                    if (treePlaylists.SelectedNode != null) treePlaylists.SelectedNode.Expand();
                }),
                new ToolStripMenuItem("Expand All", null, (s, e) => treePlaylists.ExpandAll()),
                new ToolStripSeparator(),
                new ToolStripMenuItem("Collapse Node", null, (s, e) => {
                    if (treePlaylists.SelectedNode != null) treePlaylists.SelectedNode.Collapse();
                }),
                new ToolStripMenuItem("Collapse All", null, (s, e) => treePlaylists.CollapseAll())
            });

            treePlaylists = new TreeView
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10F),
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                ShowLines = true,
                ShowPlusMinus = true,
                ShowRootLines = true,
                FullRowSelect = true,
                HideSelection = false,
                ItemHeight = 26,
                Indent = 20,
                ContextMenuStrip = treeContextMenu
            };

            // Modern bottom panel
            pnlActions = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 32,
                BackColor = Color.FromArgb(245, 245, 245),
                Padding = new Padding(10, 6, 10, 6)
            };

            FlowLayoutPanel actionPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = false
            };

            lnkPlayNow = new LinkLabel
            {
                Text = "Play Now",
                Font = new Font("Segoe UI", 9F),
                AutoSize = true,
                Margin = new Padding(0, 2, 0, 0),
                LinkColor = Color.FromArgb(0, 102, 204),
                ActiveLinkColor = Color.FromArgb(0, 82, 163),
                Enabled = false
            };

            Label sep1 = new Label
            {
                Text = "|",
                Font = new Font("Segoe UI", 9F),
                AutoSize = true,
                ForeColor = Color.Gray,
                Margin = new Padding(8, 2, 8, 0)
            };

            lnkQueueNext = new LinkLabel
            {
                Text = "Queue Next",
                Font = new Font("Segoe UI", 9F),
                AutoSize = true,
                Margin = new Padding(0, 2, 0, 0),
                LinkColor = Color.FromArgb(0, 102, 204),
                ActiveLinkColor = Color.FromArgb(0, 82, 163),
                Enabled = false
            };

            Label sep2 = new Label
            {
                Text = "|",
                Font = new Font("Segoe UI", 9F),
                AutoSize = true,
                ForeColor = Color.Gray,
                Margin = new Padding(8, 2, 8, 0)
            };

            lnkAddToQueue = new LinkLabel
            {
                Text = "Add to End",
                Font = new Font("Segoe UI", 9F),
                AutoSize = true,
                Margin = new Padding(0, 2, 0, 0),
                LinkColor = Color.FromArgb(0, 102, 204),
                ActiveLinkColor = Color.FromArgb(0, 82, 163),
                Enabled = false
            };

            actionPanel.Controls.Add(lnkPlayNow);
            actionPanel.Controls.Add(sep1);
            actionPanel.Controls.Add(lnkQueueNext);
            actionPanel.Controls.Add(sep2);
            actionPanel.Controls.Add(lnkAddToQueue);

            pnlActions.Controls.Add(actionPanel);

            this.Controls.Add(treePlaylists);
            this.Controls.Add(pnlActions);
            this.Controls.Add(pnlTop);

            // Tooltips
            toolTip.SetToolTip(btnRefresh, "Refresh playlist list");
            toolTip.SetToolTip(lnkPlayNow, "Replace now playing queue with selected playlist");
            toolTip.SetToolTip(lnkQueueNext, "Insert playlist tracks after current track");
            toolTip.SetToolTip(lnkAddToQueue, "Add playlist tracks to end of now playing queue");
        }

        private void ApplyTheme()
        {
            // Apply theme and subscribe to changes
            if (_themeManager != null)
            {
                _themeManager.ApplyThemeToForm(this);
                _themeManager.ThemeChanged += OnThemeChanged;
                // Removing the handler on dispose stops theme changes after close from reaching a
                // disposed form.
                Disposed += (s, e) => _themeManager.ThemeChanged -= OnThemeChanged;
            }
        }

        /// <summary>
        /// ThemeChanged can be raised off the UI thread; BeginInvoke re-enters this method on the
        /// form's thread and returns, so ApplyThemeToForm only runs there.
        /// </summary>
        private void OnThemeChanged(object? sender, ThemeChangedEventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => OnThemeChanged(sender, e)));
                return;
            }
            // Theme manager handles all color updates automatically
            _themeManager?.ApplyThemeToForm(this);
        }

        private void SetupEventHandlers()
        {
            // Loading waits for Shown so the window is visible, and its handle exists for later
            // BeginInvoke calls, before the first request goes out.
            this.Shown += async (s, e) =>
            {
                await LoadPlaylistsAsync();
            };

            // Unlike LoadPlaylistsAsync this skips the connection check and sends the request
            // straight away.
            btnRefresh.Click += async (s, e) =>
            {
                // Clear existing nodes and show loading message
                treePlaylists.Nodes.Clear();
                treePlaylists.Nodes.Add("Loading playlists...");

                try
                {
                    // The call only sends the request; the answer arrives through
                    // OnPlaylistDataReceived, which clears the placeholder.
                    await _controller.GetPlaylistsAsync();

                    // Give it a moment to receive response
                    await Task.Delay(1000);

                    // If still showing loading message, no response received
                    if (treePlaylists.Nodes.Count == 1 && treePlaylists.Nodes[0].Text == "Loading playlists...")
                    {
                        // If after one second the tree still holds only the placeholder, no
                        // playlist data replaced it, so the timeout message is shown instead; a
                        // reply arriving later still rebuilds the tree.
                        treePlaylists.Nodes.Clear();
                        treePlaylists.Nodes.Add("No response from MusicBee - check connection");
                    }
                }
                catch (Exception ex)
                {
                    treePlaylists.Nodes.Clear();
                    treePlaylists.Nodes.Add($"Error: {ex.Message}");
                }
            };

            treePlaylists.AfterSelect += (s, e) =>
            {
                // Folder nodes and message nodes have no PlaylistItem Tag, so selecting them
                // disables all three links.
                bool hasSelection = treePlaylists.SelectedNode != null && treePlaylists.SelectedNode.Tag is PlaylistItem;
                lnkPlayNow.Enabled = hasSelection;
                lnkQueueNext.Enabled = hasSelection;
                lnkAddToQueue.Enabled = hasSelection;
            };

            lnkPlayNow.LinkClicked += async (s, e) =>
            {
                // The selection is checked again when clicked, because the tree may have been
                // rebuilt since the links were enabled.
                if (treePlaylists.SelectedNode?.Tag is PlaylistItem item)
                {
                    await PlayPlaylistAsync(item, PlaylistAction.PlayNow);
                }
            };

            lnkQueueNext.LinkClicked += async (s, e) =>
            {
                if (treePlaylists.SelectedNode?.Tag is PlaylistItem item)
                {
                    await PlayPlaylistAsync(item, PlaylistAction.QueueNext);
                }
            };

            lnkAddToQueue.LinkClicked += async (s, e) =>
            {
                if (treePlaylists.SelectedNode?.Tag is PlaylistItem item)
                {
                    await PlayPlaylistAsync(item, PlaylistAction.AddToEnd);
                }
            };

            treePlaylists.NodeMouseDoubleClick += async (s, e) =>
            {
                // e.Node is the clicked node, which may differ from SelectedNode; double-clicking
                // a folder only toggles it, because its Tag is not a PlaylistItem.
                if (e.Node?.Tag is PlaylistItem item)
                {
                    // Double-click = Play Now (like JRMC)
                    await PlayPlaylistAsync(item, PlaylistAction.PlayNow);
                }
            };
        }

        /// <summary>
        /// Public so the owner can force a reload; it is also run on Shown. The refresh button
        /// stays disabled only while the request is being sent, not until the reply arrives.
        /// </summary>
        public async Task LoadPlaylistsAsync()
        {
            try
            {
                btnRefresh.Enabled = false;
                btnRefresh.Text = "⏳";
                treePlaylists.Nodes.Clear();

                var socketClient = _serviceProvider?.GetService<SocketClient>();
                // A missing socket client and a disconnected one are treated alike, and return
                // leaves the message in place with no request sent.
                if (socketClient == null || !socketClient.IsConnected)
                {
                    treePlaylists.Nodes.Add("Not connected to MusicBee");
                    return;
                }

                // Request playlist data from MusicBee
                treePlaylists.Nodes.Add("Loading playlists...");
                await _controller.GetPlaylistsAsync();
                // Tree will be populated when playlist data is received
            }
            catch (Exception ex)
            {
                treePlaylists.Nodes.Clear();
                treePlaylists.Nodes.Add($"Error: {ex.Message}");
            }
            finally
            {
                // The finally block also runs after the early "not connected" return, so the
                // button is always restored.
                btnRefresh.Enabled = true;
                btnRefresh.Text = "🔄";
            }
        }

        /// <summary>
        /// The links are disabled while the command is awaited so a second click can't send a
        /// duplicate. The finally block re-enables them even after an error or the default return;
        /// this is valid because every caller requires a playlist node to be selected.
        /// </summary>
        private async Task PlayPlaylistAsync(PlaylistItem item, PlaylistAction action)
        {
            try
            {
                lnkPlayNow.Enabled = false;
                lnkQueueNext.Enabled = false;
                lnkAddToQueue.Enabled = false;

                string actionText = "";

                switch (action)
                {
                    case PlaylistAction.PlayNow:
                        // item.Path holds the url taken from the playlist data, not the display
                        // name; the three actions differ only in which controller method gets it.
                        await _controller.PlayPlaylistAsync(item.Path);
                        actionText = "now playing";
                        break;

                    case PlaylistAction.QueueNext:
                        await _controller.QueuePlaylistNextAsync(item.Path);
                        actionText = "queued next";
                        break;

                    case PlaylistAction.AddToEnd:
                        await _controller.QueuePlaylistAsync(item.Path);
                        actionText = "added to queue";
                        break;

                    default:
                        return;
                }

                // Show success briefly in title bar
                lblTitle.Text = $"📋 Playlists - {item.Name} {actionText}";
                // Each successful action starts its own three-second one-shot timer, which
                // restores the plain title, then stops and disposes itself on its first tick.
                var resetTimer = new System.Windows.Forms.Timer { Interval = 3000 };
                resetTimer.Tick += (s, e) =>
                {
                    lblTitle.Text = "📋 Playlists";
                    resetTimer.Stop();
                    resetTimer.Dispose();
                };
                resetTimer.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error playing playlist: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                lnkPlayNow.Enabled = true;
                lnkQueueNext.Enabled = true;
                lnkAddToQueue.Enabled = true;
            }
        }

        /// <summary>
        /// Rebuilds the whole tree from scratch on every reply; BeginUpdate/EndUpdate hold back
        /// repainting until all nodes are added.
        /// </summary>
        private void OnPlaylistDataReceived(object? sender, PlaylistDataEventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => OnPlaylistDataReceived(sender, e)));
                return;
            }

            treePlaylists.BeginUpdate();
            treePlaylists.Nodes.Clear();

            if (e?.Playlists != null && e.Playlists.Count > 0)
            {
                // Build hierarchical tree from flat playlist names
                var folderNodes = new Dictionary<string, TreeNode>(StringComparer.OrdinalIgnoreCase);

                // Only the first backslash segment becomes a folder. For example "Rock\80s\Hits"
                // becomes the folder "Rock" with the child "80s\Hits", so deeper levels stay in
                // the child's text.
                foreach (var playlist in e.Playlists)
                {
                    string fullName = playlist.Name;

                    // Check if this is part of a folder structure (contains \)
                    if (fullName.Contains('\\'))
                    {
                        string[] parts = fullName.Split('\\');
                        string folderName = parts[0];

                        // Get or create folder node
                        TreeNode? folderNode;
                        // Folder lookup ignores case, so "rock\A" and "Rock\B" share one folder
                        // node that is labelled with the spelling seen first.
                        if (!folderNodes.ContainsKey(folderName))
                        {
                            folderNode = new TreeNode(folderName);
                            folderNodes[folderName] = folderNode;
                            treePlaylists.Nodes.Add(folderNode);
                        }
                        else
                        {
                            folderNode = folderNodes[folderName];
                        }

                        // Get the actual playlist name (last part)
                        string playlistName = string.Join("\\", parts.Skip(1));
                        // The Tag keeps the full name, folder included, for the title message, and
                        // the Url as the path sent back to the player.
                        var playlistNode = new TreeNode(playlistName)
                        {
                            Tag = new PlaylistItem { Name = playlist.Name, Path = playlist.Url }
                        };
                        folderNode.Nodes.Add(playlistNode);
                    }
                    else
                    {
                        // No folder structure, add directly to root
                        var playlistNode = new TreeNode(fullName)
                        {
                            Tag = new PlaylistItem { Name = playlist.Name, Path = playlist.Url }
                        };
                        treePlaylists.Nodes.Add(playlistNode);
                    }
                }

                // Folders are opened fully after every rebuild, so a user's earlier collapsing is
                // not kept.
                treePlaylists.ExpandAll();
            }
            else
            {
                treePlaylists.Nodes.Add("No playlists found");
            }

            treePlaylists.EndUpdate();
        }

        /// <summary>
        /// Does the same folder grouping as OnPlaylistDataReceived but reads raw JSON. It accepts
        /// only a JArray and skips any element that is not an object. A missing "name" becomes
        /// "Unknown", and the path uses "url", then "path", then an empty string.
        /// </summary>
        public void UpdatePlaylistList(object data)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdatePlaylistList(data)));
                return;
            }

            treePlaylists.BeginUpdate();
            treePlaylists.Nodes.Clear();

            if (data is Newtonsoft.Json.Linq.JArray arr)
            {
                // Build hierarchical tree from flat playlist names
                var folderNodes = new Dictionary<string, TreeNode>(StringComparer.OrdinalIgnoreCase);

                foreach (var item in arr)
                {
                    if (item is Newtonsoft.Json.Linq.JObject obj)
                    {
                        string fullName = obj.Value<string>("name") ?? "Unknown";
                        string path = obj.Value<string>("url") ?? obj.Value<string>("path") ?? "";

                        // Check if this is part of a folder structure (contains \)
                        if (fullName.Contains('\\'))
                        {
                            string[] parts = fullName.Split('\\');
                            string folderName = parts[0];

                            // Get or create folder node
                            if (!folderNodes.TryGetValue(folderName, out var folderNode))
                            {
                                folderNode = new TreeNode(folderName);
                                folderNodes[folderName] = folderNode;
                                treePlaylists.Nodes.Add(folderNode);
                            }

                            // Get the actual playlist name (last part)
                            string playlistName = string.Join("\\", parts.Skip(1));
                            var playlistNode = new TreeNode(playlistName)
                            {
                                Tag = new PlaylistItem { Name = fullName, Path = path }
                            };
                            folderNode.Nodes.Add(playlistNode);
                        }
                        else
                        {
                            // No folder structure, add directly to root
                            var playlistNode = new TreeNode(fullName)
                            {
                                Tag = new PlaylistItem { Name = fullName, Path = path }
                            };
                            treePlaylists.Nodes.Add(playlistNode);
                        }
                    }
                }

                treePlaylists.ExpandAll();
            }

            // This checks the node count instead of the input, so a non-array value or an array
            // with no objects both end with "No playlists found".
            if (treePlaylists.Nodes.Count == 0)
            {
                treePlaylists.Nodes.Add("No playlists found");
            }

            treePlaylists.EndUpdate();
        }

        /// <summary>
        /// async void, so any exception has to be caught here; both the export and its failure are
        /// reported in a message box. It returns at once unless a playlist node is selected.
        /// </summary>
        private async void ExportSelectedPlaylist()
        {
            if (!(treePlaylists?.SelectedNode?.Tag is PlaylistItem selectedItem))
                return;

            using var sfd = new SaveFileDialog
            {
                Filter = "M3U Playlist|*.m3u|M3U8 Playlist|*.m3u8|PLS Playlist|*.pls|CSV File|*.csv|All Files|*.*",
                DefaultExt = "m3u",
                FileName = $"{selectedItem.Name}.m3u"
            };

            if (sfd.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    await ExportPlaylistToFile(selectedItem, sfd.FileName);
                    MessageBox.Show($"Playlist exported to {sfd.FileName}", "Export Complete",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Export failed: {ex.Message}", "Export Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// The lowercased extension picks the header that is written: M3U lines for .m3u/.m3u8, an
        /// INI-style block for .pls, a column row for .csv, and nothing for any other extension.
        /// StreamWriter overwrites an existing file.
        /// </summary>
        private async Task ExportPlaylistToFile(PlaylistItem playlist, string filename)
        {
            var ext = System.IO.Path.GetExtension(filename).ToLower();

            // Request playlist tracks from MusicBee
            await _controller.RequestPlaylistTracksAsync(playlist.Path);

            // Small delay to allow data to come in
            await Task.Delay(500);

            using (var writer = new System.IO.StreamWriter(filename))
            {
                switch (ext)
                {
                    case ".m3u":
                    case ".m3u8":
                        writer.WriteLine("#EXTM3U");
                        writer.WriteLine($"# Playlist: {playlist.Name}");
                        // DateTime.Now is formatted with the current culture, so this line's
                        // format depends on the machine.
                        writer.WriteLine($"# Exported from CALLEVO on {DateTime.Now}");
                        break;

                    case ".pls":
                        writer.WriteLine("[playlist]");
                        writer.WriteLine("NumberOfEntries=0");
                        writer.WriteLine("Version=2");
                        break;

                    case ".csv":
                        writer.WriteLine("Title,Artist,Album,Duration,Path");
                        break;
                }
            }
        }

        /// <summary>
        /// Tag payload for playable nodes; ToString returns the name so the item reads sensibly
        /// wherever it is turned into text.
        /// </summary>
        private class PlaylistItem
        {
            public string Name { get; set; } = "";
            public string Path { get; set; } = "";
            public override string ToString() => Name;
        }

        /// <summary>
        /// Chooses which controller call PlayPlaylistAsync makes and which status text follows the
        /// name in the title.
        /// </summary>
        private enum PlaylistAction
        {
            PlayNow,
            QueueNext,
            AddToEnd
        }
    }
}
