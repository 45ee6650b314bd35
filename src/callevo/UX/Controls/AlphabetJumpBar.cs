/*
 * Draws a narrow vertical strip of the letters A to Z plus '#', lets the user pick one with the
 * mouse or the keyboard, and raises LetterClicked with the chosen character. OnPaint lays out one
 * equal-height row per letter and stores each row's rectangle in _letterBounds. OnMouseMove then
 * hit-tests against those rectangles to track the hovered letter, so hit-testing always reflects
 * the last paint. Each pick sets SelectedLetter, raises the event and restarts a short fade, which
 * is driven by _animationProgress and a timer that repaints until the value reaches zero.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace callevo.UX.Controls
{
    public class AlphabetJumpBar : Control
    {
        /// <summary>
        /// Order matters: painting, hit-testing and Up/Down stepping all take their row index from
        /// this array, with '#' last at index 26.
        /// </summary>
        private readonly char[] _letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ#".ToCharArray();
        private char? _selectedLetter;
        private char? _hoveredLetter;
        private readonly ToolTip _tooltip;
        /// <summary>
        /// Filled on each paint; until the first paint every entry is an empty rectangle, so no
        /// letter can be hovered or clicked.
        /// </summary>
        private Rectangle[] _letterBounds;
        /// <summary>
        /// Runs from 1 right after a pick down to 0, and scales the selected row's tint and the
        /// width and opacity of its indicator bar.
        /// </summary>
        private float _animationProgress;
        private readonly System.Windows.Forms.Timer _animationTimer;
        
        public event EventHandler<char>? LetterClicked;

        public AlphabetJumpBar()
        {
            // Double buffering with all painting in WM_PAINT avoids flicker during the fade
            // repaints, ResizeRedraw repaints so the row bounds are recomputed after a resize, and
            // Selectable lets the control take focus for key input.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | 
                     ControlStyles.DoubleBuffer | ControlStyles.ResizeRedraw | 
                     ControlStyles.Selectable, true);
            
            Width = 35;
            Dock = DockStyle.Right;
            BackColor = Color.White;
            
            _tooltip = new ToolTip();
            _letterBounds = new Rectangle[_letters.Length];
            
            // Support for keyboard navigation
            TabStop = true;
            
            // Animation timer for smooth transitions
            _animationTimer = new System.Windows.Forms.Timer { Interval = 16 }; // 60 FPS
            // Each tick lowers the progress by 0.1, so a fade from 1 lasts about ten ticks,
            // roughly 160 ms at the 16 ms interval.
            _animationTimer.Tick += OnAnimationTick;
        }

        public char? SelectedLetter
        {
            get => _selectedLetter;
            // Assigning from code repaints only when the value changes; it does not raise
            // LetterClicked or start the fade.
            set
            {
                if (_selectedLetter != value)
                {
                    _selectedLetter = value;
                    Invalidate();
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            
            // Draw focus indicator
            if (Focused)
            {
                using (var focusPen = new Pen(Color.FromArgb(0, 120, 215), 2f))
                {
                    focusPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                    g.DrawRectangle(focusPen, 1, 1, Width - 3, Height - 3);
                }
            }
            
            // Example: a Height of 540 gives 20 px rows and a 12 pt font (0.6 × 20 = 12, exactly
            // at the cap); a Height of 270 gives 10 px rows, where 6 pt is raised to the 8 pt
            // floor.
            float letterHeight = (float)Height / _letters.Length;
            float fontSize = Math.Max(Math.Min(letterHeight * 0.6f, 12f), 8f);
            
            using (var font = new Font("Segoe UI", fontSize, FontStyle.Regular))
            using (var boldFont = new Font("Segoe UI", fontSize + 1, FontStyle.Bold))
            using (var brush = new SolidBrush(Color.Black))
            using (var selectedBrush = new SolidBrush(Color.FromArgb(0, 120, 215)))
            using (var hoverBrush = new SolidBrush(Color.FromArgb(0, 150, 255)))
            {
                for (int i = 0; i < _letters.Length; i++)
                {
                    char letter = _letters[i];
                    float yPos = i * letterHeight;
                    // Truncating to int can leave a few pixels at the bottom that belong to no
                    // row.
                    _letterBounds[i] = new Rectangle(0, (int)yPos, Width, (int)letterHeight);
                    
                    // Draw background for hover/selected
                    if (letter == _hoveredLetter)
                    {
                        // Hover takes precedence over selection for the background, so a hovered
                        // selected letter gets the plain hover tint and no indicator bar.
                        using (var bgBrush = new SolidBrush(Color.FromArgb(30, 0, 120, 215)))
                        {
                            g.FillRectangle(bgBrush, _letterBounds[i]);
                        }
                    }
                    else if (letter == _selectedLetter)
                    {
                        // Alpha falls from 60 at the start of the fade to 20 at rest, which leaves
                        // a faint tint on the selected row.
                        using (var bgBrush = new SolidBrush(Color.FromArgb(20 + (int)(_animationProgress * 40), 0, 120, 215)))
                        {
                            g.FillRectangle(bgBrush, _letterBounds[i]);
                            
                            // Draw animated selection indicator
                            if (_animationProgress > 0)
                            {
                                // The bar shrinks from full width toward the left edge while it
                                // also fades out.
                                float indicatorWidth = Width * _animationProgress;
                                using (var indicatorBrush = new SolidBrush(Color.FromArgb((int)(255 * _animationProgress), 0, 120, 215)))
                                {
                                    g.FillRectangle(indicatorBrush, 0, _letterBounds[i].Y, indicatorWidth, _letterBounds[i].Height);
                                }
                            }
                        }
                    }
                    
                    // Draw letter
                    string text = letter.ToString();
                    // Centring uses the regular font's size for every letter, including the bold
                    // selected one.
                    var textSize = g.MeasureString(text, font);
                    float xOffset = (Width - textSize.Width) / 2;
                    float textY = yPos + (letterHeight - textSize.Height) / 2;
                    
                    var textFont = letter == _selectedLetter ? boldFont : font;
                    // Text colour follows the same precedence as the background: hover first, then
                    // selection, then black.
                    var textBrush = letter == _hoveredLetter ? hoverBrush : 
                                    letter == _selectedLetter ? selectedBrush : brush;
                    
                    g.DrawString(text, textFont, textBrush, xOffset, textY);
                }
                
                // Draw left border
                using (var borderPen = new Pen(Color.FromArgb(200, 200, 200), 1))
                {
                    g.DrawLine(borderPen, 0, 0, 0, Height);
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            
            char? newHoveredLetter = null;
            
            // Uses the rectangles from the last paint; the first row that contains the point wins.
            for (int i = 0; i < _letterBounds.Length; i++)
            {
                if (_letterBounds[i].Contains(e.Location))
                {
                    newHoveredLetter = _letters[i];
                    break;
                }
            }
            
            // Only a change of hovered letter updates the cursor and tooltip and triggers a
            // repaint, so movement within one row does no work.
            if (_hoveredLetter != newHoveredLetter)
            {
                _hoveredLetter = newHoveredLetter;
                Cursor = _hoveredLetter != null ? Cursors.Hand : Cursors.Default;
                
                // Update tooltip
                if (_hoveredLetter != null)
                {
                    _tooltip.SetToolTip(this, $"Jump to {_hoveredLetter}");
                }
                else
                {
                    _tooltip.RemoveAll();
                }
                
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Hover is cleared here because OnMouseMove stops firing once the pointer is outside
            // the control.
            _hoveredLetter = null;
            Cursor = Cursors.Default;
            _tooltip.RemoveAll();
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            
            // Relies on the hover state from the last mouse move rather than hit-testing the click
            // point itself.
            if (e.Button == MouseButtons.Left && _hoveredLetter != null)
            {
                SelectedLetter = _hoveredLetter;
                LetterClicked?.Invoke(this, _hoveredLetter.Value);
                
                // Start animation
                _animationProgress = 1f;
                _animationTimer.Start();
            }
        }
        
        protected override bool IsInputKey(Keys keyData)
        {
            // Up and Down would otherwise be consumed as focus-navigation keys and would never
            // reach OnKeyDown.
            if (keyData == Keys.Up || keyData == Keys.Down)
                return true;
            return base.IsInputKey(keyData);
        }
        
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            
            // Handle keyboard navigation
            if (e.KeyCode >= Keys.A && e.KeyCode <= Keys.Z)
            {
                // Keys.A through Keys.Z are consecutive, so the offset gives the letter; for
                // example, Keys.C minus Keys.A is 2, which gives 'C'.
                char letter = (char)('A' + (e.KeyCode - Keys.A));
                SelectedLetter = letter;
                LetterClicked?.Invoke(this, letter);
                
                // Start animation
                _animationProgress = 1f;
                _animationTimer.Start();
            }
            else if ((e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9) || 
                     (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9))
            {
                // Any top-row or numeric-keypad digit selects the '#' entry.
                SelectedLetter = '#';
                LetterClicked?.Invoke(this, '#');
                
                // Start animation
                _animationProgress = 1f;
                _animationTimer.Start();
            }
            else if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
            {
                // With no selection the index starts at -1, so Down lands on 'A' (index 0) and Up
                // lands on '#' (index 26); Up from 'A' also wraps to '#', and Down from '#' wraps
                // to 'A'.
                int currentIndex = _selectedLetter != null ? 
                    Array.IndexOf(_letters, _selectedLetter.Value) : -1;
                    
                if (e.KeyCode == Keys.Up)
                    currentIndex = currentIndex > 0 ? currentIndex - 1 : _letters.Length - 1;
                else
                    currentIndex = currentIndex < _letters.Length - 1 ? currentIndex + 1 : 0;
                    
                if (currentIndex >= 0 && currentIndex < _letters.Length)
                {
                    SelectedLetter = _letters[currentIndex];
                    LetterClicked?.Invoke(this, _letters[currentIndex]);
                    
                    // Start animation
                    _animationProgress = 1f;
                    _animationTimer.Start();
                }
            }
            else if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
            {
                // Enter and Space re-raise LetterClicked for the current selection without
                // changing it, and do nothing when no letter is selected.
                if (_selectedLetter != null)
                {
                    LetterClicked?.Invoke(this, _selectedLetter.Value);
                    
                    // Start animation
                    _animationProgress = 1f;
                    _animationTimer.Start();
                }
            }
        }
        
        /// <summary>
        /// Focus changes only trigger a repaint, which makes the dotted focus rectangle in OnPaint
        /// appear or disappear.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }
        
        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }
        
        private void OnAnimationTick(object? sender, EventArgs e)
        {
            _animationProgress -= 0.1f;
            // Clamps to zero and stops, because repeated float subtraction can land slightly below
            // zero, and that would produce a negative alpha in the next paint.
            if (_animationProgress <= 0)
            {
                _animationProgress = 0;
                _animationTimer.Stop();
            }
            Invalidate();
        }
        
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer and tooltip are created by this control and are not placed in a
                // components container, so they are released here.
                _animationTimer?.Stop();
                _animationTimer?.Dispose();
                _tooltip?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
