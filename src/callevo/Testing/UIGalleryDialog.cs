/*
 * A developer window that drives the main form. It lists UI entries whose double-click dispatches
 * a string action, either to switch tabs or to open a modal dialog. "Capture All" hides this
 * window and steps through the main tabs, then the settings sub-tabs, then three dialogs. It saves
 * a PNG of each from the screen, records each outcome in a shared result list, writes a text
 * report and opens the folder. Settings sub-tabs can only be reached after the Settings main tab
 * is selected. Every step reports through Log, which moves the call onto the UI thread.
 */
using Microsoft.EntityFrameworkCore;
using callevo.Data;
using callevo.UX;
using RemoteViewer;

namespace callevo.Testing;

/// <summary>
/// UI Gallery dialog for developers to see and beta testers to understand app capabilities.
/// Lists all UI elements with actions to trigger them interactively.
/// </summary>
public class UIGalleryDialog : Form
{
    /// <summary>
    /// Tab switching only acts when this is a TabbedMainForm; for any other form the switch methods
    /// do nothing.
    /// </summary>
    private readonly Form _mainForm;
    private readonly IServiceProvider _serviceProvider;
    private readonly ListBox _logList;
    /// <summary>
    /// Stays empty until a capture run sets it, so the open-folder button can tell whether a run
    /// has happened.
    /// </summary>
    private string _captureFolder = "";
    /// <summary>
    /// One entry per capture attempt as (name, success, error message). It is cleared at the start
    /// of each run, filled by CaptureForm and CaptureDialogAsync, and read by WriteResultsFile and
    /// the closing summary.
    /// </summary>
    private readonly List<(string Name, bool Success, string? Error)> _captureResults = [];

    public UIGalleryDialog(Form mainForm, IServiceProvider serviceProvider)
    {
        _mainForm = mainForm;
        _serviceProvider = serviceProvider;

        Text = "UI Gallery - Dev Tool";
        Size = new Size(600, 700);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimumSize = new Size(500, 500);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(10)
        };
        // Fixed 50 px toolbar row; the list row below takes all remaining height and the log row
        // is a fixed 150 px.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));

        // Toolbar
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        
        var captureAllBtn = new Button { Text = "Capture All Screenshots", AutoSize = true, Padding = new Padding(10, 5, 10, 5) };
        captureAllBtn.Click += OnCaptureAll;
        
        var openFolderBtn = new Button { Text = "Open Capture Folder", AutoSize = true, Padding = new Padding(10, 5, 10, 5), Margin = new Padding(10, 0, 0, 0) };
        openFolderBtn.Click += (s, e) => {
            // The folder is assigned before it is created, so Directory.Exists also covers a run
            // whose folder creation failed.
            if (!string.IsNullOrEmpty(_captureFolder) && Directory.Exists(_captureFolder))
                System.Diagnostics.Process.Start("explorer.exe", _captureFolder);
            else
                MessageBox.Show("Run 'Capture All' first to create screenshots.", "No Captures", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        
        toolbar.Controls.AddRange(new Control[] { captureAllBtn, openFolderBtn });

        // UI List
        var listPanel = new Panel { Dock = DockStyle.Fill };
        var uiList = CreateUIListView();
        uiList.Dock = DockStyle.Fill;
        listPanel.Controls.Add(uiList);

        // Log list
        _logList = new ListBox { Dock = DockStyle.Fill, Font = new Font("Consolas", 9), IntegralHeight = false };

        layout.Controls.Add(toolbar, 0, 0);
        layout.Controls.Add(listPanel, 0, 1);
        layout.Controls.Add(_logList, 0, 2);

        Controls.Add(layout);
    }

    private ListView CreateUIListView()
    {
        var listView = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            GridLines = true
        };

        listView.Columns.Add("UI Element", 250);
        listView.Columns.Add("Type", 120);
        listView.Columns.Add("Action", 150);

        // Define all UI elements with their interaction methods
        var uiElements = new[]
        {
            ("Main Form - Now Playing Tab", "Tab", "SwitchTab:0"),
            ("Main Form - Library Tab", "Tab", "SwitchTab:3"),
            ("Main Form - Playlists Tab", "Tab", "SwitchTab:2"),
            ("Main Form - Queue Tab", "Tab", "SwitchTab:1"),
            ("Main Form - Settings Tab", "Tab", "SwitchTab:4"),
            ("Settings - General", "SubTab", "SettingsTab:0"),
            ("Settings - Hotkeys", "SubTab", "SettingsTab:1"),
            ("Settings - Appearance", "SubTab", "SettingsTab:2"),
            ("Settings - Firewall", "SubTab", "SettingsTab:3"),
            ("Settings - Database", "SubTab", "SettingsTab:4"),
            ("QR Code Dialog", "Dialog", "OpenQRCode"),
            ("Protocol Tester", "Dialog", "OpenProtocolTester"),
            ("Favorites Dialog", "Dialog", "OpenFavorites"),
            ("About Dialog", "Dialog", "OpenAbout"),
            ("Library Context Menu", "Menu", "ShowLibraryContext"),
            ("Now Playing Context Menu", "Menu", "ShowNowPlayingContext"),
            ("Tray Context Menu", "Menu", "ShowTrayContext"),
        };

        foreach (var (name, type, action) in uiElements)
        {
            var item = new ListViewItem(new[] { name, type, action });
            // The Tag holds the same action string as the third column, and the double-click
            // handler reads only the Tag.
            item.Tag = action;
            listView.Items.Add(item);
        }

        // Only the first selected row is acted on; empty or missing tags are ignored.
        listView.DoubleClick += (s, e) => {
            if (listView.SelectedItems.Count > 0)
            {
                var action = listView.SelectedItems[0].Tag?.ToString();
                if (!string.IsNullOrEmpty(action))
                    ExecuteAction(action);
            }
        };

        return listView;
    }

