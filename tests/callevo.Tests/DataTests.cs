using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using callevo.Data;
using callevo.Data.Entities;
using callevo.Data.Repositories;
using callevo.Protocol;
using callevo.Services;
using callevo.Testing;
using callevo.ViewModels;
using RemoteViewer;
using Xunit;

namespace callevo.Tests;

/// <summary>
/// The SQLite cache jobs, run through the services as Program.ConfigureServices registers them.
/// Each test gets its own application-data folder (XDG_CONFIG_HOME under Mono), so its own
/// database file.
/// </summary>
public sealed class DataTests : IDisposable
{
    /// <summary>
    /// The true argument makes the lookup throw if the application has no type by that name,
    /// instead of returning null.
    /// </summary>
    private static readonly Type ProgramType = typeof(LibraryService).Assembly.GetType("callevo.Program", true)!;
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;

    /// <summary>
    /// Kept so Dispose can put it back; a null value restores it as unset.
    /// </summary>
    private readonly string? _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    /// <summary>
    /// The GUID makes the folder, and so the database file under it, unique to each test instance.
    /// </summary>
    private readonly string _configHome = Path.Combine(Path.GetTempPath(), "callevo-data-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider _services;

    public DataTests()
    {
        // The variable is set before ConfigureServices runs, so services built here resolve the
        // application-data folder inside the temporary one.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        var services = new ServiceCollection();
        ProgramType.GetMethod("ConfigureServices", Private)!.Invoke(null, new object[] { services });
        _services = services.BuildServiceProvider();
        ProgramType.GetField("_serviceProvider", Private)!.SetValue(null, _services);
    }

    public void Dispose()
    {
        _services.Dispose();
        // Clearing the static field keeps later code from reaching this test's disposed provider.
        ProgramType.GetField("_serviceProvider", Private)!.SetValue(null, null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
        // A file still held open can make the delete fail; the IOException is ignored and the
        // folder is left behind.
        try { Directory.Delete(_configHome, true); } catch (IOException) { }
    }

    /// <summary>
    /// The private static method is invoked by reflection and its Task is returned for the caller
    /// to await.
    /// </summary>
    private static Task InitializeDatabaseAsync() => (Task)ProgramType.GetMethod("InitializeDatabaseAsync", Private)!.Invoke(null, null)!;

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// Src is built from artist, album and a two-digit track number: Track("Waterloo", "ABBA",
    /// "Waterloo", "Pop", 1) gets C:\Music\ABBA\Waterloo\01 Waterloo.mp3. Year, disc and 180000 ms
    /// duration are the same for every track.
    /// </summary>
    private static CachedTrack Track(string title, string artist, string album, string genre, int trackNo) => new CachedTrack
    {
        Src = $@"C:\Music\{artist}\{album}\{trackNo:D2} {title}.mp3",
        Title = title, Artist = artist, Album = album, Genre = genre, TrackNo = trackNo, DiscNo = 1,
        Year = "1997", Duration = 180000
    };

    /// <summary>
    /// Three artists; Blur's two tracks share one album and are listed with track 2 before track 1,
    /// so the sort assertions can show them reordered.
    /// </summary>
    private static CachedTrack[] Library() => new[]
    {
        Track("Waterloo", "ABBA", "Waterloo", "Pop", 1),
        Track("Song 2", "Blur", "Blur", "Rock", 2),
        Track("Beetlebum", "Blur", "Blur", "Rock", 1),
        Track("Blue Monday", "New Order", "Substance", "Electronic", 2),
    };

    private async Task SeedLibraryAsync()
    {
        await InitializeDatabaseAsync();
        await Get<ILibraryRepository>().AddTracksAsync(Library());
    }

    /// <summary>
    /// Polls up to 200 times at 50 ms, about 10 s in all, then asserts once more so a condition
    /// that became true on the last wait still passes.
    /// </summary>
    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 200 && !await condition(); i++)
        {
            await Task.Delay(50);
        }
        Assert.True(await condition(), "condition not reached within 10 s");
    }

