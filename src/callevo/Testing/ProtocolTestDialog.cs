/*
 * Provides a developer window that runs a protocol test suite against a remote plugin over TCP,
 * refills a local track cache from that plugin, and optionally compares a library XML export with
 * the cache. The constructor builds the whole UI and keeps an optional EF Core context factory;
 * when that factory is null, the sync and XML comparison features are unavailable. Run Tests
 * awaits the tester on a worker thread, prints a summary, then syncs the cache and, if enabled,
 * compares XML. Each step logs into one shared rich text box through AppendOutput. The last test
 * report and the last comparison are kept in fields, so Save and auto-save can write whichever is
 * present, preferring the comparison.
 */
namespace callevo.Testing;

/// <summary>
/// Dialog for testing protocol compatibility between MBXRemote and the MusicBee Remote plugin.
/// </summary>
public class ProtocolTestDialog : Form
{
    /// <summary>
    /// Host text is read as-is at run time and is passed to both the tester and the TCP connect
    /// without trimming or validation.
    /// </summary>
    private readonly TextBox _hostBox;
    /// <summary>
    /// Bounded to 1–65535, so the cast to int in RunButton_Click always yields a valid TCP port
    /// number.
    /// </summary>
    private readonly NumericUpDown _portBox;
    private readonly Button _runButton;
    private readonly Button _saveButton;
    private readonly Button _xmlCompareButton;
    private readonly CheckBox _includeXmlCompareCheckBox;
    private readonly CheckBox _autoSaveCheckBox;
    private readonly RichTextBox _outputBox;
    private readonly ProgressBar _progressBar;
    private readonly Label _statusLabel;
    /// <summary>
    /// Set only after a protocol run completes, and cleared when a standalone XML comparison
    /// starts. Save and auto-save fall back to it when no comparison result is held.
    /// </summary>
    private ProtocolTester.TestReport? _lastReport;
    /// <summary>
    /// Reset at the start of each protocol run, so a comparison from an earlier run is never saved
    /// alongside a new test report. When set, it takes precedence over _lastReport for saving.
    /// </summary>
    private XmlDbComparer.ComparisonResult? _lastXmlComparison;
    /// <summary>
    /// Null when the dialog is built without a database. The XML/DB button and the include checkbox
    /// are then disabled, and the library sync step prints an error instead of running.
    /// </summary>
    private readonly Microsoft.EntityFrameworkCore.IDbContextFactory<Data.MusicBeeContext>? _contextFactory;
    /// <summary>
    /// Used only by the Run Tests flow. It is set to the first existing known location at
    /// construction, or comes from the file prompt in the checkbox handler. The XML/DB button asks
    /// for its own file each time.
    /// </summary>
    private string? _xmlLibraryPath;

    // Common iTunes/MusicBee XML locations
    private static readonly string[] KnownXmlPaths =
    [
        @"C:\Users\jdoe\OneDrive\Apps\MB\Library\iTunes Music Library.xml",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "iTunes", "iTunes Music Library.xml"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MusicBee", "iTunes Music Library.xml"),
    ];

    /// <summary>
    /// Chains to the full constructor with all nulls, giving host localhost, port 3000 and no
    /// database features.
    /// </summary>
    public ProtocolTestDialog() : this(null, null, null)
    {
    }

    public ProtocolTestDialog(Microsoft.EntityFrameworkCore.IDbContextFactory<Data.MusicBeeContext>? contextFactory) : this(contextFactory, null, null)
    {
    }

