using System.Net;
using System.Text;

namespace PartyMode;

/// <summary>
/// The server-rendered PartyMode pages: plain HTML forms and links with inline CSS, no JavaScript.
/// Every text is HTML-encoded and every name in a URL is escaped.
/// </summary>
public static class PartyModePages
{
    private const string Style =
        "body{font-family:sans-serif;max-width:960px;margin:0 auto;padding:8px;color:#222;background:#fafafa}" +
        "nav a{margin-right:12px}nav form{margin:6px 0}.np{background:#e8e8f4;padding:6px;margin:6px 0}" +
        ".msg{background:#dfd;padding:6px}.err{background:#fdd;padding:6px}table{border-collapse:collapse;width:100%}" +
        "th,td{text-align:left;padding:4px;border-bottom:1px solid #ddd}form.inline{display:inline;margin:0}" +
        "button{margin:1px}.pager{margin:8px 0}";

    public static string LoginPage(string? error, string? pin = null) => Layout("PartyMode", null, null,
        ErrorBanner(error) +
        "<form method=\"post\" action=\"/login\"><label>Party PIN <input name=\"pin\" autocomplete=\"off\" value=\"" +
        H(pin) + "\"></label> <button type=\"submit\">Join</button></form>", nav: false);

    public static string BrowsePage(List<AlbumInfo> albums, NowPlayingInfo nowPlaying, string? msg, int page, int totalPages) =>
        Layout("Albums", nowPlaying, msg,
            NameList(albums.Select(a => (a.Name, a.TrackCount)), "/album") + Pager("/browse", page, totalPages));

    public static string AlbumPage(string album, List<TrackInfo> tracks, NowPlayingInfo nowPlaying, string? msg) =>
        Layout(album, nowPlaying, msg, TrackTable(tracks, "/album?name=" + Uri.EscapeDataString(album)));

    public static string ArtistsPage(List<ArtistInfo> artists, NowPlayingInfo nowPlaying, string? msg, int page, int totalPages) =>
        Layout("Artists", nowPlaying, msg,
            NameList(artists.Select(a => (a.Name, a.TrackCount)), "/artist") + Pager("/artists", page, totalPages));

    public static string ArtistPage(string artist, List<TrackInfo> tracks, NowPlayingInfo nowPlaying, string? msg) =>
        Layout(artist, nowPlaying, msg, TrackTable(tracks, "/artist?name=" + Uri.EscapeDataString(artist)));

    public static string GenresPage(List<GenreInfo> genres, NowPlayingInfo nowPlaying, string? msg, int page, int totalPages) =>
        Layout("Genres", nowPlaying, msg,
            NameList(genres.Select(g => (g.Name, g.TrackCount)), "/genre") + Pager("/genres", page, totalPages));

    public static string GenrePage(string genre, List<TrackInfo> tracks, NowPlayingInfo nowPlaying, string? msg) =>
        Layout(genre, nowPlaying, msg, TrackTable(tracks, "/genre?name=" + Uri.EscapeDataString(genre)));

    public static string TracksPage(List<TrackInfo> tracks, NowPlayingInfo nowPlaying, string? msg, int page, int totalPages) =>
        Layout("Tracks", nowPlaying, msg, TrackTable(tracks, "/tracks?page=" + page) + Pager("/tracks", page, totalPages));

    public static string SearchPage(string q, List<TrackInfo> tracks, NowPlayingInfo nowPlaying, string? msg) =>
        Layout("Search", nowPlaying, msg,
            "<p>" + tracks.Count + (tracks.Count >= 100 ? " (first)" : "") + " results for \"" + H(q) + "\"</p>" +
            TrackTable(tracks, "/search?q=" + Uri.EscapeDataString(q)), q: q);

    public static string QueuePage(NowPlayingInfo nowPlaying, List<QueuedRequestInfo> requests, string sessionId, string? msg) =>
        Layout("Requests", nowPlaying, msg, RequestTable(requests, r => r.SessionId == sessionId, showStatus: false));