    /// <summary>
    /// The doubled braces produce literal ones and data is inserted as raw JSON: Line("x", "1")
    /// gives {"context":"x","data":1}.
    /// </summary>
    private static string Line(string context, string data) => $"{{\"context\":\"{context}\",\"data\":{data}}}";

    [Fact]
    public async Task StartupCreatesTheDatabaseInAppDataAndRecreatesAnUnusableOne()
    {
        var path = Path.Combine(_configHome, "MusicBeeRemote", "musicbee.db");
        await InitializeDatabaseAsync();
        Assert.True(File.Exists(path));
        Assert.Equal(path, DatabaseUtilities.GetDatabasePath());
        var manager = Get<IConnectionManager>();
        await manager.AddConnectionAsync("127.0.0.1", 3000, "Den");

        // A usable file is kept as it is; an unusable one is replaced by an empty database.
        await InitializeDatabaseAsync();
        Assert.Equal("Den", Assert.Single(await manager.GetConnectionsAsync()).Name);
        // 8192 bytes of 'x' make the file unusable as a database, so the next initialization
        // replaces it with an empty one and the saved connection is gone.
        File.WriteAllText(path, new string('x', 8192));
        await InitializeDatabaseAsync();
        Assert.Empty(await manager.GetConnectionsAsync());
    }

    [Fact]
    public async Task SyncWhileDisconnectedGivesTheNotConnectedMessage()
    {
        await InitializeDatabaseAsync();
        // ILibraryService is resolved from a scope, as the other sync tests do.
        using var scope = _services.CreateScope();
        var library = scope.ServiceProvider.GetRequiredService<ILibraryService>();
        var completed = new List<string>();
        library.SyncCompleted += (s, e) => completed.Add(e.Message);

        // With no connection the sync does not start; it reports the not-connected message and
        // IsSyncing is false afterwards.
        await library.SyncLibraryAsync();

        Assert.Equal(new[] { "Cannot sync - not connected to MusicBee" }, completed);
        Assert.False(library.IsSyncing);
    }

