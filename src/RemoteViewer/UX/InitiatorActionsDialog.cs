/*
 * Edits a list of initiator actions in a grid bound to copies of the caller's items, so that grid
 * edits never change the given objects. Add appends an enabled global row and moves the cursor to
 * its Hotkey cell. Remove drops the current row. OK commits any pending cell edit, then runs
 * Validate. Only when Validate passes does OK replace Actions and close; otherwise the error
 * appears in the status label and the dialog stays open. Validate uses ParseHotkey to turn each
 * hotkey's text into a modifier set and a key before comparing combinations.
 */
using System.ComponentModel;
using callevo.Models;
using callevo.Services;
using HotkeyModifiers = callevo.Services.ModifierKeys;

namespace RemoteViewer.UX;

/// <summary>
/// Edits initiator actions (a hotkey that sends an action script such as "sndKeys(CTRL ALT A)"
/// to the player) on copies of the given list. OK checks the rows and fills Actions; the caller
/// stores and saves them. Cancel leaves the given list untouched.
/// </summary>
public class InitiatorActionsDialog : Form
{
    private readonly GlobalHotkeyManager? _hotkeyManager;
    private readonly BindingList<InitiatorAction> _actions;

    private DataGridView dgvActions;
    private Button btnAdd;
    private Button btnRemove;
    private Button btnOk;
    private Button btnCancel;
    private Label lblStatus;

    /// <summary>
    /// The edited actions; valid once the dialog has returned OK.
    /// </summary>
    public List<InitiatorAction> Actions { get; private set; }

    public InitiatorActionsDialog(List<InitiatorAction> actions, GlobalHotkeyManager? hotkeyManager)
    {
        _hotkeyManager = hotkeyManager;
        _actions = new BindingList<InitiatorAction>((actions ?? new List<InitiatorAction>()).Select(a => new InitiatorAction
        {
            Name = a.Name,
            Description = a.Description,
            Hotkey = a.Hotkey,
            ActionScript = a.ActionScript,
            IsEnabled = a.IsEnabled,
            IsGlobal = a.IsGlobal
        }).ToList());
        // Gives Actions a non-null value before the dialog returns.
        Actions = _actions.ToList();

        InitializeComponent();
    }

    private void InitializeComponent()
    {
        this.Text = "Initiator Actions";
        this.Size = new Size(860, 520);
        this.StartPosition = FormStartPosition.CenterParent;
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;

        var lblInfo = new Label
        {
            Text = "🚀 Each enabled global action registers its hotkey (e.g. \"CTRL ALT A\") and sends its script (e.g. \"sndKeys(CTRL ALT A)\") to the player.",
            Location = new Point(12, 12),
            Size = new Size(820, 35),
            Font = new Font("Segoe UI", 9)
        };

        dgvActions = new DataGridView
        {
            Location = new Point(12, 50),
            Size = new Size(820, 330),
            AutoGenerateColumns = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            Font = new Font("Segoe UI", 9)
        };
        dgvActions.Columns.Add(new DataGridViewCheckBoxColumn { Name = "IsEnabled", HeaderText = "Enabled", DataPropertyName = "IsEnabled", FillWeight = 12 });
        dgvActions.Columns.Add(new DataGridViewCheckBoxColumn { Name = "IsGlobal", HeaderText = "Global", DataPropertyName = "IsGlobal", FillWeight = 12 });
        dgvActions.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Name", DataPropertyName = "Name", FillWeight = 20 });
        dgvActions.Columns.Add(new DataGridViewTextBoxColumn { Name = "Hotkey", HeaderText = "Hotkey", DataPropertyName = "Hotkey", FillWeight = 25 });
        dgvActions.Columns.Add(new DataGridViewTextBoxColumn { Name = "ActionScript", HeaderText = "Action Script", DataPropertyName = "ActionScript", FillWeight = 30 });
        dgvActions.Columns.Add(new DataGridViewTextBoxColumn { Name = "Description", HeaderText = "Description", DataPropertyName = "Description", FillWeight = 35 });
        dgvActions.DataSource = _actions;

        btnAdd = new Button { Text = "Add", Location = new Point(12, 395), Size = new Size(90, 32), FlatStyle = FlatStyle.System };
        btnRemove = new Button { Text = "Remove", Location = new Point(110, 395), Size = new Size(90, 32), FlatStyle = FlatStyle.System };

        lblStatus = new Label
        {
            Location = new Point(12, 440),
            Size = new Size(620, 25),
            Font = new Font("Segoe UI", 9),
            ForeColor = Color.Firebrick
        };

        btnOk = new Button { Text = "OK", Location = new Point(650, 435), Size = new Size(85, 32), FlatStyle = FlatStyle.System };
        btnCancel = new Button { Text = "Cancel", Location = new Point(745, 435), Size = new Size(85, 32), FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel };
        this.CancelButton = btnCancel;

        this.Controls.AddRange(new Control[] { lblInfo, dgvActions, btnAdd, btnRemove, lblStatus, btnOk, btnCancel });

        btnAdd.Click += (s, e) =>
        {
            _actions.Add(new InitiatorAction { Name = $"Action {_actions.Count + 1}", IsEnabled = true, IsGlobal = true });
            dgvActions.CurrentCell = dgvActions.Rows[_actions.Count - 1].Cells["Hotkey"];
        };

        btnRemove.Click += (s, e) =>
        {
            if (dgvActions.CurrentRow?.DataBoundItem is InitiatorAction action)
            {
                _actions.Remove(action);
            }
        };

        btnOk.Click += (s, e) =>
        {
            dgvActions.EndEdit();
            var error = Validate(_actions);
            if (error != null)
            {
                lblStatus.Text = error;
                return;
            }
            Actions = _actions.ToList();
            DialogResult = DialogResult.OK;
            Close();
        };
    }

