/*
 * Keeps a line-based JSON link to a remote player over TCP, using UTF-8 without a byte order mark
 * and CRLF line ends. ConnectAsync runs one attempt at a time: it opens the socket, moves the
 * state manager from Connecting to Authenticating, starts a background thread that reads lines,
 * and sends a three-packet handshake. Once the handshake is sent, the state becomes Connected, a
 * 30-second ping timer starts, and commands queued while offline are sent. Outgoing messages share
 * one write lock, and while the link is down SendMessageAsync queues them. Disconnect tears the
 * streams down under a lock and either cancels reconnection or hands the lost target to the
 * reconnection manager. The volatile _isConnected flag is what every path checks to tell whether
 * the socket is live.
 */
using Timer = System.Threading.Timer;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RemoteViewer.Protocol;
using NLog;

namespace RemoteViewer.Networking
{
    /// <summary>
    /// TCP client for communicating with MusicBeeRemote Portable Edition
    /// </summary>
    public class SocketClient : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private TcpClient? _client;
        private NetworkStream? _stream;
        /// <summary>
        /// ReceiveLoop compares the reader it was started with against this field to tell whether
        /// its connection is still the live one; Disconnect and a new connect both change it, which
        /// ends that old loop.
        /// </summary>
        private StreamReader? _reader;
        private StreamWriter? _writer;
        // One write at a time: a StreamWriter throws when a second async write starts before the
        // first has finished, and SendMessageAsync then drops the link.
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        // One connect at a time: a second connect at start-up would dispose the first's TcpClient
        // or start a second receive thread on the same link.
        private readonly SemaphoreSlim _connectLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Joined for at most 200 ms by Disconnect and then dropped; a new one is created per
        /// connection.
        /// </summary>
        private Thread? _receiveThread;
        /// <summary>
        /// Its token is passed to every receive loop and cancelled by Dispose, so loops stop even
        /// if the flag check has not yet failed.
        /// </summary>
        private CancellationTokenSource? _disposeCts = new CancellationTokenSource();

        /// <summary>
        /// Raw socket flag, set once the streams exist and before the handshake, and cleared first
        /// thing in Disconnect; the public IsConnected property reads the state manager instead,
        /// which only reports Connected after the handshake.
        /// </summary>
        private volatile bool _isConnected;
        /// <summary>
        /// Read without a lock by ThrowIfDisposed and by Dispose's first check; Dispose checks it
        /// again inside _disposeLock.
        /// </summary>
        private bool _disposed;
        private readonly object _disposeLock = new object();
        private readonly object _connectionInfoLock = new object(); // Protects _currentHost and _currentPort

        // State machine for connection management
        private readonly ConnectionStateManager _stateManager;
        /// <summary>
        /// Receives one RecordPacket call per non-blank line read by ReceiveLoop.
        /// </summary>
        private readonly ConnectionHealth _connectionHealth;
        /// <summary>
        /// Disconnect calls CancelReconnection on deliberate disconnects and OnConnectionLost with
        /// the last target when a lost link may be retried.
        /// </summary>
        private readonly ReconnectionManager _reconnectionManager;

        /// <summary>
        /// Target of the latest attempt; unlike _connectedHost it is not cleared by Disconnect, so
        /// the reconnect path can still read it.
        /// </summary>
        private string? _currentHost;
        private int _currentPort;

        // Heartbeat timer
        private Timer? _heartbeatTimer;
        private readonly object _heartbeatLock = new object();
        /// <summary>
        /// _lastPingTime, _lastPongTime and _missedPongs are read and written under _heartbeatLock
        /// by both the timer callback and the receive thread.
        /// </summary>
        private DateTime _lastPingTime;
        private DateTime _lastPongTime;
        /// <summary>
        /// Incremented by the timer only when more than 100 seconds have passed since the last
        /// pong; reset to 0 by every pong.
        /// </summary>
        private int _missedPongs;

        // Network monitoring
        private long _totalBytesReceived;
        /// <summary>
        /// Starts as DateTime.MinValue, which ReceiveLoop treats as no previous line, so the first
        /// line yields no rate.
        /// </summary>
        private DateTime _lastBytesReceivedTime;
        /// <summary>
        /// Rate based on one line only (its size over the gap since the line before), not a running
        /// average.
        /// </summary>
        private double _currentBytesPerSecond;
        private readonly object _statsLock = new object();

        // Command queue for offline resilience
        private readonly CommandQueue _commandQueue;
        /// <summary>
        /// Read by SendMessageAsync when the link is down or a write fails; false makes such
        /// messages be dropped rather than queued.
        /// </summary>
        private bool _enableQueueing = true;

