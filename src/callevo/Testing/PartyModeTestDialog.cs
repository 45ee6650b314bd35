/*
 * Builds a form with URL and PIN boxes, a Run button, an output pane and a status bar. On Run, it
 * sends four requests in order through one HttpClient, so cookies and redirects carry from one
 * step to the next. Each request goes through CheckAsync, which times it, reads the body, applies
 * that step's own pass test and appends one result line. The run ends by reporting how many of the
 * four checks passed, even when an exception stops it early.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using NLog;

namespace callevo.Testing;

/// <summary>
/// Developer dialog (Ctrl+Shift+Alt+P) that checks a running PartyMode server: /health, the login
/// page, a PIN login and a page behind the session cookie. Each request's status, final URL and a
/// short body excerpt are listed.
/// </summary>
public class PartyModeTestDialog : Form
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    private readonly TextBox _urlBox;
    private readonly TextBox _pinBox;
    private readonly Button _runButton;
    private readonly RichTextBox _outputBox;
    private readonly Label _statusLabel;

    public PartyModeTestDialog(string url, string pin)
    {
        Text = "PartyMode Tester (Developer)";
        Size = new Size(800, 560);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(600, 400);

        var controlsPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 56,
            ColumnCount = 5,
            RowCount = 1,
            Padding = new Padding(12, 10, 12, 10),
            BackColor = Color.FromArgb(45, 45, 48)
        };
        controlsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));        // URL label
        // The URL box takes whatever width is left after the auto-sized labels and the fixed PIN
        // and button columns.
        controlsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));    // URL box
        controlsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));        // PIN label
        controlsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));   // PIN box
        controlsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));    // Run button

        _urlBox = new TextBox { Text = url, Dock = DockStyle.Fill, Margin = new Padding(4, 4, 12, 4), Font = new Font("Segoe UI", 10) };
        _pinBox = new TextBox { Text = pin, Dock = DockStyle.Fill, Margin = new Padding(4, 4, 12, 4), Font = new Font("Segoe UI", 10) };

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
        // RunTestsAsync disables this button for the length of a run, and a disabled button raises
        // no Click, so runs cannot overlap.
        _runButton.Click += async (s, e) => await RunTestsAsync();

        controlsPanel.Controls.Add(new Label { Text = "URL:", AutoSize = true, ForeColor = Color.White, Anchor = AnchorStyles.Left }, 0, 0);
        controlsPanel.Controls.Add(_urlBox, 1, 0);
        controlsPanel.Controls.Add(new Label { Text = "PIN:", AutoSize = true, ForeColor = Color.White, Anchor = AnchorStyles.Left }, 2, 0);
        controlsPanel.Controls.Add(_pinBox, 3, 0);
        controlsPanel.Controls.Add(_runButton, 4, 0);

        _outputBox = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            Font = new Font("Consolas", 9.5f),
            BackColor = Color.FromArgb(30, 30, 30),
            ForeColor = Color.FromArgb(200, 200, 200),
            WordWrap = false,
            BorderStyle = BorderStyle.None
        };

        _statusLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 28,
            Text = "  Ready. Press 'Run Tests' to begin.",
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.FromArgb(0, 122, 204),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9)
        };

        // Docked controls are laid out in reverse order of adding. The top panel and bottom status
        // bar therefore claim their edges first, and the Fill output box gets the space between
        // them.
        Controls.Add(_outputBox);
        Controls.Add(_statusLabel);
        Controls.Add(controlsPanel);
    }

    private async Task RunTestsAsync()
    {
        _runButton.Enabled = false;
        _outputBox.Clear();
        var baseUrl = _urlBox.Text.Trim().TrimEnd('/');
        _statusLabel.Text = $"  Testing {baseUrl} ...";
        Append($"PartyMode test against {baseUrl} at {DateTime.Now:HH:mm:ss}");

        var passed = 0;
        // This must match the number of CheckAsync calls below.
        const int total = 4;
        try
        {
            // The cookie container carries the party_session cookie from the login to the page check.
            using var handler = new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = true };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };

            if (await CheckAsync("GET /health", () => client.GetAsync(baseUrl + "/health"),
                    (response, body) => response.StatusCode == HttpStatusCode.OK && body.Contains("\"ok\"")))
                passed++;

            // The \b stops at the end of the name, so name=pin, name="pin" and name='pin' match
            // but name=pinned does not.
            if (await CheckAsync("GET / (login page)", () => client.GetAsync(baseUrl + "/"),
                    (response, body) => response.StatusCode == HttpStatusCode.OK && Regex.IsMatch(body, "name=[\"']?pin\\b")))
                passed++;

            // The PIN is read from the box once, when the form content is built for this run.
            var form = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("pin", _pinBox.Text) });
            // The check passes only on a 200 whose final path is not /login and whose body lacks
            // "Invalid PIN"; a login page shown again at /login fails it.
            if (await CheckAsync("POST /login", () => client.PostAsync(baseUrl + "/login", form),
                    (response, body) => response.StatusCode == HttpStatusCode.OK && FinalPath(response) != "/login" && !body.Contains("Invalid PIN")))
                passed++;

            // The check passes only if the request ends at /queue with the cookie set at login; a
            // redirect to any other path fails it.
            if (await CheckAsync("GET /queue (session)", () => client.GetAsync(baseUrl + "/queue"),
                    (response, body) => response.StatusCode == HttpStatusCode.OK && FinalPath(response) == "/queue"))
                passed++;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "PartyMode test failed");
            Append($"❌ {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // This runs after an exception as well, so the tally appears and the button is enabled
            // again.
            Append($"{passed}/{total} checks passed");
            _statusLabel.Text = $"  {passed}/{total} checks passed";
            _runButton.Enabled = true;
        }
    }

    /// <summary>
    /// Sends one request and lists its outcome. A request that throws counts as failed and the
    /// remaining checks still run.
    /// </summary>
    private async Task<bool> CheckAsync(string name, Func<Task<HttpResponseMessage>> send, Func<HttpResponseMessage, string, bool> isOk)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var response = await send();
            var body = await response.Content.ReadAsStringAsync();
            var ok = isOk(response, body);
            // A result line looks like "✅ GET /health → 200 OK at /health (35 ms): ...".
            Append($"{(ok ? "✅" : "❌")} {name} → {(int)response.StatusCode} {response.StatusCode} at {FinalPath(response)} ({stopwatch.ElapsedMilliseconds} ms): {Excerpt(body)}");
            return ok;
        }
        catch (Exception ex)
        {
            // GetBaseException reaches the innermost cause, such as the socket error wrapped in an
            // HttpRequestException.
            Append($"❌ {name} → {ex.GetType().Name}: {ex.GetBaseException().Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns the path of the last request after redirects, or an empty string when the response
    /// carries no request.
    /// </summary>
    private static string FinalPath(HttpResponseMessage response) => response.RequestMessage?.RequestUri?.AbsolutePath ?? "";

    /// <summary>
    /// The page title for HTML, otherwise the first 120 characters of the body on one line.
    /// </summary>
    private static string Excerpt(string body)
    {
        // The lazy .*? with Singleline takes the first title, even one that spans several lines.
        var title = Regex.Match(body, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        var text = title.Success ? $"<title>{title.Groups[1].Value.Trim()}</title>" : Regex.Replace(body, @"\s+", " ").Trim();
        // For example, a 200-character text becomes its first 120 characters plus "...", which is
        // 123 characters in all.
        return text.Length > 120 ? text.Substring(0, 120) + "..." : text;
    }

    private void Append(string line)
    {
        // The awaits in the click handler resume on the WinForms synchronization context, so this
        // call runs on the UI thread.
        _outputBox.AppendText(line + Environment.NewLine);
    }
}
