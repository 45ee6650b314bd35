/*
 * Drives the main window's start-up jobs on the shared UI thread: each test builds an App against
 * a FakePlayer, a StandIn or no player, presses keys and controls, and pumps messages until a
 * condition holds or a time limit runs out. Modal dialogs block the caller, so WhileModal starts a
 * timer before opening one; the timer runs the test's async drive code inside the dialog's own
 * message loop, and Until polls there without blocking it. MessageBoxes closes Mono's message box
 * forms as they appear and records them. Minimize sets X11 window-manager state through libX11.
 * One test calls ProtocolTester's private methods by reflection against a bare TcpListener.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using RemoteViewer;
using RemoteViewer.Networking;
using callevo.Data.Repositories;
using callevo.Services;
using callevo.Testing;
using callevo.UX;
using callevo.ViewModels;
using Xunit;

namespace callevo.Tests;

/// <summary>
/// Main-window jobs from the program's start: window geometry, minimize to tray and the tray menu,
/// the server-instance warning, the Playlists tab, lyrics, the log window, the protocol test dialog
/// and the UI gallery. Modal boxes and dialogs are driven from a timer that ticks inside their
/// message loop.
/// </summary>
public class WindowJobsTests
{
    /// <summary>
    /// The first case is a rectangle on screen that must be restored exactly; the second has left
    /// 5000, which is on no screen, so only the size may survive.
    /// </summary>
    [Theory]
    [InlineData(60, 40, true)]
    [InlineData(5000, 40, false)]
    public void WindowGeometryIsRestoredAtStartAndSavedWhenMovedOrResized(int left, int top, bool onScreen) => UiThread.Run(() =>
    {
        using var app = new App(settings: new JObject { ["WindowLeft"] = left, ["WindowTop"] = top, ["WindowWidth"] = 950, ["WindowHeight"] = 700 });

        // A saved rectangle on no screen keeps only its size; the window is centred instead.
        Assert.Equal(new Size(950, 700), app.Window.Size);
        // For (60, 40) the location must equal the saved point; for (5000, 40) it must differ.
        Assert.Equal(onScreen, app.Window.Location == new Point(left, top));

        // Moving and resizing the live window must be enough to persist the new geometry, with no
        // close or explicit save.
        app.Window.Location = new Point(90, 50);
        app.Window.Size = new Size(820, 640);
        // The condition is never true, so this only pumps messages until the limit, giving the
        // save time to happen.
        app.Pump(() => false, 100);
        // Loading settings afresh proves the values reached storage, not just the in-memory
        // object.
        var saved = AppSettings.Load();
        Assert.Equal((90, 50, 820, 640), (saved.WindowLeft, saved.WindowTop, saved.WindowWidth, saved.WindowHeight));
    });

    [Fact]
    public void MinimizingHidesTheWindowToTheTrayWhoseMenuReachesThePlayer() => UiThread.Run(() =>
    {
        using var player = new FakePlayer();
        using var app = new App(player.Port);
        app.Click(app.NowPlaying, "btnConnect");
        Assert.True(app.Pump(() => player.Got("init")), "handshake");
        var tray = app.Services.GetRequiredService<ISystemTrayManager>();
        var settings = app.Services.GetRequiredService<AppSettings>();

        // With MinimizeToTray off, minimizing must leave the window shown and the tray icon
        // hidden; restoring afterwards resets the state for the next case.
        settings.MinimizeToTray = false;
        Minimize(app, true);
        Assert.True(app.Window.Visible);
        Assert.False(tray.NotifyIcon.Visible);
        Minimize(app, false);

        settings.MinimizeToTray = true;
        Minimize(app, true);
        // Hiding follows the state change read from the window manager, so this is polled rather
        // than checked at once.
        Assert.True(app.Pump(() => !app.Window.Visible && tray.NotifyIcon.Visible), "hidden to the tray");
        var menu = tray.NotifyIcon.ContextMenuStrip.Items;
        // Menu items 2, 3 and 4 must each send their command, checked by the player receiving that
        // context.
        foreach (var (item, context) in new[] { (2, "playerplaypause"), (3, "playerprevious"), (4, "playernext") })
        {
            menu[item].PerformClick();
            Assert.True(app.Pump(() => player.Got(context)), context);
        }

        // Show: the window manager lifts the minimized state when the window asks to be restored.
        Minimize(app, false);
        // Item 6 restores the window from the tray.
        menu[6].PerformClick();
        Assert.True(app.Window.Visible);
        Assert.Equal(FormWindowState.Normal, app.Window.WindowState);
        Assert.False(tray.NotifyIcon.Visible);

        // Exit closes the window without asking and lets go of the player and the tray.
        menu[8].PerformClick();
        // Item 8 exits; disposal is asynchronous, so it is polled.
        Assert.True(app.Pump(() => app.Window.IsDisposed), "exited");
        // The tray manager drops its icon on exit rather than leaving it hidden.
        Assert.Null(tray.NotifyIcon);
        Assert.False(app.Services.GetRequiredService<SocketClient>().IsConnected);
    });

    [Fact]
    public void ANewPluginInstanceIdShowsTheServerInstanceChangedWarning() => UiThread.Run(() =>
    {
        using var player = new FakePlayer();
        using var app = new App(player.Port);
        using var boxes = new MessageBoxes();
        app.Click(app.NowPlaying, "btnConnect");
        Assert.True(app.Pump(() => player.Got("init")), "handshake");
        var settings = app.Services.GetRequiredService<AppSettings>();

        // The first id is remembered for this player; the same id again is no change.
        player.Send("{\"context\":\"plugininstanceid\",\"data\":\"aaaa1111-0000-4000-8000-000000000001\"}");
        // The same id twice must count as one id and raise no warning.
        player.Send("{\"context\":\"plugininstanceid\",\"data\":\"aaaa1111-0000-4000-8000-000000000001\"}");
        Assert.True(app.Pump(() => settings.LastConnection!.InstanceId == "aaaa1111-0000-4000-8000-000000000001"), "first id kept");
        // A fixed wait so a late warning would already be visible before asserting that none was
        // shown.
        app.Pump(() => false, 300);
        Assert.Empty(boxes.Seen);

        // The player was restarted and reports a new instance.
        player.Send("{\"context\":\"plugininstanceid\",\"data\":\"bbbb2222-0000-4000-8000-000000000002\"}");
        // A different id must raise exactly one warning, which MessageBoxes closes and records.
        Assert.True(app.Pump(() => boxes.Seen.Count > 0), "warning shown");
        Assert.StartsWith("Server Instance Changed: The MusicBee server instance has changed.", boxes.Seen.Single());
        // Each id is shortened to its part before the first dash, e.g. "aaaa1111-0000-…" shows as
        // "aaaa1111".
        Assert.Contains("Previous: aaaa1111\nCurrent: bbbb2222", boxes.Seen.Single());
        // The new id replaces the old one in saved settings.
        Assert.Equal("bbbb2222-0000-4000-8000-000000000002", AppSettings.Load().LastConnection!.InstanceId);
    });

    [Fact]
    public void PlaylistsTabLoadsTheStandInsPlaylistsAndPlaysOrQueuesThem() => UiThread.Run(() =>
    {
        using var player = new StandIn(library: StandInLibrary);
        using var app = new App(player.Port);
        // Ctrl+3 selects the third tab, index 2, which holds the playlist view as its first
        // control.
        app.Key(Keys.Control | Keys.D3);
        var view = (PlaylistView)app.Field<TabControl>(app.Window, "mainTabControl").TabPages[2].Controls[0];
        var tree = app.Field<TreeView>(view, "treePlaylists");
        // Before any connection the tree holds a single node carrying the offline message.
        Assert.True(app.Pump(() => tree.Nodes.Count == 1 && tree.Nodes[0].Text == "Not connected to MusicBee"), "offline message");

        // The header buttons sit on the header, so the user can reach refresh.
        var refresh = app.Field<Button>(view, "btnRefresh");
        // The button's container must end within the header's client width; its right edge at
        // least its width also means its left is not negative.
        Assert.InRange(refresh.Parent.Right, refresh.Parent.Width, app.Field<Panel>(view, "pnlTop").ClientSize.Width);

        // Ctrl+1 goes back to the tab with the Connect button.
        app.Key(Keys.Control | Keys.D1);
        app.Click(app.NowPlaying, "btnConnect");
        Assert.True(app.Pump(() => app.Services.GetRequiredService<SocketClient>().IsConnected), "connected");
        app.Key(Keys.Control | Keys.D3);
        // Selecting the tab while connected loads the playlists, giving two top-level nodes.
        Assert.True(app.Pump(() => tree.Nodes.Count == 2), "playlists loaded on selecting the tab");
        refresh.PerformClick();
        // Two playlistlist requests are expected: one from selecting the tab and one from refresh;
        // "Evening" must have one child.
        Assert.True(app.Pump(() => player.Received("playlistlist").Count == 2 && tree.Nodes.Count == 2 && tree.Nodes[1].Nodes.Count == 1), "playlists refreshed");
        // "Evening" is a folder holding "Quiet Jazz"; "Road Trip" sits at top level.
        Assert.Equal(new[] { "Road Trip", "Evening", "Quiet Jazz" }, new[] { tree.Nodes[0].Text, tree.Nodes[1].Text, tree.Nodes[1].Nodes[0].Text });

        // Each row is the node to select, the link to click, the context the player must receive
        // and the playlist path that must be its data.
        foreach (var (node, link, context, url) in new[]
        {
            (tree.Nodes[0], "lnkPlayNow", "playlistplay", @"Playlists\Road Trip.m3u"),
            (tree.Nodes[1].Nodes[0], "lnkQueueNext", "playlistqueuenext", @"Playlists\Evening\Quiet Jazz.m3u"),
            (tree.Nodes[1].Nodes[0], "lnkAddToQueue", "playlistqueue", @"Playlists\Evening\Quiet Jazz.m3u")
        })
        {
            // The links act on the selected node, so it is selected first.
            tree.SelectedNode = node;
            var label = app.Field<LinkLabel>(view, link);
            // Raises the label's link-clicked handler with its first link, as a click on the link
            // would.
            app.Raise(label, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(label.Links[0]));
            Assert.True(app.Pump(() => player.Received(context).Any(d => (string?)d == url)), context);
        }
        // The title reports the last action, adding "Evening\Quiet Jazz" to the queue.
        Assert.Equal("📋 Playlists - Evening\\Quiet Jazz added to queue", app.Field<Label>(view, "lblTitle").Text);
    });

    [Fact]
    public void LyricsDialogShowsTheStandInsLyricsAndSavesEdits() => UiThread.Run(() =>
    {
        using var player = new StandIn(library: StandInLibrary);
        using var app = new App(player.Port);
        using var boxes = new MessageBoxes();
        app.Click(app.NowPlaying, "btnConnect");
        Assert.True(app.Pump(() => app.Field<Label>(app.NowPlaying, "lblTitle").Text == "Low Tide"), "track shown");

        // The lyrics dialog is modal, so the checks run inside its loop.
        WhileModal(() => app.Click(app.NowPlaying, "btnLyrics"), async () =>
        {
            var dialog = Application.OpenForms.OfType<LyricsDialog>().Single();
            var text = app.Field<RichTextBox>(dialog, "txtLyrics");
            Assert.Equal("The Lanterns - Low Tide", app.Field<Label>(dialog, "lblTrackInfo").Text);

            // Source "MusicBee": the player's own lyrics for the track.
            app.Field<Button>(dialog, "btnFetch").PerformClick();
            await Until(() => text.Text.StartsWith("The water pulls away from the pier"), "lyrics fetched");

            app.Field<Button>(dialog, "btnEdit").PerformClick();
            text.Text = "New words";
            app.Field<Button>(dialog, "btnSave").PerformClick();
            // The success box is closed by MessageBoxes and recorded as "caption: text".
            await Until(() => boxes.Seen.Contains("Success: Lyrics saved!"), "saved");
            // Exactly one save message must reach the player, carrying the edited text.
            Assert.Equal("New words", (string?)player.Received("nowplayinglyrics_save").Single());

            app.Field<Button>(dialog, "btnFetch").PerformClick();
            // Fetching again must return the saved words, showing the player kept them.
            await Until(() => text.Text == "New words", "saved lyrics fetched back");
            // Closing ends the modal loop so the WhileModal call returns.
            dialog.Close();
        });
    });

    [Fact]
    public void LogWindowShowsTheLinesThePlayerSends() => UiThread.Run(() =>
    {
        using var player = new FakePlayer();
        using var app = new App(player.Port);
        app.Click(app.NowPlaying, "btnConnect");
        Assert.True(app.Pump(() => player.Got("init")), "handshake");

        // The log window is not modal, so it can be found in OpenForms directly after the click.
        app.Click(app.NowPlaying, "btnLog");
        using var log = Application.OpenForms.OfType<LogWindow>().Single();
        var lines = app.Field<TextBox>(log, "txtLog");
        Assert.Contains("Log opened", lines.Text);
        player.Send("{\"context\":\"pong\",\"data\":\"x\"}");
        // Lines from the player are prefixed "<<< " with the raw JSON as sent.
        Assert.True(app.Pump(() => lines.Text.Contains("<<< {\"context\":\"pong\",\"data\":\"x\"}")), "player line");

        app.Click(log, "btnClear");
        // Clear empties the text at once, with no pumping needed.
        Assert.Equal("", lines.Text);
        log.Close();
    });

    /// <summary>
    /// Runs off the UI thread as a plain async test: ProtocolTester is used without showing a form.
    /// </summary>
    [Fact]
    public async Task ProtocolTesterStopsWaitingForASilentPlayerAndKeepsItsLateReply()
    {
        // Port 0 lets the system choose a free port, read back from LocalEndpoint.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        using var tester = new ProtocolTester();
        // Calls a private instance method by name and casts its returned object to the task type
        // it returns.
        Task<T> Call<T>(string method, params object[] args) =>
            (Task<T>)typeof(ProtocolTester).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(tester, args)!;
        // The connect starts before the accept awaits, so both sides can meet on the one listener.
        var connected = Call<bool>("ConnectAsync", "127.0.0.1", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port);
        using var player = await listener.AcceptTcpClientAsync();
        listener.Stop();
        Assert.True(await connected);

        // No reply: the wait ends at its deadline.
        var silent = Call<string?>("ReceiveAsync", "pong", 300);
        // The 10-second delay only guards against a hang; the 300 ms receive must finish first.
        Assert.Same(silent, await Task.WhenAny(silent, Task.Delay(10000)));
        // A receive that reaches its deadline returns null rather than throwing.
        Assert.Null(await silent);

        // A reply that comes later is read by the next wait.
        var line = "{\"context\":\"pong\",\"data\":\"\"}";
        // The reply is written as one CRLF-terminated UTF-8 line.
        var bytes = System.Text.Encoding.UTF8.GetBytes(line + "\r\n");
        await player.GetStream().WriteAsync(bytes, 0, bytes.Length);
        // The line written after the earlier wait timed out must be returned whole by the next
        // wait.
        Assert.Equal(line, await Call<string?>("ReceiveAsync", "pong", 5000));
    }

    [Fact]
    public void ProtocolTestDialogRunsAgainstTheStandInAndReports() => UiThread.Run(() =>
    {
        // The discovery check probes port 45345 at the tester's multicast address: here a loopback
        // address of the stand-in's own, so another stand-in on 45345 is no clash.
        var host = $"127.0.0.{new Random().Next(2, 255)}";
        var player = new StandIn(host, library: StandInLibrary, discoveryPort: 45345);
        var playerStopped = false;
        using var app = new App(player.Port, new JObject { ["LastConnection"] = new JObject { ["Host"] = host }, ["ProtocolTesterMulticastAddress"] = host });
        // Paths of auto-saved reports, gathered so they can be deleted whatever happens.
        var reports = new List<string>();
        try
        {
            // Ctrl+Shift+Alt+T opens the modal protocol test dialog.
            WhileModal(() => app.Key(Keys.Control | Keys.Shift | Keys.Alt | Keys.T), async () =>
            {
                var dialog = Application.OpenForms.OfType<ProtocolTestDialog>().Single();
                Assert.Equal(host, app.Field<TextBox>(dialog, "_hostBox").Text);
                Assert.Equal(player.Port, (int)app.Field<NumericUpDown>(dialog, "_portBox").Value);
                var output = app.Field<RichTextBox>(dialog, "_outputBox");
                var status = app.Field<Label>(dialog, "_statusLabel");
                // "Auto-saved: " is 12 characters, so Substring(12) leaves the report's path.
                void Saved() => reports.AddRange(output.Lines.Where(l => l.StartsWith("Auto-saved: ")).Select(l => l.Substring(12)));

                // Only the checks that contradict the handshake check or the app's own protocol fail
                // (README).
                app.Field<Button>(dialog, "_runButton").PerformClick();
                // A full run gets up to 90 seconds.
                await Until(() => status.Text.StartsWith("Complete: "), "full run complete", 90);
                Saved();
                // The failed tests must be exactly these three, in this order.
                Assert.Equal(new[] { "Protocol Negotiation v4", "Protocol Negotiation v4.5", "Extended Metadata Negotiation" },
                    app.Field<ProtocolTester.TestReport>(dialog, "_lastReport").Results.Where(r => !r.Success).Select(r => r.TestName));

                app.Field<Button>(dialog, "_runButton").PerformClick();
                await Until(() => output.Text.Contains("Plugin Version: PASS") && output.Text.Contains("Player Status: PASS"), "tests answered", 30);
                Assert.Contains("Browse Tracks: PASS", output.Text);

                // The player goes away: the remaining tests fail at once and the run still reports.
                player.Dispose();
                playerStopped = true;
                await Until(() => status.Text.StartsWith("Complete: "), "run complete", 90);
                // Tests after the loss must report a sync error instead of hanging.
                Assert.Contains("Sync error:", output.Text);
                Saved();
                // The last saved report must name the host and port tested.
                Assert.Contains($"Host:             {host}:{player.Port}", File.ReadAllText(reports.Last()));
                dialog.Close();
            });
        }
        finally
        {
            if (!playerStopped) player.Dispose();
            // Deletes every report file gathered, even when the test failed.
            reports.ForEach(File.Delete);
        }
    });

    [Fact]
    public void UiGalleryRowsOpenTheirTabsAndDialogs() => UiThread.Run(() =>
    {
        using var app = new App();
        using var boxes = new MessageBoxes();
        var tabs = app.Field<TabControl>(app.Window, "mainTabControl");

        WhileModal(() => app.Key(Keys.Control | Keys.Shift | Keys.Alt | Keys.U), async () =>
        {
            var gallery = Application.OpenForms.OfType<UIGalleryDialog>().Single();
            // The gallery's rows are the first ListView found, since the predicate matches any.
            var rows = app.Find<ListView>(gallery, l => true);
            void Open(string row)
            {
                // Clearing first leaves only the wanted row selected when the double-click is
                // raised.
                rows.SelectedItems.Clear();
                rows.Items.Cast<ListViewItem>().Single(i => i.Text == row).Selected = true;
                app.Raise(rows, "OnDoubleClick", EventArgs.Empty);
            }

            // Each main-form row must select the tab whose text ends with the given name.
            foreach (var (row, tab) in new[] { ("Main Form - Library Tab", "Library"), ("Main Form - Queue Tab", "Queue"), ("Main Form - Playlists Tab", "Playlists") })
            {
                Open(row);
                Assert.EndsWith(tab, tabs.SelectedTab.Text);
            }

            Open("Settings - Firewall");
            Assert.Equal(4, tabs.SelectedIndex);
            // The firewall row selects tab 4 and, in the first TabControl nested in that page,
            // index 3.
            Assert.Equal(3, tabs.SelectedTab.Controls[0].Controls.OfType<TabControl>().First().SelectedIndex);

            Open("About Dialog");
            // The About row shows a message box, which MessageBoxes closes and records.
            Assert.StartsWith("About MBXRemote: MBXRemote", boxes.Seen.Single());

            var favorites = false;
            // The favourites dialog is modal inside the gallery's loop, so a second WhileModal
            // runs inside it with its own timer.
            WhileModal(() => Open("Favorites Dialog"), () =>
            {
                var dialog = Application.OpenForms.OfType<FavoritesDialog>().Single();
                favorites = dialog.Visible;
                dialog.Close();
                return Task.CompletedTask;
            });
            // Checked after the nested WhileModal returns, once the dialog has closed.
            Assert.True(favorites, "favorites dialog shown");
            gallery.Close();
            await Task.Yield();
        });
    });

    [Fact]
    public void SavedConnectionsAreAddedTestedMadeDefaultDeletedAndConnectedFromNowPlaying() => UiThread.Run(() =>
    {
        var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "callevo-connections-" + Guid.NewGuid().ToString("N")));
        try
        {
            // Set up after the config home moves, so the app starts with no saved connections.
            using var player = new StandIn();
            // A port for the entry whose connection test is expected to fail.
            var deadPort = TestPorts.Free();
            using (var app = new App())
            {
                var table = app.Services.GetRequiredService<IConnectionRepository>();
                // Lists saved connections by id as "Name:Port", with "*" after the default, e.g.
                // "Den:5000*, Attic:6000".
                string Rows() => string.Join(", ", table.GetAllAsync().GetAwaiter().GetResult().OrderBy(c => c.Id).Select(c => $"{c.Name}:{c.Port}{(c.IsDefault ? "*" : "")}"));
                WhileModal(() => app.Click(app.NowPlaying, "btnConnections"), async () =>
                {
                    var dialog = Application.OpenForms.OfType<ConnectionsDialog>().Single();
                    var status = app.Field<Label>(dialog, "lblStatus");
                    void Press(string button) => app.Field<Button>(dialog, button).PerformClick();
                    void Pick(string name) => app.Field<ListView>(dialog, "lstConnections").Items.Cast<ListViewItem>().Single(i => i.Text == name).Selected = true;
                    foreach (var (name, port) in new[] { ("Den", player.Port), ("Attic", deadPort) })
                    {
                        app.Field<TextBox>(dialog, "txtName").Text = name;
                        app.Field<TextBox>(dialog, "txtPort").Text = port.ToString();
                        // Add stays disabled while the host box is empty.
                        Assert.False(app.Field<Button>(dialog, "btnAdd").Enabled, "Add with an empty host");
                        app.Field<TextBox>(dialog, "txtHost").Text = "127.0.0.1";
                        Press("btnAdd");
                        // Adding is asynchronous; the status label confirms each one.
                        await Until(() => status.Text == $"Added connection: {name}", name + " added");
                    }
                    Assert.Equal($"Den:{player.Port}, Attic:{deadPort}", Rows());

                    Pick("Den");
                    Press("btnTest");
                    await Until(() => status.Text == "Connection test successful for Den", "Den tested");
                    Pick("Attic");
                    Press("btnTest");
                    await Until(() => status.Text == "Connection test failed for Attic", "Attic tested");

                    Pick("Den");
                    Press("btnSetDefault");
                    // Making Den the default must mark it in storage.
                    await Until(() => Rows() == $"Den:{player.Port}*, Attic:{deadPort}", "Den default");
                    Pick("Attic");
                    Press("btnDelete");
                    await Until(() => Rows() == $"Den:{player.Port}*", "Attic deleted");

                    Pick("Den");
                    Press("btnConnect");
                    await Until(() => app.Field<SocketClient>(app.NowPlaying, "_client").RemoteEndpoint == $"127.0.0.1:{player.Port}", "connected to Den");
                    // Delete is disabled once the app is connected, so polled after the connect.
                    await Until(() => !app.Field<Button>(dialog, "btnDelete").Enabled, "no Delete while connected");
                    dialog.Close();
                });
            }

            using var other = new StandIn();
            // A new app over the same config home must auto-connect to the saved default, Den.
            using var restarted = new App();
            var client = restarted.Field<SocketClient>(restarted.NowPlaying, "_client");
            var saved = restarted.Services.GetRequiredService<EnhancedMainViewModel>().ConnectionManager;
            // Both the manager's status and the client's endpoint are polled, as they are set
            // separately.
            Assert.True(restarted.Pump(() => saved.StatusMessage == "Connected successfully" && client.RemoteEndpoint == $"127.0.0.1:{player.Port}"), "auto-connected to the default");

            // Another player picked as in Favorites shows as itself, not as the saved default.
            restarted.Raise(restarted.NowPlaying, "ConnectToAsync", "127.0.0.1", other.Port);
            Assert.True(restarted.Pump(() => client.IsConnected && client.RemoteEndpoint == $"127.0.0.1:{other.Port}"), "switched");
            // A fixed wait so a late label update would land before the check.
            restarted.Pump(() => false, 300);
            // The label must end with the other port, not the saved default's.
            Assert.EndsWith($":{other.Port}", restarted.Field<Label>(restarted.NowPlaying, "lblConnection").Text);
        }
        finally
        {
            // Restores the variable as found, null included, for later tests.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        }
    });

    #region Harness

    private static string StandInLibrary => Path.Combine(Path.GetDirectoryName(StandIn.ExePath)!, "library.json");

    /// <summary>
    /// Opens a modal window with <paramref name="open"/> and runs <paramref name="drive"/> inside
    /// its message loop; whatever drive throws fails the test once the window is closed.
    /// </summary>
    private static void WhileModal(Action open, Func<Task> drive)
    {
        Exception? failure = null;
        // A Windows Forms timer ticks on the UI thread through any message loop, the modal loop
        // included.
        using var start = new Timer { Interval = 100 };
        start.Tick += async (s, e) =>
        {
            // Stopped at once so the drive code runs only once.
            start.Stop();
            try
            {
                await drive();
            }
            catch (Exception ex)
            {
                failure = ex;
                // On failure the last modal form is closed so the blocking open call returns and
                // the test can fail.
                Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal)?.Close();
            }
        };
        // Started before open because open blocks until the dialog closes.
        start.Start();
        open();
        // Rethrows with the drive code's original stack trace.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Polls every 20 ms until the condition holds; past the deadline the assertion throws inside
    /// the drive, where WhileModal catches it.
    /// </summary>
    private static async Task Until(Func<bool> condition, string what, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, what);
            // Awaiting the delay, not sleeping, lets the dialog's loop keep handling messages.
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Closes every message box as soon as it shows and keeps "caption: text" of each.
    /// </summary>
    private sealed class MessageBoxes : IDisposable
    {
        /// <summary>
        /// Ticks every 50 ms on the UI thread, including inside a message box's modal loop.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 50 };
        public List<string> Seen { get; } = new List<string>();

        public MessageBoxes()
        {
            _timer.Tick += (s, e) =>
            {
                // Mono's message box forms are matched by type name; copied to a list because
                // closing changes OpenForms.
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    // The text comes from a private field read by reflection; if the field is
                    // absent, the part after the colon is empty.
                    Seen.Add($"{box.Text}: {box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box)}");
                    box.Close();
                }
            };
            _timer.Start();
        }

        /// <summary>
        /// Stops further polling; boxes shown afterwards stay open.
        /// </summary>
        public void Dispose() => _timer.Dispose();
    }

    /// <summary>
    /// What a window manager does when the user minimizes or restores the window: it sets or clears
    /// _NET_WM_STATE_HIDDEN on the top-level X window, which Mono reads as FormWindowState.Minimized.
    /// </summary>
    private static void Minimize(App app, bool minimized)
    {
        // Null opens the default display from the DISPLAY environment variable.
        var display = XOpenDisplay(null);
        try
        {
            // The parent of the form's X window is taken as the frame whose state the window
            // manager owns; the child list is freed unused.
            XQueryTree(display, app.Window.Handle, out _, out var frame, out var children, out _);
            XFree(children);
            var state = XInternAtom(display, "_NET_WM_STATE", false);
            // Type 4 is XA_ATOM, format 32 and mode 0 (PropModeReplace) write a one-atom list
            // holding _NET_WM_STATE_HIDDEN.
            if (minimized) XChangeProperty(display, frame, state, (IntPtr)4, 32, 0, new[] { XInternAtom(display, "_NET_WM_STATE_HIDDEN", false) }, 1);
            else XDeleteProperty(display, frame, state);
        }
        finally
        {
            // Closed even if a call failed, so no display connection is left open.
            XCloseDisplay(display);
        }
        // Pumps for a while so Mono reads the new state and the form reacts.
        app.Pump(() => false, 300);
    }

    /// <summary>
    /// Bindings to the X11 client library calls used by Minimize.
    /// </summary>
    [DllImport("libX11")] private static extern IntPtr XOpenDisplay(string? name);
    [DllImport("libX11")] private static extern int XCloseDisplay(IntPtr display);
    [DllImport("libX11")] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
    [DllImport("libX11")] private static extern int XFree(IntPtr data);
    [DllImport("libX11")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport("libX11")] private static extern int XChangeProperty(IntPtr display, IntPtr window, IntPtr property, IntPtr type, int format, int mode, IntPtr[] data, int count);
    [DllImport("libX11")] private static extern int XDeleteProperty(IntPtr display, IntPtr window, IntPtr property);

    #endregion
}
