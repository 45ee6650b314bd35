/*
 * Connects a shared SocketClient automatically to a saved target, retries on a one-shot timer, and
 * reports each step through AutoConnectionStatusChanged. StartAutoConnectAsync marks a run active
 * and arms the timer. RetryConnectionCallback takes the default connection from
 * IConnectionManager, or falls back to the last connection in stored settings, then tries to
 * connect and re-arms the timer with a growing delay until it succeeds or the limit is reached.
 * The socket's Connected event ends a run and sends status requests to the RemoteController, and
 * its Disconnected event can start a new run. _lockObject guards the run flag and attempt counter,
 * which the timer callback and the event handlers share.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using RemoteViewer;
using RemoteViewer.Networking;
using callevo.Data.Entities;
using callevo.Services;

namespace callevo.Services
{
    /// <summary>
    /// Payload of AutoConnectionStatusChanged. AttemptNumber and MaxAttempts stay 0 for messages
    /// that are not tied to an attempt, such as start, stop, initialization and the success
    /// messages.
    /// </summary>
    public class AutoConnectionEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; } = "";
        public Connection? Connection { get; set; }
        public int AttemptNumber { get; set; }
        public int MaxAttempts { get; set; }
    }

    public class AutoConnectionService : IAutoConnectionService, IDisposable
    {
        private readonly IConnectionManager _connectionManager;
        private readonly AppSettings _appSettings;
        private readonly SocketClient _socketClient;
        private readonly IServiceProvider? _serviceProvider;
        /// <summary>
        /// One-shot timer that runs RetryConnectionCallback. Every Change call passes an infinite
        /// period, so each arm gives at most one callback, and the callback re-arms the timer
        /// itself when another attempt is due.
        /// </summary>
        private readonly System.Threading.Timer _retryTimer;
        /// <summary>
        /// Guards _isConnecting, _currentRetryAttempt and the settings fields, which callers, the
        /// timer callback and the socket event handlers may touch from different threads.
        /// </summary>
        private readonly object _lockObject = new object();

        private bool _isAutoConnectEnabled = false;
        private int _autoConnectDelaySeconds = 5;
        private int _maxRetryAttempts = 5;
        private int _currentRetryAttempt = 0;
        /// <summary>
        /// True while a run is active, from StartAutoConnectAsync until a success, a stop or a
        /// final failure. It blocks overlapping runs and lets OnSocketConnected tell an
        /// auto-connect apart from any other connect.
        /// </summary>
        private bool _isConnecting = false;
        private bool _disposed = false;
        /// <summary>
        /// Target of the latest attempt, kept so that OnSocketConnected can name it in its success
        /// message.
        /// </summary>
        private Connection? _currentConnection;

        public event EventHandler<AutoConnectionEventArgs>? AutoConnectionStatusChanged;

        public bool IsAutoConnectEnabled
        {
            get
            {
                lock (_lockObject)
                {
                    return _isAutoConnectEnabled;
                }
            }
            // Also writes the value into AppSettings and saves it. SaveSettings swallows save
            // errors, so the setter does not throw for them. Setting false leaves the timer armed,
            // but the next callback then returns without trying.
            set
            {
                lock (_lockObject)
                {
                    _isAutoConnectEnabled = value;
                    _appSettings.AutoConnect = value;
                    SaveSettings();
                }
            }
        }

        public int AutoConnectDelaySeconds
        {
            get
            {
                lock (_lockObject)
                {
                    return _autoConnectDelaySeconds;
                }
            }
            set
            {
                lock (_lockObject)
                {
                    // For example, 45 is stored as 30 and 0 as 1, both in the field and in
                    // AppSettings.
                    _autoConnectDelaySeconds = Math.Max(1, Math.Min(30, value)); // Between 1-30 seconds
                    _appSettings.AutoConnectDelaySeconds = _autoConnectDelaySeconds;
                    SaveSettings();
                }
            }
        }

        public int MaxRetryAttempts
        {
            get
            {
                lock (_lockObject)
                {
                    return _maxRetryAttempts;
                }
            }
            set
            {
                lock (_lockObject)
                {
                    // For example, 12 is stored as 10 and -3 as 1.
                    _maxRetryAttempts = Math.Max(1, Math.Min(10, value)); // Between 1-10 attempts
                    _appSettings.AutoConnectMaxRetries = _maxRetryAttempts;
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Read-only view of the same flag as IsAutoConnectEnabled.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                lock (_lockObject)
                {
                    return _isAutoConnectEnabled;
                }
            }
        }

        /// <summary>
        /// Copies the stored flag, delay and retry limit as they are; only the property setters
        /// clamp. The timer is created unarmed. The socket subscriptions made here are removed
        /// again in Dispose.
        /// </summary>
        public AutoConnectionService(
            IConnectionManager connectionManager,
            AppSettings appSettings,
            SocketClient socketClient,
            IServiceProvider? serviceProvider)
        {
            _connectionManager = connectionManager;
            _appSettings = appSettings;
            _socketClient = socketClient;
            _serviceProvider = serviceProvider;

            _isAutoConnectEnabled = _appSettings.AutoConnect;
            _autoConnectDelaySeconds = _appSettings.AutoConnectDelaySeconds;
            _maxRetryAttempts = _appSettings.AutoConnectMaxRetries;

            _retryTimer = new System.Threading.Timer(RetryConnectionCallback, null, Timeout.Infinite, Timeout.Infinite);

            _socketClient.Connected += OnSocketConnected;
            _socketClient.Disconnected += OnSocketDisconnected;
        }

        /// <summary>
        /// Reports that initialization happened, then starts a run if the stored flag is on. Any
        /// exception becomes a failure status instead of being thrown.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                OnStatusChanged("Auto-connection service initialized", true);

                if (_isAutoConnectEnabled)
                {
                    await StartAutoConnectAsync();
                }
            }
            catch (Exception ex)
            {
                OnStatusChanged($"Auto-connection initialization failed: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Returns at once, with no message, when auto-connect is off, a run is active or the
        /// manager reports a connection. Otherwise it resets the counter and arms the timer for
        /// AutoConnectDelaySeconds, so the first attempt comes after that delay. The returned task
        /// is already complete and does not wait for the attempt.
        /// </summary>
        public Task StartAutoConnectAsync()
        {
            if (!_isAutoConnectEnabled || _isConnecting || _connectionManager.IsConnected)
                return Task.CompletedTask;

            lock (_lockObject)
            {
                _isConnecting = true;
                _currentRetryAttempt = 0;
            }

            OnStatusChanged("Starting auto-connection...", true);

            _retryTimer.Change(TimeSpan.FromSeconds(_autoConnectDelaySeconds), Timeout.InfiniteTimeSpan);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Ends the run and disarms the timer. A callback that is already executing carries on, but
        /// any later callback returns early because _isConnecting is false.
        /// </summary>
        public Task StopAutoConnectAsync()
        {
            lock (_lockObject)
            {
                _isConnecting = false;
                _currentRetryAttempt = 0;
            }

            _retryTimer.Change(Timeout.Infinite, Timeout.Infinite);
            OnStatusChanged("Auto-connection stopped", true);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs one attempt per timer tick. Because it is async void, exceptions must not escape,
        /// so the outer try turns them into status messages and, if attempts remain, into a re-arm.
        /// </summary>
        private async void RetryConnectionCallback(object? state)
        {
            if (!_isAutoConnectEnabled || _disposed)
                return;

            Connection? defaultConnection = null;
            bool shouldContinue = false;
            int attemptNumber;

            lock (_lockObject)
            {
                if (!_isConnecting)
                    return;

                // The counter is raised and checked under the lock before any await.
                // shouldContinue therefore records whether this attempt was still within
                // MaxRetryAttempts, and a failure schedules another attempt only when it was.
                _currentRetryAttempt++;
                attemptNumber = _currentRetryAttempt;
                shouldContinue = _currentRetryAttempt <= _maxRetryAttempts;
            }

            try
            {
                // If something else has connected in the meantime, the run ends as a success
                // without touching the socket.
                if (_connectionManager.IsConnected)
                {
                    lock (_lockObject)
                    {
                        _isConnecting = false;
                        _currentRetryAttempt = 0;
                    }
                    OnStatusChanged("Already connected", true);
                    return;
                }

                // GetDefaultConnectionAsync returns null both when no default exists and when the
                // repository fails, and either case leads to the settings fallback.
                defaultConnection = await _connectionManager.GetDefaultConnectionAsync();
                if (defaultConnection == null)
                {
                    // Uses the static AppSettings.Load() rather than the injected _appSettings.
                    // The name comes from a favorite with the same host and port, else from the
                    // last connection's own name, else it is built as host:port.
                    var settings = AppSettings.Load();
                    if (settings.LastConnection != null)
                    {
                        var favoriteMatch = settings.Favorites.FirstOrDefault(f =>
                            f.Host == settings.LastConnection.Host && f.Port == settings.LastConnection.Port);
                        string? connectionName = favoriteMatch?.Name;
                        if (string.IsNullOrWhiteSpace(connectionName))
                        {
                            connectionName = !string.IsNullOrWhiteSpace(settings.LastConnection.Name)
                                ? settings.LastConnection.Name
                                : $"{settings.LastConnection.Host}:{settings.LastConnection.Port}";
                        }

                        defaultConnection = new Connection
                        {
                            Host = settings.LastConnection.Host,
                            Port = settings.LastConnection.Port,
                            Name = connectionName,
                            LastUsed = DateTime.UtcNow
                        };
                    }
                }

                // With no target to try, the run ends here and no retry is scheduled.
                if (defaultConnection == null)
                {
                    OnStatusChanged("No saved connections found for auto-connect", false,
                                   attemptNumber: attemptNumber, maxAttempts: _maxRetryAttempts);
                    lock (_lockObject) { _isConnecting = false; }
                    return;
                }

                string connectionDescription = !string.IsNullOrEmpty(defaultConnection.Name)
                    ? defaultConnection.Name
                    : $"{defaultConnection.Host}:{defaultConnection.Port}";
                OnStatusChanged($"Auto-connection attempt {attemptNumber}/{_maxRetryAttempts} to {connectionDescription}", true,
                               defaultConnection, attemptNumber, _maxRetryAttempts);

                // Set before the connect call, so OnSocketConnected can read the target even if
                // the Connected event arrives before ConnectAsync returns.
                _currentConnection = defaultConnection;
                bool success = await _socketClient.ConnectAsync(defaultConnection.Host, defaultConnection.Port, false);

                if (success)
                {
                    lock (_lockObject)
                    {
                        _isConnecting = false;
                        _currentRetryAttempt = 0;
                    }
                    OnStatusChanged($"Auto-connected successfully to {defaultConnection.Name ?? $"{defaultConnection.Host}:{defaultConnection.Port}"}", true,
                                   defaultConnection);
                }
                else
                {
                    if (shouldContinue)
                    {
                        // The delay grows by a factor of 1.5 per attempt and is capped at 30
                        // seconds. With a 10-second base, failures of attempts 1 to 4 wait 10, 15,
                        // 22.5 and 30 seconds; the last is capped down from 33.75.
                        var retryDelay = TimeSpan.FromSeconds(_autoConnectDelaySeconds * Math.Pow(1.5, attemptNumber - 1));
                        retryDelay = retryDelay > TimeSpan.FromSeconds(30) ? TimeSpan.FromSeconds(30) : retryDelay;

                        OnStatusChanged($"Auto-connection to {defaultConnection.Name ?? $"{defaultConnection.Host}:{defaultConnection.Port}"} failed (attempt {attemptNumber}), retrying in {retryDelay.TotalSeconds:F0} seconds", false,
                                       defaultConnection, attemptNumber, _maxRetryAttempts);

                        _retryTimer.Change(retryDelay, Timeout.InfiniteTimeSpan);
                    }
                    else
                    {
                        // Clearing the flag and counter lets a later StartAutoConnectAsync or
                        // socket drop begin a fresh run.
                        lock (_lockObject)
                        {
                            _isConnecting = false;
                            _currentRetryAttempt = 0;
                        }
                        OnStatusChanged($"Auto-connection to {defaultConnection.Name ?? $"{defaultConnection.Host}:{defaultConnection.Port}"} failed after {_maxRetryAttempts} attempts", false,
                                       defaultConnection, attemptNumber, _maxRetryAttempts);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors use a fixed delay of twice the base, for example 10 seconds for a base of
                // 5, instead of the growing one. The Change call is wrapped because Dispose may
                // already have disposed the timer, and Change on a disposed Timer throws
                // ObjectDisposedException.
                if (shouldContinue)
                {
                    var retryDelay = TimeSpan.FromSeconds(_autoConnectDelaySeconds * 2);
                    OnStatusChanged($"Auto-connection to {defaultConnection?.Name ?? defaultConnection?.Host ?? "unknown"} error (attempt {attemptNumber}): {ex.Message}, retrying in {retryDelay.TotalSeconds:F0} seconds", false,
                                   defaultConnection, attemptNumber, _maxRetryAttempts);

                    try
                    {
                        _retryTimer.Change(retryDelay, Timeout.InfiniteTimeSpan);
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
                else
                {
                    // Only the flag is cleared here; StartAutoConnectAsync resets the counter when
                    // the next run begins.
                    lock (_lockObject) { _isConnecting = false; }
                    OnStatusChanged($"Auto-connection failed with error: {ex.Message}", false,
                                   defaultConnection, attemptNumber, _maxRetryAttempts);
                }
            }
        }

        /// <summary>
        /// Runs on every socket connect, not only those started by this service. If a run was
        /// active, it ends the run, disarms the timer and reports success, naming
        /// _currentConnection, else RemoteEndpoint, else a fixed label. For any connect it then
        /// waits 500 ms and asks the RemoteController for version, instance id, status, now playing
        /// and cover. With no provider or no registered controller nothing is requested, and all
        /// errors are swallowed.
        /// </summary>
        private async void OnSocketConnected(object? sender, EventArgs e)
        {
            bool wasAutoConnecting = false;
            lock (_lockObject)
            {
                wasAutoConnecting = _isConnecting;
                if (_isConnecting)
                {
                    _isConnecting = false;
                    _currentRetryAttempt = 0;
                }
            }

            if (wasAutoConnecting)
            {
                _retryTimer.Change(Timeout.Infinite, Timeout.Infinite);

                string connectionName = "MusicBee";
                if (_currentConnection != null)
                {
                    connectionName = !string.IsNullOrWhiteSpace(_currentConnection.Name)
                        ? _currentConnection.Name
                        : $"{_currentConnection.Host}:{_currentConnection.Port}";
                }
                else if (_socketClient?.RemoteEndpoint != null)
                {
                    connectionName = _socketClient.RemoteEndpoint;
                }

                OnStatusChanged($"Auto-connected successfully to {connectionName}", true,
                               _currentConnection);
            }

            try
            {
                await Task.Delay(500);

                var controller = _serviceProvider?.GetService<RemoteController>();
                if (controller != null)
                {
                    await controller.RequestPluginVersionAsync();
                    await controller.RequestPluginInstanceIdAsync();
                    await controller.RequestPlayerStatusAsync();
                    await controller.RequestNowPlayingAsync();
                    await controller.RequestCoverAsync();
                }
            }
            catch (Exception)
            {
            }
        }

        private void OnSocketDisconnected(object? sender, EventArgs e)
        {
            // A drop starts a new run only when auto-connect is on and no run is active. Task.Run
            // lets the handler return without waiting. StartAutoConnectAsync also skips when the
            // manager reports a connection. An intentional disconnect has already moved the
            // client to Disconnected, and is not undone.
            if (_isAutoConnectEnabled && !_isConnecting && _socketClient.ConnectionState != ConnectionState.Disconnected)
            {
                _ = Task.Run(async () =>
                {
                    await StartAutoConnectAsync();
                });
            }
        }

        /// <summary>
        /// Raises the event synchronously on the calling thread, which includes the timer
        /// callback's thread and the socket event threads.
        /// </summary>
        private void OnStatusChanged(string message, bool isSuccess, Connection? connection = null, int attemptNumber = 0, int maxAttempts = 0)
        {
            AutoConnectionStatusChanged?.Invoke(this, new AutoConnectionEventArgs
            {
                Message = message,
                IsSuccess = isSuccess,
                Connection = connection,
                AttemptNumber = attemptNumber,
                MaxAttempts = maxAttempts
            });
        }

        /// <summary>
        /// Enable and Disable only change and save the flag. Neither one starts or stops a run.
        /// </summary>
        public void Enable()
        {
            IsAutoConnectEnabled = true;
        }

        public void Disable()
        {
            IsAutoConnectEnabled = false;
        }

        /// <summary>
        /// Saves the injected AppSettings. Any exception is discarded, so a failed save changes
        /// only the in-memory values.
        /// </summary>
        public void SaveSettings()
        {
            try
            {
                _appSettings.Save();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Setting _disposed makes later timer callbacks return early. The timer is disposed and
        /// both socket handlers are detached, but the socket client itself is not disposed here.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                _retryTimer?.Dispose();

                if (_socketClient != null)
                {
                    _socketClient.Connected -= OnSocketConnected;
                    _socketClient.Disconnected -= OnSocketDisconnected;
                }
            }
        }
    }
}
