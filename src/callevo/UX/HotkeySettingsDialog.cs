/*
 * Shows a grid of hotkey rows and writes the user's custom rows back into AppSettings. LoadHotkeys
 * builds _mappings from thirteen fixed built-in rows plus one row per entry in InitiatorActions,
 * then binds that list to the grid, so cell edits change the HotkeyMapping objects directly. Save
 * reads those objects back, keeps only the non-built-in rows, splices each row's MusicBeeHotkey
 * into its stored script, and replaces InitiatorActions before calling Save on the settings. Reset
 * simply reruns LoadHotkeys from the settings, which Save alone changes.
 */
using RemoteViewer;
using callevo.Services;
using callevo.Models;

namespace callevo.UX
{
    /// <summary>
    /// Dialog for viewing and managing global hotkey mappings.
    /// Allows customization of callevo hotkeys.
    /// </summary>
    public class HotkeySettingsDialog : Form
    {
        /// <summary>
        /// These controls are assigned in InitializeComponent, which the constructor runs before
        /// anything reads them.
        /// </summary>
        private DataGridView dgvHotkeys = null!;
        private Button btnSave = null!;
        private Button btnCancel = null!;
        private Button btnResetDefaults = null!;
        private CheckBox chkEnableGlobalHotkeys = null!;
        private Label lblDescription = null!;

        private readonly IGlobalHotkeyManager _hotkeyManager;
        private readonly AppSettings _settings;
        /// <summary>
        /// The list that the grid is bound to; LoadHotkeys clears and refills it, and BtnSave_Click
        /// reads it.
        /// </summary>
        private List<HotkeyMapping> _mappings;

        public HotkeySettingsDialog(IGlobalHotkeyManager hotkeyManager, AppSettings settings)
        {
            _hotkeyManager = hotkeyManager;
            _settings = settings;
            _mappings = new List<HotkeyMapping>();

            // InitializeComponent has to run first, because LoadHotkeys binds to dgvHotkeys and
            // would find it null otherwise.
            InitializeComponent();
            LoadHotkeys();
        }

        private void InitializeComponent()
        {
            this.Text = "Hotkey Settings";
            this.Size = new System.Drawing.Size(800, 600);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // Description
            lblDescription = new Label
            {
                Text = "Built-in Hotkey Mappings:",
                Location = new System.Drawing.Point(12, 12),
                Size = new System.Drawing.Size(760, 40),
                Font = new System.Drawing.Font("Segoe UI", 9F)
            };

            // Enable global hotkeys checkbox
            chkEnableGlobalHotkeys = new CheckBox
            {
                Text = "Enable Global Hotkeys",
                Location = new System.Drawing.Point(12, 75),
                Size = new System.Drawing.Size(400, 43),
                Checked = true
            };

            // DataGridView
            dgvHotkeys = new DataGridView
            {
                Location = new System.Drawing.Point(12, 140),
                Size = new System.Drawing.Size(800, 370),
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Font = new System.Drawing.Font("Segoe UI", 9F)
            };

            // Add columns
            dgvHotkeys.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "Enabled",
                HeaderText = "Enabled",
                Width = 60,
                DataPropertyName = "IsEnabled"
            });

