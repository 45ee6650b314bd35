/*
 * UI tests for the Queue tab, closing the main window, Settings hotkeys and firewall, and the
 * PartyMode test dialog. Each test builds real forms, either through the App harness (pointed at a
 * FakePlayer's port where a player is needed) or directly. Modal dialogs are driven by Answer, a
 * timer that keeps handing every visible modal form to a callback while the dialog's own loop
 * runs. Find walks the control tree to reach buttons, lists and labels. Tests that save settings
 * run inside WithSettingsFile, which puts settings.json back afterwards. Firewall tests run inside
 * WithNetshStandIn, which makes netsh resolve to stubs/bin and gives each test its own rule store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using RemoteViewer;
using RemoteViewer.Models;
using RemoteViewer.Networking;
using callevo.Models;
using callevo.Protocol;
using callevo.Services;
using callevo.UX;
using Xunit;

namespace callevo.Tests;

/// <summary>
/// The Queue tab, closing the main window, Settings -> Hotkeys and Firewall, and the PartyMode test
/// dialog. Form tests run on the shared UiThread (xvfb-run supplies the display).
/// </summary>
public class DialogTests
{
    // ---------- Queue tab ----------

    [Fact]
    public void QueueTab_ShowsThePlayersNowPlayingList() => UiThread.Run(() =>
    {
        // The player is created first so its Port can be handed to App; `using var` disposes in
        // reverse order, so the app goes before the player.
        using var player = new FakePlayer();
        using var app = new App(player.Port);
        var list = Find<ListView>(OpenQueueTab(app, player)).Single();

        // The first column is the 1-based position, and the row at playingIndex 1 gets the ▶
        // prefix, giving "▶ 2" for the second track.
        Assert.Equal(new[] { "1", "▶ 2", "3" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
        // Skip(1) drops the first subitem, which is the item's own text. 185000 ms is 185 s, shown
        // as 3:05.
        Assert.Equal(new[] { "Two", "Bee", "B", "3:05" }, list.Items[1].SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Select(s => s.Text));
    });

    /// <summary>
    /// Both play and remove act on row 1, yet play expects "2" (its position) and remove expects
    /// "1" (its row index). A null data means the message is expected with no payload.
    /// </summary>
    [Theory]
    [InlineData("play", "nowplayinglistplay", "2")]
    [InlineData("remove", "nowplayinglistremove", "1")]
    [InlineData("move", "nowplayinglistmove", "{\"from\":0,\"to\":2}")]
    [InlineData("clear", "nowplayinglistclear", null)]
    public void QueueTab_CommandsReachThePlayer(string action, string context, string? data) => UiThread.Run(() =>
    {
        using var player = new FakePlayer();
        using var app = new App(player.Port);
        var view = OpenQueueTab(app, player);
        var list = Find<ListView>(view).Single();

        // Header buttons are told apart only by their emoji text; Single throws if a text matches
        // zero or several buttons.
        Button Header(string text) => Find<Button>(view).Single(b => b.Text == text);
        switch (action)
        {
            case "play":
                // The row must be selected before the click, because the button acts on the
                // selection.
                list.Items[1].Selected = true;
                Header("▶️").PerformClick();
                break;
            case "remove":
                list.Items[1].Selected = true;
                Header("➖").PerformClick();
                break;
            case "move":
                // Drop the first row on the third, as a drag-and-drop ends.
                var target = list.PointToScreen(new System.Drawing.Point(list.Items[2].Bounds.Left + 5, list.Items[2].Bounds.Top + 2));
                // DragEventArgs carries screen coordinates, hence PointToScreen; the +5/+2 offset
                // lands inside row 2's bounds. Dropping item 0 there is expected to send from 0 to
                // 2.
                app.Raise(list, "OnDragDrop", new DragEventArgs(new DataObject(list.Items[0]), 0, target.X, target.Y, DragDropEffects.Move, DragDropEffects.Move));
                break;
            case "clear":
                Header("🗑️").PerformClick();
                break;
        }

        // Parsing and re-serialising the expected JSON gives it the same formatting as a JObject's
        // ToString, as used for the list request. The context doubles as the failure message.
        Assert.True(app.Pump(() => player.Got(context, data == null ? null : JToken.Parse(data).ToString())), context);
    });

    /// <summary>
    /// Connects the app to the player, opens the Queue tab (Ctrl+2) and answers its list request
    /// with three tracks, the second playing.
    /// </summary>
    private static AdvancedQueueView OpenQueueTab(App app, FakePlayer player)
    {
        // The handshake must finish before the tab switch, which is what makes the app ask for the
        // list.
        app.Click(app.NowPlaying, "btnConnect");
        Assert.True(app.Pump(() => player.Got("init")), "handshake");
        app.Key(Keys.Control | Keys.D2);
        // The view is read from the window's private field by name, not found in the control tree.
        var view = app.Field<AdvancedQueueView>(app.Window, "queueControl");
        Assert.True(app.Pump(() => player.Got("nowplayinglist", new JObject { ["offset"] = 0, ["limit"] = 500 }.ToString())), "list request");
        // playingIndex is zero-based, so it marks "Two". Durations are in milliseconds: 61000 is
        // 1:01.
        player.Send("{\"context\":\"nowplayinglist\",\"data\":{\"playingIndex\":1,\"total\":3,\"data\":[" +
            "{\"title\":\"One\",\"artist\":\"Ay\",\"album\":\"A\",\"path\":\"/m/1.mp3\",\"position\":1,\"duration\":61000}," +
            "{\"title\":\"Two\",\"artist\":\"Bee\",\"album\":\"B\",\"path\":\"/m/2.mp3\",\"position\":2,\"duration\":185000}," +
            "{\"title\":\"Three\",\"artist\":\"Cee\",\"album\":\"C\",\"path\":\"/m/3.mp3\",\"position\":3,\"duration\":0}]}}");
        // Waiting for three rows makes sure the reply was applied before any test acts on the
        // list.
        Assert.True(app.Pump(() => Find<ListView>(view).Single().Items.Count == 3), "list shown");
        return view;
    }

    // ---------- Closing the main window ----------

    /// <summary>
    /// Closing the main window asks once; with "remember my choice" the answer is saved and the
    /// next close acts on it without asking. Cancel keeps the window open.
    /// </summary>
    [Theory]
    [InlineData("tray")]
    [InlineData("exit")]
    [InlineData("cancel")]
    public void ClosingTheMainWindow_AsksOnceAndRemembersTheChoice(string choice) => UiThread.Run(() =>
    {
        using var app = new App();
        var settings = app.Services.GetRequiredService<AppSettings>();
        // With no remembered action, the first Close must show the dialog.
        settings.RememberedCloseAction = null;

        var asked = 0;
        // Cancel still picks the Minimize radio and ticks the checkbox. Only the button's
        // DialogResult decides, and the expected saved value of null shows that the choice is then
        // not saved.
        using var answer = Answer(form =>
        {
            if (form is not ExitConfirmationDialog dialog) return;
            asked++;
            Find<RadioButton>(dialog).Single(r => r.Text.StartsWith(choice == "exit" ? "Exit" : "Minimize")).Checked = true;
            Find<CheckBox>(dialog).Single().Checked = true;
            Find<Button>(dialog).Single(b => b.DialogResult == (choice == "cancel" ? DialogResult.Cancel : DialogResult.OK)).PerformClick();
        });

        // Close blocks while the modal dialog runs; the Answer timer ticks inside that loop, so
        // the dialog has already been answered when Close returns.
        app.Window.Close();
        Assert.Equal(1, asked);
        Assert.Equal(choice == "exit", app.Window.IsDisposed);
        Assert.Equal(choice == "cancel", app.Window.Visible);
        // AppSettings.Load reads from disk, so this checks that the choice was saved, not just
        // kept in memory.
        Assert.Equal(choice switch { "tray" => CloseAction.MinimizeToTray, "exit" => CloseAction.Exit, _ => (CloseAction?)null },
            AppSettings.Load().RememberedCloseAction);

        // Once "tray" has been remembered, a second close hides the window again without a second
        // prompt, so asked stays at 1.
        if (choice == "tray")
        {
            app.Window.Show();
            app.Window.Close();
            Assert.Equal(1, asked);
            Assert.False(app.Window.Visible);
        }
        // Leaves a remembered Exit in the shared settings, so any later close of this window acts
        // without asking.
        settings.RememberedCloseAction = CloseAction.Exit;
    });

    // ---------- Settings -> Hotkeys ----------

    [Fact]
    public void SettingsHotkeys_CustomizeEditsAndSavesTheBindings()
    {
        // WithSettingsFile sits outside the UI run, so the file is restored even when an assertion
        // throws.
        WithSettingsFile(() => UiThread.Run(() =>
        {
            var settings = AppSettings.Load();
            using var view = new SettingsView(settings);
            view.Show();
            // The Answer timer must be running before the click that opens the modal dialog.
            using var answer = Answer(form =>
            {
                if (form is not HotkeyCustomizationDialog dialog) return;
                var list = Find<ListView>(dialog).Single();
                list.Items.Cast<ListViewItem>().Single(i => i.Text == "Mute").Selected = true;
                // The selected row receives the combination pressed in the capture box.
                PressKey(Find<TextBox>(dialog).Single(), Keys.M | Keys.Control | Keys.Shift);
                list.Items.Cast<ListViewItem>().Single(i => i.Text == "Stop").Checked = false;
                Find<Button>(dialog).Single(b => b.Text.Contains("Save")).PerformClick();
            });
            // Click brings the button's tab to the front first.
            Click(Find<Button>(view).Single(b => b.Text.Contains("Customize Hotkeys")));

            // Reloaded from disk, so the assertions see what Save wrote.
            var saved = AppSettings.Load().HotkeyBindings;
            Assert.Equal(8, saved.Count);
            Assert.Equal("Ctrl+Shift+M", saved.Single(h => h.Name == "Mute").GetDisplayString());
            Assert.False(saved.Single(h => h.Name == "Stop").IsEnabled);
            // The settings view's own list is found by its Mute row; SubItems[1] holds the
            // combination text.
            var shown = Find<ListView>(view).Single(l => l.Items.Cast<ListViewItem>().Any(i => i.Text == "Mute"));
            Assert.Equal("Ctrl+Shift+M", shown.Items.Cast<ListViewItem>().Single(i => i.Text == "Mute").SubItems[1].Text);
        }));
    }

    [Fact]
    public void CustomizeHotkeys_RefusesTwoBindingsWithOneCombination()
    {
        WithSettingsFile(() => UiThread.Run(() =>
        {
            var settings = AppSettings.Load();
            // Even with no stored bindings, the expected message shows that the dialog lists
            // Volume Down on Ctrl+F9. The emptied list also lets the last assertion show that
            // nothing was written back.
            settings.HotkeyBindings.Clear();
            using var dialog = new HotkeyCustomizationDialog(settings);
            // Shown modeless, so the test keeps control and needs no Answer timer.
            dialog.Show();
            var list = Find<ListView>(dialog).Single();
            list.Items.Cast<ListViewItem>().Single(i => i.Text == "Mute").Selected = true;
            PressKey(Find<TextBox>(dialog).Single(), Keys.F9 | Keys.Control);
            Find<Button>(dialog).Single(b => b.Text.Contains("Save")).PerformClick();

            // A refused save leaves the dialog without an OK result.
            Assert.NotEqual(DialogResult.OK, dialog.DialogResult);
            Assert.Contains(Find<Label>(dialog), l => l.Text == "Ctrl+F9 is used by Volume Down and Mute");
            Assert.Empty(settings.HotkeyBindings);
        }));
    }

    [Fact]
    public void SettingsHotkeys_InitiatorActionsEditsAndSavesTheActions()
    {
        WithSettingsFile(() => UiThread.Run(() =>
        {
            var settings = AppSettings.Load();
            // `before` keeps the loaded list. The last assertion checks that the dialog did not
            // edit its first entry in place.
            var before = settings.InitiatorActions;
            using var view = new SettingsView(settings);
            view.Show();
            using var answer = Answer(form =>
            {
                if (form is not RemoteViewer.UX.InitiatorActionsDialog dialog) return;
                var grid = Find<DataGridView>(dialog).Single();
                // Cells are addressed by column name, so renaming the Hotkey or ActionScript
                // columns breaks this test.
                grid.Rows[0].Cells["Hotkey"].Value = "CTRL SHIFT Q";
                Find<Button>(dialog).Single(b => b.Text == "Add").PerformClick();
                // Add appends the new action as the grid's last row.
                var added = grid.Rows[grid.Rows.Count - 1];
                added.Cells["Hotkey"].Value = "Ctrl+Alt+F5";
                added.Cells["ActionScript"].Value = "sndKeys(F5)";
                Find<Button>(dialog).Single(b => b.Text == "OK").PerformClick();
            });
            Click(Find<Button>(view).Single(b => b.Text.Contains("Initiator Actions")));

            var saved = AppSettings.Load().InitiatorActions;
            Assert.Equal(before.Count + 1, saved.Count);
            Assert.Equal("CTRL SHIFT Q", saved[0].Hotkey);
            // The added action is expected to be enabled without being ticked.
            Assert.Equal(("Ctrl+Alt+F5", "sndKeys(F5)", true), (saved.Last().Hotkey, saved.Last().ActionScript, saved.Last().IsEnabled));
            Assert.Equal("CTRL ALT A", before[0].Hotkey);
        }));
    }

    [Theory]
    [InlineData("CTRL ALT", "is not a hotkey")]
    [InlineData("CTRL ALT B", "already used by RIA2")]
    [InlineData("Ctrl+Alt+Space", "already used by Play/Pause")]
    [InlineData("CTRL ALT 0", "already used by Mute")]
    public void InitiatorActions_RefusesUnusableHotkeys(string hotkey, string message)
    {
        UiThread.Run(() =>
        {
            // A minimal container, just enough to build a RemoteController for the hotkey manager,
            // which is initialised with a zero window handle.
            using var provider = new ServiceCollection().AddSingleton<SocketClient>().AddSingleton<RemoteController>().BuildServiceProvider();
            var manager = new GlobalHotkeyManager(provider.GetRequiredService<RemoteController>(), new AppSettings());
            manager.Initialize(IntPtr.Zero);
            // RIA2 holds Ctrl+Alt+B in another spelling, so "CTRL ALT B" collides with it. Off is
            // disabled, and the Ctrl+Alt+Space row expects Play/Pause to be named rather than Off.
            // "CTRL ALT" has no main key.
            var actions = new List<InitiatorAction>
            {
                new InitiatorAction { Name = "RIA2", Hotkey = "CTRL+ALT+B", IsEnabled = true, IsGlobal = true },
                new InitiatorAction { Name = "Off", Hotkey = "CTRL ALT SPACE", IsEnabled = false, IsGlobal = true },
                new InitiatorAction { Name = "RIA1", Hotkey = hotkey, IsEnabled = true, IsGlobal = true }
            };
            using var dialog = new RemoteViewer.UX.InitiatorActionsDialog(actions, manager);
            dialog.Show();
            Find<Button>(dialog).Single(b => b.Text == "OK").PerformClick();

            Assert.NotEqual(DialogResult.OK, dialog.DialogResult);
            // Each refusal label starts with the action's name.
            Assert.Contains(Find<Label>(dialog), l => l.Text.StartsWith("RIA1: ") && l.Text.Contains(message));
        });
    }

    // ---------- Settings -> Firewall ----------

    [Fact]
    public void SettingsFirewall_ChecksAddsOpensAndRemoves()
    {
        WithNetshStandIn(store => UiThread.Run(() =>
        {
            // Port 8080 is what yields the third rule, tcp 8080.
            using var view = new SettingsView(new AppSettings { PartyModePort = 8080 });
            view.Show();
            // Confirmations are answered Yes, results OK; their captions are kept.
            var boxes = new List<string>();
            using var answer = Answer(form =>
            {
                // Message boxes are matched by type name.
                if (form.GetType().Name != "MessageBoxForm") return;
                boxes.Add(form.Text);
                var buttons = Find<Button>(form).ToList();
                (buttons.FirstOrDefault(b => b.Text.Contains("Yes")) ?? buttons.First(b => b.Text.Contains("OK"))).PerformClick();
            });
            // The status is the bold label in the group box whose caption ends in "Connection
            // Firewall".
            var status = Find<Label>(view).Single(l => l.Parent is GroupBox g && g.Text.EndsWith("Connection Firewall") && l.Font.Bold);
            // Only buttons whose grandparent is a group box count, and the text must match
            // exactly.
            void Press(string text) => Click(Find<Button>(view).Single(b => b.Text == text && b.Parent?.Parent is GroupBox));

            Press("Check");
            Assert.StartsWith("No firewall rules found", status.Text);
            Press("Add");
            Press("Check");
            Assert.StartsWith("Firewall rules are configured", status.Text);
            // The store is the JSON file that the netsh on PATH keeps its rules in.
            var rules = JObject.Parse(File.ReadAllText(store))["rules"]!;
            Assert.Equal(new[] { "udp 5900", "tcp 3000-3010", "tcp 8080" }, rules.Select(r => $"{r["protocol"]} {r["localport"]}"));
            // Open is checked only through the final assertion that no box was captioned "Error".
            Press("Open");
            Press("Remove");
            Press("Check");
            Assert.StartsWith("No firewall rules found", status.Text);
            Assert.Empty(JObject.Parse(File.ReadAllText(store))["rules"]!);
            Assert.DoesNotContain("Error", boxes);
        }));
    }

    [Theory]
    [InlineData("on", true)]
    [InlineData("off", false)]
    public void Firewall_ReportsTheFirewallState(string state, bool enabled)
    {
        WithNetshStandIn(store =>
        {
            // Runs netsh directly, which PATH resolves to stubs/bin, and then checks that
            // FirewallManager reads back the state it set.
            using (var netsh = Process.Start(new ProcessStartInfo("netsh", $"advfirewall set allprofiles state {state}") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                netsh!.WaitForExit();
            }
            Assert.Equal(enabled, new FirewallManager().IsFirewallEnabled());
        });
    }

    // ---------- PartyMode test dialog (Ctrl+Shift+Alt+P) ----------

    /// <summary>
    /// With PartyMode off in the app, the dialog opens on localhost at the configured port with the
    /// configured PIN; the server here runs with PIN 13572468.
    /// </summary>
    [Theory]
    [InlineData("13572468", "4/4 checks passed")]
    [InlineData("00000000", "2/4 checks passed")]
    public void PartyModeTestDialog_ChecksTheRunningServer(string pin, string outcome)
    {
        // Port 0 lets the OS pick a free port, and stopping the probe frees it for the server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var serverSettings = new AppSettings { PartyModeEnabled = true, PartyModePort = port, PartyModePin = "13572468", PartyModeAutoFirewall = false };
        using var host = new PartyModeHost(serverSettings, new RemoteController(new SocketClient()), new ServiceCollection().BuildServiceProvider());
        // The host is started synchronously and stopped in finally, even if the UI part fails.
        host.StartAsync().GetAwaiter().GetResult();
        try
        {
            // The dialog is opened only once the server answers, so the checks don't race its
            // start-up.
            PartyModeFixture.WaitUntilUpAsync($"http://127.0.0.1:{port}").GetAwaiter().GetResult();
            UiThread.Run(() =>
            {
                using var app = new App();
                var settings = app.Services.GetRequiredService<AppSettings>();
                settings.PartyModePort = port;
                // Only the app's PIN varies. With "00000000", the login check fails against the
                // server's PIN.
                settings.PartyModePin = pin;

                string? status = null, report = null;
                using var answer = Answer(form =>
                {
                    if (form is not callevo.Testing.PartyModeTestDialog dialog) return;
                    var run = Find<Button>(dialog).Single(b => b.Text == "Run Tests");
                    var label = Find<Label>(dialog).Single(l => l.Dock == DockStyle.Bottom);
                    // The callback runs on every tick. The first usable tick clicks Run Tests
                    // once, and setting status to "" stops a second click. A later tick, after
                    // "checks passed" appears, keeps the label text and the report and closes the
                    // dialog. If the dialog never opens, status stays null and the assertion
                    // fails.
                    if (status == null && run.Enabled && !label.Text.Contains("checks passed"))
                    {
                        status = "";
                        run.PerformClick();
                    }
                    else if (label.Text.Contains("checks passed"))
                    {
                        status = label.Text.Trim();
                        report = Find<RichTextBox>(dialog).Single().Text;
                        dialog.Close();
                    }
                });
                // The hotkey opens the dialog modally, so this returns only after the callback
                // closes it.
                app.Key(Keys.Control | Keys.Shift | Keys.Alt | Keys.P);

                Assert.Equal(outcome, status);
                Assert.Contains($"PartyMode test against http://localhost:{port}", report);
                Assert.Contains("✅ GET /health → 200 OK", report);
                // With the wrong PIN, login still answers 200 but stays at /login, which counts as
                // failed: 2/4.
                Assert.Contains(pin == serverSettings.PartyModePin ? "✅ POST /login → 200 OK at /browse" : "❌ POST /login → 200 OK at /login", report);
            });
        }
        finally
        {
            host.StopAsync().GetAwaiter().GetResult();
        }
    }

    // ---------- helpers ----------

    /// <summary>
    /// Answers modal windows from inside their message loop: every tick hands each visible modal
    /// form to the callback.
    /// </summary>
    private static System.Windows.Forms.Timer Answer(Action<Form> answer)
    {
        // A WinForms timer ticks on the UI thread's message loop, including a modal dialog's loop,
        // which is what lets it answer dialogs. It keeps firing until disposed, so callbacks
        // ignore forms they don't expect.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            // ToList takes a snapshot, because callbacks may close forms and change OpenForms.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal).ToList()) answer(form);
        };
        timer.Start();
        return timer;
    }

    /// <summary>
    /// Brings the button's settings tab to the front (a hidden button ignores clicks), then clicks.
    /// </summary>
    private static void Click(Button button)
    {
        // Every enclosing tab page is selected, so buttons inside nested tabs are reached too.
        for (var c = button.Parent; c != null; c = c.Parent)
        {
            if (c is TabPage page && page.Parent is TabControl tabs) tabs.SelectedTab = page;
        }
        // Lets the tab switch take effect before the click.
        Application.DoEvents();
        button.PerformClick();
    }

    /// <summary>
    /// Depth-first and pre-order: each control comes before its descendants, and matches are
    /// searched inside as well.
    /// </summary>
    private static IEnumerable<T> Find<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : Array.Empty<T>()).Concat(Find<T>(c)));

    /// <summary>
    /// OnKeyDown is protected, so it is called through reflection; this raises the control's
    /// KeyDown handlers without a real keyboard.
    /// </summary>
    private static void PressKey(Control control, Keys keyData) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, new object[] { new KeyEventArgs(keyData) });

    /// <summary>
    /// AppSettings.Save writes &lt;exe dir&gt;/logs/settings.json; the file is put back afterwards.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "settings.json");

    private static void WithSettingsFile(Action body)
    {
        // null means there was no file before, so finally deletes the one the test created.
        var before = File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath) : null;
        // Creates the logs folder so AppSettings.Save can write there.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        try { body(); }
        finally
        {
            if (before != null) File.WriteAllText(SettingsPath, before);
            else File.Delete(SettingsPath);
        }
    }

    /// <summary>
    /// Puts stubs/bin (the netsh stand-in) on PATH unless the test command already did, with a
    /// fresh rule store for the test.
    /// </summary>
    private static void WithNetshStandIn(Action<string> body)
    {
        // Climbs from the output directory to the folder that holds callevo.sln.
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "callevo.sln"))) dir = dir.Parent!;
        var bin = Path.Combine(dir.FullName, "stubs", "bin");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Prepended so stubs/bin wins over any other netsh. The check keeps repeated tests from
        // adding it twice. The PATH change stays for the whole process.
        if (!path.Split(Path.PathSeparator).Contains(bin))
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);

        // A GUID in "N" format (32 hex digits) gives each test its own store file.
        var store = Path.Combine(Path.GetTempPath(), $"netsh-{Guid.NewGuid():N}.json");
        var previous = Environment.GetEnvironmentVariable("NETSH_STANDIN_STORE");
        Environment.SetEnvironmentVariable("NETSH_STANDIN_STORE", store);
        try { body(store); }
        finally
        {
            // Restores the earlier value; a null previous value removes the variable.
            Environment.SetEnvironmentVariable("NETSH_STANDIN_STORE", previous);
            File.Delete(store);
        }
    }
}
