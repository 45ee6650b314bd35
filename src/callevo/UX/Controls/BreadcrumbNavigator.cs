/*
 * Shows a horizontal trail of clickable labels next to Back, Forward and Home buttons, and keeps
 * browser-style history made of whole-trail snapshots. The items list and the panel's labels and '
 * ▶ ' separators are kept in step: each level after the first adds a separator and then its label.
 * AddLevel and NavigateToLevel push a copy of the current trail onto the back stack and clear the
 * forward stack. GoBack and GoForward move snapshots between the two stacks and rebuild the panel
 * through RestoreState. The host learns of user actions through ItemClicked, BackClicked,
 * ForwardClicked and HomeClicked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace callevo.UX.Controls
{
    public class BreadcrumbNavigator : UserControl
    {
        private Button btnBack = null!;
        private Button btnForward = null!;
        private Button btnHome = null!;
        private FlowLayoutPanel breadcrumbPanel = null!;
        
        protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
        {
            // Ensure minimum height for proper button display
            if ((specified & BoundsSpecified.Height) != 0)
            {
                // The buttons are 36 px tall and sit at y = 2, so 40 px keeps them fully visible.
                height = Math.Max(40, height);
            }
            base.SetBoundsCore(x, y, width, height, specified);
        }
        /// <summary>
        /// Parallel to breadcrumbLabels; the panel holds the same labels interleaved with
        /// separators.
        /// </summary>
        private readonly List<BreadcrumbItem> items = new List<BreadcrumbItem>();
        private readonly List<Label> breadcrumbLabels = new List<Label>();
        /// <summary>
        /// Each entry is a full snapshot of the trail, not a single step.
        /// </summary>
        private readonly Stack<NavigationState> navigationHistory = new Stack<NavigationState>();
        private readonly Stack<NavigationState> forwardHistory = new Stack<NavigationState>();
        
        public event EventHandler<BreadcrumbItem>? ItemClicked;
        public event EventHandler? BackClicked;
        public event EventHandler? ForwardClicked;
        public event EventHandler? HomeClicked;
        
        public bool CanGoBack => navigationHistory.Count > 0;
        public bool CanGoForward => forwardHistory.Count > 0;

        public BreadcrumbNavigator()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            BackColor = Color.FromArgb(245, 245, 245);
            
            // Back button
            btnBack = new Button
            {
                Text = "◀",
                Size = new Size(36, 36),
                Location = new Point(2, 2),
                FlatStyle = FlatStyle.Flat,
                Enabled = false
            };
            btnBack.FlatAppearance.BorderSize = 0;
            btnBack.Click += OnBackClick;
            
            // Forward button
            btnForward = new Button
            {
                Text = "▶",
                Size = new Size(36, 36),
                Location = new Point(40, 2),
                FlatStyle = FlatStyle.Flat,
                Enabled = false
            };
            btnForward.FlatAppearance.BorderSize = 0;
            btnForward.Click += OnForwardClick;
            
            // Home button
            btnHome = new Button
            {
                Text = "🏠",
                Size = new Size(36, 36),
                Location = new Point(78, 2),
                FlatStyle = FlatStyle.Flat
            };
            btnHome.FlatAppearance.BorderSize = 0;
            btnHome.Click += OnHomeClick;
            
            // Breadcrumb panel
            breadcrumbPanel = new FlowLayoutPanel
            {
                Location = new Point(118, 2),
                Size = new Size(Width - 125, 36),
                AutoScroll = false,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            
            Controls.AddRange(new Control[] { btnBack, btnForward, btnHome, breadcrumbPanel });
        }
        
        public void AddLevel(string text, object? tag = null)
        {
            // Save current state to history before adding new level
            if (items.Count > 0)
            {
                // Nothing is pushed while the trail is empty, so adding the first level creates no
                // Back step; new navigation discards forward history, as a browser does.
                navigationHistory.Push(new NavigationState(new List<BreadcrumbItem>(items)));
                forwardHistory.Clear();
            }
            
            var item = new BreadcrumbItem(text, tag);
            items.Add(item);
            
            // A separator goes before every label except the first, and NavigateToLevel relies on
            // this when it removes controls in pairs.
            if (breadcrumbLabels.Count > 0)
            {
                // Add separator
                var separator = new Label
                {
                    Text = " ▶ ",
                    AutoSize = true,
                    ForeColor = Color.Gray,
                    Font = new Font("Segoe UI", 9F)
                };
                breadcrumbPanel.Controls.Add(separator);
            }
            
            var label = new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Underline),
                ForeColor = Color.Blue,
                Cursor = Cursors.Hand,
                Tag = item
            };
            
            // The hover-colour handlers capture this particular label instance.
            label.Click += OnBreadcrumbClick;
            label.MouseEnter += (s, e) => label.ForeColor = Color.DarkBlue;
            label.MouseLeave += (s, e) => label.ForeColor = Color.Blue;
            
            breadcrumbLabels.Add(label);
            breadcrumbPanel.Controls.Add(label);
            
            UpdateNavigationButtons();
        }
        public void NavigateToLevel(int levelIndex)
        {
            if (levelIndex < 0 || levelIndex >= items.Count)
                return;
                
            // Save current state before navigation
            navigationHistory.Push(new NavigationState(new List<BreadcrumbItem>(items)));
            forwardHistory.Clear();
            
            // Example: for the trail A ▶ B ▶ C and a levelIndex of 0, the loop removes C's label
            // and separator, then B's, leaving only A's label in the panel.
            while (items.Count > levelIndex + 1)
            {
                items.RemoveAt(items.Count - 1);
                
                if (breadcrumbPanel.Controls.Count > 0)
                {
                    breadcrumbPanel.Controls.RemoveAt(breadcrumbPanel.Controls.Count - 1);
                    if (breadcrumbPanel.Controls.Count > 0)
                        breadcrumbPanel.Controls.RemoveAt(breadcrumbPanel.Controls.Count - 1);
                }
                
                if (breadcrumbLabels.Count > 0)
                    breadcrumbLabels.RemoveAt(breadcrumbLabels.Count - 1);
            }
            
            UpdateNavigationButtons();
        }
        
        /// <summary>
        /// The history stacks are left intact, so Back can still restore a trail after Clear or
        /// Home.
        /// </summary>
        public void Clear()
        {
            items.Clear();
            breadcrumbLabels.Clear();
            breadcrumbPanel.Controls.Clear();
            UpdateNavigationButtons();
        }
        
        public void GoBack()
        {
            if (CanGoBack)
            {
                // The current trail goes onto the forward stack before the older one replaces it,
                // so GoForward can return to it.
                forwardHistory.Push(new NavigationState(new List<BreadcrumbItem>(items)));
                var state = navigationHistory.Pop();
                RestoreState(state);
                BackClicked?.Invoke(this, EventArgs.Empty);
            }
        }
        
        public void GoForward()
        {
            if (CanGoForward)
            {
                navigationHistory.Push(new NavigationState(new List<BreadcrumbItem>(items)));
                var state = forwardHistory.Pop();
                RestoreState(state);
                ForwardClicked?.Invoke(this, EventArgs.Empty);
            }
        }
        
        /// <summary>
        /// Rebuilds labels and separators the same way AddLevel does but touches neither history
        /// stack; the Clear call at the start also refreshes the buttons.
        /// </summary>
        private void RestoreState(NavigationState state)
        {
            Clear();
            
            foreach (var item in state.Items)
            {
                items.Add(item);
                
                if (breadcrumbLabels.Count > 0)
                {
                    var separator = new Label
                    {
                        Text = " ▶ ",
                        AutoSize = true,
                        ForeColor = Color.Gray,
                        Font = new Font("Segoe UI", 9F)
                    };
                    breadcrumbPanel.Controls.Add(separator);
                }
                
                var label = new Label
                {
                    Text = item.Text,
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9F, FontStyle.Underline),
                    ForeColor = Color.Blue,
                    Cursor = Cursors.Hand,
                    Tag = item
                };
                
                label.Click += OnBreadcrumbClick;
                label.MouseEnter += (s, e) => label.ForeColor = Color.DarkBlue;
                label.MouseLeave += (s, e) => label.ForeColor = Color.Blue;
                
                breadcrumbLabels.Add(label);
                breadcrumbPanel.Controls.Add(label);
            }
            
            UpdateNavigationButtons();
        }
        
        private void UpdateNavigationButtons()
        {
            btnBack.Enabled = CanGoBack;
            btnForward.Enabled = CanGoForward;
        }
        
        private void OnBreadcrumbClick(object? sender, EventArgs e)
        {
            // The label's Tag holds its BreadcrumbItem; IndexOf compares by reference, because
            // BreadcrumbItem does not override Equals.
            if (sender is Label label && label.Tag is BreadcrumbItem item)
            {
                int index = items.IndexOf(item);
                // Clicking the last (current) item does nothing; only earlier levels trigger
                // navigation and ItemClicked.
                if (index >= 0 && index < items.Count - 1)
                {
                    NavigateToLevel(index);
                    ItemClicked?.Invoke(this, item);
                }
            }
        }
        
        private void OnBackClick(object? sender, EventArgs e)
        {
            GoBack();
        }
        
        private void OnForwardClick(object? sender, EventArgs e)
        {
            GoForward();
        }
        
        private void OnHomeClick(object? sender, EventArgs e)
        {
            // Home empties the trail without pushing a snapshot.
            Clear();
            HomeClicked?.Invoke(this, EventArgs.Empty);
        }
        
        /// <summary>
        /// ProcessCmdKey sees these key combinations even when a child button or label has focus,
        /// and reports them as handled even when there is no history to move through.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Alt+Left = Back
            if (keyData == (Keys.Alt | Keys.Left))
            {
                GoBack();
                return true;
            }
            
            // Alt+Right = Forward
            if (keyData == (Keys.Alt | Keys.Right))
            {
                GoForward();
                return true;
            }
            
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
    
    public class BreadcrumbItem
    {
        public string Text { get; }
        public object? Tag { get; }
        
        public BreadcrumbItem(string text, object? tag = null)
        {
            Text = text;
            Tag = tag;
        }
    }
    
    internal class NavigationState
    {
        public List<BreadcrumbItem> Items { get; }
        
        public NavigationState(List<BreadcrumbItem> items)
        {
            // Copies the list so the snapshot is unaffected when the live items list changes
            // later; the BreadcrumbItem objects themselves are shared.
            Items = new List<BreadcrumbItem>(items);
        }
    }
}
