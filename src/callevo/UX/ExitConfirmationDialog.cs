/*
 * Asks whether closing should minimize to the tray or exit, and the caller reads SelectedAction
 * and RememberChoice after ShowDialog. OK, whether clicked or pressed through Enter as the
 * AcceptButton, runs BtnOk_Click before the dialog closes, so both properties are set by the time
 * the caller sees OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RemoteViewer.Models;
using callevo.Services;

namespace callevo.UX
{
    /// <summary>
    /// Asked when the main window is closed: minimize to the tray or exit. OK means act on
    /// SelectedAction (and store it when RememberChoice is set); Cancel keeps the window open.
    /// </summary>
    public class ExitConfirmationDialog : Form
    {
        private RadioButton rbMinimize = null!;
        private RadioButton rbExit = null!;
        private CheckBox chkRemember = null!;
        private Button btnOk = null!;
        private Button btnCancel = null!;

        public CloseAction SelectedAction { get; private set; } = CloseAction.MinimizeToTray;

        public bool RememberChoice { get; private set; }

        public ExitConfirmationDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            SuspendLayout();

            this.Text = "Close CALLEVO";
            this.Size = new Size(400, 260);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Icon = ResourceHelper.GetAppIcon();
            this.BackColor = Color.White;

            var lblTitle = new Label
            {
                Text = "🔥🪼 What would you like to do?",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Location = new Point(20, 15),
                Size = new Size(360, 25)
            };

            rbMinimize = new RadioButton
            {
                Text = "Minimize to system tray (keep running)",
                Font = new Font("Segoe UI", 9F),
                Location = new Point(30, 50),
                Size = new Size(340, 25),
                Checked = true
            };

            rbExit = new RadioButton
            {
                Text = "Exit the application",
                Font = new Font("Segoe UI", 9F),
                Location = new Point(30, 80),
                Size = new Size(340, 25)
            };

            chkRemember = new CheckBox
            {
                Text = "Remember my choice (change it in Settings)",
                Font = new Font("Segoe UI", 9F),
                Location = new Point(30, 120),
                Size = new Size(340, 25)
            };

            btnOk = new Button
            {
                Text = "OK",
                Location = new Point(190, 165),
                Size = new Size(85, 35),
                Font = new Font("Segoe UI", 9F),
                UseVisualStyleBackColor = true,
                DialogResult = DialogResult.OK
            };
            btnOk.Click += BtnOk_Click;

            btnCancel = new Button
            {
                Text = "Cancel",
                Location = new Point(285, 165),
                Size = new Size(85, 35),
                Font = new Font("Segoe UI", 9F),
                UseVisualStyleBackColor = true,
                DialogResult = DialogResult.Cancel
            };

            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lblTitle, rbMinimize, rbExit, chkRemember, btnOk, btnCancel });

            ResumeLayout(false);
        }

        /// <summary>
        /// The properties are only set here, so a cancelled dialog leaves the defaults.
        /// </summary>
        private void BtnOk_Click(object? sender, EventArgs e)
        {
            SelectedAction = rbExit.Checked ? CloseAction.Exit : CloseAction.MinimizeToTray;
            RememberChoice = chkRemember.Checked;
        }
    }
}