            dgvHotkeys.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Action",
                HeaderText = "Action",
                Width = 120,
                DataPropertyName = "Action",
                ReadOnly = true
            });

            dgvHotkeys.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Description",
                HeaderText = "Description",
                Width = 200,
                DataPropertyName = "Description",
                ReadOnly = true
            });

            dgvHotkeys.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "CallevoHotkey",
                HeaderText = "callevo Hotkey",
                Width = 150,
                DataPropertyName = "CallevoHotkey",
                ReadOnly = false
            });

            dgvHotkeys.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "MusicBeeHotkey",
                HeaderText = "MusicBee Receives",
                Width = 150,
                DataPropertyName = "MusicBeeHotkey",
                ReadOnly = false
            });

            dgvHotkeys.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Type",
                HeaderText = "Type",
                Width = 80,
                DataPropertyName = "TypeDisplay",
                ReadOnly = true
            });

            // Reset Defaults button
            btnResetDefaults = new Button
            {
                Text = "Reset to Defaults",
                Location = new System.Drawing.Point(12, 520),
                Size = new System.Drawing.Size(120, 30)
            };
            btnResetDefaults.Click += BtnResetDefaults_Click;

            // Cancel button
            btnCancel = new Button
            {
                Text = "Cancel",
                Location = new System.Drawing.Point(616, 520),
                Size = new System.Drawing.Size(75, 30),
                DialogResult = DialogResult.Cancel
            };

            // Save button
            btnSave = new Button
            {
                Text = "Save",
                Location = new System.Drawing.Point(697, 520),
                Size = new System.Drawing.Size(75, 30),
                DialogResult = DialogResult.OK
            };
            btnSave.Click += BtnSave_Click;

            // Add controls
            this.Controls.Add(lblDescription);
            this.Controls.Add(chkEnableGlobalHotkeys);
            this.Controls.Add(dgvHotkeys);
            this.Controls.Add(btnResetDefaults);
            this.Controls.Add(btnCancel);
            this.Controls.Add(btnSave);

            // Add note label
            var noteLabel = new Label
            {
                Text = "Note: Tab navigation uses SendKeys notation: ^ = Ctrl, % = Alt, + = Shift",
                Location = new System.Drawing.Point(150, 525),
                Size = new System.Drawing.Size(450, 20),
                Font = new System.Drawing.Font("Segoe UI", 8F),
                ForeColor = System.Drawing.Color.Gray
            };
            this.Controls.Add(noteLabel);
        }

        private void LoadHotkeys()
        {
            // Clearing the list keeps a repeated load, such as one from Reset, from stacking a
            // second copy of every row.
            _mappings.Clear();

            // Built-in Tab hotkeys (fixed from MusicBee side)
            _mappings.Add(new HotkeyMapping { Action = "Tab 1", Description = "Navigate to Tab 1", CallevoHotkey = "Ctrl+Alt+A", MusicBeeHotkey = "^%q", IsEnabled = true, IsBuiltIn = true });
            // Each built-in row pairs a callevo chord with the SendKeys text in MusicBeeHotkey;
            // for example "^%w" reads as Ctrl+Alt+W under the notation on the note label.
            _mappings.Add(new HotkeyMapping { Action = "Tab 2", Description = "Navigate to Tab 2", CallevoHotkey = "Ctrl+Alt+S", MusicBeeHotkey = "^%w", IsEnabled = true, IsBuiltIn = true });
            _mappings.Add(new HotkeyMapping { Action = "Tab 3", Description = "Navigate to Tab 3", CallevoHotkey = "Ctrl+Alt+D", MusicBeeHotkey = "^%e", IsEnabled = true, IsBuiltIn = true });
            _mappings.Add(new HotkeyMapping { Action = "Tab 4", Description = "Navigate to Tab 4", CallevoHotkey = "Ctrl+Alt+F", MusicBeeHotkey = "^%r", IsEnabled = true, IsBuiltIn = true });
            _mappings.Add(new HotkeyMapping { Action = "Tab 5", Description = "Navigate to Tab 5", CallevoHotkey = "Ctrl+Alt+G", MusicBeeHotkey = "^%t", IsEnabled = true, IsBuiltIn = true });
            _mappings.Add(new HotkeyMapping { Action = "Tab 6", Description = "Navigate to Tab 6", CallevoHotkey = "Ctrl+Alt+H", MusicBeeHotkey = "^%y", IsEnabled = true, IsBuiltIn = true });
            _mappings.Add(new HotkeyMapping { Action = "Tab 7", Description = "Navigate to Tab 7", CallevoHotkey = "Ctrl+Alt+J", MusicBeeHotkey = "^%u", IsEnabled = true, IsBuiltIn = true });
            _mappings.Add(new HotkeyMapping { Action = "Tab 8", Description = "Navigate to Tab 8", CallevoHotkey = "Ctrl+Alt+K", MusicBeeHotkey = "^%i", IsEnabled = true, IsBuiltIn = true });
            _mappings.Add(new HotkeyMapping { Action = "Tab 9", Description = "Navigate to Tab 9", CallevoHotkey = "Ctrl+Alt+L", MusicBeeHotkey = "^%o", IsEnabled = true, IsBuiltIn = true });
            _mappings.Add(new HotkeyMapping { Action = "Tab 10", Description = "Navigate to Tab 10", CallevoHotkey = "Ctrl+Alt+;", MusicBeeHotkey = "^%p", IsEnabled = true, IsBuiltIn = true });

            // Global media commands
            _mappings.Add(new HotkeyMapping { Action = "Play/Pause", Description = "Toggle playback", CallevoHotkey = "Ctrl+Alt+Space", MusicBeeHotkey = "", IsEnabled = true, IsBuiltIn = true });
            // The media rows have an empty MusicBeeHotkey, so that column shows blank for them.
            _mappings.Add(new HotkeyMapping { Action = "Next Track", Description = "Skip to next track", CallevoHotkey = "Ctrl+Alt+Right", MusicBeeHotkey = "", IsEnabled = true, IsBuiltIn = true });
            _mappings.Add(new HotkeyMapping { Action = "Previous Track", Description = "Go to previous track", CallevoHotkey = "Ctrl+Alt+Left", MusicBeeHotkey = "", IsEnabled = true, IsBuiltIn = true });

            // Custom hotkeys from initiator actions
            if (_settings.InitiatorActions != null)
            {
                foreach (var action in _settings.InitiatorActions)
                {
                    // Missing descriptions, hotkeys and scripts become empty strings, so the grid
                    // cells and the script helpers never receive null.
                    _mappings.Add(new HotkeyMapping
                    {
                        Action = action.Name,
                        Description = action.Description ?? "",
                        CallevoHotkey = action.Hotkey ?? "",
                        MusicBeeHotkey = ExtractSendKeysFromScript(action.ActionScript ?? ""),
                        OriginalScript = action.ActionScript ?? "",
                        IsEnabled = action.IsEnabled,
                        IsBuiltIn = false
                    });
                }
            }

            // The same list instance is assigned again, and a List<T> raises no change events.
            // Setting DataSource to null first forces the grid to rebuild its rows from the
            // refilled list.
            dgvHotkeys.DataSource = null;
            dgvHotkeys.DataSource = _mappings;

            // Set type column values
            foreach (DataGridViewRow row in dgvHotkeys.Rows)
            {
                // Rows are linked to their HotkeyMapping through DataBoundItem, which is why this
                // loop has to run after the grid is bound.
                var mapping = row.DataBoundItem as HotkeyMapping;
                if (mapping != null)
                {
                    // HotkeyMapping has no TypeDisplay property, so this text is written into the
                    // cell after binding, and each reload writes it again.
                    row.Cells["Type"].Value = mapping.IsBuiltIn ? "Built-in" : "Custom";

                    // Make built-in hotkeys read-only
                    if (mapping.IsBuiltIn)
                    {
                        // Only the callevo column is locked. The MusicBee column stays editable on
                        // built-in rows, but Save never writes built-in rows, so those edits are
                        // lost.
                        row.Cells["CallevoHotkey"].ReadOnly = true;
                        row.Cells["CallevoHotkey"].Style.BackColor = System.Drawing.Color.LightGray;
                    }
                }
            }
        }

        private string ExtractSendKeysFromScript(string script)
        {
            if (string.IsNullOrEmpty(script))
                return "";

            // Extract sndKeys parameter from action script
            const string marker = "sndKeys(";
            // Only the first "sndKeys(" counts. Its argument runs up to the next ")", so a key
            // sequence that contains ")" is cut short there.
            int startIdx = script.IndexOf(marker);
            if (startIdx >= 0)
            {
                startIdx += marker.Length;
                int endIdx = script.IndexOf(")", startIdx);
                // An empty argument such as "sndKeys()" gives endIdx equal to startIdx and returns
                // "". For "sndKeys(^%q)", startIdx is 0+8=8 and endIdx is 11, so Substring(8, 3)
                // returns "^%q".
                if (endIdx > startIdx)
                {
                    return script.Substring(startIdx, endIdx - startIdx);
                }
            }

            return "";
        }

        private string ApplySendKeysToScript(string script, string keys)
        {
            const string marker = "sndKeys(";
            int startIdx = script.IndexOf(marker);
            if (startIdx >= 0)
            {
                startIdx += marker.Length;
                int endIdx = script.IndexOf(")", startIdx);
                // This check uses >= so that an empty "sndKeys()" still receives new keys. With
                // keys "^a", the result is "sndKeys(" + "^a" + ")". Only the first argument is
                // replaced; text before and after it is kept.
                if (endIdx >= startIdx)
                    return script.Substring(0, startIdx) + keys + script.Substring(endIdx);
            }
            // A row with no script but with keys gets a minimal script. A non-empty script with no
            // marker is returned unchanged, so its keys are not stored.
            if (string.IsNullOrEmpty(script) && !string.IsNullOrEmpty(keys))
                return $"sndKeys({keys})";
            return script;
        }

        private void BtnResetDefaults_Click(object? sender, EventArgs e)
        {
            var result = MessageBox.Show(
                "Reset all hotkeys to default settings?",
                "Confirm Reset",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                // The settings have not changed since they were last loaded or saved, so this
                // throws away unsaved grid edits and restores the saved custom actions along with
                // the fixed rows.
                LoadHotkeys();
            }
        }

        private void BtnSave_Click(object? sender, EventArgs e)
        {
            // Build initiator actions list
            var initiatorActions = new List<InitiatorAction>();

            // _mappings holds the edited values because the grid is bound to these same objects.
            foreach (var mapping in _mappings)
            {
                // Built-in rows come from LoadHotkeys every time and are never written to
                // settings.
                if (!mapping.IsBuiltIn)
                {
                    // Custom hotkeys from initiator actions
                    initiatorActions.Add(new InitiatorAction
                    {
                        Name = mapping.Action,
                        Description = mapping.Description,
                        Hotkey = mapping.CallevoHotkey,
                        ActionScript = ApplySendKeysToScript(mapping.OriginalScript, mapping.MusicBeeHotkey),
                        IsEnabled = mapping.IsEnabled,
                        IsGlobal = true
                    });
                }
            }

            // Replaces the whole list with only the custom rows; only the sndKeys(...) argument of
            // each ActionScript is updated, and other script text is kept.
            _settings.InitiatorActions = initiatorActions;
            // The Save button's DialogResult is OK, so the dialog closes after this handler
            // finishes.
            _settings.Save();

            MessageBox.Show(
                "Hotkey settings saved successfully.\n\nNote: Tab navigation mappings are stored in the plugin configuration.",
                "Settings Saved",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Represents a hotkey mapping for display in the grid.
        /// </summary>
        public class HotkeyMapping
        {
            public string Action { get; set; } = "";
            public string Description { get; set; } = "";
            public string CallevoHotkey { get; set; } = "";
            public string MusicBeeHotkey { get; set; } = "";
            /// <summary>
            /// Holds the full action script so that Save can put edited keys back into it rather
            /// than build a new one.
            /// </summary>
            internal string OriginalScript { get; set; } = "";
            public bool IsEnabled { get; set; } = true;
            /// <summary>
            /// The default is true, so custom rows must set false explicitly, as LoadHotkeys does.
            /// </summary>
            public bool IsBuiltIn { get; set; } = true;
        }
    }
}
