/*
 * Checks the client's protocol work end to end. Each test builds a PlayerRig, which starts a
 * StandIn child process on a loopback port and resolves SocketClient, RemoteController and
 * MessageHandler from the collection Program.ConfigureServices fills. The rig logs received lines
 * and the MessageHandler events it subscribes to in one list. After<T> waits for an item of a type
 * that shows up once a given action has started, so each step proves its own reply. StandIn reads
 * its child's standard output to learn the listening and discovery ports and to collect the lines
 * the child logs as received. Expected values come from the library.json beside Player.exe, read
 * through StandIn.Library.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using RemoteViewer;
using RemoteViewer.Networking;
using callevo.Models;
using callevo.Protocol;
using callevo.Services;
using callevo.ViewModels;
using Xunit;
using NetState = RemoteViewer.Networking.ConnectionState;

namespace callevo.Tests
{
    /// <summary>
    /// The client's protocol jobs against the player stand-in (stubs/Player, run with mono as a
    /// child process on a free loopback port), through the services as Program wires them.
    /// </summary>
    public class PlayerProtocolTests
    {
        /// <summary>
        /// Each use re-reads and parses the file, and Track throws through First when a path isn't
        /// listed.
        /// </summary>
        private static JObject Lib => StandIn.Library;
        private static string[] Paths => Lib["tracks"]!.Select(t => (string)t["src"]!).ToArray();
        /// <summary>
        /// The StandIn's starting queue as file paths; index 0 is current at the start, as the
        /// queue test asserts.
        /// </summary>
        private static string[] StartQueue => Lib["queue"]!.Select(t => (string)t!).ToArray();
        private static JToken Track(string path) => Lib["tracks"]!.First(t => (string)t["src"]! == path);

        [Fact]
        public async Task Connect_handshakes_and_the_connected_requests_fill_version_instance_and_volume()
        {
            using var rig = new PlayerRig();
            var vm = rig.ViewModel;
            vm.Connection.Host = rig.Player.Host;
            vm.Connection.Port = rig.Player.Port;
            var connectedIn = new List<NetState>();
            // Records the client's state at the moment each Connected event is raised.
            rig.Client.Connected += (_, _) => connectedIn.Add(rig.Client.ConnectionState);

            // After returns the first InstanceIdEventArgs logged once ConnectAsync has started,
            // and the assertion inside makes a failed connect fail the test there.
            var id = await rig.After<InstanceIdEventArgs>(async () => Assert.True(await vm.ConnectAsync()));

            Assert.Equal(NetState.Connected, rig.Client.ConnectionState);
            // Raised once, after the handshake.
            Assert.Equal(NetState.Connected, Assert.Single(connectedIn));
            Assert.Equal((string)Lib["instanceId"]!, id.InstanceId);
            // Version, instance id and volume are polled for together, because they come from
            // replies that may still be arriving after the instance id.
            Assert.True(await PlayerRig.Eventually(() => vm.Player.PluginVersion == (string)Lib["pluginVersion"]!
                && vm.Player.PluginInstanceId == id.InstanceId && vm.Player.Volume == (int)Lib["volume"]!));
        }

        [Fact]
        public async Task Now_playing_track_cover_and_details_reach_the_view_model_and_party_state()
        {
            using var rig = new PlayerRig();
            var vm = rig.ViewModel;
            var track = Track(StartQueue[0]);

            // The wait ends at the first now-playing event that carries a cover, before the
            // explicit request is sent.
            await rig.After<NowPlayingEventArgs>(() => rig.ConnectAsync(), e => e.Cover?.Length > 0);
            await rig.Controller.RequestNowPlayingAsync();

            Assert.True(await PlayerRig.Eventually(() => vm.Track.Title == (string)track["title"]!
                && vm.Track.AlbumArt != null && vm.Track.Bitrate == (string)track["bitrate"]!));
            Assert.Equal((string)track["artist"]!, vm.Track.Artist);
            // NowPlayingStateService.Instance is static and shared by every test in the process;
            // only values this test sets are asserted.
            Assert.Equal((string)track["title"]!, NowPlayingStateService.Instance.Title);
            // The state service holds the duration in seconds, so a 200000 ms track reads 200, and
            // integer division drops any remainder.
            Assert.Equal((int)track["duration"]! / 1000, NowPlayingStateService.Instance.Duration);
        }

        [Fact]
        public async Task Two_connects_at_once_keep_one_connection_whose_replies_arrive()
        {
            using var rig = new PlayerRig();

            // Both connects run concurrently, and both must report success within 20 s.
            Assert.Equal(new[] { true, true }, await Task.WhenAll(rig.ConnectAsync(), rig.ConnectAsync()).WaitAsync(TimeSpan.FromSeconds(20)));

            await rig.After<string>(() => rig.Controller.PingAsync(), l => l.Contains("\"context\":\"pong\""));
            // Only one "player" handshake line reached the StandIn, so the two calls shared one
            // connection.
            Assert.Single(rig.Player.Received("player"));
            Assert.True(rig.Client.IsConnected);
        }

        [Fact]
        public async Task Ping_gets_pong_and_the_client_reconnects_after_the_player_restarts()
        {
            using var rig = new PlayerRig();
            var sawReconnecting = false;
            // The flag stays true once any change to Reconnecting has been seen.
            rig.Client.StateChanged += (_, e) => sawReconnecting |= e.NewState == NetState.Reconnecting;
            Assert.True(await rig.ConnectAsync());
            await rig.After<string>(() => rig.Controller.PingAsync(), l => l.Contains("\"context\":\"pong\""));

            // Restart kills the child and starts a new one on the same port, so the client can
            // reconnect to the address it already knows.
            rig.Player.Restart();

            // The reconnect gets 30 s instead of the 10 s default.
            Assert.True(await PlayerRig.Eventually(() => sawReconnecting && rig.Client.IsConnected, 30000));
            await rig.After<string>(() => rig.Controller.PingAsync(), l => l.Contains("\"context\":\"pong\""));
        }

        [Fact]
        public async Task Transport_commands_change_the_player_and_its_broadcasts()
        {
            using var rig = new PlayerRig();
            Assert.True(await rig.ConnectAsync());
            // The title of the starting queue entry at index i. Play starts at index 0, so next
            // brings Title(1) and previous brings Title(0) again.
            string Title(int i) => (string)Track(StartQueue[i])["title"]!;

            // Starting from the StandIn's initial state, the first play/pause gives playing and
            // the second gives paused.
            await rig.After<PlayStateEventArgs>(() => rig.Controller.PlayPauseAsync(), e => e.State == "playing");
            await rig.After<NowPlayingEventArgs>(() => rig.Controller.NextAsync(), e => e.Title == Title(1));
            await rig.After<NowPlayingEventArgs>(() => rig.Controller.PreviousAsync(), e => e.Title == Title(0));
            await rig.After<PlayStateEventArgs>(() => rig.Controller.PlayPauseAsync(), e => e.State == "paused");
            await rig.After<PlayStateEventArgs>(() => rig.Controller.StopAsync(), e => e.State == "stopped");
            Assert.Equal("stopped", NowPlayingStateService.Instance.State);
        }

        [Fact]
        public async Task Volume_mute_shuffle_repeat_and_autodj_follow_the_player_status()
        {
            using var rig = new PlayerRig();
            var vm = rig.ViewModel;
            Assert.True(await rig.ConnectAsync());

            // AutoDJ adds a track when the last one ends.
            var last = StartQueue.Length - 1;
            // Plays the last queue entry directly, so AutoDJ has to add a track once it ends.
            await rig.After<NowPlayingEventArgs>(() => rig.Controller.PlayNowPlayingTrackAsync(last), e => e.Path == StartQueue[last]);
            await rig.Controller.SetAutoDjAsync(true);
            var queue = await rig.After<QueueDataEventArgs>(
                () => rig.Controller.SeekAsync((int)Track(StartQueue[last])["duration"]! - 200), e => e.TotalTracks == StartQueue.Length + 1);
            Assert.Equal(StartQueue.Length, queue.CurrentIndex);

            await rig.Controller.SetVolumeAsync(40);
            Assert.True(await PlayerRig.Eventually(() => vm.Player.Volume == 40));
            // VolumeUpAsync takes the volume from 40 to 45, a step of 5.
            await rig.Controller.VolumeUpAsync();
            Assert.True(await PlayerRig.Eventually(() => vm.Player.Volume == 45));
            await rig.Controller.ToggleMuteAsync();
            Assert.True(await PlayerRig.Eventually(() => vm.Player.IsMuted));
            await rig.Controller.ToggleShuffleAsync();
            Assert.True(await PlayerRig.Eventually(() => vm.Player.IsShuffled));
            await rig.Controller.SetRepeatAsync(RepeatMode.One);
            Assert.True(await PlayerRig.Eventually(() => vm.Player.RepeatMode == RepeatMode.One));

            // A bare value as the data is the status itself.
            var handler = rig.Get<MessageHandler>();
            // A bare number as volume data and a bare string as repeat data. The async lambdas
            // only wrap the synchronous call in a Task.
            await rig.After<VolumeEventArgs>(async () => handler.ProcessMessage("{\"context\":\"volume\",\"data\":55}"), e => e.Volume == 55);
            await rig.After<PlayStateEventArgs>(async () => handler.ProcessMessage("{\"context\":\"playerrepeat\",\"data\":\"all\"}"), e => e.Repeat == "all");
        }

        [Fact]
        public async Task Rating_and_love_of_the_playing_track_come_back_from_the_player()
        {
            using var rig = new PlayerRig();
            var vm = rig.ViewModel;
            await rig.After<NowPlayingEventArgs>(() => rig.ConnectAsync(), e => e.Cover?.Length > 0);

            // A half-star value checks that fractional ratings survive the round trip.
            await rig.Controller.SetTrackRatingAsync(2.5f);
            Assert.True(await PlayerRig.Eventually(() => vm.Track.Rating == 2.5f));
            // Setting false and then true checks both directions.
            await rig.Controller.SetTrackLoveAsync(false);
            Assert.True(await PlayerRig.Eventually(() => !vm.Track.IsLoved));
            await rig.Controller.SetTrackLoveAsync(true);
            Assert.True(await PlayerRig.Eventually(() => vm.Track.IsLoved));
        }

        [Fact]
        public async Task Library_rating_and_love_reach_a_subscribed_client_as_library_events()
        {
            using var rig = new PlayerRig();
            Assert.True(await rig.ConnectAsync());
            // Paths[5] requires at least six tracks in library.json.
            var path = Paths[5];

            // The subscription reply reports success and the names of the subscribed events.
            var subscription = await rig.After<LibrarySubscriptionEventArgs>(() => rig.Controller.SubscribeToLibraryEventsAsync(true));
            Assert.True(subscription.Success);
            Assert.Contains("ratingchanged", subscription.SubscribedEvents);

            var rated = await rig.After<LibraryRatingChangedEventArgs>(() => rig.Controller.SetLibraryTrackRatingAsync(path, 1f));
            Assert.Equal((path, 1f), (rated.FilePath, rated.Rating));
            var loved = await rig.After<LibraryTagChangedEventArgs>(() => rig.Controller.SetLibraryTrackLoveAsync(path, "love"));
            // A love command with "love" comes back as a tag change whose loved value is "L".
            Assert.Equal((path, "L"), (loved.FilePath, loved.Changes["loved"]));
        }

        [Fact]
        public async Task Lyrics_are_fetched_once_per_reply_and_saved_lyrics_come_back()
        {
            using var rig = new PlayerRig();
            Assert.True(await rig.ConnectAsync());

            var fetched = await rig.After<NowPlayingEventArgs>(() => rig.Controller.RequestLyricsAsync(), e => e.Lyrics != null);
            Assert.Equal((string)Track(StartQueue[0])["lyrics"]!, fetched.Lyrics);
            // After the first lyrics event, 300 ms more gives any second one time to arrive before
            // the assertion that only one exists.
            await Task.Delay(300);
            Assert.Single(rig.Seen<NowPlayingEventArgs>(e => e.Lyrics != null));

            // The saved text is requested again, and the reply must carry exactly that text, line
            // break included; the shared state service holds it afterwards.
            await rig.Controller.SaveLyricsAsync("first line\nsecond line");
            await rig.After<NowPlayingEventArgs>(() => rig.Controller.RequestLyricsAsync(), e => e.Lyrics == "first line\nsecond line");
            Assert.Equal("first line\nsecond line", NowPlayingStateService.Instance.Lyrics);
        }

        [Fact]
        public async Task Queue_commands_change_the_now_playing_list()
        {
            using var rig = new PlayerRig();
            Assert.True(await rig.ConnectAsync());
            var paths = Paths;
            string[] Items(QueueDataEventArgs q) => q.QueueItems.Select(i => i.Path).ToArray();

            // The first list broadcast must equal StartQueue, with index 0 current.
            var list = await rig.After<QueueDataEventArgs>(() => rig.Controller.RequestNowPlayingListAsync());
            Assert.Equal(StartQueue, Items(list));
            Assert.Equal(0, list.CurrentIndex);

            // Each step waits for its own list broadcast, which the player sends last.
            await rig.After<QueueDataEventArgs>(() => rig.Controller.QueueLastAsync(paths[19]), q => Items(q).Last() == paths[19]);
            await rig.After<QueueDataEventArgs>(() => rig.Controller.QueueNextAsync(paths[18]), q => Items(q)[1] == paths[18]);
            // Play-now inserts paths[17] after the current entry and plays it, giving q0,
            // paths[17], paths[18], q1, … with index 1 current.
            list = await rig.After<QueueDataEventArgs>(() => rig.Controller.PlayTrackNowAsync(paths[17]), q => Items(q)[1] == paths[17]);
            Assert.Equal(1, list.CurrentIndex);
            // Moving index 0 to 3 takes q0 out and places it after q1, giving paths[17],
            // paths[18], q1, q0.
            var moved = Items(await rig.After<QueueDataEventArgs>(() => rig.Controller.MoveNowPlayingTrackAsync(0, 3), q => Items(q)[3] == StartQueue[0]));
            Assert.Equal(new[] { paths[17], paths[18], StartQueue[1], StartQueue[0] }, moved.Take(4));
            // Removing index 0 drops paths[17], so the list equals the moved list without its
            // first entry and is one shorter.
            list = await rig.After<QueueDataEventArgs>(() => rig.Controller.RemoveNowPlayingTrackAsync(0), q => q.TotalTracks == moved.Length - 1);
            Assert.Equal(moved.Skip(1), Items(list));
            // PlayNowPlayingTrackAsync takes a queue index; index 2 of the shortened list is q0.
            await rig.After<NowPlayingEventArgs>(() => rig.Controller.PlayNowPlayingTrackAsync(2), e => e.Path == Items(list)[2]);

            // The expected album order is disc number and then track number, the order PlayAlbum
            // must queue in.
            var album = Lib["tracks"]!.Where(t => (string)t["album"]! == (string)Track(paths[12])["album"]!)
                .OrderBy(t => (int)t["discNo"]!).ThenBy(t => (int)t["trackNo"]!).Select(t => (string)t["src"]!).ToArray();
            // Playing an album replaces the queue, so the total equals the album's track count.
            list = await rig.After<QueueDataEventArgs>(() => rig.Controller.PlayAlbumAsync((string)Track(paths[12])["album"]!, (string)Track(paths[12])["artist"]!),
                q => q.TotalTracks == album.Length);
            Assert.Equal(album, Items(list));
            var artist = (string)Track(paths[8])["artist"]!;
            var byArtist = paths.Count(p => (string)Track(p)["artist"]! == artist);
            // Queueing an artist appends all of that artist's tracks after the album.
            await rig.After<QueueDataEventArgs>(() => rig.Controller.QueueArtistAsync(artist), q => q.TotalTracks == album.Length + byArtist);
            await rig.After<QueueDataEventArgs>(() => rig.Controller.ClearQueueAsync(), q => q.TotalTracks == 0);
        }

        [Fact]
        public async Task Playlists_are_listed_played_and_queued()
        {
            using var rig = new PlayerRig();
            Assert.True(await rig.ConnectAsync());
            var playlists = Lib["playlists"]!.ToArray();
            // The track paths of playlist i, in library.json order.
            string[] Tracks(int i) => playlists[i]["tracks"]!.Select(t => (string)t!).ToArray();

            var listed = await rig.After<PlaylistDataEventArgs>(() => rig.Controller.GetPlaylistsAsync());
            // The name, URL and track count of each playlist must match the file, in file order;
            // IndexOf finds each playlist token by reference.
            Assert.Equal(playlists.Select(p => ((string)p["name"]!, (string)p["url"]!, Tracks(Array.IndexOf(playlists, p)).Length)),
                listed.Playlists.Select(p => (p.Name, p.Url, p.TrackCount)));

            // Playing a playlist replaces the queue, and the last now-playing event with a title
            // must be that playlist's first track.
            await rig.After<QueueDataEventArgs>(() => rig.Controller.PlayPlaylistAsync(listed.Playlists[0].Url), q => q.TotalTracks == Tracks(0).Length);
            Assert.Equal(Tracks(0)[0], rig.Seen<NowPlayingEventArgs>(e => e.Title != null).Last().Path);
            // QueuePlaylist appends playlist 1 after playlist 0's tracks.
            var queue = await rig.After<QueueDataEventArgs>(() => rig.Controller.QueuePlaylistAsync(listed.Playlists[1].Url),
                q => q.TotalTracks == Tracks(0).Length + Tracks(1).Length);
            Assert.Equal(Tracks(0).Concat(Tracks(1)), queue.QueueItems.Select(i => i.Path));
            // QueuePlaylistNext inserts playlist 1 again right after the current entry at index 0.
            // Positions 1 to its length then hold it, and the total grows by its length once more.
            queue = await rig.After<QueueDataEventArgs>(() => rig.Controller.QueuePlaylistNextAsync(listed.Playlists[1].Url),
                q => q.TotalTracks == Tracks(0).Length + 2 * Tracks(1).Length);
            Assert.Equal(Tracks(1), queue.QueueItems.Skip(1).Take(Tracks(1).Length).Select(i => i.Path));
        }

        [Fact]
        public async Task An_initiator_action_hotkey_sends_its_script_to_the_player()
        {
            using var rig = new PlayerRig();
            Assert.True(await rig.ConnectAsync());
            var hotkeys = rig.Get<IGlobalHotkeyManager>();
            // Initialized with a zero handle, because only ProcessHotkey is used below.
            hotkeys.Initialize(IntPtr.Zero);
            // The first enabled global initiator action in the settings is the one the hotkey id
            // 1000 must run.
            var action = rig.Settings.InitiatorActions.First(a => a.IsEnabled && a.IsGlobal);

            // ProcessHotkey is synchronous, so Task.FromResult adapts it to the Func<Task> that
            // After takes, and the reply line is matched by its context.
            var reply = await rig.After<string>(() => Task.FromResult(hotkeys.ProcessHotkey(1000)), l => l.Contains("\"context\":\"playerinitiatoraction\""));

            var data = JObject.Parse(reply)["data"]!;
            Assert.True((bool)data["success"]!);
            // The reply message must contain the script's argument: Split('(', ')') on
            // "sndKeys(1)" gives "sndKeys", "1" and "", and index 1 is "1".
            Assert.Contains(action.ActionScript!.Split('(', ')')[1], (string)data["message"]!);

            // A reload with fewer actions leaves none of the earlier ones; a digit is the digit key.
            rig.Settings.InitiatorActions = new List<InitiatorAction> { new InitiatorAction { Name = "One", Hotkey = "CTRL ALT 1", ActionScript = "sndKeys(1)", IsEnabled = true, IsGlobal = true } };
            // Single fails if any registration from the earlier action list survived the reload.
            hotkeys.LoadDefaultHotkeys();
            Assert.Equal(Keys.D1, hotkeys.GetRegisteredHotkeys().Single(h => h.Key >= 1000).Value.Key);
        }

        [Fact]
        public async Task Discovery_finds_the_player_on_the_configured_address_and_port()
        {
            using var rig = new PlayerRig();
            var discovery = rig.Get<ServiceDiscovery>();
            var found = new List<DiscoveredService>();
            // Adds and the final read share one lock, so a late ServiceFound cannot change the
            // list while it is being checked.
            discovery.ServiceFound += (_, s) => { lock (found) found.Add(s); };

            // The rig's constructor set the broadcast address and discovery port to the StandIn's,
            // so discovery goes straight to it.
            await discovery.StartDiscoveryAsync();

            lock (found) Assert.Contains(found, s => s.Address == rig.Player.Host && s.Port == rig.Player.Port);
        }

        [Fact]
        public void Favorites_scan_finds_the_player_on_the_loopback_prefix()
        {
            // The scan probes only the common ports, so this StandIn listens on one of them.
            using var player = StandIn.OnCommonPort();
            var settings = new AppSettings { ScanSubnetPrefix = "127.0.0" };
            // Filled inside the UI-thread work and read afterwards by the assertion.
            var items = new string[0];

            // On the one UI thread all form tests share (a second one breaks message delivery under Mono).
            UiThread.Run(() =>
            {
                using var dialog = new FavoritesDialog(settings, "", 3000);
                dialog.Show();
                // A probe counts only if it connects within 100 ms, which a busy test machine can
                // miss, so the scan gets three tries.
                for (int attempt = 0; attempt < 3 && !items.Contains($"{player.Host}:{player.Port}"); attempt++)
                {
                    // ScanNetworkAsync is private and returns a Task, so it is started through
                    // reflection and then polled.
                    var scan = (Task)typeof(FavoritesDialog).GetMethod("ScanNetworkAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(dialog, null)!;
                    // Pumps with DoEvents every 10 ms for up to 60 s; the scan's continuations
                    // need this UI thread, which a blocking wait would hold up.
                    for (var until = DateTime.UtcNow.AddSeconds(60); !scan.IsCompleted && DateTime.UtcNow < until; Thread.Sleep(10))
                    {
                        Application.DoEvents();
                    }
                    // GetResult rethrows any failure of the scan.
                    scan.GetAwaiter().GetResult();
                    var list = (ListBox)typeof(FavoritesDialog).GetField("lstDiscovered", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dialog)!;
                    // Each entry reads as host:port, the form the assertion looks for.
                    items = list.Items.Cast<object>().Select(i => i.ToString()!).ToArray();
                }
            });
            Assert.Contains($"{player.Host}:{player.Port}", items);
        }

        [Fact]
        public async Task Commands_sent_from_many_tasks_at_once_keep_the_link_and_all_get_replies()
        {
            using var rig = new PlayerRig();
            Assert.True(await rig.ConnectAsync());

            // Forty thread-pool tasks send the same request concurrently.
            await Task.WhenAll(Enumerable.Range(0, 40).Select(_ => Task.Run(() => rig.Controller.RequestPluginVersionAsync())));

            // Every request needs its own pluginversion reply, exactly 40 lines, and the
            // connection must still be up afterwards.
            Assert.True(await PlayerRig.Eventually(() => rig.Seen<string>(l => l.Contains("\"context\":\"pluginversion\"")).Count == 40));
            Assert.True(rig.Client.IsConnected);
        }

        [Fact]
        public async Task A_command_sent_while_disconnected_is_queued_and_replayed_after_reconnect()
        {
            using var rig = new PlayerRig();
            Assert.True(await rig.ConnectAsync());
            // After an explicit disconnect, commands are held by the client instead of going to
            // the socket.
            rig.Client.Disconnect();

            await rig.Controller.SetVolumeAsync(33);
            await rig.Controller.PingAsync();
            // Only one of the two commands sent while disconnected is held in the queue.
            Assert.Equal(1, rig.Client.QueuedCommandCount);

            // Reconnecting replays the held volume command, whose reply reports 33, and empties
            // the queue.
            await rig.After<VolumeEventArgs>(() => rig.ConnectAsync(), v => v.Volume == 33);
            Assert.Equal(0, rig.Client.QueuedCommandCount);
        }
    }

    /// <summary>
    /// The stand-in player as a mono child process; keeps the lines it logs as received from its clients.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Null until the first Start; each restart replaces it.
        /// </summary>
        private Process? _process;
        private readonly string? _library;
        private readonly int _discoveryPort;
        /// <summary>
        /// Filled from the output-reading thread, hence a concurrent queue. It is never cleared, so
        /// it spans restarts.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<string> _received = new();

        public string Host { get; }
        /// <summary>
        /// Read back from the child's "listening on" line, so the port actually in use is known
        /// even when the one passed in was 0.
        /// </summary>
        public int Port { get; private set; }
        public int DiscoveryPort { get; private set; }

        public static string ExePath
        {
            get
            {
                // Walks up from the base directory to the first ancestor holding stubs/Player/bin,
                // then takes the most recently written Player.exe under any of its subfolders. It
                // throws only when no ancestor has that folder.
                for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                {
                    var bin = Path.Combine(dir.FullName, "stubs", "Player", "bin");
                    if (Directory.Exists(bin))
                        return Directory.GetFiles(bin, "Player.exe", SearchOption.AllDirectories).OrderBy(File.GetLastWriteTimeUtc).Last();
                }
                throw new FileNotFoundException("Build stubs/Player first: stubs/Player/bin/*/net48/Player.exe not found");
            }
        }

        /// <summary>
        /// Always the library.json beside the chosen Player.exe, parsed anew each time, whatever
        /// --library a StandIn was started with.
        /// </summary>
        public static JObject Library => JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(ExePath)!, "library.json")));

        public StandIn(string host = "127.0.0.1", int port = 0, string? library = null, int discoveryPort = 0)
        {
            Host = host;
            _library = library;
            _discoveryPort = discoveryPort;
            // A child that closes its output or does not report its discovery port within 30 s
            // makes construction throw.
            if (!Start(port)) throw new InvalidOperationException($"stand-in did not start on {host}:{port}");
        }

        /// <summary>On a port the favorites scan probes, at a random 127.0.0.x.</summary>
        public static StandIn OnCommonPort()
        {
            var random = new Random();
            foreach (var port in AppConstants.Network.COMMON_PORTS)
            {
                try
                {
                    // A failed start throws InvalidOperationException from the constructor, and
                    // the next common port is tried.
                    return new StandIn($"127.0.0.{random.Next(2, 255)}", port);
                }
                catch (InvalidOperationException)
                {
                }
            }
            throw new InvalidOperationException("no common port free on loopback");
        }

        /// <summary>The data of each line of this context the stand-in got, oldest first.</summary>
        public List<JToken?> Received(string context) => _received.Select(JObject.Parse)
            .Where(m => (string?)m["context"] == context).Select(m => m["data"]).ToList();

        private bool Start(int port)
        {
            // --library is added only when a path was given, quoted so spaces survive.
            var library = _library == null ? "" : $" --library \"{_library}\"";
            // --parent-pid passes this process's id to the child.
            var info = new ProcessStartInfo("mono", $"\"{ExePath}\" --host {Host} --port {port} --discovery-port {_discoveryPort}{library} --parent-pid {Process.GetCurrentProcess().Id}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            var ready = new TaskCompletionSource<bool>();
            _process = new Process { StartInfo = info };
            // Runs for each output line on a background thread. A null line means the stream
            // closed, so the start failed. A line with " << " that doesn't end in "..." is kept
            // from just after the four-character marker. "listening on" sets Port from after its
            // last colon. "discovery on" sets DiscoveryPort and signals ready, so Port is set only
            // if its line comes first.
            _process.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) ready.TrySetResult(false);
                else if (e.Data.Contains(" << ") && !e.Data.EndsWith("...")) _received.Enqueue(e.Data.Substring(e.Data.IndexOf(" << ") + 4));
                else if (e.Data.StartsWith("listening on ")) Port = int.Parse(e.Data.Substring(e.Data.LastIndexOf(':') + 1));
                else if (e.Data.StartsWith("discovery on "))
                {
                    DiscoveryPort = int.Parse(e.Data.Substring(e.Data.LastIndexOf(':') + 1));
                    ready.TrySetResult(true);
                }
            };
            // Standard error is read and dropped, which keeps the redirected pipe drained.
            _process.ErrorDataReceived += (_, _) => { };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Waits up to 30 s, giving false on a timeout or when the output closed before the
            // discovery line.
            return ready.Task.Wait(30000) && ready.Task.Result;
        }

        public void Restart()
        {
            Stop();
            // Starts again on the Port learned earlier, so clients can reconnect to the same
            // address.
            if (!Start(Port)) throw new InvalidOperationException("stand-in did not restart");
        }

        private void Stop()
        {
            if (_process != null && !_process.HasExited)
            {
                _process.Kill();
                // Waits for the killed process to end before returning, so a restart begins only
                // after it has gone.
                _process.WaitForExit();
            }
        }

        public void Dispose() => Stop();
    }

    /// <summary>
    /// A stand-in plus the services as Program.ConfigureServices registers them, with a log of
    /// every received line and MessageHandler event.
    /// </summary>
    public sealed class PlayerRig : IDisposable
    {
        /// <summary>
        /// The settings file under the base directory, which the services may rewrite. Its bytes
        /// are saved when the rig is created and put back in Dispose.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "settings.json");
        private readonly byte[]? _savedSettings = File.Exists(SettingsFile) ? File.ReadAllBytes(SettingsFile) : null;
        /// <summary>
        /// Received lines (strings) and handler events in arrival order, locked on every access.
        /// </summary>
        private readonly List<object> _seen = new List<object>();
        private readonly ServiceProvider _services;

        /// <summary>
        /// Initialized before the constructor body runs, so its host and discovery port are known
        /// when Settings is set below.
        /// </summary>
        public StandIn Player { get; } = new StandIn();
        public AppSettings Settings { get; }
        public SocketClient Client { get; }
        public RemoteController Controller { get; }
        /// <summary>
        /// Resolved from the provider on each access.
        /// </summary>
        public EnhancedMainViewModel ViewModel => Get<EnhancedMainViewModel>();

        public PlayerRig()
        {
            var services = new ServiceCollection();
            // ConfigureServices is a private static method of Program, reached through reflection
            // so the rig gets the same registrations.
            typeof(MessageHandler).Assembly.GetType("callevo.Program")!
                .GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { services });
            _services = services.BuildServiceProvider();

            Settings = Get<AppSettings>();
            Settings.DiscoveryBroadcastAddress = Player.Host;
            Settings.DiscoveryPort = Player.DiscoveryPort;
            Client = Get<SocketClient>();
            Controller = Get<RemoteController>();
            var handler = Get<MessageHandler>();

            // The subscriptions are in place before any test code connects, so no reply goes
            // unlogged.
            Client.MessageReceived += (_, line) => Add(line);
            handler.NowPlayingUpdated += (_, e) => Add(e);
            handler.PlayStateChanged += (_, e) => Add(e);
            handler.VolumeChanged += (_, e) => Add(e);
            handler.QueueDataReceived += (_, e) => Add(e);
            handler.PlaylistDataReceived += (_, e) => Add(e);
            handler.InstanceIdReceived += (_, e) => Add(e);
            handler.LibrarySubscriptionChanged += (_, e) => Add(e);
            handler.LibraryRatingChanged += (_, e) => Add(e);
            handler.LibraryTagChanged += (_, e) => Add(e);
        }

        public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

        /// <summary>
        /// Connects to the StandIn's host and to the port it reported.
        /// </summary>
        public Task<bool> ConnectAsync() => Client.ConnectAsync(Player.Host, Player.Port);

        private void Add(object item)
        {
            lock (_seen) _seen.Add(item);
        }

        public List<T> Seen<T>(Func<T, bool> match)
        {
            lock (_seen) return _seen.OfType<T>().Where(match).ToList();
        }

        /// <summary>Runs the action and waits for the first matching line or event it brings.</summary>
        public async Task<T> After<T>(Func<Task> action, Func<T, bool>? match = null) where T : class
        {
            // The log's length before the action marks where the search starts. Items from earlier
            // steps can never satisfy the match, while anything that arrives during the action
            // itself is still seen.
            int start;
            lock (_seen) start = _seen.Count;
            await action();
            T? found = null;
            await Eventually(() =>
            {
                // The first item of type T after the mark; with no match function, every T counts.
                lock (_seen) found = _seen.Skip(start).OfType<T>().FirstOrDefault(e => match?.Invoke(e) ?? true);
                return found != null;
            });
            // If nothing arrives within Eventually's 10 s default, the wait ends with a
            // TimeoutException.
            return found ?? throw new TimeoutException($"no {typeof(T).Name} arrived");
        }

        /// <summary>
        /// Checks the condition at once and then every 50 ms, and returns false once more than
        /// timeoutMs has passed, so the default 10000 allows about 200 checks.
        /// </summary>
        public static async Task<bool> Eventually(Func<bool> condition, int timeoutMs = 10000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > timeoutMs) return false;
                await Task.Delay(50);
            }
            return true;
        }

        public void Dispose()
        {
            // Services go first, then the StandIn. The settings file is restored last, so any
            // write made during disposal is undone, and a file that did not exist before is
            // deleted.
            _services.Dispose();
            Player.Dispose();
            if (_savedSettings != null) File.WriteAllBytes(SettingsFile, _savedSettings);
            else if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
        }
    }
}
