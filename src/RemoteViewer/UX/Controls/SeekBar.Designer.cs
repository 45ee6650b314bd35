using Timer = System.Windows.Forms.Timer;
using System.Drawing;
using System.Windows.Forms;

namespace RemoteViewer.UX.Controls
{
    partial class SeekBar
    {
        private void InitializeComponent()
        {
            // Calculate DPI scaling factor
            float dpiScale = 1.0f;
            using (Graphics g = this.CreateGraphics())
            {
                dpiScale = g.DpiX / 96.0f;
            }

            // Reserve fixed space for labels and center-aligned thumb
            this.Height = (int)(95 * dpiScale);  // Fixed height for labels and thumb alignment
            this.MinimumSize = new Size((int)(200 * dpiScale), (int)(95 * dpiScale));

            // Initialize components
            this.lblCurrentTime = new Label
            {
                Text = "0:00",
                AutoSize = false,
                Size = new Size(125, 40),  // Match other labels
                Location = new Point(10, 5),
                Font = new Font("Segoe UI", 9F),
                BackColor = Color.Transparent
            };

            this.lblTotalTime = new Label
            {
                Text = "0:00",
                AutoSize = false,
                Size = new Size(125, 40),  // Match lblCurrentTime size
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Font = new Font("Segoe UI", 9F),
                TextAlign = ContentAlignment.TopRight,
                BackColor = Color.Transparent
            };

            // Create track bar
            this.trackBar = new TrackBar
            {
                Minimum = 0,
                Maximum = 1000,
                Value = 0,
                TickStyle = TickStyle.None,
                AutoSize = false,
                Height = 35,  // Fixed height for better proportions
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };

            this.toolTip = new ToolTip
            {
                ShowAlways = true
            };

            this.updateTimer = new Timer
            {
                Interval = 100
            };

            // Wire up events
            this.updateTimer.Tick += UpdateTimer_Tick;
            this.trackBar.MouseDown += TrackBar_MouseDown;
            this.trackBar.MouseUp += TrackBar_MouseUp;
            this.trackBar.Scroll += TrackBar_Scroll;
            this.trackBar.MouseMove += TrackBar_MouseMove;
            this.trackBar.MouseLeave += TrackBar_MouseLeave;

            // Add controls
            this.Controls.Add(this.lblCurrentTime);
            this.Controls.Add(this.trackBar);
            this.Controls.Add(this.lblTotalTime);

            this.PerformLayout();
            
            // Set proper layout after adding controls
            this.UpdateLayout();
        }
    }
}