    /// <summary>
    /// defaultHost and defaultPort fall back to localhost and 3000 when null. The context factory
    /// decides whether any database-backed control is enabled.
    /// </summary>
    public ProtocolTestDialog(Microsoft.EntityFrameworkCore.IDbContextFactory<Data.MusicBeeContext>? contextFactory, string? defaultHost, int? defaultPort)
    {
        _contextFactory = contextFactory;
        Text = "Protocol Compatibility Tester (Developer)";
        Size = new Size(900, 700);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(700, 500);

        // Four stacked rows: a 56 px controls strip, a 4 px marquee bar, the output box taking all
        // remaining height, and a 28 px status strip.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(0)
        };

        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));   // Controls
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 4));    // Progress bar
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // Output
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));   // Status

        // Ten columns, nine of them filled by the host and port fields, three buttons and two
        // checkboxes. The last percent column absorbs spare width so the fixed-size controls stay
        // packed to the left.
        var controlsPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 10,
            RowCount = 1,
            Padding = new Padding(12, 10, 12, 10),
            BackColor = Color.FromArgb(45, 45, 48)
        };
        controlsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));  // Host label
        controlsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150)); // Host box
        controlsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));  // Port label
        controlsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80)); // Port box
        controlsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80)); // Run button
        controlsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80)); // Save button
        controlsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90)); // XML/DB button
        controlsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));  // Include XML checkbox
        controlsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));  // Auto-save checkbox
        controlsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); // Filler

        var hostLabel = new Label
        {
            Text = "Host:",
            AutoSize = true,
            ForeColor = Color.White,
            Anchor = AnchorStyles.Left,
            Padding = new Padding(0, 6, 0, 0)
        };

        _hostBox = new TextBox
        {
            Text = defaultHost ?? "localhost",
            Dock = DockStyle.Fill,
            Margin = new Padding(4, 4, 12, 4),
            Font = new Font("Segoe UI", 10)
        };

        var portLabel = new Label
        {
            Text = "Port:",
            AutoSize = true,
            ForeColor = Color.White,
            Anchor = AnchorStyles.Left,
            Padding = new Padding(0, 6, 0, 0)
        };

        // The initializer assigns Value after Minimum and Maximum. A defaultPort outside 1–65535
        // therefore makes NumericUpDown throw rather than clamp.
        _portBox = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 65535,
            Value = defaultPort ?? 3000,
            Dock = DockStyle.Fill,
            Margin = new Padding(4, 4, 12, 4),
            Font = new Font("Segoe UI", 10)
        };

        _runButton = new Button
        {
            Text = "Run Tests",
            Dock = DockStyle.Fill,
            Margin = new Padding(4, 2, 6, 2),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(0, 122, 204),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        _runButton.FlatAppearance.BorderSize = 0;
        _runButton.Click += RunButton_Click;

        // Starts disabled and is enabled only after a run or comparison finishes without an outer
        // exception, so it never opens with nothing to save.
        _saveButton = new Button
        {
            Text = "Save",
            Dock = DockStyle.Fill,
            Margin = new Padding(4, 2, 6, 2),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(60, 60, 60),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9),
            Cursor = Cursors.Hand,
            Enabled = false
        };
        _saveButton.FlatAppearance.BorderSize = 0;
        _saveButton.Click += SaveButton_Click;

        // Enabled only when a context factory was supplied, because the comparison reads the
        // cached tracks through it.
        _xmlCompareButton = new Button
        {
            Text = "XML/DB",
            Dock = DockStyle.Fill,
            Margin = new Padding(4, 2, 4, 2),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(60, 60, 60),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9),
            Cursor = Cursors.Hand,
            Enabled = _contextFactory != null
        };
        _xmlCompareButton.FlatAppearance.BorderSize = 0;
        _xmlCompareButton.Click += XmlCompareButton_Click;

        // Auto-detect XML path
        _xmlLibraryPath = KnownXmlPaths.FirstOrDefault(File.Exists);

        // Pre-checked only when an XML file was auto-detected from KnownXmlPaths and a database is
        // available. With no factory the box is disabled, and the run step skips the comparison.
        _includeXmlCompareCheckBox = new CheckBox
        {
            Text = "Include DB Compare",
            AutoSize = true,
            ForeColor = Color.White,
            Anchor = AnchorStyles.Left,
            Padding = new Padding(8, 4, 0, 0),
            Checked = _xmlLibraryPath != null && _contextFactory != null,
            Enabled = _contextFactory != null
        };
        _includeXmlCompareCheckBox.CheckedChanged += (s, e) =>
        {
            // Prompts only when the box is turned on and no path is known yet. Unchecking inside
            // this handler raises CheckedChanged again, but with Checked false the condition
            // fails, so the handler does not loop.
            if (_includeXmlCompareCheckBox.Checked && _xmlLibraryPath == null)
            {
                // Prompt to select XML file
                using var openDialog = new OpenFileDialog
                {
                    Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*",
                    Title = "Select iTunes/MusicBee Library XML"
                };
                if (openDialog.ShowDialog() == DialogResult.OK)
                {
                    // Once chosen, the path is kept for later runs, so unchecking and rechecking
                    // will not prompt again.
                    _xmlLibraryPath = openDialog.FileName;
                }
                else
                {
                    // Cancelling the prompt reverts the check, so the run step never sees the box
                    // checked without a path.
                    _includeXmlCompareCheckBox.Checked = false;
                }
            }
        };

        _autoSaveCheckBox = new CheckBox
        {
            Text = "Auto-save",
            AutoSize = true,
            ForeColor = Color.White,
            Anchor = AnchorStyles.Left,
            Padding = new Padding(8, 4, 0, 0),
            Checked = true
        };

        // Column indices here must match the ColumnStyles order above. Column 9 stays empty as the
        // filler.
        controlsPanel.Controls.Add(hostLabel, 0, 0);
        controlsPanel.Controls.Add(_hostBox, 1, 0);
        controlsPanel.Controls.Add(portLabel, 2, 0);
        controlsPanel.Controls.Add(_portBox, 3, 0);
        controlsPanel.Controls.Add(_runButton, 4, 0);
        controlsPanel.Controls.Add(_saveButton, 5, 0);
        controlsPanel.Controls.Add(_xmlCompareButton, 6, 0);
        controlsPanel.Controls.Add(_includeXmlCompareCheckBox, 7, 0);
        controlsPanel.Controls.Add(_autoSaveCheckBox, 8, 0);

        // The marquee style shows activity only. The bar is visible while a run or comparison is
        // in progress and is hidden again in the finally blocks.
        _progressBar = new ProgressBar
        {
            Dock = DockStyle.Fill,
            Style = ProgressBarStyle.Marquee,
            Visible = false,
            Margin = new Padding(0)
        };

        // WordWrap is off so the fixed-width summary rows and separator lines stay aligned in the
        // Consolas font.
        _outputBox = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            Font = new Font("Consolas", 9.5f),
            BackColor = Color.FromArgb(30, 30, 30),
            ForeColor = Color.FromArgb(200, 200, 200),
            WordWrap = false,
            BorderStyle = BorderStyle.None,
            Margin = new Padding(0)
        };

        _statusLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = "  Ready. Press 'Run Tests' to begin.",
            BackColor = Color.FromArgb(0, 122, 204),
            ForeColor = Color.White,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Padding = new Padding(0)
        };

        layout.Controls.Add(controlsPanel, 0, 0);
        layout.Controls.Add(_progressBar, 0, 1);
        layout.Controls.Add(_outputBox, 0, 2);
        layout.Controls.Add(_statusLabel, 0, 3);

        Controls.Add(layout);

        // Add header info
        AppendOutput("=== MBRC Protocol Compatibility Tester ===", Color.Cyan);
        // This intro text is informational only. RunButton_Click and XmlCompareButton_Click clear
        // the box before starting, so it disappears after the first action.
        AppendOutput("This tool tests protocol compatibility between MBXRemote and the MusicBee Remote plugin.");
        AppendOutput("");
        AppendOutput("Tests performed:", Color.Yellow);
        AppendOutput("  - Protocol version negotiation (v4 vs v4.5)");
        AppendOutput("  - Extended metadata negotiation (backwards compatibility)");
        AppendOutput("  - Browse endpoints (artists, genres, albums, tracks)");
        AppendOutput("  - Player status and now playing");
        AppendOutput("  - Playlist and podcast endpoints");
        AppendOutput("  - ARiA (Initiator Actions) availability");
        AppendOutput("");
        AppendOutput("Backwards Compatibility Validation:", Color.Yellow);
        AppendOutput("  - v4 clients must receive v4.0 responses (no extended metadata)");
        AppendOutput("  - v4.5 clients receive v4.5 responses (with extended metadata)");
        AppendOutput("  - NEW fields added in v1.5.x (AlbumCount, ArtistCount)");
        AppendOutput("");
        AppendOutput("XML/DB Comparison:", Color.Yellow);
        AppendOutput("  - Compare MusicBee XML library export with cached database");
        AppendOutput("  - Validates sync integrity between MusicBee and local cache");
        AppendOutput("  - Supports MusicBee XML, iTunes XML, and generic formats");
        AppendOutput("");
        AppendOutput("Make sure MusicBee is running with the Remote plugin enabled.");
        AppendOutput("");
    }

    /// <summary>
    /// Declared async void because it is an event handler. Exceptions from the steps inside the try
    /// block are caught below. The order is protocol tests, summary, cache sync, optional XML
    /// comparison, then auto-save.
    /// </summary>
    private async void RunButton_Click(object? sender, EventArgs e)
    {
        _runButton.Enabled = false;
        _saveButton.Enabled = false;
        _progressBar.Visible = true;
        _outputBox.Clear();
        // Clearing the previous comparison means the later auto-save and Save write the new
        // protocol report, unless this run performs its own comparison.
        _lastXmlComparison = null;

        var host = _hostBox.Text;
        // Captured on the UI thread before any await, so the worker lambdas never read the
        // controls.
        var port = (int)_portBox.Value;

        _statusLabel.Text = $"Testing {host}:{port}...";
        AppendOutput($"Starting protocol tests against {host}:{port}...", Color.Cyan);
        AppendOutput("");

        try
        {
            // Disposed when the try block ends, which is after the sync and comparison steps, not
            // right after the tests.
            using var tester = new ProtocolTester();

            tester.LogMessage += (s, msg) =>
            {
                // The tests run inside Task.Run, so this event can fire off the UI thread.
                // BeginInvoke queues the append on the UI thread without making the tester wait.
                BeginInvoke(() => AppendOutput(msg));
            };

            tester.TestCompleted += (s, result) =>
            {
                BeginInvoke(() =>
                {
                    _statusLabel.Text = $"Test: {result.TestName} - {(result.Success ? "PASS" : "FAIL")}";
                });
            };

            // Task.Run keeps the whole test suite off the UI thread. The await resumes on the UI
            // thread, so the summary below can update controls directly.
            _lastReport = await Task.Run(() => tester.RunAllTestsAsync(host, port));

            // Summary section
            AppendOutput("");
            AppendOutput("=".PadRight(60, '='), Color.Cyan);
            AppendOutput("SUMMARY", Color.Cyan);
            AppendOutput("=".PadRight(60, '='), Color.Cyan);
            // Null plugin or protocol versions print as unknown rather than throwing.
            AppendOutput($"Plugin Version:   {_lastReport.PluginVersion ?? "unknown"}");
            AppendOutput($"Protocol Version: {_lastReport.ProtocolVersion?.ToString() ?? "unknown"}");
            AppendOutput($"Total Tests:      {_lastReport.TotalTests}");
            AppendOutput($"Passed:           {_lastReport.PassedTests}", Color.LightGreen);
            // The failed count shows green only when it is zero.
            AppendOutput($"Failed:           {_lastReport.FailedTests}", _lastReport.FailedTests > 0 ? Color.Salmon : Color.LightGreen);
            AppendOutput("");

            // Protocol negotiation summary
            AppendOutput("-".PadRight(40, '-'));
            AppendOutput("PROTOCOL NEGOTIATION", Color.Cyan);
            var negotiationColor = _lastReport.ProtocolNegotiationWorking ? Color.LightGreen : Color.Salmon;
            AppendOutput($"Negotiation Working: {(_lastReport.ProtocolNegotiationWorking ? "YES" : "NO")}", negotiationColor);
            var compatColor = _lastReport.BackwardsCompatible ? Color.LightGreen : Color.Salmon;
            AppendOutput($"Backwards Compatible: {(_lastReport.BackwardsCompatible ? "YES" : "NO")}", compatColor);

            // ARiA status
            var ariaTest = _lastReport.Results.FirstOrDefault(r => r.TestName == "ARiA Availability");
            // The ARiA line appears only when a result with that exact test name exists. It reads
            // YES only when that result's ARiA Enabled field validation is marked present.
            if (ariaTest != null)
            {
                var ariaEnabled = ariaTest.FieldValidations.Any(f => f.FieldName == "ARiA Enabled" && f.Present);
                var ariaColor = ariaEnabled ? Color.LightGreen : Color.Gray;
                AppendOutput($"ARiA Enabled:         {(ariaEnabled ? "YES" : "NO")}", ariaColor);
            }

            // Show additive fields if any
            var additiveFields = _lastReport.Results
                .SelectMany(r => r.FieldValidations)
                .Where(f => f.IsNewField && f.Present)
                .Select(f => f.FieldName)
                .Distinct()
                .ToList();

            // additiveFields holds the distinct names of every field flagged new and present in
            // any result, so a field seen by several tests is listed once.
            if (additiveFields.Any())
            {
                AppendOutput("");
                AppendOutput("-".PadRight(40, '-'));
                AppendOutput("ADDITIVE FIELDS (v1.5.x):", Color.Yellow);
                foreach (var field in additiveFields)
                {
                    AppendOutput($"  - {field}", Color.Yellow);
                }
                AppendOutput("");
                AppendOutput("Risk: LOW for lenient parsers (Gson, Jackson, Newtonsoft)", Color.Gray);
                AppendOutput("Risk: MEDIUM for strict parsers (Swift Codable)", Color.Gray);
            }

            if (!_lastReport.BackwardsCompatible)
            {
                AppendOutput("");
                AppendOutput("WARNING: Backwards compatibility issues detected!", Color.Red);
                AppendOutput("Legacy v4 clients may break with this plugin version.", Color.Red);
            }

            // Library Sync from Plugin
            AppendOutput("");
            AppendOutput("=".PadRight(60, '='), Color.Cyan);
            AppendOutput("LIBRARY SYNC", Color.Cyan);
            AppendOutput("=".PadRight(60, '='), Color.Cyan);

            // Sync needs the context factory. Without it, this section prints an error and the run
            // still goes on to the comparison check and auto-save.
            if (_contextFactory == null)
            {
                AppendOutput("ERROR: No database context - cannot sync", Color.Salmon);
            }
            else
            {
                _statusLabel.Text = "Syncing library from plugin...";

                try
                {
                    // Awaited directly rather than through Task.Run, so the AppendOutput calls
                    // inside the sync run on the UI thread. A sync failure is reported here and
                    // does not stop the comparison or the save.
                    var syncCount = await SyncLibraryFromPluginAsync(host, port);
                    AppendOutput($"Synced {syncCount} tracks to database", syncCount > 0 ? Color.LightGreen : Color.Yellow);
                }
                catch (Exception syncEx)
                {
                    AppendOutput($"Sync error: {syncEx.Message}", Color.Salmon);
                }
            }

            // XML/Database Comparison (if enabled)
            if (_includeXmlCompareCheckBox.Checked && _contextFactory != null && !string.IsNullOrEmpty(_xmlLibraryPath))
            {
                // Runs only when the box is checked, a factory exists and a path is known. It
                // compares against the cache just refilled by the sync step, with a sampleSize of
                // 100.
                AppendOutput("");
                AppendOutput("=".PadRight(60, '='), Color.Cyan);
                AppendOutput("XML/DATABASE COMPARISON", Color.Cyan);
                AppendOutput("=".PadRight(60, '='), Color.Cyan);
                AppendOutput($"XML File: {_xmlLibraryPath}", Color.Gray);
                AppendOutput("");

                _statusLabel.Text = "Running XML/DB comparison...";

                try
                {
                    var comparer = new XmlDbComparer(_contextFactory);
                    comparer.LogMessage += (s, msg) => BeginInvoke(() => AppendOutput(msg));

                    _lastXmlComparison = await Task.Run(() => comparer.CompareAsync(_xmlLibraryPath, sampleSize: 100));

                    AppendOutput("");
                    AppendOutput("-".PadRight(40, '-'));
                    AppendOutput("COMPARISON RESULTS", Color.Cyan);
                    AppendOutput($"XML Tracks:        {_lastXmlComparison.XmlTrackCount}");
                    AppendOutput($"Database Tracks:   {_lastXmlComparison.DbTrackCount}");

                    // A match of 95 percent or more shows green, anything lower yellow. For
                    // example, 96.3 prints as 96.3% in green, while 94.99 prints as 95.0% in
                    // yellow, because F1 rounds only the display.
                    var matchColor = _lastXmlComparison.MatchPercentage >= 95 ? Color.LightGreen : Color.Yellow;
                    AppendOutput($"Matching:          {_lastXmlComparison.MatchingTracks} ({_lastXmlComparison.MatchPercentage:F1}%)", matchColor);
                    AppendOutput($"Only in XML:       {_lastXmlComparison.OnlyInXml}", _lastXmlComparison.OnlyInXml > 0 ? Color.Yellow : Color.LightGreen);
                    AppendOutput($"Only in Database:  {_lastXmlComparison.OnlyInDb}", _lastXmlComparison.OnlyInDb > 0 ? Color.Yellow : Color.LightGreen);
                    AppendOutput($"Field Differences: {_lastXmlComparison.DifferentFields}", _lastXmlComparison.DifferentFields > 0 ? Color.Yellow : Color.LightGreen);

                    if (_lastXmlComparison.OnlyInXml > 0)
                    {
                        AppendOutput("");
                        AppendOutput("Tracks in XML but not in cache may need a library sync.", Color.Gray);
                    }
                    if (_lastXmlComparison.OnlyInDb > 0)
                    {
                        AppendOutput("");
                        AppendOutput("Tracks in cache but not in XML may have been removed from MusicBee.", Color.Gray);
                    }
                }
                catch (Exception xmlEx)
                {
                    AppendOutput($"XML/DB comparison error: {xmlEx.Message}", Color.Salmon);
                }
            }

            // Reached only when no exception escaped. The sync and comparison catch their own
            // errors, so only a failure in the tests or the summary skips this.
            _statusLabel.Text = $"Complete: {_lastReport.PassedTests}/{_lastReport.TotalTests} passed";
            // When this run produced a comparison, both auto-save and the Save button write the
            // comparison file rather than the protocol report.
            _saveButton.Enabled = true;

            // Auto-save
            AutoSaveReport();
        }
        catch (Exception ex)
        {
            // Reached when the tests or the summary throw. The Save button stays disabled because
            // it was turned off at the start.
            AppendOutput($"ERROR: {ex.Message}", Color.Red);
            _statusLabel.Text = "Test failed with error";
        }
        finally
        {
            // Runs on every path, so the dialog can be used again.
            _runButton.Enabled = true;
            _progressBar.Visible = false;
        }
    }

    /// <summary>
    /// Refills the cache from the plugin over a new TCP connection and returns how many tracks were
    /// added. It sends the handshake and deletes every cached track. It then requests pages of 500
    /// until the reported total is reached or a page comes back empty, saving after each page.
    /// </summary>
    private async Task<int> SyncLibraryFromPluginAsync(string host, int port)
    {
        // Returns 0 without connecting when there is no database.
        if (_contextFactory == null) return 0;

        int totalSynced = 0;

        // Connect to plugin
        using var client = new System.Net.Sockets.TcpClient();
        // Connect and I/O errors propagate to the caller, which prints them as a sync error.
        await client.ConnectAsync(host, port);
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        // AutoFlush sends each request line immediately. Without it, a request could stay in the
        // buffer while ReadLineAsync waits for a reply.
        using var writer = new StreamWriter(stream, System.Text.Encoding.UTF8) { AutoFlush = true };

        // Handshake
        await writer.WriteLineAsync("{\"context\":\"player\",\"data\":\"windows\"}");
        // Both handshake messages are written before either reply is read. The two reply lines are
        // then read and discarded without checking their content.
        await writer.WriteLineAsync("{\"context\":\"protocol\",\"data\":{\"protocol_version\":4.5,\"no_broadcast\":false}}");
        await reader.ReadLineAsync(); // player response
        await reader.ReadLineAsync(); // protocol response

        // Clear existing cache
        using var context = await _contextFactory.CreateDbContextAsync();
        // Every cached track is removed and saved before the first page is requested. If a later
        // page fails, the cache holds only the pages saved up to that point.
        context.CachedTracks.RemoveRange(context.CachedTracks);
        await context.SaveChangesAsync();

        // Fetch tracks with pagination
        int offset = 0;
        // Page size. With a reported total of 1200, the requests use offsets 0, 500 and 1000.
        // After the third page the offset becomes 1500, which is not below 1200, so the loop ends.
        const int limit = 500;
        bool hasMore = true;

        while (hasMore)
        {
            AppendOutput($"  Fetching tracks offset={offset}...");

            // Doubled braces in the interpolated string produce literal JSON braces. For offset
            // 500 the line sent is {"context":"browsetracks","data":{"offset":500,"limit":500}}.
            await writer.WriteLineAsync($"{{\"context\":\"browsetracks\",\"data\":{{\"offset\":{offset},\"limit\":{limit}}}}}");

            string? line;
            // Empty lines are skipped so a blank line is not parsed as the page reply. A null line
            // means the server closed the stream.
            do { line = await reader.ReadLineAsync(); }
            while (line != null && line.Length == 0);
            if (line == null) throw new IOException("Connection closed during library sync.");

            // The page is read from data.data and the total from data.total. A missing total
            // counts as 0, which stops the loop after this page. Malformed JSON throws from Parse
            // and ends the sync.
            var response = Newtonsoft.Json.Linq.JObject.Parse(line);
            var data = response["data"];
            var tracks = data?["data"] as Newtonsoft.Json.Linq.JArray;
            var total = data?["total"]?.ToObject<int>() ?? 0;

            // An absent or empty track array ends the sync, even if the reported total claims
            // more.
            if (tracks == null || tracks.Count == 0)
            {
                hasMore = false;
                break;
            }

            foreach (var t in tracks)
            {
                // Missing string fields become empty strings and missing numeric fields become 0,
                // so each element of the page yields one cache entry.
                var track = new Data.Entities.CachedTrack
                {
                    Src = t["src"]?.ToString() ?? "",
                    Title = t["title"]?.ToString() ?? "",
                    Artist = t["artist"]?.ToString() ?? "",
                    Album = t["album"]?.ToString() ?? "",
                    AlbumArtist = t["album_artist"]?.ToString() ?? "",
                    Genre = t["genre"]?.ToString() ?? "",
                    Year = t["year"]?.ToString() ?? "",
                    TrackNo = t["trackno"]?.ToObject<int>() ?? 0,
                    DiscNo = t["disc"]?.ToObject<int>() ?? 0,
                    Duration = t["duration"]?.ToObject<int>() ?? 0,
                    CachedAt = DateTime.UtcNow,
                };
                context.CachedTracks.Add(track);
                totalSynced++;
            }

            // Each page is committed before the next request, so earlier pages stay stored if a
            // later request fails.
            await context.SaveChangesAsync();
            AppendOutput($"  Saved {tracks.Count} tracks (total: {totalSynced}/{total})");

            offset += limit;
            // The loop stops once the next offset reaches the total reported by this page.
            hasMore = offset < total;
        }

        return totalSynced;
    }

    /// <summary>
    /// Writes at most one report file, into a logs folder under the application base directory,
    /// when Auto-save is checked. The comparison result wins over the protocol report. Errors are
    /// printed rather than thrown, so a failed write does not fail the run.
    /// </summary>
    private void AutoSaveReport()
    {
        if (!_autoSaveCheckBox.Checked) return;

        try
        {
            var logsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            // CreateDirectory does nothing when the folder already exists, so it can run on every
            // call.
            Directory.CreateDirectory(logsDir);

            // Prefer XML compare report if available, otherwise protocol test
            if (_lastXmlComparison != null)
            {
                // Named with a local yyyyMMdd-HHmmss timestamp so successive runs produce separate
                // files.
                var xmlPath = Path.Combine(logsDir, $"xmldb-compare-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
                XmlDbComparer.SaveReport(_lastXmlComparison, xmlPath);
                AppendOutput($"Auto-saved: {xmlPath}", Color.Gray);
            }
            else if (_lastReport != null)
            {
                var filename = $"protocol-test-{DateTime.Now:yyyyMMdd-HHmmss}.txt";
                var path = Path.Combine(logsDir, filename);
                ProtocolTester.SaveReport(_lastReport, path);
                AppendOutput($"Auto-saved: {path}", Color.Gray);
            }
        }
        catch (Exception ex)
        {
            AppendOutput($"Auto-save failed: {ex.Message}", Color.Salmon);
        }
    }

    /// <summary>
    /// Uses the same preference as auto-save: the comparison result if one is held, otherwise the
    /// protocol report. Returns early when neither exists. The suggested file name follows the same
    /// choice.
    /// </summary>
    private void SaveButton_Click(object? sender, EventArgs e)
    {
        if (_lastReport == null && _lastXmlComparison == null) return;

        using var dialog = new SaveFileDialog
        {
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            FileName = _lastXmlComparison != null
                ? $"xmldb-compare-{DateTime.Now:yyyyMMdd-HHmmss}.txt"
                : $"protocol-test-{DateTime.Now:yyyyMMdd-HHmmss}.txt"
        };

        // Write errors are caught and shown in a message box, leaving the held results unchanged.
        if (dialog.ShowDialog() == DialogResult.OK)
        {
            try
            {
                if (_lastXmlComparison != null)
                {
                    XmlDbComparer.SaveReport(_lastXmlComparison, dialog.FileName);
                }
                else if (_lastReport != null)
                {
                    ProtocolTester.SaveReport(_lastReport, dialog.FileName);
                }
                MessageBox.Show($"Report saved to:\n{dialog.FileName}", "Saved",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Runs a standalone comparison against the current cache, using a file picked each time. It
    /// neither reads nor updates _xmlLibraryPath and does not run a sync first.
    /// </summary>
    private async void XmlCompareButton_Click(object? sender, EventArgs e)
    {
        // Repeats the constructor's enabled-state rule for the button: without a factory, the
        // comparison cannot read the cache.
        if (_contextFactory == null)
        {
            MessageBox.Show("Database context not available. Run from main application.", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var openDialog = new OpenFileDialog
        {
            Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*",
            Title = "Select MusicBee Library Export XML"
        };

        // Cancelling the picker leaves the output and the held results untouched.
        if (openDialog.ShowDialog() != DialogResult.OK) return;

        _runButton.Enabled = false;
        _xmlCompareButton.Enabled = false;
        _saveButton.Enabled = false;
        _progressBar.Visible = true;
        _outputBox.Clear();
        // From this point, Save and auto-save can no longer write the earlier protocol report.
        _lastReport = null; // Clear protocol test

        _statusLabel.Text = "Comparing XML with database...";
        AppendOutput("Starting XML/DB comparison...", Color.Cyan);
        AppendOutput($"XML File: {openDialog.FileName}", Color.Gray);
        AppendOutput("");

        try
        {
            var comparer = new XmlDbComparer(_contextFactory);

            comparer.LogMessage += (s, msg) =>
            {
                BeginInvoke(() => AppendOutput(msg));
            };

            // Uses the same sampleSize of 100 as the comparison inside the Run Tests flow.
            // Task.Run keeps the comparison off the UI thread.
            _lastXmlComparison = await Task.Run(() => comparer.CompareAsync(openDialog.FileName, sampleSize: 100));

            // Summary
            AppendOutput("");
            AppendOutput("=".PadRight(60, '='), Color.Cyan);
            AppendOutput("COMPARISON RESULTS", Color.Cyan);
            AppendOutput("=".PadRight(60, '='), Color.Cyan);
            AppendOutput($"XML Tracks:        {_lastXmlComparison.XmlTrackCount}");
            AppendOutput($"Database Tracks:   {_lastXmlComparison.DbTrackCount}");
            AppendOutput($"Matching:          {_lastXmlComparison.MatchingTracks} ({_lastXmlComparison.MatchPercentage:F1}%)",
                _lastXmlComparison.MatchPercentage >= 95 ? Color.LightGreen : Color.Yellow);
            AppendOutput($"Only in XML:       {_lastXmlComparison.OnlyInXml}", _lastXmlComparison.OnlyInXml > 0 ? Color.Yellow : Color.LightGreen);
            AppendOutput($"Only in Database:  {_lastXmlComparison.OnlyInDb}", _lastXmlComparison.OnlyInDb > 0 ? Color.Yellow : Color.LightGreen);
            AppendOutput($"Field Differences: {_lastXmlComparison.DifferentFields}", _lastXmlComparison.DifferentFields > 0 ? Color.Yellow : Color.LightGreen);

            if (_lastXmlComparison.OnlyInXml > 0)
            {
                AppendOutput("");
                AppendOutput("Tracks in XML but not in cache may need a library sync.", Color.Gray);
            }
            if (_lastXmlComparison.OnlyInDb > 0)
            {
                AppendOutput("");
                AppendOutput("Tracks in cache but not in XML may have been removed from MusicBee.", Color.Gray);
            }

            // F1 formats the percentage to one decimal place, so 87.26 shows as 87.3%.
            _statusLabel.Text = $"Comparison complete: {_lastXmlComparison.MatchPercentage:F1}% match";
            _saveButton.Enabled = true;
            AutoSaveReport();
        }
        catch (Exception ex)
        {
            AppendOutput($"ERROR: {ex.Message}", Color.Red);
            _statusLabel.Text = "Comparison failed with error";
        }
        finally
        {
            // Restores the buttons on every path. Save stays disabled after a failure because it
            // is enabled only on success.
            _runButton.Enabled = true;
            _xmlCompareButton.Enabled = true;
            _progressBar.Visible = false;
        }
    }

    /// <summary>
    /// Appends one line in the given color, defaulting to the box's own grey. Moving the selection
    /// to the end first makes SelectionColor apply to the new text instead of recoloring earlier
    /// output. ScrollToCaret keeps the newest line visible. It updates the control directly, so
    /// callers off the UI thread must go through BeginInvoke.
    /// </summary>
    private void AppendOutput(string text, Color? color = null)
    {
        _outputBox.SelectionStart = _outputBox.TextLength;
        _outputBox.SelectionColor = color ?? Color.FromArgb(200, 200, 200);
        _outputBox.AppendText(text + Environment.NewLine);
        _outputBox.ScrollToCaret();
    }
}
