/*
 * Integration tests for the party-mode web host. PartyModeFixture writes a small SQLite library to
 * the app's database path and connects a RemoteController over a socket to a StandIn player. It
 * then starts one PartyModeHost that every test in PartyModeTests shares through IClassFixture.
 * Tests drive the login, browse, request, admin and JSON API routes with HttpClient, and check
 * redirects, HTML, the player's socket replies and the process-wide singletons
 * NowPlayingStateService.Instance and PartyModeRequestTracker.Instance. The fixture moves any
 * existing database aside before building its own and moves it back on dispose. Each test drains
 * leftover socket lines first so replies are matched to its own actions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using callevo.Services;
using callevo.Data;
using callevo.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PartyMode.Services;
using Newtonsoft.Json.Linq;
using RemoteViewer;
using RemoteViewer.Networking;
using Xunit;

namespace callevo.Tests;

/// <summary>
/// One running PartyModeHost over a small library written to the app's database path, with the
/// app's RemoteController connected to the player stand-in; tracks 1-3 are stand-in tracks not in
/// its starting queue.
/// </summary>
public sealed class PartyModeFixture : IAsyncLifetime
{
    /// <summary>
    /// The PIN the host is configured with; every failing-PIN case in the tests uses a different
    /// value.
    /// </summary>
    public const string Pin = "24681357";
    public readonly StandIn Player = new();
    /// <summary>
    /// First three track paths from the StandIn library that are not in its starting queue, used as
    /// Src for tracks 1-3. A request for one of them therefore adds a path the player did not start
    /// with. If the library has fewer than three such tracks, CreateLibrary indexes past the end.
    /// </summary>
    public readonly string[] Paths = StandIn.Library["tracks"]!.Select(t => (string)t["src"]!)
        .Except(StandIn.Library["queue"]!.Select(t => (string)t!)).Take(3).ToArray();
    /// <summary>
    /// Raw lines from the player socket, filled by the MessageReceived handler and consumed by
    /// Received and DrainReceived; blocking so Received can wait with a timeout.
    /// </summary>
    private readonly BlockingCollection<string> _received = new();
    private readonly SocketClient _socket = new();
    /// <summary>
    /// Controller, Host and BaseUrl are only assigned in InitializeAsync, so they hold null or
    /// empty until xUnit has awaited it.
    /// </summary>
    public RemoteController Controller = null!;
    public PartyModeHost Host = null!;
    public string BaseUrl = "";
    private readonly string _dbPath = DatabasePathProvider.GetDatabasePath();
    /// <summary>
    /// Path the pre-existing database was moved to, or null when there was none to restore.
    /// </summary>
    private string? _setAside;

    /// <summary>
    /// The database is set aside before CreateLibrary so EnsureCreated builds a fresh file.
    /// MessageReceived is subscribed before connecting so no early line is lost. The host is only
    /// treated as ready once /health answers.
    /// </summary>
    public async Task InitializeAsync()
    {
        _setAside = SetDatabaseAside(_dbPath, ".partymode-fixture");
        CreateLibrary(_dbPath, Paths);
        _socket.MessageReceived += (_, line) => _received.Add(line);
        Assert.True(await _socket.ConnectAsync(Player.Host, Player.Port));
        Controller = new RemoteController(_socket);
        (Host, BaseUrl) = NewHost(Controller);
        await Host.StartAsync();
        await WaitUntilUpAsync(BaseUrl);
    }

    public async Task DisposeAsync()
    {
        // The host is stopped before the socket it sends through is closed. Both singletons are
        // cleared so later test classes start empty. The test database is deleted before the
        // original is moved back, because File.Move fails on an existing target.
        await Host.StopAsync();
        Host.Dispose();
        _socket.Dispose();
        Player.Dispose();
        NowPlayingStateService.Instance.Clear();
        PartyModeRequestTracker.Instance.ClearAll();
        File.Delete(_dbPath);
        if (_setAside != null) File.Move(_setAside, _dbPath);
    }

    /// <summary>
    /// Discards every queued line without waiting.
    /// </summary>
    public void DrainReceived() { while (_received.TryTake(out _)) { } }

    /// <summary>The next line from the stand-in with this context, or null after the timeout.</summary>
    public JToken? Received(string context, int timeoutMs = 5000)
    {
        // Each TryTake waits up to timeoutMs for the next line, and lines with another context are
        // dropped. A steady stream of unrelated lines can therefore stretch the total wait beyond
        // the timeout. Only the data member of the matching line is returned.
        while (_received.TryTake(out var line, timeoutMs))
        {
            var json = JObject.Parse(line);
            if ((string?)json["context"] == context) return json["data"];
        }
        return null;
    }

    /// <summary>Runs the action and returns the stand-in's queue (paths, playing index) from the reply it brings.</summary>
    public async Task<(List<string> paths, int playing)> PlayerQueueAfter(Func<Task> action, string context)
    {
        // Draining first keeps an older reply with the same context from being taken as the answer
        // to this action. The reply's data holds a data array of objects with path and a
        // playingIndex.
        DrainReceived();
        await action();
        var queue = Received(context);
        Assert.NotNull(queue);
        return (queue!["data"]!.Select(t => (string)t["path"]!).ToList(), (int)queue["playingIndex"]!);
    }

    /// <summary>
    /// Each host gets its own free port. The caps of 3 queued tracks per session and 10 requests
    /// per minute are the numbers the ApiQueueAdd tests count against. The firewall step is off,
    /// and the service provider is empty.
    /// </summary>
    public static (PartyModeHost host, string baseUrl) NewHost(RemoteController controller)
    {
        var port = TestPorts.Free();
        var settings = new AppSettings
        {
            PartyModeEnabled = true,
            PartyModePort = port,
            PartyModePin = Pin,
            PartyModeAutoFirewall = false,
            PartyModeMaxQueuePerSession = 3,
            PartyModeRateLimitPerMinute = 10
        };
        var host = new PartyModeHost(settings, controller, new ServiceCollection().BuildServiceProvider());
        return (host, $"http://127.0.0.1:{port}");
    }

    /// <summary>
    /// Polls /health up to 100 times with 100 ms pauses, about ten seconds plus request time. A
    /// refused connection raises HttpRequestException and is retried; any non-success status is
    /// retried too.
    /// </summary>
    public static async Task WaitUntilUpAsync(string baseUrl)
    {
        using var http = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            try
            {
                if ((await http.GetAsync(baseUrl + "/health")).IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(100);
        }
        throw new TimeoutException("PartyMode server did not come up at " + baseUrl);
    }

    /// <summary>Moves an existing database file out of the way; returns where it went.</summary>
    public static string? SetDatabaseAside(string dbPath, string suffix)
    {
        // Returns null when there is nothing to move. A leftover file at the aside path is deleted
        // first so File.Move does not fail on it.
        if (!File.Exists(dbPath)) return null;
        var aside = dbPath + suffix;
        File.Delete(aside);
        File.Move(dbPath, aside);
        return aside;
    }

    // Tracks 1-4 are named; 55 filler tracks on their own albums make the album and track lists page.
    private static void CreateLibrary(string dbPath, string[] paths)
    {
        // Tracks 1 and 2 share artist Ann and album First Light with track numbers 2 and 1, so
        // album and artist pages list Beta before Alpha. Track 3 carries <, > and & to check
        // escaping. Track 4 has no Src, for the pathless request cases.
        using var db = new MusicBeeContext(new DbContextOptionsBuilder<MusicBeeContext>().UseSqlite($"Data Source={dbPath}").Options);
        db.Database.EnsureCreated();
        CachedTrack Track(int id, string? src, string title, string artist, string album, string genre, long ms, int no) =>
            new() { Id = id, Src = src, Title = title, Artist = artist, Album = album, Genre = genre, Duration = ms, TrackNo = no };
        db.CachedTracks.AddRange(
            Track(1, paths[0], "Alpha Song", "Ann", "First Light", "Rock", 185000, 2),
            Track(2, paths[1], "Beta Song", "Ann", "First Light", "Rock", 200000, 1),
            Track(3, paths[2], "Gamma <Co>", "Bob & Sons", "Second <Album>", "Jazz", 61000, 1),
            Track(4, null, "No Path", "Cy", "Third", "Pop", 1000, 1));
        // Each filler has its own album, giving 58 albums: page 0 shows Filler 00 to Filler 49,
        // and page 1 shows Filler 50 to 54 plus First Light, Second <Album> and Third, which is 8
        // rows.
        for (var i = 0; i < 55; i++) db.CachedTracks.Add(Track(100 + i, $"C:\\Music\\f{i}.mp3", $"Filler {i:D2}", "Filler", $"Filler {i:D2}", "Filler", 1000, 1));
        db.SaveChanges();
    }
}

public class PartyModeTests : IClassFixture<PartyModeFixture>
{
    private const string Pin = PartyModeFixture.Pin;
    private readonly PartyModeFixture _f;

    /// <summary>
    /// xUnit builds a new test-class instance per test, so draining here gives each test an empty
    /// line queue while the fixture itself is shared.
    /// </summary>
    public PartyModeTests(PartyModeFixture fixture)
    {
        _f = fixture;
        _f.DrainReceived();
    }

    /// <summary>
    /// Each client has its own cookie container, so each is a separate session. Redirects are not
    /// followed, so tests can read the Location header.
    /// </summary>
    private HttpClient Guest(string? baseUrl = null) => new(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() })
    {
        BaseAddress = new Uri(baseUrl ?? _f.BaseUrl)
    };

    /// <summary>
    /// A correct PIN redirects to /browse; this returned client carries that session cookie.
    /// </summary>
    private async Task<HttpClient> LoggedInGuest()
    {
        var guest = Guest();
        var response = await guest.PostAsync("/login", Form(("pin", Pin)));
        Assert.Equal("/browse", Location(response));
        return guest;
    }

    private static FormUrlEncodedContent Form(params (string key, string value)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.key, f.value)));

    /// <summary>
    /// OriginalString keeps a relative Location exactly as the server sent it, query encoding
    /// included.
    /// </summary>
    private static string? Location(HttpResponseMessage response) => response.Headers.Location?.OriginalString;

    private static async Task<string> Html(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Counts non-overlapping occurrences from how much shorter the text gets when they are
    /// removed, e.g. text "abab" and part "ab" give (4 - 0) / 2 = 2.
    /// </summary>
    private static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

    /// <summary>
    /// A fresh client without cookies per call, so only the Bearer token can authenticate. The body
    /// object is serialized to JSON through JObject.FromObject.
    /// </summary>
    private async Task<HttpResponseMessage> Api(HttpMethod method, string url, string? token, object? body = null)
    {
        using var request = new HttpRequestMessage(method, _f.BaseUrl + url);
        if (token != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        if (body != null) request.Content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
        using var http = new HttpClient();
        return await http.SendAsync(request);
    }

    private static async Task<JToken> Json(HttpResponseMessage response) => JToken.Parse(await response.Content.ReadAsStringAsync());

    /// <summary>
    /// Every token is checked to come with a 1800-second expiry before being returned.
    /// </summary>
    private async Task<string> ApiToken()
    {
        var response = await Api(HttpMethod.Post, "/api/session/validate", null, new { pin = Pin });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var json = await Json(response);
        Assert.Equal(1800, (int)json["expiresIn"]!);
        return (string)json["token"]!;
    }

    // ==================== host lifecycle ====================

    [Fact]
    public async Task StartStop_RaisesStatusChanged_AndServesHealth()
    {
        // A second host on its own port, sharing the fixture's controller, with its events
        // recorded from before start.
        var (host, baseUrl) = PartyModeFixture.NewHost(_f.Controller);
        var events = new List<PartyModeStatusEventArgs>();
        host.StatusChanged += (_, e) => events.Add(e);

        await host.StartAsync();
        await PartyModeFixture.WaitUntilUpAsync(baseUrl);
        Assert.True(host.IsRunning);
        // Start raises exactly one event, and it reports running.
        Assert.True(events.Single().IsRunning);
        // The invite URL carries the token the PIN service issues, which the login page accepts.
        Assert.EndsWith("?t=" + host.GenerateAccessToken(), events[0].UrlWithKey);
        using (var http = new HttpClient())
            Assert.Equal("{\"value\":\"ok\"}", await http.GetStringAsync(baseUrl + "/health"));

        await host.StopAsync();
        Assert.False(host.IsRunning);
        Assert.False(events.Last().IsRunning);
        Assert.Null(events.Last().Error);
        using (var http = new HttpClient())
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => http.GetAsync(baseUrl + "/health"));
        host.Dispose();
    }

    [Fact]
    public async Task Start_OnAPortInUse_FailsAndReportsNotRunning()
    {
        var (host, baseUrl) = PartyModeFixture.NewHost(_f.Controller);
        var events = new List<PartyModeStatusEventArgs>();
        host.StatusChanged += (_, e) => events.Add(e);
        // Binding the host's port on all interfaces first makes the host's own bind fail.
        var taken = new System.Net.Sockets.TcpListener(IPAddress.Any, new Uri(baseUrl).Port);
        taken.Start();
        try
        {
            await Assert.ThrowsAnyAsync<IOException>(() => host.StartAsync());
            Assert.False(host.IsRunning);
            Assert.False(events.Single().IsRunning);
            // The failure is reported through StatusChanged with the socket error text as well as
            // by the thrown exception.
            Assert.Contains("address already in use", events.Single().Error);
        }
        finally
        {
            taken.Stop();
            host.Dispose();
        }
    }

    /// <summary>
    /// Moving the fixture's database aside means this new host finds no library file; the finally
    /// block restores it even if an assertion fails.
    /// </summary>
    [Fact]
    public async Task NoDatabase_PagesShowLibraryNotSynced_AndApiIsNotMapped()
    {
        var dbPath = DatabasePathProvider.GetDatabasePath();
        var aside = PartyModeFixture.SetDatabaseAside(dbPath, ".partymode-nodb");
        var (host, baseUrl) = PartyModeFixture.NewHost(_f.Controller);
        try
        {
            await host.StartAsync();
            await PartyModeFixture.WaitUntilUpAsync(baseUrl);
            using var guest = Guest(baseUrl);
            Assert.Equal("/browse", Location(await guest.PostAsync("/login", Form(("pin", Pin)))));
            foreach (var url in new[] { "/browse", "/album?name=X", "/tracks", "/search?q=a" })
                Assert.Contains("Library Not Synced", await Html(guest, url));
            // Without a database the API routes are not mapped, so even a correct PIN gets 404.
            var api = await guest.PostAsync("/api/session/validate", new StringContent("{\"pin\":\"" + Pin + "\"}", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.NotFound, api.StatusCode);
        }
        finally
        {
            await host.StopAsync();
            host.Dispose();
            if (aside != null) File.Move(aside, dbPath);
        }
    }

    // ==================== login ====================

    [Fact]
    public async Task Root_ShowsLogin_PrefillsPinFromKey_AndLogsInWithInviteToken()
    {
        // Uses the fixture's host, so the GenerateAccessToken value matches its PIN service.
        using var guest = Guest();
        var login = await Html(guest, "/");
        Assert.Contains("action=\"/login\"", login);
        Assert.Contains("name=\"pin\"", login);

        var prefilled = await Html(guest, "/?k=" + callevo.UX.QRCodeDialog.ObfuscatePin(Pin));
        Assert.Contains($"value=\"{Pin}\"", prefilled);

        // An unknown t token falls back to the login form instead of redirecting.
        var badToken = await guest.GetAsync("/?t=not-a-token");
        Assert.Contains("action=\"/login\"", await badToken.Content.ReadAsStringAsync());

        var good = await guest.GetAsync("/?t=" + _f.Host.GenerateAccessToken());
        Assert.Equal("/browse", Location(good));
        Assert.Equal(HttpStatusCode.OK, (await guest.GetAsync("/browse")).StatusCode);
        // With the session cookie set, the root goes straight to browsing.
        Assert.Equal("/browse", Location(await guest.GetAsync("/")));
    }

    [Fact]
    public async Task Login_WrongPin_ShowsInvalidPin_AndSetsNoSession()
    {
        using var guest = Guest();
        var response = await guest.PostAsync("/login", Form(("pin", "99999999")));
        Assert.Contains("Invalid PIN", await response.Content.ReadAsStringAsync());
        // Without a session cookie, /browse redirects to the root login.
        Assert.Equal("/", Location(await guest.GetAsync("/browse")));
        // An unset party PIN (the settings default) lets nobody in.
        Assert.False(new PinService(NullLogger<PinService>.Instance, () => "", callevo.UX.PartyInviteDialog.GenerateAccessToken).ValidatePin(""));
    }

    [Fact]
    public async Task Logout_EndsSession()
    {
        using var guest = await LoggedInGuest();
        // Logout redirects to the root, and the same cookie no longer opens /browse.
        Assert.Equal("/", Location(await guest.GetAsync("/logout")));
        Assert.Equal("/", Location(await guest.GetAsync("/browse")));
    }

    // ==================== browsing ====================

    [Theory]
    [InlineData("/browse", 50, "Filler 00", "/browse?page=1")]
    [InlineData("/browse?page=1", 8, "Third", "/browse?page=0")]
    [InlineData("/browse?page=99", 8, "Third", "/browse?page=0")]
    [InlineData("/tracks", 50, "Alpha Song", "/tracks?page=1")]
    public async Task ListPages_ArePagedBy50(string url, int rows, string shown, string pagerLink)
    {
        // Album rows are counted by <li> and track rows by their trackId input. A page past the
        // end, such as 99, shows the last page with its link back to page 0.
        using var guest = await LoggedInGuest();
        var html = await Html(guest, url);
        var rowMarker = url.StartsWith("/tracks") ? "name=\"trackId\"" : "<li>";
        Assert.Equal(rows, Count(html, rowMarker));
        Assert.Contains(shown, html);
        Assert.Contains($"href=\"{pagerLink}\"", html);
    }

    /// <summary>
    /// The href carries the name URL-encoded (%20, %3C, %26) while the link text is HTML-encoded,
    /// followed by a pluralised track count.
    /// </summary>
    [Theory]
    [InlineData("/browse?page=1", "/album?name=Second%20%3CAlbum%3E", "Second &lt;Album&gt;</a> (1 track)")]
    [InlineData("/artists", "/artist?name=Bob%20%26%20Sons", "Bob &amp; Sons</a> (1 track)")]
    [InlineData("/genres", "/genre?name=Rock", "Rock</a> (2 tracks)")]
    public async Task GroupPages_LinkEachNameWithCount(string url, string href, string text)
    {
        using var guest = await LoggedInGuest();
        var html = await Html(guest, url);
        Assert.Contains($"href=\"{href}\"", html);
        Assert.Contains(text, html);
    }

    /// <summary>
    /// Each listed track has one trackId input and three mode inputs, matching the queue, next and
    /// now modes below. The returnUrl field holds the page URL HTML-encoded so the request
    /// redirects back to it.
    /// </summary>
    [Theory]
    [InlineData("/album?name=First%20Light", "Beta Song", "Alpha Song")]
    [InlineData("/artist?name=Ann", "Beta Song", "Alpha Song")]
    [InlineData("/genre?name=Jazz", "Gamma &lt;Co&gt;", null)]
    [InlineData("/search?q=Song", "Alpha Song", "Beta Song")]
    public async Task TrackPages_ListMatchingTracksInOrder_WithRequestForms(string url, string first, string? second)
    {
        using var guest = await LoggedInGuest();
        var html = await Html(guest, url);
        var expected = second == null ? 1 : 2;
        Assert.Equal(expected, Count(html, "name=\"trackId\""));
        Assert.Equal(expected * 3, Count(html, "name=\"mode\""));
        Assert.Contains(first, html);
        if (second != null) Assert.True(html.IndexOf(first, StringComparison.Ordinal) < html.IndexOf(second, StringComparison.Ordinal));
        Assert.Contains($"name=\"returnUrl\" value=\"{WebUtility.HtmlEncode(url)}\"", html);
    }

    /// <summary>
    /// A missing or whitespace-only name or query redirects to the matching list page instead of
    /// showing an empty one.
    /// </summary>
    [Theory]
    [InlineData("/album", "/browse")]
    [InlineData("/artist?name=", "/artists")]
    [InlineData("/genre?name=%20", "/genres")]
    [InlineData("/search?q=", "/browse")]
    public async Task TrackPages_WithoutName_RedirectToTheirList(string url, string target)
    {
        using var guest = await LoggedInGuest();
        Assert.Equal(target, Location(await guest.GetAsync(url)));
    }

    // ==================== requests ====================

    [Theory]
    [InlineData("queue", true)]
    [InlineData("next", true)]
    [InlineData("now", false)]
    public async Task Request_ReachesPlayerQueueAndTracker(string mode, bool pending)
    {
        using var guest = await LoggedInGuest();
        // The player's current list and playing index, taken before the request so the change can
        // be computed.
        var (before, playing) = await _f.PlayerQueueAfter(() => _f.Controller.RequestNowPlayingListAsync(), "nowplayinglist");
        HttpResponseMessage response = null!;
        // A request makes the player send nowplayinglistchanged with its new list.
        var (after, nowPlaying) = await _f.PlayerQueueAfter(async () => response = await guest.PostAsync("/request",
            Form(("trackId", "1"), ("mode", mode), ("returnUrl", "/album?name=First%20Light"))), "nowplayinglistchanged");
        // The guest is sent back to returnUrl with a msg parameter appended.
        Assert.StartsWith("/album?name=First%20Light&msg=", Location(response));

        // The stand-in's queue: "queue" appends, "next" inserts after the playing track, "now" also plays it.
        var at = mode == "queue" ? before.Count : playing + 1;
        // With before [a, b, c] playing index 0, queue gives at = 3 and [a, b, c, p], while next
        // and now give at = 1 and [a, p, b, c].
        Assert.Equal(before.Take(at).Append(_f.Paths[0]).Concat(before.Skip(at)), after);
        Assert.Equal(mode == "now" ? at : playing, nowPlaying);

        // GetRequestHistory(1) yields the newest request, the one just made.
        var tracked = PartyModeRequestTracker.Instance.GetRequestHistory(1).Single();
        Assert.Equal(("Alpha Song", mode), (tracked.TrackTitle, tracked.Mode));
        // Requests made with now are not left pending; queue and next are.
        Assert.Equal(pending, PartyModeRequestTracker.Instance.GetPendingRequests().Any(r => r.RequestId == tracked.RequestId));
    }

    [Theory]
    [InlineData("abc", "/browse?msg=Invalid+track")]
    [InlineData("4", "/browse?msg=Track+not+found")]
    [InlineData("12345", "/browse?msg=Track+not+found")]
    public async Task Request_UnknownOrPathlessTrack_SendsNothing(string trackId, string location)
    {
        // "abc" is not a number, track 4 has no path and 12345 is not in the library. The 300 ms
        // wait confirms the player received no list change.
        using var guest = await LoggedInGuest();
        var response = await guest.PostAsync("/request", Form(("trackId", trackId)));
        Assert.Equal(location, Location(response));
        Assert.Null(_f.Received("nowplayinglistchanged", 300));
    }

    [Fact]
    public async Task Queue_ShowsPendingRequests_AndOnlyTheOwnerRemoves()
    {
        // Two sessions, so ownership of a request can be told apart.
        using var owner = await LoggedInGuest();
        using var other = await LoggedInGuest();
        await owner.PostAsync("/request", Form(("trackId", "2"), ("mode", "queue")));
        var requestId = PartyModeRequestTracker.Instance.GetRequestHistory(1).Single().RequestId;
        var removeField = $"name=\"requestId\" value=\"{requestId}\"";

        Assert.Contains(removeField, await Html(owner, "/queue"));
        var otherView = await Html(other, "/queue");
        Assert.Contains("Beta Song", otherView);
        Assert.DoesNotContain(removeField, otherView);

        // The other session's removal is refused with a message, and the owner's succeeds.
        Assert.Equal("/queue?msg=Cannot+remove+request", Location(await other.PostAsync("/queue/remove", Form(("requestId", requestId)))));
        Assert.Equal("/queue?msg=Request+removed", Location(await owner.PostAsync("/queue/remove", Form(("requestId", requestId)))));
        Assert.DoesNotContain(removeField, await Html(owner, "/queue"));
    }

    // ==================== admin ====================

    [Fact]
    public async Task Admin_LoginShowsAnalytics_ClearsPending_AndLogsOut()
    {
        // Admin login needs the party PIN within a guest session. Before it, clear-pending still
        // redirects to /admin but leaves the pending request in place.
        using var guest = await LoggedInGuest();
        Assert.Contains("action=\"/admin/login\"", await Html(guest, "/admin"));
        Assert.Contains("Invalid PIN", await (await guest.PostAsync("/admin/login", Form(("pin", "1111")))).Content.ReadAsStringAsync());
        await guest.PostAsync("/request", Form(("trackId", "3"), ("mode", "next")));
        Assert.Equal("/admin", Location(await guest.PostAsync("/admin/clear-pending", Form())));
        Assert.NotEmpty(PartyModeRequestTracker.Instance.GetPendingRequests());

        Assert.Equal("/admin", Location(await guest.PostAsync("/admin/login", Form(("pin", Pin)))));
        var admin = await Html(guest, "/admin");
        Assert.Contains("Gamma &lt;Co&gt;", admin);
        Assert.Contains("action=\"/admin/clear-pending\"", admin);
        // The pending count is followed directly by a tag, so "<" rules out a longer number.
        Assert.Contains($"Pending: {PartyModeRequestTracker.Instance.GetPendingRequests().Count}<", admin);

        Assert.Equal("/admin?msg=Pending+queue+cleared", Location(await guest.PostAsync("/admin/clear-pending", Form())));
        Assert.Empty(PartyModeRequestTracker.Instance.GetPendingRequests());

        // Admin logout returns to /browse and /admin shows its login again, so the guest session
        // survives it.
        Assert.Equal("/browse", Location(await guest.GetAsync("/admin/logout")));
        Assert.Contains("action=\"/admin/login\"", await Html(guest, "/admin"));
    }

    // ==================== JSON API ====================

    [Fact]
    public async Task ApiSession_ValidatesPin()
    {
        // A blank PIN is a bad request, a wrong one is unauthorised, and two validations of the
        // right PIN give different tokens.
        Assert.Equal(HttpStatusCode.BadRequest, (await Api(HttpMethod.Post, "/api/session/validate", null, new { pin = " " })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Api(HttpMethod.Post, "/api/session/validate", null, new { pin = "0000" })).StatusCode);
        var token = await ApiToken();
        Assert.NotEqual(token, await ApiToken());
    }

    [Theory]
    [InlineData("/api/library/albums?page=0&pageSize=10")]
    [InlineData("/api/album?name=First%20Light")]
    [InlineData("/api/search?q=Song&page=0&pageSize=10")]
    [InlineData("/api/nowplaying")]
    [InlineData("/api/nowplaying/lyrics")]
    [InlineData("/api/nowplaying/cover")]
    public async Task Api_WithoutValidToken_IsUnauthorized(string url)
    {
        // Both a missing header and an unknown token are rejected.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Api(HttpMethod.Get, url, null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Api(HttpMethod.Get, url, "forged")).StatusCode);
    }

    [Fact]
    public async Task ApiLibrary_ListsAlbumsTracksAndSearchResults()
    {
        var token = await ApiToken();
        // Page numbers start at 0, so page 1 with size 2 holds the third and fourth albums.
        var albums = (JArray)await Json(await Api(HttpMethod.Get, "/api/library/albums?page=1&pageSize=2", token));
        Assert.Equal(new[] { "Filler 02", "Filler 03" }, albums.Select(a => (string)a["title"]!));

        var tracks = (JArray)await Json(await Api(HttpMethod.Get, "/api/album?name=First%20Light", token));
        // Album tracks come in track-number order with duration kept in milliseconds.
        Assert.Equal(new[] { "Beta Song", "Alpha Song" }, tracks.Select(t => (string)t["title"]!));
        Assert.Equal(200000, (long)tracks[0]["duration"]!);

        // Search ignores case. A one-letter query and a blank album name are rejected.
        var found = (JArray)await Json(await Api(HttpMethod.Get, "/api/search?q=gAMMA&page=0&pageSize=10", token));
        Assert.Equal("Second <Album>", (string)found.Single()["album"]!);

        Assert.Equal(HttpStatusCode.BadRequest, (await Api(HttpMethod.Get, "/api/search?q=a&page=0&pageSize=10", token)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Api(HttpMethod.Get, "/api/album?name=%20", token)).StatusCode);
    }

    [Fact]
    public async Task NowPlaying_ApiAndPageStrip_ShowThePlayerState()
    {
        // The singleton state is set directly; the finally block clears it so other tests do not
        // see this track.
        var state = NowPlayingStateService.Instance;
        state.UpdateTrack("Ann", "Alpha Song", "First Light", 185000);
        state.UpdateState("Playing");
        state.UpdatePosition(61000);
        state.UpdateQueueLength(4);
        state.UpdateLyrics("la la");
        state.UpdateCover("");
        try
        {
            var token = await ApiToken();
            var np = await Json(await Api(HttpMethod.Get, "/api/nowplaying", token));
            // State comes back lower-case, and position and duration in whole seconds: 61000 ms
            // gives 61 and 185000 ms gives 185.
            Assert.Equal(("playing", "Alpha Song", 61, 185, 4),
                ((string)np["state"]!, (string)np["track"]!["title"]!, (int)np["track"]!["position"]!, (int)np["track"]!["duration"]!, (int)np["queueLength"]!));
            // /api/status answers without a token.
            Assert.Equal("playing", (string)(await Json(await Api(HttpMethod.Get, "/api/status", null)))["state"]!);
            Assert.Equal("la la", (string)(await Json(await Api(HttpMethod.Get, "/api/nowplaying/lyrics", token)))["lyrics"]!);

            // An empty cover is 404 and text that is not Base64 is 400. Valid Base64 is returned
            // decoded and unchanged, typed image/jpeg.
            Assert.Equal(HttpStatusCode.NotFound, (await Api(HttpMethod.Get, "/api/nowplaying/cover", token)).StatusCode);
            state.UpdateCover("not base64!");
            Assert.Equal(HttpStatusCode.BadRequest, (await Api(HttpMethod.Get, "/api/nowplaying/cover", token)).StatusCode);
            state.UpdateCover(Convert.ToBase64String(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }));
            var cover = await Api(HttpMethod.Get, "/api/nowplaying/cover", token);
            Assert.Equal("image/jpeg", cover.Content.Headers.ContentType?.MediaType);
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }, await cover.Content.ReadAsByteArrayAsync());

            using var guest = await LoggedInGuest();
            var page = await Html(guest, "/queue");
            // 61 s shows as 1:01 and 185 s as 3:05.
            Assert.Contains("<b>Alpha Song</b> - Ann (1:01 / 3:05)", page);
            Assert.Contains("Queue: 4", page);
        }
        finally
        {
            state.Clear();
        }
    }

    [Fact]
    public async Task ApiQueueAdd_QueuesOnPlayer_UpToTheSessionCap()
    {
        var token = await ApiToken();
        Assert.Equal(HttpStatusCode.Unauthorized, (await Api(HttpMethod.Post, "/api/queue/add", "forged", new { trackId = 1 })).StatusCode);
        // A track id not in the library is a bad request.
        Assert.Equal(HttpStatusCode.BadRequest, (await Api(HttpMethod.Post, "/api/queue/add", token, new { trackId = 999 })).StatusCode);

        // Each of the three allowed adds appends track 2's path at the end of the player's list.
        for (var i = 0; i < 3; i++)
        {
            var added = await Json(await Api(HttpMethod.Post, "/api/queue/add", token, new { trackId = 2, requester = "Zoe" }));
            Assert.Equal("queued", (string)added["status"]!);
            Assert.Equal(_f.Paths[1], (string)_f.Received("nowplayinglistchanged")!["data"]!.Last()["path"]!);
        }

        // The fourth add on the same token exceeds the cap of 3 and is refused with a message
        // containing "cap".
        var capped = await Api(HttpMethod.Post, "/api/queue/add", token, new { trackId = 2 });
        Assert.Equal(HttpStatusCode.BadRequest, capped.StatusCode);
        Assert.Contains("cap", await capped.Content.ReadAsStringAsync());
        // A track without a path is not queued and does not count against the cap.
        Assert.Equal("failed", (string)(await Json(await Api(HttpMethod.Post, "/api/queue/add", await ApiToken(), new { trackId = 4 })))["status"]!);
    }

    [Fact]
    public async Task ApiQueueAdd_IsRateLimitedPerSession()
    {
        var token = await ApiToken();
        // Ten rejected adds still use up the 10-per-minute allowance. The eleventh call gets 429
        // even for a valid track, while a new token is not limited.
        for (var i = 0; i < 10; i++)
            Assert.Equal(HttpStatusCode.BadRequest, (await Api(HttpMethod.Post, "/api/queue/add", token, new { trackId = 999 })).StatusCode);
        Assert.Equal((HttpStatusCode)429, (await Api(HttpMethod.Post, "/api/queue/add", token, new { trackId = 1 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Api(HttpMethod.Post, "/api/queue/add", await ApiToken(), new { trackId = 999 })).StatusCode);
    }
}
