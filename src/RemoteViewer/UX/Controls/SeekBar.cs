/*
 * A WinForms seek control that shows elapsed and total time labels above a TrackBar, with the
 * track mapped onto a fixed 0–1000 scale. The host pushes real positions through UpdatePosition
 * and the play state through SetPlaybackState. Between pushes, a 100 ms timer moves the position
 * forward locally. While the left button is held on the track bar, timer steps and display updates
 * pause, Scroll raises PositionChanged with preview positions, and releasing the button raises
 * UserSeeked with the chosen position in milliseconds. The layout is recalculated on every resize.
 */
using Timer = System.Windows.Forms.Timer;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RemoteViewer.UX.Controls
{
    public partial class SeekBar : UserControl
    {
        private TrackBar trackBar;
        private Label lblCurrentTime;
        private Label lblTotalTime;
        private ToolTip toolTip;
        private Timer updateTimer;
        
        private int _currentPositionMs = 0;
        private int _totalDurationMs = 0;
        private bool _isUserSeeking = false;
        private bool _isPlaying = false;

        public event EventHandler<int> PositionChanged;
        public event EventHandler<int> UserSeeked;

        public SeekBar()
        {
            this.updateTimer = new Timer();
            // InitializeComponent builds the labels, track bar, tooltip and 100 ms timer, wires
            // the handlers and calls UpdateLayout at the end.
            InitializeComponent();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateLayout();
        }

        private void UpdateLayout()
        {
            // InitializeComponent sets Height before it creates the child controls, which triggers
            // OnResize while these fields are still null.
            if (lblCurrentTime == null || trackBar == null || lblTotalTime == null)
                return;

            // Position labels in a fixed row at top
            int topRowY = 5;

            // Position labels with equal margins
            this.lblCurrentTime.Location = new Point(10, topRowY);
            // Right-aligns the total time with the same 10 px margin as the left label.
            this.lblTotalTime.Location = new Point(this.Width - this.lblTotalTime.Width - 10, topRowY);

            // Position track bar starting right after labels
            int trackBarY = this.lblCurrentTime.Bottom + 5;
            // The track bar sits 5 px below the labels and spans the width minus 10 px on each
            // side.
            this.trackBar.Location = new Point(10, trackBarY);
            this.trackBar.Width = this.Width - 20;
        }

        private void TrackBar_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Stopping the timer keeps the local position from moving the thumb while the user
                // drags it.
                _isUserSeeking = true;
                updateTimer.Stop();
            }
        }

        private void TrackBar_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && _isUserSeeking)
            {
                _isUserSeeking = false;
                
                // Calculate position from track bar value
                int newPosition = (int)((trackBar.Value / 1000.0) * _totalDurationMs);
                // Maps the 0–1000 track value onto the duration. For example, 250 with a 200000 ms
                // track gives 50000 ms.
                _currentPositionMs = newPosition;
                
                // Trigger seek event
                UserSeeked?.Invoke(this, newPosition);
                
                // Resume timer if we were playing
                if (_isPlaying)
                {
                    // If playback was paused, the timer stays off after the seek.
                    updateTimer.Start();
                }
            }
        }

        private void TrackBar_Scroll(object sender, EventArgs e)
        {
            if (_isUserSeeking)
            {
                // Update time label as user drags
                int previewPosition = (int)((trackBar.Value / 1000.0) * _totalDurationMs);
                // Acts only during a left-button drag. Keyboard scrolling moves the thumb without
                // updating the label or raising the event.
                lblCurrentTime.Text = FormatTime(previewPosition);
                PositionChanged?.Invoke(this, previewPosition);
            }
        }

        private void TrackBar_MouseMove(object sender, MouseEventArgs e)
        {
            if (_totalDurationMs > 0)
            {
                // The cursor's x position over the track width, clamped to 0..1, picks the tooltip
                // time. For example, x 150 on a 300 px bar with a 240000 ms track shows 2:00.
                float percentage = (float)e.X / trackBar.Width;
                percentage = Math.Max(0, Math.Min(1, percentage));
                int timeMs = (int)(percentage * _totalDurationMs);
                string tooltipText = FormatTime(timeMs);
                toolTip.SetToolTip(trackBar, tooltipText);
            }
        }

        private void TrackBar_MouseLeave(object sender, EventArgs e)
        {
            toolTip.Hide(trackBar);
        }

        private void UpdateTimer_Tick(object sender, EventArgs e)
        {
            if (!_isUserSeeking && _isPlaying && _totalDurationMs > 0)
            {
                // Assumes each tick is exactly one interval. Passing the end clamps to the
                // duration and stops the local clock until the host pushes a new position.
                _currentPositionMs += updateTimer.Interval;
                
                // Ensure we don't exceed total duration
                if (_currentPositionMs > _totalDurationMs)
                {
                    _currentPositionMs = _totalDurationMs;
                    _isPlaying = false;
                    updateTimer.Stop();
                }
                
                UpdateDisplay();
            }
        }

        public void UpdatePosition(int currentMs, int totalMs)
        {
            // Positions pushed during a drag are dropped, not stored for later.
            if (_isUserSeeking) return; // Don't update while user is dragging

            // CRITICAL: Check if duration changed BEFORE updating anything
            bool durationChanged = (_totalDurationMs != totalMs);
            
            // Stop timer if it's running
            if (updateTimer.Enabled)
            {
                // Stopping here and starting again below restarts the 100 ms count from the new
                // real position.
                updateTimer.Stop();
            }

            _currentPositionMs = currentMs;
            _totalDurationMs = totalMs;

            // If duration changed, update the track bar maximum immediately
            // Use a reasonable fixed range (0-1000) that treats duration as percentage
            if (durationChanged)
            {
                // A zero or negative duration sets Maximum to 0, which pins the thumb at the
                // start. A later positive duration switches the range back to 1000.
                trackBar.Maximum = totalMs > 0 ? 1000 : 0;
            }

            UpdateDisplay();

            // The timer restarts only while playing and when the duration is known.
            if (_isPlaying && _totalDurationMs > 0 && !_isUserSeeking)
            {
                updateTimer.Start();
            }
        }

        public void SetPlaybackState(bool isPlaying)
        {
            _isPlaying = isPlaying;
            
            // Playing with no known duration leaves the timer off until UpdatePosition supplies
            // one.
            if (isPlaying && !_isUserSeeking && _totalDurationMs > 0)
            {
                updateTimer.Start();
            }
            else
            {
                updateTimer.Stop();
            }
        }

        public void Reset()
        {
            _currentPositionMs = 0;
            _totalDurationMs = 0;
            _isPlaying = false;
            _isUserSeeking = false;
            updateTimer.Stop();
            // Both labels go back to 0:00 and the thumb returns to 0.
            UpdateDisplay();
        }

        private void UpdateDisplay()
        {
            // The labels are left alone during a drag so the preview time set by TrackBar_Scroll
            // stays visible.
            if (_isUserSeeking) return;

            string currentTime = FormatTime(_currentPositionMs);
            string totalTime = FormatTime(_totalDurationMs);

            if (lblCurrentTime.Text != currentTime)
                lblCurrentTime.Text = currentTime;
            
            if (lblTotalTime.Text != totalTime)
                lblTotalTime.Text = totalTime;

            // Update track bar using relative position (0-1000 scale)
            if (_totalDurationMs > 0)
            {
                // For example, 30000 of 120000 ms gives 250. The value is clamped so positions
                // past the end cannot exceed the range.
                int newValue = (int)((double)_currentPositionMs / _totalDurationMs * 1000);
                newValue = Math.Max(0, Math.Min(1000, newValue));
                
                // Only update if significantly different to reduce flicker
                if (Math.Abs(trackBar.Value - newValue) > 5)
                {
                    // The thumb moves only when the change is more than 5 units (0.5% of the
                    // track), so small timer steps do not move it each tick.
                    trackBar.Value = newValue;
                }
            }
            else if (trackBar.Value != 0)
            {
                // Reset to 0 when no duration
                trackBar.Value = 0;
            }
        }

        private string FormatTime(int ms)
        {
            // Negative values show as 0:00. Minutes do not roll over into hours, so 3725000 ms
            // shows as 62:05.
            if (ms < 0) ms = 0;
            
            int totalSeconds = ms / 1000;
            int minutes = totalSeconds / 60;
            int seconds = totalSeconds % 60;
            
            return $"{minutes}:{seconds:D2}";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The child controls are disposed here as well as by base.Dispose through the
                // Controls collection.
                updateTimer?.Dispose();
                toolTip?.Dispose();
                trackBar?.Dispose();
                lblCurrentTime?.Dispose();
                lblTotalTime?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
