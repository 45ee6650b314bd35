/*
 * Lets the user rebind hotkeys in a checkable list: a row's tick enables its binding, and
 * selecting a row loads its modifiers and key into the editors below. Edits go straight into the
 * selected HotkeyConfiguration through the row's Tag, and each row holds a copy in _bindings, so
 * the settings change only when Save hands that list over. _updating is set while code writes to
 * the list or the editors, so the ItemChecked and CheckedChanged events this raises are not taken
 * as user edits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RemoteViewer;
using callevo.Services;

namespace callevo.UX
{
    /// <summary>
    /// Edits AppSettings.HotkeyBindings on copies. Save refuses two enabled bindings with the same
    /// key combination, otherwise stores the list, saves settings and returns OK; Cancel changes
    /// nothing.
    /// </summary>
    public class HotkeyCustomizationDialog : Form
    {
        private readonly AppSettings _settings;
        private readonly List<HotkeyConfiguration> _bindings;
        /// <summary>
        /// True while code fills the list or the editors; handlers that write to a binding return
        /// early while it is set.
        /// </summary>
        private bool _updating;

        private ListView lstBindings = null!;
        private CheckBox chkCtrl = null!;
        private CheckBox chkAlt = null!;
        private CheckBox chkShift = null!;
        private CheckBox chkWin = null!;
        private TextBox txtKey = null!;
        private Label lblStatus = null!;
        private Button btnReset = null!;
        private Button btnSave = null!;
        private Button btnCancel = null!;

        public HotkeyCustomizationDialog(AppSettings settings)
        {
            _settings = settings;
            // Saved bindings are copied so that Cancel leaves the settings' own objects untouched;
            // with none saved, the defaults are used.
            _bindings = settings.HotkeyBindings.Count > 0
                ? settings.HotkeyBindings.Select(Copy).ToList()
                : GetDefaultBindings();
            InitializeComponent();
            LoadBindings();
        }

        private void InitializeComponent()
        {
            SuspendLayout();

            this.Text = "Customize Hotkeys";
            this.Size = new Size(620, 480);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Icon = ResourceHelper.GetAppIcon();
            this.BackColor = Color.White;

            var lblInfo = new Label
            {
                Text = "⌨️ Select a hotkey, tick its modifiers and press the new key in the box. Untick a row to disable it.",
                Font = new Font("Segoe UI", 9F),
                Location = new Point(12, 12),
                Size = new Size(580, 35)
            };

            lstBindings = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                CheckBoxes = true,
                Location = new Point(12, 50),
                Size = new Size(580, 250),
                Font = new Font("Segoe UI", 9F)
            };
            lstBindings.Columns.Add("Name", 150);
            lstBindings.Columns.Add("Hotkey", 160);
            lstBindings.Columns.Add("Description", 250);
            lstBindings.SelectedIndexChanged += (s, e) => ShowSelected();
            lstBindings.ItemChecked += LstBindings_ItemChecked;

            chkCtrl = new CheckBox { Text = "Ctrl", Location = new Point(12, 315), Size = new Size(60, 25) };
            chkAlt = new CheckBox { Text = "Alt", Location = new Point(75, 315), Size = new Size(55, 25) };
            chkShift = new CheckBox { Text = "Shift", Location = new Point(135, 315), Size = new Size(65, 25) };
            chkWin = new CheckBox { Text = "Win", Location = new Point(205, 315), Size = new Size(55, 25) };
            foreach (var chk in new[] { chkCtrl, chkAlt, chkShift, chkWin })
            {
                chk.Font = new Font("Segoe UI", 9F);
                chk.CheckedChanged += (s, e) => UpdateSelected();
            }

            txtKey = new TextBox
            {
                Location = new Point(270, 315),
                Size = new Size(150, 25),
                Font = new Font("Segoe UI", 9F),
                ReadOnly = true
            };
            var lblKey = new Label { Text = "← press the key here", Location = new Point(425, 318), AutoSize = true, Font = new Font("Segoe UI", 9F), ForeColor = Color.Gray };
            txtKey.KeyDown += TxtKey_KeyDown;

            lblStatus = new Label
            {
                Location = new Point(12, 350),
                Size = new Size(580, 25),
                Font = new Font("Segoe UI", 9F),
                ForeColor = Color.Firebrick
            };

            btnReset = new Button
            {
                Text = "Reset to Defaults",
                Location = new Point(12, 390),
                Size = new Size(130, 35),
                Font = new Font("Segoe UI", 9F),
                UseVisualStyleBackColor = true
            };
            btnReset.Click += (s, e) =>
            {
                _bindings.Clear();
                _bindings.AddRange(GetDefaultBindings());
                LoadBindings();
            };

            btnSave = new Button
            {
                Text = "💾 Save",
                Location = new Point(412, 390),
                Size = new Size(85, 35),
                Font = new Font("Segoe UI", 9F),
                UseVisualStyleBackColor = true
            };
            btnSave.Click += BtnSave_Click;

            btnCancel = new Button
            {
                Text = "Cancel",
                Location = new Point(507, 390),
                Size = new Size(85, 35),
                Font = new Font("Segoe UI", 9F),
                UseVisualStyleBackColor = true,
                DialogResult = DialogResult.Cancel
            };

            this.CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lblInfo, lstBindings, chkCtrl, chkAlt, chkShift, chkWin, txtKey, lblKey, lblStatus, btnReset, btnSave, btnCancel });

            ResumeLayout(false);
        }

        /// <summary>
        /// The combinations the Settings tab lists while no bindings are saved.
        /// </summary>
        private static List<HotkeyConfiguration> GetDefaultBindings() => new()
        {
            new HotkeyConfiguration { Name = "Play/Pause", Description = "Toggle playback", Key = Keys.MediaPlayPause, Action = HotkeyAction.PlayPause },
            new HotkeyConfiguration { Name = "Next Track", Description = "Skip to next track", Key = Keys.MediaNextTrack, Action = HotkeyAction.Next },
            new HotkeyConfiguration { Name = "Previous Track", Description = "Go to previous track", Key = Keys.MediaPreviousTrack, Action = HotkeyAction.Previous },
            new HotkeyConfiguration { Name = "Stop", Description = "Stop playback", Key = Keys.MediaStop, Action = HotkeyAction.Stop },
            new HotkeyConfiguration { Name = "Volume Up", Description = "Increase volume", Key = Keys.F10, Control = true, Action = HotkeyAction.VolumeUp },
            new HotkeyConfiguration { Name = "Volume Down", Description = "Decrease volume", Key = Keys.F9, Control = true, Action = HotkeyAction.VolumeDown },
            new HotkeyConfiguration { Name = "Mute", Description = "Toggle mute", Key = Keys.F8, Control = true, Action = HotkeyAction.Mute },
            new HotkeyConfiguration { Name = "Show/Hide", Description = "Show or hide CALLEVO window", Key = Keys.Space, Control = true, Alt = true, Action = HotkeyAction.ShowHide }
        };

        /// <summary>
        /// Field-by-field copy; a property not listed here reverts to its default in the copy, and
        /// that default is what Save stores.
        /// </summary>
        private static HotkeyConfiguration Copy(HotkeyConfiguration h) => new()
        {
            Name = h.Name,
            Description = h.Description,
            Key = h.Key,
            Control = h.Control,
            Alt = h.Alt,
            Shift = h.Shift,
            Win = h.Win,
            Action = h.Action,
            IsEnabled = h.IsEnabled
        };

        private void LoadBindings()
        {
            // Adding items with Checked set can raise ItemChecked, and the flag keeps that from
            // being treated as a user toggle.
            _updating = true;
            lstBindings.Items.Clear();
            foreach (var binding in _bindings)
            {
                var item = new ListViewItem(new[] { binding.Name, binding.GetDisplayString(), binding.Description })
                {
                    Tag = binding,
                    Checked = binding.IsEnabled
                };
                lstBindings.Items.Add(item);
            }
            _updating = false;
            lblStatus.Text = "";
            // No row is selected after a reload, so this clears and disables the editors.
            ShowSelected();
        }

        /// <summary>
        /// Null when nothing is selected or the row's Tag is not a binding.
        /// </summary>
        private HotkeyConfiguration? Selected => lstBindings.SelectedItems.Count > 0 ? lstBindings.SelectedItems[0].Tag as HotkeyConfiguration : null;

        private void ShowSelected()
        {
            var binding = Selected;
            // Setting the check boxes fires CheckedChanged, which calls UpdateSelected; the flag
            // makes that call do nothing, so showing a binding does not write it back.
            _updating = true;
            chkCtrl.Checked = binding?.Control ?? false;
            chkAlt.Checked = binding?.Alt ?? false;
            chkShift.Checked = binding?.Shift ?? false;
            chkWin.Checked = binding?.Win ?? false;
            txtKey.Text = binding?.Key.ToString() ?? "";
            foreach (Control c in new Control[] { chkCtrl, chkAlt, chkShift, chkWin, txtKey })
            {
                c.Enabled = binding != null;
            }
            _updating = false;
        }

        private void UpdateSelected()
        {
            var binding = Selected;
            // All four modifiers are written from the boxes together, then the row's Hotkey column
            // is redrawn from the binding.
            if (_updating || binding == null) return;

            binding.Control = chkCtrl.Checked;
            binding.Alt = chkAlt.Checked;
            binding.Shift = chkShift.Checked;
            binding.Win = chkWin.Checked;
            lstBindings.SelectedItems[0].SubItems[1].Text = binding.GetDisplayString();
        }

        /// <summary>
        /// A non-modifier key becomes the binding's key; modifiers held with it tick their boxes.
        /// </summary>
        private void TxtKey_KeyDown(object? sender, KeyEventArgs e)
        {
            // The key never reaches the read-only box as input; its text is set only by this
            // handler.
            e.SuppressKeyPress = true;
            e.Handled = true;
            var binding = Selected;
            // A lone modifier press is ignored, so the user can hold Ctrl or Alt before the real
            // key; Keys.Menu is the Alt key.
            if (binding == null || e.KeyCode is Keys.ControlKey or Keys.ShiftKey or Keys.Menu or Keys.LWin or Keys.RWin)
                return;

            binding.Key = e.KeyCode;
            txtKey.Text = e.KeyCode.ToString();
            // Boxes are overwritten only when a modifier is held, so a bare key keeps the ticked
            // ones: with Ctrl ticked, pressing F9 gives Ctrl+F9. Win is not among the event's
            // modifiers, so its box stays as it was.
            if (e.Modifiers != Keys.None)
            {
                _updating = true;
                chkCtrl.Checked = e.Control;
                chkAlt.Checked = e.Alt;
                chkShift.Checked = e.Shift;
                _updating = false;
            }
            // Runs after _updating is cleared, so the modifier boxes are written to the binding
            // and the Hotkey column shows the new key.
            UpdateSelected();
        }

        private void LstBindings_ItemChecked(object? sender, ItemCheckedEventArgs e)
        {
            // Ignored while the list is being filled, so loading does not rewrite IsEnabled.
            if (!_updating && e.Item.Tag is HotkeyConfiguration binding)
            {
                binding.IsEnabled = e.Item.Checked;
            }
        }

        private void BtnSave_Click(object? sender, EventArgs e)
        {
            // Disabled bindings and those without a key are skipped. Two bindings clash when both
            // the GetModifiers value and the key match, as with two enabled Ctrl+F9 rows; only the
            // first clashing group is reported.
            var clash = _bindings
                .Where(b => b.IsEnabled && b.Key != Keys.None)
                .GroupBy(b => (b.GetModifiers(), b.Key))
                .FirstOrDefault(g => g.Count() > 1);
            if (clash != null)
            {
                lblStatus.Text = $"{clash.First().GetDisplayString()} is used by {string.Join(" and ", clash.Select(b => b.Name))}";
                return;
            }

            // The edited working list itself becomes the settings' list and is saved before the
            // dialog returns OK.
            _settings.HotkeyBindings = _bindings;
            _settings.Save();
            // DialogResult is set here rather than on the button, so a clash keeps the dialog
            // open.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