    public static string AdminLoginPage(string? error = null) => Layout("Admin", null, null,
        ErrorBanner(error) +
        "<form method=\"post\" action=\"/admin/login\"><label>Party PIN <input name=\"pin\" type=\"password\" autocomplete=\"off\"></label> " +
        "<button type=\"submit\">Enter</button></form>");

    public static string AdminPage(AdminAnalyticsInfo analytics, List<QueuedRequestInfo> recent, string? msg)
    {
        var body = new StringBuilder();
        body.Append("<ul><li>Requests today: ").Append(analytics.TotalRequestsToday)
            .Append("</li><li>Guests today: ").Append(analytics.UniqueSessions)
            .Append("</li><li>Pending: ").Append(analytics.PendingCount)
            .Append("</li><li>All requests: ").Append(analytics.TotalRequestsAllTime).Append("</li></ul>");

        body.Append("<h2>Top tracks today</h2>");
        if (analytics.TopTracks.Count == 0) body.Append("<p>None yet.</p>");
        else
        {
            body.Append("<table><tr><th>Title</th><th>Artist</th><th>Requests</th></tr>");
            foreach (var t in analytics.TopTracks)
                body.Append("<tr><td>").Append(H(t.TrackTitle)).Append("</td><td>").Append(H(t.TrackArtist))
                    .Append("</td><td>").Append(t.RequestCount).Append("</td></tr>");
            body.Append("</table>");
        }

        body.Append("<h2>Recent requests</h2>")
            .Append(RequestTable(recent, r => r.Status == "Queued" || r.Status == "Pending", showStatus: true))
            .Append("<form method=\"post\" action=\"/admin/clear-pending\"><button type=\"submit\">Clear pending requests</button></form>")
            .Append("<p><a href=\"/admin/logout\">Leave admin</a></p>");
        return Layout("Admin", null, msg, body.ToString());
    }

    public static string ErrorPage(string title, string message, string hint) => Layout(title, null, null,
        "<p class=\"err\">" + H(message) + "</p><p>" + H(hint) + "</p><p><a href=\"/\">Try again</a></p>", nav: false);

    // One layout for every page: nav and search form, now-playing strip, message banner, heading, body.
    private static string Layout(string title, NowPlayingInfo? nowPlaying, string? msg, string body, bool nav = true, string? q = null)
    {
        var sb = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
        sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><title>")
            .Append(H(title)).Append("</title><style>").Append(Style).Append("</style></head><body>");
        if (nav)
        {
            sb.Append("<nav><a href=\"/browse\">Albums</a><a href=\"/artists\">Artists</a><a href=\"/genres\">Genres</a>")
                .Append("<a href=\"/tracks\">Tracks</a><a href=\"/queue\">Requests</a><a href=\"/admin\">Admin</a><a href=\"/logout\">Log out</a>")
                .Append("<form method=\"get\" action=\"/search\"><input name=\"q\" value=\"").Append(H(q))
                .Append("\" placeholder=\"Search\"> <button type=\"submit\">Search</button></form></nav>");
        }
        if (nowPlaying != null)
        {
            sb.Append("<div class=\"np\">");
            if (string.IsNullOrEmpty(nowPlaying.Title)) sb.Append("Nothing playing");
            else
                sb.Append(H(nowPlaying.State)).Append(": <b>").Append(H(nowPlaying.Title)).Append("</b> - ").Append(H(nowPlaying.Artist))
                    .Append(" (").Append(Time(nowPlaying.Position)).Append(" / ").Append(Time(nowPlaying.Duration)).Append(')');
            sb.Append(" &middot; Queue: ").Append(nowPlaying.QueueLength).Append("</div>");
        }
        if (!string.IsNullOrEmpty(msg)) sb.Append("<p class=\"msg\">").Append(H(msg)).Append("</p>");
        sb.Append("<h1>").Append(H(title)).Append("</h1>").Append(body).Append("</body></html>");
        return sb.ToString();
    }

