/*
 * Drives the Library tab against a StandIn child process that serves the five-track library the
 * constructor writes. Each test builds App on the shared UI thread. Open connects with real-time
 * sync on, waits until the player has received a librarysubscribe line, can run a full library
 * sync into the database cache, and then opens the tab. Assertions read private controls through
 * app.Field and compare list rows flattened by Rows. Commands sent by context-menu clicks are
 * checked in the StandIn's log of received lines. Dispose undoes the process-wide XDG_CONFIG_HOME
 * change made in the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using callevo.Data;
using callevo.Data.Entities;
using callevo.Services;
using callevo.UX;
using callevo.UX.Controls;
using Xunit;

namespace callevo.Tests;

/// <summary>
/// The Library tab as the program shows it: the main window (App, AppHarness.cs) makes its
/// LibraryView when the tab is opened, connected to the player stand-in (StandIn)
/// with real-time sync on. Each test has its own application-data folder, so its own cache.
/// </summary>
public sealed class LibraryViewTests : IDisposable
{
    /// <summary>
    /// Saved so Dispose can put the variable back; null means it was unset, and setting it back to
    /// null removes it again.
    /// </summary>
    private readonly string? _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    /// <summary>
    /// A GUID in "N" form, 32 hex digits with no dashes, keeps the folders of separate test
    /// instances apart.
    /// </summary>
    private readonly string _configHome = Path.Combine(Path.GetTempPath(), "callevo-libview-" + Guid.NewGuid().ToString("N"));
    private readonly StandIn _player;

    public LibraryViewTests()
    {
        // Set before App or StandIn exist, so the application-data folder derived from
        // XDG_CONFIG_HOME, and the cache under it, points into the fresh temp folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        Directory.CreateDirectory(_configHome);
        var library = Path.Combine(_configHome, "library.json");
        // The tracks cover three artists, three albums and three genres, and two artists own two
        // tracks each. Every expected row array in the tests below is worked out from this exact
        // set, so changing it means changing those arrays.
        File.WriteAllText(library, JsonConvert.SerializeObject(new
        {
            name = "Test player",
            tracks = new[]
            {
                Track("Song 2", "Blur", "Blur", "Britpop", 2, 5),
                Track("Beetlebum", "Blur", "Blur", "Britpop", 1, 4),
                Track("Waterloo", "ABBA", "Waterloo", "Pop", 1, 0),
                Track("Blue Monday", "New Order", "Substance", "Electronic", 1, 3),
                Track("Ceremony", "New Order", "Substance", "Electronic", 2, 0),
            }
        }));
        // The library file reaches the child through --library; StandIn.Library still reads the
        // file beside Player.exe, so it does not describe this data.
        _player = new StandIn(library: library);
    }

    public void Dispose()
    {
        _player.Dispose();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
        // An IOException from the recursive delete is swallowed, so a folder that can't be removed
        // is left behind rather than failing the test.
        try { Directory.Delete(_configHome, true); } catch (IOException) { }
    }

    /// <summary>
    /// trackNo:D2 pads to two digits, so track 2 becomes "02"; the context-menu test rebuilds one
    /// track's path with that prefix and must match it exactly. albumArtist copies artist, and
    /// every track shares the year 1997, which is why each album row shows 1997.
    /// </summary>
    private static object Track(string title, string artist, string album, string genre, int trackNo, int rating) => new
    {
        src = $@"C:\Music\{artist}\{album}\{trackNo:D2} {title}.mp3", title, artist, albumArtist = artist, album, genre,
        year = "1997", trackNo, discNo = 1, duration = 200000, rating, playCount = 0
    };

    [Fact]
    public void BrowseSubTabsSearchSortAndJump() => UiThread.Run(() =>
    {
        using var app = new App(_player.Port);
        var view = Open(app, synced: true);
        var tabs = app.Field<TabControl>(view, "tabControl");
        var artists = app.Field<VirtualListView>(view, "artistsListView");
        var albums = app.Field<VirtualListView>(view, "albumsListView");
        // Lists filled on hidden pages get no window before they show: Mono never paints the
        // column header of a list whose window was made while hidden.
        Assert.True(app.Pump(() => artists.VirtualListSize == 3 && albums.VirtualListSize == 3), "all tabs filled");
        Assert.False(artists.IsHandleCreated || albums.IsHandleCreated);

        tabs.SelectedIndex = 0;
        // Rows joins each item's cells with '|'. The artists are in alphabetical order, the middle
        // cell is 1 for each (one album per artist), and the last cell holds the track counts 1, 2
        // and 2.
        Assert.Equal(new[] { "ABBA|1|1", "Blur|1|2", "New Order|1|2" }, Rows(artists));
        // A-Z jump selects the first row under the letter.
        app.Raise(app.Field<AlphabetJumpBar>(view, "artistsJumpBar"), "OnKeyDown", new KeyEventArgs(Keys.N));
        // N starts only the third artist's name, so the jump lands on index 2 and that row is the
        // only selection.
        Assert.Equal(new[] { 2 }, artists.SelectedIndices.Cast<int>());

        tabs.SelectedIndex = 1;
        // Album rows are title|artist|year|count, ordered by artist as in the artist list, and the
        // count text switches between "1 track" and "2 tracks".
        Assert.Equal(new[] { "Waterloo|ABBA|1997|1 track", "Blur|Blur|1997|2 tracks", "Substance|New Order|1997|2 tracks" }, Rows(albums));

        tabs.SelectedIndex = 3;
        var genres = app.Field<ListView>(view, "genresListView");
        // Unlike the two virtual lists above, which were already filled, this plain ListView is
        // pumped for after its page opens. Each of the three genres shows 1 in its second cell,
        // even the genres with two tracks.
        Assert.True(app.Pump(() => genres.Items.Count == 3), "genres");
        Assert.Equal(new[] { "Britpop|1", "Electronic|1", "Pop|1" }, Rows(genres));

        tabs.SelectedIndex = 2;
        var tracks = app.Field<VirtualListView>(view, "tracksListView");
        Assert.True(app.Pump(() => tracks.VirtualListSize == 5), "tracks");
        // Column 1 holds the title. Rows are ordered by artist, then by track number within each
        // artist, so the second artist's track 1 comes before its track 2.
        Assert.Equal(new[] { "Waterloo", "Beetlebum", "Song 2", "Blue Monday", "Ceremony" }, Rows(tracks, 1));

        // Typing in the search box filters the list from the cache after a short pause.
        var search = app.Field<TextBox>(view, "searchTextBox");
        // Matching ignores case and is not limited to titles: "blu" keeps the two tracks whose
        // artist contains "Blu" and the one title starting "Blue". That is three rows, and the
        // other two drop out.
        search.Text = "blu";
        Assert.True(app.Pump(() => tracks.VirtualListSize == 3), "filtered");
        Assert.Equal(new[] { "Beetlebum", "Song 2", "Blue Monday" }, Rows(tracks, 1));
        // After the clear button, the list goes back to all five rows.
        app.Field<Button>(view, "clearSearchButton").PerformClick();
        Assert.True(app.Pump(() => tracks.VirtualListSize == 5), "filter cleared");

        // No pump follows, so the change of SelectedItem must re-sort the rows synchronously
        // before they are read.
        app.Field<ComboBox>(view, "sortOrderComboBox").SelectedItem = "Title";
        Assert.Equal(new[] { "Beetlebum", "Blue Monday", "Ceremony", "Song 2", "Waterloo" }, Rows(tracks, 1));
        // In title order the initials are B, B, C, S, W, so S first appears at index 3 and the
        // tracks bar selects that row.
        app.Raise(app.Field<AlphabetJumpBar>(view, "tracksJumpBar"), "OnKeyDown", new KeyEventArgs(Keys.S));
        Assert.Equal(new[] { 3 }, tracks.SelectedIndices.Cast<int>());
    });

    [Fact]
    public void ContextMenuPlaysQueuesRatesAndLovesThroughThePlayer() => UiThread.Run(() =>
    {
        using var app = new App(_player.Port);
        var view = Open(app, synced: true);
        var tabs = app.Field<TabControl>(view, "tabControl");
        var tracks = app.Field<VirtualListView>(view, "tracksListView");
        Assert.True(app.Pump(() => tracks.VirtualListSize == 5), "tracks");
        // The second artist's second track, with the path Track builds for it. Every track command
        // below targets this row.
        var song2 = @"C:\Music\Blur\Blur\02 Song 2.mp3";

        // Passes once any received line of the context has data deep-equal to the expected object,
        // so the JSON types must match too: the rating travels as the string "4.0" and play as the
        // string "false".
        void Sent(string context, object data) =>
            Assert.True(app.Pump(() => _player.Received(context).Any(d => JToken.DeepEquals(d, JToken.FromObject(data)))), context);
        // Each read opens a fresh scope, and so a new MusicBeeContext, and AsNoTracking keeps
        // entities out of it, so the pump loops see each new value stored after the player's
        // event. SingleOrDefault yields null, and so a null rating, while the path isn't cached.
        int? CachedRating() { using var scope = app.Services.CreateScope(); return Cached(scope)?.Rating; }
        string? CachedLoved() { using var scope = app.Services.CreateScope(); return Cached(scope)?.Loved; }
        CachedTrack? Cached(IServiceScope scope) =>
            scope.ServiceProvider.GetRequiredService<MusicBeeContext>().CachedTracks.AsNoTracking().SingleOrDefault(t => t.Src == song2);

        // Row 2 of the track list is that track, because tracks sort by artist and then by track
        // number.
        Click(app, tracks, 2, "Play Now");
        Sent("libraryqueuetrack", new { operation = "now", filePath = song2 });
        Click(app, tracks, 2, "Add to Queue");
        Sent("nowplayingqueue", new { action = "last", paths = new[] { song2 }, play = "false" });

        // The row changes at once; the player's rating event brings the cache along.
        Click(app, tracks, 2, "Set Rating", "★★★★☆");
        // The fourth star item goes out as a rating of "4.0".
        Sent("librarysetrating", new { path = song2, rating = "4.0" });
        Assert.Equal("★★★★☆", Rows(tracks, 8)[2]);
        Assert.True(app.Pump(() => CachedRating() == 4), "cached rating");
        // Each menu item pairs with the status the player receives and the loved value cached
        // afterwards. L shows as ♥ in column 9, B shows as ⊘, and the empty value clears the cell.
        foreach (var (menu, status, loved) in new[] { ("Love", "love", "L"), ("Ban", "ban", "B"), ("Clear Status", "normal", "") })
        {
            Click(app, tracks, 2, "Love Status", menu);
            Sent("librarysetlove", new { path = song2, status });
            Assert.Equal(loved == "L" ? "♥" : loved == "B" ? "⊘" : "", Rows(tracks, 9)[2]);
            Assert.True(app.Pump(() => CachedLoved() == loved), "cached love " + status);
        }

        tabs.SelectedIndex = 1;
        var albums = app.Field<VirtualListView>(view, "albumsListView");
        Assert.True(app.Pump(() => albums.VirtualListSize == 3), "albums");
        // Album row 1 is the second artist's album. Album commands carry the album and artist
        // names rather than file paths.
        Click(app, albums, 1, "Play Now");
        Sent("library_play_album", new { album = "Blur", artist = "Blur" });
        Click(app, albums, 1, "Add to Queue");
        Sent("library_queue_album", new { album = "Blur", artist = "Blur" });

        tabs.SelectedIndex = 0;
        var artists = app.Field<VirtualListView>(view, "artistsListView");
        Assert.True(app.Pump(() => artists.VirtualListSize == 3), "artists");
        // Artist row 2 is the third artist, sent by name alone.
        Click(app, artists, 2, "Play Now");
        Sent("library_play_artist", new { artist = "New Order" });
        Click(app, artists, 2, "Add to Queue");
        Sent("library_queue_artist", new { artist = "New Order" });
    });

    [Fact]
    public void SyncButtonAsksThenShowsProgressAndTheSyncedLibrary() => UiThread.Run(() =>
    {
        using var app = new App(_player.Port);
        // Opened without the initial sync, so the sync button's own run is what fills the list.
        var view = Open(app, synced: false);
        var tracks = app.Field<VirtualListView>(view, "tracksListView");
        var status = app.Field<ToolStripStatusLabel>(view, "statusLabel");
        var bar = app.Field<ToolStripProgressBar>(view, "progressBar");
        var shown = new List<(string Text, int Value, bool Visible)>();
        // Records the bar's value and visibility at every status-text change. The bar is hidden
        // again when the sync ends, so only these snapshots show its earlier state.
        status.TextChanged += (s, e) => shown.Add((status.Text, bar.Value, bar.Visible));
        var sync = app.Field<Button>(view, "syncButton");

        // Answer arms its timer before the click because the confirmation box is modal and
        // PerformClick does not return until the box closes.
        Answer(DialogResult.No);
        sync.PerformClick();
        // Refusing must send nothing. Half a second of pumping gives a sync that had started time
        // to ask the player for tracks.
        app.Pump(() => false, 500);
        Assert.Empty(_player.Received("browsetracks"));

        Answer(DialogResult.Yes);
        sync.PerformClick();
        // A full sync through the player can take a while, hence the 20-second limit.
        Assert.True(app.Pump(() => tracks.VirtualListSize == 5, 20000), "synced tracks listed");
        // Each stage shows in the status label with the progress bar, visible, at its percentage.
        Assert.Contains(("Syncing Tracks: 5/5 (100%) - 5 items", 100, true), shown);
        Assert.Contains(("Tracks synced: 85/100 (85%) - ", 85, true), shown);
        Assert.Contains("Library sync completed successfully", shown.Select(s => s.Text));
        // Hiding the bar is waited for on its own, after the completion text has been seen.
        Assert.True(app.Pump(() => !bar.Visible), "progress bar hidden");
    });

    #region Harness

    /// <summary>Answers the next message box with the given button once it shows.</summary>
    private static void Answer(DialogResult answer)
    {
        // Ticks every 50 ms on the UI thread, whose timers keep firing inside the modal box, until
        // a form of type MessageBoxForm is open.
        var timer = new Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
            if (box == null) return;
            // Disposed on the first hit, so one Answer clicks at most one box.
            timer.Dispose();
            // Mono's message box buttons are told apart by their text, not their DialogResult.
            box.Controls.OfType<Button>().Single(b => b.Text == answer.ToString()).PerformClick();
        };
        timer.Start();
    }

    /// <summary>Selects one row and clicks a context-menu item (through its submenus).</summary>
    private static void Click(App app, ListView list, int row, params string[] path)
    {
        // Clearing first leaves the given row as the only selection, so the menu command acts on
        // that row alone.
        list.SelectedIndices.Clear();
        list.SelectedIndices.Add(row);
        var items = list.ContextMenuStrip!.Items;
        ToolStripMenuItem? item = null;
        foreach (var text in path)
        {
            // EndsWith matches item texts that have something in front of the given words. Single
            // throws when none or several items at a level match, so a wrong or ambiguous path
            // fails right here.
            item = items.OfType<ToolStripMenuItem>().Single(i => i.Text.EndsWith(text));
            items = item.DropDownItems;
        }
        // The item matched last is clicked, and the 100 ms pump lets the handlers it triggers on
        // the message loop run.
        item!.PerformClick();
        app.Pump(() => false, 100);
    }

    /// <summary>The rows of a list, each its cells joined by '|' (or one column's cells).</summary>
    private static string[] Rows(ListView list, int? column = null) =>
        (list is VirtualListView v ? v.GetVirtualItems()! : list.Items.Cast<ListViewItem>().ToList())
        .Select(i => column is int c ? i.SubItems[c].Text : string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)))
        .ToArray();

    /// <summary>
    /// Connects to the stand-in with real-time sync on (waiting for the subscription), fills the
    /// cache from it when asked, and opens the Library tab.
    /// </summary>
    private LibraryView Open(App app, bool synced)
    {
        // Real-time sync must be on before connecting, because the next step waits for the
        // librarysubscribe line the connection then sends.
        app.Services.GetRequiredService<RemoteViewer.AppSettings>().EnableRealTimeSync = true;
        app.Click(app.NowPlaying, "btnConnect");
        Assert.True(app.Pump(() => _player.Received("librarysubscribe").Count > 0), "subscribed");
        if (synced)
        {
            // Runs the service's sync directly, without the button's confirmation, and pumps so
            // the UI thread keeps working while the task completes.
            var sync = app.Services.GetRequiredService<ILibraryService>().SyncLibraryAsync();
            Assert.True(app.Pump(() => sync.IsCompleted, 20000), "synced");
        }
        // Index 3 is the Library page among the five main tabs.
        app.Window.NavigateToTab(3);
        return app.Field<LibraryView>(app.Window, "libraryControl");
    }

    #endregion
}
