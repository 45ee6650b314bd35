/*
 * Runs an ASP.NET Core web server on the configured LAN port so guests can log in with a PIN or a
 * URL token, browse the music library read-only from the shared SQLite file, and send play or
 * queue requests to the RemoteController. StartAsync builds and starts the app, then parks a
 * background task that waits for cancellation. StopAsync cancels that token, waits briefly and
 * disposes the app. One semaphore serializes both. Guest sessions and admin tokens live in static
 * in-memory dictionaries that the page handlers check, so all instances share them and they are
 * lost when the process exits.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Extensions.Logging;
using PartyMode;
using PartyMode.Endpoints;
using static PartyMode.PartyModePages;
using PartyMode.Services;
using RemoteViewer;
using callevo.UX;

namespace callevo.Services;

/// <summary>
/// Hosts the PartyMode web UI for guest track requests.
/// Manages the ASP.NET Core server lifecycle alongside the main app.
/// </summary>
public class PartyModeHost : IDisposable
{
    /// <summary>
    /// ASP.NET Core's logging providers are cleared in BuildWebApplication, so messages from the
    /// host itself go through this NLog logger.
    /// </summary>
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    // Issued guest session IDs and admin tokens with their expiry times
    private static readonly ConcurrentDictionary<string, DateTimeOffset> ActiveSessions = new();
    /// <summary>
    /// Admin tokens are kept apart from guest sessions. The admin pages need both a valid
    /// party_session cookie and a valid party_admin cookie. Entries in either map are removed only
    /// on logout, or when an expired value is presented again, so unused expired entries stay until
    /// the process ends.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> AdminTokens = new();

    /// <summary>
    /// Read at use time rather than copied. The PIN and session timeout are looked up on each
    /// request, while the port and queue limits are fixed when BuildWebApplication runs, so
    /// changing those needs RestartAsync.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Receives every accepted /request as a play-now, queue-next or queue-to-end call, and is also
    /// handed to RemoteQueueService when a database exists.
    /// </summary>
    private readonly RemoteController _remoteController;
    private readonly IServiceProvider _mainAppServices;

    /// <summary>
    /// Assigned when StartAsync builds the app and cleared by StopAsync or Dispose. StopAsync
    /// treats null as one of its not-running signals.
    /// </summary>
    private WebApplication? _app;
    /// <summary>
    /// Cancelling this token ends the background wait in _serverTask and makes it call StopAsync on
    /// the app.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Completes once the app has stopped after cancellation; StopAsync waits on it for at most one
    /// second.
    /// </summary>
    private Task? _serverTask;
    /// <summary>
    /// Volatile because IsRunning is read without taking _startStopLock. It is set true only after
    /// the app has started, and false on stop, failed start or dispose.
    /// </summary>
    private volatile bool _isRunning;
    /// <summary>
    /// Holds 0 or 1 and is switched with Interlocked.Exchange, so the body of Dispose runs once
    /// even if called concurrently.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Created lazily by GenerateAccessToken or BuildWebApplication, whichever runs first. After
    /// that it is reused for the life of this host, including across restarts.
    /// </summary>
    private PinService? _pinService;

    /// <summary>Whether the PartyMode server is currently running.</summary>
    public bool IsRunning => _isRunning;

    /// <summary>The port PartyMode is configured to listen on.</summary>
    public int Port => _settings.PartyModePort;

    /// <summary>Gets the URL for the PartyMode server (LAN IP address).</summary>
    public string Url => $"http://{GetLocalIPAddress()}:{Port}";

    /// <summary>
    /// URL containing an access token for direct login.
    /// Token has a 24h expiry and is derived from the stored PIN.
    /// </summary>
    public string UrlWithKey
    {
        get
        {
            var baseUrl = Url;
            // A new token is generated on every read of this property, from the PIN as it is at
            // that moment. The root handler accepts it through the t query parameter.
            var accessToken = PartyInviteDialog.GenerateAccessToken(_settings.PartyModePin);
            return $"{baseUrl}?t={accessToken}";
        }
    }

    /// <summary>Returns a fresh access token. Used to refresh the QR code periodically.</summary>
    public string GenerateAccessToken()
    {
        // Same construction as in BuildWebApplication, and the ??= makes both paths share one
        // PinService. The PIN is passed as a delegate, so later PIN changes are seen without
        // rebuilding the service.
        _pinService ??= new PinService(Microsoft.Extensions.Logging.Abstractions.NullLogger<PinService>.Instance, () => _settings.PartyModePin, PartyInviteDialog.GenerateAccessToken);
        return _pinService.GenerateAccessToken();
    }

    /// <summary>Gets the local LAN IP address for network access.</summary>
    private static string GetLocalIPAddress()
    {
        try
        {
            // Resolves this machine's own host name and returns the first IPv4 address that is not
            // loopback; IPv6 entries are skipped. The result becomes the host part of Url.
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                {
                    return ip.ToString();
                }
            }
        }
        catch { }
        // Reached when the DNS lookup throws or finds no non-loopback IPv4 address; a Url built
        // from localhost only resolves on this machine.
        return "localhost";
    }

    /// <summary>Gets NowPlaying info from the singleton state service.</summary>
    private static NowPlayingInfo GetNowPlaying()
    {
        var nowPlaying = NowPlayingStateService.Instance;
        // Copies the current values of the shared state service at call time. Each page handler
        // calls this once per request, after its database work.
        return new NowPlayingInfo(nowPlaying.Title, nowPlaying.Artist, nowPlaying.State, nowPlaying.Position, nowPlaying.Duration, nowPlaying.QueueLength);
    }

    /// <summary>Raised when the server starts, stops, or encounters an error.</summary>
    public event EventHandler<PartyModeStatusEventArgs>? StatusChanged;

    // Lock to prevent concurrent start/stop operations
    private readonly SemaphoreSlim _startStopLock = new(1, 1);

    /// <summary>Creates a new PartyModeHost with the specified settings.</summary>
    public PartyModeHost(AppSettings settings, RemoteController remoteController, IServiceProvider mainAppServices)
    {
        // All three dependencies are required; a null throws here instead of failing later inside
        // a request handler.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _remoteController = remoteController ?? throw new ArgumentNullException(nameof(remoteController));
        _mainAppServices = mainAppServices ?? throw new ArgumentNullException(nameof(mainAppServices));
        Logger.Info("PartyModeHost initialized");
    }

    /// <summary>Starts the PartyMode web server. Does nothing if already running.</summary>
    public async Task StartAsync()
    {
        // Checked before taking the lock, so a disabled setting returns without raising any event
        // and without touching a server that is already running.
        if (!_settings.PartyModeEnabled)
        {
            Logger.Info("PartyMode is disabled in settings - not starting");
            return;
        }

        // Serializes with StopAsync, so concurrent start and stop calls run one after another
        // instead of both building or disposing _app.
        await _startStopLock.WaitAsync();
        try
        {
            // Checked inside the lock, so two concurrent StartAsync calls cannot both build an app
            // on the same port.
            if (_isRunning)
            {
                Logger.Warn("PartyMode server already running");
                return;
            }

            Logger.Info("=== PARTYMODE SERVER STARTING ===");
            Logger.Info($"Port: {_settings.PartyModePort}");

            // Configure firewall if auto-firewall is enabled
            if (_settings.PartyModeAutoFirewall)
            {
                // Awaits the elevated helper's exit before the app is built, so start is delayed
                // until the UAC prompt is answered. A firewall failure is only logged and start
                // continues.
                await ConfigureFirewallAsync();
            }

            // Build the web application
            _app = BuildWebApplication();

            // A new token source for each start; the same token governs both the app's startup and
            // the background wait below.
            _cts = new CancellationTokenSource();
            // Awaited here, so a bind failure (port in use) reaches the catch below
            await _app.StartAsync(_cts.Token);

            // Wait in a background task
            _serverTask = Task.Run(async () =>
            {
                try
                {
                    // Wait until cancellation
                    try
                    {
                        // The task only holds here until the token is cancelled. The swallowed
                        // cancellation lets execution fall through to the graceful stop below.
                        await Task.Delay(Timeout.Infinite, _cts.Token);
                    }
                    catch (OperationCanceledException) { }

                    // Called without a token so the server gets its normal shutdown. Errors are
                    // only logged, since StopAsync waits on this task for at most one second.
                    await _app.StopAsync();
                }
                catch (OperationCanceledException)
                {
                    // Reached only if the app's StopAsync itself throws a cancellation; the inner
                    // catch already absorbs the one from Task.Delay.
                    Logger.Info("PartyMode server stopped (cancelled)");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "PartyMode server error");
                }
            });

            // Set only after the app's StartAsync has returned, so a bind failure leaves the flag
            // false and StopAsync then treats the host as not running.
            _isRunning = true;
            Logger.Info($"PartyMode server started at {Url}");
            DiagnosticsService.Instance.LogMemorySnapshot("partymode-start");

            // Subscribers receive both the plain LAN URL and a URL carrying a freshly generated
            // access token.
            OnStatusChanged(new PartyModeStatusEventArgs(true, Url, UrlWithKey, null));
        }
        catch (Exception ex)
        {
            // The failure is reported through StatusChanged with the exception message and then
            // rethrown, so callers see both the event and the exception.
            Logger.Error(ex, "Failed to start PartyMode server");
            _isRunning = false;
            OnStatusChanged(new PartyModeStatusEventArgs(false, null, null, ex.Message));
            throw;
        }
        finally
        {
            // Released on every path, including the early return for an already running server.
            _startStopLock.Release();
        }
    }

    /// <summary>Stops the PartyMode web server gracefully. Does nothing if not running.</summary>
    public async Task StopAsync()
    {
        await _startStopLock.WaitAsync();
        try
        {
            // Both values are checked because a failed start can leave _app assigned while
            // _isRunning is false.
            if (!_isRunning || _app == null)
            {
                Logger.Debug("PartyMode server not running - nothing to stop");
                return;
            }

            Logger.Info("=== PARTYMODE SERVER STOPPING ===");

            // Makes the background task leave its wait and call StopAsync on the app.
            _cts?.Cancel();

            // Wait with timeout (1 second max - fast shutdown)
            if (_serverTask != null)
            {
                try
                {
                    // WaitAsync throws TimeoutException after one second without cancelling the
                    // task. Shutdown keeps running in the background while the disposal below
                    // proceeds.
                    await _serverTask.WaitAsync(TimeSpan.FromSeconds(1));
                }
                catch (TimeoutException)
                {
                    Logger.Warn("PartyMode server did not stop gracefully within 1 second");
                }
            }

            // Force dispose if still running
            await _app.DisposeAsync();

            // Fields are cleared so the next StartAsync builds a fresh WebApplication and token
            // source.
            _app = null;
            _serverTask = null;
            _cts?.Dispose();
            _cts = null;
            _isRunning = false;

            Logger.Info("PartyMode server stopped");
            DiagnosticsService.Instance.LogMemorySnapshot("partymode-stop");

            // A normal stop reports no URL and no error.
            OnStatusChanged(new PartyModeStatusEventArgs(false, null, null, null));
        }
        catch (Exception ex)
        {
            // Unlike StartAsync, a failure here is logged and swallowed. The host is marked not
            // running, but this path raises no StatusChanged event.
            Logger.Error(ex, "Error stopping PartyMode server");
            _isRunning = false;
        }
        finally
        {
            _startStopLock.Release();
        }
    }

    /// <summary>Restarts the PartyMode web server (stop + start).</summary>
    public async Task RestartAsync()
    {
        Logger.Info("Restarting PartyMode server...");
        // Stop and start each take the lock separately, so another caller could run between them.
        // If PartyMode has been disabled in settings, the restart leaves the server stopped.
        await StopAsync();
        await StartAsync();
    }

    /// <summary>
    /// Builds the WebApplication with server-side rendering.
    /// Zero JavaScript - just HTML forms and buttons.
    /// </summary>
    private WebApplication BuildWebApplication()
    {
        // SSR - no static files needed, everything server-rendered
        Logger.Info("PartyMode server-side rendering (no JavaScript)");

        // Build with minimal logging
        var builder = WebApplication.CreateBuilder();
        // Binds to all IPv4 interfaces so other devices on the LAN can connect, not only this
        // machine. Port is read once here, so a port change needs a restart.
        builder.WebHost.UseUrls($"http://0.0.0.0:{Port}");

        // Suppress all ASP.NET Core logging
        builder.Logging.ClearProviders();
        builder.Logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Warning);

        // Get read-write database path from main app (via DatabasePathProvider.AppDataPath)
        // Must use the same path as the main app so it can find the database to host
        var dbPath = DatabasePathProvider.GetDatabasePath();
        // The database file belongs to the main app. If it is missing when the server is built, no
        // database services or JSON endpoints are registered, and the page handlers show the
        // library-sync page until a restart rebuilds the server.
        var dbExists = File.Exists(dbPath);
        Logger.Info($"PartyMode database: {dbPath} (exists: {dbExists})");

        // Only register database if it exists
        if (dbExists)
        {
            // Use read-only connection to prevent locking issues
            builder.Services.AddDbContextFactory<AppDbContext>(options =>
                options.UseSqlite($"Data Source={dbPath};Mode=ReadOnly;Cache=Shared"),
                ServiceLifetime.Singleton);
        }

        // Pin service for authentication
        _pinService ??= new PinService(Microsoft.Extensions.Logging.Abstractions.NullLogger<PinService>.Instance, () => _settings.PartyModePin, PartyInviteDialog.GenerateAccessToken);

        // Services the JSON API endpoints take
        builder.Services.AddMemoryCache();
        // The same PinService instance backs both this host's GenerateAccessToken and any endpoint
        // that resolves it from the container.
        builder.Services.AddSingleton(_pinService);
        builder.Services.AddSingleton<SessionStore>();
        // Limits are copied into the options at build time; the queue service below receives the
        // same two values directly.
        builder.Services.AddSingleton(new PartyModeOptions
        {
            MaxQueuePerSession = _settings.PartyModeMaxQueuePerSession,
            RateLimitPerMinute = _settings.PartyModeRateLimitPerMinute
        });
        // RemoteQueueService needs the AppDbContext factory, so it is registered only when that
        // factory was.
        if (dbExists)
        {
            // Built by a factory lambda so it can receive this host's RemoteController instance,
            // which is not registered in this app's container.
            builder.Services.AddSingleton<IQueueService>(sp => new RemoteQueueService(
                sp.GetRequiredService<ILogger<RemoteQueueService>>(),
                sp.GetRequiredService<IDbContextFactory<AppDbContext>>(),
                _remoteController,
                _settings.PartyModeMaxQueuePerSession,
                _settings.PartyModeRateLimitPerMinute));
        }

        var app = builder.Build();

        // Exception handler for debugging
        app.UseExceptionHandler(err => err.Run(async ctx =>
        {
            // The feature carries the exception that escaped the pipeline. The body is
            // HTML-encoded so exception text renders as text rather than markup.
            var ex = ctx.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>()?.Error;
            Logger.Error(ex, "PartyMode unhandled exception");
            ctx.Response.ContentType = "text/html";
            await ctx.Response.WriteAsync($"<h1>Error</h1><pre>{System.Web.HttpUtility.HtmlEncode(ex?.ToString())}</pre>");
        }));

        // Resolved once and captured by every SSR handler below. Null means no database, which
        // each library handler checks before querying.
        var dbFactory = dbExists ? app.Services.GetRequiredService<IDbContextFactory<AppDbContext>>() : null;

        // ==================== JSON API ENDPOINTS ====================
        // Mapped only with a database: their handlers take the AppDbContext factory and the queue service.
        if (dbExists)
        {
            app.MapSessionEndpoints();
            app.MapLibraryEndpoints();
            app.MapNowPlayingEndpoints();
            app.MapQueueEndpoints();
        }

        // ==================== SSR ENDPOINTS ====================

        app.MapGet("/", (HttpContext ctx) =>
        {
            try
            {
                // Check if already logged in
                if (HasSessionCookie(ctx))
                {
                    // A valid, unexpired session cookie skips both token and PIN login.
                    return Results.Redirect("/browse");
                }

                // Check for token in URL - auto-login if valid
                var tokenParam = ctx.Request.Query["t"].FirstOrDefault();
                if (!string.IsNullOrEmpty(tokenParam))
                {
                    // A valid token creates the same kind of session as a PIN login at /login, so
                    // following the invite link logs the guest in without typing the PIN.
                    if (PartyInviteDialog.ValidateAccessToken(tokenParam, _settings.PartyModePin))
                    {
                        var sessionId = Guid.NewGuid().ToString();
                        // The cookie and the server-side entry share this expiry. IsIssuedToken
                        // enforces the server-side one even if the browser keeps the cookie
                        // longer.
                        var sessionExpires = DateTimeOffset.Now.AddMinutes(_settings.PartyModeSessionTimeoutMinutes);
                        // The session ID is a random GUID, and only IDs stored here pass
                        // HasSessionCookie, so an invented cookie value is rejected.
                        ActiveSessions[sessionId] = sessionExpires;
                        // HttpOnly keeps page scripts from reading the ID. SameSite Strict stops
                        // the browser from sending it on requests started from other sites.
                        ctx.Response.Cookies.Append("party_session", sessionId, new CookieOptions
                        {
                            HttpOnly = true,
                            SameSite = SameSiteMode.Strict,
                            Expires = sessionExpires
                        });

                        var ip = ctx.Connection.RemoteIpAddress?.ToString();
                        PartyModeRequestTracker.Instance.LogSessionStart(sessionId, ip);

                        Logger.Info("Auto-login via token successful");
                        return Results.Redirect("/browse");
                    }
                    else
                    {
                        // An invalid token falls through to the normal login page instead of an
                        // error page.
                        Logger.Warn("Invalid or expired token presented");
                    }
                }

                // Prefill PIN from URL if present
                var keyParam = ctx.Request.Query["k"].FirstOrDefault();
                string? obfuscatedPin = null;
                // Any exception from the QRCodeDialog helper is swallowed, which leaves the
                // prefill null so the login page renders with an empty PIN field.
                if (!string.IsNullOrEmpty(keyParam))
                {
                    try { obfuscatedPin = QRCodeDialog.DeobfuscatePin(keyParam); }
                    catch { }
                }
                return Results.Content(LoginPage(null, obfuscatedPin), "text/html");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error in /");
                return Results.Content($"<pre>{ex}</pre>", "text/html");
            }
        });

        app.MapPost("/login", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            // A missing pin field gives an empty string, which goes to ValidatePin like any other
            // value.
            var pin = form["pin"].ToString();

            // Only the length of the attempt is logged, never the PIN itself.
            Logger.Info($"Login attempt (len={pin.Length})");

            // _pinService is assigned earlier in BuildWebApplication, before any handler can run,
            // which is why the null-forgiving operator is used.
            if (!_pinService!.ValidatePin(pin))
            {
                Logger.Warn("PIN validation failed");
                return Results.Content(LoginPage("Invalid PIN"), "text/html");
            }

            // Create session with configurable timeout
            var sessionId = Guid.NewGuid().ToString();
            // Mirrors the token login in the root handler. Each successful PIN login creates a new
            // session rather than reusing an older one from the same browser.
            var sessionExpires = DateTimeOffset.Now.AddMinutes(_settings.PartyModeSessionTimeoutMinutes);
            ActiveSessions[sessionId] = sessionExpires;
            ctx.Response.Cookies.Append("party_session", sessionId, new CookieOptions
            {
                HttpOnly = true,
                SameSite = SameSiteMode.Strict,
                Expires = sessionExpires
            });

            // Log session start
            var ip = ctx.Connection.RemoteIpAddress?.ToString();
            // Records the session start with the client address for the tracker's activity
            // reporting.
            PartyModeRequestTracker.Instance.LogSessionStart(sessionId, ip);

            return Results.Redirect("/browse");
        });

        app.MapGet("/browse", async (HttpContext ctx) =>
        {
            try
            {
                // The login check comes before the database check, so a guest without a session
                // goes to the login page even when no library exists.
                if (!HasSessionCookie(ctx)) return Results.Redirect("/");
                if (dbFactory == null) return Results.Content(LibrarySyncPage(), "text/html");

                var msg = ctx.Request.Query["msg"].FirstOrDefault();
                // A missing or non-numeric page value leaves page at 0.
                int.TryParse(ctx.Request.Query["page"].FirstOrDefault(), out var page);

                // A short-lived context from the factory for each request; await using disposes it
                // when the handler returns.
                await using var db = await dbFactory.CreateDbContextAsync();

                // Group tracks by album
                var albumGroups = (await db.Tracks.ToListAsync())
                    .GroupBy(t => t.Album ?? "Unknown")
                    .OrderBy(g => g.Key)
                    .ToList();

                // Every track row is loaded into memory and grouped. Null albums collapse into one
                // Unknown group, and each count is the number of tracks in that album.
                var allAlbums = albumGroups.Select(g => new AlbumInfo(g.Key, g.Count())).ToList();

                // Pagination: 50 albums per page
                var totalPages = (int)Math.Ceiling(allAlbums.Count / 50.0);
                // Clamps page into 0..totalPages-1. For example, 120 albums give totalPages 3, so
                // page 7 becomes 2 and page -1 becomes 0. With no albums, totalPages is 0, Min
                // gives -1 and Max lifts it back to 0.
                page = Math.Max(0, Math.Min(page, totalPages - 1));
                // For page 2 of 120 albums, this skips 100 and takes the last 20.
                var albums = allAlbums.Skip(page * 50).Take(50).ToList();

                var nowPlaying = GetNowPlaying();
                return Results.Content(BrowsePage(albums, nowPlaying, msg, page, totalPages), "text/html");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error in /browse");
                return Results.Content($"<h1>Browse Error</h1><pre>{System.Web.HttpUtility.HtmlEncode(ex.ToString())}</pre>", "text/html");
            }
        });

        app.MapGet("/album", async (HttpContext ctx) =>
        {
            if (!HasSessionCookie(ctx)) return Results.Redirect("/");
            if (dbFactory == null) return Results.Content(LibrarySyncPage(), "text/html");

            // ToString joins repeated name values with commas. An empty or whitespace name sends
            // the guest back to the browse list.
            var albumName = ctx.Request.Query["name"].ToString();
            var msg = ctx.Request.Query["msg"].FirstOrDefault();
            if (string.IsNullOrWhiteSpace(albumName)) return Results.Redirect("/browse");

            await using var db = await dbFactory.CreateDbContextAsync();

            // Filtering, ordering and projection run in the database. Duration is divided by 1000
            // and truncated to an int, so 215400 becomes 215.
            var tracks = await db.Tracks
                .Where(t => t.Album == albumName)
                .OrderBy(t => t.TrackNumber)
                .Select(t => new TrackInfo(t.Id, t.Title, t.Artist, t.Album, (int)(t.Duration / 1000)))
                .ToListAsync();

            var nowPlaying = GetNowPlaying();

            return Results.Content(AlbumPage(albumName, tracks, nowPlaying, msg), "text/html");
        });

        app.MapGet("/artists", async (HttpContext ctx) =>
        {
            if (!HasSessionCookie(ctx)) return Results.Redirect("/");
            if (dbFactory == null) return Results.Content(LibrarySyncPage(), "text/html");

            var msg = ctx.Request.Query["msg"].FirstOrDefault();
            int.TryParse(ctx.Request.Query["page"].FirstOrDefault(), out var page);

            await using var db = await dbFactory.CreateDbContextAsync();

            // Group tracks by artist
            var allArtists = (await db.Tracks.ToListAsync())
                .GroupBy(t => t.Artist ?? "Unknown")
                .OrderBy(g => g.Key)
                .Select(g => new ArtistInfo(g.Key, g.Count()))
                .ToList();

            // Pagination: 50 artists per page
            var totalPages = (int)Math.Ceiling(allArtists.Count / 50.0);
            // Same clamping as the album list; with no artists, page stays 0 and the empty slice
            // renders an empty page.
            page = Math.Max(0, Math.Min(page, totalPages - 1));
            var artists = allArtists.Skip(page * 50).Take(50).ToList();

            var nowPlaying = GetNowPlaying();

            return Results.Content(ArtistsPage(artists, nowPlaying, msg, page, totalPages), "text/html");
        });

        app.MapGet("/artist", async (HttpContext ctx) =>
        {
            if (!HasSessionCookie(ctx)) return Results.Redirect("/");
            if (dbFactory == null) return Results.Content(LibrarySyncPage(), "text/html");

            var artistName = ctx.Request.Query["name"].ToString();
            var msg = ctx.Request.Query["msg"].FirstOrDefault();
            // Without a name the guest goes back to the artist list.
            if (string.IsNullOrWhiteSpace(artistName)) return Results.Redirect("/artists");

            // The tracks below come back ordered by album, then track number, and ArtistPage
            // receives them in that order.
            await using var db = await dbFactory.CreateDbContextAsync();

            // Get all tracks by this artist, grouped by album
            var tracks = await db.Tracks
                .Where(t => t.Artist == artistName)
                .OrderBy(t => t.Album)
                .ThenBy(t => t.TrackNumber)
                .Select(t => new TrackInfo(t.Id, t.Title, t.Artist, t.Album, (int)(t.Duration / 1000)))
                .ToListAsync();

            var nowPlaying = GetNowPlaying();

            return Results.Content(ArtistPage(artistName, tracks, nowPlaying, msg), "text/html");
        });

        app.MapGet("/genres", async (HttpContext ctx) =>
        {
            if (!HasSessionCookie(ctx)) return Results.Redirect("/");
            if (dbFactory == null) return Results.Content(LibrarySyncPage(), "text/html");

            var msg = ctx.Request.Query["msg"].FirstOrDefault();
            int.TryParse(ctx.Request.Query["page"].FirstOrDefault(), out var page);

            await using var db = await dbFactory.CreateDbContextAsync();

            // Get tracks and group by genre
            var allGenreGroups = (await db.Tracks.ToListAsync())
                .GroupBy(t => t.Genre ?? "Unknown")
                .OrderBy(g => g.Key)
                .ToList();

            // Genres are grouped in memory like albums and artists, with null genres counted under
            // Unknown.
            var allGenres = allGenreGroups.Select(g => new GenreInfo(g.Key, g.Count())).ToList();

            // Pagination: 50 genres per page
            var totalPages = (int)Math.Ceiling(allGenres.Count / 50.0);
            page = Math.Max(0, Math.Min(page, totalPages - 1));
            var genres = allGenres.Skip(page * 50).Take(50).ToList();

            var nowPlaying = GetNowPlaying();

            return Results.Content(GenresPage(genres, nowPlaying, msg, page, totalPages), "text/html");
        });

        app.MapGet("/genre", async (HttpContext ctx) =>
        {
            if (!HasSessionCookie(ctx)) return Results.Redirect("/");
            if (dbFactory == null) return Results.Content(LibrarySyncPage(), "text/html");

            var genreName = ctx.Request.Query["name"].ToString();
            var msg = ctx.Request.Query["msg"].FirstOrDefault();
            // Without a name the guest goes back to the genre list.
            if (string.IsNullOrWhiteSpace(genreName)) return Results.Redirect("/genres");

            await using var db = await dbFactory.CreateDbContextAsync();

            // Within a genre, tracks are ordered by artist, then title.
            var tracks = await db.Tracks
                .Where(t => t.Genre == genreName)
                .OrderBy(t => t.Artist)
                .ThenBy(t => t.Title)
                .Select(t => new TrackInfo(t.Id, t.Title, t.Artist, t.Album, (int)(t.Duration / 1000)))
                .ToListAsync();

            var nowPlaying = GetNowPlaying();

            return Results.Content(GenrePage(genreName, tracks, nowPlaying, msg), "text/html");
        });

        app.MapGet("/tracks", async (HttpContext ctx) =>
        {
            if (!HasSessionCookie(ctx)) return Results.Redirect("/");
            if (dbFactory == null) return Results.Content(LibrarySyncPage(), "text/html");

            var msg = ctx.Request.Query["msg"].FirstOrDefault();
            int.TryParse(ctx.Request.Query["page"].FirstOrDefault(), out var page);

            await using var db = await dbFactory.CreateDbContextAsync();

            // Here paging runs in the database. The count comes first so the page can be clamped
            // before Skip and Take, and at most 50 rows are fetched.
            var total = await db.Tracks.CountAsync();
            // For example, 101 tracks give 3 pages, and the last page holds one track.
            var totalPages = (int)Math.Ceiling(total / 50.0);
            page = Math.Max(0, Math.Min(page, totalPages - 1));

            var tracks = await db.Tracks
                .OrderBy(t => t.Title)
                .Skip(page * 50)
                .Take(50)
                .Select(t => new TrackInfo(t.Id, t.Title, t.Artist, t.Album, (int)(t.Duration / 1000)))
                .ToListAsync();

            var nowPlaying = GetNowPlaying();

            return Results.Content(TracksPage(tracks, nowPlaying, msg, page, totalPages), "text/html");
        });

        app.MapGet("/search", async (HttpContext ctx) =>
        {
            if (!HasSessionCookie(ctx)) return Results.Redirect("/");
            if (dbFactory == null) return Results.Content(LibrarySyncPage(), "text/html");

            var q = ctx.Request.Query["q"].ToString();
            var msg = ctx.Request.Query["msg"].FirstOrDefault();
            if (string.IsNullOrWhiteSpace(q)) return Results.Redirect("/browse");

            // Log search action
            var sessionId = GetSessionId(ctx);
            var ip = ctx.Connection.RemoteIpAddress?.ToString();
            // The search text is logged with the session and client address before the query runs.
            PartyModeRequestTracker.Instance.LogSearch(sessionId!, q, ip);

            await using var db = await dbFactory.CreateDbContextAsync();

            // Each Contains is translated into the SQL query. Only the first 100 matches by title
            // are shown; the rest are dropped without notice.
            var tracks = await db.Tracks
                .Where(t => t.Title.Contains(q) || t.Artist.Contains(q) || t.Album.Contains(q))
                .OrderBy(t => t.Title)
                .Take(100)
                .Select(t => new TrackInfo(t.Id, t.Title, t.Artist, t.Album, (int)(t.Duration / 1000)))
                .ToListAsync();

            var nowPlaying = GetNowPlaying();

            return Results.Content(SearchPage(q, tracks, nowPlaying, msg), "text/html");
        });

        // POST /request - Handle track queue request
        app.MapPost("/request", async (HttpContext ctx) =>
        {
            if (!HasSessionCookie(ctx)) return Results.Redirect("/");
            if (dbFactory == null) return Results.Content(LibrarySyncPage(), "text/html");

            var form = await ctx.Request.ReadFormAsync();
            var trackIdStr = form["trackId"].ToString();
            var mode = form["mode"].ToString();
            // returnUrl comes from the posted form and becomes the redirect target, so the guest
            // lands back on the page where the button was pressed.
            var returnUrl = form["returnUrl"].ToString();

            // Default return to browse
            if (string.IsNullOrEmpty(returnUrl)) returnUrl = "/browse";
            // Any mode other than now or next, including an empty one, reaches the switch default
            // and is queued to the end.
            if (string.IsNullOrEmpty(mode)) mode = "queue";
            // Chooses the separator for appending msg: /album?name=X gets &msg=, while /browse
            // gets ?msg=.
            var msgSep = returnUrl.Contains("?") ? "&" : "?";

            if (!int.TryParse(trackIdStr, out var trackId))
            {
                return Results.Redirect(returnUrl + msgSep + "msg=Invalid+track");
            }

            await using var db = await dbFactory.CreateDbContextAsync();
            // FindAsync looks up the primary key. A track with no FilePath has nothing to hand to
            // the controller and is treated as not found.
            var track = await db.Tracks.FindAsync(trackId);
            if (track == null || string.IsNullOrEmpty(track.FilePath))
            {
                return Results.Redirect(returnUrl + msgSep + "msg=Track+not+found");
            }

            try
            {
                string message;
                switch (mode)
                {
                    case "now":
                        // Play immediately
                        await _remoteController.PlayTrackNowAsync(track.FilePath);
                        message = "Playing";
                        break;
                    case "next":
                        // Queue next - use FilePath as URI
                        await _remoteController.QueueNextAsync(track.FilePath);
                        message = "Queued next";
                        break;
                    default:
                        // Queue to end - use FilePath as URI
                        await _remoteController.QueueTrackAsync(track.FilePath);
                        message = "Queued";
                        break;
                }

                // Track request in PartyModeRequestTracker for Activity page
                var requesterSessionId = GetSessionId(ctx);
                var requesterIp = ctx.Connection.RemoteIpAddress?.ToString();

                // Recorded only after the controller call succeeded. A thrown call skips the
                // tracker and redirects with Request failed.
                PartyModeRequestTracker.Instance.TrackRequest(
                    trackId,
                    track.Title ?? "Unknown",
                    track.Artist ?? "Unknown",
                    mode,
                    requesterSessionId,
                    requesterIp);

                Logger.Info($"{message}: {track.Title}");
                // The title is escaped with Uri.EscapeDataString, so its spaces become %20, while
                // the fixed text uses +.
                return Results.Redirect($"{returnUrl}{msgSep}msg={message}:+{Uri.EscapeDataString(track.Title ?? "Track")}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Request failed");
                return Results.Redirect(returnUrl + msgSep + "msg=Request+failed");
            }
        });

        // GET /logout - End the guest session
        app.MapGet("/logout", (HttpContext ctx) =>
        {
            var currentSession = ctx.Request.Cookies["party_session"];
            // The server-side entry is removed as well as the cookie, so a saved copy of the old
            // cookie is no longer accepted. Any admin token stays in place.
            if (!string.IsNullOrEmpty(currentSession)) ActiveSessions.TryRemove(currentSession, out _);
            ctx.Response.Cookies.Delete("party_session");
            return Results.Redirect("/");
        });

        // GET /health - Liveness check
        app.MapGet("/health", () => Results.Ok(new ValueResponse<string>("ok")));

        // GET /queue - User's queue view with remove controls
        app.MapGet("/queue", (HttpContext ctx) =>
        {
            if (!HasSessionCookie(ctx)) return Results.Redirect("/");

            var msg = ctx.Request.Query["msg"].FirstOrDefault();
            // The guest's session ID goes to QueuePage along with every pending request, not only
            // this guest's own.
            var sessionId = GetSessionId(ctx);

            // Build list from tracker
            var pending = PartyModeRequestTracker.Instance.GetPendingRequests();
            // Tracker records are copied into QueuedRequestInfo values, with the status turned
            // into its enum name.
            var queuedRequests = pending.Select(r => new QueuedRequestInfo(
                r.RequestId,
                r.TrackTitle,
                r.TrackArtist,
                r.Mode,
                r.SessionId,
                r.RequesterDisplay,
                r.TimeAgo,
                r.Status.ToString()
            )).ToList();

            var nowPlaying = GetNowPlaying();
            return Results.Content(QueuePage(nowPlaying, queuedRequests, sessionId!, msg), "text/html");
        });

        // POST /queue/remove - Remove a request from queue
        app.MapPost("/queue/remove", async (HttpContext ctx) =>
        {
            if (!HasSessionCookie(ctx)) return Results.Redirect("/");

            var form = await ctx.Request.ReadFormAsync();
            var requestId = form["requestId"].ToString();
            var sessionId = GetSessionId(ctx);
            var isAdmin = IsAdmin(ctx);
            // Admins pass the fixed owner value admin, and other guests pass their own session ID.
            // The tracker's RemoveRequest decides whether that owner may remove the request.
            var effectiveSessionId = isAdmin ? "admin" : sessionId!;

            if (PartyModeRequestTracker.Instance.RemoveRequest(requestId, effectiveSessionId))
            {
                Logger.Info($"Request {requestId} removed by session {sessionId}");
                return Results.Redirect("/queue?msg=Request+removed");
            }

            Logger.Warn($"Failed to remove request {requestId} for session {sessionId}");
            return Results.Redirect("/queue?msg=Cannot+remove+request");
        });

        // GET /admin - Admin activity page (requires PIN)
        app.MapGet("/admin", (HttpContext ctx) =>
        {
            // The admin area needs a guest session first; the admin cookie is checked only after
            // that.
            if (!HasSessionCookie(ctx)) return Results.Redirect("/");

            // If not admin, show PIN entry page
            if (!IsAdmin(ctx))
            {
                return Results.Content(AdminLoginPage(), "text/html");
            }

            var msg = ctx.Request.Query["msg"].FirstOrDefault();
            var analytics = PartyModeRequestTracker.Instance.GetAnalytics();
            // Asks the tracker for its request history with a count of 20.
            var pending = PartyModeRequestTracker.Instance.GetRequestHistory(20);

            // Build analytics info
            var analyticsInfo = new AdminAnalyticsInfo(
                analytics.TotalRequestsToday,
                analytics.UniqueSessions,
                analytics.PendingCount,
                analytics.TotalRequestsAllTime,
                analytics.TopTracks.Select(t => new TopTrackEntry(t.TrackTitle, t.TrackArtist, t.RequestCount)).ToList()
            );

            // Build recent requests list
            var recentRequests = pending.Select(r => new QueuedRequestInfo(
                r.RequestId,
                r.TrackTitle,
                r.TrackArtist,
                r.Mode,
                r.SessionId,
                r.RequesterDisplay,
                r.TimeAgo,
                r.Status.ToString()
            )).ToList();

            return Results.Content(AdminPage(analyticsInfo, recentRequests, msg), "text/html");
        });

        // POST /admin/login - Handle admin PIN verification
        app.MapPost("/admin/login", async (HttpContext ctx) =>
        {
            if (!HasSessionCookie(ctx)) return Results.Redirect("/");

            var form = await ctx.Request.ReadFormAsync();
            var pin = form["pin"].ToString();

            // Checks the same PIN as guest login; this code has no separate admin PIN.
            if (!_pinService!.ValidatePin(pin))
            {
                Logger.Warn("Admin PIN verification failed");
                return Results.Content(AdminLoginPage("Invalid PIN"), "text/html");
            }

            // Set admin cookie (30 minute timeout)
            var adminToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            // The 32 random bytes above become a 64-character hex token. Admin access lasts 30
            // minutes from this login, independent of the guest session timeout.
            var adminExpires = DateTimeOffset.Now.AddMinutes(30);
            AdminTokens[adminToken] = adminExpires;
            ctx.Response.Cookies.Append("party_admin", adminToken, new CookieOptions
            {
                HttpOnly = true,
                SameSite = SameSiteMode.Strict,
                Expires = adminExpires
            });

            Logger.Info("Admin access granted");
            return Results.Redirect("/admin");
        });

        // GET /admin/logout - Clear admin access
        app.MapGet("/admin/logout", (HttpContext ctx) =>
        {
            var currentAdmin = ctx.Request.Cookies["party_admin"];
            // Only the admin token is revoked. The guest session stays, so the redirect to /browse
            // keeps the guest logged in.
            if (!string.IsNullOrEmpty(currentAdmin)) AdminTokens.TryRemove(currentAdmin, out _);
            ctx.Response.Cookies.Delete("party_admin");
            return Results.Redirect("/browse");
        });

        // POST /admin/clear-pending - Clear all pending requests
        app.MapPost("/admin/clear-pending", (HttpContext ctx) =>
        {
            // Both checks are repeated here because this POST route can be called directly, not
            // only from the admin page's form.
            if (!HasSessionCookie(ctx) || !IsAdmin(ctx))
                return Results.Redirect("/admin");

            PartyModeRequestTracker.Instance.ClearPending();
            Logger.Info("Admin cleared all pending requests");
            return Results.Redirect("/admin?msg=Pending+queue+cleared");
        });

        Logger.Info("PartyMode SSR endpoints mapped (including queue and admin)");

        return app;
    }

    /// <summary>
    /// Configures the Windows firewall to allow incoming connections on the PartyMode port.
    /// Uses the bundled firewall-utility.exe with UAC elevation.
    /// </summary>
    private async Task ConfigureFirewallAsync()
    {
        try
        {
            // The helper is looked up next to the application's executable. If it is absent, start
            // continues without any firewall change.
            var utilityPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firewall-utility.exe");

            if (!File.Exists(utilityPath))
            {
                Logger.Warn($"Firewall utility not found at: {utilityPath}");
                return;
            }

            Logger.Info($"Configuring firewall for port {_settings.PartyModePort}...");

            // Run with elevation - this will prompt UAC
            var startInfo = new ProcessStartInfo
            {
                FileName = utilityPath,
                Arguments = $"-s {_settings.PartyModePort}",
                Verb = "runas",  // Request elevation
                UseShellExecute = true,
                CreateNoWindow = true
            };

            // With UseShellExecute and the runas verb, Windows asks the user to approve elevation
            // before the helper runs. Process.Start can return null, and then nothing is awaited
            // or logged.
            var process = Process.Start(startInfo);
            if (process != null)
            {
                // Awaiting exit holds StartAsync, and with it _startStopLock, until the helper
                // finishes.
                await process.WaitForExitAsync();

                if (process.ExitCode == 0)
                {
                    Logger.Info("Firewall rule configured successfully");
                }
                else
                {
                    Logger.Warn($"Firewall utility exited with code: {process.ExitCode}");
                }
            }
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // User cancelled UAC prompt
            Logger.Warn("User cancelled firewall configuration (UAC prompt declined)");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to configure firewall");
        }
    }

    /// <summary>Raises the StatusChanged event.</summary>
    protected virtual void OnStatusChanged(PartyModeStatusEventArgs e)
    {
        // HasSubscribers is logged so the log shows when the event fired with no listener
        // attached.
        Logger.Info($"OnStatusChanged firing: IsRunning={e.IsRunning}, Url={e.Url}, Error={e.Error}, HasSubscribers={StatusChanged != null}");
        // Handlers run synchronously on the thread that called StartAsync or StopAsync, while
        // _startStopLock is still held.
        StatusChanged?.Invoke(this, e);
    }

    /// <summary>Releases all resources used by the PartyModeHost.</summary>
    public void Dispose()
    {
        // Returns on the second and later calls, so disposal happens at most once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;

        // Cancel first to signal the task
        try { _cts?.Cancel(); } catch { }

        // Dispose app first (which may wait for tasks to complete)
        if (_app != null)
        {
            // Dispose is synchronous, so it blocks at most 500 ms on the async disposal. A timeout
            // or failure is ignored and disposal carries on.
            try { _app.DisposeAsync().AsTask().Wait(TimeSpan.FromMilliseconds(500)); } catch { }
            _app = null;
        }

        _isRunning = false;

        // Dispose CTS after app (app might still reference the token)
        try { _cts?.Dispose(); } catch { }

        // Dispose lock last
        try { _startStopLock.Dispose(); } catch { }
    }

    // Check if user is logged in via cookie
    internal static bool HasSessionCookie(HttpContext ctx) => IsIssuedToken(ActiveSessions, ctx.Request.Cookies["party_session"]);

    // Check that a cookie value was issued by this server and has not expired
    private static bool IsIssuedToken(ConcurrentDictionary<string, DateTimeOffset> store, string? value)
    {
        // A missing, empty or unknown value fails without changing the store.
        if (string.IsNullOrEmpty(value) || !store.TryGetValue(value, out var expires)) return false;
        // Expiry is compared with the current local time, the same clock used when the entry was
        // written.
        if (expires > DateTimeOffset.Now) return true;
        // An expired entry is removed the first time it is presented after expiry, so the maps are
        // trimmed lazily.
        store.TryRemove(value, out _);
        return false;
    }

    // Library not synced error page
    internal static string LibrarySyncPage() => ErrorPage(
        "Library Not Synced",
        "Please sync your music library in MBXRemote first.",
        "Go to Library tab and click Sync Library to download your music catalog."
    );

    // Get session ID from cookie
    internal static string GetSessionId(HttpContext ctx) => ctx.Request.Cookies["party_session"] ?? "unknown";

    // Check if admin is verified via cookie
    internal static bool IsAdmin(HttpContext ctx) => IsIssuedToken(AdminTokens, ctx.Request.Cookies["party_admin"]);
}
