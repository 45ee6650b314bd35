/*
 * A horizontal strip of filter inputs: a year slider, a drop-down genre checklist, rating and
 * quality combos, favourites and downloaded toggles, saved filter names and a reset button. Each
 * input's change handler funnels into OnFilterChanged, which turns combo indexes into the
 * MinRating and MinBitrate numbers and raises FiltersChanged; subscribers then read the public
 * properties. Genre checks go through a posted callback, so SelectedGenres is rebuilt after the
 * check state has settled. Reset pushes every input back to its starting value and raises
 * FiltersReset last.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace callevo.UX.Controls
{
    public class QuickFiltersBar : UserControl
    {
        // Add this override to force proper height
        protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
        {
            // Only a height that is being set is raised to at least 55, so a request of 30 becomes
            // 55, while a width-only resize passes through untouched.
            if ((specified & BoundsSpecified.Height) == BoundsSpecified.Height)
            {
                height = Math.Max(55, height);
            }
            base.SetBoundsCore(x, y, width, height, specified);
        }

        private FlowLayoutPanel filterPanel;
        private TrackBar yearSlider;
        private Label yearLabel;
        private CheckedListBox genreList;
        private ComboBox ratingFilter;
        private ComboBox bitrateFilter;
        private CheckBox chkFavoritesOnly;
        private CheckBox chkDownloadedOnly;
        private Button btnResetFilters;
        private Button btnSaveFilter;
        private ComboBox savedFiltersCombo;

        public int MinYear { get; private set; } = 1950;
        public int MaxYear { get; private set; } = DateTime.Now.Year;
        /// <summary>
        /// The same list instance is cleared and refilled rather than replaced, so a caller holding
        /// it sees later changes.
        /// </summary>
        public List<string> SelectedGenres { get; private set; } = new List<string>();
        public int MinRating { get; private set; } = 0;
        public int MinBitrate { get; private set; } = 0;
        public bool FavoritesOnly => chkFavoritesOnly.Checked;
        public bool DownloadedOnly => chkDownloadedOnly.Checked;

        public event EventHandler FiltersChanged;
        public event EventHandler FiltersReset;

        public QuickFiltersBar()
        {
            genreList = new CheckedListBox();
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.BackColor = Color.FromArgb(248, 248, 248);
            this.BorderStyle = BorderStyle.FixedSingle;

            filterPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(10, 8, 10, 8)
            };

            // Year slider
            var yearPanel = new Panel { Size = new Size(200, 32) };
            yearLabel = new Label
            {
                Text = $"Year: {MinYear}-{MaxYear}",
                Font = new Font("Segoe UI", 8F),
                Size = new Size(90, 20),
                Location = new Point(0, 0)
            };
            yearSlider = new TrackBar
            {
                Minimum = 1950,
                Maximum = DateTime.Now.Year,
                Value = 2000,
                Size = new Size(105, 32),
                Location = new Point(95, 0),
                TickFrequency = 10
            };
            yearSlider.ValueChanged += OnYearChanged;
            yearPanel.Controls.AddRange(new Control[] { yearLabel, yearSlider });

            // Genre filter
            var genrePanel = new Panel { Size = new Size(150, 32) };
            var genreLabel = new Label
            {
                Text = "Genres:",
                Font = new Font("Segoe UI", 8F),
                Size = new Size(45, 20),
                Location = new Point(0, 6)
            };
            var genreButton = new Button
            {
                Text = "Select ▼",
                Font = new Font("Segoe UI", 8F),
                Size = new Size(100, 24),
                Location = new Point(48, 3),
                FlatStyle = FlatStyle.Flat
            };
            genreButton.Click += OnGenreButtonClick;
            genrePanel.Controls.AddRange(new Control[] { genreLabel, genreButton });

            // Rating filter
            var ratingPanel = new Panel { Size = new Size(120, 32) };
            var ratingLabel = new Label
            {
                Text = "Rating:",
                Font = new Font("Segoe UI", 8F),
                Size = new Size(40, 20),
                Location = new Point(0, 6)
            };
            ratingFilter = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 8F),
                Size = new Size(75, 24),
                Location = new Point(43, 3)
            };
            ratingFilter.Items.Add("Any");
            ratingFilter.Items.Add("★+");
            ratingFilter.Items.Add("★★+");
            ratingFilter.Items.Add("★★★+");
            ratingFilter.Items.Add("★★★★+");
            ratingFilter.Items.Add("★★★★★");
            ratingFilter.SelectedIndex = 0;
            ratingFilter.SelectedIndexChanged += OnFilterChanged;
            ratingPanel.Controls.AddRange(new Control[] { ratingLabel, ratingFilter });

            // Bitrate filter
            var bitratePanel = new Panel { Size = new Size(130, 32) };
            var bitrateLabel = new Label
            {
                Text = "Quality:",
                Font = new Font("Segoe UI", 8F),
                Size = new Size(45, 20),
                Location = new Point(0, 6)
            };
            bitrateFilter = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 8F),
                Size = new Size(80, 24),
                Location = new Point(48, 3)
            };
            bitrateFilter.Items.Add("Any");
            bitrateFilter.Items.Add("128k+");
            bitrateFilter.Items.Add("192k+");
            bitrateFilter.Items.Add("256k+");
            bitrateFilter.Items.Add("320k+");
            bitrateFilter.Items.Add("Lossless");
            bitrateFilter.SelectedIndex = 0;
            bitrateFilter.SelectedIndexChanged += OnFilterChanged;
            bitratePanel.Controls.AddRange(new Control[] { bitrateLabel, bitrateFilter });

            // Toggles
            chkFavoritesOnly = new CheckBox
            {
                Text = "★ Favorites",
                Font = new Font("Segoe UI", 8F),
                AutoSize = true,
                Padding = new Padding(5, 8, 5, 0)
            };
            chkFavoritesOnly.CheckedChanged += OnFilterChanged;

            chkDownloadedOnly = new CheckBox
            {
                Text = "💾 Downloaded",
                Font = new Font("Segoe UI", 8F),
                AutoSize = true,
                Padding = new Padding(5, 8, 5, 0)
            };
            chkDownloadedOnly.CheckedChanged += OnFilterChanged;

            // Saved Filters
            var filtersPanel = new Panel { Size = new Size(150, 32) };
            savedFiltersCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 8F),
                Size = new Size(100, 24),
                Location = new Point(0, 3)
            };
            savedFiltersCombo.Items.Add("Custom Filters...");
            savedFiltersCombo.SelectedIndexChanged += OnSavedFilterSelected;

            btnSaveFilter = new Button
            {
                Text = "💾",
                Font = new Font("Segoe UI", 8F),
                Size = new Size(24, 24),
                Location = new Point(105, 3),
                FlatStyle = FlatStyle.Flat
            };
            btnSaveFilter.Click += OnSaveFilter;
            filtersPanel.Controls.AddRange(new Control[] { savedFiltersCombo, btnSaveFilter });

            // Reset button
            btnResetFilters = new Button
            {
                Text = "🔄 Reset",
                Font = new Font("Segoe UI", 8F),
                Size = new Size(60, 24),
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(10, 5, 5, 5)
            };
            btnResetFilters.Click += OnResetFilters;

            filterPanel.Controls.AddRange(new Control[] {
                yearPanel,
                CreateSeparator(),
                genrePanel,
                CreateSeparator(),
                ratingPanel,
                CreateSeparator(),
                bitratePanel,
                CreateSeparator(),
                chkFavoritesOnly,
                chkDownloadedOnly,
                CreateSeparator(),
                filtersPanel,
                btnResetFilters
            });

            this.Controls.Add(filterPanel);
            InitializeGenreList();
        }

        private void InitializeGenreList()
        {
            // The list belongs to this control rather than the flow panel, so it is not reflowed, and
            // moves to the form when opened so the bar's bounds do not clip it. BringToFront keeps it above the panel.
            genreList = new CheckedListBox
            {
                Font = new Font("Segoe UI", 8F),
                CheckOnClick = true,
                Visible = false,
                BorderStyle = BorderStyle.FixedSingle,
                Size = new Size(150, 120)
            };
            genreList.Items.AddRange(new object[] {
                "Rock", "Pop", "Electronic", "Hip Hop", "R&B",
                "Country", "Jazz", "Classical", "Metal", "Folk",
                "Blues", "Reggae", "Latin", "World", "Soundtrack"
            });
            // Leave hides the list once focus moves elsewhere, which pairs with the Focus call
            // made when it is shown.
            genreList.ItemCheck += OnGenreItemCheck;
            genreList.Leave += (s, e) => genreList.Visible = false;
            // Once opened it lives on the form, so it goes with this control rather than with its parent.
            Disposed += (s, e) => genreList.Dispose();
            this.Controls.Add(genreList);
            genreList.BringToFront();
        }

        private Label CreateSeparator()
        {
            return new Label
            {
                Text = "|",
                ForeColor = Color.LightGray,
                AutoSize = true,
                Padding = new Padding(5, 8, 5, 0)
            };
        }

        private void OnYearChanged(object sender, EventArgs e)
        {
            MinYear = yearSlider.Value;
            // With the slider at 2000 the label reads "Year: 2000+", and only MinYear moves with
            // the slider.
            yearLabel.Text = $"Year: {MinYear}+";
            OnFilterChanged(sender, e);
        }

        private void OnGenreButtonClick(object sender, EventArgs e)
        {
            if (sender is Button btn)
            {
                // Falls back to this control when it is not yet on a form; moving the list onto
                // the host lets it extend past the bar's own bounds.
                Control host = (Control)FindForm() ?? this;
                if (genreList.Parent != host) host.Controls.Add(genreList);
                // The button's bottom-left corner is converted to screen and then to host
                // coordinates, so the list opens directly under the button however deeply the bar
                // is nested.
                genreList.Location = host.PointToClient(btn.PointToScreen(new Point(0, btn.Height)));
                genreList.BringToFront();
                genreList.Visible = !genreList.Visible;
                if (genreList.Visible) genreList.Focus();
            }
        }

        private void OnGenreItemCheck(object sender, ItemCheckEventArgs e)
        {
            // ItemCheck fires before CheckedItems reflects the new state, so the rebuild is posted
            // to run after the change has been applied.
            this.BeginInvoke(new Action(() =>
            {
                SelectedGenres.Clear();
                foreach (var item in genreList.CheckedItems)
                {
                    SelectedGenres.Add(item.ToString() ?? "");
                }
                OnFilterChanged(sender, EventArgs.Empty);
            }));
        }

        /// <summary>
        /// Turns the two combo indexes into numbers: the rating index equals the star count, so
        /// "★★★+" at index 3 gives MinRating 3 and no selection gives 0; quality index 2 gives 192,
        /// and an index outside the table keeps the previous MinBitrate.
        /// </summary>
        private void OnFilterChanged(object sender, EventArgs e)
        {
            // Update rating
            MinRating = ratingFilter.SelectedIndex > 0 ? ratingFilter.SelectedIndex : 0;

            // Update bitrate
            MinBitrate = bitrateFilter.SelectedIndex switch
            {
                0 => 0,
                1 => 128,
                2 => 192,
                3 => 256,
                4 => 320,
                5 => 9999, // Lossless marker
                _ => MinBitrate
            };

            // Raised on every call, including calls where nothing changed, such as picking a saved
            // filter name.
            FiltersChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each assignment that actually changes a control fires that control's handler, so a reset
        /// can raise FiltersChanged several times before FiltersReset; unchecking genres queues
        /// rebuilds that run after this method returns.
        /// </summary>
        public void OnResetFilters(object sender, EventArgs e)
        {
            yearSlider.Value = 1950;
            ratingFilter.SelectedIndex = 0;
            bitrateFilter.SelectedIndex = 0;
            chkFavoritesOnly.Checked = false;
            chkDownloadedOnly.Checked = false;

            for (int i = 0; i < genreList.Items.Count; i++)
            {
                genreList.SetItemChecked(i, false);
            }
            SelectedGenres.Clear();

            FiltersReset?.Invoke(this, EventArgs.Empty);
        }

        private void OnSaveFilter(object sender, EventArgs e)
        {
            // Only the typed name is added to the combo; no filter values are stored with it.
            using var dialog = new SaveFilterDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                savedFiltersCombo.Items.Add(dialog.FilterName);
            }
        }

        private void OnSavedFilterSelected(object sender, EventArgs e)
        {
            // Index 0 is the "Custom Filters..." placeholder; picking a saved name re-raises
            // FiltersChanged with the bar's current inputs.
            if (savedFiltersCombo.SelectedIndex > 0)
            {
                OnFilterChanged(sender, EventArgs.Empty);
            }
        }

        public void SetGenres(IEnumerable<string> genres)
        {
            // Checked before clearing because replacing the items drops every check;
            // FiltersChanged is raised only when that actually discarded a selection.
            bool hadSelection = SelectedGenres.Count > 0;
            genreList.Items.Clear();
            SelectedGenres.Clear();
            genreList.Items.AddRange(genres.ToArray());
            if (hadSelection) OnFilterChanged(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Modal name prompt; the Save and Cancel buttons carry DialogResult values, so clicking either
    /// one closes the dialog and ShowDialog returns that result.
    /// </summary>
    internal class SaveFilterDialog : Form
    {
        private TextBox txtName;
        public string FilterName => txtName.Text;

        public SaveFilterDialog()
        {
            this.Text = "Save Filter";
            this.Size = new Size(300, 120);
            this.StartPosition = FormStartPosition.CenterParent;

            var lblName = new Label { Text = "Filter Name:", Location = new Point(10, 15), Size = new Size(80, 20) };
            txtName = new TextBox { Location = new Point(95, 12), Size = new Size(175, 24) };

            var btnOK = new Button { Text = "Save", DialogResult = DialogResult.OK, Location = new Point(120, 45), Size = new Size(75, 25) };
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(200, 45), Size = new Size(75, 25) };

            this.Controls.AddRange(new Control[] { lblName, txtName, btnOK, btnCancel });
        }
    }
}