        // Store the actual host/port we connected to (for display and reconnection)
        private string? _connectedHost;
        /// <summary>
        /// Set after the TCP connect succeeds, before the handshake; zeroed together with
        /// _connectedHost by Disconnect.
        /// </summary>
        private int _connectedPort;

        // Events
        public event EventHandler<string>? MessageReceived;
        /// <summary>
        /// Raised from OnStateChanged and also directly by Disconnect and by the skip-handshake
        /// path in ConnectLockedAsync.
        /// </summary>
        public event EventHandler<bool>? ConnectionChanged; // true = connected, false = disconnected
        public event EventHandler<NetworkActivityEventArgs>? NetworkActivity;
        public event EventHandler<ConnectionStateChangedEventArgs>? StateChanged;
        public event EventHandler<CommandQueuedEventArgs>? CommandQueued;
        public event EventHandler<CommandsSentEventArgs>? QueueProcessed;
        public event EventHandler? Connected;
        public event EventHandler? Disconnected;
        public event EventHandler<ErrorEventArgs>? ErrorOccurred;

        /// <summary>
        /// Whether the socket is currently connected
        /// </summary>
        public bool IsConnected => _stateManager.IsConnected;

        /// <summary>
        /// Current connection state from state manager
        /// </summary>
        public ConnectionState ConnectionState => _stateManager.CurrentState;

        /// <summary>
        /// Access to the state manager
        /// </summary>
        public ConnectionStateManager StateManager => _stateManager;

        /// <summary>
        /// Connection health monitoring
        /// </summary>
        public ConnectionHealth ConnectionHealth => _connectionHealth;

        /// <summary>
        /// Reconnection manager
        /// </summary>
        public ReconnectionManager ReconnectionManager => _reconnectionManager;

        /// <summary>
        /// Total bytes received since connection started
        /// </summary>
        public long TotalBytesReceived => _totalBytesReceived;

        /// <summary>
        /// Current estimated network bandwidth in bytes/second
        /// </summary>
        public double CurrentBytesPerSecond => _currentBytesPerSecond;

        /// <summary>
        /// Command queue for offline resilience
        /// </summary>
        public CommandQueue CommandQueue => _commandQueue;

        /// <summary>
        /// Whether command queueing is enabled (when offline)
        /// </summary>
        public bool EnableQueueing
        {
            get => _enableQueueing;
            set => _enableQueueing = value;
        }

        /// <summary>
        /// Number of commands currently in the queue
        /// </summary>
        public int QueuedCommandCount => _commandQueue.Count;

        /// <summary>
        /// The remote endpoint string (IP:Port) of the connected device
        /// </summary>
        public string? RemoteEndpoint
        {
            get
            {
                // The stored host string takes precedence, so the text matches what the caller
                // passed (a hostname stays a hostname).
                if (_connectedHost != null)
                    return $"{_connectedHost}:{_connectedPort}";

                // Fallback to the socket's resolved endpoint; after Disconnect both the host and
                // the client are null, so this yields null.
                return _client?.Client?.RemoteEndPoint?.ToString();
            }
        }

        /// <summary>
        /// Builds the collaborators once per client; the reconnection manager gets this instance
        /// and the shared state manager, and the queue is created with a maximum size of 100.
        /// </summary>
        public SocketClient()
        {
            _stateManager = new ConnectionStateManager();
            _connectionHealth = new ConnectionHealth();
            _reconnectionManager = new ReconnectionManager(this, _stateManager);
            _commandQueue = new CommandQueue(maxQueueSize: 100);

            // Subscribe to state changes
            _stateManager.StateChanged += OnStateChanged;

            // Subscribe to queue events for UI notifications
            _commandQueue.CommandQueued += (s, e) => CommandQueued?.Invoke(this, e);
            // Queue events are re-raised with this client as the sender so listeners only need to
            // subscribe here.
            _commandQueue.CommandsSent += (s, e) => QueueProcessed?.Invoke(this, e);
        }

        /// <summary>
        /// Maps state transitions to the older events: entering Connected raises Connected and
        /// ConnectionChanged(true), leaving Connected raises Disconnected and
        /// ConnectionChanged(false), and moves between other states raise only StateChanged.
        /// </summary>
        private void OnStateChanged(object? sender, ConnectionStateChangedEventArgs e)
        {
            StateChanged?.Invoke(this, e);

            // Fire legacy events for compatibility
            if (e.NewState == ConnectionState.Connected)
            {
                Connected?.Invoke(this, EventArgs.Empty);
                ConnectionChanged?.Invoke(this, true);
            }
            else if (e.OldState == ConnectionState.Connected)
            {
                Disconnected?.Invoke(this, EventArgs.Empty);
                ConnectionChanged?.Invoke(this, false);
            }
        }

