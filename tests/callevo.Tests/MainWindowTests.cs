/*
 * Starts the whole main window through App and checks both what a user sees and what the player
 * receives. Tests run on the shared UI thread via OnUiThread. Tests that need a player start a
 * FakePlayer, connect with btnConnect and wait for its init handshake before acting; tests of the
 * window alone need none. Private controls are reached by name with app.Field and handlers are
 * invoked with app.Raise. Keyboard input goes either through app.Key or, where real focus handling
 * matters, through Press, which types at the X server and then pumps so Mono delivers the events.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using RemoteViewer;
using RemoteViewer.UX.Controls;
using callevo.Data;
using callevo.Services;
using callevo.UX;
using callevo.UX.Controls;
using Xunit;

namespace callevo.Tests;

/// <summary>
/// The main window as Program starts it: services from Program.ConfigureServices, the database
/// prepared by Program.InitializeDatabaseAsync, TabbedMainForm shown on its own UI thread. The
/// player is a loopback listener that records the lines it gets and sends what a test gives it.
/// </summary>
public class MainWindowTests
{
    [Fact]
    public void StartShowsFiveTabsWithNowPlayingAndAReadyDatabase() => OnUiThread(() =>
    {
        using var app = new App();

        var tabs = app.Field<TabControl>(app.Window, "mainTabControl");
        // Each tab text has a prefix ending at its first space, and Substring(IndexOf(' ') + 1)
        // drops it. A text with no space is kept whole, because IndexOf gives -1 and the start
        // becomes 0.
        Assert.Equal(new[] { "Now Playing", "Queue", "Playlists", "Library", "Settings" },
            tabs.TabPages.Cast<TabPage>().Select(p => p.Text.Substring(p.Text.IndexOf(' ') + 1)));
        // The Now Playing control must be the very control placed on page 0, checked by reference.
        Assert.Same(app.NowPlaying, tabs.TabPages[0].Controls[0]);
        Assert.True(app.NowPlaying.Visible);

        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();
        // ToList forces a query on the Connections table, which fails unless the database was
        // prepared at startup.
        Assert.NotNull(db.Connections.ToList());
        Assert.True(File.Exists(DatabasePathProvider.GetDatabasePath()));
    });

    [Fact]
    public void CtrlDigitsAndBackForwardSwitchTabsAndLoadTheirViews() => OnUiThread(() =>
    {
        using var app = new App();
        var tabs = app.Field<TabControl>(app.Window, "mainTabControl");

        // Ctrl+digit picks the page one below the digit, so 5 selects index 4. The view type is
        // asserted after each switch because a page's view is loaded when the page is visited.
        app.Key(Keys.Control | Keys.D5);
        Assert.Equal(4, tabs.SelectedIndex);
        Assert.IsType<SettingsView>(tabs.TabPages[4].Controls[0]);

        app.Key(Keys.Control | Keys.D3);
        Assert.Equal(2, tabs.SelectedIndex);
        Assert.IsType<PlaylistView>(tabs.TabPages[2].Controls[0]);

        // Back and forward walk the visit history, not the page order: after visiting 4 and then
        // 2, back returns to 4 and forward returns to 2.
        app.Field<ToolStripButton>(app.Window, "backButton").PerformClick();
        Assert.Equal(4, tabs.SelectedIndex);
        app.Field<ToolStripButton>(app.Window, "forwardButton").PerformClick();
        Assert.Equal(2, tabs.SelectedIndex);
        // The status label names the page reached.
        Assert.Contains("Playlists", app.Field<ToolStripStatusLabel>(app.Window, "statusLabel").Text);

        app.Key(Keys.Control | Keys.D1);
        Assert.Equal(0, tabs.SelectedIndex);

        // Alt+Left/Alt+Right typed with the tab strip focused move one step through the visited
        // tabs from each tab, not one more by the strip's own arrow keys.
        app.Key(Keys.Control | Keys.D2);
        // The history is now 0, 4, 2, 0, 1, 3, because back and forward moves add no entries. Five
        // back steps walk 1, 0, 2, 4, 0 to the start, and five forward steps return 4, 2, 0, 1, 3.
        // A double step anywhere breaks the sequence.
        app.Key(Keys.Control | Keys.D4);
        // The tab strip itself holds focus, where arrow keys also switch pages.
        tabs.Focus();
        foreach (var (key, index) in new[] { (Left, 1), (Left, 0), (Left, 2), (Left, 4), (Left, 0), (Right, 4), (Right, 2), (Right, 0), (Right, 1), (Right, 3) })
        {
            // 0xffe9 goes down first and comes up last, so it is held while the arrow key is
            // pressed.
            Press(app, 0xffe9, key);
            Assert.Equal(index, tabs.SelectedIndex);
        }
    });

    [Fact]
    public void NowPlayingControlsReachThePlayer() => OnUiThread(() =>
    {
        using var player = new FakePlayer();
        using var app = new App(player.Port);
        var np = app.NowPlaying;

        app.Click(np, "btnConnect");
        // Commands are checked only after the init handshake has reached the player.
        Assert.True(app.Pump(() => player.Got("init")), "handshake");

        // Each button sends its context. Toggles also carry, as strings, the state they turn on,
        // and Love carries "love".
        foreach (var (button, context, data) in new[]
        {
            ("btnPlayPause", "playerplaypause", null), ("btnNext", "playernext", null),
            ("btnPrevious", "playerprevious", null), ("btnStop", "playerstop", null),
            ("btnShuffle", "playershuffle", "True"), ("btnRepeat", "playerrepeat", "all"),
            ("btnAutoDj", "playerautodj", "True"), ("btnLove", "nowplayinglfmrating", "love")
        })
        {
            app.Click(np, button);
            Assert.True(app.Pump(() => player.Got(context, data)), button);
        }

        // Clicking the third star, index 2, sends a rating of "3.0": the index plus one.
        app.Raise(app.Field<Label[]>(np, "ratingStars")[2], "OnClick", EventArgs.Empty);
        Assert.True(app.Pump(() => player.Got("nowplayingrating", "3.0")), "rating");

        var volume = app.Field<CompactVolumeControl>(np, "volumeControl");
        volume.Volume = 40;
        Assert.True(app.Pump(() => player.Got("playervolume", "40")), "volume");
        volume.IsMuted = true;
        Assert.True(app.Pump(() => player.Got("playermute", "toggle")), "mute");
        // Muting sends only the toggle and never a volume of 0.
        Assert.False(player.Got("playervolume", "0"));

        // Seek: the player reports a 200 s track, the user drags the seek bar to its middle.
        player.Send("{\"context\":\"nowplayingposition\",\"data\":{\"current\":1000,\"total\":200000}}");
        var seekBar = app.Field<SeekBar>(np, "seekBar");
        Assert.True(app.Pump(() => app.Field<int>(seekBar, "_totalDurationMs") == 200000), "duration");
        var down = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);
        // Mouse-down and mouse-up are raised directly around the value change, so the change
        // happens between them as in a drag.
        app.Raise(seekBar, "TrackBar_MouseDown", null, down);
        app.Field<TrackBar>(seekBar, "trackBar").Value = 500;
        app.Raise(seekBar, "TrackBar_MouseUp", null, down);
        // A value of 500, the middle of the bar, maps to half of the 200000 ms total, which is
        // 100000 ms.
        Assert.True(app.Pump(() => player.Got("nowplayingposition", "100000")), "seek");
    });

    [Fact]
    public void NowPlayingFollowsThePlayersState() => OnUiThread(() =>
    {
        using var player = new FakePlayer();
        using var app = new App(player.Port);
        var np = app.NowPlaying;
        // The image shown before any cover arrives, kept so that a received cover can be told
        // apart from it.
        var placeholder = app.Field<PictureBox>(np, "picAlbumArt").Image;
        app.Click(np, "btnConnect");
        Assert.True(app.Pump(() => player.Got("init")), "handshake");

        // Track, status and cover arrive as three unsolicited messages, the cover as base64 PNG
        // text from Cover.
        player.Send("{\"context\":\"nowplayingtrack\",\"data\":{\"title\":\"Low Tide\",\"artist\":\"The Lanterns\",\"album\":\"Harbor Lights\",\"year\":\"2015\",\"genre\":\"Indie Rock\"}}");
        player.Send("{\"context\":\"playerstatus\",\"data\":{\"playerstate\":\"playing\",\"playervolume\":35,\"playermute\":\"off\",\"playershuffle\":\"on\",\"playerrepeat\":\"one\"}}");
        player.Send("{\"context\":\"nowplayingcover\",\"data\":\"" + Cover() + "\"}");
        Assert.True(app.Pump(() => app.Field<Label>(np, "lblTitle").Text == "Low Tide"
            && app.Field<Button>(np, "btnPlayPause").Text == "❚❚"
            && app.Field<PictureBox>(np, "picAlbumArt").Image != placeholder), "track, status and cover");
        Assert.Equal("The Lanterns", app.Field<Label>(np, "lblArtist").Text);
        // The details line joins year and genre with a middle dot.
        Assert.Equal("2015 · Indie Rock", app.Field<Label>(np, "lblDetails").Text);
        Assert.Contains("On", app.Field<Button>(np, "btnShuffle").Text);
        Assert.Contains("One", app.Field<Button>(np, "btnRepeat").Text);
        Assert.Equal(35, app.Field<CompactVolumeControl>(np, "volumeControl").Volume);
        // The tray menu mirrors the same state: item 0 shows artist and title, and item 2 shows
        // the action play/pause would take next, Pause while playing.
        var trayMenu = app.Services.GetRequiredService<ISystemTrayManager>().NotifyIcon.ContextMenuStrip;
        Assert.Equal("🎵 The Lanterns - Low Tide", trayMenu.Items[0].Text);
        Assert.Equal("⏸️ Pause", trayMenu.Items[2].Text);
        // A new track makes the client ask for its position.
        Assert.True(app.Pump(() => player.Got("nowplayingposition")), "position asked for the new track");

        // The player's own state and volume messages, which the message handler parses.
        player.Send("{\"context\":\"playerstate\",\"data\":{\"state\":\"paused\",\"shuffle\":false,\"repeat\":\"all\"}}");
        // Here mute true must set IsMuted, and the paused state turns the button back to ▶ and the
        // tray entry to Play.
        player.Send("{\"context\":\"volume\",\"data\":{\"volume\":20,\"mute\":true}}");
        Assert.True(app.Pump(() => app.Field<Button>(np, "btnPlayPause").Text == "▶"
            && app.Field<CompactVolumeControl>(np, "volumeControl").IsMuted), "play state and volume");
        Assert.Contains("All", app.Field<Button>(np, "btnRepeat").Text);
        Assert.Equal("▶️ Play", trayMenu.Items[2].Text);
    });

    [Fact]
    public void ThemeChoiceInSettingsRethemesTheMainWindow() => OnUiThread(() =>
    {
        using var app = new App();
        app.Window.NavigateToTab(4);
        // The theme combo is found by its content: eight items, one of them containing "Midnight".
        var combo = app.Find<ComboBox>(app.Window, c => c.Items.Count == 8 && c.Items.Cast<object>().Any(i => i.ToString().Contains("Midnight")));

        // Using the enum value as the index requires the combo to list themes in ThemeType order.
        combo.SelectedIndex = (int)ThemeType.MidnightDark;
        // 300 ms of pumping gives the window time to apply the new colors before they are
        // compared.
        app.Pump(() => false, 300);

        var colors = app.Services.GetRequiredService<IThemeManager>().GetThemeColors(ThemeType.MidnightDark);
        // The window and Now Playing take the theme's Background, and the status strip takes its
        // SurfaceLight.
        Assert.Equal(colors.Background, app.Window.BackColor);
        Assert.Equal(colors.Background, app.NowPlaying.BackColor);
        Assert.Equal(colors.SurfaceLight, app.Field<StatusStrip>(app.Window, "statusStrip").BackColor);
    });

    [Fact]
    public void TrayIconChoiceInSettingsSwapsTheAlbumArtPlaceholder() => OnUiThread(() =>
    {
        using var app = new App();
        var art = app.Field<PictureBox>(app.NowPlaying, "picAlbumArt");
        var before = art.Image;
        Assert.NotNull(before);
        app.Window.NavigateToTab(4);
        // The tray-icon combo is recognised by its four items and by the text of its first item.
        var combo = app.Find<ComboBox>(app.Window, c => c.Items.Count == 4 && c.Items[0].ToString() == "MBXRemote (Default)");

        // Without any pump, index 2 is stored as TrayIconMode 2, and the album-art image is
        // replaced by a different, non-null image object.
        combo.SelectedIndex = 2;

        Assert.Equal(2, app.Services.GetRequiredService<AppSettings>().TrayIconMode);
        Assert.NotNull(art.Image);
        Assert.NotSame(before, art.Image);
    });

    [Fact]
    public void HotkeyMessageReachesThePlayerAndShowHideRestoresTheWindow() => OnUiThread(() =>
    {
        using var player = new FakePlayer();
        using var app = new App(player.Port);
        app.Click(app.NowPlaying, "btnConnect");
        Assert.True(app.Pump(() => player.Got("init")), "handshake");

        // WM_HOTKEY with the id GlobalHotkeyManager gave Play/Pause (1) and Show/Hide (6).
        app.Raise(app.Window, "WndProc", Message.Create(app.Window.Handle, 0x0312, (IntPtr)1, IntPtr.Zero));
        Assert.True(app.Pump(() => player.Got("playerplaypause")), "play/pause");
        Assert.Contains("Hotkey: Play/Pause activated", app.Field<ToolStripStatusLabel>(app.Window, "statusLabel").Text);

        // Show/Hide brings the hidden window back at its saved place.
        app.Window.Hide();
        // The position is saved while the window is hidden, so the restore must read it from the
        // settings rather than from the window's last place.
        var settings = app.Services.GetRequiredService<AppSettings>();
        settings.WindowLeft = 40;
        settings.WindowTop = 30;
        app.Raise(app.Window, "WndProc", Message.Create(app.Window.Handle, 0x0312, (IntPtr)6, IntPtr.Zero));
        // Checked without pumping, so showing and placing the window happen inside the WndProc
        // call.
        Assert.True(app.Window.Visible);
        Assert.Equal(new System.Drawing.Point(40, 30), app.Window.Location);
    });

    #region Harness

    /// <summary>
    /// A 4×4 PNG as base64 is enough for a cover that differs from the placeholder.
    /// </summary>
    private static string Cover()
    {
        using var bitmap = new System.Drawing.Bitmap(4, 4);
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return Convert.ToBase64String(stream.ToArray());
    }

    private static void OnUiThread(Action test) => UiThread.Run(test);

    /// <summary>
    /// X keysyms for the two arrow keys; Press converts keysyms to the display's keycodes.
    /// </summary>
    private const int Left = 0xff51, Right = 0xff53;

    /// <summary>
    /// Types a key chord through the X server (XTest) into the window, so it arrives as a typed
    /// key does: at the focused control, with Mono's modifier state set.
    /// </summary>
    private static void Press(App app, params int[] keysyms)
    {
        // A null name opens the display named by the DISPLAY environment variable. The finally
        // block closes it even if a later call throws.
        var display = XOpenDisplay(null);
        try
        {
            // The window handle is passed as the X window to focus, so the key events arrive at
            // this window's focused control.
            XSetInputFocus(display, app.Window.Handle, 1, IntPtr.Zero);
            // Keys go down in the given order and come up in reverse, as in a typed chord, and a
            // zero delay sends each event at once.
            foreach (var k in keysyms) XTestFakeKeyEvent(display, XKeysymToKeycode(display, (IntPtr)k), true, IntPtr.Zero);
            foreach (var k in keysyms.Reverse()) XTestFakeKeyEvent(display, XKeysymToKeycode(display, (IntPtr)k), false, IntPtr.Zero);
            // XSync flushes the requests and waits for the server to handle them before the
            // display is closed.
            XSync(display, false);
        }
        finally
        {
            XCloseDisplay(display);
        }
        // The 300 ms pump lets Mono read the events from its X connection and dispatch them.
        app.Pump(() => false, 300);
    }

    /// <summary>
    /// These bindings go to the X11 and XTest native libraries, so Press works only with an X
    /// display.
    /// </summary>
    [DllImport("libX11")] private static extern IntPtr XOpenDisplay(string? name);
    [DllImport("libX11")] private static extern int XCloseDisplay(IntPtr display);
    [DllImport("libX11")] private static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);
    [DllImport("libX11")] private static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
    [DllImport("libX11")] private static extern int XSync(IntPtr display, bool discard);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool isPress, IntPtr delay);

    #endregion
}
