/*
 * Runs a scripted compatibility check against a plugin server that speaks newline-delimited JSON
 * over TCP. It records one TestResult per probe and folds them into a TestReport. RunAllTestsAsync
 * drives a fixed order: connect and handshake, read the plugin version, and reconnect several
 * times to compare version 4 and 4.5 negotiation. It then reconnects at 4.5 and runs the command
 * tests, a UDP discovery probe, a serialization check and an ARiA probe. Most tests share one
 * connection through SendAsync and ReceiveAsync, which keep an unfinished read across timeouts so
 * a late line is not lost. GenerateBackwardsCompatibilityNotes and SaveReport read the results
 * back by their TestName strings.
 */
namespace callevo.Testing;

using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

/// <summary>
///     Tests all MBRC protocol commands and validates JSON response fields.
///     Reports any breaking changes (missing/renamed fields, type changes).
/// </summary>
public class ProtocolTester : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Holds the full text of every line sent (prefixed "&gt;&gt;&gt;") and every line received
    /// ("&lt;&lt;&lt;"), untruncated. RunAllTestsAsync copies it into report.RawLog at the end.
    /// Messages passed only to Log are not added here.
    /// </summary>
    private readonly StringBuilder _rawLog = new();
    /// <summary>
    /// Results are appended in the order the tests run. RunAllTestsAsync hands this same list
    /// object to report.Results, so the report and the tester share it.
    /// </summary>
    private readonly List<TestResult> _results = [];
    /// <summary>
    /// Replaced by ConnectAsync on each connect. The reconnect-heavy negotiation tests create
    /// several clients in one run.
    /// </summary>
    private TcpClient? _client;
    /// <summary>
    /// Guards Dispose so the second and later calls do nothing.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// The reader and writer wrap the same network stream. ConnectAsync builds a new pair for each
    /// client, and Disconnect disposes them without clearing these fields.
    /// </summary>
    private StreamReader? _reader;
    private StreamWriter? _writer;

    /// <summary>
    /// A read that outlived the deadline of the ReceiveAsync that started it. The reader allows one
    /// read at a time, so the next read awaits this one and gets its line.
    /// </summary>
    private Task<string?>? _pendingLine;

    /// <summary>
    ///     Log message event for UI display
    /// </summary>
    public event EventHandler<string>? LogMessage;

    /// <summary>
    ///     Test result event
    /// </summary>
    public event EventHandler<TestResult>? TestCompleted;

    /// <summary>
    ///     All tests completed event
    /// </summary>
    public event EventHandler<TestReport>? AllTestsCompleted;

    /// <summary>
    ///     Runs a complete protocol test suite
    /// </summary>
    public async Task<TestReport> RunAllTestsAsync(string host, int port)
    {
        // Built before connecting so that every exit path, including the early return on
        // connection failure, still reports host, port and start time.
        var report = new TestReport
        {
            TestTime = DateTime.Now,
            Host = host,
            Port = port,
        };

        // The finally block disconnects on every exit, whether the run completes, returns early or
        // throws.
        try
        {
            // Log writes to NLog and raises LogMessage. These banner lines do not go into _rawLog,
            // which holds only protocol traffic.
            Log("=== PROTOCOL TESTER STARTING ===");
            Log($"Target: {host}:{port}");
            Log($"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            Log("");

            // Connect
            if (!await ConnectAsync(host, port))
            {
                // This failure result goes straight into report.Results rather than _results. The
                // early return below skips the summary, so TotalTests, PassedTests and FailedTests
                // stay at zero and RawLog stays empty.
                report.Results.Add(
                    new TestResult
                    {
                        TestName = "Connection",
                        Success = false,
                        ErrorMessage = "Failed to connect to plugin",
                    }
                );
                // AllTestsCompleted is not raised on this path. The finally block still runs
                // Disconnect.
                return report;
            }

            // Test handshake and capture protocol version
            var handshakeResult = await TestHandshakeAsync();
            // The handshake must run first on this connection. It sends the client name and a
            // version 4 protocol request, which the later plugin version request follows.
            _results.Add(handshakeResult);

            // Try to extract protocol version from handshake response
            if (handshakeResult.Success)
            {
                try
                {
                    // A null response parses as an empty object, so the lookups below give null. A
                    // reply that cannot be parsed, or whose data cannot be indexed by key, ends in
                    // the catch and leaves ProtocolVersion null.
                    var response = JObject.Parse(handshakeResult.RawResponse ?? "{}");
                    // The version is read from data.protocol_version, the same key the handshake
                    // validation checks.
                    report.ProtocolVersion = response["data"]?["protocol_version"]?.Value<double>();
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "Could not parse protocol version from response");
                }
            }

            // Test plugin version
            var pluginVersionResult = await TestPluginVersionAsync();
            _results.Add(pluginVersionResult);

            // Extract plugin version
            if (pluginVersionResult.Success)
            {
                try
                {
                    var response = JObject.Parse(pluginVersionResult.RawResponse ?? "{}");
                    // For a string token, ToString gives the bare text without quotes. If data
                    // were an object, this would store its JSON text instead, and
                    // TestAriaAvailabilityAsync would then fail to parse it as a version.
                    report.PluginVersion = response["data"]?.ToString();
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "Could not parse plugin version from response");
                }
            }

            // Shows "unknown" when either extraction failed or its test did not succeed.
            Log($"Plugin Version: {report.PluginVersion ?? "unknown"}");
            Log($"Protocol Version: {report.ProtocolVersion?.ToString() ?? "unknown"}");
            Log("");

            // Test protocol negotiation behavior - NEW FOR v1.5+ BACKWARDS COMPATIBILITY
            Log("=== PROTOCOL NEGOTIATION TESTS ===");
            // These tests close the current connection and open their own. They leave the tester
            // connected at version 4.5 from the last extended-metadata step, or disconnected if
            // that step failed.
            var negotiationResults = await TestProtocolNegotiationAsync(host, port);
            foreach (var result in negotiationResults)
                _results.Add(result);

            // With the three negotiation results, this is true only if v4, v4.5 and extended
            // metadata all passed. GenerateBackwardsCompatibilityNotes later overwrites it using
            // the v4 and v4.5 results alone.
            report.ProtocolNegotiationWorking = negotiationResults.All(r => r.Success);
            Log("");

            // Reconnect with protocol v4.5 for the remaining tests
            Log("Reconnecting with protocol v4.5 for remaining tests...");
            // The 200 ms pause separates closing the negotiation connection from opening the one
            // used by every remaining test.
            Disconnect();
            await Task.Delay(200);

            // The remaining tests run as a version 4.5 client. For example, the browse tracks
            // validation then sees year, rating, bitrate and format, and counts them as new
            // fields.
            if (!await ConnectWithProtocolAsync(host, port, 4.5))
            {
                // If we can't connect with v4.5, fall back to regular connection
                Log("Warning: Failed to reconnect with v4.5, continuing with existing connection");
                // The fallback replays the version 4 handshake on a fresh connection. The result
                // of ConnectAsync is not checked, so if it fails, the sends below throw into the
                // outer catch and end the run.
                await ConnectAsync(host, port);
                await SendAsync("{\"context\":\"player\",\"data\":\"windows\"}");
                await Task.Delay(100);
                await SendAsync(
                    "{\"context\":\"protocol\",\"data\":{\"protocol_version\":4,\"no_broadcast\":false}}"
                );
                // The protocol reply is awaited only so that it is consumed before the next test.
                // Its text is not kept.
                await ReceiveAsync("protocol", 3000);
            }

            Log("");
            Log("");

            // Test Ping/Pong Keepalive
            Log("=== PING/PONG KEEPALIVE TEST ===");
            // A ping that gets no "pong" line within 3 seconds records a failure, but the run
            // continues.
            _results.Add(await TestPingPongAsync());
            Log("");

            // Test browse endpoints
            Log("=== LIBRARY BROWSE TESTS ===");
            // Browse tests request small first pages: 10 items each, or 5 for tracks.
            _results.Add(await TestBrowseArtistsAsync());
            _results.Add(await TestBrowseGenresAsync());
            _results.Add(await TestBrowseAlbumsAsync());
            _results.Add(await TestBrowseTracksAsync());
            Log("");

            // Test library navigation
            Log("=== LIBRARY NAVIGATION TESTS ===");
            // Each navigation test first browses for one real genre, artist or album and uses it
            // as the query. With an empty library, it records a passing "Skipped" result.
            _results.Add(await TestLibraryGenreArtistsAsync());
            _results.Add(await TestLibraryArtistAlbumsAsync());
            _results.Add(await TestLibraryAlbumTracksAsync());
            _results.Add(await TestLibraryAlbumCoverAsync());
            Log("");

            // Test library search
            Log("=== LIBRARY SEARCH TESTS ===");
            // Every search sends the query "a" with limit 5. Success only means a reply with the
            // matching context arrived.
            _results.Add(await TestLibrarySearchArtistAsync());
            _results.Add(await TestLibrarySearchAlbumAsync());
            _results.Add(await TestLibrarySearchGenreAsync());
            _results.Add(await TestLibrarySearchTitleAsync());
            Log("");

            // Test player commands
            Log("=== PLAYER STATUS TESTS ===");
            // These tests query state. The volume test also writes the current volume back
            // unchanged.
            _results.Add(await TestPlayerStatusAsync());
            _results.Add(await TestPlayerVolumeAsync());
            _results.Add(await TestPlayerMuteAsync());
            _results.Add(await TestPlayerShuffleAsync());
            _results.Add(await TestPlayerRepeatAsync());
            Log("");

            // Test playback control
            Log("=== PLAYBACK CONTROL TESTS ===");
            // These send the playback commands themselves, so the player under test may start,
            // pause, skip or stop during the run.
            _results.Add(await TestPlayerPlayPauseAsync());
            _results.Add(await TestPlayerPlayAsync());
            _results.Add(await TestPlayerPauseAsync());
            _results.Add(await TestPlayerNextAsync());
            _results.Add(await TestPlayerPreviousAsync());
            _results.Add(await TestPlayerStopAsync());
            Log("");

            // Test now playing
            Log("=== NOW PLAYING TESTS ===");
            // The now-playing tests read whatever track the player holds after the playback
            // commands above.
            _results.Add(await TestNowPlayingTrackAsync());
            _results.Add(await TestNowPlayingListAsync());
            _results.Add(await TestNowPlayingCoverAsync());
            _results.Add(await TestNowPlayingPositionAsync());
            _results.Add(await TestNowPlayingLyricsAsync());
            _results.Add(await TestNowPlayingRatingAsync());
            _results.Add(await TestNowPlayingLfmRatingAsync());
            _results.Add(await TestNowPlayingDetailsAsync());
            Log("");

            // Test queue operations
            Log("=== QUEUE OPERATION TESTS ===");
            // Both queue tests add the library's first track to the now-playing list, once as
            // "next" and once as "last", with play set to false.
            _results.Add(await TestNowPlayingQueueNextAsync());
            _results.Add(await TestNowPlayingQueueLastAsync());
            Log("");

            // Test playlists
            Log("=== PLAYLIST TESTS ===");
            // The playlist tracks test depends on the playlist list returning at least one entry
            // with a url.
            _results.Add(await TestPlaylistListAsync());
            _results.Add(await TestPlaylistTracksAsync());
            Log("");

            // Test podcasts
            Log("=== PODCAST TESTS ===");
            // The episodes test requests the subscriptions again itself rather than reusing the
            // result above.
            _results.Add(await TestPodcastSubscriptionsAsync());
            _results.Add(await TestPodcastEpisodesAsync());
            Log("");

            // Test library editing (v1.5+)
            Log("=== LIBRARY EDITING TESTS (v1.5+) ===");
            // The rating test writes back the track's existing rating, or 0. The love test sets
            // the status to "normal".
            _results.Add(await TestLibrarySetRatingAsync());
            _results.Add(await TestLibrarySetLoveAsync());
            Log("");

            // Test library subscriptions (v1.5+)
            Log("=== LIBRARY SUBSCRIPTION TESTS (v1.5+) ===");
            // The subscribe and unsubscribe tests run as a pair, so the subscription opened here
            // is closed by the next call.
            _results.Add(await TestLibrarySubscribeAsync());
            _results.Add(await TestLibraryUnsubscribeAsync());
            Log("");

            // Test sync speed benchmark
            Log("=== SYNC SPEED BENCHMARK ===");
            // The benchmark pages through the entire library on the shared connection, so its time
            // grows with library size.
            _results.Add(await TestSyncSpeedBenchmarkAsync());
            Log("");

            // Test service discovery (UDP multicast)
            Log("=== SERVICE DISCOVERY TEST ===");
            // Discovery uses its own UDP socket and the configured multicast address, independent
            // of the TCP connection.
            _results.Add(await TestServiceDiscoveryAsync(host));
            Log("");

            // Test JSON serialization compatibility (Newtonsoft.Json vs ServiceStack.Text)
            Log("=== JSON SERIALIZATION COMPATIBILITY TEST ===");
            _results.Add(await TestJsonSerializationCompatibilityAsync());
            Log("");

            // Test ARiA (1.5+ only) - uses plugin version instead of unreliable protocol echo-back
            Log("=== ARIA (INITIATOR ACTIONS) TEST ===");
            // ARiA support is decided from the plugin version string read earlier. A null version
            // skips the version gate and sends the command anyway.
            var ariaResult = await TestAriaAvailabilityAsync(report.PluginVersion);
            _results.Add(ariaResult);

            // Generate summary
            report.Results = _results;

            // Analyze backwards compatibility
            GenerateBackwardsCompatibilityNotes(report);
            // The counts cover every result, including "Skipped" results, which are marked
            // successful.
            report.TotalTests = _results.Count;
            report.PassedTests = _results.Count(r => r.Success);
            report.FailedTests = _results.Count(r => !r.Success);
            report.RawLog = _rawLog.ToString();

            Log("");
            Log("=== TEST SUMMARY ===");
            Log(
                $"Total: {report.TotalTests}, Passed: {report.PassedTests}, Failed: {report.FailedTests}"
            );

            // Raised only when the run reaches this point. A fatal exception or the
            // connection-failure return skips it.
            AllTestsCompleted?.Invoke(this, report);
        }
        catch (Exception ex)
        {
            // The returned report keeps whatever was set before the exception. Its Results, counts
            // and RawLog may still be empty defaults.
            Log($"FATAL ERROR: {ex.Message}");
            Logger.Error(ex, "Protocol test failed");
        }
        finally
        {
            Disconnect();
        }

        return report;
    }

    /// <summary>
    /// Opens a fresh TcpClient and rebuilds the reader and writer around its stream. It returns
    /// false instead of throwing, so callers decide whether a failed connect ends a test.
    /// </summary>
    private async Task<bool> ConnectAsync(string host, int port)
    {
        try
        {
            Log($"Connecting to {host}:{port}...");
            _client = new TcpClient();
            // The read timeout is 10 s and the send timeout is 5 s. The per-request waits come
            // from ReceiveAsync's own deadline.
            _client.ReceiveTimeout = 10000;
            _client.SendTimeout = 5000;

            await _client.ConnectAsync(host, port);
            var stream = _client.GetStream();
            // UTF-8 without a byte order mark, so the writer does not put a BOM before the first
            // request line.
            var encoding = new UTF8Encoding(false);
            _reader = new StreamReader(stream, encoding);
            // A read left pending by ReceiveAsync belongs to the previous reader. Clearing it
            // makes the next ReceiveAsync start a read on this connection.
            _pendingLine = null;
            // AutoFlush sends each request as soon as WriteLineAsync completes. Each request ends
            // with CRLF.
            _writer = new StreamWriter(stream, encoding) { AutoFlush = true, NewLine = "\r\n" };

            Log("Connected successfully");
            return true;
        }
        catch (Exception ex)
        {
            // Failures such as refused connections or unresolvable hosts are only logged here.
            // Callers see false.
            Log($"Connection failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Disposes writer, reader, then client, logging any disposal exception at debug level. The
    /// fields keep references to the disposed objects until ConnectAsync replaces them.
    /// </summary>
    private void Disconnect()
    {
        try
        {
            _writer?.Dispose();
            _reader?.Dispose();
            _client?.Dispose();
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "Error during disconnect cleanup");
        }
    }

    #region Core Tests

    /// <summary>
    /// Sends the client name, then a version 4 protocol request, and waits up to 3 s for a line
    /// whose context is "protocol". Success only needs a reply. The two field checks record
    /// presence without affecting Success.
    /// </summary>
    private async Task<TestResult> TestHandshakeAsync()
    {
        var result = new TestResult { TestName = "Handshake", Context = "protocol" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Send client name (required for full protocol negotiation)
            await SendAsync("{\"context\":\"player\",\"data\":\"windows\"}");
            // The 100 ms pause keeps the client-name line and the protocol request as separate,
            // spaced writes. The other handshakes in this file repeat the same sequence.
            await Task.Delay(100);

            // Send protocol version
            var request = "{\"context\":\"protocol\",\"data\":{\"protocol_version\":4,\"no_broadcast\":false}}";
            // RawRequest records only the protocol request, not the client-name line before it.
            result.RawRequest = request;
            await SendAsync(request);

            result.RawResponse = await ReceiveAsync("protocol", 3000);
            // Any matching reply counts as success. Its content is checked only through the field
            // validations below.
            result.Success = !string.IsNullOrEmpty(result.RawResponse);

            if (result.Success)
            {
                // Both fields are marked expected and not new, so a missing one shows as "missing"
                // without the [NEW] marker in the log and report.
                ValidateFields(
                    result,
                    ("protocol_version", true, false),
                    ("client_id", true, false)
                );
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);

        return result;
    }

    private async Task<TestResult> TestPluginVersionAsync()
    {
        // Sends {"context":"pluginversion","data":""}. RunAllTestsAsync reads the version text
        // from the data of the reply.
        return await TestSimpleRequestAsync("Plugin Version", "pluginversion");
    }

    #endregion

    #region Browse Tests

    /// <summary>
    /// Requests the first 10 artists. The item keys "Artist" and "Count" are checked in their
    /// capitalized form, while "total", "offset" and "limit" are looked up on the data object.
    /// </summary>
    private async Task<TestResult> TestBrowseArtistsAsync()
    {
        var result = await TestSimpleRequestAsync(
            "Browse Artists",
            "browseartists",
            "{\"context\":\"browseartists\",\"data\":{\"offset\":0,\"limit\":10}}"
        );
        if (result.Success && result.RawResponse != null)
        {
            // ValidateFields finds total, offset and limit on the data object, the data array
            // inside it, and item keys on the first array element. AlbumCount is marked new, so
            // when present it is listed under additive fields.
            ValidateFields(
                result,
                ("total", true, false),
                ("offset", true, false),
                ("limit", true, false),
                ("data", true, false),
                ("Artist", true, false),
                ("Count", true, false),
                ("AlbumCount", true, true)
            );
        }

        return result;
    }

    /// <summary>
    /// Same shape as the artist check, but the genre item keys are lowercase, with artistCount as
    /// the new field.
    /// </summary>
    private async Task<TestResult> TestBrowseGenresAsync()
    {
        var result = await TestSimpleRequestAsync(
            "Browse Genres",
            "browsegenres",
            "{\"context\":\"browsegenres\",\"data\":{\"offset\":0,\"limit\":10}}"
        );
        if (result.Success && result.RawResponse != null)
        {
            ValidateFields(
                result,
                ("total", true, false),
                ("offset", true, false),
                ("limit", true, false),
                ("data", true, false),
                ("genre", true, false),
                ("count", true, false),
                ("artistCount", true, true)
            );
        }

        return result;
    }

    /// <summary>
    /// No field validation here. Any reply with context "browsealbums" passes.
    /// </summary>
    private async Task<TestResult> TestBrowseAlbumsAsync()
    {
        return await TestSimpleRequestAsync(
            "Browse Albums",
            "browsealbums",
            "{\"context\":\"browsealbums\",\"data\":{\"offset\":0,\"limit\":10}}"
        );
    }

    /// <summary>
    /// Fields marked (false, true) are optional and new. Their absence under a version 4 connection
    /// is not treated as a regression, while their presence feeds the additive-field notes.
    /// </summary>
    private async Task<TestResult> TestBrowseTracksAsync()
    {
        var result = await TestSimpleRequestAsync(
            "Browse Tracks",
            "browsetracks",
            "{\"context\":\"browsetracks\",\"data\":{\"offset\":0,\"limit\":5}}"
        );
        if (result.Success && result.RawResponse != null)
        {
            ValidateFields(
                result,
                ("src", true, false),
                ("artist", true, false),
                ("title", true, false),
                ("album", true, false),
                ("year", false, true), // v1.5+
                ("rating", false, true), // v1.5+
                ("bitrate", false, true), // v1.5+
                ("format", false, true) // v1.5+
            );
        }

        return result;
    }

    #endregion

    #region Player Tests

    /// <summary>
    /// Player status, now playing track and now playing list only check that a reply with the
    /// matching context arrives within 5 s.
    /// </summary>
    private async Task<TestResult> TestPlayerStatusAsync()
    {
        return await TestSimpleRequestAsync("Player Status", "playerstatus");
    }

    private async Task<TestResult> TestNowPlayingTrackAsync()
    {
        return await TestSimpleRequestAsync("Now Playing Track", "nowplayingtrack");
    }

    private async Task<TestResult> TestNowPlayingListAsync()
    {
        return await TestSimpleRequestAsync(
            "Now Playing List",
            "nowplayinglist",
            "{\"context\":\"nowplayinglist\",\"data\":{\"offset\":0,\"limit\":10}}"
        );
    }

    #endregion

    #region Playlist Tests

    private async Task<TestResult> TestPlaylistListAsync()
    {
        // The reply is not inspected. The playlist tracks test later parses the same context and
        // expects data to be an array.
        return await TestSimpleRequestAsync("Playlist List", "playlistlist");
    }

    #endregion

    #region Podcast Tests

    private async Task<TestResult> TestPodcastSubscriptionsAsync()
    {
        // Every field checked here is optional and new, so an empty subscription list still passes
        // with all four reported missing.
        var result = await TestSimpleRequestAsync("Podcast Subscriptions", "podcastsubscriptions");
        if (result.Success && result.RawResponse != null)
        {
            ValidateFields(
                result,
                ("id", false, true), // v1.5+
                ("title", false, true), // v1.5+
                ("description", false, true), // v1.5+
                ("downloadedCount", false, true) // v1.5+
            );
        }

        return result;
    }

    /// <summary>
    /// Needs a subscription id, so it first requests the subscriptions and takes the id of the
    /// first entry.
    /// </summary>
    private async Task<TestResult> TestPodcastEpisodesAsync()
    {
        // First get a podcast subscription
        await SendAsync("{\"context\":\"podcastsubscriptions\",\"data\":\"\"}");
        // This reply is read only for the id and is not recorded in the result.
        var subsResponse = await ReceiveAsync("podcastsubscriptions", 3000);

        string? podcastId = null;
        if (!string.IsNullOrEmpty(subsResponse))
        {
            try
            {
                var json = JObject.Parse(subsResponse);
                // Only a top-level data array is read here. A parse failure falls into the empty
                // catch and is treated as no subscriptions.
                if (json["data"] is JArray subs && subs.Count > 0)
                    podcastId = subs[0]["id"]?.ToString();
            }
            catch
            {
                // Intentionally empty
            }
        }

        // The skip result is returned directly without LogResult or TestCompleted, unlike every
        // other path in this method.
        if (string.IsNullOrEmpty(podcastId))
        {
            return new TestResult
            {
                TestName = "Podcast Episodes",
                Context = "podcastepisodes",
                Success = true, // Not a test failure - just no subscriptions available
                ErrorMessage = "Skipped - no podcast subscriptions available",
            };
        }

        // The id is inserted into the request as text without escaping.
        return await TestSimpleRequestAsync(
            "Podcast Episodes",
            "podcastepisodes",
            "{\"context\":\"podcastepisodes\",\"data\":{\"id\":\""
                + podcastId
                + "\",\"offset\":0,\"limit\":5}}"
        );
    }

    #endregion

    #region Sync Speed Benchmark

    /// <summary>
    ///     Fetches the whole library page by page and measures throughput
    /// </summary>
    private async Task<TestResult> TestSyncSpeedBenchmarkAsync()
    {
        // Fetches all tracks in pages of 500 and measures tracks per second and megabytes
        // received. Success needs at least one track.
        var result = new TestResult { TestName = "Sync Speed Benchmark", Context = "browsetracks" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            Log("Starting sync speed benchmark...");
            Log("Fetching all tracks from library (paginated)...");

            const int pageSize = 500;
            var offset = 0;
            var totalTracks = 0;
            var pages = 0;
            long totalBytes = 0;

            // Stop conditions: an empty or missing data array, a short page, reaching the reported
            // total, or the page safety limit.
            while (true)
            {
                var request = $"{{\"context\":\"browsetracks\",\"data\":{{\"offset\":{offset},\"limit\":{pageSize}}}}}";
                Log($"  Page {pages + 1}: offset={offset}, limit={pageSize}");

                // Writes straight to the stream instead of through SendAsync, so these requests
                // are not logged with ">>>" nor added to the raw log.
                await _writer!.WriteLineAsync(request);
                // Unlike ReceiveAsync, this takes the next line with no deadline and no context
                // check. A line left pending by an earlier timeout is consumed as the first page.
                var line = await (_pendingLine ?? _reader!.ReadLineAsync());
                _pendingLine = null;

                // Null here means the server closed the stream. Success may be set back to true
                // below if earlier pages already produced tracks, while ErrorMessage keeps this
                // text.
                if (string.IsNullOrEmpty(line))
                {
                    result.Success = false;
                    result.ErrorMessage = "Empty response from server";
                    break;
                }

                // Counts the UTF-8 bytes of the line text, not including the line terminator.
                totalBytes += Encoding.UTF8.GetByteCount(line);

                // Expects the page at data.data. If data is not an object, the cast gives null,
                // and the loop ends as if the library were exhausted.
                var dataObj = JObject.Parse(line)["data"] as JObject;
                var tracks = dataObj?["data"] as JArray;
                if (tracks == null || tracks.Count == 0)
                    break;

                var count = tracks.Count;
                totalTracks += count;
                pages++;
                // The offset advances by the number of items actually received, not by pageSize.
                offset += count;

                // A missing total becomes 0. Then totalTracks >= total holds after the first page
                // and the loop stops after one page.
                var total = dataObj?["total"]?.Value<int>() ?? 0;

                // Example: total 1200. Page 1 returns 500 (offset 500), page 2 returns 500 (offset
                // 1000), page 3 returns 200, which is less than 500, so the loop ends with 3 pages
                // and 1200 tracks.
                if (count < pageSize || totalTracks >= total)
                    break;

                // pages is checked after being incremented, so the loop stops after the 1001st
                // page.
                if (pages > 1000)
                {
                    Log("  WARNING: Hit safety limit of 1000 pages");
                    break;
                }
            }

            sw.Stop();
            result.Duration = sw.Elapsed;

            // A failure recorded inside the loop is overridden here whenever at least one track
            // was counted.
            if (totalTracks > 0)
            {
                result.Success = true;

                var seconds = sw.Elapsed.TotalSeconds;
                // Example: 1200 tracks in 2.0 s gives 600 tracks per second and 36,000 per minute.
                // 3,145,728 bytes gives 3.00 MB, or 1.50 MB/s.
                var tracksPerSecond = totalTracks / seconds;
                var tracksPerMinute = tracksPerSecond * 60;
                var megabytes = totalBytes / (1024.0 * 1024.0);
                var throughput = megabytes / seconds;

                Log("");
                Log("  ┌─────────────────────────────────────────┐");
                Log("  │       SYNC SPEED BENCHMARK RESULTS      │");
                Log("  ├─────────────────────────────────────────┤");
                Log($"  │  Total Tracks:    {totalTracks,10:N0}            │");
                Log($"  │  Pages Fetched:   {pages,10:N0}            │");
                Log($"  │  Data Received:   {megabytes,10:N2} MB        │");
                Log($"  │  Total Time:      {seconds,10:N2} sec        │");
                Log("  ├─────────────────────────────────────────┤");
                Log($"  │  Tracks/Second:   {tracksPerSecond,10:N0}            │");
                Log($"  │  Tracks/Minute:   {tracksPerMinute,10:N0}            │");
                Log($"  │  Throughput:      {throughput,10:N2} MB/s       │");
                Log("  └─────────────────────────────────────────┘");

                // The benchmark figures are stored as FieldValidations so that LogResult and
                // SaveReport list them. Their Expected and IsNewField stay false.
                result.FieldValidations.Add(new FieldValidation
                {
                    FieldName = "TotalTracks",
                    Present = true,
                    Value = totalTracks.ToString("N0")
                });
                result.FieldValidations.Add(new FieldValidation
                {
                    FieldName = "TracksPerSecond",
                    Present = true,
                    Value = tracksPerSecond.ToString("N0")
                });
                result.FieldValidations.Add(new FieldValidation
                {
                    FieldName = "TracksPerMinute",
                    Present = true,
                    Value = tracksPerMinute.ToString("N0")
                });
                result.FieldValidations.Add(new FieldValidation
                {
                    FieldName = "ThroughputMBps",
                    Present = true,
                    Value = throughput.ToString("N2")
                });
                result.FieldValidations.Add(new FieldValidation
                {
                    FieldName = "TotalTimeSeconds",
                    Present = true,
                    Value = seconds.ToString("N2")
                });
            }
            else
            {
                // An empty library fails this test, unlike the other library tests, which mark
                // "Skipped" as success.
                result.Success = false;
                result.ErrorMessage = "No tracks found in library";
                Log("  No tracks found in library");
            }
        }
        catch (Exception ex)
        {
            // The stopwatch is stopped here as well, because the catch skips the stop above.
            sw.Stop();
            result.Duration = sw.Elapsed;
            result.Success = false;
            result.ErrorMessage = ex.Message;
            Log("  ERROR: " + ex.Message);
        }

        return result;
    }

    #endregion

    /// <summary>
    /// Escapes only backslash and double quote. For example, a\b"c becomes a\\b\"c. Other
    /// characters are inserted as they are.
    /// </summary>
    private static string EscapeJson(string value) =>
        value.Replace("\\", "\\\\").Replace("\"", "\\\"");

    #region Service Discovery Test

    /// <summary>
    ///     Tests UDP multicast service discovery on port 45345
    /// </summary>
    private async Task<TestResult> TestServiceDiscoveryAsync(string host)
    {
        // Sends one discovery request to the configured address on UDP port 45345 and waits up to
        // 3 s for a single reply. The reply passes only with context "notify", non-empty address
        // and name, a positive port, and no capitalized keys.
        var result = new TestResult
        {
            TestName = "Service Discovery (UDP Multicast)",
            Context = "discovery",
        };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            Log($"Testing UDP multicast discovery on 239.1.5.10:45345...");

            // MBRC clients send discovery requests to multicast and receive responses
            using var udpClient = new System.Net.Sockets.UdpClient();
            // The reply wait below is bounded by its own 3 s Task.Delay.
            udpClient.Client.ReceiveTimeout = 3000; // 3 second timeout
            udpClient.Client.SetSocketOption(
                System.Net.Sockets.SocketOptionLevel.Socket,
                System.Net.Sockets.SocketOptionName.IpTimeToLive,
                true
            );

            // Get local IP address
            var localIp = GetLocalIPAddress(host);
            Log($"  Using local IP: {localIp}");

            // Create discovery request using Newtonsoft.Json format (MBRC client uses this)
            var request = Newtonsoft.Json.JsonConvert.SerializeObject(
                new { context = "discovery", address = localIp }
            );
            result.RawRequest = request;
            var requestBytes = System.Text.Encoding.UTF8.GetBytes(request);

            // Send multicast discovery request
            var group = System.Net.IPAddress.Parse(RemoteViewer.AppSettings.Load().ProtocolTesterMulticastAddress);
            // IPv4 multicast addresses have 1110 as their top four bits. For example, 224 & 0xF0 =
            // 224, so it counts as multicast, while 192 & 0xF0 = 192 does not.
            var isMulticast = (group.GetAddressBytes()[0] & 0xF0) == 224;
            var multicastEndpoint = new System.Net.IPEndPoint(group, 45345);

            // The client must join the multicast group to receive responses
            if (isMulticast) udpClient.JoinMulticastGroup(group);

            Log($"  Sending: {request}");
            await udpClient.SendAsync(requestBytes, requestBytes.Length, multicastEndpoint);

            // Receive response
            var receiveTask = Task.Run(async () =>
            {
                try
                {
                    var response = await udpClient.ReceiveAsync();
                    return System.Text.Encoding.UTF8.GetString(response.Buffer);
                }
                catch (System.Net.Sockets.SocketException)
                {
                    return null;
                }
            });

            // Wait for response with timeout
            if (
                await Task.WhenAny(receiveTask, Task.Delay(3000)) == receiveTask
                && receiveTask.Result != null
            )
            {
                result.RawResponse = receiveTask.Result;
                Log($"  Received: {result.RawResponse}");

                // A reply that is not a JSON object throws into the catch and fails the test with
                // the parser's message.
                var json = Newtonsoft.Json.Linq.JObject.Parse(result.RawResponse);

                // Check for expected fields (mobile clients use lowercase keys)
                var context = json["context"]?.ToString();
                var address = json["address"]?.ToString();
                var name = json["name"]?.ToString();
                // A missing port gives null. Both the validation below and the success check treat
                // null as not positive.
                var port = json["port"]?.Value<int>();

                // Present here records whether the value is correct, not just whether the key
                // exists. A context of anything other than "notify" shows as missing.
                result.FieldValidations.Add(
                    new FieldValidation
                    {
                        FieldName = "context",
                        Expected = true,
                        Present = context == "notify",
                        Value = context,
                    }
                );

                result.FieldValidations.Add(
                    new FieldValidation
                    {
                        FieldName = "address",
                        Expected = true,
                        Present = !string.IsNullOrEmpty(address),
                        Value = address,
                    }
                );

                result.FieldValidations.Add(
                    new FieldValidation
                    {
                        FieldName = "name",
                        Expected = true,
                        Present = !string.IsNullOrEmpty(name),
                        Value = name,
                    }
                );

                result.FieldValidations.Add(
                    new FieldValidation
                    {
                        FieldName = "port",
                        Expected = true,
                        Present = port.HasValue && port > 0,
                        Value = port?.ToString(),
                    }
                );

                // Check for potential ServiceStack.Text markers (PascalCase keys) - these would be incompatible
                var hasPascalCaseKeys =
                    result.RawResponse.Contains("\"Context\"")
                    || result.RawResponse.Contains("\"Address\"")
                    || result.RawResponse.Contains("\"Name\"")
                    || result.RawResponse.Contains("\"Port\"");

                result.FieldValidations.Add(
                    new FieldValidation
                    {
                        FieldName = "Uses Newtonsoft.Json format (lowercase keys)",
                        Expected = true,
                        Present = !hasPascalCaseKeys,
                        Value = hasPascalCaseKeys
                            ? "BAD: PascalCase detected (ServiceStack.Text?)"
                            : "GOOD: lowercase keys",
                    }
                );

                // All five conditions must hold. Example: a reply with context "notify", address,
                // name and port 3000 but a "Name" key elsewhere fails on the last condition.
                result.Success =
                    context == "notify"
                    && !string.IsNullOrEmpty(address)
                    && !string.IsNullOrEmpty(name)
                    && port > 0
                    && !hasPascalCaseKeys;

                if (result.Success)
                {
                    Log($"  [OK] Discovery response valid: {name} at {address}:{port}");
                }
                else if (hasPascalCaseKeys)
                {
                    // When fields are missing and capitalized keys are also present, only the
                    // capitalized-key message is recorded.
                    result.ErrorMessage =
                        "JSON uses PascalCase keys - likely ServiceStack.Text serialization (incompatible with mobile clients)";
                    Log($"  [!!] BAD JSON FORMAT: PascalCase keys detected - mobile clients may fail!");
                }
                else
                {
                    result.ErrorMessage = "Discovery response missing required fields";
                    Log($"  [!!] Discovery response invalid");
                }
            }
            else
            {
                result.Success = false;
                result.ErrorMessage = "No discovery response received within timeout";
                Log($"  [!!] No discovery response received (timeout)");
                Log($"       This could mean:");
                Log($"       - Plugin not running or not listening on multicast");
                Log($"       - Firewall blocking UDP port 45345");
                Log($"       - Network doesn't support multicast");
            }

            // Leave multicast group
            if (isMulticast) udpClient.DropMulticastGroup(group);
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
            Log($"  [!!] Discovery test error: {ex.Message}");
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);

        return result;
    }

    /// <summary>
    ///     Tests JSON serialization compatibility - specifically Newtonsoft.Json (lowercase keys)
    ///     vs ServiceStack.Text (PascalCase keys). Mobile clients expect lowercase keys!
    /// </summary>
    private async Task<TestResult> TestJsonSerializationCompatibilityAsync()
    {
        // Requests the now-playing track and checks the reply's key casing and type hints on the
        // raw text. Success depends only on casing and hints, not on whether track data exists.
        var result = new TestResult
        {
            TestName = "JSON Serialization Compatibility",
            Context = "nowplayingtrack",
        };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            Log("Testing JSON serialization format for mobile client compatibility...");

            // Send request that returns structured data
            await SendAsync("{\"context\":\"nowplayingtrack\",\"data\":\"\"}");
            result.RawRequest = "{\"context\":\"nowplayingtrack\",\"data\":\"\"}";

            // Uses a 5 s wait, longer than most other probes in this file.
            result.RawResponse = await ReceiveAsync("nowplayingtrack", 5000);

            if (!string.IsNullOrEmpty(result.RawResponse))
            {
                var json = Newtonsoft.Json.Linq.JObject.Parse(result.RawResponse);

                // Check for lowercase keys (Newtonsoft.Json - GOOD)
                var hasLowercaseContext = result.RawResponse.Contains("\"context\":");
                var hasLowercaseData = result.RawResponse.Contains("\"data\":");

                // Check for PascalCase keys (ServiceStack.Text - BAD for mobile clients)
                var hasPascalCaseContext = result.RawResponse.Contains("\"Context\":");
                var hasPascalCaseData = result.RawResponse.Contains("\"Data\":");

                // Check for ServiceStack.Text type hints (__type) - VERY BAD
                var hasTypeHint = result.RawResponse.Contains("\"__type\"");

                // Check if data object has expected fields
                var dataToken = json["data"];
                var hasTrackMetadata = false;

                if (dataToken is JObject dataObj)
                {
                    // Check nested fields in data (lowercase first, then PascalCase)
                    var artist = dataObj["artist"]?.ToString() ?? dataObj["Artist"]?.ToString();
                    var title = dataObj["title"]?.ToString() ?? dataObj["Title"]?.ToString();
                    var album = dataObj["album"]?.ToString() ?? dataObj["Album"]?.ToString();

                    hasTrackMetadata = artist != null || title != null || album != null;
                }

                result.FieldValidations.Add(
                    new FieldValidation
                    {
                        FieldName = "Uses lowercase 'context' key",
                        Expected = true,
                        Present = hasLowercaseContext,
                        Value = hasLowercaseContext ? "GOOD" : "BAD",
                    }
                );

                result.FieldValidations.Add(
                    new FieldValidation
                    {
                        FieldName = "Uses lowercase 'data' key",
                        Expected = true,
                        Present = hasLowercaseData,
                        Value = hasLowercaseData ? "GOOD" : "BAD",
                    }
                );

                result.FieldValidations.Add(
                    new FieldValidation
                    {
                        FieldName = "No PascalCase 'Context' key",
                        Expected = true,
                        Present = !hasPascalCaseContext,
                        Value = hasPascalCaseContext ? "BAD: ServiceStack.Text format" : "GOOD",
                    }
                );

                result.FieldValidations.Add(
                    new FieldValidation
                    {
                        FieldName = "No PascalCase 'Data' key",
                        Expected = true,
                        Present = !hasPascalCaseData,
                        Value = hasPascalCaseData ? "BAD: ServiceStack.Text format" : "GOOD",
                    }
                );

                result.FieldValidations.Add(
                    new FieldValidation
                    {
                        FieldName = "No __type hints (ServiceStack.Text)",
                        Expected = true,
                        Present = !hasTypeHint,
                        Value = hasTypeHint
                            ? "BAD: ServiceStack.Text type hints"
                            : "GOOD",
                    }
                );

                // Track has metadata - pass
                if (hasTrackMetadata)
                {
                    result.FieldValidations.Add(
                        new FieldValidation
                        {
                            FieldName = "Track metadata present",
                            Expected = true,
                            Present = true,
                            Value = "artist/title/album fields found",
                        }
                    );
                }

                // Overall result: Newtonsoft.Json format = lowercase keys + no type hints
                result.Success =
                    hasLowercaseContext && hasLowercaseData && !hasPascalCaseContext && !hasPascalCaseData && !hasTypeHint;

                if (result.Success)
                {
                    Log($"  [OK] JSON format is Newtonsoft.Json compatible (mobile clients should work)");
                }
                else
                {
                    // Lists every issue found, so a reply can report both capitalized keys and
                    // missing lowercase keys together.
                    var issues = new List<string>();
                    if (hasPascalCaseContext || hasPascalCaseData)
                        issues.Add("PascalCase keys detected");
                    if (hasTypeHint)
                        issues.Add("__type hints detected");
                    if (!hasLowercaseContext || !hasLowercaseData)
                        issues.Add("Missing lowercase keys");

                    result.ErrorMessage = "JSON format issues: " + string.Join(", ", issues);
                    Log($"  [!!] JSON format issues detected - mobile clients may fail!");
                    Log($"       Issues: {result.ErrorMessage}");
                    Log($"");
                    Log($"  EXPECTED (Newtonsoft.Json / golden master):");
                    Log($"    {{\"context\":\"nowplayingtrack\",\"data\":{{\"artist\":\"...\",\"title\":\"...\"}}}}");
                    Log($"");
                    Log($"  BAD (ServiceStack.Text):");
                    Log($"    {{\"Context\":\"nowplayingtrack\",\"Data\":{{\"Artist\":\"...\",\"Title\":\"...\"}}}}");
                }
            }
            else
            {
                result.Success = false;
                result.ErrorMessage = "No response received for nowplayingtrack";
                Log($"  [!!] No response received");
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
            Log($"  [!!] JSON test error: {ex.Message}");
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);

        return result;
    }

    private static string GetLocalIPAddress(string targetHost)
    {
        try
        {
            using var socket = new System.Net.Sockets.Socket(
                System.Net.Sockets.AddressFamily.InterNetwork,
                System.Net.Sockets.SocketType.Dgram,
                System.Net.Sockets.ProtocolType.Udp
            );
            socket.Connect(targetHost, 65530);
            var endPoint = socket.LocalEndPoint as System.Net.IPEndPoint;
            return endPoint?.Address.ToString() ?? "127.0.0.1";
        }
        catch
        {
            return "127.0.0.1";
        }
    }

    #endregion

    #region Backwards Compatibility Negotiation Tests

    /// <summary>
    ///     Tests protocol v4 negotiation - client declares v4, server should respond with v4
    /// </summary>
    private async Task<List<TestResult>> TestProtocolNegotiationAsync(string host, int port)
    {
        // Runs three negotiation checks, each on its own fresh connection, and returns their
        // results in order: v4, v4.5, then extended metadata.
        var results = new List<TestResult>();

        // Test 1: v4 Protocol Negotiation
        var v4Result = new TestResult { TestName = "Protocol Negotiation v4", Context = "protocol" };
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Disconnect and reconnect for clean test
            Disconnect();
            await Task.Delay(100);

            Log("Testing v4 protocol negotiation (legacy client)...");

            // If the connection fails, v4Result stays unsuccessful with no ErrorMessage, since
            // only replies and exceptions set a message.
            if (await ConnectAsync(host, port))
            {
                // Send client name first (required for v4 handshake completion)
                await SendAsync("{\"context\":\"player\",\"data\":\"windows\"}");
                await Task.Delay(100);

                // Request v4
                var request = "{\"context\":\"protocol\",\"data\":{\"protocol_version\":4,\"no_broadcast\":false}}";
                v4Result.RawRequest = request;
                await SendAsync(request);

                v4Result.RawResponse = await ReceiveAsync("protocol", 3000);

                if (!string.IsNullOrEmpty(v4Result.RawResponse))
                {
                    var json = JObject.Parse(v4Result.RawResponse);
                    // Here data itself is read as the version number, not data.protocol_version as
                    // in RunAllTestsAsync. A null data gives 0.
                    var responseVersion = json["data"]?.Value<double>() ?? 0;

                    // Example: the server answers 4.5 to this version 4 request. |4.5 - 4.0| =
                    // 0.5, which is not below 0.01, so the test fails with "Expected 4.0 but got
                    // 4.5".
                    v4Result.Success = Math.Abs(responseVersion - 4.0) < 0.01;
                    v4Result.FieldValidations.Add(
                        new FieldValidation
                        {
                            FieldName = "Server responds with 4.0",
                            Expected = true,
                            Present = v4Result.Success,
                            Value = responseVersion.ToString("F1"),
                        }
                    );

                    if (v4Result.Success)
                    {
                        Log($"  [OK] Server responded with v{responseVersion:F1} (correct for v4 client)");
                    }
                    else
                    {
                        v4Result.ErrorMessage = $"Expected 4.0 but got {responseVersion:F1}";
                        Log($"  [!!] Expected v4.0 but got v{responseVersion:F1}");
                    }
                }
                else
                {
                    v4Result.Success = false;
                    v4Result.ErrorMessage = "No protocol response received";
                }
            }
        }
        catch (Exception ex)
        {
            v4Result.Success = false;
            v4Result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        v4Result.Duration = sw.Elapsed;
        LogResult(v4Result);
        TestCompleted?.Invoke(this, v4Result);
        results.Add(v4Result);

        // Test 2: v4.5 Protocol Negotiation
        var v45Result = new TestResult { TestName = "Protocol Negotiation v4.5", Context = "protocol" };
        // The stopwatch is replaced so the v4.5 duration does not include the v4 test.
        sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Disconnect and reconnect
            Disconnect();
            await Task.Delay(100);

            Log("Testing v4.5 protocol negotiation (modern client)...");

            if (await ConnectAsync(host, port))
            {
                // Send client name first (required for v4 handshake completion)
                await SendAsync("{\"context\":\"player\",\"data\":\"windows\"}");
                await Task.Delay(100);

                // Request v4.5
                var request = "{\"context\":\"protocol\",\"data\":{\"protocol_version\":4.5,\"no_broadcast\":false}}";
                v45Result.RawRequest = request;
                await SendAsync(request);

                v45Result.RawResponse = await ReceiveAsync("protocol", 3000);

                if (!string.IsNullOrEmpty(v45Result.RawResponse))
                {
                    var json = JObject.Parse(v45Result.RawResponse);
                    var responseVersion = json["data"]?.Value<double>() ?? 0;

                    // Example: a server that caps at 4.0 answers 4.0. |4.0 - 4.5| = 0.5, so the
                    // v4.5 check fails while the v4 check passes.
                    v45Result.Success = Math.Abs(responseVersion - 4.5) < 0.01;
                    v45Result.FieldValidations.Add(
                        new FieldValidation
                        {
                            FieldName = "Server responds with 4.5",
                            Expected = true,
                            Present = v45Result.Success,
                            Value = responseVersion.ToString("F1"),
                        }
                    );

                    if (v45Result.Success)
                    {
                        Log($"  [OK] Server responded with v{responseVersion:F1} (correct for v4.5 client)");
                    }
                    else
                    {
                        v45Result.ErrorMessage = $"Expected 4.5 but got {responseVersion:F1}";
                        Log($"  [!!] Expected v4.5 but got v{responseVersion:F1}");
                    }
                }
                else
                {
                    v45Result.Success = false;
                    v45Result.ErrorMessage = "No protocol response received";
                }
            }
        }
        catch (Exception ex)
        {
            v45Result.Success = false;
            v45Result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        v45Result.Duration = sw.Elapsed;
        LogResult(v45Result);
        TestCompleted?.Invoke(this, v45Result);
        results.Add(v45Result);

        // Test 3: Extended Metadata Negotiation (v4 should NOT get extended, v4.5 should)
        await TestExtendedMetadataNegotiationAsync(host, port, results);

        return results;
    }

    /// <summary>
    ///     Tests that extended metadata (year, rating, bitrate, format) is NOT sent to v4 clients
    ///     but IS sent to v4.5 clients
    /// </summary>
    private async Task TestExtendedMetadataNegotiationAsync(
        string host,
        int port,
        List<TestResult> results
    )
    {
        // Connects once as a version 4 client and once as version 4.5, fetches one track each
        // time, and compares whether year, rating, bitrate or format appear on it.
        var result = new TestResult
        {
            TestName = "Extended Metadata Negotiation",
            Context = "browsetracks",
        };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // First: connect with v4 (legacy client)
            Disconnect();
            await Task.Delay(100);

            Log("Testing extended metadata (year, rating, bitrate, format) with v4...");

            // ConnectWithProtocolAsync sends the client name and a protocol request, returning
            // true only when a protocol reply arrives.
            if (!await ConnectWithProtocolAsync(host, port, 4.0))
            {
                result.Success = false;
                result.ErrorMessage = "Failed to connect with v4";
                // Early returns add the result without LogResult or TestCompleted and leave
                // Duration at zero.
                results.Add(result);
                return;
            }

            // Request a track as v4 client
            await SendAsync(
                "{\"context\":\"browsetracks\",\"data\":{\"offset\":0,\"limit\":1}}"
            );
            // A missing reply leaves v4HasExtended false, which is indistinguishable from a v4
            // reply without extended fields.
            var v4Response = await ReceiveAsync("browsetracks", 5000);
            var v4HasExtended = false;

            if (!string.IsNullOrEmpty(v4Response))
            {
                var json = JObject.Parse(v4Response);
                // Accepts the track list either at data.data or directly as data.
                var data =
                    json["data"]?["data"] as JArray ?? json["data"] as JArray;
                if (data != null && data.Count > 0)
                {
                    var track = data[0];
                    // A key counts as present even with a null JSON value, because the indexer
                    // returns a token for it.
                    v4HasExtended =
                        track["year"] != null ||
                        track["rating"] != null ||
                        track["bitrate"] != null ||
                        track["format"] != null;
                }
            }

            // Reconnect with v4.5 (modern client)
            Disconnect();
            await Task.Delay(100);

            Log("Testing extended metadata (year, rating, bitrate, format) with v4.5...");

            // If this fails, the v4 observation above is discarded and no comparison is recorded.
            if (!await ConnectWithProtocolAsync(host, port, 4.5))
            {
                result.Success = false;
                result.ErrorMessage = "Failed to connect with v4.5";
                results.Add(result);
                return;
            }

            // Request a track as v4.5 client
            await SendAsync(
                "{\"context\":\"browsetracks\",\"data\":{\"offset\":0,\"limit\":1}}"
            );
            var v45Response = await ReceiveAsync("browsetracks", 5000);
            var v45HasExtended = false;

            if (!string.IsNullOrEmpty(v45Response))
            {
                var json = JObject.Parse(v45Response);
                var data =
                    json["data"]?["data"] as JArray ?? json["data"] as JArray;
                if (data != null && data.Count > 0)
                {
                    var track = data[0];
                    v45HasExtended =
                        track["year"] != null ||
                        track["rating"] != null ||
                        track["bitrate"] != null ||
                        track["format"] != null;
                }
            }

            // RawRequest and RawResponse hold summaries rather than protocol text, since two
            // exchanges feed this one result.
            result.RawRequest = "browsetracks (v4 vs v4.5 comparison)";
            result.RawResponse = $"v4 has extended: {v4HasExtended}, v4.5 has extended: {v45HasExtended}";

            // Ideal behavior: v4 should NOT have extended, v4.5 SHOULD have extended
            result.Success = !v4HasExtended && v45HasExtended;

            result.FieldValidations.Add(
                new FieldValidation
                {
                    FieldName = "v4 excludes extended metadata",
                    Expected = true,
                    Present = !v4HasExtended,
                    Value = v4HasExtended ? "PRESENT (unexpected)" : "absent (correct)",
                }
            );

            result.FieldValidations.Add(
                new FieldValidation
                {
                    FieldName = "v4.5 includes extended metadata",
                    Expected = true,
                    Present = v45HasExtended,
                    Value = v45HasExtended ? "present (correct)" : "ABSENT (unexpected)",
                }
            );

            // Outcomes: v4 without and v4.5 with extended fields passes. Neither with extended
            // fields records "Could not verify". v4 with extended fields, whatever v4.5 did,
            // records the breaking message. GenerateBackwardsCompatibilityNotes reads the first
            // FieldValidation name to tell these apart.
            if (result.Success)
            {
                Log($"  [OK] Extended metadata correctly negotiated:");
                Log($"       - v4 clients do NOT receive year/rating/bitrate/format");
                Log($"       - v4.5 clients DO receive year/rating/bitrate/format");
            }
            else if (!v45HasExtended && !v4HasExtended)
            {
                Log($"  [--] Extended metadata not available (no tracks in library?)");
                result.ErrorMessage = "Could not verify - no tracks or extended fields not populated";
            }
            else if (v4HasExtended)
            {
                Log($"  [!!] BREAKING: v4 client received extended metadata - legacy clients may break");
                result.ErrorMessage =
                    "v4 clients receiving extended metadata breaks backwards compatibility";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        results.Add(result);
    }

    /// <summary>
    ///     Helper to connect and negotiate a specific protocol version
    /// </summary>
    private async Task<bool> ConnectWithProtocolAsync(string host, int port, double protocolVersion)
    {
        // Combines ConnectAsync with the client-name and protocol handshake. Any exception is
        // logged at debug level and reported as false.
        try
        {
            if (!await ConnectAsync(host, port))
                return false;

            // Send client name first (required for v4 handshake completion)
            await SendAsync("{\"context\":\"player\",\"data\":\"windows\"}");
            await Task.Delay(100);

            // Use integer format for v4.0
            var versionStr = protocolVersion == 4.0 ? "4" : protocolVersion.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
            var request = $"{{\"context\":\"protocol\",\"data\":{{\"protocol_version\":{versionStr},\"no_broadcast\":false}}}}";
            await SendAsync(request);
            // Only the arrival of a protocol reply is checked, not the version it carries.
            var response = await ReceiveAsync("protocol", 3000);
            return !string.IsNullOrEmpty(response);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, $"Failed to connect with protocol {protocolVersion}");
            return false;
        }
    }

    #endregion

    #region ARiA Test

    /// <summary>
    ///     Tests if ARiA (PlayerInitiatorActions) is available in the plugin
    ///     Uses plugin version to determine support (1.5+ only) - no protocol negotiation needed
    /// </summary>
    private async Task<TestResult> TestAriaAvailabilityAsync(string? pluginVersion)
    {
        // Decides ARiA support from the plugin version, then sends a harmless "delay(1)" action
        // and classifies the reply as enabled, not enabled, or error. Both enabled and not enabled
        // count as passing.
        var result = new TestResult
        {
            TestName = "ARiA Availability",
            Context = "playerinitiatoraction"
        };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Check plugin version first - ARiA requires 1.5+
            if (!string.IsNullOrEmpty(pluginVersion))
            {
                // Examples: "1.4.2" gives major 1 and minor 4, so it is reported unsupported and
                // passes. "1.5.0" or "2.0" goes on to send the command. "1" or "abc" fails parsing
                // and also sends.
                var parts = pluginVersion.Split('.');
                if (parts.Length >= 2 &&
                    int.TryParse(parts[0], out int major) &&
                    int.TryParse(parts[1], out int minor))
                {
                    // ARiA only exists in 1.5+ (1.4.x and earlier don't have it)
                    if (major < 1 || (major == 1 && minor < 5))
                    {
                        // An unsupported plugin passes. The row is named "ARiA Supported", so
                        // SaveReport's "ARiA Enabled" lookup shows NO for it.
                        result.Success = true;
                        result.FieldValidations.Add(new FieldValidation
                        {
                            FieldName = "ARiA Supported",
                            Expected = false,
                            Present = false,
                            Value = $"Plugin {pluginVersion} < 1.5 (not supported)"
                        });
                        Log($"  [--] ARiA not supported (plugin {pluginVersion} < 1.5)");

                        sw.Stop();
                        result.Duration = sw.Elapsed;
                        LogResult(result);
                        TestCompleted?.Invoke(this, result);
                        return result;
                    }
                }
            }

            // Plugin is 1.5+ - test if ARiA is enabled by user
            // Just test that the command exists; return value tells us enabled state
            var request = "{\"context\":\"playerinitiatoraction\",\"data\":\"delay(1)\"}";
            // The action text is sent as a plain string in data.
            result.RawRequest = request;
            await SendAsync(request);

            // A 2 s wait, shorter than the other probes.
            result.RawResponse = await ReceiveAsync("playerinitiatoraction", 2000);

            if (!string.IsNullOrEmpty(result.RawResponse))
            {
                var json = JObject.Parse(result.RawResponse);
                var data = json["data"];

                // Plugin returns {"success":bool, "message":"..."} or legacy simple string
                if (data is JObject dataObj)
                {
                    // A missing success key counts as false, and the message text then decides
                    // between not enabled and error.
                    var success = dataObj["success"]?.Value<bool>() ?? false;
                    var message = dataObj["message"]?.ToString() ?? "";

                    if (success)
                    {
                        result.Success = true;
                        result.FieldValidations.Add(new FieldValidation
                        {
                            FieldName = "ARiA Enabled",
                            Expected = true,
                            Present = true,
                            Value = message
                        });
                        Log($"  [OK] ARiA is ENABLED");
                    }
                    else if (message.Contains("not", StringComparison.OrdinalIgnoreCase) &&
                             message.Contains("enabled", StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: the message "ARiA is not enabled" contains both words, ignoring
                        // case, so it counts as a disabled setting rather than a failure.
                        result.Success = true;
                        result.FieldValidations.Add(new FieldValidation
                        {
                            FieldName = "ARiA Enabled",
                            Expected = false,
                            Present = false,
                            Value = "Not Enabled"
                        });
                        Log($"  [--] ARiA is NOT ENABLED (user setting)");
                    }
                    else
                    {
                        // Any other false result fails, with the server's message copied into
                        // ErrorMessage.
                        result.Success = false;
                        result.ErrorMessage = message;
                        result.FieldValidations.Add(new FieldValidation
                        {
                            FieldName = "ARiA Enabled",
                            Expected = true,
                            Present = false,
                            Value = $"Error: {message}"
                        });
                        Log($"  [!!] ARiA error: {message}");
                    }
                }
                else
                {
                    // Legacy format - simple string response
                    var message = data?.ToString() ?? "";
                    // For the plain-string form, "ok" in any case or an empty or null data counts
                    // as enabled.
                    if (message.Equals("ok", StringComparison.OrdinalIgnoreCase) ||
                        string.IsNullOrEmpty(message))
                    {
                        result.Success = true;
                        result.FieldValidations.Add(new FieldValidation
                        {
                            FieldName = "ARiA Enabled",
                            Expected = true,
                            Present = true,
                            Value = "Ok"
                        });
                        Log($"  [OK] ARiA is ENABLED");
                    }
                    else if (message.Contains("not", StringComparison.OrdinalIgnoreCase) &&
                             message.Contains("enabled", StringComparison.OrdinalIgnoreCase))
                    {
                        result.Success = true;
                        result.FieldValidations.Add(new FieldValidation
                        {
                            FieldName = "ARiA Enabled",
                            Expected = false,
                            Present = false,
                            Value = "Not Enabled"
                        });
                        Log($"  [--] ARiA is NOT ENABLED (user setting)");
                    }
                    else
                    {
                        result.Success = false;
                        result.ErrorMessage = message;
                        result.FieldValidations.Add(new FieldValidation
                        {
                            FieldName = "ARiA Enabled",
                            Expected = true,
                            Present = false,
                            Value = $"Error: {message}"
                        });
                        Log($"  [!!] ARiA error: {message}");
                    }
                }
            }
            else
            {
                // No reply within 2 s fails the test, even though the version check above let it
                // through.
                result.Success = false;
                result.ErrorMessage = "No response from plugin";
                Log($"  [!!] No response from ARiA command (unexpected for 1.5+)");
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
            Log($"  [!!] ARiA test error: {ex.Message}");
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);

        return result;
    }

    #endregion

    #region Backwards Compatibility Analysis

    /// <summary>
    ///     Generates backwards compatibility analysis based on test results
    /// </summary>
    private void GenerateBackwardsCompatibilityNotes(TestReport report)
    {
        // Builds the compatibility text from results found by their exact TestName strings.
        // Renaming a test changes what is found here. It also sets ProtocolNegotiationWorking and,
        // in two cases, BackwardsCompatible.
        var notes = new StringBuilder();

        // Check protocol negotiation
        var v4Result = report.Results.FirstOrDefault(r => r.TestName == "Protocol Negotiation v4");
        // FirstOrDefault returns null for a test that did not run. The ?. checks below treat that
        // like a failure, with an empty message.
        var v45Result = report.Results.FirstOrDefault(r => r.TestName == "Protocol Negotiation v4.5");
        var extendedResult = report.Results.FirstOrDefault(r => r.TestName == "Extended Metadata Negotiation");

        // Overwrites the flag set in RunAllTestsAsync. This version ignores the extended-metadata
        // result.
        if (v4Result?.Success == true && v45Result?.Success == true)
        {
            notes.AppendLine("Protocol Negotiation: WORKING");
            notes.AppendLine("  - v4 clients receive v4.0 responses (legacy compatible)");
            notes.AppendLine("  - v4.5 clients receive v4.5 responses (extended features)");
            report.ProtocolNegotiationWorking = true;
        }
        else
        {
            // Each failing side adds its own line. Both lines appear when neither negotiation
            // passed.
            notes.AppendLine("Protocol Negotiation: ISSUES DETECTED");
            if (v4Result?.Success != true)
                notes.AppendLine($"  - v4 negotiation failed: {v4Result?.ErrorMessage}");
            if (v45Result?.Success != true)
                notes.AppendLine($"  - v4.5 negotiation failed: {v45Result?.ErrorMessage}");
            report.ProtocolNegotiationWorking = false;
        }

        notes.AppendLine();

        // Check extended metadata
        if (extendedResult?.Success == true)
        {
            // BackwardsCompatible defaults to true, so this branch keeps that value, while the
            // breaking branch below is the only one that sets false.
            notes.AppendLine("Extended Metadata: PROPERLY NEGOTIATED");
            notes.AppendLine("  - Legacy clients (v4) do NOT receive year/rating/bitrate/format");
            notes.AppendLine("  - Modern clients (v4.5) DO receive extended track metadata");
            report.BackwardsCompatible = true;
        }
        else if (extendedResult != null)
        {
            // Check if v4 has extended metadata (breaking change)
            var v4Had = extendedResult.FieldValidations.FirstOrDefault(f => f.FieldName == "v4 excludes extended metadata")?.Present == false;
            // Reads the first validation added by TestExtendedMetadataNegotiationAsync. Present
            // false there means the v4 connection saw extended fields.
            if (v4Had)
            {
                notes.AppendLine("Extended Metadata: BREAKING CHANGE DETECTED!");
                notes.AppendLine("  - v4 clients are receiving extended metadata fields");
                notes.AppendLine("  - This may break legacy Android/iOS clients with strict JSON parsing");
                report.BackwardsCompatible = false;
            }
            else
            {
                // Covers early connection failures and an empty library. BackwardsCompatible keeps
                // its default in this case.
                notes.AppendLine("Extended Metadata: Could not fully verify");
                notes.AppendLine($"  - {extendedResult.ErrorMessage}");
            }
        }

        // Check for new fields in all tests
        var allNewFields = report.Results
            .SelectMany(r => r.FieldValidations)
            .Where(f => f.IsNewField && f.Present)
            .Select(f => f.FieldName)
            .Distinct()
            .ToList();

        // A name is listed once even if several tests found it, for example "year" from browse
        // tracks and now playing details.
        if (allNewFields.Any())
        {
            notes.AppendLine();
            notes.AppendLine("Additive Fields (v1.5.x):");
            foreach (var field in allNewFields)
                notes.AppendLine($"  - {field}");

            notes.AppendLine();
            notes.AppendLine("Risk Assessment:");
            notes.AppendLine("  - LOW for lenient JSON parsers (Gson, Jackson, Newtonsoft.Json)");
            notes.AppendLine("  - MEDIUM for strict parsers (Swift Codable without CodingKeys)");
        }

        // The notes are stored before logging. SaveReport writes this text under its analysis
        // heading.
        report.BackwardsCompatibilityNotes = notes.ToString();

        Log("");
        Log("=== BACKWARDS COMPATIBILITY ANALYSIS ===");
        // Splitting on '\n' and trimming the end removes the '\r' that AppendLine adds on Windows.
        // Blank separator lines are skipped in the log.
        foreach (var line in notes.ToString().Split('\n'))
        {
            if (!string.IsNullOrWhiteSpace(line))
                Log(line.TrimEnd());
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Sends one request, waits up to 5 s for a line with the same context, and passes if one
    /// arrives. Without customRequest, the request is {"context":"&lt;context&gt;","data":""}.
    /// </summary>
    private async Task<TestResult> TestSimpleRequestAsync(
        string testName,
        string context,
        string? customRequest = null
    )
    {
        var result = new TestResult { TestName = testName, Context = context };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            var request = customRequest ?? $"{{\"context\":\"{context}\",\"data\":\"\"}}";
            result.RawRequest = request;

            await SendAsync(request);
            // The expected context is the one named in the request, so replies are matched to
            // requests only by context, not by any id.
            result.RawResponse = await ReceiveAsync(context, 5000);
            result.Success = !string.IsNullOrEmpty(result.RawResponse);

            if (!result.Success)
                result.ErrorMessage = "No response received";
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);

        return result;
    }

    /// <summary>
    /// Each tuple gives a key name, whether it is expected, and whether it is new. One
    /// FieldValidation is added per tuple, in order, with Present showing whether the key was found
    /// anywhere the lookup below searches.
    /// </summary>
    private void ValidateFields(TestResult result, params (string field, bool expected, bool isNew)[] fields)
    {
        // Adds nothing when there is no reply, so callers may call this without checking first.
        if (string.IsNullOrEmpty(result.RawResponse))
            return;

        try
        {
            var json = JObject.Parse(result.RawResponse);
            var data = json["data"];

            // Handle nested data arrays
            JToken? innerData = null;
            // innerData is the first item of the list, whether data is itself an array or an
            // object holding a data array. An empty list leaves it null, so item-level keys are
            // reported missing.
            if (data is JArray arr && arr.Count > 0)
                innerData = arr[0];
            else if (data is JObject obj && obj["data"] is JArray arr2 && arr2.Count > 0)
                innerData = arr2[0];

            // Lookup order: data object, data.data object, first list item, then the top level of
            // the reply.
            foreach (var (field, expected, isNew) in fields)
            {
                var fieldResult = new FieldValidation
                    { FieldName = field, Expected = expected, IsNewField = isNew };

                // Check in various locations
                JToken? value = null;
                // Example: for {"data":{"total":20,"data":[{"Artist":"X"}]}}, "total" and "data"
                // are found on the data object, and "Artist" is found on the first item.
                if (data is JObject dataObj)
                {
                    value = dataObj[field];
                    // Also check nested "data" object
                    if (value == null && dataObj["data"] is JObject nestedObj)
                        value = nestedObj[field];
                }
                if (value == null && innerData != null)
                    value = innerData[field];
                if (value == null)
                    value = json[field];

                fieldResult.Present = value != null;
                // Value keeps at most the first 50 characters of the token's text. A 120-character
                // array string is cut to 50, and a missing key stays null.
                fieldResult.Value = value?.ToString()?[..Math.Min(value.ToString().Length, 50)];

                result.FieldValidations.Add(fieldResult);
            }
        }
        catch (Exception ex)
        {
            // A parse failure is only logged. Validations added before it stay in the result, and
            // Success is left as the caller set it.
            Logger.Warn(ex, "Field validation failed");
        }
    }

    /// <summary>
    /// Throws if no connection was ever made. After Disconnect, the disposed writer raises its own
    /// exception instead, which the tests' catch blocks record.
    /// </summary>
    private async Task SendAsync(string json)
    {
        if (_writer == null)
            throw new InvalidOperationException("Not connected");

        // Clean the JSON
        json = json.TrimStart('\uFEFF', '\u200B', '\uFFFE');

        // Each request goes to the visible log and to the raw log before it is written.
        Log($">>> {json}");
        _rawLog.AppendLine($">>> {json}");

        // With AutoFlush on, the line is on the wire once this completes, ending with CRLF.
        await _writer.WriteLineAsync(json);
    }

    /// <summary>
    /// Reads lines until one contains "context":"&lt;expectedContext&gt;" with the closing quote,
    /// so "nowplayinglist" does not match a longer context name. Lines for other contexts, such as
    /// broadcasts, are logged and dropped. Timeout, stream end or a read error all return null.
    /// </summary>
    private async Task<string?> ReceiveAsync(string expectedContext, int timeoutMs)
    {
        if (_reader == null)
            return null;

        // One deadline covers the whole call, so a stream of unrelated lines cannot extend the
        // wait beyond timeoutMs.
        using var cts = new CancellationTokenSource(timeoutMs);

        try
        {
            // The wait for each read ends at the deadline. A read still waiting for data then is
            // kept in _pendingLine, and the next read takes its line.
            while (!cts.Token.IsCancellationRequested)
            {
                // Starts a new read only when no earlier read is still pending. StreamReader
                // allows one outstanding read at a time.
                _pendingLine ??= _reader.ReadLineAsync();
                // WaitAsync stops waiting at the deadline but leaves the read running, so
                // _pendingLine keeps it for the next call.
                var line = await _pendingLine.WaitAsync(cts.Token);
                _pendingLine = null;
                // A null line means the peer closed the stream. The method then returns null
                // without waiting for the deadline.
                if (line == null)
                    break;

                // The visible log shows at most 500 characters plus "...", while the raw log below
                // keeps the full line.
                Log($"<<< {(line.Length > 500 ? line[..500] + "..." : line)}");
                _rawLog.AppendLine($"<<< {line}");

                // Check if this is the expected context
                if (line.Contains($"\"context\":\"{expectedContext}\""))
                    return line;
            }
        }
        catch (OperationCanceledException)
        {
            // Timeout
        }
        catch (Exception ex)
        {
            // Read failures are logged and reported as null, the same as a timeout.
            Log($"Receive error: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Writes one PASS or FAIL line with the duration in whole milliseconds, then one line per
    /// field validation, then the error text if any.
    /// </summary>
    private void LogResult(TestResult result)
    {
        var status = result.Success ? "PASS" : "FAIL";
        var icon = result.Success ? "[OK]" : "[!!]";

        Log($"{icon} {result.TestName}: {status} ({result.Duration.TotalMilliseconds:F0}ms)");

        if (result.FieldValidations.Count > 0)
        {
            foreach (var field in result.FieldValidations)
            {
                var newMarker = field.IsNewField ? " [NEW]" : "";
                var presentMarker = field.Present ? "+" : "-";
                Log($"    {presentMarker} {field.FieldName}: {(field.Present ? "present" : "missing")}{newMarker}");
            }
        }

        if (!string.IsNullOrEmpty(result.ErrorMessage))
        {
            Log($"    Error: {result.ErrorMessage}");
        }
    }

    /// <summary>
    /// Every message goes both to NLog with a "[ProtocolTest]" prefix and to LogMessage subscribers
    /// without it. Handlers run on the calling thread.
    /// </summary>
    private void Log(string message)
    {
        Logger.Info($"[ProtocolTest] {message}");
        LogMessage?.Invoke(this, message);
    }

    #endregion

    #region Dispose and Report

    /// <summary>
    /// Safe to call more than once. Only the first call disconnects.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        Disconnect();
    }

    /// <summary>
    ///     Writes a text report of the test run to the given file
    /// </summary>
    public static void SaveReport(TestReport report, string filePath)
    {
        // Renders the report as plain text, writing the header, negotiation status, per-test
        // details, compatibility notes, new-field analysis, warnings and raw log, in that order.
        // File.WriteAllText replaces any existing file at filePath.
        var sb = new StringBuilder();
        // "=".PadRight(80, '=') gives a line of 80 equals signs.
        sb.AppendLine("=".PadRight(80, '='));
        sb.AppendLine("MBRC PROTOCOL COMPATIBILITY TEST REPORT");
        sb.AppendLine("=".PadRight(80, '='));
        sb.AppendLine();
        sb.AppendLine($"Test Time:        {report.TestTime:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Host:             {report.Host}:{report.Port}");
        sb.AppendLine($"Plugin Version:   {report.PluginVersion ?? "unknown"}");
        sb.AppendLine($"Protocol Version: {report.ProtocolVersion?.ToString() ?? "unknown"}");
        sb.AppendLine();
        sb.AppendLine($"Results: {report.PassedTests}/{report.TotalTests} passed, {report.FailedTests} failed");
        sb.AppendLine();

        sb.AppendLine("-".PadRight(80, '-'));
        sb.AppendLine("PROTOCOL NEGOTIATION STATUS");
        sb.AppendLine("-".PadRight(80, '-'));
        sb.AppendLine();
        sb.AppendLine($"Negotiation Working:    {(report.ProtocolNegotiationWorking ? "YES" : "NO")}");
        sb.AppendLine($"Backwards Compatible:   {(report.BackwardsCompatible ? "YES" : "NO")}");
        sb.AppendLine();

        // The ARiA line appears only if that test ran, matched by its exact name.
        var ariaResult = report.Results.FirstOrDefault(r => r.TestName == "ARiA Availability");
        if (ariaResult != null)
        {
            // YES needs an "ARiA Enabled" row marked present. The not-supported and not-enabled
            // outcomes both print NO.
            var ariaEnabled = ariaResult.FieldValidations.Any(f => f.FieldName == "ARiA Enabled" && f.Present);
            sb.AppendLine($"ARiA Enabled:           {(ariaEnabled ? "YES" : "NO")}");
            sb.AppendLine();
        }

        sb.AppendLine("-".PadRight(80, '-'));
        sb.AppendLine("TEST DETAILS");
        sb.AppendLine("-".PadRight(80, '-'));

        foreach (var result in report.Results)
        {
            var status = result.Success ? "PASS" : "FAIL";
            sb.AppendLine();
            sb.AppendLine($"[{status}] {result.TestName} ({result.Context})");
            sb.AppendLine($"       Duration: {result.Duration.TotalMilliseconds:F0}ms");

            if (result.FieldValidations.Count > 0)
            {
                sb.AppendLine("       Fields:");
                foreach (var field in result.FieldValidations)
                {
                    var newMarker = field.IsNewField ? " [NEW v1.5.x]" : "";
                    var presentMarker = field.Present ? "[+]" : "[-]";
                    sb.AppendLine($"         {presentMarker} {field.FieldName}{newMarker}");
                }
            }

            if (!string.IsNullOrEmpty(result.ErrorMessage))
                sb.AppendLine($"       Error: {result.ErrorMessage}");
        }

        sb.AppendLine();
        sb.AppendLine("=".PadRight(80, '='));
        sb.AppendLine("BACKWARDS COMPATIBILITY ANALYSIS");
        sb.AppendLine("=".PadRight(80, '='));

        if (!string.IsNullOrEmpty(report.BackwardsCompatibilityNotes))
        {
            sb.AppendLine();
            sb.Append(report.BackwardsCompatibilityNotes);
        }

        sb.AppendLine();
        sb.AppendLine("-".PadRight(80, '-'));
        sb.AppendLine("BREAKING CHANGE ANALYSIS");
        sb.AppendLine("-".PadRight(80, '-'));

        // Unlike the notes, this collects rows first and removes duplicate names when printing.
        var newFields = report.Results
            .SelectMany(r => r.FieldValidations)
            .Where(f => f.IsNewField && f.Present)
            .ToList();

        if (newFields.Any())
        {
            sb.AppendLine();
            sb.AppendLine("NEW FIELDS DETECTED (may break strict JSON parsers):");
            foreach (var field in newFields.DistinctBy(f => f.FieldName))
                sb.AppendLine($"  - {field.FieldName}");

            sb.AppendLine();
            sb.AppendLine("RISK: LOW for lenient parsers (Gson, Jackson, Newtonsoft)");
            sb.AppendLine("RISK: MEDIUM for code-generated models (Swift Codable, Kotlin data class)");
        }
        else
        {
            sb.AppendLine();
            sb.AppendLine("No new fields detected in responses.");
        }

        // The warning block appears if either the v4 negotiation or the extended-metadata test did
        // not pass. A missing test prints "not run".
        var v4Result = report.Results.FirstOrDefault(r => r.TestName == "Protocol Negotiation v4");
        var metadataResult = report.Results.FirstOrDefault(r => r.TestName == "Extended Metadata Negotiation");

        if (v4Result?.Success != true || metadataResult?.Success != true)
        {
            sb.AppendLine();
            sb.AppendLine("WARNING: Protocol negotiation issues detected!");
            if (v4Result?.Success != true)
                sb.AppendLine($"  - v4 test: {v4Result?.ErrorMessage ?? "not run"}");
            if (metadataResult?.Success != true)
                sb.AppendLine($"  - Metadata test: {metadataResult?.ErrorMessage ?? "not run"}");
        }

        sb.AppendLine();
        sb.AppendLine("=".PadRight(80, '='));
        sb.AppendLine("RAW LOG");
        sb.AppendLine("=".PadRight(80, '='));
        sb.AppendLine();
        sb.Append(report.RawLog);

        // The whole report is built in memory and written in one call.
        File.WriteAllText(filePath, sb.ToString());
    }

    #endregion

    #region Result Classes

    /// <summary>
    /// One probe's outcome. Skipped tests use Success true with an ErrorMessage that starts with
    /// "Skipped". Duration covers the whole probe, including any preliminary browse request.
    /// </summary>
    public class TestResult
    {
        public string TestName { get; set; } = "";
        public string Context { get; set; } = "";
        public bool Success { get; set; }
        public string? RawRequest { get; set; }
        public string? RawResponse { get; set; }
        public string? ErrorMessage { get; set; }
        public TimeSpan Duration { get; set; }
        public List<FieldValidation> FieldValidations { get; set; } = [];
    }

    /// <summary>
    /// One checked key or measured value. Present is whether the check held, which for several
    /// tests means the value was correct rather than merely present.
    /// </summary>
    public class FieldValidation
    {
        public string FieldName { get; set; } = "";
        /// <summary>
        /// Expected false marks optional or informational rows. Neither LogResult nor SaveReport
        /// shows it.
        /// </summary>
        public bool Expected { get; set; }
        public bool Present { get; set; }
        public string? Value { get; set; }
        /// <summary>
        /// Rows with IsNewField and Present set are what the additive-field notes and the
        /// breaking-change section list.
        /// </summary>
        public bool IsNewField { get; set; }
    }

    /// <summary>
    /// Summary of one run, filled by RunAllTestsAsync and read by SaveReport.
    /// </summary>
    public class TestReport
    {
        public DateTime TestTime { get; set; }
        public string Host { get; set; } = "";
        public int Port { get; set; }
        public string? PluginVersion { get; set; }
        public double? ProtocolVersion { get; set; }
        public double? RequestedProtocolVersion { get; set; }
        public bool ProtocolNegotiationWorking { get; set; }
        public int TotalTests { get; set; }
        public int PassedTests { get; set; }
        public int FailedTests { get; set; }
        /// <summary>
        /// Starts true and becomes false only when the extended-metadata test shows a v4 client
        /// receiving extended fields.
        /// </summary>
        public bool BackwardsCompatible { get; set; } = true;
        public List<TestResult> Results { get; set; } = [];
        public string RawLog { get; set; } = "";
        public string BackwardsCompatibilityNotes { get; set; } = "";
    }

    #endregion

    #region Library Test Methods

    private async Task<TestResult> TestLibrarySetRatingAsync()
    {
        // Takes the first library track and sends librarysetrating with its own current rating, so
        // a working server leaves the rating unchanged.
        var result = new TestResult { TestName = "Library Set Rating (v1.5+)", Context = "librarysetrating" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // First, get a real track path from the library
            await SendAsync("{\"context\":\"browsetracks\",\"data\":{\"offset\":0,\"limit\":1}}");
            // The browse reply used to pick the track is not stored in the result.
            var browseResponse = await ReceiveAsync("browsetracks", 3000);
            string? trackPath = null;
            string? originalRating = null;

            if (!string.IsNullOrEmpty(browseResponse))
            {
                var json = JObject.Parse(browseResponse);
                // Accepts the track list at data.data or directly at data, as the other library
                // tests do.
                var data = (json["data"]?["data"] as JArray) ?? (json["data"] as JArray);
                if (data != null && data.Count > 0)
                {
                    trackPath = data[0]["src"]?.ToString();
                    originalRating = data[0]["rating"]?.ToString();
                }
            }

            if (!string.IsNullOrEmpty(trackPath))
            {
                // Sanitize rating - ensure it's numeric, default to 0
                var ratingToSend = string.IsNullOrWhiteSpace(originalRating) ? "0" : originalRating.Trim();
                // Example: "" becomes "0", "3" is sent as 3, and "abc" fails the parse and becomes
                // "0". The value goes into the JSON unquoted, as a number.
                if (!double.TryParse(ratingToSend, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out _))
                {
                    ratingToSend = "0";
                }

                // Set the same rating (no-op but tests the endpoint)
                var request = $"{{\"context\":\"librarysetrating\",\"data\":{{\"path\":\"{EscapeJson(trackPath)}\",\"rating\":{ratingToSend}}}}}";
                // The track path goes through EscapeJson, which handles backslashes and quotes in
                // file paths.
                result.RawRequest = request;
                await SendAsync(request);
                result.RawResponse = await ReceiveAsync("librarysetrating", 3000);

                if (!string.IsNullOrEmpty(result.RawResponse))
                {
                    var json = JObject.Parse(result.RawResponse);
                    var data = json["data"];

                    // Response is a bool at top level (true/false) or wrapped in object
                    if (data is JObject dataObj)
                    {
                        // Success follows the reply's success flag when data is an object. A
                        // missing flag counts as false and fails the test.
                        var success = dataObj["success"]?.Value<bool>() ?? false;
                        result.Success = success;
                        result.FieldValidations.Add(new FieldValidation
                        {
                            FieldName = "success",
                            Expected = true,
                            Present = success,
                            Value = success.ToString(),
                            IsNewField = true
                        });
                    }
                    else
                    {
                        // Might be a direct bool
                        result.Success = true;
                        // Any non-object data, including a bare true or false, passes. Its text is
                        // recorded as the value.
                        result.FieldValidations.Add(new FieldValidation
                        {
                            FieldName = "Response Received",
                            Expected = true,
                            Present = true,
                            Value = data?.ToString() ?? "OK"
                        });
                    }
                }
                else
                {
                    result.Success = false;
                    result.ErrorMessage = "No response - command may not be supported";
                }
            }
            else
            {
                // An empty library passes as skipped, so the endpoint itself is not exercised.
                result.Success = true;
                result.ErrorMessage = "Skipped - no tracks available";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    private async Task<TestResult> TestLibrarySetLoveAsync()
    {
        // Sends librarysetlove with status "normal" for the first library track. Any reply passes,
        // whatever its success flag says.
        var result = new TestResult { TestName = "Library Set Love (v1.5+)", Context = "librarysetlove" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Get a real track path
            await SendAsync("{\"context\":\"browsetracks\",\"data\":{\"offset\":0,\"limit\":1}}");
            var browseResponse = await ReceiveAsync("browsetracks", 3000);
            string? trackPath = null;

            if (!string.IsNullOrEmpty(browseResponse))
            {
                var json = JObject.Parse(browseResponse);
                var data = (json["data"]?["data"] as JArray) ?? (json["data"] as JArray);
                if (data != null && data.Count > 0)
                {
                    trackPath = data[0]["src"]?.ToString();
                }
            }

            if (!string.IsNullOrEmpty(trackPath))
            {
                // Set love status to "normal" (no-op, tests endpoint)
                var request = $"{{\"context\":\"librarysetlove\",\"data\":{{\"path\":\"{EscapeJson(trackPath)}\",\"status\":\"normal\"}}}}";
                result.RawRequest = request;
                await SendAsync(request);
                result.RawResponse = await ReceiveAsync("librarysetlove", 3000);

                if (!string.IsNullOrEmpty(result.RawResponse))
                {
                    var json = JObject.Parse(result.RawResponse);
                    var data = json["data"];

                    if (data is JObject dataObj)
                    {
                        // The success flag is read and discarded.
                        _ = dataObj["success"]?.Value<bool>();
                        result.Success = true; // Endpoint works, even if status unchanged
                        result.FieldValidations.Add(new FieldValidation
                        {
                            FieldName = "Command Supported",
                            Expected = true,
                            Present = true,
                            Value = "OK",
                            IsNewField = true
                        });
                    }
                    else
                    {
                        // Non-object data also passes, with its text recorded.
                        result.Success = true;
                        result.FieldValidations.Add(new FieldValidation
                        {
                            FieldName = "Response Received",
                            Expected = true,
                            Present = true,
                            Value = data?.ToString() ?? "OK"
                        });
                    }
                }
                else
                {
                    result.Success = false;
                    result.ErrorMessage = "No response - command may not be supported";
                }
            }
            else
            {
                result.Success = true;
                result.ErrorMessage = "Skipped - no tracks available";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    private async Task<TestResult> TestLibrarySubscribeAsync()
    {
        // Sends librarysubscribe with empty data. Any reply passes. The success and message values
        // are recorded as new fields but do not affect Success.
        var result = new TestResult { TestName = "Library Subscribe (v1.5+)", Context = "librarysubscribe" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Send subscribe command (empty data as per MBRC protocol)
            var request = "{\"context\":\"librarysubscribe\",\"data\":\"\"}";
            result.RawRequest = request;
            await SendAsync(request);
            result.RawResponse = await ReceiveAsync("librarysubscribe", 3000);

            if (!string.IsNullOrEmpty(result.RawResponse))
            {
                var json = JObject.Parse(result.RawResponse);
                var data = json["data"];

                if (data is JObject dataObj)
                {
                    var success = dataObj["success"]?.Value<bool>() ?? false;
                    var message = dataObj["message"]?.ToString() ?? "";

                    // Passes even when success is false, which only shows as a missing "success"
                    // row.
                    result.Success = true;
                    result.FieldValidations.Add(new FieldValidation
                    {
                        FieldName = "success",
                        Expected = true,
                        Present = success,
                        Value = success.ToString(),
                        IsNewField = true
                    });
                    // message is optional (Expected false). An empty message shows as missing
                    // without failing.
                    result.FieldValidations.Add(new FieldValidation
                    {
                        FieldName = "message",
                        Expected = false,
                        Present = !string.IsNullOrEmpty(message),
                        Value = message,
                        IsNewField = true
                    });
                }
                else
                {
                    result.Success = true;
                    result.FieldValidations.Add(new FieldValidation
                    {
                        FieldName = "Response",
                        Expected = true,
                        Present = true,
                        Value = data?.ToString() ?? "OK"
                    });
                }
            }
            else
            {
                result.Success = false;
                result.ErrorMessage = "No response - subscriptions may not be supported";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    private async Task<TestResult> TestLibraryUnsubscribeAsync()
    {
        // Any reply with the librarysubscribe context's counterpart, "libraryunsubscribe", passes.
        // The reply content is not parsed.
        var result = new TestResult { TestName = "Library Unsubscribe (v1.5+)", Context = "libraryunsubscribe" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            var request = "{\"context\":\"libraryunsubscribe\",\"data\":\"\"}";
            result.RawRequest = request;
            await SendAsync(request);
            result.RawResponse = await ReceiveAsync("libraryunsubscribe", 3000);

            if (!string.IsNullOrEmpty(result.RawResponse))
            {
                result.Success = true;
                result.FieldValidations.Add(new FieldValidation
                {
                    FieldName = "Command Accepted",
                    Expected = true,
                    Present = true,
                    Value = "OK",
                    IsNewField = true
                });
            }
            else
            {
                result.Success = false;
                result.ErrorMessage = "No response - subscriptions may not be supported";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    private async Task<TestResult> TestPlaylistTracksAsync()
    {
        // Reads the playlist list, takes the first playlist's url and requests its first 10
        // tracks. Success only means a playlisttracks reply arrived.
        var result = new TestResult { TestName = "Playlist Tracks", Context = "playlisttracks" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // First get playlists
            await SendAsync("{\"context\":\"playlistlist\",\"data\":\"\"}");
            var playlistResponse = await ReceiveAsync("playlistlist", 3000);

            string? playlistUrl = null;
            if (!string.IsNullOrEmpty(playlistResponse))
            {
                var json = JObject.Parse(playlistResponse);
                // Expects the list directly as a data array. A paged object reply would leave
                // playlistUrl null and the test would be skipped.
                if (json["data"] is JArray playlists && playlists.Count > 0)
                {
                    playlistUrl = playlists[0]["url"]?.ToString();
                }
            }

            if (!string.IsNullOrEmpty(playlistUrl))
            {
                var request = $"{{\"context\":\"playlisttracks\",\"data\":{{\"url\":\"{EscapeJson(playlistUrl)}\",\"offset\":0,\"limit\":10}}}}";
                result.RawRequest = request;
                await SendAsync(request);
                result.RawResponse = await ReceiveAsync("playlisttracks", 3000);
                result.Success = !string.IsNullOrEmpty(result.RawResponse);
            }
            else
            {
                // No playlists, or a first playlist without a url, passes as skipped.
                result.Success = true;
                result.ErrorMessage = "Skipped - no playlists available";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    /// <summary>
    /// Tests the ping/pong keepalive mechanism.
    /// Client sends ping, server should respond with pong.
    /// </summary>
    private async Task<TestResult> TestPingPongAsync()
    {
        // Sends a ping and waits 3 s for any line whose context is "pong". Lines for other
        // contexts in that time are consumed and dropped by ReceiveAsync.
        var result = new TestResult
        {
            TestName = "Ping/Pong Keepalive",
            Context = "ping"
        };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Send a ping and wait for the pong reply
            var pingRequest = "{\"context\":\"ping\",\"data\":\"\"}";
            result.RawRequest = pingRequest;

            // Some servers may echo back pong
            await SendAsync(pingRequest);
            // The wait is for the context "pong", not "ping", so a server that echoes "ping" fails
            // this test.
            result.RawResponse = await ReceiveAsync("pong", 3000);

            if (!string.IsNullOrEmpty(result.RawResponse))
            {
                result.Success = true;
                result.FieldValidations.Add(new FieldValidation
                {
                    FieldName = "Pong Response",
                    Expected = true,
                    Present = true,
                    Value = "OK"
                });
            }
            else
            {
                // Server might not echo back
                result.Success = false;
                result.ErrorMessage = "No pong response";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    private async Task<TestResult> TestLibraryAlbumCoverAsync()
    {
        // Takes the first album from a browse request and asks for its cover. Any reply passes.
        // The row records whether the data looks like an image.
        var result = new TestResult { TestName = "Library Album Cover", Context = "libraryalbumcover" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // First get a real album
            await SendAsync("{\"context\":\"browsealbums\",\"data\":{\"offset\":0,\"limit\":1}}");
            var browseResponse = await ReceiveAsync("browsealbums", 3000);
            string? album = null;

            if (!string.IsNullOrEmpty(browseResponse))
            {
                var json = JObject.Parse(browseResponse);
                var data = (json["data"]?["data"] as JArray) ?? (json["data"] as JArray);
                if (data != null && data.Count > 0)
                {
                    // Accepts either the lowercase or the capitalized album key.
                    album = data[0]["album"]?.ToString() ?? data[0]["Album"]?.ToString();
                }
            }

            if (!string.IsNullOrEmpty(album))
            {
                // The album name is sent as a plain JSON string in data, not inside an object.
                var request = $"{{\"context\":\"libraryalbumcover\",\"data\":\"{EscapeJson(album)}\"}}";
                result.RawRequest = request;
                await SendAsync(request);
                result.RawResponse = await ReceiveAsync("libraryalbumcover", 5000);

                if (!string.IsNullOrEmpty(result.RawResponse))
                {
                    var json = JObject.Parse(result.RawResponse);
                    var dataValue = json["data"]?.ToString() ?? "";
                    // Data of 100 characters or fewer counts as no cover. For example, an
                    // 80-character string reports "No cover" while the test still passes.
                    var hasCover = !string.IsNullOrEmpty(dataValue) && dataValue.Length > 100;

                    result.Success = true;
                    result.FieldValidations.Add(new FieldValidation
                    {
                        FieldName = "Cover Data",
                        Expected = true,
                        Present = hasCover,
                        Value = hasCover ? $"Base64 image ({dataValue.Length} chars)" : "No cover"
                    });
                }
                else
                {
                    result.Success = false;
                    result.ErrorMessage = "No response";
                }
            }
            else
            {
                result.Success = true;
                result.ErrorMessage = "Skipped - no albums available";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    private async Task<TestResult> TestLibrarySearchArtistAsync()
    {
        // The query "a" matches any name containing that letter, so with a typical library these
        // replies are non-empty. Success does not depend on results.
        return await TestSimpleRequestAsync(
            "Search Artist",
            "librarysearchartist",
            "{\"context\":\"librarysearchartist\",\"data\":{\"query\":\"a\",\"offset\":0,\"limit\":5}}"
        );
    }

    private async Task<TestResult> TestLibrarySearchAlbumAsync()
    {
        return await TestSimpleRequestAsync(
            "Search Album",
            "librarysearchalbum",
            "{\"context\":\"librarysearchalbum\",\"data\":{\"query\":\"a\",\"offset\":0,\"limit\":5}}"
        );
    }

    private async Task<TestResult> TestLibrarySearchGenreAsync()
    {
        return await TestSimpleRequestAsync(
            "Search Genre",
            "librarysearchgenre",
            "{\"context\":\"librarysearchgenre\",\"data\":{\"query\":\"a\",\"offset\":0,\"limit\":5}}"
        );
    }

    private async Task<TestResult> TestLibrarySearchTitleAsync()
    {
        return await TestSimpleRequestAsync(
            "Search Title",
            "librarysearchtitle",
            "{\"context\":\"librarysearchtitle\",\"data\":{\"query\":\"a\",\"offset\":0,\"limit\":5}}"
        );
    }

    private async Task<TestResult> TestLibraryArtistAlbumsAsync()
    {
        // Browses one artist, requests its albums, and checks total and data on the reply.
        var result = new TestResult { TestName = "Artist Albums", Context = "libraryartistalbums" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // First get an artist
            await SendAsync("{\"context\":\"browseartists\",\"data\":{\"offset\":0,\"limit\":1}}");
            var browseResponse = await ReceiveAsync("browseartists", 3000);
            string? artist = null;

            if (!string.IsNullOrEmpty(browseResponse))
            {
                var json = JObject.Parse(browseResponse);
                var data = (json["data"]?["data"] as JArray) ?? (json["data"] as JArray);
                if (data != null && data.Count > 0)
                {
                    // Reads only the capitalized "Artist" key, matching the item shape checked by
                    // TestBrowseArtistsAsync. A lowercase-only item would skip the test.
                    artist = data[0]["Artist"]?.ToString();
                }
            }

            if (!string.IsNullOrEmpty(artist))
            {
                var request = $"{{\"context\":\"libraryartistalbums\",\"data\":{{\"artist\":\"{EscapeJson(artist)}\",\"offset\":0,\"limit\":10}}}}";
                result.RawRequest = request;
                await SendAsync(request);
                result.RawResponse = await ReceiveAsync("libraryartistalbums", 3000);
                result.Success = !string.IsNullOrEmpty(result.RawResponse);

                if (result.Success)
                {
                    // Runs only when a reply arrived, and records presence without changing
                    // Success.
                    ValidateFields(result,
                        ("total", true, false),
                        ("data", true, false)
                    );
                }
            }
            else
            {
                result.Success = true;
                result.ErrorMessage = "Skipped - no artists available";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    private async Task<TestResult> TestLibraryAlbumTracksAsync()
    {
        // Browses one album and requests up to 20 of its tracks. Lowercase "album" is tried before
        // "Album".
        var result = new TestResult { TestName = "Album Tracks", Context = "libraryalbumtracks" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // First get an album
            await SendAsync("{\"context\":\"browsealbums\",\"data\":{\"offset\":0,\"limit\":1}}");
            var browseResponse = await ReceiveAsync("browsealbums", 3000);
            string? album = null;

            if (!string.IsNullOrEmpty(browseResponse))
            {
                var json = JObject.Parse(browseResponse);
                var data = (json["data"]?["data"] as JArray) ?? (json["data"] as JArray);
                if (data != null && data.Count > 0)
                {
                    album = data[0]["album"]?.ToString() ?? data[0]["Album"]?.ToString();
                }
            }

            if (!string.IsNullOrEmpty(album))
            {
                var request = $"{{\"context\":\"libraryalbumtracks\",\"data\":{{\"album\":\"{EscapeJson(album)}\",\"offset\":0,\"limit\":20}}}}";
                result.RawRequest = request;
                await SendAsync(request);
                result.RawResponse = await ReceiveAsync("libraryalbumtracks", 3000);
                result.Success = !string.IsNullOrEmpty(result.RawResponse);

                if (result.Success)
                {
                    ValidateFields(result,
                        ("total", true, false),
                        ("data", true, false)
                    );
                }
            }
            else
            {
                result.Success = true;
                result.ErrorMessage = "Skipped - no albums available";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    private async Task<TestResult> TestLibraryGenreArtistsAsync()
    {
        // Browses one genre and requests up to 10 of its artists. Lowercase "genre" is tried
        // before "Genre".
        var result = new TestResult { TestName = "Genre Artists", Context = "librarygenreartists" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // First get a genre
            await SendAsync("{\"context\":\"browsegenres\",\"data\":{\"offset\":0,\"limit\":1}}");
            var browseResponse = await ReceiveAsync("browsegenres", 3000);
            string? genre = null;

            if (!string.IsNullOrEmpty(browseResponse))
            {
                var json = JObject.Parse(browseResponse);
                var data = (json["data"]?["data"] as JArray) ?? (json["data"] as JArray);
                if (data != null && data.Count > 0)
                {
                    genre = data[0]["genre"]?.ToString() ?? data[0]["Genre"]?.ToString();
                }
            }

            if (!string.IsNullOrEmpty(genre))
            {
                var request = $"{{\"context\":\"librarygenreartists\",\"data\":{{\"genre\":\"{EscapeJson(genre)}\",\"offset\":0,\"limit\":10}}}}";
                result.RawRequest = request;
                await SendAsync(request);
                result.RawResponse = await ReceiveAsync("librarygenreartists", 3000);
                result.Success = !string.IsNullOrEmpty(result.RawResponse);

                if (result.Success)
                {
                    ValidateFields(result,
                        ("total", true, false),
                        ("data", true, false)
                    );
                }
            }
            else
            {
                result.Success = true;
                result.ErrorMessage = "Skipped - no genres available";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    private async Task<TestResult> TestNowPlayingCoverAsync()
    {
        // Asks for the current cover. The reply passes as long as it arrives, and the rows report
        // whether it is long enough to be an image and whether its prefix matches JPEG or PNG
        // base64.
        var result = new TestResult { TestName = "Now Playing Cover", Context = "nowplayingcover" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            var request = "{\"context\":\"nowplayingcover\",\"data\":\"\"}";
            result.RawRequest = request;
            await SendAsync(request);
            result.RawResponse = await ReceiveAsync("nowplayingcover", 5000);

            if (!string.IsNullOrEmpty(result.RawResponse))
            {
                var json = JObject.Parse(result.RawResponse);
                var dataValue = json["data"]?.ToString() ?? "";
                // Same 100-character threshold as the album cover test.
                var hasCover = !string.IsNullOrEmpty(dataValue) && dataValue.Length > 100;
                var isBase64 = hasCover && (
                    dataValue.StartsWith("/9j/") || // JPEG
                    dataValue.StartsWith("iVBOR")   // PNG
                );

                result.FieldValidations.Add(new FieldValidation
                {
                    FieldName = "Cover Data",
                    Expected = true,
                    Present = hasCover,
                    Value = hasCover ? $"Base64 image ({dataValue.Length} chars)" : "No cover"
                });

                if (hasCover)
                {
                    result.FieldValidations.Add(new FieldValidation
                    {
                        FieldName = "Valid Base64 Image",
                        Expected = true,
                        Present = isBase64,
                        Value = isBase64 ? "JPEG or PNG detected" : "Unknown format"
                    });
                }

                // A player with nothing loaded still passes, with "No cover" recorded.
                result.Success = true; // Response received, cover may or may not exist
            }
            else
            {
                result.Success = false;
                result.ErrorMessage = "No response";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    private async Task<TestResult> TestNowPlayingPositionAsync()
    {
        // Reads the playback position. An object reply gives "current" and "total" rows, while any
        // other reply is read as one number. -1 marks a missing value.
        var result = new TestResult { TestName = "Now Playing Position", Context = "nowplayingposition" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            var request = "{\"context\":\"nowplayingposition\",\"data\":\"\"}";
            result.RawRequest = request;
            await SendAsync(request);
            result.RawResponse = await ReceiveAsync("nowplayingposition", 3000);

            if (!string.IsNullOrEmpty(result.RawResponse))
            {
                var json = JObject.Parse(result.RawResponse);
                var data = json["data"];

                if (data is JObject posObj)
                {
                    // A missing key yields -1, so Present is false and the value reads "missing",
                    // without failing the test.
                    var current = posObj["current"]?.Value<int>() ?? -1;
                    var total = posObj["total"]?.Value<int>() ?? -1;

                    result.FieldValidations.Add(new FieldValidation
                    {
                        FieldName = "current",
                        Expected = true,
                        Present = current >= 0,
                        Value = current >= 0 ? $"{current}ms" : "missing"
                    });
                    result.FieldValidations.Add(new FieldValidation
                    {
                        FieldName = "total",
                        Expected = true,
                        Present = total >= 0,
                        Value = total >= 0 ? $"{total}ms" : "missing"
                    });
                }
                else
                {
                    // Might be a direct value
                    var posValue = data?.Value<int>() ?? -1;
                    // Used when data is a bare value, for example 65000, which is recorded as
                    // "65000ms".
                    result.FieldValidations.Add(new FieldValidation
                    {
                        FieldName = "Position",
                        Expected = true,
                        Present = posValue >= 0,
                        Value = posValue >= 0 ? $"{posValue}ms" : "missing"
                    });
                }

                // Any reply passes. The rows above only describe what it contained.
                result.Success = true;
            }
            else
            {
                result.Success = false;
                result.ErrorMessage = "No response";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    private async Task<TestResult> TestNowPlayingLyricsAsync()
    {
        return await TestSimpleRequestAsync("Now Playing Lyrics", "nowplayinglyrics");
    }

    private async Task<TestResult> TestNowPlayingRatingAsync()
    {
        // Records the rating text as given, or "unknown" when data is null. Any reply passes.
        var result = new TestResult { TestName = "Now Playing Rating", Context = "nowplayingrating" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            var request = "{\"context\":\"nowplayingrating\",\"data\":\"\"}";
            result.RawRequest = request;
            await SendAsync(request);
            result.RawResponse = await ReceiveAsync("nowplayingrating", 3000);

            if (!string.IsNullOrEmpty(result.RawResponse))
            {
                var json = JObject.Parse(result.RawResponse);
                // ToString keeps the token's own text, so a number, a string and an object are all
                // recorded without interpretation.
                var dataValue = json["data"]?.ToString() ?? "unknown";

                result.FieldValidations.Add(new FieldValidation
                {
                    FieldName = "Rating Value",
                    Expected = true,
                    Present = true,
                    Value = dataValue
                });

                result.Success = true;
            }
            else
            {
                result.Success = false;
                result.ErrorMessage = "No response";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    private async Task<TestResult> TestNowPlayingLfmRatingAsync()
    {
        // Same pattern as the rating test, for the love/ban state.
        var result = new TestResult { TestName = "Now Playing Love/Ban (LFM)", Context = "nowplayinglfmrating" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            var request = "{\"context\":\"nowplayinglfmrating\",\"data\":\"\"}";
            result.RawRequest = request;
            await SendAsync(request);
            result.RawResponse = await ReceiveAsync("nowplayinglfmrating", 3000);

            if (!string.IsNullOrEmpty(result.RawResponse))
            {
                var json = JObject.Parse(result.RawResponse);
                var dataValue = json["data"]?.ToString() ?? "unknown";

                result.FieldValidations.Add(new FieldValidation
                {
                    FieldName = "Love/Ban State",
                    Expected = true,
                    Present = true,
                    Value = dataValue
                });

                result.Success = true;
            }
            else
            {
                result.Success = false;
                result.ErrorMessage = "No response";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    private async Task<TestResult> TestNowPlayingDetailsAsync()
    {
        // Checks artist, title and album as required, and year and path as optional new fields,
        // using the ValidateFields lookup order.
        var result = await TestSimpleRequestAsync("Now Playing Details", "nowplayingdetails");
        if (result.Success && result.RawResponse != null)
        {
            ValidateFields(result,
                ("artist", true, false),
                ("title", true, false),
                ("album", true, false),
                ("year", false, true), // v1.5+
                ("path", false, true)  // v1.5+
            );
        }
        return result;
    }

    /// <summary>
    /// Like the other simple player commands below, this passes on any reply with its own context
    /// within 5 s.
    /// </summary>
    private async Task<TestResult> TestPlayerPlayAsync()
    {
        return await TestSimpleRequestAsync("Player Play", "playerplay");
    }

    private async Task<TestResult> TestPlayerPauseAsync()
    {
        return await TestSimpleRequestAsync("Player Pause", "playerpause");
    }

    private async Task<TestResult> TestPlayerStopAsync()
    {
        return await TestSimpleRequestAsync("Player Stop", "playerstop");
    }

    private async Task<TestResult> TestPlayerPlayPauseAsync()
    {
        return await TestSimpleRequestAsync("Player PlayPause", "playerplaypause");
    }

    private async Task<TestResult> TestPlayerNextAsync()
    {
        return await TestSimpleRequestAsync("Player Next", "playernext");
    }

    private async Task<TestResult> TestPlayerPreviousAsync()
    {
        return await TestSimpleRequestAsync("Player Previous", "playerprevious");
    }

    private async Task<TestResult> TestPlayerVolumeAsync()
    {
        // Reads the volume, then writes the same value back. It passes once the read succeeds,
        // whether or not the write is answered.
        var result = new TestResult { TestName = "Player Volume", Context = "playervolume" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // First, get current volume
            var request = "{\"context\":\"playervolume\",\"data\":\"\"}";
            result.RawRequest = request;
            await SendAsync(request);
            result.RawResponse = await ReceiveAsync("playervolume", 3000);

            if (!string.IsNullOrEmpty(result.RawResponse))
            {
                var json = JObject.Parse(result.RawResponse);
                // A null data defaults to 50, which is then written back as the "current" volume.
                var volumeValue = json["data"]?.Value<int>() ?? 50;

                result.FieldValidations.Add(new FieldValidation
                {
                    FieldName = "Current Volume",
                    Expected = true,
                    Present = true,
                    Value = volumeValue.ToString()
                });

                // Write the same volume back to exercise the set command
                var setRequest = $"{{\"context\":\"playervolume\",\"data\":{volumeValue}}}";
                // Sends the value as a bare number, for example 35 gives
                // {"context":"playervolume","data":35}.
                await SendAsync(setRequest);
                // Waits for a second playervolume line. A broadcast from the first request with
                // the same context would also match.
                var setResponse = await ReceiveAsync("playervolume", 3000);

                // The recorded reply is cut to its first 100 characters.
                result.FieldValidations.Add(new FieldValidation
                {
                    FieldName = "Set Volume Response",
                    Expected = true,
                    Present = !string.IsNullOrEmpty(setResponse),
                    Value = setResponse?.Length > 100 ? setResponse[..100] : setResponse
                });

                result.Success = true;
            }
            else
            {
                result.Success = false;
                result.ErrorMessage = "No response to volume query";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    private async Task<TestResult> TestPlayerMuteAsync()
    {
        // Reads the mute state as a boolean. A null data reads as "Not Muted". Any reply passes.
        var result = new TestResult { TestName = "Player Mute", Context = "playermute" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // First, get current mute state
            var request = "{\"context\":\"playermute\",\"data\":\"\"}";
            result.RawRequest = request;
            await SendAsync(request);
            result.RawResponse = await ReceiveAsync("playermute", 3000);

            if (!string.IsNullOrEmpty(result.RawResponse))
            {
                var json = JObject.Parse(result.RawResponse);
                var muteValue = json["data"]?.Value<bool>() ?? false;

                result.FieldValidations.Add(new FieldValidation
                {
                    FieldName = "Mute State",
                    Expected = true,
                    Present = true,
                    Value = muteValue ? "Muted" : "Not Muted"
                });

                result.Success = true;
            }
            else
            {
                result.Success = false;
                result.ErrorMessage = "No response to mute query";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    private async Task<TestResult> TestPlayerShuffleAsync()
    {
        // Records the shuffle value as text, since its form is not checked. Any reply passes.
        var result = new TestResult { TestName = "Player Shuffle", Context = "playershuffle" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            var request = "{\"context\":\"playershuffle\",\"data\":\"\"}";
            result.RawRequest = request;
            await SendAsync(request);
            result.RawResponse = await ReceiveAsync("playershuffle", 3000);

            if (!string.IsNullOrEmpty(result.RawResponse))
            {
                var json = JObject.Parse(result.RawResponse);
                var shuffleValue = json["data"]?.ToString() ?? "unknown";

                result.FieldValidations.Add(new FieldValidation
                {
                    FieldName = "Shuffle State",
                    Expected = true,
                    Present = true,
                    Value = shuffleValue
                });

                result.Success = true;
            }
            else
            {
                result.Success = false;
                result.ErrorMessage = "No response to shuffle query";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    private async Task<TestResult> TestPlayerRepeatAsync()
    {
        // Records the repeat value as text. Any reply passes.
        var result = new TestResult { TestName = "Player Repeat", Context = "playerrepeat" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            var request = "{\"context\":\"playerrepeat\",\"data\":\"\"}";
            result.RawRequest = request;
            await SendAsync(request);
            result.RawResponse = await ReceiveAsync("playerrepeat", 3000);

            if (!string.IsNullOrEmpty(result.RawResponse))
            {
                var json = JObject.Parse(result.RawResponse);
                var repeatValue = json["data"]?.ToString() ?? "unknown";

                result.FieldValidations.Add(new FieldValidation
                {
                    FieldName = "Repeat State",
                    Expected = true,
                    Present = true,
                    Value = repeatValue
                });

                result.Success = true;
            }
            else
            {
                result.Success = false;
                result.ErrorMessage = "No response to repeat query";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    private async Task<TestResult> TestNowPlayingQueueNextAsync()
    {
        // Queues the first library track to play next, without starting playback. Success only
        // needs a nowplayingqueue reply within 3 s.
        var result = new TestResult { TestName = "Queue Next (Command Check)", Context = "nowplayingqueue" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Get a real track path
            await SendAsync("{\"context\":\"browsetracks\",\"data\":{\"offset\":0,\"limit\":1}}");
            var browseResponse = await ReceiveAsync("browsetracks", 3000);
            string? trackPath = null;

            if (!string.IsNullOrEmpty(browseResponse))
            {
                var json = JObject.Parse(browseResponse);
                var data = (json["data"]?["data"] as JArray) ?? (json["data"] as JArray);
                if (data != null && data.Count > 0)
                    trackPath = data[0]["src"]?.ToString();
            }

            if (!string.IsNullOrEmpty(trackPath))
            {
                // Queue next (queue type = "next")
                var escapedPath = EscapeJson(trackPath);
                // The queue request nests the track list under data inside data, with play sent as
                // the string "false".
                var request = "{\"context\":\"nowplayingqueue\",\"data\":{\"queue\":\"next\",\"data\":[\""
                    + escapedPath + "\"],\"play\":\"false\"}}";
                result.RawRequest = request;
                await SendAsync(request);
                result.RawResponse = await ReceiveAsync("nowplayingqueue", 3000);

                // Queue command doesn't return data, so just check we got a response
                result.Success = !string.IsNullOrEmpty(result.RawResponse);
                result.FieldValidations.Add(new FieldValidation
                {
                    FieldName = "Queue Command Accepted",
                    Expected = true,
                    Present = result.Success,
                    Value = result.Success ? "OK" : "No response"
                });
            }
            else
            {
                // An empty library passes as skipped, so nothing is queued.
                result.Success = true;
                result.ErrorMessage = "Skipped - no tracks available";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    private async Task<TestResult> TestNowPlayingQueueLastAsync()
    {
        // Same as the queue-next test, except the queue type is "last", so the track goes to the
        // end of the now-playing list.
        var result = new TestResult { TestName = "Queue Last (Command Check)", Context = "nowplayingqueue" };
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Get a real track path
            await SendAsync("{\"context\":\"browsetracks\",\"data\":{\"offset\":0,\"limit\":1}}");
            var browseResponse = await ReceiveAsync("browsetracks", 3000);
            string? trackPath = null;

            if (!string.IsNullOrEmpty(browseResponse))
            {
                var json = JObject.Parse(browseResponse);
                var data = (json["data"]?["data"] as JArray) ?? (json["data"] as JArray);
                if (data != null && data.Count > 0)
                    trackPath = data[0]["src"]?.ToString();
            }

            if (!string.IsNullOrEmpty(trackPath))
            {
                // Queue last (queue type = "last")
                var escapedPath = EscapeJson(trackPath);
                var request = "{\"context\":\"nowplayingqueue\",\"data\":{\"queue\":\"last\",\"data\":[\""
                    + escapedPath + "\"],\"play\":\"false\"}}";
                result.RawRequest = request;
                await SendAsync(request);
                result.RawResponse = await ReceiveAsync("nowplayingqueue", 3000);

                // Queue command doesn't return data, so just check we got a response
                result.Success = !string.IsNullOrEmpty(result.RawResponse);
                result.FieldValidations.Add(new FieldValidation
                {
                    FieldName = "Queue Command Accepted",
                    Expected = true,
                    Present = result.Success,
                    Value = result.Success ? "OK" : "No response"
                });
            }
            else
            {
                result.Success = true;
                result.ErrorMessage = "Skipped - no tracks available";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        LogResult(result);
        TestCompleted?.Invoke(this, result);
        return result;
    }

    #endregion
}