        /// <summary>
        /// Connect to MusicBee server asynchronously
        /// </summary>
        /// <param name="host">Server IP or hostname</param>
        /// <param name="port">Server port</param>
        /// <param name="skipHandshake">Skip protocol handshake (for debugging)</param>
        /// <returns>True if connection successful</returns>
        public async Task<bool> ConnectAsync(string host, int port, bool skipHandshake = false)
        {
            // Checked before taking the lock, so a disposed client fails fast instead of queueing
            // on _connectLock.
            ThrowIfDisposed();

            // Held for the whole attempt, including the TCP connect and handshake, so a second
            // caller waits and then sees the finished result.
            await _connectLock.WaitAsync();
            try
            {
                // A connect to the target already connected keeps that link.
                if (_isConnected && _connectedHost == host && _connectedPort == port)
                {
                    // A call for the same host and port while the socket is up returns true
                    // without touching the socket; a different port or host falls through and
                    // replaces the link.
                    return true;
                }

                return await ConnectLockedAsync(host, port, skipHandshake);
            }
            finally
            {
                _connectLock.Release();
            }
        }

        /// <summary>
        /// Runs only under _connectLock. Any failure is logged, moves the state to Error where an
        /// exception was caught, raises ErrorOccurred and ends with a non-reconnecting Disconnect;
        /// the method returns false rather than throwing.
        /// </summary>
        private async Task<bool> ConnectLockedAsync(string host, int port, bool skipHandshake)
        {
            if (_isConnected)
            {
                // An old link is closed without auto-reconnect so that the reconnection manager is
                // not pointed back at the previous target while a new one is being opened.
                Disconnect(allowAutoReconnect: false);
            }

            try
            {
                Logger.Info("========================================");
                Logger.Info($"CONNECTION ATTEMPT: {host}:{port}");
                Logger.Info("========================================");
                Logger.Debug("Socket options: NoDelay=true, ReceiveTimeout=30s, SendTimeout=5s");

                // Recorded before the socket opens so that a later lost-link Disconnect can pass
                // this target to the reconnection manager.
                lock (_connectionInfoLock)
                {
                    _currentHost = host;
                    _currentPort = port;
                }

                // Transition to connecting state
                _stateManager.TransitionTo(ConnectionState.Connecting, $"Connecting to {host}:{port}");

                // Create and connect socket with enhanced options
                _client?.Dispose();
                _client = new TcpClient();
                _client.NoDelay = true; // Disable Nagle's algorithm for lower latency
                // ReceiveTimeout applies to synchronous reads; ReceiveLoop's ReadLine is
                // synchronous, so 30 seconds with no incoming data makes it throw IOException,
                // which the loop treats as a lost connection.
                _client.ReceiveTimeout = 30000; // 30 second timeout (for idle connections)
                _client.SendTimeout = 5000; // 5 second timeout

                // A refused or unreachable host throws SocketException here, before _isConnected
                // is set, so the catch's Disconnect returns early and the TcpClient is disposed by
                // the next attempt's _client?.Dispose().
                await _client.ConnectAsync(host, port);

                // Store the actual host/port we successfully connected to
                _connectedHost = host;
                _connectedPort = port;

                Logger.Info($"TCP CONNECTED to {host}:{port}");

                // Don't transition to Connected yet - wait for handshake to complete
                _stateManager.TransitionTo(ConnectionState.Authenticating, "TCP connected, authenticating");

                // Get stream and create reader/writer
                _stream = _client.GetStream();
                // No byte order mark, so the first handshake line starts directly with its JSON
                // rather than with the encoding preamble.
                var utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
                _reader = new StreamReader(_stream, utf8NoBom);
                _writer = new StreamWriter(_stream, utf8NoBom);
                // Each WriteLineAsync pushes its line to the socket at once; without it handshake
                // packets could sit in the writer's buffer through the delays between them.
                _writer.AutoFlush = true;
                // The +2 added to byte counts in SendMessageAsync and ReceiveLoop accounts for
                // these two characters.
                _writer.NewLine = "\r\n"; // Windows line endings

                // Must be set before the receive thread starts: the loop's current() check
                // requires it and would end at once otherwise.
                _isConnected = true;

                // Start receive thread, reading this connection's reader only
                var reader = _reader;
                // The reader is captured as a local so the loop keeps reading this connection's
                // reader even after a later connect replaces _reader.
                _receiveThread = new Thread(() => ReceiveLoop(reader, _disposeCts!.Token))
                {
                    IsBackground = true,
                    Name = "SocketClient.ReceiveLoop"
                };
                _receiveThread.Start();

                // Send initial handshake
                if (!skipHandshake)
                {
                    try
                    {
                        // Handshake writes run while the receive thread is already reading, so
                        // replies can arrive before all three packets are sent.
                        await SendHandshakeAsync();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Handshake failed during connection");
                        // A failed handshake closes the link without reconnecting, and the attempt
                        // reports false.
                        Disconnect(allowAutoReconnect: false);
                        return false;
                    }
                }
                else
                {
                    // This path never moves the state to Connected, starts no heartbeat and sends
                    // no queued commands; it only raises the two older events directly.
                    Logger.Info("Skipping handshake (debug mode)");
                    ConnectionChanged?.Invoke(this, true);
                    Connected?.Invoke(this, EventArgs.Empty);
                }

                Logger.Info("Connected successfully");
                // SendHandshakeAsync returns without throwing when the link drops between packets,
                // so true here means the TCP connect succeeded and no handshake write threw.
                return true;
            }
            catch (SocketException ex)
            {
                // The three catch blocks handle socket, IO and other exceptions identically; they
                // are split only for the log text.
                Logger.Error(ex, $"Socket connection failed to {host}:{port}");
                _stateManager.TransitionTo(ConnectionState.Error, "Connection failed", ex);
                ErrorOccurred?.Invoke(this, new ErrorEventArgs(ex));
                Disconnect(allowAutoReconnect: false);
                return false;
            }
            catch (IOException ex)
            {
                Logger.Error(ex, "IO error during connection");
                _stateManager.TransitionTo(ConnectionState.Error, "Connection failed", ex);
                ErrorOccurred?.Invoke(this, new ErrorEventArgs(ex));
                Disconnect(allowAutoReconnect: false);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unexpected error during connection");
                _stateManager.TransitionTo(ConnectionState.Error, "Connection failed", ex);
                ErrorOccurred?.Invoke(this, new ErrorEventArgs(ex));
                Disconnect(allowAutoReconnect: false);
                return false;
            }
        }

