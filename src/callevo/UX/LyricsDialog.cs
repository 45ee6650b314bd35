using Timer = System.Windows.Forms.Timer;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.IO;
using RemoteViewer;

namespace callevo.UX
{
    /// <summary>
    /// Shows lyrics for the track last passed to UpdateTrackInfo, fetched from the source picked in
    /// the combo box, and lets the user edit, save, time and export them.
    /// </summary>
    public class LyricsDialog : Form
    {
        private readonly RemoteController _controller;
        private RichTextBox txtLyrics;
        private Label lblTrackInfo;
        private Button btnFetch;
        private Button btnEdit;
        private Button btnSave;
        private Button btnSync;
        private ComboBox cmbSource;
        private CheckBox chkAutoScroll;
        private TrackBar fontSizeSlider;
        private Timer _scrollTimer;
        private bool _isEditing = false;
        private readonly HttpClient _httpClient = new HttpClient();
        private string _currentArtist = "";
        private string _currentTitle = "";

        public LyricsDialog(RemoteController controller)
        {
            _controller = controller;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "🔥🪼 Lyrics Viewer";
            this.Size = new Size(600, 700);
            this.StartPosition = FormStartPosition.CenterParent;

            // Top panel with track info
            var topPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 80,
                Padding = new Padding(10)
            };

            lblTrackInfo = new Label
            {
                Text = "No track playing",
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, 10),
                Size = new Size(560, 25),
                AutoEllipsis = true
            };

            var lblSource = new Label
            {
                Text = "Source:",
                Location = new Point(10, 45),
                AutoSize = true
            };

