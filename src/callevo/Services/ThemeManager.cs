/*
 * Holds eight fixed colour palettes keyed by ThemeType, tracks which one is current, and pushes
 * its colours onto WinForms controls. The constructor picks the starting theme from the optional
 * settings object. ApplyTheme, which the CurrentTheme setter also goes through, swaps the current
 * palette, writes the choice back to settings and raises ThemeChanged. ApplyTheme repaints nothing
 * itself: controls only take the new colours when ApplyThemeToForm or ApplyThemeToControl runs
 * again, reading the current palette and walking the control tree recursively. Tool strips get a
 * ThemeToolStripRenderer built on a ThemeColorTable, and tab controls get an owner-draw handler
 * that reads the current palette on every paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace callevo.Services
{
    /// <summary>
    /// Manages application themes including system theme detection and custom theme switching
    /// </summary>
    public class ThemeManager : IThemeManager
    {
        /// <summary>
        /// Current theme id. If ApplyTheme is given a ThemeType value with no palette, this still
        /// records that value while _currentColors holds the FireLight palette.
        /// </summary>
        private ThemeType _currentTheme;
        /// <summary>
        /// Palette read by every Apply method and handed out through CurrentColors. It is always
        /// taken from _themes, either by the constructor's direct lookup or through GetThemeColors.
        /// </summary>
        private ThemeColors _currentColors;
        /// <summary>
        /// Built once by InitializeThemes in the constructor and only read afterwards. Lookups
        /// outside the constructor go through GetThemeColors, so a missing key falls back to
        /// FireLight.
        /// </summary>
        private readonly Dictionary<ThemeType, ThemeColors> _themes;
        /// <summary>
        /// Optional. When it is null the starting theme is FireLight and ApplyTheme skips saving,
        /// so choices last only as long as this instance.
        /// </summary>
        private readonly RemoteViewer.AppSettings _settings;

        // Windows API for title bar theming
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Assigning runs the full ApplyTheme path, so even assigning the current value saves
        /// settings and raises ThemeChanged again.
        /// </summary>
        public ThemeType CurrentTheme
        {
            get => _currentTheme;
            set => ApplyTheme(value);
        }

        public ThemeColors CurrentColors => _currentColors;

        /// <summary>
        /// Raised synchronously on the caller's thread at the end of ApplyTheme, after the new
        /// palette is current and settings are saved. The constructor's initial choice does not
        /// raise it.
        /// </summary>
        public event EventHandler<ThemeChangedEventArgs>? ThemeChanged;

        /// <summary>
        /// With no settings the manager starts on FireLight. A saved Theme of 99, or any number
        /// with no ThemeType member, fails Enum.IsDefined and also gives FireLight; the stored
        /// number is not rewritten until ApplyTheme runs.
        /// </summary>
        public ThemeManager(RemoteViewer.AppSettings? settings = null)
        {
            _settings = settings;
            // Must run before the lookup below, because _currentColors is read straight from this
            // dictionary.
            _themes = InitializeThemes();
            
            // Initialize with saved theme or default
            _currentTheme = settings != null && Enum.IsDefined(typeof(ThemeType), settings.Theme) 
                ? (ThemeType)settings.Theme 
                : ThemeType.FireLight;
            // Unlike GetThemeColors, the plain indexer throws KeyNotFoundException for a defined
            // ThemeType that InitializeThemes gave no entry, so every member that can be saved
            // needs a palette there.
            _currentColors = _themes[_currentTheme];
        }

        /// <summary>
        /// Each palette sets the same ThemeColors properties. Three-argument Color.FromArgb(r, g,
        /// b) gives a fully opaque colour, while the four-argument form used for some dark borders
        /// and selections puts alpha first. For example, MidnightDark's SelectionBackground
        /// FromArgb(80, 63, 81, 181) is indigo at 80/255, about 31% opacity.
        /// </summary>
        private Dictionary<ThemeType, ThemeColors> InitializeThemes()
        {
            var themes = new Dictionary<ThemeType, ThemeColors>();
            // FireLight is also the fallback for unknown saved values and for unknown
            // GetThemeColors lookups, so removing this entry breaks both paths.
            themes[ThemeType.FireLight] = new ThemeColors
                {
                    // Colors following user preference LIGHT → MID → ACCENT
                    Primary = Color.FromArgb(255, 87, 34),           // Deep Orange (MID)
                    PrimaryDark = Color.FromArgb(230, 74, 25),       // Darker Orange
                    PrimaryLight = Color.FromArgb(255, 138, 101),    // Orange (LIGHT)
                    Secondary = Color.FromArgb(255, 193, 7),         // Amber (ACCENT)
                    Accent = Color.FromArgb(255, 152, 0),            // Orange

                    Background = Color.FromArgb(255, 255, 255),      // White (LIGHT)
                    Surface = Color.FromArgb(255, 249, 244),         // Very light orange
                    SurfaceLight = Color.FromArgb(255, 253, 250),    // Almost white orange

                    TextPrimary = Color.FromArgb(33, 33, 33),        // Dark gray
                    TextSecondary = Color.FromArgb(117, 117, 117),   // Medium gray
                    TextDisabled = Color.FromArgb(189, 189, 189),    // Light gray

                    Success = Color.FromArgb(76, 175, 80),           // Green
                    Warning = Color.FromArgb(255, 152, 0),           // Orange
                    Error = Color.FromArgb(244, 67, 54),             // Red
                    Info = Color.FromArgb(33, 150, 243),             // Blue

                    ButtonBackground = Color.FromArgb(255, 87, 34),  // Orange (MID)
                    ButtonHover = Color.FromArgb(255, 109, 63),      // Lighter orange
                    ButtonPressed = Color.FromArgb(230, 74, 25),     // Darker orange
                    ButtonText = Color.White,

                    ToolbarBackground = Color.FromArgb(255, 248, 242), // Very light orange
                    StatusBarBackground = Color.FromArgb(255, 245, 238), // Light orange

                    BorderColor = Color.FromArgb(255, 224, 178),     // Light orange border
                    SelectionBackground = Color.FromArgb(255, 204, 128), // Light orange selection
                    SelectionText = Color.FromArgb(33, 33, 33),      // Dark gray

                    IsDarkTheme = false
                };
            // The four light palettes set IsDarkTheme = false, so ApplyThemeToForm leaves the
            // window title bar alone for them.
            themes[ThemeType.OceanLight] = new ThemeColors
                {
                    Primary = Color.FromArgb(33, 150, 243),          // Blue
                    PrimaryDark = Color.FromArgb(25, 118, 210),      // Dark blue
                    PrimaryLight = Color.FromArgb(100, 181, 246),    // Light blue
                    Secondary = Color.FromArgb(0, 188, 212),         // Cyan
                    Accent = Color.FromArgb(0, 150, 136),            // Teal

                    Background = Color.FromArgb(255, 255, 255),      // White
                    Surface = Color.FromArgb(240, 248, 255),         // Alice blue
                    SurfaceLight = Color.FromArgb(248, 252, 255),    // Lighter blue

                    TextPrimary = Color.FromArgb(33, 33, 33),        // Dark gray
                    TextSecondary = Color.FromArgb(96, 125, 139),    // Blue gray
                    TextDisabled = Color.FromArgb(189, 189, 189),    // Light gray

                    Success = Color.FromArgb(0, 150, 136),           // Teal
                    Warning = Color.FromArgb(255, 193, 7),           // Amber
                    Error = Color.FromArgb(244, 67, 54),             // Red
                    Info = Color.FromArgb(3, 169, 244),              // Light blue

                    ButtonBackground = Color.FromArgb(33, 150, 243), // Blue
                    ButtonHover = Color.FromArgb(66, 165, 245),      // Lighter blue
                    ButtonPressed = Color.FromArgb(25, 118, 210),    // Darker blue
                    ButtonText = Color.White,

                    ToolbarBackground = Color.FromArgb(225, 245, 254), // Light blue
                    StatusBarBackground = Color.FromArgb(179, 229, 252), // Lighter blue

                    BorderColor = Color.FromArgb(144, 202, 249),     // Blue border
                    SelectionBackground = Color.FromArgb(100, 181, 246), // Blue selection
                    SelectionText = Color.White,

                    IsDarkTheme = false
                };
            themes[ThemeType.ForestLight] = new ThemeColors
                {
                    Primary = Color.FromArgb(76, 175, 80),           // Green
                    PrimaryDark = Color.FromArgb(56, 142, 60),       // Dark green
                    PrimaryLight = Color.FromArgb(129, 199, 132),    // Light green
                    Secondary = Color.FromArgb(139, 195, 74),        // Light green
                    Accent = Color.FromArgb(255, 235, 59),           // Yellow

                    Background = Color.FromArgb(255, 255, 255),      // White
                    Surface = Color.FromArgb(245, 255, 245),         // Honeydew
                    SurfaceLight = Color.FromArgb(250, 255, 250),    // Lighter green

                    TextPrimary = Color.FromArgb(33, 33, 33),        // Dark gray
                    TextSecondary = Color.FromArgb(85, 107, 47),     // Dark olive green
                    TextDisabled = Color.FromArgb(189, 189, 189),    // Light gray

                    Success = Color.FromArgb(76, 175, 80),           // Green
                    Warning = Color.FromArgb(255, 193, 7),           // Amber
                    Error = Color.FromArgb(244, 67, 54),             // Red
                    Info = Color.FromArgb(33, 150, 243),             // Blue

                    ButtonBackground = Color.FromArgb(76, 175, 80),  // Green
                    ButtonHover = Color.FromArgb(102, 187, 106),     // Lighter green
                    ButtonPressed = Color.FromArgb(56, 142, 60),     // Darker green
                    ButtonText = Color.White,

                    ToolbarBackground = Color.FromArgb(232, 245, 233), // Light green
                    StatusBarBackground = Color.FromArgb(200, 230, 201), // Lighter green

                    BorderColor = Color.FromArgb(165, 214, 167),     // Green border
                    SelectionBackground = Color.FromArgb(129, 199, 132), // Green selection
                    SelectionText = Color.White,

                    IsDarkTheme = false
                };
            themes[ThemeType.SunsetLight] = new ThemeColors
                {
                    Primary = Color.FromArgb(156, 39, 176),          // Purple
                    PrimaryDark = Color.FromArgb(123, 31, 162),      // Dark purple
                    PrimaryLight = Color.FromArgb(186, 104, 200),    // Light purple
                    Secondary = Color.FromArgb(233, 30, 99),         // Pink
                    Accent = Color.FromArgb(255, 87, 34),            // Orange

                    Background = Color.FromArgb(255, 255, 255),      // White
                    Surface = Color.FromArgb(252, 245, 255),         // Light purple
                    SurfaceLight = Color.FromArgb(254, 250, 255),    // Very light purple

                    TextPrimary = Color.FromArgb(33, 33, 33),        // Dark gray
                    TextSecondary = Color.FromArgb(117, 117, 117),   // Medium gray
                    TextDisabled = Color.FromArgb(189, 189, 189),    // Light gray

                    Success = Color.FromArgb(76, 175, 80),           // Green
                    Warning = Color.FromArgb(255, 152, 0),           // Orange
                    Error = Color.FromArgb(244, 67, 54),             // Red
                    Info = Color.FromArgb(156, 39, 176),             // Purple

                    ButtonBackground = Color.FromArgb(156, 39, 176), // Purple
                    ButtonHover = Color.FromArgb(171, 71, 188),      // Lighter purple
                    ButtonPressed = Color.FromArgb(123, 31, 162),    // Darker purple
                    ButtonText = Color.White,

                    ToolbarBackground = Color.FromArgb(243, 229, 245), // Light purple
                    StatusBarBackground = Color.FromArgb(225, 190, 231), // Lighter purple

                    BorderColor = Color.FromArgb(206, 147, 216),     // Purple border
                    SelectionBackground = Color.FromArgb(186, 104, 200), // Purple selection
                    SelectionText = Color.White,

                    IsDarkTheme = false
                };
            // JellyfishDark is the boundary used by IsDarkTheme(ThemeType), which counts it and
            // every later value as dark. This palette's own IsDarkTheme flag is what
            // ApplyThemeToForm checks for the title bar, so the two need to agree.
            themes[ThemeType.JellyfishDark] = new ThemeColors
                {
                    Primary = Color.FromArgb(0, 229, 255),           // Cyan
                    PrimaryDark = Color.FromArgb(0, 184, 212),       // Dark cyan
                    PrimaryLight = Color.FromArgb(128, 255, 255),    // Light cyan
                    Secondary = Color.FromArgb(255, 0, 128),         // Pink/magenta
                    Accent = Color.FromArgb(124, 255, 178),          // Light green

                    Background = Color.FromArgb(10, 25, 47),         // Very dark blue
                    Surface = Color.FromArgb(16, 32, 56),            // Dark blue
                    SurfaceLight = Color.FromArgb(24, 48, 72),       // Medium dark blue

                    TextPrimary = Color.FromArgb(230, 255, 255),     // Light cyan
                    TextSecondary = Color.FromArgb(150, 200, 220),   // Medium cyan
                    TextDisabled = Color.FromArgb(80, 100, 120),     // Dark cyan

                    Success = Color.FromArgb(124, 255, 178),         // Light green
                    Warning = Color.FromArgb(255, 183, 77),          // Orange
                    Error = Color.FromArgb(255, 82, 82),             // Red
                    Info = Color.FromArgb(0, 229, 255),              // Cyan

                    ButtonBackground = Color.FromArgb(0, 184, 212),  // Dark cyan
                    ButtonHover = Color.FromArgb(0, 229, 255),       // Bright cyan
                    ButtonPressed = Color.FromArgb(0, 150, 180),     // Darker cyan
                    ButtonText = Color.FromArgb(10, 25, 47),         // Very dark blue

                    ToolbarBackground = Color.FromArgb(16, 32, 56),  // Dark blue
                    StatusBarBackground = Color.FromArgb(12, 28, 50), // Darker blue

                    BorderColor = Color.FromArgb(0, 100, 120),       // Medium cyan
                    SelectionBackground = Color.FromArgb(60, 0, 229, 255), // Cyan with transparency
                    SelectionText = Color.FromArgb(255, 255, 255),   // White

                    IsDarkTheme = true
                };
            themes[ThemeType.MidnightDark] = new ThemeColors
                {
                    Primary = Color.FromArgb(63, 81, 181),           // Indigo
                    PrimaryDark = Color.FromArgb(48, 63, 159),       // Dark indigo
                    PrimaryLight = Color.FromArgb(92, 107, 192),     // Light indigo
                    Secondary = Color.FromArgb(121, 134, 203),       // Periwinkle
                    Accent = Color.FromArgb(255, 193, 7),            // Amber

                    Background = Color.FromArgb(18, 18, 24),         // Very dark gray
                    Surface = Color.FromArgb(28, 28, 38),            // Dark gray
                    SurfaceLight = Color.FromArgb(38, 38, 52),       // Medium dark gray

                    TextPrimary = Color.FromArgb(240, 240, 240),     // Light gray
                    TextSecondary = Color.FromArgb(180, 180, 190),   // Medium gray
                    TextDisabled = Color.FromArgb(100, 100, 110),    // Dark gray

                    Success = Color.FromArgb(76, 175, 80),           // Green
                    Warning = Color.FromArgb(255, 193, 7),           // Amber
                    Error = Color.FromArgb(244, 67, 54),             // Red
                    Info = Color.FromArgb(33, 150, 243),             // Blue

                    ButtonBackground = Color.FromArgb(63, 81, 181),  // Indigo
                    ButtonHover = Color.FromArgb(92, 107, 192),      // Lighter indigo
                    ButtonPressed = Color.FromArgb(48, 63, 159),     // Darker indigo
                    ButtonText = Color.White,

                    ToolbarBackground = Color.FromArgb(28, 28, 38),  // Dark gray
                    StatusBarBackground = Color.FromArgb(22, 22, 30), // Darker gray

                    BorderColor = Color.FromArgb(100, 63, 81, 181),  // Transparent indigo
                    SelectionBackground = Color.FromArgb(80, 63, 81, 181), // Transparent indigo
                    SelectionText = Color.White,

                    IsDarkTheme = true
                };
            // ButtonText is black here, while other dark palettes use white or the background
            // colour as ButtonText.
            themes[ThemeType.CyberpunkDark] = new ThemeColors
                {
                    Primary = Color.FromArgb(255, 0, 255),           // Neon magenta
                    PrimaryDark = Color.FromArgb(200, 0, 200),       // Dark magenta
                    PrimaryLight = Color.FromArgb(255, 100, 255),    // Light magenta
                    Secondary = Color.FromArgb(0, 255, 255),         // Neon cyan
                    Accent = Color.FromArgb(255, 255, 0),            // Neon yellow

                    Background = Color.FromArgb(20, 0, 30),          // Very dark purple
                    Surface = Color.FromArgb(30, 10, 40),            // Dark purple
                    SurfaceLight = Color.FromArgb(40, 20, 50),       // Medium dark purple

                    TextPrimary = Color.FromArgb(255, 255, 255),     // Pure white
                    TextSecondary = Color.FromArgb(200, 180, 255),   // Light purple
                    TextDisabled = Color.FromArgb(100, 80, 120),     // Dark purple

                    Success = Color.FromArgb(0, 255, 0),             // Neon green
                    Warning = Color.FromArgb(255, 255, 0),           // Neon yellow
                    Error = Color.FromArgb(255, 0, 0),               // Pure red
                    Info = Color.FromArgb(0, 255, 255),              // Neon cyan

                    ButtonBackground = Color.FromArgb(255, 0, 255),  // Neon magenta
                    ButtonHover = Color.FromArgb(255, 100, 255),     // Light magenta
                    ButtonPressed = Color.FromArgb(200, 0, 200),     // Dark magenta
                    ButtonText = Color.Black,                        // Black on neon

                    ToolbarBackground = Color.FromArgb(30, 10, 40),  // Dark purple
                    StatusBarBackground = Color.FromArgb(25, 5, 35), // Very dark purple

                    BorderColor = Color.FromArgb(100, 255, 0, 255),  // Transparent magenta
                    SelectionBackground = Color.FromArgb(60, 255, 0, 255), // Transparent magenta
                    SelectionText = Color.White,

                    IsDarkTheme = true
                };
            themes[ThemeType.AuroraDark] = new ThemeColors
                {
                    Primary = Color.FromArgb(0, 255, 146),           // Aurora green
                    PrimaryDark = Color.FromArgb(0, 200, 116),       // Dark aurora green
                    PrimaryLight = Color.FromArgb(100, 255, 180),    // Light aurora green
                    Secondary = Color.FromArgb(147, 0, 211),         // Aurora purple
                    Accent = Color.FromArgb(255, 0, 146),            // Aurora pink

                    Background = Color.FromArgb(8, 12, 21),          // Very dark blue
                    Surface = Color.FromArgb(12, 18, 30),            // Dark blue
                    SurfaceLight = Color.FromArgb(18, 26, 42),       // Medium dark blue

                    TextPrimary = Color.FromArgb(240, 255, 245),     // Light green white
                    TextSecondary = Color.FromArgb(180, 220, 200),   // Medium green
                    TextDisabled = Color.FromArgb(80, 110, 100),     // Dark green

                    Success = Color.FromArgb(0, 255, 146),           // Aurora green
                    Warning = Color.FromArgb(255, 235, 59),          // Yellow
                    Error = Color.FromArgb(255, 82, 82),             // Red
                    Info = Color.FromArgb(100, 200, 255),            // Light blue

                    ButtonBackground = Color.FromArgb(0, 255, 146),  // Aurora green
                    ButtonHover = Color.FromArgb(100, 255, 180),     // Light aurora green
                    ButtonPressed = Color.FromArgb(0, 200, 116),     // Dark aurora green
                    ButtonText = Color.FromArgb(8, 12, 21),          // Very dark blue

                    ToolbarBackground = Color.FromArgb(12, 18, 30),  // Dark blue
                    StatusBarBackground = Color.FromArgb(10, 15, 25), // Very dark blue

                    BorderColor = Color.FromArgb(80, 0, 255, 146),   // Transparent aurora green
                    SelectionBackground = Color.FromArgb(50, 0, 255, 146), // Transparent aurora green
                    SelectionText = Color.White,

                    IsDarkTheme = true
                };
            // Nothing shown adds to this dictionary later, so these eight entries are the full set
            // of palettes GetThemeColors can return.
            return themes;
        }

        /// <summary>
        /// The steps run in a fixed order: remember the old id, switch id and palette, persist,
        /// then notify. The fields change first so handlers that read CurrentColors or call
        /// ApplyThemeToForm from ThemeChanged see the new palette. There is no early exit when the
        /// theme equals the current one.
        /// </summary>
        public void ApplyTheme(ThemeType theme)
        {
            // Captured before the overwrite so the event can report the transition from old to
            // new.
            var oldTheme = _currentTheme;
            
            // Update current theme
            _currentTheme = theme;
            // Goes through GetThemeColors rather than the indexer, so an undefined value gets
            // FireLight colours instead of throwing, while _currentTheme keeps the value that was
            // passed in.
            _currentColors = GetThemeColors(theme);

            // Save to settings
            if (_settings != null)
            {
                // Stored as an int, the same form the constructor reads back with Enum.IsDefined
                // and a cast.
                _settings.Theme = (int)theme;
                // Runs on every ApplyTheme call. If Save throws, the exception leaves ApplyTheme
                // after the new theme is already current but before ThemeChanged is raised.
                _settings.Save();
            }

            // Notify listeners
            ThemeChanged?.Invoke(this, new ThemeChangedEventArgs { OldTheme = oldTheme, NewTheme = theme, Colors = _currentColors });
        }

        /// <summary>
        /// Never throws for an unknown value. For example, (ThemeType)42 with no entry returns the
        /// FireLight palette, not an error.
        /// </summary>
        public ThemeColors GetThemeColors(ThemeType theme)
        {
            if (!_themes.ContainsKey(theme))
            {
                return _themes[ThemeType.FireLight];
            }

            return _themes[theme];
        }

        /// <summary>
        /// Each label starts with the same emoji GetThemeEmoji returns for that theme, so a change
        /// to one should be mirrored in the other. Any value outside the eight gives "Unknown".
        /// </summary>
        public string GetThemeName(ThemeType theme)
        {
            return theme switch
            {
                ThemeType.FireLight => "🔥 Fire (Light)",
                ThemeType.OceanLight => "🌊 Ocean (Light)",
                ThemeType.ForestLight => "🌲 Forest (Light)",
                ThemeType.SunsetLight => "🌅 Sunset (Light)",
                ThemeType.JellyfishDark => "🪼 Jellyfish (Dark)",
                ThemeType.MidnightDark => "🌙 Midnight (Dark)",
                ThemeType.CyberpunkDark => "🤖 Cyberpunk (Dark)",
                ThemeType.AuroraDark => "🌌 Aurora (Dark)",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Falls back to a generic palette emoji, not to "Unknown" as GetThemeName does.
        /// </summary>
        public string GetThemeEmoji(ThemeType theme)
        {
            return theme switch
            {
                ThemeType.FireLight => "🔥",
                ThemeType.OceanLight => "🌊",
                ThemeType.ForestLight => "🌲",
                ThemeType.SunsetLight => "🌅",
                ThemeType.JellyfishDark => "🪼",
                ThemeType.MidnightDark => "🌙",
                ThemeType.CyberpunkDark => "🤖",
                ThemeType.AuroraDark => "🌌",
                _ => "🎨"
            };
        }

        /// <summary>
        /// Decides by the numeric order of ThemeType alone and does not look at
        /// ThemeColors.IsDarkTheme. It is right only while every dark member is declared at or
        /// after JellyfishDark and every light one before it. Any undefined value above
        /// JellyfishDark also counts as dark.
        /// </summary>
        public bool IsDarkTheme(ThemeType theme)
        {
            return theme >= ThemeType.JellyfishDark;
        }

        /// <summary>
        /// Sets base colours on the control, then a type switch overrides them for known control
        /// kinds, then recurses depth-first into the children. The palette is read once, so one
        /// call uses one palette throughout the tree. A null control returns at once.
        /// </summary>
        public void ApplyThemeToControl(Control control)
        {
            if (control == null) return;

            var colors = _currentColors;

            // Apply base colors
            control.BackColor = colors.Background;
            // These two values reach every control, including types the switch below does not
            // list, such as Form or CheckBox.
            control.ForeColor = colors.TextPrimary;

            // Apply specific control styling
            switch (control)
            {
                // Only Button matches here; other ButtonBase types such as CheckBox keep the base
                // colours. With FireLight's Primary (255, 87, 34), hover becomes (30, 255, 87,
                // 34), about 12% orange over whatever is behind the button, and pressed uses alpha
                // 50, about 20%.
                case Button button:
                    button.BackColor = Color.Transparent; // Transparent background for image buttons
                    button.ForeColor = colors.TextPrimary; // Dark text for icons
                    button.FlatStyle = FlatStyle.Flat;
                    button.FlatAppearance.BorderSize = 0;
                    button.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, colors.Primary);
                    button.FlatAppearance.MouseDownBackColor = Color.FromArgb(50, colors.Primary);
                    break;

                case TextBox textBox:
                    textBox.BackColor = colors.Surface;
                    textBox.ForeColor = colors.TextPrimary;
                    textBox.BorderStyle = BorderStyle.FixedSingle;
                    break;

                // A transparent background lets the label show its parent's colour, which the
                // parent's own pass has already set.
                case Label label:
                    label.BackColor = Color.Transparent;
                    label.ForeColor = colors.TextPrimary;
                    break;

                // Panel subclasses such as TabPage, FlowLayoutPanel and TableLayoutPanel also land
                // here and get Surface.
                case Panel panel:
                    panel.BackColor = colors.Surface;
                    break;

                // UserControl does not derive from Panel, so it needs its own case to get the
                // Surface background.
                case UserControl userControl:
                    userControl.BackColor = colors.Surface;
                    break;

                // The caption uses TextSecondary; the group's children still get TextPrimary from
                // their own pass in the recursion below.
                case GroupBox groupBox:
                    groupBox.BackColor = colors.Surface;
                    groupBox.ForeColor = colors.TextSecondary;
                    break;

                case ListView listView:
                    listView.BackColor = colors.Surface;
                    listView.ForeColor = colors.TextPrimary;
                    break;

                case TreeView treeView:
                    treeView.BackColor = colors.Surface;
                    treeView.ForeColor = colors.TextPrimary;
                    break;

                // StatusStrip and MenuStrip derive from ToolStrip, so their cases must stay above
                // the ToolStrip case; C# rejects a case that an earlier case already covers. Each
                // pass builds a new renderer that captures the current palette, which is how
                // strips pick up a later theme.
                case StatusStrip statusStrip:
                    statusStrip.BackColor = colors.StatusBarBackground;
                    statusStrip.ForeColor = colors.TextSecondary;
                    statusStrip.RenderMode = ToolStripRenderMode.Professional;
                    statusStrip.Renderer = new ThemeToolStripRenderer(colors);
                    break;

                case MenuStrip menuStrip:
                    menuStrip.BackColor = colors.ToolbarBackground;
                    menuStrip.ForeColor = colors.TextPrimary;
                    menuStrip.RenderMode = ToolStripRenderMode.Professional;
                    menuStrip.Renderer = new ThemeToolStripRenderer(colors);
                    break;

                // Any other ToolStrip gets the toolbar colours and a fresh renderer built from the
                // same palette.
                case ToolStrip toolStrip:
                    toolStrip.BackColor = colors.ToolbarBackground;
                    toolStrip.ForeColor = colors.TextPrimary;
                    toolStrip.RenderMode = ToolStripRenderMode.Professional;
                    toolStrip.Renderer = new ThemeToolStripRenderer(colors);
                    break;

                case TabControl tabControl:
                    // Owner-draw hands all tab-header painting to DrawThemedTab, including the
                    // text.
                    tabControl.DrawMode = TabDrawMode.OwnerDrawFixed;
                    // Set up draw item event for modern tab styling
                    if (tabControl.Tag?.ToString() != "ThemedDrawItem")
                    {
                        tabControl.Tag = "ThemedDrawItem"; // Mark as handler attached
                        // The lambda reads the _currentColors field at paint time rather than the
                        // local colors, so this one subscription follows later theme changes.
                        tabControl.DrawItem += (sender, e) => DrawThemedTab(sender, e, _currentColors);
                    }
                    
                    // Also theme the tab pages
                    foreach (TabPage page in tabControl.TabPages)
                    {
                        page.BackColor = colors.Background;
                        ApplyThemeToControl(page);
                    }
                    break;

                // Only the background is themed; the track and thumb keep their system look.
                case TrackBar trackBar:
                    trackBar.BackColor = colors.Surface;
                    break;
            }

            // Recursively apply to child controls
            foreach (Control child in control.Controls)
            {
                // Every nested control is reached, so one call on a form themes the whole tree.
                // Controls added afterwards are untouched until this method runs on them or an
                // ancestor.
                ApplyThemeToControl(child);
            }
        }

        /// <summary>
        /// Colours the form, themes all of its controls, then darkens the native title bar, but
        /// only when the current palette is marked dark.
        /// </summary>
        public void ApplyThemeToForm(Form form)
        {
            if (form == null) return;

            var colors = _currentColors;

            // Apply to form itself
            form.BackColor = colors.Background;
            // Form matches no case in ApplyThemeToControl's switch, so these two values are all
            // the form itself receives.
            form.ForeColor = colors.TextPrimary;

            // Apply to all controls
            ApplyThemeToControl(form);

            // Set title bar theme (Windows 10+)
            if (colors.IsDarkTheme)
            {
                // Failures of the native call, such as a missing dwmapi.dll or entry point, are
                // swallowed, so the rest of the theming still stands.
                try
                {
                    // Only major version 10 and above attempt the call; older versions skip it
                    // silently.
                    var version = Environment.OSVersion.Version;
                    if (version.Major >= 10)
                    {
                        // Reading form.Handle creates the window handle if it does not exist yet.
                        // The success result returned here is ignored.
                        UseImmersiveDarkMode(form.Handle, true);
                    }
                }
                catch
                {
                    // Ignore if not supported
                }
            }
        }

        /// <summary>
        /// Custom draw method for modern tab styling
        /// </summary>
        private void DrawThemedTab(object? sender, DrawItemEventArgs e, ThemeColors colors)
        {
            // Get tab control that raised the event
            TabControl? tabControl = sender as TabControl;
            // Guards against a sender that is not a TabControl and against an index outside the
            // current pages, such as -1.
            if (tabControl == null || e.Index < 0 || e.Index >= tabControl.TabPages.Count) return;
            
            TabPage tabPage = tabControl.TabPages[e.Index];
            
            // Check if tab is selected
            bool isSelected = e.State == DrawItemState.Selected;
            
            // Simple approach: just handle background and text, let system handle borders
            Rectangle bounds = e.Bounds;
            
            // Draw background only
            Rectangle textBounds = e.Bounds;
            
            // The selected tab is filled with Surface and others with Background. The brush is
            // disposed as soon as the fill is done.
            using (var bgBrush = new SolidBrush(isSelected ? colors.Surface : colors.Background))
            {
                e.Graphics.FillRectangle(bgBrush, bounds);
            }
            
            // Draw text properly
            TextRenderer.DrawText(
                e.Graphics,
                tabPage.Text,
                e.Font,
                textBounds,
                isSelected ? colors.TextPrimary : colors.TextSecondary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
            );
        }
        
        /// <summary>
        /// Returns true only when the native call's HRESULT is 0, meaning success. The attribute is
        /// passed by reference as an int, which is why the size argument is 4 bytes.
        /// </summary>
        private static bool UseImmersiveDarkMode(IntPtr handle, bool enabled)
        {
            // 1 asks for the attribute to be on and 0 for it to be off.
            int attribute = enabled ? 1 : 0;
            return DwmSetWindowAttribute(handle, 20, ref attribute, 4) == 0;
        }
    }

    /// <summary>
    /// Custom ToolStrip renderer with themed colors
    /// </summary>
    public class ThemeToolStripRenderer : ToolStripProfessionalRenderer
    {
        private readonly ThemeColors _colors;

        /// <summary>
        /// The base renderer gets a color table built from the same palette. Both are fixed for
        /// this renderer's lifetime, so a theme change needs a new renderer, which
        /// ApplyThemeToControl supplies.
        /// </summary>
        public ThemeToolStripRenderer(ThemeColors colors) : base(new ThemeColorTable(colors))
        {
            _colors = colors;
        }

        /// <summary>
        /// Only ToolStripButtons that are selected (hovered or keyboard-focused) or checked get the
        /// flat selection fill. Everything else falls through to the professional renderer using
        /// ThemeColorTable.
        /// </summary>
        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
        {
            if (e.Item is ToolStripButton button && (button.Selected || button.Checked))
            {
                // The rectangle starts at Point.Empty because item rendering draws in the item's
                // own coordinates, so the fill covers exactly the button.
                var rect = new Rectangle(Point.Empty, e.Item.Size);
                using (var brush = new SolidBrush(_colors.SelectionBackground))
                {
                    e.Graphics.FillRectangle(brush, rect);
                }
            }
            else
            {
                base.OnRenderButtonBackground(e);
            }
        }
    }

    /// <summary>
    /// Custom color table for ToolStrip themed colors
    /// </summary>
    public class ThemeColorTable : ProfessionalColorTable
    {
        private readonly ThemeColors _colors;

        public ThemeColorTable(ThemeColors colors)
        {
            _colors = colors;
        }

        /// <summary>
        /// Only these colours are overridden; every other ProfessionalColorTable property keeps the
        /// framework default.
        /// </summary>
        public override Color ToolStripDropDownBackground => _colors.Surface;
        public override Color MenuItemSelected => _colors.SelectionBackground;
        /// <summary>
        /// Begin and end are set to the same colour so each gradient paints as a solid fill.
        /// </summary>
        public override Color MenuItemSelectedGradientBegin => _colors.SelectionBackground;
        public override Color MenuItemSelectedGradientEnd => _colors.SelectionBackground;
        /// <summary>
        /// Pressed menu items reuse the button-pressed colour, so menus and buttons darken alike.
        /// </summary>
        public override Color MenuItemPressedGradientBegin => _colors.ButtonPressed;
        public override Color MenuItemPressedGradientEnd => _colors.ButtonPressed;
        public override Color MenuStripGradientBegin => _colors.ToolbarBackground;
        public override Color MenuStripGradientEnd => _colors.ToolbarBackground;
        public override Color ButtonSelectedHighlight => _colors.ButtonHover;
        public override Color ButtonPressedHighlight => _colors.ButtonPressed;
    }
}