    /// <summary>
    /// Prefix actions carry an index after the colon. "SettingsTab:2", for example, splits into
    /// ["SettingsTab", "2"], giving index 2. Any exception, such as a bad index or a dialog
    /// constructor failing, is caught and logged, so one bad entry cannot break the gallery.
    /// </summary>
    private void ExecuteAction(string action)
    {
        try
        {
            Log($"Executing: {action}");

            if (action.StartsWith("SwitchTab:"))
            {
                var index = int.Parse(action.Split(':')[1]);
                SwitchMainTab(index);
            }
            else if (action.StartsWith("SettingsTab:"))
            {
                var index = int.Parse(action.Split(':')[1]);
                // This must run first, because SwitchSettingsTab looks for the settings view
                // inside whichever main tab is currently selected.
                SwitchMainTab((int)NavigationTab.Settings);
                SwitchSettingsTab(index);
            }
            else if (action == "OpenQRCode")
            {
                OpenQRCodeDialog();
            }
            else if (action == "OpenProtocolTester")
            {
                OpenProtocolTester();
            }
            else if (action == "OpenFavorites")
            {
                OpenFavoritesDialog();
            }
            else if (action == "OpenAbout")
            {
                OpenAboutDialog();
            }
            else
            {
                Log($"  Action not implemented: {action}");
            }
        }
        catch (Exception ex)
        {
            Log($"  Error: {ex.Message}");
        }
    }

    private void SwitchMainTab(int index)
    {
        if (_mainForm is TabbedMainForm tabbedForm)
        {
            // Only the first TabControl placed directly on the form is used; nested controls are
            // not searched.
            var tabControl = tabbedForm.Controls.OfType<TabControl>().FirstOrDefault();
            // An index at or past TabCount is skipped without a log line.
            if (tabControl != null && index < tabControl.TabCount)
            {
                tabControl.SelectedIndex = index;
                Log($"  Switched to tab {index}: {tabControl.TabPages[index].Text}");
            }
        }
    }

    private void SwitchSettingsTab(int index)
    {
        if (_mainForm is TabbedMainForm tabbedForm)
        {
            var mainTabControl = tabbedForm.Controls.OfType<TabControl>().FirstOrDefault();
            // Expects the settings view to be the first control on the selected page; if another
            // tab is selected the cast yields null and nothing happens.
            var settingsView = mainTabControl?.SelectedTab?.Controls[0] as SettingsView;
            if (settingsView != null)
            {
                var settingsTabControl = settingsView.Controls.OfType<TabControl>().FirstOrDefault();
                if (settingsTabControl != null && index < settingsTabControl.TabCount)
                {
                    settingsTabControl.SelectedIndex = index;
                    Log($"  Switched to settings tab {index}: {settingsTabControl.TabPages[index].Text}");
                }
            }
        }
    }

    private void OpenQRCodeDialog()
    {
        // ShowDialog blocks until the user closes the dialog, so the log line appears afterwards
        // and the using then disposes it.
        using var dialog = new QRCodeDialog("http://192.168.1.100:8080", "12345678");
        dialog.ShowDialog(this);
        Log("  QR Code dialog shown");
    }

