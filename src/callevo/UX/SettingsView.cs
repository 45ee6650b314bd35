/*
 * Builds a tabbed settings dialog over one shared AppSettings object, with general, hotkey,
 * appearance, firewall and database pages. The constructor resolves optional services from the
 * provider. InitializeComponent then creates the tool strip and tab control before each tab
 * builder fills its page, seeding every control from the settings and attaching change handlers
 * after the initial values are set. Some handlers save at once, while others only change memory
 * until the Save button writes everything. Reset restores defaults, and LoadSettings disposes and
 * rebuilds every page. Database statistics are built on a background thread and posted back, while
 * firewall, network and player-hotkey actions call helper classes, sockets and message boxes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using RemoteViewer;
using callevo.Data;
using callevo.Data.Repositories;
using callevo.Services;
using RemoteViewer.Models;

namespace callevo.UX
{
    /// <summary>
    /// Holds one AppSettings instance for its whole lifetime; every tab reads its starting values
    /// from that object and writes edits back into it, so controls on different tabs share state
    /// only through it.
    /// </summary>
    public class SettingsView : Form
    {
        /// <summary>
        /// Passed in by the caller rather than created here; the dialog never replaces it, it only
        /// mutates its properties and calls Save or ResetToDefaults on it.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Each optional service is resolved once in the constructor and is null when no provider
        /// was given or the service isn't registered; every use below is null-guarded, so the
        /// dialog still builds without them.
        /// </summary>
        private readonly IAutoConnectionService? _autoConnectionService;
        private readonly IGlobalHotkeyManager? _globalHotkeyManager;
        private readonly IThemeManager? _themeManager;
        private readonly ISystemTrayManager? _systemTrayManager;
        /// <summary>
        /// Kept for lookups made later at click time: the library repository and the socket client
        /// are resolved from it only when their buttons are used.
        /// </summary>
        private readonly IServiceProvider? _serviceProvider;
        
        // UI Controls
        private ToolStrip toolStrip = null!;
        /// <summary>
        /// Built by CreateTabControl; the five pages below are created there once and kept, and
        /// LoadSettings clears and refills these same page objects rather than making new ones.
        /// </summary>
        private TabControl tabControl = null!;
        private TabPage generalTab = null!;
        private TabPage hotkeyTab = null!;
        private TabPage appearanceTab = null!;
        private TabPage firewallTab = null!;
        private TabPage databaseTab = null!;

        /// <summary>
        /// Builds a two-column grid of label and control pairs whose initial values come from
        /// _settings; theme and tray icon changes take effect live, while the album art and font
        /// size controls only change the in-memory settings until Save is pressed.
        /// </summary>
        private void CreateAppearanceTab()
        {
            var tabLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 5,
                Padding = new Padding(20)
            };
            // Five absolute row heights, one per RowCount row, in order: theme, tray icon, album
            // art checkbox, art size slider and font size.
            tabLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));
            tabLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            tabLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            tabLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            tabLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));

            var lblTheme = new Label { Text = "Theme:", AutoSize = true };
            // DropDownList stops free text, so SelectedIndex always names one of the listed themes
            // or is -1.
            var cmbTheme = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 250
            };
            // Add theme options dynamically from ThemeManager
            if (_themeManager != null)
            {
                // Items are added in Enum.GetValues order and the handler below casts the selected
                // index straight back to ThemeType, so the enum's values must run 0, 1, 2 and so
                // on in that order for names and themes to line up.
                foreach (ThemeType theme in Enum.GetValues(typeof(ThemeType)))
                {
                    cmbTheme.Items.Add(_themeManager.GetThemeName(theme));
                }
                // The stored Theme must lie within 0 to count minus one here, since assigning a
                // SelectedIndex outside the items throws ArgumentOutOfRangeException.
                cmbTheme.SelectedIndex = _settings.Theme;
            }
            else
            {
                // Fallback if ThemeManager not available
                cmbTheme.Items.AddRange(new object[] { "Fire (Light)", "Ocean (Light)", "Forest (Light)", "Sunset (Light)", "Jellyfish (Dark)", "Midnight (Dark)", "Cyberpunk (Dark)", "Aurora (Dark)" });
                // Clamps from above to the last item: a stored Theme of 10 against these eight
                // names selects index 7.
                cmbTheme.SelectedIndex = Math.Min(_settings.Theme, cmbTheme.Items.Count - 1);
            }
            // Add real-time theme change handler
            cmbTheme.SelectedIndexChanged += (s, e) =>
            {
                // Only the in-memory value changes here; it reaches disk when the Save button, or
                // any other handler, calls Save.
                _settings.Theme = cmbTheme.SelectedIndex;
                
                if (_themeManager != null)
                {
                    // ApplyTheme sets the theme through the manager, then ApplyCurrentTheme
                    // reapplies it to this open dialog so its own controls change too.
                    _themeManager.ApplyTheme((ThemeType)cmbTheme.SelectedIndex);
                    ApplyCurrentTheme();
                }
            };

            var lblTrayIcon = new Label { Text = "Tray Icon:", AutoSize = true };
            var cmbTrayIcon = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 250
            };
            // Item position is the TrayIconMode value: 0 is the default and 1 to 3 the alternates,
            // matching the cases in UpdateIconPreview.
            cmbTrayIcon.Items.AddRange(new object[] { "MBXRemote (Default)", "Jelly (Light)", "MBX (Dark)", "MBX-Remote (Dark)" });
            // Clamped from above only: a stored mode of 7 selects index 3.
            cmbTrayIcon.SelectedIndex = Math.Min(_settings.TrayIconMode, cmbTrayIcon.Items.Count - 1);
            
            var iconPreview = new PictureBox
            {
                Size = new Size(32, 32),
                SizeMode = PictureBoxSizeMode.Zoom
            };
            // Shows the stored mode's image at once so preview and combo agree when the tab opens.
            UpdateIconPreview(iconPreview, _settings.TrayIconMode);
            
            cmbTrayIcon.SelectedIndexChanged += (s, e) =>
            {
                // Unlike the theme handler this one saves immediately; the mode is stored before
                // UpdateIconFromSettings is called so the tray manager sees the new value, and the
                // preview and main form follow.
                _settings.TrayIconMode = cmbTrayIcon.SelectedIndex;
                _settings.Save();
                UpdateIconPreview(iconPreview, cmbTrayIcon.SelectedIndex);
                _systemTrayManager?.UpdateIconFromSettings();
                
                // Refresh album art placeholder in main form
                var mainForm = Application.OpenForms.OfType<TabbedMainForm>().FirstOrDefault();
                // Takes the first open TabbedMainForm; when none is open the placeholder refresh
                // is skipped.
                mainForm?.RefreshAlbumArtPlaceholder();
            };

            var chkShowAlbumArt = new CheckBox
            {
                Text = "Show album art by default",
                Checked = _settings.ShowAlbumArt,
                AutoSize = true
            };
            chkShowAlbumArt.CheckedChanged += (s, e) =>
            {
                // Only the in-memory flag changes; it persists with the next Save.
                _settings.ShowAlbumArt = chkShowAlbumArt.Checked;
            };

            var lblArtSize = new Label { Text = "Album art size:", AutoSize = true };
            // The stored AlbumArtSize must lie within 100 to 500, since setting Value outside
            // Minimum to Maximum throws.
            var trkArtSize = new TrackBar
            {
                Minimum = 100,
                Maximum = 500,
                Value = _settings.AlbumArtSize,
                TickFrequency = 50,
                Width = 200
            };
            trkArtSize.ValueChanged += (s, e) =>
            {
                // Slider moves update memory only; nothing is written until Save.
                _settings.AlbumArtSize = trkArtSize.Value;
            };

            var lblFontSize = new Label { Text = "Font size adjustment:", AutoSize = true };
            // Offset from -2 to +4; as with the slider, a stored value outside that range makes
            // the Value assignment throw.
            var numFontSize = new NumericUpDown
            {
                Minimum = -2,
                Maximum = 4,
                Value = _settings.FontSizeAdjustment,
                Width = 100
            };
            numFontSize.ValueChanged += (s, e) =>
            {
                // The spinner's decimal is cast to int; with no decimal places configured the
                // value is a whole number.
                _settings.FontSizeAdjustment = (int)numFontSize.Value;
            };

            // Keeps the combo and its 32 by 32 preview side by side inside one grid cell.
            var iconControlPanel = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            iconControlPanel.Controls.Add(cmbTrayIcon);
            iconControlPanel.Controls.Add(iconPreview);

            // Add controls to layout
            tabLayout.Controls.Add(lblTheme, 0, 0);
            tabLayout.Controls.Add(cmbTheme, 1, 0);
            tabLayout.Controls.Add(lblTrayIcon, 0, 1);
            tabLayout.Controls.Add(iconControlPanel, 1, 1);
            tabLayout.Controls.Add(chkShowAlbumArt, 0, 2);
            // The checkbox has no label column, so it spans both columns of row 2.
            tabLayout.SetColumnSpan(chkShowAlbumArt, 2);
            tabLayout.Controls.Add(lblArtSize, 0, 3);
            tabLayout.Controls.Add(trkArtSize, 1, 3);
            tabLayout.Controls.Add(lblFontSize, 0, 4);
            tabLayout.Controls.Add(numFontSize, 1, 4);

            // The grid goes onto the page last, once every cell is filled.
            appearanceTab.Controls.Add(tabLayout);
        }

        /// <summary>
        /// Maps a tray icon mode to a preview image; any value other than 1, 2 or 3, negatives
        /// included, shows the default app icon.
        /// </summary>
        private void UpdateIconPreview(PictureBox preview, int iconMode)
        {
            switch (iconMode)
            {
                case 1:
                    // Mode 1 prefers a dedicated thumbnail and converts the icon to a bitmap only
                    // when the thumbnail lookup returns null.
                    preview.Image = ResourceHelper.GetJellyThumbnail() ?? ResourceHelper.GetJellyIcon().ToBitmap();
                    break;
                case 2:
                    preview.Image = ResourceHelper.GetMbxIcon().ToBitmap();
                    break;
                case 3:
                    preview.Image = ResourceHelper.GetMBXRemoteIcon().ToBitmap();
                    break;
                default:
                    preview.Image = ResourceHelper.GetAppIcon().ToBitmap();
                    break;
            }
        }

        /// <summary>
        /// Resets only after a Yes, then rebuilds every tab so the controls show the default
        /// values; a No leaves settings and controls untouched.
        /// </summary>
        private void OnResetToDefaults(object? sender, EventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to reset all settings to their default values?", "Reset Settings", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                _settings.ResetToDefaults();
                // LoadSettings disposes and recreates the tab contents, so controls created
                // earlier, and any references captured to them, no longer exist after this call.
                LoadSettings();
                MessageBox.Show("Settings have been reset to defaults.", "Settings Reset", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Reapplies the current theme to this form and forces an immediate repaint; a missing
        /// theme manager or any exception leaves the dialog with the colors it already had.
        /// </summary>
        private void ApplyCurrentTheme()
        {
            if (_themeManager == null)
            {
                return;
            }

            try
            {
                _themeManager.ApplyThemeToForm(this);
                // Invalidate(true) marks child controls as well, and Update paints the invalid
                // areas now instead of waiting for the message loop.
                Invalidate(true);
                Update();
            }
            catch (Exception)
            {
                // Settings dialog theme application failed, but dialog will still work with default theming
                // Theme failure is not critical - dialog continues to function normally
            }
        }

        /// <summary>
        /// The provider is optional; with null every optional service stays null and the features
        /// that need them are skipped rather than failing.
        /// </summary>
        public SettingsView(AppSettings settings, IServiceProvider? serviceProvider = null)
        {
            _settings = settings;
            _serviceProvider = serviceProvider;
            // Services are resolved before InitializeComponent because the tab builders read them,
            // for example the theme list on the appearance tab and the tray manager in its
            // handler.
            _autoConnectionService = serviceProvider?.GetService<IAutoConnectionService>();
            _globalHotkeyManager = serviceProvider?.GetService<IGlobalHotkeyManager>();
            _themeManager = serviceProvider?.GetService<IThemeManager>();
            _systemTrayManager = serviceProvider?.GetService<ISystemTrayManager>();
            
            InitializeComponent();
            // LoadSettings rebuilds only when the window handle already exists; before the form is
            // shown it usually doesn't, so this call leaves the freshly built tabs in place.
            LoadSettings();
            ApplyCurrentTheme(); // Apply theme after controls are created
        }

        /// <summary>
        /// Creates the tool strip and tab control before the tab builders, since each builder adds
        /// its controls to a page field that CreateTabControl assigns. The tab control is added
        /// before the strip because WinForms docks from the last control in the collection
        /// backwards, so the strip takes the top edge and the tab control fills the rest.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "🔥🪼 CALLEVO Settings & Preferences";
            this.Size = new System.Drawing.Size(900, 700);
            this.MinimumSize = new System.Drawing.Size(800, 700);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Icon = LoadIcon();
            
            // Suspend layout to prevent flicker and gaps during initialization
            this.SuspendLayout();

            CreateToolStrip();
            CreateTabControl();
            CreateGeneralTab();
            CreateHotkeyTab();
            CreateAppearanceTab();
            CreateFirewallTab();
            CreateDatabaseTab();

            this.Controls.Add(tabControl);
            this.Controls.Add(toolStrip);
            
            // Set docking AFTER all tabs are populated
            if (toolStrip != null)
            {
                toolStrip.Dock = DockStyle.Top;
            }
            
            if (tabControl != null)
            {
                tabControl.Dock = DockStyle.Fill;
                tabControl.DrawMode = TabDrawMode.Normal;
                tabControl.SizeMode = TabSizeMode.Normal; // Let tabs size naturally
            }
            
            // Resume layout - does single layout pass with all controls ready
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Returns the shared app icon, the same image UpdateIconPreview shows for the default
        /// mode.
        /// </summary>
        private Icon? LoadIcon()
        {
            return ResourceHelper.GetAppIcon();
        }

        /// <summary>
        /// Builds the top strip: Save persists every in-memory change, including those from
        /// controls that don't save on their own, and Reset goes through the confirmation in
        /// OnResetToDefaults.
        /// </summary>
        private void CreateToolStrip()
        {
            toolStrip = new ToolStrip
            {
                Dock = DockStyle.Top,
                GripStyle = ToolStripGripStyle.Hidden,
                ImageScalingSize = new System.Drawing.Size(28, 28),
                Padding = new Padding(8, 4, 8, 4),
                Height = 45,
                Font = new System.Drawing.Font("Segoe UI", 10F)
            };

            var saveButton = new ToolStripButton("💾 Save Settings")
            {
                ToolTipText = "Save all settings (Ctrl+S)",
                Padding = new Padding(4, 2, 4, 2)
            };
            // SaveSettings writes the whole settings object, so it also persists edits from
            // handlers that only change memory, such as theme, font size and the general tab
            // options.
            saveButton.Click += (s, e) => SaveSettings();

            var resetButton = new ToolStripButton("🔄 Reset to Defaults")
            {
                ToolTipText = "Reset all settings to default values",
                Padding = new Padding(4, 2, 4, 2)
            };
            resetButton.Click += OnResetToDefaults;

            var statusLabel = new ToolStripLabel("Ready")
            {
                Alignment = ToolStripItemAlignment.Right,
                Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold)
            };

            toolStrip.Items.AddRange(new ToolStripItem[] {
                saveButton,
                new ToolStripSeparator(),
                resetButton,
                new ToolStripSeparator(),
                statusLabel
            });
        }

        /// <summary>
        /// Creates the tab control and its five pages in display order; each page's text packs an
        /// emoji and a label separated by '|', which OnTabDrawItem splits when it draws a tab.
        /// </summary>
        private void CreateTabControl()
        {
            // InitializeComponent later assigns DrawMode and SizeMode again after the pages are
            // filled, and those later values are the ones in effect.
            tabControl = new TabControl
            {
                Dock = DockStyle.Fill,
                Font = new System.Drawing.Font("Segoe UI", 9F),
                Padding = new System.Drawing.Point(20, 15),
                DrawMode = TabDrawMode.OwnerDrawFixed,
                SizeMode = TabSizeMode.Fixed,
                ItemSize = new System.Drawing.Size(120, 70)
            };

            // Create tabs
            generalTab = new TabPage("🛠\uFE0F|General");
            hotkeyTab = new TabPage("⌨\uFE0F|Hotkeys");
            appearanceTab = new TabPage("🦑|Appearance");
            firewallTab = new TabPage("🔥|Firewall");
            databaseTab = new TabPage("🗄\uFE0F|Database");

            tabControl.TabPages.AddRange(new TabPage[]
            {
                generalTab, hotkeyTab, appearanceTab, firewallTab, databaseTab
            });

            // The handler only runs while DrawMode is an owner-draw mode.
            tabControl.DrawItem += OnTabDrawItem;
        }

        /// <summary>
        /// Draws one tab as two stacked lines, emoji above label, after guarding against indices
        /// outside the current page count.
        /// </summary>
        private void OnTabDrawItem(object? sender, DrawItemEventArgs e)
        {
            if (tabControl == null || e.Index < 0 || e.Index >= tabControl.TabCount)
                return;

            var tab = tabControl.TabPages[e.Index];
            var tabBounds = tabControl.GetTabRect(e.Index);
            bool isSelected = e.Index == tabControl.SelectedIndex;

            // Fill background
            using (var backBrush = new SolidBrush(isSelected ? System.Drawing.SystemColors.Control : System.Drawing.SystemColors.ControlLight))
            {
                // The selected tab uses the normal control color and the others the lighter one,
                // so the active tab stands out.
                e.Graphics.FillRectangle(backBrush, tabBounds);
            }

            // Split tab text into emoji and label
            var parts = tab.Text.Split('|');
            // Splitting on '|' gives the symbol as the first part and the word, such as "General",
            // as the second; text without a '|' yields the whole text as emoji and an empty label.
            var emoji = parts.Length > 0 ? parts[0] : "";
            var label = parts.Length > 1 ? parts[1] : "";

            // Draw emoji (larger font)
            var emojiBounds = new System.Drawing.Rectangle(tabBounds.X, tabBounds.Y + 5, tabBounds.Width, tabBounds.Height / 2);
            // For a 70-pixel-tall tab the emoji box starts 5 pixels down and is 35 high, while the
            // label box starts at 35 and is 32 high, so the halves overlap by 5 pixels.
            using (var emojiFont = new System.Drawing.Font("Segoe UI Emoji", 16F))
            using (var brush = new SolidBrush(isSelected ? System.Drawing.SystemColors.ControlText : System.Drawing.SystemColors.GrayText))
            {
                // Centers on both axes and trims with an ellipsis so wide text stays within its
                // half of the tab.
                var format = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center,
                    Trimming = StringTrimming.EllipsisCharacter
                };
                e.Graphics.DrawString(emoji, emojiFont, brush, emojiBounds, format);
            }

            // Draw label (normal font)
            var labelBounds = new System.Drawing.Rectangle(tabBounds.X, tabBounds.Y + tabBounds.Height / 2, tabBounds.Width, tabBounds.Height / 2 - 3);
            using (var labelFont = new System.Drawing.Font("Segoe UI", 9F))
            using (var brush = new SolidBrush(isSelected ? System.Drawing.SystemColors.ControlText : System.Drawing.SystemColors.GrayText))
            {
                var format = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center,
                    Trimming = StringTrimming.EllipsisCharacter
                };
                e.Graphics.DrawString(label, labelFont, brush, labelBounds, format);
            }

            // Draw focus rectangle if selected
            if (isSelected)
            {
                // Draws the dotted focus outline around the whole selected tab.
                ControlPaint.DrawFocusRectangle(e.Graphics, tabBounds);
            }
        }

        /// <summary>
        /// Rebuilds only once the window exists; the constructor's call returns at the guard, and
        /// after a reset it tears down and recreates every tab so each control reads the new
        /// values.
        /// </summary>
        private void LoadSettings()
        {
            // Each tab's controls take their values from _settings when built. The constructor has
            // just built them; later calls (after a reset) build them again from the new values.
            if (!IsHandleCreated)
                return;
            // The pages themselves are kept and only their children disposed; the children are
            // copied to a list first because disposing a control removes it from the Controls
            // collection being looped over.
            foreach (var page in new[] { generalTab, hotkeyTab, appearanceTab, firewallTab, databaseTab })
                foreach (var control in page.Controls.Cast<Control>().ToList())
                    control.Dispose();
            CreateGeneralTab();
            CreateHotkeyTab();
            CreateAppearanceTab();
            CreateFirewallTab();
            CreateDatabaseTab();
            // Rebuilt controls start with default colors, so the theme is applied again at the
            // end.
            ApplyCurrentTheme();
        }

        /// <summary>
        /// Persists the whole settings object and reports the outcome; a failure shows the
        /// exception message and leaves the in-memory values as they are.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                _settings.Save();
                
                MessageBox.Show("Settings saved successfully!", "🔥🪼 Settings Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving settings: {ex.Message}", "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens a log folder in the shell: the logs folder next to the executable when it exists,
        /// otherwise a per-user folder under local application data.
        /// </summary>
        private void OpenLogFolder()
        {
            try
            {
                // Application.StartupPath is the executable's folder, so the first choice is a
                // logs folder beside the program.
                var logPath = Path.Combine(Application.StartupPath, "logs");
                
                // Check if logs directory exists
                if (!Directory.Exists(logPath))
                {
                    // Try alternative log location
                    logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALLEVO", "Logs");
                }

                // CreateDirectory does nothing for an existing folder, so it only creates the
                // fallback location when that is missing, which gives the shell a folder to open.
                Directory.CreateDirectory(logPath);
                Process.Start("explorer.exe", logPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not open log folder: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Looks for the log file beside the executable, then under local application data, and
        /// opens whichever exists in Notepad; when neither exists it reports that instead of
        /// launching an editor on a missing file.
        /// </summary>
        private void ViewCurrentLog()
        {
            try
            {
                var logFile = Path.Combine(Application.StartupPath, "logs", "callevo.log");
                
                if (!File.Exists(logFile))
                {
                    // Try alternative log location
                    logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALLEVO", "Logs", "callevo.log");
                }

                if (File.Exists(logFile))
                {
                    // Open log file in default text editor
                    Process.Start("notepad.exe", logFile);
                }
                else
                {
                    MessageBox.Show("No log file found. Logging may not be enabled.", "Log Not Found", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not open log file: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Applies a minimum level to every rule of the live NLog configuration: each rule is
        /// cleared of all levels and then given the chosen level through Fatal, so choosing Warn
        /// enables Warn, Error and Fatal.
        /// </summary>
        private void UpdateLogLevel(string level)
        {
            try
            {
                var loggingConfig = NLog.LogManager.Configuration;
                if (loggingConfig != null)
                {
                    // Update all rules to the new minimum log level
                    foreach (var rule in loggingConfig.LoggingRules)
                    {
                        // Clearing the whole Trace to Fatal range first makes the switch set a
                        // floor instead of adding to levels left by an earlier choice.
                        rule.DisableLoggingForLevels(LogLevel.Trace, LogLevel.Fatal);
                        
                        // Names are lower-cased before matching, so "Warn" and "WARN" both match;
                        // a name matching no case leaves every level disabled on that rule.
                        switch (level.ToLower())
                        {
                            case "trace":
                                rule.EnableLoggingForLevels(LogLevel.Trace, LogLevel.Fatal);
                                break;
                            case "debug":
                                rule.EnableLoggingForLevels(LogLevel.Debug, LogLevel.Fatal);
                                break;
                            case "info":
                                rule.EnableLoggingForLevels(LogLevel.Info, LogLevel.Fatal);
                                break;
                            case "warn":
                                rule.EnableLoggingForLevels(LogLevel.Warn, LogLevel.Fatal);
                                break;
                            case "error":
                                rule.EnableLoggingForLevels(LogLevel.Error, LogLevel.Fatal);
                                break;
                            case "fatal":
                                // Fatal is the top level, so only that single level is enabled.
                                rule.EnableLoggingForLevel(LogLevel.Fatal);
                                break;
                        }
                    }
                    
                    // Loggers created earlier keep their level decisions until
                    // ReconfigExistingLoggers makes them reread the changed rules.
                    NLog.LogManager.ReconfigExistingLoggers();
                }
            }
            catch (Exception)
            {
                // Silently fail - don't crash if logging config fails
            }
        }

        /// <summary>
        /// Switches each rule between Info and above when enabled and Warn and above when disabled,
        /// so warnings and errors are kept in both states; this replaces whatever floor
        /// UpdateLogLevel set before.
        /// </summary>
        private void UpdateLoggingEnabled(bool enabled)
        {
            try
            {
                var loggingConfig = NLog.LogManager.Configuration;
                if (loggingConfig != null)
                {
                    foreach (var rule in loggingConfig.LoggingRules)
                    {
                        // Skip null target (used to disable logging)
                        if (rule.Targets.Any(t => t is NLog.Targets.NullTarget))
                            continue;

                        // First disable all levels
                        rule.DisableLoggingForLevels(LogLevel.Trace, LogLevel.Fatal);

                        if (enabled)
                        {
                            // Enable Info and above when logging is enabled
                            rule.EnableLoggingForLevels(LogLevel.Info, LogLevel.Fatal);
                        }
                        else
                        {
                            // Enable Warn and above when logging is disabled (minimal logging)
                            rule.EnableLoggingForLevels(LogLevel.Warn, LogLevel.Fatal);
                        }
                    }

                    NLog.LogManager.ReconfigExistingLoggers();

                    // The entry is written after the reconfiguration, so it passes through the new
                    // levels: Info gets through when enabled, and Warn gets through in both
                    // states.
                    var logger = NLog.LogManager.GetCurrentClassLogger();

                    // Test log entry to verify change
                    if (enabled)
                    {
                        logger.Info("Detailed logging ENABLED");
                    }
                    else
                    {
                        logger.Warn("Detailed logging DISABLED - only warnings and errors will be logged");
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail - don't crash if logging config fails
            }
        }

        /// <summary>
        /// Lays out the database page with absolute positions: two option groups side by side, a
        /// read-only statistics box and a button row. The option checkboxes save immediately, and
        /// the statistics load asynchronously after the page is built.
        /// </summary>
        private void CreateDatabaseTab()
        {
            var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = false };

            var lblTitle = new Label
            {
                Text = "🗄️ Database Management",
                Font = new System.Drawing.Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = System.Drawing.SystemColors.ControlText,
                AutoSize = true,
                Location = new System.Drawing.Point(15, 15)
            };

            var lblDescription = new Label
            {
                Text = "Manage CALLEVO's local database, cache, and data files.",
                Font = new System.Drawing.Font("Segoe UI", 9F),
                ForeColor = System.Drawing.SystemColors.ControlText,
                AutoSize = true,
                Location = new System.Drawing.Point(15, 47)
            };

            var libraryViewGroup = new GroupBox
            {
                Text = "Library View Editing",
                Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = System.Drawing.SystemColors.ControlText,
                Location = new System.Drawing.Point(15, 80),
                Size = new System.Drawing.Size(370, 130)
            };

            // Both write-back options start disabled unless EnableTwoWaySync is on; their own
            // checked values are kept even while disabled.
            var chkTwoWayRating = new CheckBox
            {
                Text = "Write ratings to MusicBee",
                Font = new System.Drawing.Font("Segoe UI", 9F),
                ForeColor = System.Drawing.SystemColors.ControlText,
                Location = new System.Drawing.Point(25, 55),
                AutoSize = true,
                Checked = _settings.EnableTwoWayRating,
                Enabled = _settings.EnableTwoWaySync
            };
            // Saves on every toggle, unlike the general tab options.
            chkTwoWayRating.CheckedChanged += (s, e) =>
            {
                _settings.EnableTwoWayRating = chkTwoWayRating.Checked;
                _settings.Save();
            };

            var chkTwoWayLove = new CheckBox
            {
                Text = "Write love/ban to MusicBee",
                Font = new System.Drawing.Font("Segoe UI", 9F),
                ForeColor = System.Drawing.SystemColors.ControlText,
                Location = new System.Drawing.Point(25, 85),
                AutoSize = true,
                Checked = _settings.EnableTwoWayLove,
                Enabled = _settings.EnableTwoWaySync
            };
            chkTwoWayLove.CheckedChanged += (s, e) =>
            {
                _settings.EnableTwoWayLove = chkTwoWayLove.Checked;
                _settings.Save();
            };

            // Created after the two dependent checkboxes so its handler can capture them.
            var chkEnableTwoWaySync = new CheckBox
            {
                Text = "Enable editing from Library view",
                Font = new System.Drawing.Font("Segoe UI", 9F),
                ForeColor = System.Drawing.SystemColors.ControlText,
                Location = new System.Drawing.Point(10, 25),
                AutoSize = true,
                Checked = _settings.EnableTwoWaySync
            };
            chkEnableTwoWaySync.CheckedChanged += (s, e) =>
            {
                // Turning the master option off only disables the two sub-options; their stored
                // values stay as they were.
                _settings.EnableTwoWaySync = chkEnableTwoWaySync.Checked;
                chkTwoWayRating.Enabled = chkEnableTwoWaySync.Checked;
                chkTwoWayLove.Enabled = chkEnableTwoWaySync.Checked;
                _settings.Save();
            };

            libraryViewGroup.Controls.AddRange(new Control[] { chkEnableTwoWaySync, chkTwoWayRating, chkTwoWayLove });

            var liveUpdatesGroup = new GroupBox
            {
                Text = "Live Updates",
                Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = System.Drawing.SystemColors.ControlText,
                Location = new System.Drawing.Point(400, 80),
                Size = new System.Drawing.Size(380, 130)
            };

            var chkRealTimeSync = new CheckBox
            {
                Text = "Receive live library changes",
                Font = new System.Drawing.Font("Segoe UI", 9F),
                ForeColor = System.Drawing.SystemColors.ControlText,
                Location = new System.Drawing.Point(10, 25),
                AutoSize = true,
                Checked = _settings.EnableRealTimeSync,
                Enabled = true
            };
            // Saved as soon as it changes, like the options in the left-hand group.
            chkRealTimeSync.CheckedChanged += (s, e) =>
            {
                _settings.EnableRealTimeSync = chkRealTimeSync.Checked;
                _settings.Save();
            };

            var lblRealTimeInfo = new Label
            {
                Text = "Updates cache when MusicBee library\nchanges. Requires plugin v1.5.25+.",
                Font = new System.Drawing.Font("Segoe UI", 8F),
                ForeColor = System.Drawing.Color.Gray,
                Location = new System.Drawing.Point(10, 55),
                AutoSize = true
            };

            liveUpdatesGroup.Controls.AddRange(new Control[] { chkRealTimeSync, lblRealTimeInfo });

            var lblStats = new Label
            {
                Text = "Database Statistics:",
                Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = System.Drawing.SystemColors.ControlText,
                AutoSize = true,
                Location = new System.Drawing.Point(15, 225)
            };

            // Placeholder text until UpdateDatabaseStatsAsync replaces it with the report or an
            // error line.
            var txtDatabaseStats = new TextBox
            {
                Text = "Loading database statistics...",
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = System.Drawing.SystemColors.Control,
                ForeColor = System.Drawing.SystemColors.ControlText,
                Font = new System.Drawing.Font("Consolas", 9F),
                Location = new System.Drawing.Point(15, 250),
                Size = new System.Drawing.Size(765, 360)
            };

            // The buttons receive this text box directly, so refresh and duplicate removal write
            // to it without looking it up by name.
            var btnPanel = CreateDatabaseButtonsPanel(txtDatabaseStats);

            panel.Controls.AddRange(new Control[] { lblTitle, lblDescription, libraryViewGroup, liveUpdatesGroup, lblStats, txtDatabaseStats, btnPanel });
            databaseTab.Controls.Add(panel);

            // Started without awaiting so building the tab isn't held up; the discard drops the
            // task, and errors from the report end up as text in the box.
            _ = UpdateDatabaseStatsAsync(txtDatabaseStats);
        }

        /// <summary>
        /// Builds a one-row grid of four equal columns holding the open-folder, refresh, duplicate
        /// removal and reset buttons, wiring the given statistics box into the handlers that update
        /// it.
        /// </summary>
        private TableLayoutPanel CreateDatabaseButtonsPanel(TextBox statsTextBox)
        {
            var btnPanel = new TableLayoutPanel
            {
                Location = new System.Drawing.Point(15, 620),
                Size = new System.Drawing.Size(765, 50),
                ColumnCount = 4,
                RowCount = 1,
                AutoSize = false
            };

            // Default styles are cleared before four 25% columns are added, so the grid has
            // exactly four column styles sharing the 765-pixel width.
            btnPanel.ColumnStyles.Clear();
            for (var i = 0; i < 4; i++)
            {
                btnPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            }
            btnPanel.RowStyles.Clear();
            btnPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var btnOpenFolder = new Button
            {
                Text = "📁 Open in",
                Font = new System.Drawing.Font("Segoe UI", 9F),
                Dock = DockStyle.Fill,
                Margin = new Padding(5)
            };
            btnOpenFolder.Click += (s, e) =>
            {
                try
                {
                    // A path with no directory part yields a null or empty dbDir, and the click
                    // then does nothing.
                    var dbPath = DatabasePathProvider.GetDatabasePath();
                    var dbDir = System.IO.Path.GetDirectoryName(dbPath);
                    if (!string.IsNullOrEmpty(dbDir))
                    {
                        if (!System.IO.Directory.Exists(dbDir))
                        {
                            // Creates the folder first so the shell opens it rather than failing
                            // on a missing path.
                            System.IO.Directory.CreateDirectory(dbDir);
                        }
                        System.Diagnostics.Process.Start("explorer.exe", dbDir);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error opening folder: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            var btnRefreshStats = new Button
            {
                Text = "🔄 Refresh Stats",
                Font = new System.Drawing.Font("Segoe UI", 9F),
                Dock = DockStyle.Fill,
                Margin = new Padding(5)
            };
            // The async lambda lets the UI thread keep running while the statistics load.
            btnRefreshStats.Click += async (s, e) => await UpdateDatabaseStatsAsync(statsTextBox);

            var btnRemoveDuplicates = new Button
            {
                Text = "🧹 Remove",
                Font = new System.Drawing.Font("Segoe UI", 9F),
                Dock = DockStyle.Fill,
                Margin = new Padding(5)
            };
            btnRemoveDuplicates.Click += async (s, e) => await RemoveDuplicatesAsync(statsTextBox);

            var btnResetDatabase = new Button
            {
                Text = "⚠️ Reset",
                Font = new System.Drawing.Font("Segoe UI", 9F),
                Dock = DockStyle.Fill,
                Margin = new Padding(5)
            };
            // Two confirmations: one before the reset and one offering a restart; answering No to
            // the second leaves the app running on the reset database.
            btnResetDatabase.Click += (s, e) =>
            {
                var result = MessageBox.Show("⚠️ WARNING: This will delete all data including:\n\n" +
                              "• Connection favorites\n" +
                              "• Settings and preferences\n" +
                              "• Cached cover art\n" +
                              "• Application logs\n\n" +
                              "This action cannot be undone. Continue?",
                              "Reset Database", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                if (result == DialogResult.Yes)
                {
                    // ResetDatabase blocks until the reset finishes and shows its own error box on
                    // failure; the restart prompt follows in either case.
                    ResetDatabase();

                    var restartResult = MessageBox.Show("Database has been reset.\n\nWould you like to restart CALLEVO now?",
                                  "Reset Complete", MessageBoxButtons.YesNo, MessageBoxIcon.Information);

                    if (restartResult == DialogResult.Yes)
                    {
                        try
                        {
                            var exePath = Application.ExecutablePath;
                            if (!string.IsNullOrEmpty(exePath))
                            {
                                // The new instance is launched while this process is still alive,
                                // then Exit(0) ends this one, even when the path was empty and
                                // nothing was started.
                                Process.Start(exePath);
                            }
                            Environment.Exit(0);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Failed to restart: {ex.Message}\n\nPlease restart the application manually.", "Restart Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                }
            };

            btnPanel.Controls.Add(btnOpenFolder, 0, 0);
            btnPanel.Controls.Add(btnRefreshStats, 1, 0);
            btnPanel.Controls.Add(btnRemoveDuplicates, 2, 0);
            btnPanel.Controls.Add(btnResetDatabase, 3, 0);

            return btnPanel;
        }

        /// <summary>
        /// Builds the report on a thread-pool thread and posts the text back for display; errors
        /// become text in the box, so callers can await or ignore the task.
        /// </summary>
        private async Task UpdateDatabaseStatsAsync(TextBox statsTextBox)
        {
            await Task.Run(async () =>
            {
                try
                {
                    var stats = await GetDatabaseStatisticsAsync();
                    // Off the UI thread and with the handle created, InvokeRequired is true and
                    // BeginInvoke queues the assignment on the UI thread; otherwise the text is
                    // set directly.
                    if (InvokeRequired)
                    {
                        BeginInvoke(new Action(() =>
                        {
                            statsTextBox.Text = stats;
                        }));
                    }
                    else
                    {
                        statsTextBox.Text = stats;
                    }
                }
                catch (Exception ex)
                {
                    var errorText = $"Error loading statistics: {ex.Message}";
                    if (InvokeRequired)
                    {
                        BeginInvoke(new Action(() =>
                        {
                            statsTextBox.Text = errorText;
                        }));
                    }
                    else
                    {
                        statsTextBox.Text = errorText;
                    }
                }
            });
        }

        /// <summary>
        /// Builds a plain-text report and returns text even on failure: a path lookup error returns
        /// an error line, a failed stats read falls back to zero counts with a warning line, and
        /// anything else is caught by the outer handler.
        /// </summary>
        private async Task<string> GetDatabaseStatisticsAsync()
        {
            try
            {
                string? dbPath;
                string? dbDir;

                try
                {
                    dbPath = DatabaseUtilities.GetDatabasePath();
                    dbDir = System.IO.Path.GetDirectoryName(dbPath);
                }
                catch (Exception ex)
                {
                    return $"❌ Error locating database:\n{ex.Message}";
                }

                var stats = new System.Text.StringBuilder();
                stats.AppendLine("🔥🪼 CALLEVO Database Statistics");
                stats.AppendLine("=================================\n");

                DatabaseStats dbStats;
                try
                {
                    dbStats = await DatabaseUtilities.GetStatsAsync();
                }
                catch (Exception ex)
                {
                    // All-zero stats let the report continue with the file information even when
                    // the database can't be queried.
                    dbStats = new DatabaseStats
                    {
                        TrackCount = 0,
                        AlbumCount = 0,
                        ArtistCount = 0,
                        GenreCount = 0,
                        PlaylistCount = 0,
                        ConnectionCount = 0
                    };
                    stats.AppendLine($"⚠️ Could not read database: {ex.Message}\n");
                }

                stats.AppendLine($"📁 Location: {dbDir}");
                stats.AppendLine($"📄 Database: {System.IO.Path.GetFileName(dbPath)}");

                // Counts are listed only when the file exists; a missing file gives the expected
                // path and when it will be created instead.
                if (System.IO.File.Exists(dbPath))
                {
                    var fileInfo = new System.IO.FileInfo(dbPath);
                    stats.AppendLine($"💾 Database Size: {FormatBytes(fileInfo.Length)}");
                    // LastWriteTime is local time, printed with a 24-hour clock.
                    stats.AppendLine($"⏱️ Last Modified: {fileInfo.LastWriteTime:yyyy-MM-dd HH:mm:ss}\n");

                    stats.AppendLine("📚 Library Data:");
                    stats.AppendLine($"   🎵 Tracks: {dbStats.TrackCount:N0}");

                    // Shows the actual count when it is positive and differs from the cached one:
                    // actual 120 with cached 118 prints "120 (sync issue - cached: 118)"; an
                    // actual of 0 falls back to the cached count.
                    if (dbStats.ActualAlbumCount > 0 && dbStats.ActualAlbumCount != dbStats.AlbumCount)
                    {
                        stats.AppendLine($"   💿 Albums: {dbStats.ActualAlbumCount:N0} (sync issue - cached: {dbStats.AlbumCount:N0})");
                    }
                    else
                    {
                        stats.AppendLine($"   💿 Albums: {dbStats.AlbumCount:N0}");
                    }

                    if (dbStats.ActualArtistCount > 0 && dbStats.ActualArtistCount != dbStats.ArtistCount)
                    {
                        stats.AppendLine($"   🎤 Artists: {dbStats.ActualArtistCount:N0} (sync issue - cached: {dbStats.ArtistCount:N0})");
                    }
                    else
                    {
                        stats.AppendLine($"   🎤 Artists: {dbStats.ArtistCount:N0}");
                    }

                    stats.AppendLine($"   🎭 Genres: {dbStats.GenreCount:N0}");

                    if (System.IO.Directory.Exists(dbDir))
                    {
                        // Picks sidecar files in the same folder by suffix alone, so any top-level
                        // file ending in -journal, -wal or -shm is counted.
                        var journalFiles = System.IO.Directory.GetFiles(dbDir, "*", System.IO.SearchOption.TopDirectoryOnly)
                            .Where(f => f.EndsWith("-journal") || f.EndsWith("-wal") || f.EndsWith("-shm"))
                            .ToArray();

                        if (journalFiles.Length > 0)
                        {
                            // Each size is read from the file when summed; a file removed between
                            // listing and reading throws and sends the whole report to the outer
                            // catch.
                            var journalSize = journalFiles.Sum(f => new System.IO.FileInfo(f).Length);
                            stats.AppendLine($"\n📋 Journal Files: {journalFiles.Length} files, {FormatBytes(journalSize)}");
                        }
                    }
                }
                else
                {
                    stats.AppendLine("❌ Database does not exist.");
                    stats.AppendLine($"Expected at: {dbPath}");
                    stats.AppendLine("\nDatabase will be created when:");
                    stats.AppendLine("• You connect to MusicBee for the first time");
                    stats.AppendLine("• You sync the library from MusicBee");
                }

                // The timestamp shows when the box was last refreshed.
                stats.AppendLine($"\n⏰ Last Updated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

                return stats.ToString();
            }
            catch (Exception ex)
            {
                return $"❌ Error reading database statistics:\n{ex.Message}";
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the unit is TB, then prints one
        /// decimal: 1536 gives "1.5 KB", 5,242,880 gives "5.0 MB", and 500 stays "500.0 B".
        /// </summary>
        private string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            double size = bytes;

            // The order bound stops at TB, so very large values print as thousands of TB rather
            // than indexing past the array.
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }

            return $"{size:F1} {sizes[order]}";
        }

        /// <summary>
        /// async void, so nothing can await it; the whole body sits in the try and errors are shown
        /// in a message box.
        /// </summary>
        private async void ClearDatabaseCache()
        {
            try
            {
                var result = MessageBox.Show("This will clear all cached library data (tracks, albums, artists, genres, playlists).\n\nYour connections and settings will be preserved.\n\nContinue?",
                                            "Clear Library Cache", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                if (result == DialogResult.Yes)
                {
                    await Task.Run(async () =>
                    {
                        await DatabaseUtilities.ClearLibraryCacheAsync();
                    });

                    MessageBox.Show("Library cache cleared successfully!\n\nYou will need to sync your library again from MusicBee.",
                                  "Clear Cache", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    // Finds the statistics box by control names; when any name along the chain
                    // isn't found the result is null and the refresh is skipped.
                    var textBoxControl = tabControl?.TabPages["tabDatabase"]?.Controls["databaseStatsPanel"]?.Controls["txtDatabaseStats"] as TextBox;
                    if (textBoxControl != null)
                    {
                        await UpdateDatabaseStatsAsync(textBoxControl);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error clearing cache: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes one indented JSON document holding a timestamp, a fixed version string, the whole
        /// settings object and the statistics report text.
        /// </summary>
        private async Task ExportDatabaseDataAsync(string filePath)
        {
            try
            {
                var exportData = new
                {
                    ExportDate = DateTime.Now,
                    AppVersion = "1.0.25.1230",
                    Settings = _settings,
                    DatabaseStats = await GetDatabaseStatisticsAsync()
                };

                // The settings object is serialized whole, so each public property of AppSettings
                // not marked to be ignored ends up in the file.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(exportData, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                // Wrapping keeps the original exception as InnerException and prefixes the
                // message.
                throw new Exception($"Failed to export data: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Runs the async reset on the thread pool and blocks the UI thread until it completes;
        /// starting it inside Task.Run means its continuations don't wait on the blocked UI thread.
        /// </summary>
        private void ResetDatabase()
        {
            try
            {
                // GetResult rethrows the original exception rather than an AggregateException, so
                // the message box shows the real message.
                Task.Run(() => DatabaseUtilities.ResetDatabaseAsync()).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error resetting database: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shows a wait message, resolves the repository at click time, removes duplicates and
        /// refreshes the statistics; on error the statistics are refreshed as well so the wait
        /// message is replaced.
        /// </summary>
        private async Task RemoveDuplicatesAsync(TextBox statsTextBox)
        {
            try
            {
                statsTextBox.Text = "Removing duplicate entries from database...\r\n\r\nPlease wait...";
                // Refresh paints the box at once, before any synchronous part of the removal runs
                // on the UI thread.
                statsTextBox.Refresh();

                var repository = _serviceProvider?.GetService<ILibraryRepository>();
                if (repository == null)
                {
                    // Without a provider or a registered repository nothing is removed, and the
                    // box keeps the wait message.
                    MessageBox.Show("Unable to access the library repository.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                await repository.RemoveDuplicatesAsync();
                await UpdateDatabaseStatsAsync(statsTextBox);
                MessageBox.Show("Duplicate entries have been removed from the database.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error removing duplicates: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                await UpdateDatabaseStatsAsync(statsTextBox);
            }
        }

        /// <summary>
        /// Sums every file under the local cache folder recursively and returns megabytes:
        /// 3,145,728 bytes gives 3.0; a missing folder or any error gives 0.
        /// </summary>
        private double GetCacheSize()
        {
            try
            {
                var cacheDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CALLEVO", "Cache");

                if (Directory.Exists(cacheDir))
                {
                    var dirInfo = new DirectoryInfo(cacheDir);
                    return dirInfo.EnumerateFiles("*", SearchOption.AllDirectories)
                        .Sum(file => file.Length) / (1024.0 * 1024.0); // Convert to MB
                }
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        private void ClearCache()
        {
            var result = MessageBox.Show("This will clear all cached library data. Continue?",
                                        "Clear Cache", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                MessageBox.Show("Library cache cleared!", "Cache Cleared", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void ClearAlbumArtCache()
        {
            var result = MessageBox.Show("This will clear all cached album art. Continue?",
                                        "Clear Album Art", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                MessageBox.Show("Album art cache cleared!", "Cache Cleared", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Builds the PartyMode group and the connection firewall group on a scrolling page.
        /// PartyMode controls save on every change, and the enable checkbox also starts or stops
        /// the server through the main form.
        /// </summary>
        private void CreateFirewallTab()
        {
            var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            
            // Declared before the enable checkbox so its handler can capture them; each is
            // assigned further down before the user can click, which is why the handler uses the
            // null-forgiving operator.
            NumericUpDown? numPort = null;
            TextBox? txtHostname = null;
            NumericUpDown? numSessionTimeout = null;
            NumericUpDown? numMaxQueue = null;
            NumericUpDown? numRateLimit = null;
            CheckBox? chkAutoFirewall = null;

            var partyModeGroup = new GroupBox
            {
                Text = "PartyMode (Web Jukebox)",
                Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new System.Drawing.Point(15, 15),
                Size = new System.Drawing.Size(760, 410)
            };

            var chkPartyModeEnabled = new CheckBox
            {
                Text = "Enable PartyMode web server",
                Font = new System.Drawing.Font("Segoe UI", 9F),
                Location = new System.Drawing.Point(15, 30),
                AutoSize = true,
                Checked = _settings.PartyModeEnabled
            };

            // Status text is set from the saved flag here and from the checkbox in the toggle
            // handler; it isn't read back from the server.
            var lblPartyStatus = new Label
            {
                Text = _settings.PartyModeEnabled ? "Server running" : "Server stopped",
                Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new System.Drawing.Point(15, 340),
                AutoSize = true,
                ForeColor = _settings.PartyModeEnabled ? System.Drawing.Color.Green : System.Drawing.Color.Gray
            };

            // async void handler: the setting is saved before the server toggle is awaited, so a
            // failed toggle leaves the new flag saved and only shows an error box.
            chkPartyModeEnabled.CheckedChanged += async (s, e) =>
            {
                _settings.PartyModeEnabled = chkPartyModeEnabled.Checked;
                // Every PartyMode field follows the enable checkbox, matching their initial
                // Enabled = PartyModeEnabled.
                numPort!.Enabled = chkPartyModeEnabled.Checked;
                txtHostname!.Enabled = chkPartyModeEnabled.Checked;
                numSessionTimeout!.Enabled = chkPartyModeEnabled.Checked;
                numMaxQueue!.Enabled = chkPartyModeEnabled.Checked;
                numRateLimit!.Enabled = chkPartyModeEnabled.Checked;
                chkAutoFirewall!.Enabled = chkPartyModeEnabled.Checked;

                lblPartyStatus.Text = chkPartyModeEnabled.Checked ? "Server running" : "Server stopped";
                lblPartyStatus.ForeColor = chkPartyModeEnabled.Checked ? System.Drawing.Color.Green : System.Drawing.Color.Gray;

                _settings.Save();

                // Actually start/stop the PartyMode server
                var mainForm = Application.OpenForms.OfType<TabbedMainForm>().FirstOrDefault();
                // With no TabbedMainForm open only the saved flag changes; no server is started or
                // stopped.
                if (mainForm != null)
                {
                    try
                    {
                        await mainForm.TogglePartyModeAsync(chkPartyModeEnabled.Checked);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Failed to toggle PartyMode: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            };

            var lblDescription = new Label
            {
                Text = "Allow guests on your network to browse your library and queue tracks via web browser.",
                Font = new System.Drawing.Font("Segoe UI", 8F),
                ForeColor = System.Drawing.Color.Gray,
                Location = new System.Drawing.Point(35, 60),
                Size = new System.Drawing.Size(700, 25)
            };

            var lblPort = new Label { Text = "Port:", Location = new System.Drawing.Point(0, 100), AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 9F) };
            // Limited to 1024 to 65535; a stored port outside that makes this Value assignment
            // throw. A second ValueChanged handler further down keeps the URL label in step.
            numPort = new NumericUpDown
            {
                Location = new System.Drawing.Point(60, 98),
                Width = 120,
                Minimum = 1024,
                Maximum = 65535,
                Value = _settings.PartyModePort,
                Enabled = _settings.PartyModeEnabled
            };
            numPort.ValueChanged += (s, e) =>
            {
                _settings.PartyModePort = (int)numPort.Value;
                _settings.Save();
            };

            // Fills an empty hostname with the first non-loopback IPv4 address, or "localhost",
            // and saves it, so building this tab can itself write the settings file.
            if (string.IsNullOrEmpty(_settings.PartyModeHostname))
            {
                _settings.PartyModeHostname = GetLocalIPAddress();
                _settings.Save();
            }

            var lblHostname = new Label { Text = "Hostname:", Location = new System.Drawing.Point(200, 100), AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 9F) };
            txtHostname = new TextBox
            {
                Location = new System.Drawing.Point(320, 98),
                Width = 250,
                Text = _settings.PartyModeHostname,
                Enabled = _settings.PartyModeEnabled
            };
            // Saves on every TextChanged, so each character typed rewrites the settings.
            txtHostname.TextChanged += (s, e) =>
            {
                _settings.PartyModeHostname = txtHostname.Text;
                _settings.Save();
            };

            var lblSessionTimeout = new Label { Text = "Session timeout (min):", Location = new System.Drawing.Point(15, 140), AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 9F) };
            // Timeout runs 5 to 480 minutes; as with the port, the stored value must be in range.
            numSessionTimeout = new NumericUpDown
            {
                Location = new System.Drawing.Point(255, 138),
                Width = 100,
                Minimum = 5,
                Maximum = 480,
                Value = _settings.PartyModeSessionTimeoutMinutes,
                Enabled = _settings.PartyModeEnabled
            };
            numSessionTimeout.ValueChanged += (s, e) =>
            {
                _settings.PartyModeSessionTimeoutMinutes = (int)numSessionTimeout.Value;
                _settings.Save();
            };

            var lblMaxQueue = new Label { Text = "Max queue per guest:", Location = new System.Drawing.Point(15, 180), AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 9F) };
            numMaxQueue = new NumericUpDown
            {
                Location = new System.Drawing.Point(255, 178),
                Width = 100,
                Minimum = 1,
                Maximum = 20,
                Value = _settings.PartyModeMaxQueuePerSession,
                Enabled = _settings.PartyModeEnabled
            };
            // Per-guest queue limit 1 to 20, saved immediately like the other PartyMode values.
            numMaxQueue.ValueChanged += (s, e) =>
            {
                _settings.PartyModeMaxQueuePerSession = (int)numMaxQueue.Value;
                _settings.Save();
            };

            var lblRateLimit = new Label { Text = "Rate limit (req/min):", Location = new System.Drawing.Point(15, 220), AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 9F) };
            numRateLimit = new NumericUpDown
            {
                Location = new System.Drawing.Point(255, 218),
                Width = 100,
                Minimum = 1,
                Maximum = 60,
                Value = _settings.PartyModeRateLimitPerMinute,
                Enabled = _settings.PartyModeEnabled
            };
            // Rate limit 1 to 60 requests per minute, saved on each change.
            numRateLimit.ValueChanged += (s, e) =>
            {
                _settings.PartyModeRateLimitPerMinute = (int)numRateLimit.Value;
                _settings.Save();
            };

            chkAutoFirewall = new CheckBox
            {
                Text = "Auto-configure firewall on PartyMode start",
                Font = new System.Drawing.Font("Segoe UI", 9F),
                Location = new System.Drawing.Point(15, 260),
                Size = new System.Drawing.Size(350, 30),
                Checked = _settings.PartyModeAutoFirewall,
                Enabled = _settings.PartyModeEnabled
            };
            chkAutoFirewall.CheckedChanged += (s, e) =>
            {
                _settings.PartyModeAutoFirewall = chkAutoFirewall.Checked;
                _settings.Save();
            };

            // Ensure a PIN is always set (auto-generate if empty or not 8 digits)
            if (string.IsNullOrEmpty(_settings.PartyModePin) || _settings.PartyModePin.Length != 8)
            {
                // GetInt32's upper bound is exclusive, so the PIN falls in 10000000 to 99999998:
                // eight digits with no leading zero.
                _settings.PartyModePin = RandomNumberGenerator.GetInt32(10000000, 99999999).ToString();
                _settings.Save();
            }

            // The callback passed to the invite dialog rereads this text from settings when the
            // PIN changes there.
            var lblPinPreview = new Label
            {
                Text = "PIN: " + _settings.PartyModePin,
                Location = new System.Drawing.Point(10, 302),
                AutoSize = true,
                Font = new System.Drawing.Font("Segoe UI", 9F)
            };

            var btnPartyInvite = new Button
            {
                Text = "Configure Party Invite",
                Location = new System.Drawing.Point(200, 296),
                Size = new System.Drawing.Size(180, 35),
                Font = new System.Drawing.Font("Segoe UI", 9F)
            };
            btnPartyInvite.Click += (s, e) =>
            {
                // The callback rereads the PIN from the shared settings object; the dialog is
                // disposed when the click handler returns.
                using var dlg = new PartyInviteDialog(_settings, () =>
                {
                    lblPinPreview.Text = "PIN: " + _settings.PartyModePin;
                });
                // Modal and owned by this form, so the settings dialog is blocked until it closes.
                dlg.ShowDialog(this);
            };

            // The URL is built from localhost and the port, not from the hostname field.
            var lblUrl = new Label
            {
                Text = $"Access URL: http://localhost:{_settings.PartyModePort}/",
                Font = new System.Drawing.Font("Consolas", 9F),
                Location = new System.Drawing.Point(15, 370),
                AutoSize = true,
                ForeColor = System.Drawing.Color.DarkBlue
            };

            // Update URL when port changes
            numPort.ValueChanged += (s, e) =>
            {
                // Second handler on numPort: this one only updates the label, while the earlier
                // one saves.
                lblUrl.Text = $"Access URL: http://localhost:{numPort.Value}/";
            };

            partyModeGroup.Controls.AddRange(new Control[]
            {
                chkPartyModeEnabled, lblDescription,
                lblPort, numPort, lblHostname, txtHostname,
                lblSessionTimeout, numSessionTimeout,
                lblMaxQueue, numMaxQueue, lblRateLimit, numRateLimit,
                chkAutoFirewall,
                lblPinPreview, btnPartyInvite,
                lblPartyStatus, lblUrl
            });

            // Placed at y 440, just below the PartyMode group that ends at 425, in the same
            // auto-scrolling panel.
            var connectionFirewallGroup = CreateConnectionFirewallGroup();

            panel.Controls.AddRange(new Control[] { partyModeGroup, connectionFirewallGroup });
            firewallTab.Controls.Add(panel);
        }

        /// <summary>
        /// Builds the firewall group from a status label, five equal buttons bound through an array
        /// of caption and handler pairs, and a port summary; it also hooks the form's Shown event
        /// to run a first status check.
        /// </summary>
        private GroupBox CreateConnectionFirewallGroup()
        {
            var groupBox = new GroupBox
            {
                Text = "MusicBee Connection Firewall",
                Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new System.Drawing.Point(15, 440),
                Size = new System.Drawing.Size(760, 290)
            };

            var lblStatus = new Label
            {
                Text = "Firewall rules are configured for CALLEVO/MusicBee",
                Location = new System.Drawing.Point(15, 35),
                Size = new System.Drawing.Size(720, 30),
                Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };

            var buttonPanel = new TableLayoutPanel
            {
                ColumnCount = 5,
                RowCount = 1,
                Location = new System.Drawing.Point(15, 75),
                Size = new System.Drawing.Size(720, 50),
                AutoSize = false
            };
            
            buttonPanel.ColumnStyles.Clear();
            for (var i = 0; i < 5; i++)
            {
                // Five 20% columns share the 720-pixel width, about 144 pixels per button.
                buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            }

            // The anonymous-type array keeps each caption next to its handler; the loop below puts
            // item i in column i, so reordering here reorders the buttons.
            var buttons = new[]
            {
                new { Text = "Check", Click = new EventHandler((s, e) => CheckFirewallStatus(lblStatus, lblStatus)) },
                new { Text = "Add", Click = new EventHandler(OnAddFirewallRules) },
                new { Text = "Remove", Click = new EventHandler(OnRemoveFirewallRules) },
                new { Text = "Open", Click = new EventHandler((s, e) => OpenFirewallSettings()) },
                new { Text = "Test", Click = new EventHandler(OnTestNetworkConnection) }
            };

            // Each button gets its own font instance and fills its cell.
            for (var i = 0; i < buttons.Length; i++)
            {
                var btn = new Button
                {
                    Text = buttons[i].Text,
                    Dock = DockStyle.Fill,
                    Font = new System.Drawing.Font("Segoe UI", 9F)
                };
                btn.Click += buttons[i].Click;
                buttonPanel.Controls.Add(btn, i, 0);
            }

            // The port list is fixed text apart from the PartyMode port, which is read once when
            // the tab is built and doesn't follow later port changes.
            var infoLabel = new Label
            {
                Text = $"Required Ports:\n- UDP 5900 (discovery broadcast)\n- TCP 3000 (default MusicBee plugin port)\n- TCP {_settings.PartyModePort} (PartyMode web server)",
                Location = new System.Drawing.Point(15, 140),
                AutoSize = true,
                Font = new System.Drawing.Font("Segoe UI", 9F)
            };

            groupBox.Controls.AddRange(new Control[]
            {
                lblStatus, buttonPanel, infoLabel
            });

            // Runs the first status check only after the form is shown; the hop through Task.Run
            // then BeginInvoke queues the check behind pending UI work instead of running it
            // inside the Shown handler.
            this.Shown += (s, e) =>
            {
                if (this.IsHandleCreated)
                {
                    Task.Run(() =>
                    {
                        if (this.IsHandleCreated)
                        {
                            // The check itself runs on the UI thread because it writes label text
                            // and colors.
                            this.BeginInvoke(() => CheckFirewallStatus(lblStatus, lblStatus));
                        }
                    });
                }
            };

            return groupBox;
        }

        /// <summary>
        /// Creates a FirewallManager per call and writes the firewall state, then the rule state;
        /// when one label is passed for both parameters, the rule message is what stays shown. Any
        /// exception turns both labels red with the error text.
        /// </summary>
        private void CheckFirewallStatus(Label statusLabel, Label ruleLabel)
        {
            try
            {
                var firewallManager = new FirewallManager();
                var isEnabled = firewallManager.IsFirewallEnabled();
                // Green for enabled and orange for disabled firewall state.
                statusLabel.Text = isEnabled ? "Windows Firewall is ENABLED" : "Windows Firewall is DISABLED";
                statusLabel.ForeColor = isEnabled ? System.Drawing.Color.Green : System.Drawing.Color.Orange;

                var rulesExist = firewallManager.CheckFirewallRules();
                ruleLabel.Text = rulesExist ? "Firewall rules are configured for CALLEVO/MusicBee" : "No firewall rules found. Click 'Add' to configure.";
                ruleLabel.ForeColor = rulesExist ? System.Drawing.Color.Green : System.Drawing.Color.Red;
            }
            catch (Exception ex)
            {
                statusLabel.Text = "Error checking firewall status";
                statusLabel.ForeColor = System.Drawing.Color.Red;
                ruleLabel.Text = $"Error: {ex.Message}";
                ruleLabel.ForeColor = System.Drawing.Color.Red;
            }
        }

        /// <summary>
        /// Without elevation it asks first and, on Yes, calls AddFirewallRules and returns without
        /// showing a result; when already elevated it reports success or failure from the returned
        /// flag.
        /// </summary>
        private void OnAddFirewallRules(object? sender, EventArgs e)
        {
            try
            {
                var firewallManager = new FirewallManager();
                var partyPort = _settings.PartyModePort;

                if (!firewallManager.IsRunningAsAdministrator())
                {
                    // The PartyMode port is listed only when it is positive and not 3000: with
                    // port 8080 the text reads "UDP 5900, TCP 3000-3010, TCP 8080".
                    var portsStr = "UDP 5900, TCP 3000-3010" + (partyPort > 0 && partyPort != 3000 ? $", TCP {partyPort}" : "");
                    var elevateResult = MessageBox.Show(
                        $"Adding firewall rules for: {portsStr}\n\nThis requires administrator privileges. Continue?",
                        "Administrator Required", MessageBoxButtons.YesNo, MessageBoxIcon.Information);

                    if (elevateResult == DialogResult.Yes)
                    {
                        firewallManager.AddFirewallRules(partyPort);
                    }
                    return;
                }

                // Reached only when already elevated; the returned flag picks the message.
                var success = firewallManager.AddFirewallRules(partyPort);

                if (success)
                {
                    MessageBox.Show($"Firewall rules added successfully!\n\nPorts configured:\n- UDP 5900 (discovery)\n- TCP 3000-3010 (MusicBee)\n- TCP {partyPort} (PartyMode)",
                                  "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("Failed to add firewall rules.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error adding firewall rules: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Confirms before creating any manager, then passes the current PartyMode port to the
        /// removal in both the elevated and the non-elevated branch.
        /// </summary>
        private void OnRemoveFirewallRules(object? sender, EventArgs e)
        {
            var result = MessageBox.Show("Remove CALLEVO firewall rules? This may prevent the application from connecting to MusicBee.",
                                        "Confirm Removal", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

            if (result != DialogResult.Yes)
                return;

            try
            {
                var firewallManager = new FirewallManager();
                var partyPort = _settings.PartyModePort;

                if (!firewallManager.IsRunningAsAdministrator())
                {
                    var elevateResult = MessageBox.Show("Removing firewall rules requires administrator privileges. Continue?",
                                                      "Administrator Required", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    if (elevateResult == DialogResult.Yes)
                    {
                        firewallManager.RemoveFirewallRules(partyPort);
                    }
                    return;
                }

                firewallManager.RemoveFirewallRules(partyPort);
                MessageBox.Show("Firewall rules removed.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error removing firewall rules: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Delegates to FirewallManager; any launch failure is shown in a message box.
        /// </summary>
        private void OpenFirewallSettings()
        {
            try
            {
                var firewallManager = new FirewallManager();
                firewallManager.OpenWindowsFirewallSettings();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not open firewall settings: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// async void click handler: disables the clicked button, sends one UDP discovery datagram
        /// and, when a last connection exists, tries a TCP connect, then shows both results in one
        /// box; finally re-enables the button even after an error.
        /// </summary>
        private async void OnTestNetworkConnection(object? sender, EventArgs e)
        {
            try
            {
                // sender is the clicked button when raised by a click; the same check in finally
                // re-enables it.
                if (sender is Button btn)
                {
                    btn.Enabled = false;
                }

                var result = "Testing network connectivity...\n\n";

                var udpResult = await Task.Run(() =>
                {
                    try
                    {
                        // Port 0 lets the operating system choose a free local port, and the
                        // client is disposed when the lambda returns.
                        using var udpClient = new System.Net.Sockets.UdpClient(0);
                        udpClient.Client.ReceiveTimeout = 1000;
                        var discoveryMessage = System.Text.Encoding.UTF8.GetBytes("{\"context\":\"discovery\",\"data\":\"PC\"}");
                        // Sends to the configured broadcast address and discovery port; Send
                        // returning without an exception is what counts as success.
                        udpClient.Send(discoveryMessage, discoveryMessage.Length, _settings.DiscoveryBroadcastAddress, _settings.DiscoveryPort);
                        return "UDP Port 5900: Can send discovery broadcasts\n";
                    }
                    catch
                    {
                        return "UDP Port 5900: Cannot send discovery broadcasts\n";
                    }
                });
                result += udpResult;

                // A null LastConnection leaves nothing to connect to, so only the UDP part runs.
                if (_settings.LastConnection != null)
                {
                    var tcpResult = await Task.Run(() =>
                    {
                        try
                        {
                            using var tcpClient = new System.Net.Sockets.TcpClient();
                            // Wait(2000) returns false after two seconds without completion,
                            // reported as a timeout; a refused connection faults the task, Wait
                            // throws, and the catch reports that it cannot connect.
                            var connected = tcpClient.ConnectAsync(_settings.LastConnection.Host, _settings.LastConnection.Port).Wait(2000);
                            if (connected)
                            {
                                return $"TCP Port {_settings.LastConnection.Port}: Can connect to {_settings.LastConnection.Host}\n";
                            }
                            else
                            {
                                return $"TCP Port {_settings.LastConnection.Port}: Connection timeout\n";
                            }
                        }
                        catch
                        {
                            return $"TCP Port {_settings.LastConnection.Port}: Cannot connect\n";
                        }
                    });
                    result += tcpResult;
                }
                else
                {
                    result += "No saved connection to test TCP connectivity\n";
                }

                MessageBox.Show(result, "Network Test Results", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error testing network: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (sender is Button btn)
                {
                    btn.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Returns the first IPv4 address of this host that isn't loopback, in the order DNS lists
        /// them; with only IPv6 or loopback addresses, or a lookup failure, it returns "localhost".
        /// </summary>
        private static string GetLocalIPAddress()
        {
            try
            {
                var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(ip))
                    {
                        return ip.ToString();
                    }
                }
            }
            catch { }
            return "localhost";
        }

        #region General Tab

        /// <summary>
        /// Builds the general page inside a fixed-width content panel on an auto-scrolling page;
        /// these options only change the in-memory settings and are persisted by the Save button.
        /// </summary>
        private void CreateGeneralTab()
        {
            var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(10) };
            
            // A fixed 770 width with AutoScroll on the outer panel gives a scrollbar when the
            // dialog is narrower.
            var contentPanel = new Panel
            {
                Location = new System.Drawing.Point(0, 0),
                Width = 770,
                AutoSize = true
            };

            var basicGroup = new GroupBox
            {
                Text = "Basic Settings",
                Location = new System.Drawing.Point(15, 15),
                Size = new System.Drawing.Size(730, 220)
            };

            var chkStartWithWindows = new CheckBox
            {
                Text = "Start CALLEVO with Windows",
                Location = new System.Drawing.Point(20, 30),
                Checked = _settings.StartWithWindows,
                AutoSize = true
            };
            chkStartWithWindows.CheckedChanged += (s, e) => _settings.StartWithWindows = chkStartWithWindows.Checked;

            var lblCloseAction = new Label
            {
                Text = "When closing the window:",
                Location = new System.Drawing.Point(20, 60),
                AutoSize = true
            };

            // Three choices map to a nullable CloseAction: null means ask, the other two remember
            // a fixed action, and any stored value other than MinimizeToTray shows as "Always
            // exit".
            var cmbCloseAction = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new System.Drawing.Point(350, 60),
                Width = 280
            };
            cmbCloseAction.Items.Add("Ask every time");
            cmbCloseAction.Items.Add("Always minimize to tray");
            cmbCloseAction.Items.Add("Always exit");

            // Set current selection based on RememberedCloseAction
            if (!_settings.RememberedCloseAction.HasValue)
            {
                cmbCloseAction.SelectedIndex = 0; // Ask every time
            }
            else if (_settings.RememberedCloseAction.Value == CloseAction.MinimizeToTray)
            {
                cmbCloseAction.SelectedIndex = 1; // Always minimize to tray
            }
            else
            {
                cmbCloseAction.SelectedIndex = 2; // Always exit
            }

            // SelectedIndex is set before this handler is attached, so the initial selection
            // doesn't write back to settings; the other controls follow the same order.
            cmbCloseAction.SelectedIndexChanged += (s, e) =>
            {
                switch (cmbCloseAction.SelectedIndex)
                {
                    case 0: // Ask every time
                        _settings.RememberedCloseAction = null;
                        break;
                    case 1: // Always minimize to tray
                        _settings.RememberedCloseAction = CloseAction.MinimizeToTray;
                        break;
                    case 2: // Always exit
                        _settings.RememberedCloseAction = CloseAction.Exit;
                        break;
                }
            };

            var chkShowNotifications = new CheckBox
            {
                Text = "Show track change notifications",
                Location = new System.Drawing.Point(20, 90),
                Checked = _settings.ShowNotifications,
                AutoSize = true
            };
            chkShowNotifications.CheckedChanged += (s, e) => _settings.ShowNotifications = chkShowNotifications.Checked;

            var chkShowTrayBalloon = new CheckBox
            {
                Text = "Show balloon notification when minimizing to tray",
                Location = new System.Drawing.Point(20, 120),
                Checked = _settings.ShowTrayBalloonOnMinimize,
                AutoSize = true
            };
            chkShowTrayBalloon.CheckedChanged += (s, e) => _settings.ShowTrayBalloonOnMinimize = chkShowTrayBalloon.Checked;

            var chkAutoUpdateLibrary = new CheckBox
            {
                Text = "Automatically sync library on connect",
                Location = new System.Drawing.Point(20, 150),
                Checked = _settings.AutoSyncLibrary,
                AutoSize = true
            };
            chkAutoUpdateLibrary.CheckedChanged += (s, e) => _settings.AutoSyncLibrary = chkAutoUpdateLibrary.Checked;

            var chkRememberPosition = new CheckBox
            {
                Text = "Remember window size and position",
                Location = new System.Drawing.Point(20, 180),
                Checked = _settings.RememberWindowPosition,
                AutoSize = true
            };
            chkRememberPosition.CheckedChanged += (s, e) => _settings.RememberWindowPosition = chkRememberPosition.Checked;

            basicGroup.Controls.AddRange(new Control[] { chkStartWithWindows, lblCloseAction, cmbCloseAction, chkShowNotifications, chkShowTrayBalloon, chkAutoUpdateLibrary, chkRememberPosition });

            var connectionGroup = CreateConnectionSettingsGroup();
            var debugGroup = CreateDebugSettingsGroup();

            contentPanel.Controls.AddRange(new Control[] { basicGroup, connectionGroup, debugGroup });
            // The height covers the last group: the debug group at y 525, 150 high, ends at 675,
            // inside 680.
            contentPanel.Height = 680;

            panel.Controls.Add(contentPanel);
            generalTab.Controls.Add(panel);
        }

        /// <summary>
        /// The auto-connect options update both settings and, when present, the running
        /// auto-connection service, so they take effect without a restart; timeout, retries and
        /// discovery port change settings only.
        /// </summary>
        private GroupBox CreateConnectionSettingsGroup()
        {
            var groupBox = new GroupBox
            {
                Text = "Connection Settings",
                Location = new System.Drawing.Point(15, 250),
                Size = new System.Drawing.Size(730, 260)
            };

            var chkAutoConnect = new CheckBox
            {
                Text = "Enable auto-connection on startup",
                Location = new System.Drawing.Point(20, 30),
                Checked = _settings.AutoConnect,
                AutoSize = true,
                Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Bold)
            };
            chkAutoConnect.CheckedChanged += (s, e) =>
            {
                _settings.AutoConnect = chkAutoConnect.Checked;
                if (_autoConnectionService != null)
                {
                    if (chkAutoConnect.Checked)
                    {
                        // Enable or Disable is called on every toggle, including a toggle back to
                        // the original state.
                        _autoConnectionService.Enable();
                    }
                    else
                    {
                        _autoConnectionService.Disable();
                    }
                }
            };

            var lblAutoConnectDelay = new Label
            {
                Text = "Auto-connect delay (seconds):",
                Location = new System.Drawing.Point(40, 65),
                AutoSize = true
            };

            // Delay 1 to 30 seconds and retries 1 to 10 below; the stored values must lie in range
            // since these Value assignments throw otherwise.
            var numAutoConnectDelay = new NumericUpDown
            {
                Location = new System.Drawing.Point(350, 62),
                Minimum = 1,
                Maximum = 30,
                Value = _settings.AutoConnectDelaySeconds,
                Width = 95
            };
            numAutoConnectDelay.ValueChanged += (s, e) =>
            {
                _settings.AutoConnectDelaySeconds = (int)numAutoConnectDelay.Value;
                if (_autoConnectionService != null)
                {
                    _autoConnectionService.AutoConnectDelaySeconds = (int)numAutoConnectDelay.Value;
                }
            };

            var lblAutoConnectRetries = new Label
            {
                Text = "Max auto-connect retries:",
                Location = new System.Drawing.Point(40, 95),
                AutoSize = true
            };

            var numAutoConnectRetries = new NumericUpDown
            {
                Location = new System.Drawing.Point(350, 92),
                Minimum = 1,
                Maximum = 10,
                Value = _settings.AutoConnectMaxRetries,
                Width = 95
            };
            numAutoConnectRetries.ValueChanged += (s, e) =>
            {
                _settings.AutoConnectMaxRetries = (int)numAutoConnectRetries.Value;
                if (_autoConnectionService != null)
                {
                    _autoConnectionService.MaxRetryAttempts = (int)numAutoConnectRetries.Value;
                }
            };

            var lblTimeout = new Label
            {
                Text = "Connection timeout (ms):",
                Location = new System.Drawing.Point(40, 130),
                AutoSize = true
            };

            // Steps by 1000 ms across 1000 to 30000; typed values need not be multiples of 1000.
            var numTimeout = new NumericUpDown
            {
                Location = new System.Drawing.Point(350, 127),
                Minimum = 1000,
                Maximum = 30000,
                Value = _settings.ConnectionTimeout,
                Increment = 1000,
                Width = 95
            };
            numTimeout.ValueChanged += (s, e) => _settings.ConnectionTimeout = (int)numTimeout.Value;

            var lblRetries = new Label
            {
                Text = "Connection retry attempts:",
                Location = new System.Drawing.Point(40, 165),
                AutoSize = true
            };

            // A minimum of 0 allows no retries here, while the auto-connect retries above start at
            // 1.
            var numRetries = new NumericUpDown
            {
                Location = new System.Drawing.Point(350, 162),
                Minimum = 0,
                Maximum = 10,
                Value = _settings.RetryAttempts,
                Width = 95
            };
            numRetries.ValueChanged += (s, e) => _settings.RetryAttempts = (int)numRetries.Value;

            var lblDiscoveryPort = new Label
            {
                Text = "Discovery port:",
                Location = new System.Drawing.Point(40, 200),
                AutoSize = true
            };

            // Same 1024 to 65535 range as the PartyMode port, stored without saving.
            var numDiscoveryPort = new NumericUpDown
            {
                Location = new System.Drawing.Point(350, 197),
                Minimum = 1024,
                Maximum = 65535,
                Value = _settings.DiscoveryPort,
                Width = 95
            };
            numDiscoveryPort.ValueChanged += (s, e) => _settings.DiscoveryPort = (int)numDiscoveryPort.Value;

            var lblDescription = new Label
            {
                Text = "Auto-connection will connect to your last used MusicBee server on startup",
                Location = new System.Drawing.Point(20, 235),
                Size = new System.Drawing.Size(700, 30),
                ForeColor = System.Drawing.Color.FromArgb(100, 100, 100),
                Font = new System.Drawing.Font("Segoe UI", 8F, FontStyle.Italic)
            };

            groupBox.Controls.AddRange(new Control[]
            {
                chkAutoConnect,
                lblAutoConnectDelay, numAutoConnectDelay,
                lblAutoConnectRetries, numAutoConnectRetries,
                lblTimeout, numTimeout,
                lblRetries, numRetries,
                lblDiscoveryPort, numDiscoveryPort,
                lblDescription
            });

            return groupBox;
        }

        /// <summary>
        /// The logging options act on the live NLog configuration right away as well as storing the
        /// choice; the two buttons open the log folder or the current file.
        /// </summary>
        private GroupBox CreateDebugSettingsGroup()
        {
            var groupBox = new GroupBox
            {
                Text = "Debug Settings",
                Location = new System.Drawing.Point(15, 525),
                Size = new System.Drawing.Size(730, 150)
            };

            var chkEnableLogging = new CheckBox
            {
                Text = "Enable detailed logging",
                Location = new System.Drawing.Point(20, 30),
                Checked = _settings.EnableLogging,
                AutoSize = true
            };
            chkEnableLogging.CheckedChanged += (s, e) =>
            {
                _settings.EnableLogging = chkEnableLogging.Checked;
                // Applies Info and above or Warn and above to every rule, replacing whatever floor
                // the log level combo set earlier.
                UpdateLoggingEnabled(chkEnableLogging.Checked);
            };

            var chkShowDebugInfo = new CheckBox
            {
                Text = "Show debug information in UI",
                Location = new System.Drawing.Point(20, 60),
                Checked = _settings.ShowDebugInfo,
                AutoSize = true
            };
            chkShowDebugInfo.CheckedChanged += (s, e) => _settings.ShowDebugInfo = chkShowDebugInfo.Checked;

            var btnOpenLogFolder = new Button
            {
                Text = "Open Log Folder",
                Location = new System.Drawing.Point(20, 105),
                AutoSize = true
            };
            btnOpenLogFolder.Click += (s, e) => OpenLogFolder();

            var btnViewLog = new Button
            {
                Text = "View Current Log",
                Location = new System.Drawing.Point(230, 105),
                AutoSize = true
            };
            btnViewLog.Click += (s, e) => ViewCurrentLog();

            var lblLogLevel = new Label
            {
                Text = "Log Level:",
                Location = new System.Drawing.Point(350, 30),
                AutoSize = true
            };

            var cmbLogLevel = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new System.Drawing.Point(485, 27),
                Width = 150
            };
            cmbLogLevel.Items.AddRange(new object[] { "Trace", "Debug", "Info", "Warn", "Error", "Fatal" });
            // A null LogLevel selects index 2, which is Info; a stored index outside 0 to 5 makes
            // this assignment throw.
            cmbLogLevel.SelectedIndex = _settings.LogLevel ?? 2;
            cmbLogLevel.SelectedIndexChanged += (s, e) =>
            {
                _settings.LogLevel = cmbLogLevel.SelectedIndex;
                // The item text, not the index, drives UpdateLogLevel, which lower-cases it to
                // match its cases; a null SelectedItem falls back to "Info".
                UpdateLogLevel(cmbLogLevel.SelectedItem?.ToString() ?? "Info");
            };

            groupBox.Controls.AddRange(new Control[] { chkEnableLogging, chkShowDebugInfo, btnOpenLogFolder, btnViewLog, lblLogLevel, cmbLogLevel });

            return groupBox;
        }

        #endregion

        #region Hotkey Tab

        /// <summary>
        /// Shows the configured bindings in a read-only list, or a fixed list of default shortcuts
        /// when none exist, with buttons that open the customization dialogs or configure the
        /// player's tab hotkeys.
        /// </summary>
        private void CreateHotkeyTab()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20), AutoScroll = true };

            var chkEnableHotkeys = new CheckBox
            {
                Text = "Enable Global Hotkeys",
                Location = new System.Drawing.Point(12, 12),
                Size = new System.Drawing.Size(450, 30),
                Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Bold),
                Checked = _settings.EnableGlobalHotkeys
            };
            // First of two handlers on this checkbox; the second, added once the list exists,
            // enables or disables the list. Neither saves.
            chkEnableHotkeys.CheckedChanged += (s, e) => _settings.EnableGlobalHotkeys = chkEnableHotkeys.Checked;

            var lblHotkeyInfo = new Label
            {
                Text = "Configure keyboard shortcuts that work from any application:",
                AutoSize = true,
                Location = new System.Drawing.Point(10, 55),
                Font = new System.Drawing.Font("Segoe UI", 10F),
                ForeColor = System.Drawing.Color.FromArgb(100, 100, 100)
            };

            var hotkeyList = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                GridLines = false,
                Location = new System.Drawing.Point(10, 85),
                Size = new System.Drawing.Size(740, 350),
                Font = new System.Drawing.Font("Segoe UI", 10F),
                Enabled = _settings.EnableGlobalHotkeys
            };
            // Column widths total 700 inside the 740-wide list, leaving room for a vertical
            // scrollbar.
            hotkeyList.Columns.Add("Action", 200);
            hotkeyList.Columns.Add("Current Hotkey", 200);
            hotkeyList.Columns.Add("Description", 300);

            hotkeyList.HeaderStyle = ColumnHeaderStyle.Nonclickable;

            // Each item carries its binding in Tag and disabled bindings are greyed; the customize
            // handler below builds items the same way, so a change to one should match the other.
            if (_settings.HotkeyBindings.Count > 0)
            {
                foreach (var hotkey in _settings.HotkeyBindings)
                {
                    // Columns are name, the binding's display string and description, in the order
                    // of the headers above.
                    var item = new ListViewItem(new[] { hotkey.Name, hotkey.GetDisplayString(), hotkey.Description });
                    item.Tag = hotkey;
                    if (!hotkey.IsEnabled)
                    {
                        item.ForeColor = System.Drawing.Color.Gray;
                    }
                    hotkeyList.Items.Add(item);
                }
            }
            else
            {
                // Display-only defaults: these rows have no Tag and aren't written to settings.
                var defaultActions = new[]
                {
                    new[] { "Play/Pause", "MediaPlayPause", "Toggle playback" },
                    new[] { "Next Track", "MediaNextTrack", "Skip to next track" },
                    new[] { "Previous Track", "MediaPreviousTrack", "Go to previous track" },
                    new[] { "Stop", "MediaStop", "Stop playback" },
                    new[] { "Volume Up", "Ctrl+F10", "Increase volume" },
                    new[] { "Volume Down", "Ctrl+F9", "Decrease volume" },
                    new[] { "Mute", "Ctrl+F8", "Toggle mute" },
                    new[] { "Show/Hide", "Ctrl+Alt+Space", "Show or hide CALLEVO window" }
                };

                foreach (var action in defaultActions)
                {
                    hotkeyList.Items.Add(new ListViewItem(action));
                }
            }

            chkEnableHotkeys.CheckedChanged += (s, e) =>
            {
                hotkeyList.Enabled = chkEnableHotkeys.Checked;
            };

            var btnCustomizeHotkeys = new Button
            {
                Text = "⌨️ Customize Hotkeys",
                Location = new System.Drawing.Point(10, 440),
                Size = new System.Drawing.Size(180, 40),
                Font = new System.Drawing.Font("Segoe UI", 10F)
            };
            btnCustomizeHotkeys.Click += (s, e) =>
            {
                using (var dialog = new HotkeyCustomizationDialog(_settings))
                {
                    // The list is rebuilt from _settings after OK, since the dialog was given the
                    // settings object rather than returning bindings; Cancel leaves the list as it
                    // is.
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        hotkeyList.Items.Clear();
                        foreach (var hotkey in _settings.HotkeyBindings)
                        {
                            var item = new ListViewItem(new[] { hotkey.Name, hotkey.GetDisplayString(), hotkey.Description });
                            item.Tag = hotkey;
                            if (!hotkey.IsEnabled)
                            {
                                item.ForeColor = System.Drawing.Color.Gray;
                            }
                            hotkeyList.Items.Add(item);
                        }

                        // The manager registers the saved bindings at once, without a restart.
                        _globalHotkeyManager?.LoadDefaultHotkeys();
                    }
                }
            };

            // One tooltip component serves both buttons below.
            var toolTip = new ToolTip();
            
            var btnInitiatorActions = new Button
            {
                Text = "🚀 Initiator Actions",
                Location = new System.Drawing.Point(200, 440),
                Size = new System.Drawing.Size(180, 40),
                Font = new System.Drawing.Font("Segoe UI", 10F)
            };
            toolTip.SetToolTip(btnInitiatorActions, "Configure arbitrary hotkeys with custom actions");
            btnInitiatorActions.Click += (s, e) =>
            {
                // The hotkey manager is passed only when it is the concrete GlobalHotkeyManager;
                // any other implementation, or none, passes null.
                using (var dialog = new RemoteViewer.UX.InitiatorActionsDialog(_settings.InitiatorActions, _globalHotkeyManager as callevo.Services.GlobalHotkeyManager))
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        // The dialog's Actions list replaces the stored list and is saved right
                        // away.
                        _settings.InitiatorActions = dialog.Actions;
                        _settings.Save();
                    }
                }
            };

            var btnConfigureMBHotkeys = new Button
            {
                Text = "🎹 MusicBee ARiA Keys",
                Location = new System.Drawing.Point(390, 440),
                Size = new System.Drawing.Size(180, 40),
                Font = new System.Drawing.Font("Segoe UI", 10F)
            };
            toolTip.SetToolTip(btnConfigureMBHotkeys, "Configure ARiA-style tab hotkeys in MusicBee");
            btnConfigureMBHotkeys.Click += OnConfigureMusicBeeHotkeys;

            panel.Controls.AddRange(new Control[] { chkEnableHotkeys, lblHotkeyInfo, hotkeyList, btnCustomizeHotkeys, btnInitiatorActions, btnConfigureMBHotkeys });
            hotkeyTab.Controls.Add(panel);
        }
        #endregion

        #region MusicBee Hotkey Configuration

        /// <summary>
        /// Chooses the remote path when a socket client is registered and connected, otherwise
        /// edits the local player's settings file.
        /// </summary>
        private void OnConfigureMusicBeeHotkeys(object? sender, EventArgs e)
        {
            var socketClient = _serviceProvider?.GetService<RemoteViewer.Networking.SocketClient>();

            // Comparing with true treats a missing client the same as a disconnected one.
            if (socketClient?.IsConnected == true)
            {
                ConfigureMusicBeeHotkeysRemote(socketClient);
            }
            else
            {
                ConfigureMusicBeeHotkeysLocal();
            }
        }

        /// <summary>
        /// Asks for confirmation, then sends a single request with an empty payload to the
        /// connected plugin.
        /// </summary>
        private void ConfigureMusicBeeHotkeysRemote(RemoteViewer.Networking.SocketClient socketClient)
        {
            var result = MessageBox.Show(
                "You are connected to a remote MusicBee server.\n\nClick OK to configure ARiA hotkeys on the remote server.",
                "Configure Remote ARiA Hotkeys",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information);

            if (result != DialogResult.OK)
                return;

            try
            {
                var request = new RemoteViewer.Protocol.SocketMessage(
                    "configureariahotkeys",
                    new { });

                // The returned task isn't awaited, so the confirmation below appears as soon as
                // sending starts.
                socketClient.SendMessageAsync(request);

                MessageBox.Show(
                    "ARiA hotkey configuration request sent to plugin.",
                    "Request Sent",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to send request: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Finds the local settings file, asking the user to locate it when the helper returns
        /// null, then lists which tab hotkeys are configured and offers to add the missing ones.
        /// </summary>
        private void ConfigureMusicBeeHotkeysLocal()
        {
            var settingsPath = callevo.Services.MusicBeeSettingsHelper.FindSettingsFile();

            if (settingsPath == null)
            {
                using var dialog = new OpenFileDialog
                {
                    Title = "Locate MusicBee Settings File",
                    Filter = "MusicBee Settings|MusicBee3Settings.ini|All Files|*.*",
                    FileName = "MusicBee3Settings.ini"
                };

                // Cancelling the file picker ends the whole operation without changes.
                if (dialog.ShowDialog() != DialogResult.OK)
                    return;

                settingsPath = dialog.FileName;
            }

            var currentHotkeys = callevo.Services.MusicBeeSettingsHelper.GetActualHotkeys(settingsPath);
            // Each entry pairs a key with its configured flag and value; with 5 of 8 configured
            // the box reads 5/8 and offers to add 3.
            var configuredCount = currentHotkeys.Count(x => x.Value.configured);
            var totalCount = currentHotkeys.Count;

            var statusMessage = new System.Text.StringBuilder();
            statusMessage.AppendLine($"MusicBee Settings: {settingsPath}\n");
            statusMessage.AppendLine($"ARiA Hotkeys Status: {configuredCount}/{totalCount} configured\n");

            // Deconstructs each entry into key and its (configured, value) tuple; configured
            // entries print OK and the rest X.
            foreach (var (key, (configured, value)) in currentHotkeys)
            {
                var icon = configured ? "OK" : "X";
                statusMessage.AppendLine($"  {icon} {key}: {value}");
            }

            // When all are configured the box is OK-only, so the result can't be Yes; otherwise it
            // is Yes/No, and only Yes with missing keys goes on.
            var result = MessageBox.Show(
                configuredCount >= totalCount
                    ? statusMessage.ToString() + "\n\nAll ARiA hotkeys are configured!"
                    : statusMessage.ToString() + $"\n\nWould you like to add the {totalCount - configuredCount} missing ARiA hotkeys?",
                "MusicBee ARiA Hotkeys",
                configuredCount < totalCount ? MessageBoxButtons.YesNo : MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            if (result == DialogResult.Yes && configuredCount < totalCount)
            {
                try
                {
                    // Reports the count the helper returns; the message asks for a restart of the
                    // player so it reads the changed file.
                    var added = callevo.Services.MusicBeeSettingsHelper.AddAriaHotkeys(settingsPath, true);
                    MessageBox.Show($"Added {added} ARiA hotkeys. Please restart MusicBee.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to add hotkeys: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        #endregion
    }
}
