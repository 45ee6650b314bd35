// Stand-in for the desktop music player's remote plug-in: a TCP server that speaks one compact JSON
// object a line ({"context":"..","data":..}) and answers the UDP discovery request. It holds a
// small player (library, now-playing list, transport, volume, ratings, lyrics) and computes every
// reply from that state; commands change it and the change is broadcast to every client.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PlayerStub
{
    public class PlayerServer : IDisposable
    {
        /// <summary>The client drops a link after 30 s without a line, so one goes out this often.</summary>
        private static readonly TimeSpan BroadcastInterval = TimeSpan.FromSeconds(10);

        private class Session
        {
            public int Id;
            public TcpClient Client = null!;
            public StreamWriter Writer = null!;
            public readonly object WriteLock = new object();
            public string ClientType = "";
            public bool NoBroadcast;
            public bool IncludeMetadata;
            public readonly HashSet<string> Events = new HashSet<string>();
        }

        /// <summary>A line for one session, or for all of them when To is null.</summary>
        private struct Outgoing
        {
            public Session? To;
            public string Line;
        }

        private readonly object _lock = new object();
        private readonly Library _lib;
        private readonly Dictionary<string, Track> _byPath;
        private readonly List<Track> _queue;
        private readonly Dictionary<string, string> _covers = new Dictionary<string, string>();
        private readonly List<Session> _sessions = new List<Session>();
        private readonly List<UdpClient> _discovery = new List<UdpClient>();
        private readonly Random _random = new Random();
        private readonly IPAddress _address;
        private readonly int[] _discoveryPorts;
        private TcpListener? _listener;
        private Timer? _timer;
        private DateTime _lastBroadcast = DateTime.UtcNow;
        private int _nextSessionId;

        private int _index;
        private string _state = "stopped";
        private int _positionMs;
        private DateTime _positionAt = DateTime.UtcNow;
        private int _volume;
        private bool _mute;
        private bool _shuffle;
        private bool _autoDj;
        private string _repeat = "none";
        private string _view = "";

        public int Port { get; private set; }
        public List<int> BoundDiscoveryPorts { get; } = new List<int>();

        public PlayerServer(Library library, IPAddress address, int port, int[] discoveryPorts)
        {
            _lib = library;
            _address = address;
            Port = port;
            _discoveryPorts = discoveryPorts;
            _byPath = library.Tracks.ToDictionary(t => t.Src, StringComparer.OrdinalIgnoreCase);
            _queue = library.Queue.Where(_byPath.ContainsKey).Select(p => _byPath[p]).ToList();
            _index = _queue.Count == 0 ? -1 : Math.Max(0, Math.Min(library.QueueIndex, _queue.Count - 1));
            _volume = library.Volume;
        }

        public void Start()
        {
            _listener = new TcpListener(_address, Port);
            // Lets a restarted stand-in take its port back while old links sit in TIME_WAIT.
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "accept" }.Start();

            foreach (var port in _discoveryPorts)
            {
                try
                {
                    var udp = new UdpClient(new IPEndPoint(_address, port));
                    _discovery.Add(udp);
                    BoundDiscoveryPorts.Add(((IPEndPoint)udp.Client.LocalEndPoint).Port);
                    new Thread(() => DiscoveryLoop(udp)) { IsBackground = true, Name = "discovery" }.Start();
                }
                catch (SocketException ex)
                {
                    Console.WriteLine($"discovery port {port} not bound: {ex.Message}");
                }
            }

            _timer = new Timer(_ => Tick(), null, 1000, 1000);
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _listener?.Stop();
            foreach (var udp in _discovery) udp.Close();
            lock (_lock)
            {
                foreach (var s in _sessions) s.Client.Close();
                _sessions.Clear();
            }
        }

        #region Network

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = _listener!.AcceptTcpClient();
                    client.NoDelay = true;
                    var session = new Session
                    {
                        Client = client,
                        Writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { NewLine = "\r\n" }
                    };
                    lock (_lock)
                    {
                        session.Id = ++_nextSessionId;
                        _sessions.Add(session);
                    }
                    Console.WriteLine($"client {session.Id} connected from {client.Client.RemoteEndPoint}");
                    new Thread(() => ReceiveLoop(session)) { IsBackground = true, Name = "client" + session.Id }.Start();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // The listener was stopped.
            }
        }

        private void ReceiveLoop(Session session)
        {
            try
            {
                // Detects and drops a leading byte order mark, which some test tools write.
                var reader = new StreamReader(session.Client.GetStream(), new UTF8Encoding(false), true);
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim().TrimStart('\uFEFF');
                    if (line.Length > 0) Handle(session, line);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
            {
            }
            Close(session);
        }

        private void Close(Session session)
        {
            lock (_lock)
            {
                if (!_sessions.Remove(session)) return;
            }
            session.Client.Close();
            Console.WriteLine($"client {session.Id} disconnected");
        }

        private void Deliver(List<Outgoing> outbox)
        {
            foreach (var o in outbox)
            {
                List<Session> targets;
                lock (_lock) targets = o.To == null ? _sessions.ToList() : _sessions.Contains(o.To) ? new List<Session> { o.To } : new List<Session>();
                foreach (var s in targets)
                {
                    try
                    {
                        lock (s.WriteLock)
                        {
                            s.Writer.WriteLine(o.Line);
                            s.Writer.Flush();
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
                    {
                        Close(s);
                    }
                }
            }
        }

        private static string Line(string context, object? data) =>
            JsonConvert.SerializeObject(new { context, data }, Formatting.None);

        private void DiscoveryLoop(UdpClient udp)
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var bytes = udp.Receive(ref from);
                    JObject request;
                    try { request = JObject.Parse(Encoding.UTF8.GetString(bytes).Trim()); }
                    catch (JsonException) { continue; }

                    string? reply = null;
                    // {"name":"discovery",..} and {"context":"discovery","data":..} get the
                    // wrapped reply; {"context":"discovery","address":..} the flat notify.
                    if ((string?)request["name"] == "discovery" || ((string?)request["context"] == "discovery" && request["data"] != null))
                        reply = Line("discovery", new { name = _lib.Name, address = _address.ToString(), port = Port });
                    else if ((string?)request["context"] == "discovery")
                        reply = JsonConvert.SerializeObject(new { context = "notify", address = _address.ToString(), name = _lib.Name, port = Port });
                    if (reply == null) continue;

                    var answer = Encoding.UTF8.GetBytes(reply);
                    udp.Send(answer, answer.Length, from);
                    Console.WriteLine($"discovery reply to {from}");
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
            }
        }

        #endregion

        #region Dispatch

        private void Handle(Session session, string line)
        {
            var outbox = new List<Outgoing>();
            JObject message;
            try
            {
                message = JObject.Parse(line);
            }
            catch (JsonException)
            {
                outbox.Add(new Outgoing { To = session, Line = Line("error", new { message = "not a JSON object" }) });
                Deliver(outbox);
                return;
            }

            var context = ((string?)message["context"] ?? "").ToLowerInvariant();
            var data = message["data"];
            if (data != null && data.Type == JTokenType.Null) data = null;
            Console.WriteLine($"client {session.Id} << {(line.Length > 200 ? line.Substring(0, 200) + "..." : line)}");

            lock (_lock)
            {
                // Data of another shape than a command reads (e.g. "" where an object is read)
                // gets an error reply; it must not end the player.
                try { Dispatch(session, context, data, outbox); }
                catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException || ex is FormatException)
                {
                    outbox.Add(new Outgoing { To = session, Line = Line("error", new { context, message = ex.Message }) });
                }
            }
            Deliver(outbox);
        }

        private void Dispatch(Session s, string context, JToken? data, List<Outgoing> o)
        {
            void Reply(object? payload) => o.Add(new Outgoing { To = s, Line = Line(context, payload) });
            void Error(string message) => o.Add(new Outgoing { To = s, Line = Line("error", new { context, message }) });

            switch (context)
            {
                case "player":
                    s.ClientType = Str(data);
                    Reply(s.ClientType);
                    break;
                case "protocol":
                    var version = data is JObject p ? p["protocol_version"] : data;
                    s.NoBroadcast = data is JObject q && (bool?)q["no_broadcast"] == true;
                    Reply(new { version, protocol_version = version, client_id = $"{s.ClientType}-{s.Id}" });
                    break;
                case "init":
                    o.Add(new Outgoing { To = s, Line = Line("nowplayingtrack", TrackInfo(Current)) });
                    o.Add(new Outgoing { To = s, Line = Line("playerstatus", Status()) });
                    break;
                case "ping":
                    o.Add(new Outgoing { To = s, Line = Line("pong", DateTime.UtcNow.ToString("o")) });
                    break;

                // Transport
                // Each transport command is answered with the player state it leaves.
                case "playerplay":
                    Play(o);
                    Reply(_state);
                    break;
                case "playerpause":
                    Pause(o);
                    Reply(_state);
                    break;
                case "playerplaypause":
                    if (_state == "playing") Pause(o); else Play(o);
                    Reply(_state);
                    break;
                case "playerstop":
                    Stop(o);
                    Reply(_state);
                    break;
                case "playernext":
                    Next(o, finished: false);
                    Reply(_state);
                    break;
                case "playerprevious":
                    if (_queue.Count > 0)
                        PlayIndex(o, _index > 0 ? _index - 1 : _repeat == "all" ? _queue.Count - 1 : 0);
                    Reply(_state);
                    break;

                // Volume and modes
                case "playervolume":
                    if (data == null || Str(data) == "")
                    {
                        Reply(_volume);
                        break;
                    }
                    var text = Str(data);
                    var amount = Int(data);
                    if (amount == null) { Error("volume must be a number"); break; }
                    _volume = Math.Max(0, Math.Min(100, text.StartsWith("+") || text.StartsWith("-") ? _volume + amount.Value : amount.Value));
                    StatusChanged(o);
                    break;
                case "playermute":
                    if (Str(data) == "")
                    {
                        Reply(_mute);
                        break;
                    }
                    _mute = Toggle(data, _mute);
                    StatusChanged(o);
                    break;
                case "playershuffle":
                    _shuffle = Toggle(data, _shuffle);
                    o.Add(new Outgoing { Line = Line("playershuffle", new { shuffle = _shuffle }) });
                    StatusChanged(o);
                    break;
                case "playerrepeat":
                    var mode = Str(data).ToLowerInvariant();
                    if (mode == "toggle") _repeat = _repeat == "none" ? "all" : _repeat == "all" ? "one" : "none";
                    else if (mode == "all" || mode == "one" || mode == "none") _repeat = mode;
                    else { Error("repeat must be all, one, none or toggle"); break; }
                    o.Add(new Outgoing { Line = Line("playerrepeat", new { repeat = _repeat }) });
                    StatusChanged(o);
                    break;
                case "playerautodj":
                    _autoDj = Toggle(data, _autoDj);
                    StatusChanged(o);
                    break;
                case "playerstatus":
                    Reply(Status());
                    break;
                case "playernavigateto":
                    _view = Str(data);
                    Console.WriteLine($"view: {_view}");
                    break;
                case "playerinitiatoraction":
                    Reply(RunAction(Str(data)));
                    break;

                // Now playing
                case "nowplayingtrack":
                    Reply(TrackInfo(Current));
                    break;
                case "nowplayingcover":
                    Reply(Current == null ? "" : Cover(Current));
                    break;
                case "nowplayingposition":
                    var seek = Int(data);
                    if (seek != null && Current != null)
                    {
                        SetPosition(Math.Max(0, Math.Min(seek.Value, Current.Duration)));
                        o.Add(new Outgoing { Line = Line("nowplayingposition", PositionInfo()) });
                    }
                    else Reply(PositionInfo());
                    break;
                case "nowplayingrating":
                    var rating = Dbl(data);
                    if (rating == null || rating < 0) Reply(Current?.Rating ?? 0);
                    else if (Current == null) Error("nothing is playing");
                    else SetRating(o, Current, rating.Value);
                    break;
                case "nowplayinglfmrating":
                    var love = Str(data).ToLowerInvariant();
                    if (love == "" || love == "-1") Reply(Current?.Loved == "L");
                    else if (Current == null) Error("nothing is playing");
                    else SetLove(o, Current, love);
                    break;
                case "nowplayingdetails":
                    Reply(Current == null ? new JObject() : Details(Current));
                    break;
                case "nowplayinglyrics":
                    Reply(new { lyrics = Current?.Lyrics ?? "" });
                    break;
                case "nowplayinglyrics_save":
                    if (Current == null) { Error("nothing is playing"); break; }
                    Current.Lyrics = Str(data);
                    o.Add(new Outgoing { Line = Line("nowplayinglyrics", new { lyrics = Current.Lyrics }) });
                    break;
                case "pluginversion":
                    Reply(_lib.PluginVersion);
                    break;
                case "plugininstanceid":
                    Reply(_lib.InstanceId);
                    break;

                // Now-playing list
                case "nowplayinglist":
                    Reply(QueuePage(Int(data?["offset"]) ?? 0, Int(data?["limit"]) ?? 500));
                    break;
                case "nowplayinglistplay":
                    var position = Int(data);
                    if (position == null || position < 1 || position > _queue.Count) Error("no such position");
                    else PlayIndex(o, position.Value - 1);
                    break;
                case "nowplayinglistremove":
                    var remove = Int(data);
                    if (remove == null || remove < 0 || remove >= _queue.Count) Error("no such index");
                    else RemoveAt(o, remove.Value);
                    break;
                case "nowplayinglistmove":
                    var from = Int(data?["from"]);
                    var to = Int(data?["to"]);
                    if (from == null || to == null || from < 0 || to < 0 || from >= _queue.Count || to >= _queue.Count) Error("no such index");
                    else Move(o, from.Value, to.Value);
                    break;
                case "nowplayinglistclear":
                    _queue.Clear();
                    _index = -1;
                    Stop(o);
                    o.Add(new Outgoing { Line = Line("nowplayingtrack", TrackInfo(null)) });
                    QueueChanged(o);
                    break;
                case "nowplayingqueue":
                    var paths = (data?["paths"] ?? data?["data"]) as JArray;
                    var tracks = paths?.Select(t => Find((string?)t)).Where(t => t != null).Select(t => t!).ToList() ?? new List<Track>();
                    if (tracks.Count == 0) { Error("no known path"); break; }
                    var where = Str(data?["action"] ?? data?["queue"]).ToLowerInvariant();
                    Insert(o, tracks, where == "next" || where == "now" ? "next" : "last", where == "now" || Str(data?["play"]) == "true");
                    Reply(new { success = true, total = _queue.Count });
                    break;
                case "libraryqueuetrack":
                    var track = Find(Str(data?["filePath"] ?? data?["path"]));
                    if (track == null) { Error("no known path"); break; }
                    var operation = Str(data?["operation"]).ToLowerInvariant();
                    Insert(o, new List<Track> { track }, operation == "last" ? "last" : "next", operation == "now");
                    break;

                // Library
                case "browsegenres":
                    Reply(Page(data, _lib.Tracks.GroupBy(t => t.Genre).OrderBy(g => g.Key)
                        .Select(g => (object)new { genre = g.Key, count = g.Count(), artistCount = g.Select(t => t.Artist).Distinct().Count() })));
                    break;
                case "browseartists":
                    Reply(Page(data, _lib.Tracks.GroupBy(t => t.Artist).OrderBy(g => g.Key).Select(g =>
                    {
                        int albums = g.Select(t => t.Album).Distinct().Count();
                        return (object)new { artist = g.Key, Artist = g.Key, count = g.Count(), Count = g.Count(), albumCount = albums, AlbumCount = albums };
                    })));
                    break;
                case "browsealbums":
                    Reply(Page(data, _lib.Tracks.GroupBy(t => new { t.Album, t.AlbumArtist }).OrderBy(g => g.Key.Album).Select(g =>
                    {
                        var year = g.First().Year;
                        return (object)new { album = g.Key.Album, Name = g.Key.Album, artist = g.Key.AlbumArtist, Artist = g.Key.AlbumArtist, year, Year = year, count = g.Count(), TrackCount = g.Count() };
                    })));
                    break;
                case "browsetracks":
                    Reply(Page(data, _lib.Tracks.Select(t => BrowseTrack(t))));
                    break;
                case "librarysetrating":
                    var rated = Find(Str(data?["path"]));
                    var stars = Dbl(data?["rating"]);
                    if (rated == null || stars == null) Error("path and rating are required");
                    else
                    {
                        SetRating(o, rated, stars.Value);
                        Reply(new { success = true, path = rated.Src, rating = rated.Rating });
                    }
                    break;
                case "librarysetlove":
                    var loved = Find(Str(data?["path"]));
                    if (loved == null) Error("no known path");
                    else
                    {
                        SetLove(o, loved, Str(data?["status"]).ToLowerInvariant());
                        Reply(new { success = true, path = loved.Src, loved = loved.Loved });
                    }
                    break;
                case "librarysubscribe":
                    s.Events.Clear();
                    foreach (var e in (data?["events"] as JArray) ?? new JArray()) s.Events.Add(e.ToString());
                    s.IncludeMetadata = (bool?)data?["includeMetadata"] ?? false;
                    Reply(new { success = true, subscribed = s.Events.ToArray() });
                    break;
                case "libraryunsubscribe":
                    s.Events.Clear();
                    Reply(new { success = true, message = "unsubscribed" });
                    break;
                case "library_play_album":
                case "library_queue_album":
                    var album = Str(data?["album"]);
                    var albumArtist = Str(data?["artist"]);
                    PlayOrQueue(o, context.StartsWith("library_play"), _lib.Tracks
                        .Where(t => t.Album == album && (albumArtist == "" || t.AlbumArtist == albumArtist || t.Artist == albumArtist))
                        .OrderBy(t => t.DiscNo).ThenBy(t => t.TrackNo).ToList(), Error);
                    break;
                case "library_play_artist":
                case "library_queue_artist":
                    var artist = Str(data?["artist"]);
                    PlayOrQueue(o, context.StartsWith("library_play"), _lib.Tracks
                        .Where(t => t.Artist == artist || t.AlbumArtist == artist)
                        .OrderBy(t => t.Year).ThenBy(t => t.Album).ThenBy(t => t.DiscNo).ThenBy(t => t.TrackNo).ToList(), Error);
                    break;

                // Playlists
                case "playlistlist":
                    Reply(_lib.Playlists.Select(pl => new { name = pl.Name, url = pl.Url, trackCount = pl.Tracks.Count }).ToArray());
                    break;
                case "playlistplay":
                case "playlistqueue":
                case "playlistqueuenext":
                    var playlist = FindPlaylist(Str(data));
                    if (playlist == null) { Error("no such playlist"); break; }
                    var listed = playlist.Tracks.Select(Find).Where(t => t != null).Select(t => t!).ToList();
                    if (context == "playlistplay") PlayOrQueue(o, true, listed, Error);
                    else if (listed.Count > 0) Insert(o, listed, context == "playlistqueuenext" ? "next" : "last", false);
                    break;
                case "playlist_tracks":
                    var shown = FindPlaylist(Str(data?["url"] ?? data));
                    if (shown == null) { Error("no such playlist"); break; }
                    var items = shown.Tracks.Select(Find).Where(t => t != null).Select(t => BrowseTrack(t!)).ToList();
                    Reply(new { url = shown.Url, offset = 0, limit = items.Count, total = items.Count, data = items });
                    break;

                default:
                    Error("unsupported context");
                    break;
            }
        }

        #endregion

        #region Player

        private Track? Current => _index >= 0 && _index < _queue.Count ? _queue[_index] : null;

        private int Position
        {
            get
            {
                if (Current == null) return 0;
                if (_state != "playing") return _positionMs;
                return Math.Min(Current.Duration, _positionMs + (int)(DateTime.UtcNow - _positionAt).TotalMilliseconds);
            }
        }

        private void SetPosition(int ms)
        {
            _positionMs = ms;
            _positionAt = DateTime.UtcNow;
        }

        private void Play(List<Outgoing> o)
        {
            if (_queue.Count == 0 || _state == "playing") return;
            if (Current == null)
            {
                PlayIndex(o, 0);
                return;
            }
            SetPosition(_positionMs);
            _state = "playing";
            StatusChanged(o);
        }

        private void Pause(List<Outgoing> o)
        {
            if (_state != "playing") return;
            SetPosition(Position);
            _state = "paused";
            StatusChanged(o);
        }

        private void Stop(List<Outgoing> o)
        {
            SetPosition(0);
            _state = "stopped";
            StatusChanged(o);
        }

        private void PlayIndex(List<Outgoing> o, int index)
        {
            _index = index;
            SetPosition(0);
            _state = "playing";
            o.Add(new Outgoing { Line = Line("nowplayingtrack", TrackInfo(Current)) });
            o.Add(new Outgoing { Line = Line("nowplayingposition", PositionInfo()) });
            StatusChanged(o);
        }

        /// <summary>
        /// Moves on after the track ends (finished) or on a skip: counts the play or the skip,
        /// then follows repeat, shuffle and AutoDJ.
        /// </summary>
        private void Next(List<Outgoing> o, bool finished)
        {
            var current = Current;
            if (current != null && (finished || _state == "playing"))
            {
                if (finished)
                {
                    current.PlayCount++;
                    current.LastPlayed = DateTime.UtcNow.ToString("o");
                }
                else current.SkipCount++;
                ToSubscribers(o, "playcountchanged", "libraryplaycountchanged", _ => new
                {
                    path = current.Src, timestamp = Now(), playcount = current.PlayCount,
                    skipcount = current.SkipCount, lastplayed = current.LastPlayed
                });
            }
            if (_queue.Count == 0) return;

            int next;
            bool added = false;
            if (finished && _repeat == "one") next = _index;
            else if (_shuffle && _queue.Count > 1) next = (_index + 1 + _random.Next(_queue.Count - 1)) % _queue.Count;
            else next = _index + 1;

            if (next >= _queue.Count)
            {
                if (_repeat == "all") next = 0;
                else if (_autoDj && _lib.Tracks.Count > 0)
                {
                    _queue.Add(_lib.Tracks[_random.Next(_lib.Tracks.Count)]);
                    added = true;
                }
                else
                {
                    Stop(o);
                    return;
                }
            }
            PlayIndex(o, next);
            if (added) QueueChanged(o);
        }

        private void Insert(List<Outgoing> o, List<Track> tracks, string where, bool play)
        {
            int at = where == "next" ? _index + 1 : _queue.Count;
            _queue.InsertRange(at, tracks);
            if (play) PlayIndex(o, at);
            else if (_index < 0) _index = 0;
            QueueChanged(o);
        }

        private void PlayOrQueue(List<Outgoing> o, bool play, List<Track> tracks, Action<string> error)
        {
            if (tracks.Count == 0)
            {
                error("nothing matched");
                return;
            }
            if (!play)
            {
                Insert(o, tracks, "last", false);
                return;
            }
            _queue.Clear();
            _queue.AddRange(tracks);
            PlayIndex(o, 0);
            QueueChanged(o);
        }

        private void RemoveAt(List<Outgoing> o, int index)
        {
            _queue.RemoveAt(index);
            if (index != _index)
            {
                if (index < _index) _index--;
                QueueChanged(o);
                return;
            }
            // The playing track was removed: the one that took its place (or the new last) is current.
            if (_queue.Count == 0)
            {
                _index = -1;
                Stop(o);
                o.Add(new Outgoing { Line = Line("nowplayingtrack", TrackInfo(null)) });
            }
            else if (_state == "playing") PlayIndex(o, Math.Min(index, _queue.Count - 1));
            else
            {
                _index = Math.Min(index, _queue.Count - 1);
                SetPosition(0);
                o.Add(new Outgoing { Line = Line("nowplayingtrack", TrackInfo(Current)) });
            }
            QueueChanged(o);
        }

        private void Move(List<Outgoing> o, int from, int to)
        {
            var track = _queue[from];
            _queue.RemoveAt(from);
            _queue.Insert(to, track);
            if (from == _index) _index = to;
            else if (from < _index && to >= _index) _index--;
            else if (from > _index && to <= _index) _index++;
            QueueChanged(o);
        }

        private void SetRating(List<Outgoing> o, Track track, double rating)
        {
            track.Rating = Math.Max(0, Math.Min(5, rating));
            ToSubscribers(o, "ratingchanged", "libraryratingchanged", _ => new { path = track.Src, timestamp = Now(), rating = track.Rating });
            if (track == Current) o.Add(new Outgoing { Line = Line("nowplayingrating", track.Rating) });
        }

        private void SetLove(List<Outgoing> o, Track track, string status)
        {
            track.Loved = status == "love" ? "L" : status == "ban" ? "B" : "";
            ToSubscribers(o, "tagchanged", "librarytagchanged", s => s.IncludeMetadata
                ? (object)new { path = track.Src, timestamp = Now(), artist = track.Artist, album = track.Album, title = track.Title, genre = track.Genre, year = track.Year, changes = new { loved = track.Loved } }
                : new { path = track.Src, timestamp = Now(), changes = new { loved = track.Loved } });
            if (track == Current) o.Add(new Outgoing { Line = Line("nowplayinglfmrating", track.Loved == "L") });
        }

        /// <summary>Runs an initiator-action script; the stand-in knows sndKeys(keys) and delay(ms).</summary>
        private object RunAction(string script)
        {
            var match = Regex.Match(script, @"^\s*(\w+)\s*\((.*)\)\s*$");
            if (!match.Success) return new { success = false, message = $"cannot parse '{script}'" };
            if (match.Groups[1].Value.Equals("delay", StringComparison.OrdinalIgnoreCase) && int.TryParse(match.Groups[2].Value.Trim(), out var ms))
            {
                Thread.Sleep(ms);
                return new { success = true, message = $"waited {ms} ms" };
            }
            if (!match.Groups[1].Value.Equals("sndKeys", StringComparison.OrdinalIgnoreCase))
                return new { success = false, message = $"unknown command {match.Groups[1].Value}" };
            Console.WriteLine($"keys: {match.Groups[2].Value}");
            return new { success = true, message = $"sent keys {match.Groups[2].Value.Trim()}" };
        }

        private void Tick()
        {
            var o = new List<Outgoing>();
            lock (_lock)
            {
                if (_state == "playing" && Current != null && Position >= Current.Duration) Next(o, finished: true);
                if (DateTime.UtcNow - _lastBroadcast >= BroadcastInterval)
                {
                    _lastBroadcast = DateTime.UtcNow;
                    // Clients that asked for no broadcasts get the status instead of the position.
                    foreach (var s in _sessions)
                        o.Add(new Outgoing { To = s, Line = s.NoBroadcast ? Line("playerstatus", Status()) : Line("nowplayingposition", PositionInfo()) });
                }
            }
            Deliver(o);
        }

        #endregion

        #region Replies

        private void StatusChanged(List<Outgoing> o)
        {
            o.Add(new Outgoing { Line = Line("playerstatus", Status()) });
            o.Add(new Outgoing { Line = Line("playerstate", new { state = _state, shuffle = _shuffle, repeat = _repeat, scrobble = false }) });
            o.Add(new Outgoing { Line = Line("volume", new { volume = _volume, mute = _mute }) });
        }

        private void QueueChanged(List<Outgoing> o) =>
            o.Add(new Outgoing { Line = Line("nowplayinglistchanged", QueuePage(0, _queue.Count)) });

        private void ToSubscribers(List<Outgoing> o, string evt, string context, Func<Session, object> payload)
        {
            foreach (var s in _sessions.Where(s => s.Events.Contains(evt)))
                o.Add(new Outgoing { To = s, Line = Line(context, payload(s)) });
        }

        private object Status() => new
        {
            playerstate = _state,
            playervolume = _volume,
            playermute = _mute ? "on" : "off",
            playershuffle = _shuffle ? "on" : "off",
            playerrepeat = _repeat,
            playerautodj = _autoDj
        };

        private object PositionInfo() => new { current = Position, total = Current?.Duration ?? 0, position = Position };

        private static object TrackInfo(Track? t) => t == null ? new JObject() : (object)new
        {
            title = t.Title, artist = t.Artist, album = t.Album, albumArtist = t.AlbumArtist, year = t.Year,
            genre = t.Genre, path = t.Src, duration = t.Duration, rating = t.Rating, bitrate = t.Bitrate,
            format = t.Format, trackNo = t.TrackNo, discNo = t.DiscNo, playCount = t.PlayCount
        };

        private static object Details(Track t) => new
        {
            title = t.Title, artist = t.Artist, album = t.Album, albumArtist = t.AlbumArtist, year = t.Year,
            genre = t.Genre, path = t.Src, duration = t.Duration, rating = t.Rating, loved = t.Loved,
            bitrate = t.Bitrate, format = t.Format, trackNo = t.TrackNo, discNo = t.DiscNo,
            playCount = t.PlayCount, skipCount = t.SkipCount, lastPlayed = t.LastPlayed, dateAdded = t.DateAdded
        };

        private static object BrowseTrack(Track t) => new
        {
            src = t.Src, title = t.Title, artist = t.Artist, album = t.Album, album_artist = t.AlbumArtist,
            genre = t.Genre, year = t.Year, trackno = t.TrackNo, trackNo = t.TrackNo, disc = t.DiscNo,
            duration = t.Duration, rating = t.Rating, bitrate = t.Bitrate, format = t.Format,
            playCount = t.PlayCount, skipCount = t.SkipCount, lastPlayed = t.LastPlayed, dateAdded = t.DateAdded, loved = t.Loved
        };

        private static object Page(JToken? request, IEnumerable<object> all)
        {
            var list = all.ToList();
            int offset = Math.Max(0, Int(request?["offset"]) ?? 0);
            int limit = Math.Max(0, Int(request?["limit"]) ?? list.Count);
            return new { offset, limit, total = list.Count, data = list.Skip(offset).Take(limit).ToList() };
        }

        private object QueuePage(int offset, int limit)
        {
            offset = Math.Max(0, offset);
            return new
            {
                offset, limit, total = _queue.Count, playingIndex = _index,
                data = _queue.Skip(offset).Take(Math.Max(0, limit)).Select((t, i) => new
                {
                    title = t.Title, artist = t.Artist, album = t.Album, path = t.Src, position = offset + i + 1, duration = t.Duration
                }).ToList()
            };
        }

        /// <summary>A blank square PNG in a colour drawn from the album, base64-encoded.</summary>
        private string Cover(Track t)
        {
            var key = t.AlbumArtist + "\n" + t.Album;
            if (_covers.TryGetValue(key, out var cached)) return cached;
            int hash = key.Aggregate(17, (h, c) => h * 31 + c);
            return _covers[key] = Convert.ToBase64String(Png(64, (byte)(96 + (hash & 0x7F)), (byte)(96 + ((hash >> 8) & 0x7F)), (byte)(96 + ((hash >> 16) & 0x7F))));
        }

        /// <summary>An 8-bit RGB PNG of one colour: signature, IHDR, one zlib IDAT, IEND.</summary>
        private static byte[] Png(int size, byte r, byte g, byte b)
        {
            var pixels = new byte[size * (1 + size * 3)];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int i = y * (1 + size * 3) + 1 + x * 3;
                    pixels[i] = r;
                    pixels[i + 1] = g;
                    pixels[i + 2] = b;
                }

            var zlib = new MemoryStream();
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x9C);
            using (var deflate = new DeflateStream(zlib, CompressionMode.Compress, true)) deflate.Write(pixels, 0, pixels.Length);
            uint a1 = 1, a2 = 0;
            foreach (var p in pixels)
            {
                a1 = (a1 + p) % 65521;
                a2 = (a2 + a1) % 65521;
            }
            zlib.Write(BigEndian((a2 << 16) | a1), 0, 4);

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var header = BigEndian((uint)size).Concat(BigEndian((uint)size)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray();
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", zlib.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = 0xFFFFFFFF;
            foreach (var v in body)
            {
                crc ^= v;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            png.Write(BigEndian((uint)data.Length), 0, 4);
            png.Write(body, 0, body.Length);
            png.Write(BigEndian(~crc), 0, 4);
        }

        private static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        #endregion

        #region Helpers

        private Track? Find(string? path) => path != null && _byPath.TryGetValue(path, out var t) ? t : null;

        private Playlist? FindPlaylist(string key) =>
            _lib.Playlists.FirstOrDefault(p => p.Url.Equals(key, StringComparison.OrdinalIgnoreCase))
            ?? _lib.Playlists.FirstOrDefault(p => p.Name.Equals(key, StringComparison.OrdinalIgnoreCase));

        private static string Now() => DateTime.UtcNow.ToString("o");

        private static string Str(JToken? t) => t == null || t.Type == JTokenType.Null ? "" : t.ToString();

        private static double? Dbl(JToken? t) =>
            t != null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) ? t.Value<double>()
            : double.TryParse(Str(t), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

        private static int? Int(JToken? t) => Dbl(t) is double d ? (int)Math.Round(d) : null;

        /// <summary>"toggle" (or nothing) flips the value; a bool or "true"/"false" sets it.</summary>
        private static bool Toggle(JToken? t, bool current) =>
            bool.TryParse(Str(t), out var value) ? value : !current;

        #endregion
    }
}
