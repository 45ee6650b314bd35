/*
 * Drives the Settings tab of the running program end to end on the UI thread. Each test starts an
 * App, opens the tab with OpenSettings and sets controls found by their text, first item or range.
 * It then checks the stored settings, NLog levels, started programs, the PartyMode web server over
 * HTTP, the track cache or the registered hotkeys. Dialogs and message boxes block the click that
 * opens them, so WhenShown and MessageBoxes poll with 20 ms timers and act from inside the modal
 * loop. Work off the UI thread, such as HTTP requests, is awaited by pumping messages until a
 * condition holds or a time limit passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using QRCoder;
using RemoteViewer;
using RemoteViewer.Models;
using RemoteViewer.Networking;
using callevo.Data;
using callevo.Data.Entities;
using callevo.Services;
using callevo.UX;
using Xunit;

namespace callevo.Tests;

/// <summary>
/// The Settings tab's jobs, from the program's start (App): the toolbar, the General tab's
/// options, logging, custom hotkeys, PartyMode and its invite dialog, the Database tab. Message
/// boxes the code shows are answered by MessageBoxes.
/// </summary>
public class SettingsJobsTests
{
    [Fact]
    public void ToolbarSaveStoresTheOptionsAndResetRestoresTheDefaults() => UiThread.Run(() =>
    {
        using var app = new App();
        var settings = app.Services.GetRequiredService<AppSettings>();
        // A favourite is added so both outcomes show: Save keeps it (the Single check after
        // saving), and Reset clears it (the Empty check after resetting).
        settings.Favorites.Add(new ConnectionInfo { Host = "127.0.0.1", Port = 3000 });
        var view = OpenSettings(app);

        // Index 1 of the close-action list is stored as CloseAction.MinimizeToTray, as the check
        // on the loaded settings below confirms.
        Combo(app, view, "Ask every time").SelectedIndex = 1;
        Check(app, view, "Show track change notifications").Checked = true;
        Check(app, view, "Remember window size and position").Checked = false;
        using (var boxes = new MessageBoxes(DialogResult.OK))
        {
            Toolbar(app, view, "Save Settings").PerformClick();
            Assert.Equal(new[] { "Settings saved successfully!" }, boxes.Shown);
        }
        // AppSettings.Load reads the stored settings rather than the in-memory instance, so these
        // checks see only what Save wrote.
        var saved = AppSettings.Load();
        Assert.Equal((CloseAction?)CloseAction.MinimizeToTray, saved.RememberedCloseAction);
        Assert.True(saved.ShowNotifications);
        Assert.False(saved.RememberWindowPosition);
        Assert.Single(saved.Favorites);

        // The first box, the reset confirmation, gets Yes; the second, the confirmation that it is
        // done, gets OK. Hence two texts, the second being the done message.
        using (var boxes = new MessageBoxes(DialogResult.Yes, DialogResult.OK))
        {
            Toolbar(app, view, "Reset to Defaults").PerformClick();
            Assert.Equal(2, boxes.Shown.Count);
            Assert.Equal("Settings have been reset to defaults.", boxes.Shown[1]);
        }
        saved = AppSettings.Load();
        Assert.True(saved.RememberWindowPosition);
        Assert.Empty(saved.Favorites);
        // The tabs show the values now stored.
        Assert.True(Check(app, view, "Remember window size and position").Checked);

        settings.RememberedCloseAction = CloseAction.Exit;
    });

    [Fact]
    public void AutoConnectAndCloseActionOptionsTakeEffect() => UiThread.Run(() =>
    {
        // The player listens on its own port, and the App is pointed at that port so every
        // connection the program makes lands there.
        using var player = new FakePlayer();
        using var app = new App(player.Port);
        var service = app.Services.GetRequiredService<IAutoConnectionService>();
        var view = OpenSettings(app);

        // Auto-connect on, 1 s delay: the next run (as at start) reaches the player within ~1 s.
        Check(app, view, "Enable auto-connection on startup").Checked = true;
        // The boxes are told apart by range: 1..30 is the delay in seconds and 1..10 the retry
        // count. Setting 1 and 2 is expected to be stored as (true, 1, 2).
        Numeric(app, view, 1, 30).Value = 1;
        Numeric(app, view, 1, 10).Value = 2;
        Assert.True(service.IsEnabled);
        var saved = AppSettings.Load();
        Assert.Equal((true, 1, 2), (saved.AutoConnect, saved.AutoConnectDelaySeconds, saved.AutoConnectMaxRetries));
        // The returned task is discarded; the pump below runs the UI messages and waits up to 3000
        // ms for the player to receive "init".
        _ = service.InitializeAsync();
        Assert.True(app.Pump(() => player.Got("init"), 3000), "auto-connected");

        Check(app, view, "Enable auto-connection on startup").Checked = false;
        Assert.False(service.IsEnabled);
        Assert.False(AppSettings.Load().AutoConnect);

        // "Always minimize to tray": closing hides the window and leaves the tray icon.
        Combo(app, view, "Ask every time").SelectedIndex = 1;
        // With minimize-to-tray selected, Close must hide the window rather than dispose it. The
        // 100 ms pump has a condition that is never true, so it only lets the close messages run.
        app.Window.Close();
        app.Pump(() => false, 100);
        Assert.False(app.Window.IsDisposed);
        Assert.False(app.Window.Visible);
        Assert.True(app.Services.GetRequiredService<ISystemTrayManager>().NotifyIcon.Visible);
        Combo(app, view, "Ask every time").SelectedIndex = 2;
    });

    [Fact]
    public void LoggingToggleAndLevelReconfigureNLogLive() => UiThread.Run(() =>
    {
        using var app = new App();
        using var logging = new ProgramLogging();
        var view = OpenSettings(app);
        // The probe logger's Is*Enabled flags show which levels NLog applies after each change on
        // the tab.
        var logger = NLog.LogManager.GetLogger("callevo.Services.SettingsJobsProbe");

        Check(app, view, "Enable detailed logging").Checked = true;
        Assert.True(logger.IsInfoEnabled);
        Assert.Contains("Detailed logging ENABLED", File.ReadAllText(logging.LogFile));

        // The level list is the combo whose first item is "Trace". Choosing Error must turn Warn
        // off and leave Error on.
        Combo(app, view, "Trace").SelectedItem = "Error";
        Assert.False(logger.IsWarnEnabled);
        Assert.True(logger.IsErrorEnabled);
        Combo(app, view, "Trace").SelectedItem = "Debug";
        Assert.True(logger.IsDebugEnabled);

        // Turning detailed logging off must drop Info and still keep Warn, so errors and warnings
        // are still written.
        Check(app, view, "Enable detailed logging").Checked = false;
        Assert.False(logger.IsInfoEnabled);
        Assert.True(logger.IsWarnEnabled);
    });

    [Fact]
    public void OpenLogFolderAndViewLogStartExplorerAndNotepad() => UiThread.Run(() =>
    {
        using var app = new App();
        using var logging = new ProgramLogging();
        // While this is alive, starting explorer.exe or notepad.exe runs a recording script that
        // appends "name arguments" to a file, so the test can read the exact command lines.
        using var programs = new RecordedPrograms("explorer.exe", "notepad.exe");
        var view = OpenSettings(app);

        app.Find<Button>(view, b => b.Text == "Open Log Folder").PerformClick();
        app.Find<Button>(view, b => b.Text == "View Current Log").PerformClick();

        // The programs start outside the UI thread's control, so the test pumps until both lines
        // appear in the record.
        Assert.True(app.Pump(() => programs.Started.Count == 2), "both programs started");
        Assert.Contains("explorer.exe " + Path.GetDirectoryName(logging.LogFile), programs.Started);
        Assert.Contains("notepad.exe " + logging.LogFile, programs.Started);
    });

    [Fact]
    public void PartyModeToggleStartsAndStopsTheWebServer() => UiThread.Run(() =>
    {
        using var app = new App();
        // Free loopback port with firewall rules off. Page 3 of the inner tabs holds the PartyMode
        // options.
        var port = PreparePartyMode(app);
        var view = OpenSettings(app, 3);
        var toggle = Check(app, view, "Enable PartyMode web server");

        toggle.Checked = true;
        // The server starts asynchronously, so /health is polled until it returns 200. The status
        // bar label must then be visible.
        Assert.True(app.Pump(() => Get(app, $"http://127.0.0.1:{port}/health") == HttpStatusCode.OK), "server up");
        Assert.True(app.Field<ToolStripStatusLabel>(app.Window, "partyModeStatusLabel").Visible);

        toggle.Checked = false;
        Assert.True(app.Pump(() => !app.Field<ToolStripStatusLabel>(app.Window, "partyModeStatusLabel").Visible), "stopped");
        // Null from Get means no server answered, because the request failed or timed out.
        Assert.Null(Get(app, $"http://127.0.0.1:{port}/health"));
    });

    [Fact]
    public void PartyInviteShowsTheTokenQrAndRegenerateReplacesPinAndToken() => UiThread.Run(() =>
    {
        using var app = new App();
        var port = PreparePartyMode(app);
        var settings = app.Services.GetRequiredService<AppSettings>();
        var view = OpenSettings(app, 3);
        Check(app, view, "Enable PartyMode web server").Checked = true;
        var oldPin = settings.PartyModePin;
        string oldUrl = "", newUrl = "";

        // Yes answers the regenerate confirmation and OK the following notice. Any later box gets
        // Cancel.
        using var boxes = new MessageBoxes(DialogResult.Yes, DialogResult.OK);
        // The script must be registered before the click, because PerformClick does not return
        // until the dialog closes.
        var failure = WhenShown<PartyInviteDialog>(dialog =>
        {
            oldUrl = app.Field<string>(dialog, "_currentUrlWithToken");
            // The invite URL uses the configured hostname and port, with the token in the t query
            // parameter.
            Assert.StartsWith($"http://{settings.PartyModeHostname}:{port}/?t=", oldUrl);
            // The QR picture must encode exactly this URL, module for module.
            AssertQrHolds(oldUrl, app.Field<PictureBox>(dialog, "_qrPictureBox").Image);

            app.Find<Button>(dialog, b => b.Text == "Regenerate").PerformClick();
            newUrl = app.Field<string>(dialog, "_currentUrlWithToken");
            Assert.Equal(settings.PartyModePin, app.Field<Label>(dialog, "_lblPinValue").Text);
            AssertQrHolds(newUrl, app.Field<PictureBox>(dialog, "_qrPictureBox").Image);

            // Copy grabs the dialog from the screen onto the clipboard (reading it back under Mono's
            // X11 clipboard can block, so only the outcome the dialog shows is checked).
            app.Find<Button>(dialog, b => b.Text == "Copy").PerformClick();
            Assert.Equal("Configure Party Invite - Copied!", dialog.Text);
        });
        app.Find<Button>(view, b => b.Text == "Configure Party Invite").PerformClick();
        // The script's exception is rethrown here, after the dialog has closed, keeping its
        // original stack trace.
        if (failure.Value != null) ExceptionDispatchInfo.Capture(failure.Value).Throw();
        Assert.NotEqual("", oldUrl);

        // The first text is the regenerate confirmation. Only the notice may follow, so an error
        // box from Copy would fail the check.
        Assert.Equal(new[] { "PIN regenerated. Share the new QR code with guests." }, boxes.Shown.Skip(1)); // no copy error
        // The new PIN has eight digits and no leading zero; for example, 10000000 matches and
        // 01234567 does not.
        Assert.Matches("^[1-9][0-9]{7}$", settings.PartyModePin);
        Assert.NotEqual(oldPin, settings.PartyModePin);
        Assert.Equal(settings.PartyModePin, AppSettings.Load().PartyModePin);
        Assert.NotNull(app.Find<Label>(view, l => l.Text == "PIN: " + settings.PartyModePin));

        // The running server: the new token and PIN log in (redirect), the old ones get the login page.
        string Local(string url) => url.Replace(settings.PartyModeHostname, "127.0.0.1");
        Assert.True(app.Pump(() => Get(app, $"http://127.0.0.1:{port}/health") == HttpStatusCode.OK), "server up");
        // A valid token or PIN is answered with a redirect. A stale one gets the login page itself
        // (200), since auto-redirect is off.
        Assert.Equal(HttpStatusCode.Redirect, Get(app, Local(newUrl)));
        Assert.Equal(HttpStatusCode.OK, Get(app, Local(oldUrl)));
        Assert.Equal(HttpStatusCode.Redirect, Get(app, $"http://127.0.0.1:{port}/login", settings.PartyModePin));
        Assert.Equal(HttpStatusCode.OK, Get(app, $"http://127.0.0.1:{port}/login", oldPin));
        Check(app, view, "Enable PartyMode web server").Checked = false;
        Assert.True(app.Pump(() => !app.Field<ToolStripStatusLabel>(app.Window, "partyModeStatusLabel").Visible), "stopped");
    });

    [Fact]
    public void DatabaseTabRefreshesRemovesDuplicatesAndResets() => UiThread.Run(() =>
    {
        using var app = new App();
        // Emptying the cache first makes the stats start from "Tracks: 0".
        DatabaseUtilities.ClearLibraryCacheAsync().GetAwaiter().GetResult();
        var view = OpenSettings(app, 4);
        var stats = app.Find<TextBox>(view, t => t.Multiline && t.ReadOnly);
        // The stats text fills in asynchronously, so it is polled. The current text serves as the
        // failure message.
        Assert.True(app.Pump(() => stats.Text.Contains("Tracks: 0")), stats.Text);
        // Two entries are identical, so removing duplicates should leave 2 of the 3.
        AddTracks(app, Track("Low Tide", 1), Track("Low Tide", 1), Track("Paper Boats", 2));

        app.Find<Button>(view, b => b.Text == "🔄 Refresh Stats").PerformClick();
        Assert.True(app.Pump(() => stats.Text.Contains("Tracks: 3")), stats.Text);

        using (var boxes = new MessageBoxes(DialogResult.OK))
        {
            app.Find<Button>(view, b => b.Text == "🧹 Remove").PerformClick();
            // Both the notice and the refreshed count are awaited. On failure, the shown texts and
            // the stats are printed.
            Assert.True(app.Pump(() => boxes.Shown.Count == 1 && stats.Text.Contains("Tracks: 2")), string.Join("|", boxes.Shown) + stats.Text);
            Assert.Equal("Duplicate entries have been removed from the database.", boxes.Shown[0]);
        }

        // Reset: confirmed, restart declined. The running app goes on with the new, empty file.
        using (var boxes = new MessageBoxes(DialogResult.Yes, DialogResult.No))
        {
            // The first box confirms the reset and gets Yes. The second offers a restart and gets
            // No, so the app keeps running.
            app.Find<Button>(view, b => b.Text == "⚠️ Reset").PerformClick();
            Assert.Equal(2, boxes.Shown.Count);
        }
        // The count is read straight from the database, not from the tab. Adding one track
        // afterwards shows that the running app can still write to the new file.
        Assert.Equal(0, DatabaseUtilities.GetStatsAsync().GetAwaiter().GetResult().TrackCount);
        AddTracks(app, Track("Crossing", 3));
        Assert.Equal(1, DatabaseUtilities.GetStatsAsync().GetAwaiter().GetResult().TrackCount);
    });

    [Fact]
    public void CustomizedHotkeysAreRegisteredAndReachThePlayerUnlessTurnedOff() => UiThread.Run(() =>
    {
        using var player = new StandIn();
        JObject saved;
        using (var app = new App(player.Port))
        {
            // Connecting first is needed so hotkey actions have a player to reach.
            app.Click(app.NowPlaying, "btnConnect");
            Assert.True(app.Pump(() => app.Services.GetRequiredService<SocketClient>().IsConnected), "connected");
            var view = OpenSettings(app, 1);
            // For each action, the row is selected and Ctrl+Alt+key is sent into the dialog's key
            // box. Saving then closes the dialog with both combinations.
            var failure = WhenShown<HotkeyCustomizationDialog>(dialog =>
            {
                var list = app.Find<ListView>(dialog, l => true);
                foreach (var (name, key) in new[] { ("Play/Pause", Keys.P), ("Next Track", Keys.N) })
                {
                    list.Items.Cast<ListViewItem>().Single(i => i.Text == name).Selected = true;
                    app.Raise(app.Find<TextBox>(dialog, t => true), "OnKeyDown", new KeyEventArgs(key | Keys.Control | Keys.Alt));
                }
                app.Find<Button>(dialog, b => b.Text.Contains("Save")).PerformClick();
            });
            app.Find<Button>(view, b => b.Text.Contains("Customize Hotkeys")).PerformClick();
            if (failure.Value != null) ExceptionDispatchInfo.Capture(failure.Value).Throw();

            // Without a restart: each combination is registered, and its WM_HOTKEY reaches the player.
            var hotkeys = app.Services.GetRequiredService<IGlobalHotkeyManager>().GetRegisteredHotkeys();
            foreach (var (key, context) in new[] { (Keys.P, "playerplaypause"), (Keys.N, "playernext") })
            {
                // The registered id is found by key and modifiers, so the test does not depend on
                // the order in which ids were handed out.
                var id = hotkeys.Single(h => h.Value.Key == key && h.Value.Modifiers == (ModifierKeys.Control | ModifierKeys.Alt)).Key;
                // 0x0312 is WM_HOTKEY, whose wParam carries the registered hotkey id. It is
                // delivered straight to the main window's WndProc.
                app.Raise(app.Window, "WndProc", Message.Create(app.Window.Handle, 0x0312, (IntPtr)id, IntPtr.Zero));
                // Exactly one command with the action's context string must reach the player per
                // hotkey.
                Assert.True(app.Pump(() => player.Received(context).Count == 1), context);
            }

            Check(app, view, "Enable Global Hotkeys").Checked = false;
            using (new MessageBoxes(DialogResult.OK))
                Toolbar(app, view, "Save Settings").PerformClick();
            // The saved JSON is read while the first app still exists. The second app is then
            // started from this snapshot.
            saved = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "settings.json")));
        }

        // Started again with the saved settings: nothing is registered.
        using var restarted = new App(player.Port, saved);
        Assert.Empty(restarted.Services.GetRequiredService<IGlobalHotkeyManager>().GetRegisteredHotkeys());
    });

    #region Harness

    /// <summary>
    /// Auto-redirect is off so a 302 shows up as Redirect instead of being followed. Cookies are
    /// off so a login in one call cannot carry a session into the next.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        // Each request ends within 5 s, which keeps it inside the 10 s pump in Get.
        Timeout = TimeSpan.FromSeconds(5)
    };

    /// <summary>The Settings tab, on its inner tab <paramref name="page"/> (0 General … 3 Firewall, 4 Database).</summary>
    private static SettingsView OpenSettings(App app, int page = 0)
    {
        // The Settings page is index 4 of the main tab control, and its first control is the
        // SettingsView.
        app.Window.NavigateToTab(4);
        var view = (SettingsView)app.Field<TabControl>(app.Window, "mainTabControl").TabPages[4].Controls[0];
        app.Field<TabControl>(view, "tabControl").SelectedIndex = page;
        return view;
    }

    private static CheckBox Check(App app, Control view, string text) => app.Find<CheckBox>(view, c => c.Text == text);

    /// <summary>
    /// Combos are identified by their first item, for example "Trace" for the log level list or
    /// "Ask every time" for the close action.
    /// </summary>
    private static ComboBox Combo(App app, Control view, string firstItem) =>
        app.Find<ComboBox>(view, c => c.Items.Count > 0 && c.Items[0].ToString() == firstItem);

    /// <summary>The number box with this range (auto-connect delay 1..30, retries 1..10).</summary>
    private static NumericUpDown Numeric(App app, Control view, int min, int max) =>
        app.Find<NumericUpDown>(view, n => n.Minimum == min && n.Maximum == max);

    /// <summary>
    /// EndsWith lets an item's text carry leading characters before the given words. Single throws
    /// if no item matches, or if more than one does.
    /// </summary>
    private static ToolStripItem Toolbar(App app, SettingsView view, string text) =>
        app.Field<ToolStrip>(view, "toolStrip").Items.Cast<ToolStripItem>().Single(i => i.Text.EndsWith(text));

    /// <summary>A free loopback port for the web server, and no firewall rules on start.</summary>
    private static int PreparePartyMode(App app)
    {
        // Binding port 0 lets the OS pick a free port. The listener is stopped right away so the
        // web server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var settings = app.Services.GetRequiredService<AppSettings>();
        settings.PartyModePort = port;
        // Automatic firewall rules are turned off so starting the server does not try to change
        // the firewall.
        settings.PartyModeAutoFirewall = false;
        return port;
    }

    /// <summary>GET, or POST pin=<paramref name="pin"/>; the status code, or null when nothing answers.</summary>
    private static HttpStatusCode? Get(App app, string url, string? pin = null)
    {
        // The request runs on the thread pool so its continuations never need the blocked UI
        // thread.
        var request = Task.Run(async () =>
        {
            try
            {
                var response = pin == null ? await Http.GetAsync(url)
                    : await Http.PostAsync(url, new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("pin", pin) }));
                return (HttpStatusCode?)response.StatusCode;
            }
            catch (Exception)
            {
                // Any failure, such as a refused connection or a timeout, means nothing answered
                // and becomes null.
                return null;
            }
        });
        // Messages are pumped until the task completes, for at most 10 s. The client's 5 s timeout
        // normally ends the task sooner.
        app.Pump(() => request.IsCompleted, 10000);
        return request.Result;
    }

    private static void AssertQrHolds(string text, System.Drawing.Image? shown)
    {
        // A reference QR code is built from the same text at error-correction level M and 10
        // pixels per module. The shown image must match its size.
        using var data = new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        using var expected = new System.Drawing.Bitmap(new MemoryStream(new PngByteQRCode(data).GetGraphic(10)));
        var actual = Assert.IsAssignableFrom<System.Drawing.Bitmap>(shown);
        Assert.Equal(expected.Size, actual.Size);
        // One pixel is sampled at the centre of each 10-pixel module, and the two images must
        // agree on dark or light. For example, the module spanning x 20..29 is sampled at x 25.
        for (var x = 5; x < expected.Width; x += 10)
            for (var y = 5; y < expected.Height; y += 10)
                Assert.Equal(expected.GetPixel(x, y).GetBrightness() < 0.5, actual.GetPixel(x, y).GetBrightness() < 0.5);
    }

    /// <summary>
    /// The track number is padded to two digits in the path: Track("Low Tide", 1) gives "/music/The
    /// Lanterns/01 Low Tide.mp3".
    /// </summary>
    private static CachedTrack Track(string title, int trackNo) => new CachedTrack
    {
        Src = $"/music/The Lanterns/{trackNo:D2} {title}.mp3",
        Title = title, Artist = "The Lanterns", Album = "Harbor Lights", TrackNo = trackNo, DiscNo = 1, Duration = 180000
    };

    private static void AddTracks(App app, params CachedTrack[] tracks)
    {
        // A fresh scope gives its own context. It is disposed after SaveChanges so no tracked
        // entities linger.
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();
        db.CachedTracks.AddRange(tracks);
        db.SaveChanges();
    }

    /// <summary>
    /// Runs <paramref name="script"/> once a <typeparamref name="T"/> is shown (from inside its modal
    /// loop), then closes it; the returned box holds what the script threw.
    /// </summary>
    private static StrongBox<Exception?> WhenShown<T>(Action<T> script) where T : Form
    {
        var failure = new StrongBox<Exception?>();
        // The timer fires on the UI thread, and it keeps firing while a modal dialog runs its own
        // message loop.
        var timer = new Timer { Interval = 20 };
        timer.Tick += (s, e) =>
        {
            // Only a visible form counts, so the script acts on a dialog that has already been
            // shown.
            var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
            if (form == null) return;
            // The timer is disposed before the script runs, so it fires only once even if the
            // script pumps messages, for example while a message box is shown.
            timer.Dispose();
            // The form is closed even when the script throws, so the modal loop ends and the
            // opening click returns.
            try { script(form); }
            catch (Exception ex) { failure.Value = ex; }
            finally { form.Close(); }
        };
        timer.Start();
        return failure;
    }

    /// <summary>
    /// A reference holder that lets the timer callback hand the script's exception back to the
    /// test.
    /// </summary>
    private sealed class StrongBox<TValue>
    {
        public TValue Value = default!;
    }

    /// <summary>
    /// Answers each message box the code shows with the next of the given buttons and keeps its text.
    /// </summary>
    private sealed class MessageBoxes : IDisposable
    {
        /// <summary>
        /// The timer polls every 20 ms for message boxes that have appeared.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 20 };
        private readonly Queue<DialogResult> _answers;
        /// <summary>
        /// The answered set stops a box still visible on the next tick from being counted and
        /// answered twice.
        /// </summary>
        private readonly HashSet<Form> _answered = new HashSet<Form>();

        public List<string> Shown { get; } = new List<string>();

        public MessageBoxes(params DialogResult[] answers)
        {
            _answers = new Queue<DialogResult>(answers);
            _timer.Tick += (s, e) =>
            {
                // Boxes are picked by the form type name "MessageBoxForm". _answered.Add returns
                // false for boxes already handled, which filters them out.
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible && _answered.Add(f)).ToList())
                {
                    // The private msgbox_text field holds the box's message. The texts are kept in
                    // the order the boxes appeared.
                    Shown.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box));
                    // Setting DialogResult closes the modal box with that button. Once the queue
                    // is empty, every further box gets Cancel.
                    box.DialogResult = _answers.Count > 0 ? _answers.Dequeue() : DialogResult.Cancel;
                }
            };
            _timer.Start();
        }

        /// <summary>
        /// Disposing stops the polling. Boxes shown after that get no answer.
        /// </summary>
        public void Dispose() => _timer.Dispose();
    }

    /// <summary>
    /// The logging Program.Main sets up: a file target in a logs folder beside the entry program
    /// (here the test host's, so the folder is removed again if it was made here).
    /// </summary>
    private sealed class ProgramLogging : IDisposable
    {
        /// <summary>
        /// The NLog configuration in place at construction is captured first so Dispose can put it
        /// back.
        /// </summary>
        private readonly NLog.Config.LoggingConfiguration? _previous = NLog.LogManager.Configuration;
        /// <summary>
        /// The folder is noted as missing before ConfigureLogging runs, so Dispose deletes only a
        /// folder this instance caused to exist.
        /// </summary>
        private readonly bool _madeFolder = !Directory.Exists(Path.Combine(Application.StartupPath, "logs"));

        public string LogFile { get; } = Path.Combine(Application.StartupPath, "logs", "callevo.log");

        public ProgramLogging()
        {
            // The program's private static ConfigureLogging is invoked through reflection, so the
            // tests exercise the real logging setup.
            typeof(TabbedMainForm).Assembly.GetType("callevo.Program")!
                .GetMethod("ConfigureLogging", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
            // NLog's internal logger is silenced and sent nowhere, so its own diagnostics do not
            // mix into test output or files.
            NLog.Common.InternalLogger.LogLevel = NLog.LogLevel.Off;
            NLog.Common.InternalLogger.LogToConsole = false;
            NLog.Common.InternalLogger.LogFile = null;
        }

        public void Dispose()
        {
            NLog.LogManager.Configuration = _previous;
            if (_madeFolder) Directory.Delete(Path.GetDirectoryName(LogFile)!, true);
        }
    }

    /// <summary>
    /// Stand-ins for Windows programs, first on PATH, that record how they were started.
    /// </summary>
    private sealed class RecordedPrograms : IDisposable
    {
        /// <summary>
        /// A unique temporary folder per instance keeps parallel or repeated runs from sharing one
        /// record.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "programs-" + Guid.NewGuid().ToString("N"));
        private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

        public RecordedPrograms(params string[] names)
        {
            Directory.CreateDirectory(_dir);
            foreach (var name in names)
            {
                var script = Path.Combine(_dir, name);
                // Each script appends its name and arguments as one line. For example,
                // explorer.exe started with /x/logs records "explorer.exe /x/logs".
                File.WriteAllText(script, $"#!/bin/sh\necho \"{name} $*\" >> \"{_dir}/started\"\n");
                // The script needs the execute bit before it can run through PATH lookup. The call
                // waits so the bit is set before PATH changes.
                System.Diagnostics.Process.Start("chmod", $"+x \"{script}\"")!.WaitForExit();
            }
            // The folder is put ahead of the old PATH, so these scripts are found before any real
            // program with the same name.
            Environment.SetEnvironmentVariable("PATH", _dir + Path.PathSeparator + _path);
        }

        /// <summary>
        /// Nothing has been started until the record file exists, so a missing file reads as an
        /// empty list.
        /// </summary>
        public List<string> Started => File.Exists(Path.Combine(_dir, "started")) ? File.ReadAllLines(Path.Combine(_dir, "started")).ToList() : new List<string>();

        public void Dispose()
        {
            // PATH is restored to its captured value before the folder and its scripts are
            // deleted.
            Environment.SetEnvironmentVariable("PATH", _path);
            Directory.Delete(_dir, true);
        }
    }

    #endregion
}