        /// <summary>
        /// Send initial handshake to establish protocol communication
        /// </summary>
        private async Task SendHandshakeAsync()
        {
            // Sends the player, protocol and init packets in that order with 100 ms pauses,
            // checking _isConnected after each of the first two. Only after the third is sent does
            // the state become Connected and the heartbeat and queue drain start.
            try
            {
                Logger.Info("========================================");
                Logger.Info("PROTOCOL HANDSHAKE STARTING");
                Logger.Info("========================================");

                // Brief delay before starting the handshake
                await Task.Delay(250);

                // Snapshot of the writer so a concurrent Disconnect nulling the field cannot cause
                // a null dereference partway through the handshake.
                var writer = _writer;
                if (writer == null || !_isConnected)
                {
                    Logger.Warn("Connection lost before handshake");
                    return;
                }

                // Packet 0: Player identification
                string playerMessage = "{\"context\":\"player\",\"data\":\"android\"}";
                Logger.Info($">>> SEND [Packet 0 - Player]: {playerMessage}");
                // Handshake packets go through WriteLineAsync so they cannot interleave with pings
                // or other messages written at the same time.
                await WriteLineAsync(writer, playerMessage);
                // The pauses space the packets out; if the link drops meanwhile, the checks that
                // follow stop the handshake early.
                await Task.Delay(100);

                if (!_isConnected)
                {
                    Logger.Warn("Disconnected after player message");
                    return;
                }

                // Packet 1: Protocol negotiation
                // no_broadcast set to false so we receive nowplayingposition updates
                string protocolMessage = "{\"context\":\"protocol\",\"data\":{\"protocol_version\":4,\"no_broadcast\":false}}";
                Logger.Info($">>> SEND [Packet 1 - Protocol]: {protocolMessage}");
                await WriteLineAsync(writer, protocolMessage);
                await Task.Delay(100);

                if (!_isConnected)
                {
                    Logger.Warn("Disconnected after protocol message");
                    return;
                }

                // Packet 2: Initialization
                string initMessage = "{\"context\":\"init\",\"data\":null}";
                Logger.Info($">>> SEND [Init]: {initMessage}");
                // The third packet is not followed by a connection check; the state moves to
                // Connected as soon as this write completes.
                await WriteLineAsync(writer, initMessage);

                Logger.Info("========================================");
                Logger.Info("HANDSHAKE COMPLETE - Connected!");
                Logger.Info("========================================");

                // NOW we're fully connected - transition to Connected state
                _stateManager.TransitionTo(ConnectionState.Connected, "Handshake completed");

                // Start heartbeat timer
                StartHeartbeat();

                // Process any queued commands
                _ = Task.Run(async () =>
                {
                    await Task.Delay(500); // Small delay to ensure connection is stable
                    // Runs on the thread pool 500 ms after the handshake and is not awaited, so
                    // ConnectAsync returns before queued commands are sent; ProcessQueuedCommands
                    // catches its own errors.
                    await ProcessQueuedCommands();
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Handshake failed");
                // Rethrown so ConnectLockedAsync can disconnect and return false; the handshake
                // itself leaves the state unchanged on failure.
                throw; // Re-throw to be caught by ConnectAsync
            }
        }

        /// <summary>
        /// Process commands that were queued while offline
        /// </summary>
        private async Task<int> ProcessQueuedCommands()
        {
            // Returns the count reported by the queue, or 0 when the queue is empty or processing
            // throws.
            if (_commandQueue.IsEmpty)
                return 0;

            Logger.Info($"Processing {_commandQueue.Count} queued commands...");

            try
            {
                int sent = await _commandQueue.ProcessQueue(async (message) =>
                {
                    // The writer is re-read for each queued message, so a disconnect partway
                    // through skips the remaining writes instead of writing to a closed stream.
                    var writer = _writer;
                    if (_isConnected && writer != null)
                    {
                        // Unlike SendMessageAsync, this path does no leading-character trimming,
                        // byte accounting or timing.
                        string json = message.ToJson();
                        await WriteLineAsync(writer, json);
                        Logger.Debug($"Sent queued command: {message.Context}");
                    }
                });

                if (sent > 0)
                {
                    Logger.Info($"Successfully processed {sent} queued commands");
                }
                return sent;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error processing queued commands");
                return 0;
            }
        }

        /// <summary>
        /// Start the heartbeat timer
        /// </summary>
        private void StartHeartbeat()
        {
            // Stopping first means a repeated start never leaves an earlier timer running
            // alongside the new one.
            StopHeartbeat();

            _missedPongs = 0;
            _lastPingTime = DateTime.UtcNow;
            // Both times are reset to now so the first tick measures silence from the moment the
            // handshake finished, not from an earlier connection.
            _lastPongTime = DateTime.UtcNow;

            // The callback runs on a thread-pool thread, 30 seconds after start and every 30
            // seconds after that.
            _heartbeatTimer = new Timer(SendHeartbeatPing, null,
                TimeSpan.FromSeconds(30), // First ping after 30 seconds
                TimeSpan.FromSeconds(30)); // Then every 30 seconds

            Logger.Info("Heartbeat timer started (30 second interval)");
        }

        /// <summary>
        /// Stop the heartbeat timer
        /// </summary>
        private void StopHeartbeat()
        {
            // Also called from Disconnect; disposing the timer stops further ticks, though a tick
            // already running can still finish.
            if (_heartbeatTimer != null)
            {
                _heartbeatTimer.Dispose();
                _heartbeatTimer = null;
                Logger.Info("Heartbeat timer stopped");
            }
        }

        /// <summary>
        /// Send heartbeat ping (called by timer)
        /// </summary>
        private void SendHeartbeatPing(object? state)
        {
            // The timer callback must be synchronous, so the async work is started and not
            // awaited; SendHeartbeatPingAsync catches its own exceptions.
            _ = SendHeartbeatPingAsync();
        }

        /// <summary>
        /// Send heartbeat ping asynchronously
        /// </summary>
        private async Task SendHeartbeatPingAsync()
        {
            try
            {
                // A tick that fires after a disconnect does nothing.
                if (!_isConnected || _writer == null)
                    return;

                bool shouldDisconnect = false;

                // The decision is made under the lock and acted on after it, so Disconnect's own
                // locking and teardown never run while _heartbeatLock is held.
                lock (_heartbeatLock)
                {
                    // Check for missed pongs - allow 3 missed pongs before disconnecting
                    if (_missedPongs >= 3)
                    {
                        Logger.Warn($"Connection timeout - missed {_missedPongs} pongs");
                        // Worked trace with pings every 30 s and no pong after t=0: ticks at 30,
                        // 60 and 90 s see no more than 100 s of silence; 120, 150 and 180 s each
                        // add a miss; the tick at 210 s sees 3 misses and disconnects.
                        shouldDisconnect = true;
                    }
                    else
                    {
                        var timeSinceLastPong = DateTime.UtcNow - _lastPongTime;
                        if (timeSinceLastPong > TimeSpan.FromSeconds(100))
                        {
                            Logger.Warn($"No pong received for {timeSinceLastPong.TotalSeconds:F0} seconds");
                            // Only one miss is counted per tick, no matter how long the silence
                            // has lasted.
                            _missedPongs++;
                        }

                        // Send ping
                        _lastPingTime = DateTime.UtcNow;
                    }
                }

                if (shouldDisconnect)
                {
                    // A heartbeat timeout counts as a lost link, so auto-reconnect to the last
                    // target is allowed.
                    Disconnect(allowAutoReconnect: true);
                    return;
                }

                var pingMessage = new SocketMessage("ping", null);
                // The ping goes through the normal send path, so a failed write also queues it or
                // drops it and disconnects as described in SendMessageAsync.
                await SendMessageAsync(pingMessage);
                Logger.Debug("Heartbeat ping sent");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error sending heartbeat ping");
            }
        }

        /// <summary>
        /// Every write in this class goes through here, so handshake packets, pings, queued
        /// commands and normal messages are written one whole line at a time.
        /// </summary>
        private async Task WriteLineAsync(StreamWriter writer, string line)
        {
            await _writeLock.WaitAsync();
            try
            {
                await writer.WriteLineAsync(line);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        /// <summary>
        /// Send a message to the server
        /// </summary>
        public async Task SendMessageAsync(SocketMessage message)
        {
            // A snapshot of the writer is taken once; the flag and the snapshot together decide
            // whether to write or to queue.
            var writer = _writer;
            if (!_isConnected || writer == null)
            {
                // Queue the command if enabled and it's not a real-time command
                if (_enableQueueing && !_commandQueue.IsRealTimeCommand(message.Context))
                {
                    Logger.Warn($"Not connected - queueing command: {message.Context}");
                    // Queued only when queueing is enabled and the queue does not classify the
                    // context as real-time; otherwise the message is dropped with a warning.
                    _commandQueue.Enqueue(message, false);
                }
                else
                {
                    Logger.Warn($"Cannot send message - not connected and queueing disabled/not applicable for: {message.Context}");
                }
                return;
            }

            var sw = Stopwatch.StartNew();

            try
            {
                var json = message.ToJson();
                // Strips these leading characters so the line starts with the JSON itself.
                json = json.TrimStart('\uFEFF', '\u200B', '\uFFFE');
                // The +2 counts the CRLF added by WriteLineAsync; for example "{}" is 2 bytes plus
                // 2, so 4 bytes are recorded.
                int byteCount = Encoding.UTF8.GetByteCount(json) + 2;

                Logger.Info($">>> SEND [{message.Context}]: {json}");
                await WriteLineAsync(writer, json);

                sw.Stop();
                // Bytes are recorded only after a successful write; a failed send adds nothing.
                callevo.Services.DiagnosticsService.Instance.RecordBytesSent(byteCount);
                Logger.Debug($"SEND_TIMING: {message.Context} sent in {sw.ElapsedMilliseconds}ms ({byteCount} bytes)");
            }
            catch (Exception ex)
            {
                sw.Stop();
                Logger.Error(ex, $"Failed to send message: {message.Context} after {sw.ElapsedMilliseconds}ms");

                // Queue the command if connection was lost during send
                if (_enableQueueing && !_commandQueue.IsRealTimeCommand(message.Context))
                {
                    Logger.Info($"Send failed - queueing command: {message.Context}");
                    _commandQueue.Enqueue(message, false);
                }

                // A failed write is treated as a deliberate close: any pending reconnection is
                // cancelled, and only the queued copy of the message survives.
                Disconnect(allowAutoReconnect: false);
            }
        }

        /// <summary>
        /// Background thread loop to receive messages from server
        /// </summary>
        private void ReceiveLoop(StreamReader reader, CancellationToken cancellationToken)
        {
            // A loop whose connection has been replaced leaves the new one alone.
            bool current() => _isConnected && _reader == reader;

            // current() is checked before the loop, after each failure and in the finally block,
            // so a loop whose connection was replaced or closed never disconnects the new one.
            try
            {
                // Short pause before the first read, while the handshake starts on the connecting
                // thread.
                Thread.Sleep(200);

                while (current() && !cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Blocks until a full line arrives; returns null when the remote side
                        // closes, and throws IOException on a receive timeout or reset, or when
                        // Disconnect closes the stream underneath it.
                        string? line = reader.ReadLine();

                        if (line == null)
                        {
                            // Connection closed
                            if (current())
                            {
                                Logger.Info("Connection closed by server");
                                // A clean close from the server is treated as a lost link, so
                                // auto-reconnect is allowed.
                                Disconnect(allowAutoReconnect: true);
                            }
                            break;
                        }

                        // Blank lines are skipped entirely: they are not counted, not raised and
                        // do not refresh connection health.
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            // Track bandwidth
                            int packetSize = Encoding.UTF8.GetByteCount(line) + 2;
                            long totalBytesReceived;
                            double currentBytesPerSecond;
                            
                            // Totals and rate are copied out under the lock so the event below
                            // reports a consistent pair.
                            lock (_statsLock)
                            {
                                _totalBytesReceived += packetSize;
                                totalBytesReceived = _totalBytesReceived;

                                // Calculate instantaneous speed
                                var now = DateTime.UtcNow;
                                if (_lastBytesReceivedTime != DateTime.MinValue)
                                {
                                    // Example: a 1000-byte line arriving 0.5 s after the previous
                                    // one gives 1000 / 0.5 = 2000 bytes per second.
                                    double interval = (now - _lastBytesReceivedTime).TotalSeconds;
                                    if (interval > 0)
                                        _currentBytesPerSecond = packetSize / interval;
                                }
                                // Updated even on the first line so the second line has a gap to
                                // measure.
                                _lastBytesReceivedTime = now;
                                currentBytesPerSecond = _currentBytesPerSecond;
                            }

                            // Track activity in global diagnostics service
                            callevo.Services.DiagnosticsService.Instance.RecordBytesReceived(packetSize);
                            
                            // Record packet for connection health monitoring
                            _connectionHealth.RecordPacket();

                            // Notify UI for activity flicker
                            NetworkActivity?.Invoke(this, new NetworkActivityEventArgs
                            {
                                BytesReceived = packetSize,
                                TotalBytesReceived = totalBytesReceived,
                                BytesPerSecond = currentBytesPerSecond
                            });

                            // Log the full message for diagnostics, truncate huge ones
                            string logLine = line.Length > 500 ? line.Substring(0, 500) + $"... ({line.Length} chars)" : line;
                            // Lines over 500 characters are logged as their first 500 characters
                            // plus the full length.
                            Logger.Info($"<<< RECV ({packetSize} bytes): {logLine}");

                            // Check for pong response
                            if (line.Contains("\"context\":\"pong\""))
                            {
                                double rtt;
                                lock (_heartbeatLock)
                                {
                                    // Any line containing the exact text "context":"pong" (with no
                                    // spaces) counts as a pong; the line is not parsed as JSON.
                                    _lastPongTime = DateTime.UtcNow;
                                    _missedPongs = 0; // Reset missed pongs
                                    // Round trip is measured from the most recent ping, whichever
                                    // ping the pong answers.
                                    rtt = (DateTime.UtcNow - _lastPingTime).TotalMilliseconds;
                                }
                                Logger.Debug($"Pong received - RTT: {rtt:F0}ms");
                            }

                            // Log browse responses
                            if (line.Contains("browseartists") || line.Contains("browsegenres") ||
                                line.Contains("\"Artists\"") || line.Contains("\"Genres\""))
                            {
                                // Matches are by raw substring, so any line containing these words
                                // is logged here, truncated to 1000 characters.
                                string truncated = line.Length > 1000 ? line.Substring(0, 1000) + "..." : line;
                                Logger.Info($"🔌 SOCKET DATA: {truncated}");
                            }

                            // Notify listeners
                            MessageReceived?.Invoke(this, line);
                        }
                    }
                    catch (IOException ioEx)
                    {
                        Logger.Warn($"Connection lost: {ioEx.Message}");
                        if (current())
                        {
                            // Only the current connection may trigger a reconnect; a loop for a
                            // replaced link just exits.
                            Disconnect(allowAutoReconnect: true);
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from a loop whose connection is no longer current, such as those caused
                // by Disconnect closing the reader, are not logged.
                if (current())
                {
                    Logger.Error(ex, "Receive loop error");
                }
            }
            finally
            {
                if (current())
                {
                    // Reached when the loop ends while its connection is still live, for example
                    // on cancellation or an unexpected exception; that ending does not
                    // auto-reconnect.
                    Disconnect(allowAutoReconnect: false);
                }
            }
        }

        /// <summary>
        /// Disconnect from server
        /// </summary>
        /// <param name="allowAutoReconnect">If true and not intentional, will trigger auto-reconnect</param>
        public void Disconnect(bool allowAutoReconnect = false)
        {
            // The lock serializes Disconnect with itself and with Dispose; the _isConnected check
            // inside it makes repeated calls return early.
            lock (_disposeLock)
            {
                if (!_isConnected)
                {
                    Logger.Debug("Already disconnected, skipping");
                    return;
                }

                Logger.Info($"Disconnecting... (allowAutoReconnect: {allowAutoReconnect})");

                // Stop heartbeat
                StopHeartbeat();

                bool wasConnected = _isConnected;
                _isConnected = false;

                string? originalHost;
                int originalPort;
                lock (_connectionInfoLock)
                {
                    originalHost = _currentHost;
                    originalPort = _currentPort;
                }
                // Reconnecting also requires a known target; a link whose target was never
                // recorded is not retried.
                bool shouldAutoReconnect = allowAutoReconnect && wasConnected && originalHost != null;

                // Cancel any reconnection attempts if this is intentional
                if (!allowAutoReconnect)
                {
                    _reconnectionManager.CancelReconnection();
                    // On the auto-reconnect path the state manager is not moved here.
                    _stateManager.TransitionTo(ConnectionState.Disconnected, "User disconnected");
                }

                try
                {
                    // Each resource is closed in its own try so one failing close does not leave
                    // the rest open; closing the stream and client also breaks a blocked ReadLine
                    // on the receive thread.
                    _writer?.Close();
                    _writer?.Dispose();
                }
                catch (Exception ex) { Logger.Error(ex, "Error disposing writer"); }

                try
                {
                    _reader?.Close();
                    _reader?.Dispose();
                }
                catch (Exception ex) { Logger.Error(ex, "Error disposing reader"); }

                try
                {
                    _stream?.Close();
                    _stream?.Dispose();
                }
                catch (Exception ex) { Logger.Error(ex, "Error disposing stream"); }

                try
                {
                    _client?.Close();
                    _client?.Dispose();
                }
                catch (Exception ex) { Logger.Error(ex, "Error disposing client"); }

                // Wait briefly for receive thread to exit, but don't block forever
                if (_receiveThread != null && _receiveThread.IsAlive)
                {
                    // Waits at most 200 ms so a slow receive thread cannot hang the caller; the
                    // thread reference is dropped either way.
                    if (!_receiveThread.Join(200))
                    {
                        Logger.Warn("Receive thread did not terminate in time");
                    }
                    _receiveThread = null;
                }

                _writer = null;
                _reader = null;
                _stream = null;
                _client = null;
                // _currentHost and _currentPort are kept, while the connected endpoint is cleared
                // so RemoteEndpoint reports nothing.
                _connectedHost = null;
                _connectedPort = 0;

                // Raised directly as well as through any state transition above, so listeners can
                // see disconnect notifications more than once.
                ConnectionChanged?.Invoke(this, false);
                Disconnected?.Invoke(this, EventArgs.Empty);
                Logger.Info("Disconnected");

                // Trigger auto-reconnect if not intentional
                if (shouldAutoReconnect)
                {
                    // Called while _disposeLock is still held, after all teardown is finished.
                    _reconnectionManager.OnConnectionLost(originalHost, originalPort);
                }
            }
        }

        /// <summary>
        /// Disconnect asynchronously
        /// </summary>
        public Task DisconnectAsync()
        {
            // Moves the blocking teardown, including the up-to-200 ms thread join, onto the thread
            // pool.
            return Task.Run(() => Disconnect(allowAutoReconnect: false));
        }

        /// <summary>
        /// Clear the command queue
        /// </summary>
        public void ClearCommandQueue()
        {
            _commandQueue.Clear();
            Logger.Info("Command queue cleared");
        }

        /// <summary>
        /// Get the current number of queued commands
        /// </summary>
        public int GetQueueSize()
        {
            return _commandQueue.Count;
        }

        /// <summary>
        /// Manually trigger processing of queued commands (for testing/debug)
        /// </summary>
        public async Task<int> ProcessQueueManually()
        {
            // Checks only the raw socket flag, so this can run before the handshake has finished.
            if (!_isConnected)
            {
                Logger.Warn("Cannot process queue - not connected");
                return 0;
            }

            return await ProcessQueuedCommands();
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Fast path without taking the lock; the check is repeated inside it.
            if (_disposed)
                return;

            lock (_disposeLock)
            {
                if (_disposed)
                    return;

                if (disposing)
                {
                    try
                    {
                        // Cancelling first makes the receive loop's condition fail even before
                        // Disconnect clears the flag.
                        _disposeCts?.Cancel();
                        // Disconnect takes _disposeLock, which this thread already holds; C# locks
                        // are re-entrant, so this does not deadlock.
                        Disconnect(); // Don't allow auto-reconnect during disposal
                        _heartbeatTimer?.Dispose();
                        _heartbeatTimer = null;
                        // Disposed after Disconnect so no new receive loop can read its token;
                        // after this point ThrowIfDisposed blocks further connects.
                        _disposeCts?.Dispose();

                        // Unsubscribe from state changes
                        _stateManager.StateChanged -= OnStateChanged;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error during disposal");
                    }
                }
                // Set even if cleanup threw, so a second Dispose does not retry it.
                _disposed = true;
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                // Raised by ConnectAsync once the client has been disposed.
                throw new ObjectDisposedException(nameof(SocketClient));
            }
        }

        #endregion
    }
}
