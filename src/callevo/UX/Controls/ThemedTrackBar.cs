/*
 * A self-drawn horizontal slider whose Value is kept between Minimum and Maximum. OnPaint lays out
 * the track and thumb rectangles from the current size and value and stores them, and the mouse
 * handlers hit-test against those stored rectangles, so hit-testing follows the last paint.
 * Pressing on the thumb starts a drag and pressing elsewhere on the track jumps there. Both routes
 * go through UpdateValueFromMouse into the Value setter, which clamps and raises ValueChanged only
 * on a real change.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace callevo.UX.Controls
{
    public class ThemedTrackBar : UserControl
    {
        private int _minimum = 0;
        public int Minimum
        {
            get => _minimum;
            // Clamps the current value without raising ValueChanged when a higher Minimum pushes
            // Value up.
            set
            {
                _minimum = value;
                if (_value < _minimum) _value = _minimum;
                Invalidate();
            }
        }

        private int _maximum = 100;
        public int Maximum
        {
            get => _maximum;
            // Same silent clamp as Minimum, applied when a lower Maximum pulls Value down.
            set
            {
                _maximum = value;
                if (_value > _maximum) _value = _maximum;
                Invalidate();
            }
        }

        private int _value = 50;
        public int Value
        {
            get => _value;
            set
            {
                // Out-of-range input is clamped, e.g. 150 with a 0–100 range becomes 100, and
                // setting the value it already holds raises nothing.
                var newValue = Math.Max(_minimum, Math.Min(_maximum, value));
                if (_value != newValue)
                {
                    _value = newValue;
                    ValueChanged?.Invoke(this, EventArgs.Empty);
                    Invalidate();
                }
            }
        }

        public int TickFrequency { get; set; } = 10;
        /// <summary>
        /// Defaults to TickStyle.None, the enum's zero value, so no ticks are drawn until this is
        /// set.
        /// </summary>
        public TickStyle TickStyle { get; set; }

        public event EventHandler ValueChanged;

        private bool _isDragging = false;
        private Rectangle _thumbRect;
        private Rectangle _trackRect;

        public ThemedTrackBar()
        {
            // Double buffering with all painting in WM_PAINT avoids flicker while dragging;
            // ResizeRedraw repaints on each resize, so the stored rectangles follow the new width.
            SetStyle(ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.UserPaint |
                     ControlStyles.DoubleBuffer |
                     ControlStyles.ResizeRedraw, true);
            Height = 45;
            BackColor = SystemColors.Control;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int trackHeight = 4;
            int thumbSize = 16;

            // Calculate positions
            int trackY = (Height - trackHeight) / 2;
            int thumbRadius = thumbSize / 2;

            // Track bounds
            int trackLeft = thumbRadius;
            // The track is inset by half a thumb on each side so the thumb stays fully visible at
            // both ends: a 216-pixel control gives trackLeft 8 and trackWidth 200.
            int trackWidth = Width - thumbSize;
            _trackRect = new Rectangle(trackLeft, trackY, trackWidth, trackHeight);

            // Draw track background
            using (var trackBrush = new SolidBrush(Color.FromArgb(200, 200, 200)))
            {
                g.FillRectangle(trackBrush, _trackRect);
            }

            // Draw track fill (up to current value)
            if (_value > _minimum)
            {
                float valuePercent = (float)(_value - _minimum) / (_maximum - _minimum);
                int fillWidth = (int)(trackWidth * valuePercent);
                var fillRect = new Rectangle(trackLeft, trackY, fillWidth, trackHeight);

                using (var fillBrush = new SolidBrush(Color.FromArgb(70, 130, 180)))
                {
                    g.FillRectangle(fillBrush, fillRect);
                }
            }

            // Calculate thumb position
            float thumbPercent = _maximum == _minimum ? 0f : (float)(_value - _minimum) / (_maximum - _minimum);
            // Centres the thumb on the value's point: value 50 in 0–100 on that 200-pixel track
            // gives 8 + 100 − 8 = 100.
            int thumbX = trackLeft + (int)(trackWidth * thumbPercent) - thumbRadius;
            int thumbY = (Height - thumbSize) / 2;
            _thumbRect = new Rectangle(thumbX, thumbY, thumbSize, thumbSize);

            // Draw thumb
            using (var thumbBrush = new SolidBrush(Color.FromArgb(60, 60, 60)))
            using (var thumbPen = new Pen(Color.FromArgb(100, 100, 100), 1))
            {
                g.FillEllipse(thumbBrush, _thumbRect);
                g.DrawEllipse(thumbPen, _thumbRect);
            }

            // Draw ticks if enabled
            if (TickStyle != TickStyle.None && TickFrequency > 0)
            {
                using (var tickPen = new Pen(Color.FromArgb(150, 150, 150), 1))
                {
                    // Ticks are 3-pixel marks starting 2 pixels below the track, one every
                    // TickFrequency units from Minimum; Maximum gets a mark only when the range is
                    // a multiple of the step.
                    for (int tick = _minimum; tick <= _maximum; tick += TickFrequency)
                    {
                        float tickPercent = _maximum == _minimum ? 0f : (float)(tick - _minimum) / (_maximum - _minimum);
                        int tickX = trackLeft + (int)(trackWidth * tickPercent);
                        int tickTop = trackY + trackHeight + 2;
                        int tickBottom = tickTop + 3;

                        g.DrawLine(tickPen, tickX, tickTop, tickX, tickBottom);
                    }
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            if (e.Button == MouseButtons.Left)
            {
                // Both rectangles are empty until the first paint, so clicks made before then do
                // nothing.
                if (_thumbRect.Contains(e.Location))
                {
                    _isDragging = true;
                }
                else if (_trackRect.Contains(e.Location))
                {
                    UpdateValueFromMouse(e.X);
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (_isDragging)
            {
                UpdateValueFromMouse(e.X);
            }

            // Change cursor when hovering over track or thumb
            Cursor = (_thumbRect.Contains(e.Location) || _trackRect.Contains(e.Location))
                ? Cursors.Hand
                : Cursors.Default;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Any button release ends a drag, not only the left button.
            _isDragging = false;
        }

        private void UpdateValueFromMouse(int mouseX)
        {
            // Mirrors the layout in OnPaint: x 108 on a 216-pixel control gives (108 − 8) / 200 =
            // 0.5 and Value 50 for a 0–100 range. Positions past either end clamp to 0 or 1, and
            // the int cast truncates toward zero.
            int thumbRadius = _thumbRect.Width / 2;
            int trackWidth = Width - _thumbRect.Width;

            // Calculate percentage position (0.0 to 1.0)
            float percent = (float)(mouseX - thumbRadius) / trackWidth;
            percent = Math.Max(0, Math.Min(1, percent));

            // Set new value
            Value = _minimum + (int)((_maximum - _minimum) * percent);
        }
    }
}
