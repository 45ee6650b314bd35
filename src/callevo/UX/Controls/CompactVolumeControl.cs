/*
 * Draws a speaker glyph whose color and number of sound waves follow the volume and mute state,
 * and lets the user change that state by clicking, using the mouse wheel or dragging a popup
 * slider. Every input path goes through the Volume and IsMuted setters, which refresh the tooltip,
 * repaint and raise events. Both setters share _volume and _lastVolumeBeforeMute, so muting saves
 * the level and unmuting restores it. Hovering over the icon starts a delay timer that opens a
 * borderless top-most slider form below the icon. Leaving the icon or the popup starts a second
 * timer that hides the popup, which is built on first show and reused afterwards.
 */
using Timer = System.Windows.Forms.Timer;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace callevo.UX.Controls
{
    /// <summary>
    /// Compact speaker icon with popup volume slider - optimized for header bar placement
    /// </summary>
    public class CompactVolumeControl : UserControl
    {
        // Fields
        private int _volume = 50;
        private bool _isMuted = false;
        /// <summary>
        /// Level to restore on unmute; it is written only when mute turns on, so it holds the level
        /// from the most recent mute.
        /// </summary>
        private int _lastVolumeBeforeMute = 50;
        /// <summary>
        /// True only while the pointer is over the icon itself, not the popup; it picks the hover
        /// color and decides whether the timers show or hide the popup.
        /// </summary>
        private bool _isHovering = false;
        /// <summary>
        /// Set by a left press on the icon and required by OnMouseUp, so a click toggles mute only
        /// when both the press and the release happen here.
        /// </summary>
        private bool _isPressed = false;

        // Popup slider components
        private Form _sliderPopup;
        private TrackBar _popupSlider;
        private readonly ToolTip _toolTip;
        private readonly Timer _hoverTimer;
        private readonly Timer _hideTimer;

        // Visual settings
        public int IconSize { get; set; } = 24;
        public Color IconColor { get; set; } = Color.White;
        public Color IconHoverColor { get; set; } = Color.FromArgb(0, 120, 215);
        public Color IconMutedColor { get; set; } = Color.FromArgb(255, 100, 100);
        public bool ShowVolumeTooltip { get; set; } = true;
        /// <summary>
        /// Read once by the constructor as the hover timer's interval, so assigning it later does
        /// not change the delay.
        /// </summary>
        public int PopupDelay { get; set; } = 300; // ms before showing popup
        /// <summary>
        /// Likewise copied into the hide timer's interval only at construction.
        /// </summary>
        public int PopupHideDelay { get; set; } = 800; // ms before hiding popup

        // Service dependencies
        private IServiceProvider _serviceProvider;

        // Properties
        public int Volume
        {
            get => _volume;
            set
            {
                // Out-of-range input is clamped rather than rejected; for example, 130 becomes 100
                // and -5 becomes 0.
                if (value < 0) value = 0;
                if (value > 100) value = 100;

                // Nothing is refreshed or raised when the clamped value equals the current one, so
                // repeated writes past a limit are silent.
                if (_volume != value)
                {
                    _volume = value;
                    // A positive level clears the mute flag directly: MuteToggled is not raised on
                    // this path and _lastVolumeBeforeMute is left unchanged.
                    if (_volume > 0 && _isMuted)
                        _isMuted = false;

                    UpdateIcon();
                    Invalidate();
                    VolumeChanged?.Invoke(this, EventArgs.Empty);
                    
                    // Update slider if visible
                    if (_sliderPopup?.Visible == true && _popupSlider != null)
                        _popupSlider.Value = _volume;
                }
            }
        }

        public bool IsMuted
        {
            get => _isMuted;
            set
            {
                // Only a real change does anything, so muting twice does not overwrite the saved
                // level with 0.
                if (_isMuted != value)
                {
                    _isMuted = value;
                    if (_isMuted)
                    {
                        // For example, at volume 40 muting saves 40 and sets _volume to 0, and
                        // unmuting writes 40 back; the backing field is set directly, so the
                        // Volume setter's logic does not run.
                        _lastVolumeBeforeMute = _volume;
                        _volume = 0;
                    }
                    else
                    {
                        _volume = _lastVolumeBeforeMute;
                    }

                    UpdateIcon();
                    Invalidate();
                    // Both events fire, MuteToggled first, because every mute toggle also changes
                    // the level.
                    MuteToggled?.Invoke(this, EventArgs.Empty);
                    VolumeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        // Events
        public event EventHandler VolumeChanged;
        public event EventHandler MuteToggled;

        public CompactVolumeControl(IServiceProvider serviceProvider = null)
        {
            _serviceProvider = serviceProvider;
            
            // Set control style
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | 
                    ControlStyles.DoubleBuffer | ControlStyles.ResizeRedraw |
                    ControlStyles.SupportsTransparentBackColor, true);
            
            // Set fixed size for header placement
            Size = new Size(32, 32);
            // Transparent is accepted only because SupportsTransparentBackColor was enabled above;
            // WinForms throws if it is assigned without that style.
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            
            // Initialize tooltip
            _toolTip = new ToolTip
            {
                ShowAlways = true,
                InitialDelay = 100,
                ReshowDelay = 100
            };
            
            // Hover timer for popup
            _hoverTimer = new Timer { Interval = PopupDelay };
            // The timer only arms the popup; OnHoverTimerTick opens it if the pointer is still on
            // the icon when the delay ends.
            _hoverTimer.Tick += OnHoverTimerTick;
            
            // Hide timer for popup
            _hideTimer = new Timer { Interval = PopupHideDelay };
            _hideTimer.Tick += OnHideTimerTick;
            
            // Initialize state
            UpdateTooltip();
        }

        /// <summary>
        /// OnPaint reads the state directly, so this only refreshes the tooltip text, and callers
        /// pair it with Invalidate to redraw.
        /// </summary>
        private void UpdateIcon()
        {
            // Just redraw with new state
            UpdateTooltip();
        }

        private void UpdateTooltip()
        {
            // With tooltips turned off, whatever text was set earlier stays in place.
            if (ShowVolumeTooltip)
            {
                string tooltipText = _isMuted ? "Muted" : $"Volume: {_volume}%";
                _toolTip.SetToolTip(this, tooltipText);
            }
        }

        private void ShowSliderPopup()
        {
            // The form and slider are built on the first show and reused afterwards; hiding keeps
            // them, and only Dispose releases them.
            if (_sliderPopup == null)
            {
                // Create popup form
                _sliderPopup = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    TopMost = true,
                    Size = new Size(120, 30),
                    StartPosition = FormStartPosition.Manual,
                    BackColor = Color.FromArgb(45, 45, 45),
                    Opacity = 0.95
                };

                // Create slider
                _popupSlider = new TrackBar
                {
                    Minimum = 0,
                    Maximum = 100,
                    Value = _volume,
                    TickStyle = TickStyle.None,
                    Size = new Size(120, 30),
                    Location = new Point(0, 0),
                    Dock = DockStyle.Fill
                };

                // Raised only by user input on the slider, so showing the popup or changing
                // Volume does not run this handler.
                _popupSlider.Scroll += (s, e) =>
                {
                    // Unmuting first restores the saved level, then the slider's value overrides
                    // it, so dragging while muted ends at the dragged value.
                    if (_isMuted)
                        IsMuted = false;
                    Volume = _popupSlider.Value;
                };

                _sliderPopup.Controls.Add(_popupSlider);
                
                // Handle popup hover
                _sliderPopup.MouseEnter += (s, e) =>
                {
                    // Entering the popup cancels the pending hide started when the pointer left
                    // the icon, so moving from the icon onto the slider keeps the popup open.
                    _hideTimer.Stop();
                };
                
                _sliderPopup.MouseLeave += (s, e) =>
                {
                    _hideTimer.Start();
                };
                
                // The slider fills the form, so the pointer is mostly over the slider, and the
                // slider's own enter and leave events carry the hide logic.
                _popupSlider.MouseEnter += (s, e) =>
                {
                    _hideTimer.Stop();
                };
                
                _popupSlider.MouseLeave += (s, e) =>
                {
                    _hideTimer.Start();
                };
            }

            // Position popup below the speaker icon
            Point screenPoint = PointToScreen(new Point(Width / 2, Height));
            // The popup is centred under the icon with a 3 px gap; for example, a 32x32 icon at
            // screen (500,10) gives screenPoint (516,42) and a popup at (456,45).
            _sliderPopup.Location = new Point(screenPoint.X - _sliderPopup.Width / 2, screenPoint.Y + 3);
            
            // Update slider value
            _popupSlider.Value = _isMuted ? _lastVolumeBeforeMute : _volume;
            
            _sliderPopup.Show();
        }

        private void HideSliderPopup()
        {
            _sliderPopup?.Hide();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _isHovering = true;
            // The popup appears only after PopupDelay ms of continuous hover, because leaving
            // earlier stops this timer in OnMouseLeave.
            _hoverTimer.Start(); // Start delay before showing popup
            Invalidate(); // Force repaint for hover effect
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _isHovering = false;
            _hoverTimer.Stop();
            // Hiding is delayed so the pointer can cross the gap into the popup, whose MouseEnter
            // stops this timer.
            _hideTimer.Start(); // Start delay before hiding popup
            Invalidate(); // Force repaint to remove hover effect
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                _isPressed = true;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left && _isPressed)
            {
                _isPressed = false;
                // Toggle mute on left click
                IsMuted = !IsMuted;
                Invalidate();
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            
            // Mouse wheel controls volume directly
            int delta = e.Delta > 0 ? 5 : -5;
            // Any positive Delta is one step up of 5, and any other value, including 0, is one
            // step down. Scrolling up while muted unmutes, which restores the saved level, and
            // then sets Volume to 5, so a saved 60 ends at 5. Scrolling down while muted computes
            // 0 - 5, which clamps to 0 and changes nothing.
            if (_isMuted && delta > 0)
            {
                IsMuted = false;
                Volume = delta;
            }
            else
            {
                Volume += delta;
            }
        }

        private void OnHoverTimerTick(object sender, EventArgs e)
        {
            // Stopped on its first tick so the popup opens once per hover instead of on every
            // interval.
            _hoverTimer.Stop();
            if (_isHovering)
            {
                ShowSliderPopup();
            }
        }

        private void OnHideTimerTick(object sender, EventArgs e)
        {
            _hideTimer.Stop();
            // The popup is hidden only if the pointer has not come back onto the icon.
            if (!_isHovering)
            {
                HideSliderPopup();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Determine icon color based on state
            Color iconColor;
            // The mute color takes precedence over hover, so a muted icon keeps its muted color
            // while hovered.
            if (_isMuted)
            {
                iconColor = IconMutedColor;
            }
            else if (_isHovering)
            {
                iconColor = IconHoverColor;
            }
            else
            {
                iconColor = IconColor;
            }

            // Center the icon
            Rectangle iconBounds = new Rectangle(
                (Width - IconSize) / 2,
                (Height - IconSize) / 2,
                IconSize,
                IconSize);

            // Draw speaker icon
            DrawSpeakerIcon(g, iconBounds, iconColor);
        }

        private void DrawSpeakerIcon(Graphics g, Rectangle bounds, Color color)
        {
            using (Pen pen = new Pen(color, 2f))
            using (SolidBrush brush = new SolidBrush(color))
            {
                // With IconSize 24: inner area 20x20, baseWidth 6, coneLength 5, base bar 3 wide,
                // sound marks start 13 px right of iconX.
                int padding = 2;
                int iconX = bounds.X + padding;
                int iconY = bounds.Y + padding;
                int iconWidth = bounds.Width - padding * 2;
                int iconHeight = bounds.Height - padding * 2;

                // Draw speaker base (rectangle)
                int baseWidth = iconWidth / 3;
                int coneLength = iconWidth / 4;
                Rectangle baseRect = new Rectangle(
                    iconX + 2,
                    iconY + iconHeight / 3,
                    baseWidth / 2,
                    iconHeight / 3);
                // With a 20 px inner height, the bar covers rows 6 to 12 below iconY.
                g.FillRectangle(brush, baseRect);

                // Draw speaker cone (triangle)
                Point[] conePoints = new Point[]
                {
                    new Point(iconX + 2 + baseWidth / 2, iconY + iconHeight / 3),
                    new Point(iconX + 2 + baseWidth / 2 + coneLength, iconY + iconHeight / 5),
                    new Point(iconX + 2 + baseWidth / 2 + coneLength, iconY + iconHeight * 4 / 5),
                    new Point(iconX + 2 + baseWidth / 2, iconY + iconHeight * 2 / 3)
                };
                // For IconSize 24, the cone's narrow edge runs from iconY+6 to iconY+13 at iconX+5
                // and flares to iconY+4..iconY+16 at iconX+10.
                g.FillPolygon(brush, conePoints);

                // Draw sound waves or mute indicator
                int soundX = iconX + 2 + baseWidth / 2 + coneLength + 3;
                
                if (_isMuted)
                {
                    // Draw X for mute
                    using (Pen mutePen = new Pen(color, 2f))
                    {
                        // The X fits in a square with sides of iconWidth/5, which is 4 px for
                        // IconSize 24, centred vertically.
                        int size = iconWidth / 5;
                        g.DrawLine(mutePen,
                            soundX, iconY + iconHeight / 2 - size / 2,
                            soundX + size, iconY + iconHeight / 2 + size / 2);
                        g.DrawLine(mutePen,
                            soundX, iconY + iconHeight / 2 + size / 2,
                            soundX + size, iconY + iconHeight / 2 - size / 2);
                    }
                }
                else if (_volume > 0)
                {
                    // Draw sound waves based on volume level
                    int waveCount = _volume > 66 ? 3 : _volume > 33 ? 2 : 1;
                    
                    // Levels 1-33 draw one arc, 34-66 two and 67-100 three, so 50 gives two; a
                    // level of 0 without mute draws only the speaker.
                    for (int i = 0; i < waveCount; i++)
                    {
                        int waveX = soundX + i * 3;
                        // Each arc sits 3 px further right and 2 px taller, so with iconHeight 20
                        // the heights are 5, 7 and 9.
                        int waveHeight = iconHeight / 4 + i * 2;
                        
                        using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
                        {
                            // A 60-degree sweep starting at -30 degrees traces the right side of
                            // an 8 px wide ellipse, giving a ')' shape.
                            path.AddArc(
                                waveX,
                                iconY + iconHeight / 2 - waveHeight / 2,
                                8,
                                waveHeight,
                                -30,
                                60);
                            g.DrawPath(pen, path);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dispose the control
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The base class disposes child controls, but the popup form is not a child, so it
                // is disposed here along with the timers and tooltip.
                _toolTip?.Dispose();
                _hoverTimer?.Dispose();
                _hideTimer?.Dispose();
                _sliderPopup?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
