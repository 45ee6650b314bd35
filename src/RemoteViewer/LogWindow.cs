namespace RemoteViewer;

/// <summary>
/// Modeless window for displaying application logs and debugging information.
/// </summary>
public class LogWindow : Form
{
    private TextBox txtLog;
    private Button btnClear;
    private Button btnCopy;
    private Panel buttonPanel;
    private readonly AppSettings _settings;

    /// <summary>
    /// Initializes a new instance of the LogWindow class.
    /// </summary>
    public LogWindow()
    {
        // Settings are loaded before InitializeComponent because LoadWindowSettings reads them.
        _settings = AppSettings.Load();
        InitializeComponent();
        SetupEventHandlers();
    }

    /// <summary>
    /// Configures and initializes all UI controls, layout, and window properties.
    /// </summary>
    private void InitializeComponent()
    {
        // Window properties
        Text = "MusicBee Remote - Log";
        LoadWindowSettings();
        MinimumSize = new Size(600, 300);
        ShowInTaskbar = true;
        FormBorderStyle = FormBorderStyle.Sizable;
        ControlBox = true;
        MinimizeBox = true;
        MaximizeBox = true;
        Visible = false; // Start hidden

        // Button panel
        buttonPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 60,
            Padding = new Padding(10, 5, 10, 10)
        };

        // Buttons
        btnClear = new Button
        {
            Text = "Clear Log",
            Size = new Size(100, 35),
            Location = new Point(10, 10),
            Font = new Font("Segoe UI", 9)
        };

        btnCopy = new Button
        {
            Text = "Copy All",
            Size = new Size(100, 35),
            Location = new Point(120, 10),
            Font = new Font("Segoe UI", 9)
        };

        buttonPanel.Controls.Add(btnClear);
        buttonPanel.Controls.Add(btnCopy);

        // Log display
        txtLog = new TextBox
        {
            Dock = DockStyle.Fill,
            Font = new Font("Consolas", 9),
            Multiline = true,
            ScrollBars = ScrollBars.Both,
            ReadOnly = true,
            BackColor = Color.White,
            ForeColor = Color.Black,
            WordWrap = false,
            Padding = new Padding(5)
        };

        Controls.Add(txtLog);
        Controls.Add(buttonPanel);
    }

    /// <summary>
    /// Sets up event handlers for button clicks, keyboard shortcuts, and window events.
    /// </summary>
    private void SetupEventHandlers()
    {
        btnClear.Click += (s, e) => ClearLog();

        btnCopy.Click += (s, e) =>
        {
            if (!string.IsNullOrEmpty(txtLog.Text))
            {
                // Clipboard.SetText throws on an empty string, hence the check above.
                Clipboard.SetText(txtLog.Text);
                MessageBox.Show("Log copied to clipboard!", "Success", 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };

        // Ctrl+A to select all in log
        txtLog.KeyDown += (s, e) =>
        {
            if (e.Control && e.KeyCode == Keys.A)
            {
                txtLog.SelectAll();
                // This stops the key press from reaching the text box as input.
                e.SuppressKeyPress = true;
            }
        };

        // Save window position when closing
        FormClosing += (s, e) =>
        {
            e.Cancel = false;
            SaveWindowSettings();
            Hide();
        };

        // Save window position when moving/resizing
        ResizeEnd += (s, e) => SaveWindowSettings();
        LocationChanged += (s, e) => 
        {
            // This fires on every move while dragging, so settings are written repeatedly.
            // Minimized or maximized positions are not saved, which keeps the restored bounds.
            if (WindowState == FormWindowState.Normal)
                SaveWindowSettings();
        };
    }

    /// <summary>
    /// Adds a timestamped log message to the log window. Thread-safe and can be called from any thread.
    /// </summary>
    /// <param name="message">The message to log</param>
    public void AddLog(string message)
    {
        // Messages logged before the handles exist are dropped, not queued. BeginInvoke needs a
        // window handle.
        if (!IsHandleCreated || txtLog == null || !txtLog.IsHandleCreated)
            return;

        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => AddLog(message)));
            return;
        }

        // Add timestamp
        var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        var logEntry = $"[{timestamp}] {message}{Environment.NewLine}";

        // Append directly to textbox
        txtLog.AppendText(logEntry);

        // Auto-scroll to bottom
        txtLog.SelectionStart = txtLog.Text.Length;
        txtLog.ScrollToCaret();

        // Limit total content to last max lines
        if (txtLog.Lines.Length > 1000)
        {
            // Once the text passes 1000 lines, only the last 800 are kept. With 1001 lines,
            // indices 201 to 1000 survive. Trimming 200 or more lines at once avoids rebuilding
            // the text on every message.
            var lines = txtLog.Lines;
            var newLines = new string[800];
            Array.Copy(lines, lines.Length - 800, 
                newLines, 0, 800);
            txtLog.Lines = newLines;
        }
    }

    /// <summary>
    /// Clears all log messages from the display.
    /// </summary>
    public void ClearLog()
    {
        txtLog.Clear();
    }

    /// <summary>
    /// Sets the window's visibility.
    /// </summary>
    /// <param name="value">Visibility state</param>
    protected override void SetVisibleCore(bool value)
    {
        base.SetVisibleCore(value);
    }

    /// <summary>
    /// Restores window position and size from saved settings.
    /// </summary>
    private void LoadWindowSettings()
    {
        // When remembering is off, saved bounds are ignored and the window always opens 800×500
        // and centered.
        if (!_settings.RememberWindowPosition)
        {
            Size = new Size(800, 500);
            StartPosition = FormStartPosition.CenterScreen;
            return;
        }

        // Restore window size
        if (_settings.LogWindowWidth.HasValue && _settings.LogWindowHeight.HasValue)
        {
            Size = new Size(_settings.LogWindowWidth.Value, _settings.LogWindowHeight.Value);
        }
        else
        {
            Size = new Size(800, 500);
        }

        // Restore window position
        if (_settings.LogWindowLeft.HasValue && _settings.LogWindowTop.HasValue)
        {
            // Validate position is on screen
            var left = _settings.LogWindowLeft.Value;
            var top = _settings.LogWindowTop.Value;
            
            // Get screen bounds
            var screen = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
            
            // Ensure window is at least partially visible
            if (left < 0) left = 0;
            if (top < 0) top = 0;
            // At least 100 px of the top-left corner stays inside the primary screen's working
            // area. With 1920×1080, left is at most 1820 and top at most 980. Other monitors are
            // not considered.
            if (left > screen.Width - 100) 
                left = screen.Width - 100;
            if (top > screen.Height - 100) 
                top = screen.Height - 100;

            Location = new Point(left, top);
            // Manual is required, otherwise Location is ignored when the form is first shown.
            StartPosition = FormStartPosition.Manual;
        }
        else
        {
            StartPosition = FormStartPosition.CenterScreen;
        }
    }

    /// <summary>
    /// Saves current window position and size to settings.
    /// </summary>
    private void SaveWindowSettings()
    {
        if (!_settings.RememberWindowPosition)
            return;

        // Only save if window is in normal state (not minimized/maximized)
        if (WindowState == FormWindowState.Normal)
        {
            _settings.LogWindowLeft = Location.X;
            _settings.LogWindowTop = Location.Y;
            _settings.LogWindowWidth = Size.Width;
            _settings.LogWindowHeight = Size.Height;
            _settings.Save();
        }
    }
}
