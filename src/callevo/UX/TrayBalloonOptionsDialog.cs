/*
 * A small fixed dialog that offers three choices about tray-notification reminders and reports the
 * choice through DialogResult: Yes to open settings, No after saving the don't-show flag, and
 * Cancel for Close.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RemoteViewer;
using callevo.Services;
using callevo.UX;

namespace callevo.UX
{
    public class TrayBalloonOptionsDialog : Form
    {
        private readonly AppSettings _settings;
        private System.Windows.Forms.Button btnGoToSettings = null!;
        private System.Windows.Forms.Button btnDontShowAgain = null!;
        private System.Windows.Forms.Button btnClose = null!;
        private System.Windows.Forms.Label lblTitle = null!;
        private System.Windows.Forms.Label lblMessage = null!;

        public TrayBalloonOptionsDialog(AppSettings settings)
        {
            _settings = settings;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            
            this.Text = "CALLEVO Tray Notifications";
            this.Size = new Size(400, 200);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Icon = LoadIcon();
            this.BackColor = Color.White;

            lblTitle = new Label
            {
                Text = "🔥🪼 CALLEVO Tray Notifications",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Location = new Point(20, 20),
                Size = new Size(360, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };

            lblMessage = new Label
            {
                Text = "You can control tray notifications in Settings, or disable these reminders completely.",
                Font = new Font("Segoe UI", 9F),
                Location = new Point(20, 55),
                Size = new Size(360, 40),
                TextAlign = ContentAlignment.TopLeft
            };

            btnGoToSettings = new Button
            {
                Text = "🔧 Open Settings",
                Location = new Point(20, 110),
                Size = new Size(120, 35),
                Font = new Font("Segoe UI", 9F),
                UseVisualStyleBackColor = true
            };
            btnGoToSettings.Click += BtnGoToSettings_Click;

            btnDontShowAgain = new Button
            {
                Text = "🔕 Don't Show Again",
                Location = new Point(150, 110),
                Size = new Size(130, 35),
                Font = new Font("Segoe UI", 9F),
                UseVisualStyleBackColor = true
            };
            btnDontShowAgain.Click += BtnDontShowAgain_Click;

            btnClose = new Button
            {
                Text = "❌ Close",
                Location = new Point(290, 110),
                Size = new Size(80, 35),
                Font = new Font("Segoe UI", 9F),
                UseVisualStyleBackColor = true,
                DialogResult = DialogResult.Cancel
            };
            btnClose.Click += (s, e) => Close();

            // Add controls
            Controls.AddRange(new Control[] { lblTitle, lblMessage, btnGoToSettings, btnDontShowAgain, btnClose });
            
            ResumeLayout(false);
        }

        private Icon? LoadIcon()
        {
            return ResourceHelper.GetAppIcon();
        }


        private void BtnGoToSettings_Click(object? sender, EventArgs e)
        {
            // The caller of ShowDialog reads Yes as the request to open settings.
            this.DialogResult = DialogResult.Yes; // Signal to open settings
            Close();
        }

        private void BtnDontShowAgain_Click(object? sender, EventArgs e)
        {
            // The flag is saved immediately, so the choice persists whatever the caller does with
            // the result.
            _settings.DontShowTrayBalloonAgain = true;
            _settings.Save();
            this.DialogResult = DialogResult.No;
            Close();
        }
    }
}