    /// <summary>
    /// Every action needs a name; an enabled global action needs a hotkey with a key, not taken by
    /// another such action or by one of the manager's built-in hotkeys.
    /// </summary>
    private string? Validate(IEnumerable<InitiatorAction> actions)
    {
        // Maps each (modifiers, key) combination to the name of its owner, which the duplicate
        // error shows.
        var taken = new Dictionary<(HotkeyModifiers, Keys), string>();
        if (_hotkeyManager != null)
        {
            foreach (var binding in _hotkeyManager.GetRegisteredHotkeys().Values.Where(b => b.Action != HotkeyAction.Custom))
            {
                taken[(binding.Modifiers, binding.Key)] = binding.Name;
            }
        }

        foreach (var action in actions)
        {
            if (string.IsNullOrWhiteSpace(action.Name))
                return "Every action needs a name.";
            // Disabled or non-global actions skip the hotkey checks, so they may share a hotkey or
            // have none.
            if (!action.IsEnabled || !action.IsGlobal)
                continue;

            var combination = ParseHotkey(action.Hotkey);
            // For example, "CTRL ALT" yields Control|Alt with Keys.None and is rejected.
            if (combination.Key == Keys.None)
                return $"{action.Name}: \"{action.Hotkey}\" is not a hotkey (e.g. CTRL ALT A).";
            if (taken.TryGetValue(combination, out var owner))
                return $"{action.Name}: {action.Hotkey} is already used by {owner}.";
            // A combination is recorded only after it passes, so of two duplicates the later one
            // is reported and the earlier one is named as owner.
            taken[combination] = action.Name;
        }
        return null;
    }

    /// <summary>
    /// Reads "CTRL ALT A" or "Ctrl+Alt+A" the way GlobalHotkeyManager registers it: the last part
    /// that names a key wins, unknown parts are ignored.
    /// </summary>
    private static (HotkeyModifiers Modifiers, Keys Key) ParseHotkey(string? hotkey)
    {
        var modifiers = HotkeyModifiers.None;
        var key = Keys.None;
        // "Ctrl+Alt+A" becomes "CTRL ALT A" and splits into CTRL, ALT and A, giving Control|Alt
        // and Keys.A.
        foreach (var part in (hotkey ?? "").ToUpperInvariant().Replace("+", " ").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            switch (part)
            {
                case "CTRL":
                case "CONTROL":
                    modifiers |= HotkeyModifiers.Control;
                    break;
                case "ALT":
                    modifiers |= HotkeyModifiers.Alt;
                    break;
                case "SHIFT":
                    modifiers |= HotkeyModifiers.Shift;
                    break;
                case "WIN":
                case "WINDOWS":
                    modifiers |= HotkeyModifiers.Win;
                    break;
                default:
                    // Digits are mapped by hand because Enum.TryParse would read "5" as the
                    // numeric value 5 rather than the D5 key; "CTRL 5" gives Keys.D0 + 5, which is
                    // D5.
                    if (part.Length == 1 && part[0] >= '0' && part[0] <= '9')
                        key = Keys.D0 + (part[0] - '0');
                    else if (Enum.TryParse<Keys>(part, true, out var parsed))
                        key = parsed;
                    break;
            }
        }
        return (modifiers, key);
    }
}
