/*
 * Provides a search field that reports the query once the user pauses typing, along with a scope
 * choice and a result-count label. Each edit restarts a 300 ms timer, and SearchTextChanged is
 * raised only when the timer fires with text that differs from the last text reported. Enter fires
 * the timer path at once, and Escape or the clear button empties the box and raises SearchCleared.
 * Changing the scope re-raises the current text immediately, and the host then sets ResultCount,
 * which rewrites the "Searching..." label shown while typing.
 */
using Timer = System.Windows.Forms.Timer;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace callevo.UX.Controls
{
    public class FilterSearchBox : UserControl
    {
        private TextBox searchBox;
        private Button clearButton;
        private Label searchIcon;
        private Label resultCountLabel;
        private ComboBox scopeSelector;
        private Timer debounceTimer;
        private int _resultCount;
        /// <summary>
        /// Holds the text last sent through the timer path, so identical text is not reported
        /// twice.
        /// </summary>
        private string lastSearchText = "";

        protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
        {
            // Enforce a minimum height whenever the height is being set
            if ((specified & BoundsSpecified.Height) != 0)
            {
                // Heights below 40 are raised to 40; width and position pass through unchanged.
                height = Math.Max(40, height); // Minimum height for usability
            }
            base.SetBoundsCore(x, y, width, height, specified);
        }

        public event EventHandler<string> SearchTextChanged;
        public event EventHandler SearchCleared;

        public string SearchText
        {
            get => searchBox.Text;
            set => searchBox.Text = value;
        }

        /// <summary>
        /// Falls back to the first scope name when nothing is selected.
        /// </summary>
        public string SearchScope => scopeSelector.SelectedItem?.ToString() ?? "Current View";
        
        public int ResultCount
        {
            get => _resultCount;
            set
            {
                _resultCount = value;
                // Assigning the count rewrites the label's text but not its visibility, which
                // OnSearchTextChanged controls.
                UpdateResultCount();
            }
        }

        public FilterSearchBox()
        {
            debounceTimer = new Timer();
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.BackColor = System.Drawing.Color.White;
            this.BorderStyle = BorderStyle.FixedSingle;

            // Search icon
            searchIcon = new Label
            {
                Text = "🔍",
                Font = new Font("Segoe UI", 12),
                Size = new Size(36, 36),
                Location = new Point(2, 2),
                TextAlign = ContentAlignment.MiddleCenter
            };
            // Search box - larger for bigger control
            searchBox = new TextBox
            {
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 11),
                PlaceholderText = "Type to search...",
                Dock = DockStyle.None
            };
            searchBox.TextChanged += OnSearchTextChanged;
            searchBox.KeyDown += OnSearchKeyDown;

            // Clear button - larger
            clearButton = new Button
            {
                Text = "✕",
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Size = new Size(24, 24),
                Location = new Point(240, 3),
                Visible = false,
                Cursor = Cursors.Hand
            };
            clearButton.FlatAppearance.BorderSize = 0;
            clearButton.Click += OnClearClick;

            // Result count label - more space
            resultCountLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 8),
                ForeColor = System.Drawing.Color.Gray,
                Size = new Size(80, 28),
                Location = new Point(270, 2),
                TextAlign = ContentAlignment.MiddleLeft,
                Visible = false
            };

            // Scope selector - better positioned
            scopeSelector = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 8),
                Size = new Size(100, 24),
                Location = new Point(355, 4)
            };
            scopeSelector.Items.Add("Current View");
            scopeSelector.Items.Add("All Artists");
            scopeSelector.Items.Add("All Albums");
            scopeSelector.Items.Add("All Tracks");
            scopeSelector.Items.Add("Everything");
            scopeSelector.SelectedIndex = 0;
            scopeSelector.SelectedIndexChanged += OnScopeChanged;

            // Debounce timer
            debounceTimer = new Timer { Interval = 300 };
            debounceTimer.Tick += OnDebounceTimerTick;

            // Add controls
            this.Controls.AddRange(new Control[] { searchIcon, searchBox, clearButton, resultCountLabel, scopeSelector });

            // Handle resize
            this.Resize += OnResize;
            OnResize(this, EventArgs.Empty);
        }

        private void OnSearchTextChanged(object sender, EventArgs e)
        {
            clearButton.Visible = !string.IsNullOrEmpty(searchBox.Text);

            // Debounce the search
            debounceTimer.Stop();
            // Stopping and starting restarts the countdown, so a burst of keystrokes produces one
            // tick 300 ms after the last one.
            debounceTimer.Start();
            
            // Show searching indicator
            if (!string.IsNullOrEmpty(searchBox.Text))
            {
                resultCountLabel.Text = "Searching...";
                resultCountLabel.Visible = true;
            }
            else
            {
                resultCountLabel.Visible = false;
            }
        }

        private void OnDebounceTimerTick(object sender, EventArgs e)
        {
            debounceTimer.Stop();

            // Only trigger search if text has changed
            if (searchBox.Text != lastSearchText)
            {
                lastSearchText = searchBox.Text;
                SearchTextChanged?.Invoke(this, searchBox.Text);
            }
        }

        private void OnClearClick(object sender, EventArgs e)
        {
            // Clear fires TextChanged, which restarts the debounce timer, so if non-empty text had
            // been reported, a SearchTextChanged with an empty string follows 300 ms after
            // SearchCleared.
            searchBox.Clear();
            searchBox.Focus();
            ResultCount = 0;
            SearchCleared?.Invoke(this, EventArgs.Empty);
        }

        private void OnScopeChanged(object sender, EventArgs e)
        {
            // Re-trigger search with new scope
            if (!string.IsNullOrEmpty(searchBox.Text))
            {
                // Raised directly, skipping both the debounce and the lastSearchText check,
                // because the scope changed even though the text did not.
                SearchTextChanged?.Invoke(this, searchBox.Text);
            }
        }

        private void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                OnClearClick(null, EventArgs.Empty);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Enter)
            {
                debounceTimer.Stop();
                // Runs the tick handler at once, so Enter still reports nothing when the text
                // equals the last reported text.
                OnDebounceTimerTick(null, EventArgs.Empty);
                e.Handled = true;
            }
        }

        private void UpdateResultCount()
        {
            if (_resultCount > 0)
            {
                // N0 adds group separators and no decimals; for example, 1234 shows as "1,234
                // results" in an English culture.
                resultCountLabel.Text = $"{_resultCount:N0} results";
                resultCountLabel.ForeColor = System.Drawing.Color.Green;
            }
            else if (!string.IsNullOrEmpty(searchBox.Text))
            {
                // This branch covers a zero or negative count while text is present.
                resultCountLabel.Text = "No results";
                resultCountLabel.ForeColor = System.Drawing.Color.Red;
            }
            else
            {
                resultCountLabel.Text = "";
            }
        }

        private void OnResize(object sender, EventArgs e)
        {
            // Skips layout before the text box exists or while the control has no height.
            if (searchBox != null && this.Height > 0)
            {
                // Calculate vertical centering for larger control
                int textBoxHeight = Math.Min(24, this.Height - 8);
                // At height 40 the text box is 24 high at top 8; at width 600 the search box spans
                // 40 to 380, the clear button sits at 385, the count label at 414 and the scope
                // selector at 495.
                int topOffset = (this.Height - textBoxHeight) / 2;
                
                // Adjust for larger icon
                searchBox.SetBounds(40, topOffset, Width - 260, textBoxHeight);
                clearButton.Location = new Point(searchBox.Right + 5, topOffset);
                resultCountLabel.Location = new Point(clearButton.Right + 5, topOffset);
                scopeSelector.Location = new Point(Width - scopeSelector.Width - 5, topOffset);
                
                // Resize icon
                searchIcon.Size = new Size(36, Height - 4);
            }
        }

        public void FocusSearchBox()
        {
            searchBox.Focus();
            // Selecting all lets the next keystroke replace the previous query.
            searchBox.SelectAll();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The base class disposes child controls, but the timer is a component outside
                // Controls, so it is disposed here.
                debounceTimer?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
