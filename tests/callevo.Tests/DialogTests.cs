using System;
using System.Collections.Concurrent;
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
/// The Queue tab, the exit dialog, the two hotkey dialogs and the firewall manager. Forms run on
/// their own STA thread with a WinForms synchronization context (xvfb-run supplies the display).
/// </summary>
public class DialogTests
{
    // ---------- Queue tab ----------

    [Fact]
    public void QueueTab_ShowsThePlayersNowPlayingList()
    {
        using var player = new FakePlayer();
        UiThread.Run(() =>
        {
            using var provider = ConnectToPlayer(player);
            using var view = new AdvancedQueueView(provider.GetRequiredService<RemoteController>(), provider);
            view.Show();

            var list = Find<ListView>(view).Single();
            WaitFor(() => list.Items.Count == 3);
            Assert.Contains(player.Received, m => (string?)m["context"] == "nowplayinglist" && (int?)m["data"]?["limit"] == 500);
            Assert.Equal(new[] { "1", "▶ 2", "3" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
            Assert.Equal(new[] { "Two", "Bee", "B", "3:05" }, list.Items[1].SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Select(s => s.Text));
        });
    }

    [Theory]
    [InlineData("play", "nowplayinglistplay", "2")]
    [InlineData("remove", "nowplayinglistremove", "1")]
    [InlineData("move", "nowplayinglistmove", "{\"from\":0,\"to\":2}")]
    [InlineData("clear", "nowplayinglistclear", "null")]
    public void QueueTab_CommandsReachThePlayer(string action, string context, string data)
    {
        using var player = new FakePlayer();
        UiThread.Run(() =>
        {
            using var provider = ConnectToPlayer(player);
            using var view = new AdvancedQueueView(provider.GetRequiredService<RemoteController>(), provider);
            view.Show();
            var list = Find<ListView>(view).Single();
            WaitFor(() => list.Items.Count == 3);
            var listRequests = player.Received.Count(m => (string?)m["context"] == "nowplayinglist");

            Button Header(string text) => Find<Button>(view).Single(b => b.Text == text);
            switch (action)
            {
                case "play":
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
                    var drop = new DragEventArgs(new DataObject(list.Items[0]), 0, target.X, target.Y, DragDropEffects.Move, DragDropEffects.Move);
                    typeof(Control).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(list, new object[] { drop });
                    break;
                case "clear":
                    Header("🗑️").PerformClick();
                    break;
            }

            WaitFor(() => player.Received.Any(m => (string?)m["context"] == context));
            var sent = player.Received.First(m => (string?)m["context"] == context);
            Assert.Equal(data, sent["data"]!.ToString(Newtonsoft.Json.Formatting.None));
            // Every command is followed by a fresh list request.
            WaitFor(() => player.Received.Count(m => (string?)m["context"] == "nowplayinglist") > listRequests);
        });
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
    public void ClosingTheMainWindow_AsksOnceAndRemembersTheChoice(string choice)
    {
        WithSettingsFile(() => UiThread.Run(() =>
        {
            File.WriteAllText(SettingsPath, new JObject { ["AutoConnect"] = false, ["ShowNotifications"] = false, ["ShowTrayBalloonOnMinimize"] = false }.ToString());
            var program = typeof(TabbedMainForm).Assembly.GetType("callevo.Program")!;
            var services = new ServiceCollection();
            program.GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { services });
            using var provider = services.BuildServiceProvider();
            program.GetField("_serviceProvider", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, provider);
            ((Task)program.GetMethod("InitializeDatabaseAsync", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!).GetAwaiter().GetResult();
            var window = provider.GetRequiredService<TabbedMainForm>();
            window.Show();

            var asked = 0;
            using var answer = Answer(form =>
            {
                if (form is not ExitConfirmationDialog dialog) return;
                asked++;
                Find<RadioButton>(dialog).Single(r => r.Text.StartsWith(choice == "exit" ? "Exit" : "Minimize")).Checked = true;
                Find<CheckBox>(dialog).Single().Checked = true;
                Find<Button>(dialog).Single(b => b.DialogResult == (choice == "cancel" ? DialogResult.Cancel : DialogResult.OK)).PerformClick();
            });

            window.Close();
            Assert.Equal(1, asked);
            Assert.Equal(choice == "exit", window.IsDisposed);
            Assert.Equal(choice == "cancel", window.Visible);
            Assert.Equal(choice switch { "tray" => CloseAction.MinimizeToTray, "exit" => CloseAction.Exit, _ => (CloseAction?)null },
                AppSettings.Load().RememberedCloseAction);

            if (choice == "tray")
            {
                window.Show();
                window.Close();
                Assert.Equal(1, asked);
                Assert.False(window.Visible);
            }
            if (!window.IsDisposed)
            {
                provider.GetRequiredService<AppSettings>().RememberedCloseAction = CloseAction.Exit;
                window.Close();
            }
        }));
    }

    // ---------- Settings -> Hotkeys ----------

    [Fact]
    public void SettingsHotkeys_CustomizeEditsAndSavesTheBindings()
    {
        WithSettingsFile(() => UiThread.Run(() =>
        {
            var settings = AppSettings.Load();
            using var view = new SettingsView(settings);
            view.Show();
            using var answer = Answer(form =>
            {
                if (form is not HotkeyCustomizationDialog dialog) return;
                var list = Find<ListView>(dialog).Single();
                list.Items.Cast<ListViewItem>().Single(i => i.Text == "Mute").Selected = true;
                PressKey(Find<TextBox>(dialog).Single(), Keys.M | Keys.Control | Keys.Shift);
                list.Items.Cast<ListViewItem>().Single(i => i.Text == "Stop").Checked = false;
                Find<Button>(dialog).Single(b => b.Text.Contains("Save")).PerformClick();
            });
            Click(Find<Button>(view).Single(b => b.Text.Contains("Customize Hotkeys")));

            var saved = AppSettings.Load().HotkeyBindings;
            Assert.Equal(8, saved.Count);
            Assert.Equal("Ctrl+Shift+M", saved.Single(h => h.Name == "Mute").GetDisplayString());
            Assert.False(saved.Single(h => h.Name == "Stop").IsEnabled);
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
            settings.HotkeyBindings.Clear();
            using var dialog = new HotkeyCustomizationDialog(settings);
            dialog.Show();
            var list = Find<ListView>(dialog).Single();
            list.Items.Cast<ListViewItem>().Single(i => i.Text == "Mute").Selected = true;
            PressKey(Find<TextBox>(dialog).Single(), Keys.F9 | Keys.Control);
            Find<Button>(dialog).Single(b => b.Text.Contains("Save")).PerformClick();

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
            var before = settings.InitiatorActions;
            using var view = new SettingsView(settings);
            view.Show();
            using var answer = Answer(form =>
            {
                if (form is not RemoteViewer.UX.InitiatorActionsDialog dialog) return;
                var grid = Find<DataGridView>(dialog).Single();
                grid.Rows[0].Cells["Hotkey"].Value = "CTRL SHIFT Q";
                Find<Button>(dialog).Single(b => b.Text == "Add").PerformClick();
                var added = grid.Rows[grid.Rows.Count - 1];
                added.Cells["Hotkey"].Value = "Ctrl+Alt+F5";
                added.Cells["ActionScript"].Value = "sndKeys(F5)";
                Find<Button>(dialog).Single(b => b.Text == "OK").PerformClick();
            });
            Click(Find<Button>(view).Single(b => b.Text.Contains("Initiator Actions")));

            var saved = AppSettings.Load().InitiatorActions;
            Assert.Equal(before.Count + 1, saved.Count);
            Assert.Equal("CTRL SHIFT Q", saved[0].Hotkey);
            Assert.Equal(("Ctrl+Alt+F5", "sndKeys(F5)", true), (saved.Last().Hotkey, saved.Last().ActionScript, saved.Last().IsEnabled));
            Assert.Equal("CTRL ALT A", before[0].Hotkey);
        }));
    }

    [Theory]
    [InlineData("CTRL ALT", "is not a hotkey")]
    [InlineData("CTRL ALT B", "already used by RIA2")]
    [InlineData("Ctrl+Alt+Space", "already used by Play/Pause")]
    public void InitiatorActions_RefusesUnusableHotkeys(string hotkey, string message)
    {
        UiThread.Run(() =>
        {
            using var provider = new ServiceCollection().AddSingleton<SocketClient>().AddSingleton<RemoteController>().BuildServiceProvider();
            var manager = new GlobalHotkeyManager(provider.GetRequiredService<RemoteController>(), new AppSettings());
            manager.Initialize(IntPtr.Zero);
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
            Assert.Contains(Find<Label>(dialog), l => l.Text.StartsWith("RIA1: ") && l.Text.Contains(message));
        });
    }

    // ---------- Settings -> Firewall ----------

    [Fact]
    public void SettingsFirewall_ChecksAddsAndRemovesTheRules()
    {
        WithNetshStandIn(store => UiThread.Run(() =>
        {
            using var view = new SettingsView(new AppSettings { PartyModePort = 8080 });
            view.Show();
            // Confirmations are answered Yes, results OK; their captions are kept.
            var boxes = new List<string>();
            using var answer = Answer(form =>
            {
                if (form.GetType().Name != "MessageBoxForm") return;
                boxes.Add(form.Text);
                var buttons = Find<Button>(form).ToList();
                (buttons.FirstOrDefault(b => b.Text.Contains("Yes")) ?? buttons.First(b => b.Text.Contains("OK"))).PerformClick();
            });
            var status = Find<Label>(view).Single(l => l.Parent is GroupBox g && g.Text.EndsWith("Connection Firewall") && l.Font.Bold);
            void Press(string text) => Click(Find<Button>(view).Single(b => b.Text == text && b.Parent?.Parent is GroupBox));

            Press("Check");
            Assert.StartsWith("No firewall rules found", status.Text);
            Press("Add");
            Press("Check");
            Assert.StartsWith("Firewall rules are configured", status.Text);
            var rules = JObject.Parse(File.ReadAllText(store))["rules"]!;
            Assert.Equal(new[] { "udp 5900", "tcp 3000-3010", "tcp 8080" }, rules.Select(r => $"{r["protocol"]} {r["localport"]}"));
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
            using (var netsh = Process.Start(new ProcessStartInfo("netsh", $"advfirewall set allprofiles state {state}") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                netsh!.WaitForExit();
            }
            Assert.Equal(enabled, new FirewallManager().IsFirewallEnabled());
        });
    }

    // ---------- PartyMode test dialog (Ctrl+Shift+Alt+P) ----------

    [Theory]
    [InlineData("13572468", "4/4 checks passed")]
    [InlineData("00000000", "2/4 checks passed")]
    public void PartyModeTestDialog_ChecksTheRunningServer(string pin, string outcome)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var settings = new AppSettings { PartyModeEnabled = true, PartyModePort = port, PartyModePin = "13572468", PartyModeAutoFirewall = false };
        using var host = new PartyModeHost(settings, new RemoteController(new SocketClient()), new ServiceCollection().BuildServiceProvider());
        host.StartAsync().GetAwaiter().GetResult();
        try
        {
            UiThread.Run(() =>
            {
                using var dialog = new callevo.Testing.PartyModeTestDialog($"http://127.0.0.1:{port}", pin);
                dialog.Show();
                var status = Find<Label>(dialog).Single(l => l.Dock == DockStyle.Bottom);
                var watch = Stopwatch.StartNew();
                do
                {
                    // The server may still be starting: run again until /health answers.
                    Find<Button>(dialog).Single(b => b.Text == "Run Tests").PerformClick();
                    WaitFor(() => status.Text.Contains("checks passed"));
                } while (status.Text.Contains("0/4") && watch.Elapsed < TimeSpan.FromSeconds(10));

                Assert.Equal(outcome, status.Text.Trim());
                var report = Find<RichTextBox>(dialog).Single().Text;
                Assert.Contains("✅ GET /health → 200 OK", report);
                Assert.Contains(pin == settings.PartyModePin ? "✅ POST /login → 200 OK at /browse" : "❌ POST /login → 200 OK at /login", report);
            });
        }
        finally
        {
            host.StopAsync().GetAwaiter().GetResult();
        }
    }

    // ---------- helpers ----------

    /// <summary>
    /// Socket client, controller and message handler as Program registers them, connected to the
    /// fake player; socket lines are fed to the handler the way the Now Playing form joins them.
    /// </summary>
    private static ServiceProvider ConnectToPlayer(FakePlayer player)
    {
        var provider = new ServiceCollection()
            .AddSingleton<SocketClient>()
            .AddSingleton<RemoteController>()
            .AddSingleton<MessageHandler>()
            .BuildServiceProvider();
        var client = provider.GetRequiredService<SocketClient>();
        var handler = provider.GetRequiredService<MessageHandler>();
        client.MessageReceived += (s, json) => handler.ProcessMessage(json);
        var connect = client.ConnectAsync("127.0.0.1", player.Port);
        WaitFor(() => connect.IsCompleted && client.IsConnected);
        return provider;
    }

    /// <summary>
    /// Answers "nowplayinglist" with three tracks, the second playing, and records every line.
    /// </summary>
    private sealed class FakePlayer : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public ConcurrentQueue<JObject> Received { get; } = new();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public FakePlayer()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                using var socket = await _listener.AcceptTcpClientAsync();
                using var stream = socket.GetStream();
                using var reader = new StreamReader(stream);
                using var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                string? line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    var message = JObject.Parse(line.TrimStart('\uFEFF'));
                    Received.Enqueue(message);
                    if ((string?)message["context"] == "nowplayinglist")
                    {
                        await writer.WriteLineAsync("{\"context\":\"nowplayinglist\",\"data\":{\"playingIndex\":1,\"total\":3,\"data\":[" +
                            "{\"title\":\"One\",\"artist\":\"Ay\",\"album\":\"A\",\"path\":\"/m/1.mp3\",\"position\":1,\"duration\":61000}," +
                            "{\"title\":\"Two\",\"artist\":\"Bee\",\"album\":\"B\",\"path\":\"/m/2.mp3\",\"position\":2,\"duration\":185000}," +
                            "{\"title\":\"Three\",\"artist\":\"Cee\",\"album\":\"C\",\"path\":\"/m/3.mp3\",\"position\":3,\"duration\":0}]}}");
                    }
                }
            });
        }