    [Fact]
    public async Task LibrarySyncFromThePlayerFillsTheCache()
    {
        await InitializeDatabaseAsync();
        // Three tracks over two genres (Britpop, Pop), two albums and two artists, plus one
        // playlist; these are the counts asserted after the sync.
        var libraryJson = Path.Combine(_configHome, "library.json");
        File.WriteAllText(libraryJson, Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
            name = "Test player",
            tracks = new[]
            {
                new { src = @"C:\Music\Blur\Blur\01 Beetlebum.mp3", title = "Beetlebum", artist = "Blur", albumArtist = "Blur", album = "Blur", genre = "Britpop", year = "1997", trackNo = 1, discNo = 1, duration = 304000, rating = 4.0, playCount = 7 },
                new { src = @"C:\Music\Blur\Blur\02 Song 2.mp3", title = "Song 2", artist = "Blur", albumArtist = "Blur", album = "Blur", genre = "Britpop", year = "1997", trackNo = 2, discNo = 1, duration = 122000, rating = 5.0, playCount = 0 },
                new { src = @"C:\Music\ABBA\Waterloo\01 Waterloo.mp3", title = "Waterloo", artist = "ABBA", albumArtist = "ABBA", album = "Waterloo", genre = "Pop", year = "1974", trackNo = 1, discNo = 1, duration = 164000, rating = 0.0, playCount = 2 },
            },
            playlists = new[] { new { name = "Road trip", url = "Road trip.m3u", tracks = new[] { @"C:\Music\ABBA\Waterloo\01 Waterloo.mp3" } } }
        }));
        using var player = new StandIn(library: libraryJson);
        var manager = Get<IConnectionManager>();
        // AddConnectionAsync returns the saved connection, which is passed straight to
        // ConnectAsync.
        Assert.True(await manager.ConnectAsync(await manager.AddConnectionAsync("127.0.0.1", player.Port, "Player")));

        using var scope = _services.CreateScope();
        var library = scope.ServiceProvider.GetRequiredService<ILibraryService>();
        var progress = new List<(string Stage, int Progress)>();
        var completed = new List<string>();
        // Progress is collected under a lock because the handler may run on other threads during
        // the sync.
        library.SyncProgress += (s, e) => { lock (progress) progress.Add((e.Stage, e.Progress)); };
        library.SyncCompleted += (s, e) => completed.Add(e.Message);
        await library.SyncLibraryAsync();

        Assert.Equal(new[] { "Library sync completed successfully" }, completed);
        // Only stages ending in " synced" are compared; they must arrive in this order.
        Assert.Equal(new[] { "Genres synced", "Albums synced", "Artists synced", "Tracks synced", "Playlists synced" },
            progress.Where(p => p.Stage.EndsWith(" synced")).Select(p => p.Stage));
        Assert.Equal(("Finalizing", 100), progress.Last());
        var stats = await DatabaseUtilities.GetStatsAsync();
        Assert.Equal((3, 2, 2, 2, 1), (stats.TrackCount, stats.GenreCount, stats.AlbumCount, stats.ArtistCount, stats.PlaylistCount));
        // Syncing again updates the cached rows in place.
        await library.SyncLibraryAsync();
        stats = await DatabaseUtilities.GetStatsAsync();
        Assert.Equal((3, 1), (stats.TrackCount, stats.PlaylistCount));
        var beetlebum = (await Get<ILibraryRepository>().SearchTracksAsync("beetlebum")).Single();
        // The stored rating 4 comes from the file's 4.0, and the duration is kept in milliseconds
        // as given.
        Assert.Equal((@"C:\Music\Blur\Blur\01 Beetlebum.mp3", "Blur", "Britpop", 304000L, 1, 4, 7),
            (beetlebum.Src, beetlebum.Album, beetlebum.Genre, beetlebum.Duration, beetlebum.TrackNo, beetlebum.Rating, beetlebum.PlayCount));
        Assert.Equal(("Blur", 2), (await Get<ILibraryRepository>().GetAlbumsAsync()).Select(a => (a.Name, a.TrackCount)).Last());
        Assert.Equal(1, (await Get<ILibraryRepository>().GetPlaylistsAsync()).Single().TrackCount);
    }

    [Fact]
    public async Task BrowseSearchAndSortOverTheCachedLibrary()
    {
        await SeedLibraryAsync();
        var viewModel = Get<LibraryViewModel>();
        // The view model starts loading the first tab on its own; let that finish first.
        await WaitUntilAsync(() => Task.FromResult(viewModel.StatusMessage.StartsWith("Loaded") && !viewModel.IsLoading));

        await viewModel.LoadArtistsAsync();
        Assert.Equal(new[] { "ABBA", "Blur", "New Order" }, viewModel.Artists.Select(a => a.Name));
        await viewModel.LoadAlbumsAsync();
        Assert.Equal(new[] { ("ABBA", "Waterloo", 1), ("Blur", "Blur", 2), ("New Order", "Substance", 1) },
            viewModel.Albums.Select(a => (a.Artist!, a.Name, a.TrackCount)));
        await viewModel.LoadTracksAsync();
        // Tracks come in artist, album and track-number order, so Beetlebum (1) now precedes Song
        // 2 (2) although it was seeded after it.
        Assert.Equal(new[] { "Waterloo", "Beetlebum", "Song 2", "Blue Monday" }, viewModel.Tracks.Select(t => t.Title));
        await viewModel.LoadGenresAsync();
        // Rock's count is 2 from Blur's two Rock tracks.
        Assert.Equal(new[] { ("Electronic", 1), ("Pop", 1), ("Rock", 2) }, viewModel.Genres.Select(g => (g.Name, g.ArtistCount)));

        // Title and artist/album prefixes rank; equal scores keep the cache's order.
        var results = await Get<ISearchService>().SearchAsync("BLU");
        // "BLU" matches regardless of case: Blur's tracks through artist and album, Blue Monday
        // through its title.
        Assert.Equal(new[] { "Beetlebum", "Song 2", "Blue Monday" }, results.Tracks.Select(t => t.Title));
        Assert.Empty(await Get<ISearchService>().SearchTracksAsync("zeppelin"));
    }

    [Fact]
    public async Task LiveLibraryEventsUpdateTheCache()
    {
        await SeedLibraryAsync();
        var handler = Get<MessageHandler>();
        var sync = Get<ILibrarySyncService>();
        // Joined as TabbedMainForm.WireUpLibrarySyncService joins them, keeping the tasks to await.
        var pending = new List<Task>();
        // Each handler's task goes into pending so Receive can await it before the next message is
        // fed in.
        handler.LibraryRatingChanged += (s, e) => pending.Add(sync.HandleRatingChangedAsync(e));
        handler.LibraryPlayCountChanged += (s, e) => pending.Add(sync.HandlePlayCountChangedAsync(e));
        handler.LibraryTagChanged += (s, e) => pending.Add(sync.HandleTagChangedAsync(e));
        handler.LibraryFileAdded += (s, e) => pending.Add(sync.HandleFileAddedAsync(e));
        handler.LibraryFileDeleted += (s, e) => pending.Add(sync.HandleFileDeletedAsync(e));
        // Backslashes are doubled so the path stays valid inside a JSON string.
        var song2 = Library()[1].Src!.Replace(@"\", @"\\");
        var waterloo = Library()[0].Src!.Replace(@"\", @"\\");

        async Task Receive(string line)
        {
            handler.ProcessMessage(line);
            // WhenAll over every task so far, including finished ones, so the cache is updated
            // before the next message.
            await Task.WhenAll(pending.ToArray());
        }

        await Receive(Line("libraryratingchanged", $"{{\"path\":\"{song2}\",\"timestamp\":\"2024-05-01T10:00:00Z\",\"rating\":5}}"));
        await Receive(Line("libraryplaycountchanged", $"{{\"path\":\"{song2}\",\"playcount\":9,\"skipcount\":1,\"lastplayed\":\"2024-05-01T10:00:00Z\"}}"));
        await Receive(Line("librarytagchanged", $"{{\"path\":\"{song2}\",\"changes\":{{\"title\":\"Song Two\",\"albumartist\":\"Blur\"}}}}"));
        // Each "\\\\" in this C# literal is "\\" in the JSON and one backslash in the stored path.
        await Receive(Line("libraryfileadded", "{\"path\":\"C:\\\\Music\\\\Blur\\\\03 Country House.mp3\",\"title\":\"Country House\",\"artist\":\"Blur\",\"album\":\"The Great Escape\",\"trackno\":3,\"duration\":236000,\"rating\":3}"));
        await Receive(Line("libraryfiledeleted", $"{{\"path\":\"{waterloo}\"}}"));

        var tracks = (await Get<ILibraryRepository>().GetTracksAsync()).ToList();
        // Waterloo is gone, Song 2 carries its new title, and Country House comes in after the
        // Blur album.
        Assert.Equal(new[] { "Beetlebum", "Song Two", "Country House", "Blue Monday" }, tracks.Select(t => t.Title));
        var changed = tracks[1];
        // Rating, play count and skip count come from three separate events and AlbumArtist from
        // the tag change, all on one row.
        Assert.Equal((5, 9, 1, "Blur"), (changed.Rating, changed.PlayCount, changed.SkipCount, changed.AlbumArtist));
        Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), changed.LastPlayed!.Value.ToUniversalTime());
        Assert.Equal((236000L, 3, 3), (tracks[2].Duration, tracks[2].TrackNo, tracks[2].Rating));
        // One processed event for each of the five messages.
        Assert.Equal(5, sync.EventsProcessed);
    }

    [Fact]
    public async Task SavedConnectionsAddUpdateDeleteSetDefaultAndTest()
    {
        await InitializeDatabaseAsync();
        var manager = Get<IConnectionManager>();
        var den = await manager.AddConnectionAsync("127.0.0.1", 1, "Den");
        // Saving the same host and port again is refused even without a name.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.AddConnectionAsync("127.0.0.1", 1));
        den.Name = "Study";
        await manager.UpdateConnectionAsync(den);

        var viewModel = Get<ConnectionManagerViewModel>();
        // The view model loads the saved connections on its own, so the test waits for them
        // instead of calling a load.
        await WaitUntilAsync(() => Task.FromResult(viewModel.Connections.Count == 1));
        Assert.Equal("Study", viewModel.Connections[0].Name);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            viewModel.NewHost = "127.0.0.1";
            viewModel.NewPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            viewModel.NewName = "Living room";
            await viewModel.AddConnectionAsync();
            // The connection just added becomes the default, as the next assertion shows.
            await viewModel.SetAsDefaultAsync();
            Assert.Equal("Living room", (await manager.GetDefaultConnectionAsync())!.Name);
            // Choosing another default clears the flag on the previous one, so only one connection
            // is default.
            await manager.SetDefaultConnectionAsync(den.Id);
            Assert.Equal(new[] { ("Study", true), ("Living room", false) },
                (await manager.GetConnectionsAsync()).Select(c => (c.Name!, c.IsDefault)));

            // The view model's test succeeds because the listener accepts on that port; the free
            // port below gives false.
            await viewModel.TestConnectionAsync();
            Assert.StartsWith("Connection test successful", viewModel.StatusMessage);
            Assert.False(await manager.TestConnectionAsync("127.0.0.1", TestPorts.Free()));
        }
        finally
        {
            listener.Stop();
        }

        viewModel.SelectedConnection = viewModel.Connections.Single(c => c.Id == den.Id);
        await viewModel.DeleteConnectionAsync();
        Assert.Equal(new[] { "Living room" }, (await manager.GetConnectionsAsync()).Select(c => c.Name));
        // Deleting the default connection leaves no default, even though another connection
        // remains.
        Assert.Null(await manager.GetDefaultConnectionAsync());
    }

    [Fact]
    public async Task AutoConnectUsesTheDefaultConnection()
    {
        await InitializeDatabaseAsync();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var manager = Get<IConnectionManager>();
            // A connection on port 1 is saved first, so the attempt reaching the listener shows
            // the default was chosen rather than the first one saved.
            await manager.AddConnectionAsync("127.0.0.1", 1, "Elsewhere");
            var player = await manager.AddConnectionAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "Player");
            await manager.SetDefaultConnectionAsync(player.Id);
            var settings = Get<AppSettings>();
            settings.AutoConnect = true;
            // The one-second delay keeps the wait before the first attempt short.
            settings.AutoConnectDelaySeconds = 1;
            var autoConnect = Get<IAutoConnectionService>();
            var messages = new List<string>();
            autoConnect.AutoConnectionStatusChanged += (s, e) => { lock (messages) messages.Add(e.Message); };

            await autoConnect.StartAutoConnectAsync();
            // Accepting a client shows the service attempted a connection to the listener's port.
            using var accepted = await listener.AcceptTcpClientAsync();

            await WaitUntilAsync(() => Task.FromResult(Get<RemoteViewer.Networking.SocketClient>().IsConnected));
            // messages is read under the same lock the event handler uses to add to it.
            await WaitUntilAsync(() => { lock (messages) return Task.FromResult(messages.Contains("Auto-connected successfully to Player")); });
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task DatabaseTabStatsDuplicatesClearAndReset()
    {
        await SeedLibraryAsync();
        var repository = Get<ILibraryRepository>();
        // A second Song 2 track and an album row are added directly, so the stats see a duplicate
        // and a single album row.
        await repository.AddTrackAsync(Track("Song 2", "Blur", "Blur", "Rock", 2));
        await repository.AddAlbumAsync(new CachedAlbum { Name = "Blur", Artist = "Blur" });
        await Get<IConnectionManager>().AddConnectionAsync("127.0.0.1", 3000);

        var stats = await DatabaseUtilities.GetStatsAsync();
        // AlbumCount and ArtistCount count rows in their own tables (1 and 0), while the Actual
        // counts come from the five tracks: three albums and three artists.
        Assert.Equal((5, 1, 0, 3, 3, 1), (stats.TrackCount, stats.AlbumCount, stats.ArtistCount, stats.ActualAlbumCount, stats.ActualArtistCount, stats.ConnectionCount));

        await repository.RemoveDuplicatesAsync();
        Assert.Equal(4, (await DatabaseUtilities.GetStatsAsync()).TrackCount);

        // Clearing the library cache empties tracks and albums but keeps the saved connection.
        await DatabaseUtilities.ClearLibraryCacheAsync();
        stats = await DatabaseUtilities.GetStatsAsync();
        Assert.Equal((0, 0, 0, 1), (stats.TrackCount, stats.AlbumCount, stats.ActualAlbumCount, stats.ConnectionCount));

        // A reset leaves a database file in place but with no connections.
        await DatabaseUtilities.ResetDatabaseAsync();
        Assert.True(File.Exists(DatabaseUtilities.GetDatabasePath()));
        Assert.Equal(0, (await DatabaseUtilities.GetStatsAsync()).ConnectionCount);
        Assert.Empty(await Get<IConnectionManager>().GetConnectionsAsync());
    }

    [Fact]
    public async Task XmlExportIsComparedWithTheCache()
    {
        await SeedLibraryAsync();
        var xml = Path.Combine(_configHome, "library.xml");
        // Durations here are in seconds against the cache's 180000 ms, and "song 2 " by BLUR still
        // matches Song 2 by Blur despite case and the trailing space.
        File.WriteAllText(xml,
            "<MusicBeeLibrary><Tracks>" +
            "<Track><Title>Waterloo</Title><Artist>ABBA</Artist><Album>Waterloo</Album><Genre>Pop</Genre><Year>1997</Year><TrackNo>1</TrackNo><DiscNo>1</DiscNo><Duration>180</Duration></Track>" +
            "<Track><Title>song 2 </Title><Artist>BLUR</Artist><Album>Blur</Album><Genre>Rock</Genre><Year>1997</Year><TrackNo>2</TrackNo><DiscNo>1</DiscNo><Duration>181</Duration></Track>" +
            "<Track><Title>Beetlebum</Title><Artist>Blur</Artist><Album>Blur</Album><Genre>Britpop</Genre><Year>1997</Year><TrackNo>1</TrackNo><DiscNo>1</DiscNo><Duration>180</Duration><PlayCount>3</PlayCount></Track>" +
            "<Track><Title>Tubthumping</Title><Artist>Chumbawamba</Artist></Track>" +
            "</Tracks></MusicBeeLibrary>");

        var comparer = new XmlDbComparer(Get<Microsoft.EntityFrameworkCore.IDbContextFactory<MusicBeeContext>>());
        var result = await comparer.CompareAsync(xml, sampleSize: 100);

        Assert.True(result.Success, result.ErrorMessage);
        // Waterloo and Song 2 match, Tubthumping exists only in the XML, Blue Monday only in the
        // cache, and Beetlebum matches but differs.
        Assert.Equal((4, 4, 2, 1, 1, 1), (result.XmlTrackCount, result.DbTrackCount, result.MatchingTracks, result.OnlyInXml, result.OnlyInDb, result.DifferentFields));
        var beetlebum = result.Comparisons.Single(c => c.HasDifferences);
        Assert.Equal(new[] { ("Genre", "Britpop", "Rock"), ("PlayCount", "3", "0") },
            beetlebum.Differences.Select(d => (d.Field, d.XmlValue, d.DbValue)));
        // The comparison key is the lower-cased artist and title joined by a vertical bar.
        Assert.Equal("new order|blue monday", result.Comparisons.Single(c => c.OnlyInDb).Key);
    }
}