    private void OpenProtocolTester()
    {
        using var dialog = new ProtocolTestDialog(null);
        dialog.ShowDialog(this);
        Log("  Protocol Tester shown");
    }

    private void OpenFavoritesDialog()
    {
        using var dialog = new RemoteViewer.FavoritesDialog(new RemoteViewer.AppSettings(), "192.168.1.100", 3000);
        dialog.ShowDialog(this);
        Log("  Favorites dialog shown");
    }

    private void OpenAboutDialog()
    {
        MessageBox.Show(
            "MBXRemote\nVersion 1.0.25.1230\n\n© 2025 Dorvelor LLC\nAll rights reserved.",
            "About MBXRemote",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        // Logged only after the message box is dismissed, since MessageBox.Show blocks.
        Log("  About dialog shown");
    }

    /// <summary>
    /// An async void event handler: each await on Task.Delay hands the UI thread back so the main
    /// form can repaint, and the code resumes on the UI thread.
    /// </summary>
    private async void OnCaptureAll(object? sender, EventArgs e)
    {
        // Set capture folder
        _captureFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "screenshots");
        try
        {
            // If creation fails, the run stops before hiding the window or clearing earlier
            // results.
            Directory.CreateDirectory(_captureFolder);
        }
        catch (Exception ex)
        {
            Log($"Failed to create capture folder: {ex.Message}");
            return;
        }
        // Clears the previous run's entries so the counts and report cover only this run.
        _captureResults.Clear();
        Log($"Capturing to: {_captureFolder}");

        // Hide this form during captures so it doesn't appear in screenshots
        Log("Hiding UI Gallery during capture...");
        // Saved so the window returns to the same spot after being hidden.
        var originalLocation = Location;
        Hide();
        // Gives the window time to leave the screen before the first CopyFromScreen, which grabs
        // whatever pixels are on top.
        await Task.Delay(100);

        try
        {
            // Bring main form to front for captures
            _mainForm.BringToFront();
            _mainForm.Activate();
            await Task.Delay(100);

            // Main tabs first
            var mainTabNames = new[] { "NowPlaying", "Queue", "Playlists", "Library", "Settings" };
            // The loop index goes straight to SwitchMainTab while the array supplies file names;
            // for example, i = 2 selects tab 2 and saves "Tab-Playlists.png".
            for (int i = 0; i < mainTabNames.Length; i++)
            {
                SwitchMainTab(i);
                // Lets the newly selected tab render before its pixels are copied.
                await Task.Delay(300);
                CaptureForm(_mainForm, $"Tab-{mainTabNames[i]}");
            }

            // Settings tabs
            var settingsTabNames = new[] { "General", "Hotkeys", "Appearance", "Firewall", "Database" };
            // Selects Settings once before the sub-tab loop, because every SwitchSettingsTab call
            // depends on it being selected.
            SwitchMainTab((int)NavigationTab.Settings);
            await Task.Delay(200);
            for (int i = 0; i < settingsTabNames.Length; i++)
            {
                SwitchSettingsTab(i);
                await Task.Delay(300);
                CaptureForm(_mainForm, $"Settings-{settingsTabNames[i]}");
            }

            // Dialogs
            await CaptureDialogAsync("Dialog-QRCode", () => new QRCodeDialog("http://192.168.1.100:8080", "12345678"));
            await CaptureDialogAsync("Dialog-ProtocolTester", () => new ProtocolTestDialog(null));
            await CaptureDialogAsync("Dialog-Favorites", () => new RemoteViewer.FavoritesDialog(new RemoteViewer.AppSettings(), "192.168.1.100", 3000));
        }
        finally
        {
            // Show the form again
            if (!IsDisposed)
            {
                // Runs even if a capture step throws. The IsDisposed check avoids showing a window
                // closed during one of the awaits.
                Show();
                Location = originalLocation;
                BringToFront();
            }
        }

        // Write results file
        try
        {
            // A report write failure is only logged, so the summary below still appears.
            WriteResultsFile();
        }
        catch (Exception ex)
        {
            Log($"Failed to write results file: {ex.Message}");
        }

        // Counts come from the shared list, so they match the report written just above.
        var passed = _captureResults.Count(r => r.Success);
        var failed = _captureResults.Count(r => !r.Success);
        
        Log("");
        Log($"=== Capture complete! ===");
        Log($"Results: {passed} passed, {failed} failed");
        Log($"Screenshots saved to: {_captureFolder}");
        Log($"Results file: ui-gallery-results.txt");
        
        System.Diagnostics.Process.Start("explorer.exe", _captureFolder);
    }