        public void Dispose() => _listener.Stop();
    }

    /// <summary>
    /// Pumps the UI thread's messages until the condition holds (10 s at most).
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Answers modal windows from inside their message loop: every tick hands each visible modal
    /// form to the callback.
    /// </summary>
    private static System.Windows.Forms.Timer Answer(Action<Form> answer)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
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
        for (var c = button.Parent; c != null; c = c.Parent)
        {
            if (c is TabPage page && page.Parent is TabControl tabs) tabs.SelectedTab = page;
        }
        Application.DoEvents();
        button.PerformClick();
    }

    private static IEnumerable<T> Find<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : Array.Empty<T>()).Concat(Find<T>(c)));

    private static void PressKey(Control control, Keys keyData) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, new object[] { new KeyEventArgs(keyData) });

    /// <summary>
    /// AppSettings.Save writes &lt;exe dir&gt;/logs/settings.json; the file is put back afterwards.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "settings.json");

    private static void WithSettingsFile(Action body)
    {
        var before = File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath) : null;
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
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "callevo.sln"))) dir = dir.Parent!;
        var bin = Path.Combine(dir.FullName, "stubs", "bin");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.Split(Path.PathSeparator).Contains(bin))
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);

        var store = Path.Combine(Path.GetTempPath(), $"netsh-{Guid.NewGuid():N}.json");
        var previous = Environment.GetEnvironmentVariable("NETSH_STANDIN_STORE");
        Environment.SetEnvironmentVariable("NETSH_STANDIN_STORE", store);
        try { body(store); }
        finally
        {
            Environment.SetEnvironmentVariable("NETSH_STANDIN_STORE", previous);
            File.Delete(store);
        }
    }
}