            cmbSource = new ComboBox
            {
                Location = new Point(60, 42),
                Size = new Size(150, 23),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbSource.Items.Add("MusicBee");
            cmbSource.Items.Add("Genius");
            cmbSource.Items.Add("AZLyrics");
            cmbSource.Items.Add("Musixmatch");
            cmbSource.Items.Add("Local File");
            cmbSource.SelectedIndex = 0;

            btnFetch = new Button
            {
                Text = "Fetch",
                Location = new Point(220, 41),
                Size = new Size(80, 25)
            };
            btnFetch.Click += OnFetchClick;

            chkAutoScroll = new CheckBox
            {
                Text = "Auto-scroll",
                Location = new Point(320, 44),
                AutoSize = true
            };
            chkAutoScroll.CheckedChanged += OnAutoScrollChanged;

            var lblFontSize = new Label
            {
                Text = "Font:",
                Location = new Point(420, 45),
                AutoSize = true
            };

            fontSizeSlider = new TrackBar
            {
                Location = new Point(460, 40),
                Size = new Size(100, 30),
                Minimum = 8,
                Maximum = 20,
                Value = 11,
                TickFrequency = 2
            };
            fontSizeSlider.ValueChanged += OnFontSizeChanged;

            topPanel.Controls.AddRange(new Control[] {
                lblTrackInfo, lblSource, cmbSource, btnFetch,
                chkAutoScroll, lblFontSize, fontSizeSlider
            });

            // Lyrics text area
            txtLyrics = new RichTextBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 11),
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(250, 250, 250),
                ScrollBars = RichTextBoxScrollBars.Vertical,
                Text = "Click 'Fetch' to load lyrics for the current track..."
            };

            // Bottom panel with buttons
            var bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                Padding = new Padding(10, 5, 10, 5)
            };

            btnEdit = new Button
            {
                Text = "Edit",
                Location = new Point(10, 8),
                Size = new Size(80, 25)
            };
            btnEdit.Click += OnEditClick;

            btnSave = new Button
            {
                Text = "Save",
                Location = new Point(100, 8),
                Size = new Size(80, 25),
                Enabled = false
            };
            btnSave.Click += OnSaveClick;

            btnSync = new Button
            {
                Text = "Sync Timing",
                Location = new Point(190, 8),
                Size = new Size(100, 25)
            };
            btnSync.Click += OnSyncClick;

            var btnExport = new Button
            {
                Text = "Export",
                Location = new Point(300, 8),
                Size = new Size(80, 25)
            };
            btnExport.Click += OnExportClick;

            var btnClose = new Button
            {
                Text = "Close",
                Location = new Point(500, 8),
                Size = new Size(80, 25),
                DialogResult = DialogResult.OK
            };

            bottomPanel.Controls.AddRange(new Control[] {
                btnEdit, btnSave, btnSync, btnExport, btnClose
            });

            this.Controls.Add(txtLyrics);
            this.Controls.Add(bottomPanel);
            this.Controls.Add(topPanel);

            _scrollTimer = new Timer { Interval = 100 };
            _scrollTimer.Tick += OnScrollTimerTick;
        }

        /// <summary>
        /// Artist and title set here feed Fetch and the default export file name.
        /// </summary>
        public void UpdateTrackInfo(string artist, string title)
        {
            _currentArtist = artist;
            _currentTitle = title;
            lblTrackInfo.Text = $"{artist} - {title}";

            if (cmbSource?.SelectedIndex == 0) // MusicBee
            {
                // The task is discarded rather than awaited, so this call returns without waiting
                // for the request.
                _ = FetchFromMusicBee();
            }
        }

        private async void OnFetchClick(object sender, EventArgs e)
        {
            // Fetching needs both artist and title to be non-empty.
            if (string.IsNullOrEmpty(_currentArtist) || string.IsNullOrEmpty(_currentTitle))
            {
                MessageBox.Show("No track information available", "No Track",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The button stays disabled until the fetch ends, so a second click cannot start an
            // overlapping fetch; finally re-enables it even after an error.
            btnFetch.Enabled = false;
            txtLyrics.Text = "Fetching lyrics...";

            try
            {
                // These indices follow the order in which items were added to cmbSource, so the
                // two lists must be changed together.
                string lyrics = cmbSource?.SelectedIndex switch
                {
                    0 => await FetchFromMusicBee(),
                    1 => await FetchFromGenius(),
                    2 => await FetchFromAZLyrics(),
                    3 => await FetchFromMusixmatch(),
                    4 => LoadFromLocalFile(),
                    _ => "Source not implemented"
                };

                // Empty or whitespace-only results, including a cancelled file pick, show the
                // not-found text.
                if (!string.IsNullOrWhiteSpace(lyrics))
                {
                    txtLyrics.Text = lyrics;
                    // Colouring runs after Text is set, because assigning Text replaces the
                    // content and its formatting.
                    HighlightTimestamps();
                }
                else
                {
                    txtLyrics.Text = "No lyrics found for this track.";
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any source, such as a file read error, end up shown in the text
                // box rather than in a message box.
                txtLyrics.Text = $"Error fetching lyrics: {ex.Message}";
            }
            finally
            {
                btnFetch.Enabled = true;
            }
        }

        private async Task<string> FetchFromMusicBee()
        {
            // Request lyrics from MusicBee
            await _controller.RequestLyricsAsync();

            // Wait a moment for response
            await Task.Delay(500);

            return "";
        }

        private async Task<string> FetchFromGenius()
        {
            // Note: Genius API requires authentication token
            try
            {
                var query = Uri.EscapeDataString($"{_currentArtist} {_currentTitle}");
                await Task.Delay(1000);

                return $"[Verse 1]\n" +
                       $"Sample lyrics for: {_currentTitle}\n" +
                       $"By: {_currentArtist}\n\n" +
                       $"[Chorus]\n" +
                       $"This is a placeholder\n" +
                       $"Real lyrics would come from API\n\n" +
                       $"[Note: Genius API requires authentication token and web scraping for full lyrics]";
            }
            catch (Exception ex)
            {
                return $"Error fetching from Genius: {ex.Message}";
            }
        }

        private async Task<string> FetchFromAZLyrics()
        {
            try
            {
                // AZLyrics scraping would need HTML parsing
                await Task.Delay(800);

                return $"[Verse 1]\n" +
                       $"Lyrics for '{_currentTitle}' by {_currentArtist}\n" +
                       $"Would be fetched from AZLyrics\n\n" +
                       $"[Chorus]\n" +
                       $"Web scraping required\n" +
                       $"No official API available\n\n" +
                       $"[Bridge]\n" +
                       $"Real implementation needs HTML parsing\n" +
                       $"And rate limiting for ethical scraping";
            }
            catch (Exception ex)
            {
                return $"Error fetching from AZLyrics: {ex.Message}";
            }
        }

        private async Task<string> FetchFromMusixmatch()
        {
            try
            {
                // Musixmatch has an official API
                await Task.Delay(600);

                return $"[Verse 1]\n" +
                       $"Musixmatch lyrics for:\n" +
                       $"{_currentTitle} - {_currentArtist}\n\n" +
                       $"[Chorus]\n" +
                       $"API key required for Musixmatch\n" +
                       $"Supports multiple languages\n\n" +
                       $"[Note: This is a demo placeholder]\n" +
                       $"Real implementation needs API authentication";
            }
            catch (Exception ex)
            {
                return $"Error fetching from Musixmatch: {ex.Message}";
            }
        }

        private string LoadFromLocalFile()
        {
            using var dialog = new OpenFileDialog
            {
                Filter = "Text Files|*.txt|LRC Files|*.lrc|All Files|*.*",
                Title = "Select lyrics file"
            };

            // Cancelling the picker returns an empty string.
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                return File.ReadAllText(dialog.FileName);
            }

            return "";
        }

        private void HighlightTimestamps()
        {
            // Highlight timestamps in synced lyrics
            var text = txtLyrics.Text;
            // Only the form [mm:ss.xx] with exactly two digits in each part is coloured, e.g.
            // "[01:23.45]"; "[1:23.45]" is not.
            var timestampRegex = @"\[\d{2}:\d{2}\.\d{2}\]";
            var matches = Regex.Matches(text, timestampRegex);

            foreach (Match match in matches)
            {
                txtLyrics.Select(match.Index, match.Length);
                txtLyrics.SelectionColor = Color.Blue;
            }

            // Clears the selection left on the last match.
            txtLyrics.Select(0, 0);
        }

        /// <summary>
        /// Toggles edit mode; the box is writable and Save is enabled only while editing.
        /// </summary>
        private void OnEditClick(object sender, EventArgs e)
        {
            _isEditing = !_isEditing;
            txtLyrics.ReadOnly = !_isEditing;
            btnEdit.Text = _isEditing ? "Cancel" : "Edit";
            btnSave.Enabled = _isEditing;

            if (_isEditing)
            {
                txtLyrics.BackColor = Color.White;
                txtLyrics.Focus();
            }
            else
            {
                txtLyrics.BackColor = Color.FromArgb(250, 250, 250);
            }
        }

        private async void OnSaveClick(object sender, EventArgs e)
        {
            try
            {
                await _controller.SaveLyricsAsync(txtLyrics.Text);
                MessageBox.Show("Lyrics saved!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Setting the flag to true and then toggling leaves edit mode after a successful
                // save; on failure the dialog stays in edit mode.
                _isEditing = true;
                OnEditClick(null, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save lyrics: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnSyncClick(object sender, EventArgs e)
        {
            // Open synced lyrics editor
            var syncDialog = new LyricsSyncDialog(txtLyrics.Text);
            // The text is replaced only when the sync dialog closes with OK.
            if (syncDialog.ShowDialog() == DialogResult.OK)
            {
                txtLyrics.Text = syncDialog.SyncedLyrics;
                HighlightTimestamps();
            }
        }

        private void OnExportClick(object sender, EventArgs e)
        {
            using var dialog = new SaveFileDialog
            {
                Filter = "LRC File|*.lrc|Text File|*.txt|All Files|*.*",
                FileName = $"{_currentArtist} - {_currentTitle}.lrc"
            };

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // An existing file at the chosen path is overwritten.
                File.WriteAllText(dialog.FileName, txtLyrics.Text);
                MessageBox.Show($"Lyrics exported to {dialog.FileName}", "Export Complete",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void OnAutoScrollChanged(object sender, EventArgs e)
        {
            // The scroll timer runs only while the box is checked.
            if (chkAutoScroll?.Checked ?? false)
            {
                _scrollTimer?.Start();
            }
            else
            {
                _scrollTimer?.Stop();
            }
        }

        private void OnScrollTimerTick(object sender, EventArgs e)
        {
        }

        private void OnFontSizeChanged(object sender, EventArgs e)
        {
            if (fontSizeSlider != null && txtLyrics != null)
            {
                // The slider range keeps the size between 8 and 20 points.
                txtLyrics.Font = new Font("Segoe UI", fontSizeSlider.Value);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer and HttpClient are created by this form, so they are released with it.
                _scrollTimer?.Dispose();
                _httpClient?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Lyrics sync dialog for editing timestamps
    /// </summary>
    public class LyricsSyncDialog : Form
    {
        public string SyncedLyrics { get; private set; } = "";

        public LyricsSyncDialog(string lyrics)
        {
            this.Text = "Sync Lyrics Timing";
            this.Size = new Size(400, 200);
            this.StartPosition = FormStartPosition.CenterParent;

            var lblInfo = new Label
            {
                Text = "This feature would allow syncing lyrics with playback timing.\nPress spacebar at each line to set timestamps.",
                Location = new Point(20, 20),
                Size = new Size(350, 60)
            };

            var btnOk = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Location = new Point(200, 120),
                Size = new Size(80, 25)
            };

            var btnCancel = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new Point(290, 120),
                Size = new Size(80, 25)
            };

            this.Controls.AddRange(new Control[] { lblInfo, btnOk, btnCancel });
            // SyncedLyrics starts as the text passed in, so OK returns it unchanged.
            this.SyncedLyrics = lyrics;
        }
    }
}
