/*
 * A toolbar of four mutually exclusive view buttons bound to CurrentMode. Each button's click
 * assigns the property, whose setter redraws the checked and bold states and raises
 * ViewModeChanged only when the mode actually changes, so clicking the active button does nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace callevo.UX.Controls
{
    public enum ViewMode
    {
        List,       // Current list/grid view
        Grid,       // Album art grid
        Card,       // Rich card view
        Compact     // Compact list
    }

    public class ViewModeSelector : UserControl
    {
        // Add this override to force proper height
        protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
        {
            // Height requests below 40 are raised to 40; width-only changes pass through.
            if ((specified & BoundsSpecified.Height) == BoundsSpecified.Height)
            {
                height = Math.Max(40, height);
            }
            base.SetBoundsCore(x, y, width, height, specified);
        }

        private ToolStrip toolStrip;
        private ToolStripButton btnListView;
        private ToolStripButton btnGridView;
        private ToolStripButton btnCardView;
        private ToolStripButton btnCompactView;
        private ToolStripSeparator separator;
        private ToolStripLabel lblViewMode;
        /// <summary>
        /// Starts as List, matching the button that is marked checked at construction.
        /// </summary>
        private ViewMode _currentMode = ViewMode.List;

        public event EventHandler<ViewMode> ViewModeChanged;

        public ViewMode CurrentMode
        {
            get => _currentMode;
            set
            {
                // Setting the current mode again raises no event, and the constructor's initial
                // UpdateButtonStates call raises none either.
                if (_currentMode != value)
                {
                    _currentMode = value;
                    UpdateButtonStates();
                    ViewModeChanged?.Invoke(this, value);
                }
            }
        }

        public ViewModeSelector()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            toolStrip = new ToolStrip
            {
                Dock = DockStyle.Fill,
                GripStyle = ToolStripGripStyle.Hidden,
                RenderMode = ToolStripRenderMode.System,
                BackColor = Color.FromArgb(240, 240, 240)
            };

            lblViewMode = new ToolStripLabel
            {
                Text = "View:",
                Font = new Font("Segoe UI", 9F)
            };

            btnListView = new ToolStripButton
            {
                Text = "📋 List",
                ToolTipText = "List View - Detailed columns",
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Checked = true,
                CheckOnClick = false,
            };

            btnGridView = new ToolStripButton
            {
                Text = "⊞ Grid",
                ToolTipText = "Grid View - Album art tiles",
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                CheckOnClick = false,
            };

            btnCardView = new ToolStripButton
            {
                Text = "🎴 Cards",
                ToolTipText = "Card View - Rich metadata cards",
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                CheckOnClick = false,
            };

            btnCompactView = new ToolStripButton
            {
                Text = "▣ Compact",
                ToolTipText = "Compact View - Minimal space",
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                CheckOnClick = false,
            };

            separator = new ToolStripSeparator();

            toolStrip.Items.Add(lblViewMode);
            toolStrip.Items.Add(btnListView);
            toolStrip.Items.Add(btnGridView);
            toolStrip.Items.Add(btnCardView);
            toolStrip.Items.Add(btnCompactView);
            toolStrip.Items.Add(separator);

            // Event handlers
            btnListView.Click += (s, e) => CurrentMode = ViewMode.List;
            btnGridView.Click += (s, e) => CurrentMode = ViewMode.Grid;
            btnCardView.Click += (s, e) => CurrentMode = ViewMode.Card;
            btnCompactView.Click += (s, e) => CurrentMode = ViewMode.Compact;

            this.Controls.Add(toolStrip);
            UpdateButtonStates();
        }

        /// <summary>
        /// Clears all four buttons first so that exactly one is checked and bold afterwards; a mode
        /// value outside the four names leaves none marked.
        /// </summary>
        private void UpdateButtonStates()
        {
            // Reset all button states
            btnListView.Checked = false;
            btnGridView.Checked = false;
            btnCardView.Checked = false;
            btnCompactView.Checked = false;

            // Reset all button fonts to normal
            btnListView.Font = new Font("Segoe UI", 9F);
            btnGridView.Font = new Font("Segoe UI", 9F);
            btnCardView.Font = new Font("Segoe UI", 9F);
            btnCompactView.Font = new Font("Segoe UI", 9F);

            // Set the active button to checked (bold)
            switch (_currentMode)
            {
                case ViewMode.List:
                    btnListView.Checked = true;
                    btnListView.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
                    break;

                case ViewMode.Grid:
                    btnGridView.Checked = true;
                    btnGridView.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
                    break;

                case ViewMode.Card:
                    btnCardView.Checked = true;
                    btnCardView.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
                    break;

                case ViewMode.Compact:
                    btnCompactView.Checked = true;
                    btnCompactView.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Custom buttons are appended after the separator, and UpdateButtonStates never touches
        /// them, so they are outside the checked group.
        /// </summary>
        public void AddCustomButton(string text, string tooltip, Action onClick)
        {
            var button = new ToolStripButton
            {
                Text = text,
                ToolTipText = tooltip,
                DisplayStyle = ToolStripItemDisplayStyle.Text,
            };
            // The action is called on each click with no arguments, and the sender and event data
            // are dropped.
            button.Click += (s, e) => onClick();
            toolStrip.Items.Add(button);
        }
    }
}