    private void WriteResultsFile()
    {
        var resultsPath = Path.Combine(_captureFolder, "ui-gallery-results.txt");
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("===========================================");
        sb.AppendLine("MBXRemote UI Gallery Capture Results");
        // Local time.
        sb.AppendLine($"Captured: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine("Version: 1.0.25.1230");
        sb.AppendLine("===========================================");
        sb.AppendLine();
        
        var passed = _captureResults.Count(r => r.Success);
        var failed = _captureResults.Count(r => !r.Success);
        sb.AppendLine($"SUMMARY: {passed} passed, {failed} failed, {_captureResults.Count} total");
        sb.AppendLine();
        sb.AppendLine("--- RESULTS ---");
        
        foreach (var (name, success, error) in _captureResults)
        {
            var status = success ? "PASS" : "FAIL";
            sb.Append($"[{status}] {name}");
            // An error text is added only to failures that carry a non-empty message.
            if (!success && !string.IsNullOrEmpty(error))
                sb.Append($" - {error}");
            sb.AppendLine();
        }
        
        sb.AppendLine();
        sb.AppendLine("--- FILES CAPTURED ---");
        // Lists only successful captures, using the same name plus ".png" pattern that CaptureForm
        // saves under.
        foreach (var (name, success, _) in _captureResults.Where(r => r.Success))
        {
            sb.AppendLine($"  {name}.png");
        }
        
        sb.AppendLine();
        sb.AppendLine("===========================================");
        sb.AppendLine("End of report");
        
        File.WriteAllText(resultsPath, sb.ToString());
    }

    /// <summary>
    /// The dialog is shown modelessly so the await can continue while it is on screen, and the 500
    /// ms delay lets it finish drawing. CaptureForm records its own success or failure. This catch
    /// records failures in creating, showing or closing the dialog.
    /// </summary>
    private async Task CaptureDialogAsync(string name, Func<Form> createDialog)
    {
        try
        {
            var dialog = createDialog();
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.Show();
            await Task.Delay(500);
            CaptureForm(dialog, name);
            dialog.Close();
            dialog.Dispose();
        }
        catch (Exception ex)
        {
            Log($"  Failed to capture {name}: {ex.Message}");
            _captureResults.Add((name, false, ex.Message));
        }
    }

    /// <summary>
    /// Copies the screen area under the form's bounds, window frame included, rather than asking
    /// the form to draw itself, so anything overlapping it is captured too. Each file is saved as
    /// name.png in the capture folder, replacing an older file of the same name. An exception, such
    /// as one from zero-sized bounds, is logged and recorded as a failure instead of stopping the
    /// run.
    /// </summary>
    private void CaptureForm(Form form, string name)
    {
        try
        {
            var bounds = form.Bounds;
            using var bmp = new Bitmap(bounds.Width, bounds.Height);
            using var g = Graphics.FromImage(bmp);
            g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            var filePath = Path.Combine(_captureFolder, $"{name}.png");
            bmp.Save(filePath, System.Drawing.Imaging.ImageFormat.Png);
            Log($"  Captured: {name}.png");
            _captureResults.Add((name, true, null));
        }
        catch (Exception ex)
        {
            Log($"  Failed to capture {name}: {ex.Message}");
            _captureResults.Add((name, false, ex.Message));
        }
    }

    private static string GetTabName(int index) => index switch
    {
        0 => "NowPlaying",
        1 => "Library",
        2 => "Playlists",
        3 => "Queue",
        4 => "Settings",
        _ => $"Tab{index}"
    };

    private static string GetSettingsTabName(int index) => index switch
    {
        0 => "General",
        1 => "Hotkeys",
        2 => "Appearance",
        3 => "Firewall",
        4 => "Database",
        _ => $"SubTab{index}"
    };

    private void Log(string message)
    {
        // Invoke blocks the calling thread until the UI thread has added the line, so calls from
        // other threads keep their order.
        if (InvokeRequired)
        {
            Invoke(new Action(() => Log(message)));
            return;
        }

        _logList.Items.Add(message);
        // Scrolls so the newest line stays visible.
        _logList.TopIndex = _logList.Items.Count - 1;
    }
}