    private static string TrackTable(List<TrackInfo> tracks, string returnUrl)
    {
        if (tracks.Count == 0) return "<p>No tracks.</p>";
        var sb = new StringBuilder("<table><tr><th>Title</th><th>Artist</th><th>Album</th><th>Time</th><th>Request</th></tr>");
        foreach (var t in tracks)
        {
            sb.Append("<tr><td>").Append(H(t.Title ?? "Unknown")).Append("</td><td>").Append(NameLink("/artist", t.Artist))
                .Append("</td><td>").Append(NameLink("/album", t.Album)).Append("</td><td>").Append(Time(t.DurationSeconds))
                .Append("</td><td><form class=\"inline\" method=\"post\" action=\"/request\"><input type=\"hidden\" name=\"trackId\" value=\"")
                .Append(t.Id).Append("\"><input type=\"hidden\" name=\"returnUrl\" value=\"").Append(H(returnUrl)).Append("\">")
                .Append("<button name=\"mode\" value=\"queue\">Queue</button><button name=\"mode\" value=\"next\">Next</button>")
                .Append("<button name=\"mode\" value=\"now\">Play now</button></form></td></tr>");
        }
        return sb.Append("</table>").ToString();
    }

    private static string RequestTable(List<QueuedRequestInfo> requests, Func<QueuedRequestInfo, bool> canRemove, bool showStatus)
    {
        if (requests.Count == 0) return "<p>No requests.</p>";
        var sb = new StringBuilder("<table><tr><th>Title</th><th>Artist</th><th>Mode</th><th>By</th><th>When</th>");
        if (showStatus) sb.Append("<th>Status</th>");
        sb.Append("<th></th></tr>");
        foreach (var r in requests)
        {
            sb.Append("<tr><td>").Append(H(r.TrackTitle)).Append("</td><td>").Append(H(r.TrackArtist)).Append("</td><td>")
                .Append(H(r.Mode)).Append("</td><td>").Append(H(r.RequesterDisplay)).Append("</td><td>").Append(H(r.TimeAgo)).Append("</td>");
            if (showStatus) sb.Append("<td>").Append(H(r.Status)).Append("</td>");
            sb.Append("<td>");
            if (canRemove(r))
                sb.Append("<form class=\"inline\" method=\"post\" action=\"/queue/remove\"><input type=\"hidden\" name=\"requestId\" value=\"")
                    .Append(H(r.RequestId)).Append("\"><button type=\"submit\">Remove</button></form>");
            sb.Append("</td></tr>");
        }
        return sb.Append("</table>").ToString();
    }

    private static string NameList(IEnumerable<(string Name, int Count)> items, string path)
    {
        var sb = new StringBuilder("<ul>");
        foreach (var (name, count) in items)
            sb.Append("<li>").Append(NameLink(path, name)).Append(" (").Append(count).Append(count == 1 ? " track)" : " tracks)").Append("</li>");
        return sb.Append("</ul>").ToString();
    }

    private static string NameLink(string path, string? name) => string.IsNullOrEmpty(name)
        ? "Unknown"
        : "<a href=\"" + H(path + "?name=" + Uri.EscapeDataString(name)) + "\">" + H(name) + "</a>";

    private static string Pager(string path, int page, int totalPages)
    {
        if (totalPages <= 1) return "";
        var sb = new StringBuilder("<p class=\"pager\">");
        if (page > 0) sb.Append("<a href=\"").Append(path).Append("?page=").Append(page - 1).Append("\">&laquo; Previous</a> ");
        sb.Append("Page ").Append(page + 1).Append(" of ").Append(totalPages);
        if (page < totalPages - 1) sb.Append(" <a href=\"").Append(path).Append("?page=").Append(page + 1).Append("\">Next &raquo;</a>");
        return sb.Append("</p>").ToString();
    }

    private static string ErrorBanner(string? error) => string.IsNullOrEmpty(error) ? "" : "<p class=\"err\">" + H(error) + "</p>";

    private static string Time(int seconds) => seconds < 0 ? "0:00" : $"{seconds / 60}:{seconds % 60:D2}";

    private static string H(string? text) => WebUtility.HtmlEncode(text ?? "");
}
