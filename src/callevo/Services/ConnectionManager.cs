/*
 * Keeps saved connections in IConnectionRepository and tracks the connection state of one
 * SocketClient. ConnectAsync records the target as CurrentConnection, connects, saves the
 * last-used stamp and starts a repeating reconnect timer. The socket's Connected, Disconnected and
 * ErrorOccurred events update IsConnected and are all passed on as ConnectionStateChanged. A drop
 * arms the timer, so ReconnectTimerCallback retries the same target up to MaxReconnectAttempts
 * times, ReconnectIntervalMs apart. DisconnectAsync clears the state before closing the socket so
 * that no reconnect follows. _connectionLock guards the two state fields, which callers, the timer
 * and socket events all read.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using callevo.Data.Repositories;
using callevo.Data.Entities;
using RemoteViewer.Networking;
using NLog;

namespace callevo.Services
{
    /// <summary>
    /// Payload of ConnectionStateChanged. Connection can be null after a disconnect or when the
    /// socket reached an endpoint other than the saved one. Exception is set only for connect and
    /// reconnect errors.
    /// </summary>
    public class ConnectionEventArgs : EventArgs
    {
        public Connection? Connection { get; set; }
        public bool IsConnected { get; set; }
        public string? Message { get; set; }
        public Exception? Exception { get; set; }
    }

    public class ConnectionManager : IConnectionManager, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly IConnectionRepository _connectionRepository;
        private readonly SocketClient _socketClient;
        private readonly ConcurrentDictionary<string, SocketClient> _connectionPool;
        /// <summary>
        /// Created unarmed. After a connect it ticks every ReconnectIntervalMs and does nothing
        /// while connected. After a drop or a failed retry it is armed for a single tick.
        /// </summary>
        private readonly System.Threading.Timer _reconnectTimer;
        private readonly object _connectionLock = new();

        private Connection? _currentConnection;
        private bool _isConnected;
        private int _reconnectAttempts;
        private const int MaxReconnectAttempts = 5;
        private const int ReconnectIntervalMs = 5000;
        private bool _autoReconnectEnabled = true;

        public event EventHandler<ConnectionEventArgs>? ConnectionStateChanged;

        /// <summary>
        /// Null while no saved connection is active. It is set in ConnectAsync and cleared on
        /// connect failure, in DisconnectAsync, and when the socket connects to a different
        /// endpoint.
        /// </summary>
        public Connection? CurrentConnection
        {
            get
            {
                lock (_connectionLock)
                {
                    return _currentConnection;
                }
            }
            private set
            {
                lock (_connectionLock)
                {
                    _currentConnection = value;
                }
            }
        }

        public bool IsConnected
        {
            get
            {
                lock (_connectionLock)
                {
                    return _isConnected;
                }
            }
            private set
            {
                lock (_connectionLock)
                {
                    _isConnected = value;
                }
            }
        }

        public ConnectionManager(
            IConnectionRepository connectionRepository,
            SocketClient socketClient)
        {
            _connectionRepository = connectionRepository;
            _socketClient = socketClient;
            _connectionPool = new ConcurrentDictionary<string, SocketClient>();
            _reconnectTimer = new System.Threading.Timer(ReconnectTimerCallback, null, Timeout.Infinite, Timeout.Infinite);

            // Subscribe to socket events
            _socketClient.Connected += OnSocketConnected;
            _socketClient.Disconnected += OnSocketDisconnected;
            _socketClient.ErrorOccurred += OnSocketError;
        }

        public async Task<System.Collections.Generic.IEnumerable<Connection>> GetConnectionsAsync()
        {
            return await _connectionRepository.GetAllAsync();
        }

        /// <summary>
        /// Throws InvalidOperationException if an entry with the same host and port already exists.
        /// A missing name defaults to host:port.
        /// </summary>
        public async Task<Connection> AddConnectionAsync(string host, int port, string? name = null)
        {
            // Check if connection already exists
            var existing = await _connectionRepository.GetByHostAndPortAsync(host, port);
            if (existing != null)
            {
                throw new InvalidOperationException($"Connection to {host}:{port} already exists");
            }

            var connection = new Connection
            {
                Host = host,
                Port = port,
                Name = name ?? $"{host}:{port}"
            };

            return await _connectionRepository.AddAsync(connection);
        }

        public async Task<Connection> UpdateConnectionAsync(Connection connection)
        {
            return await _connectionRepository.UpdateAsync(connection);
        }

        /// <summary>
        /// If the fetched connection matches CurrentConnection under ==, the socket is disconnected
        /// before the row is deleted. An unknown id goes straight to DeleteAsync.
        /// </summary>
        public async Task DeleteConnectionAsync(int id)
        {
            var connection = await _connectionRepository.GetByIdAsync(id);
            if (connection != null && connection == CurrentConnection)
            {
                await DisconnectAsync();
            }

            await _connectionRepository.DeleteAsync(id);
        }

        /// <summary>
        /// Any repository exception is logged and returned as null, so callers cannot tell a
        /// failure from having no default.
        /// </summary>
        public async Task<Connection?> GetDefaultConnectionAsync()
        {
            try
            {
                return await _connectionRepository.GetDefaultAsync();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to get default connection from database - table may not exist yet");
                return null;
            }
        }

        public async Task SetDefaultConnectionAsync(int id)
        {
            await _connectionRepository.SetDefaultAsync(id);
        }

        /// <summary>
        /// Returns true at once if already connected to a connection with the same Id, and
        /// otherwise first disconnects any active connection. Exceptions from the connect and the
        /// save step are reported through ConnectionStateChanged and returned as false, with
        /// CurrentConnection reset to null.
        /// </summary>
        public async Task<bool> ConnectAsync(Connection connection)
        {
            if (IsConnected && CurrentConnection?.Id == connection.Id)
            {
                return true; // Already connected to this connection
            }

            // Disconnect from current connection if connected
            if (IsConnected)
            {
                await DisconnectAsync();
            }

            try
            {
                // Set before connecting, so that OnSocketConnected can compare the socket's
                // endpoint with this target and keep it as current.
                CurrentConnection = connection;
                _reconnectAttempts = 0;

                var success = await _socketClient.ConnectAsync(connection.Host, connection.Port, false);

                if (success)
                {
                    // Update last used timestamp
                    connection.UpdateLastUsed();
                    await _connectionRepository.UpdateAsync(connection);

                    IsConnected = true;
                    OnConnectionStateChanged(connection, true, "Connected successfully");

                    // Repeating timer: each tick does nothing while IsConnected holds, and retries
                    // once the flag has dropped.
                    _reconnectTimer.Change(ReconnectIntervalMs, ReconnectIntervalMs);
                }
                else
                {
                    CurrentConnection = null;
                    OnConnectionStateChanged(connection, false, "Failed to connect");
                }

                return success;
            }
            catch (Exception ex)
            {
                CurrentConnection = null;
                OnConnectionStateChanged(connection, false, $"Connection error: {ex.Message}", ex);
                return false;
            }
        }

        public async Task<bool> ConnectToDefaultAsync()
        {
            var defaultConnection = await GetDefaultConnectionAsync();
            if (defaultConnection == null)
            {
                return false;
            }

            return await ConnectAsync(defaultConnection);
        }

        /// <summary>
        /// Order matters here. The timer is stopped and the state cleared before the socket closes,
        /// so if Disconnected is raised, its handler finds no current connection and arms no
        /// reconnect. The event still carries the connection that was active.
        /// </summary>
        public async Task DisconnectAsync()
        {
            _reconnectTimer.Change(Timeout.Infinite, Timeout.Infinite);

            var connection = CurrentConnection;
            CurrentConnection = null;
            IsConnected = false;

            await _socketClient.DisconnectAsync();
            OnConnectionStateChanged(connection, false, "Disconnected");
        }

        /// <summary>
        /// Saves CurrentConnection before DisconnectAsync clears it, then connects to it again.
        /// Returns false when nothing was current.
        /// </summary>
        public async Task<bool> ReconnectAsync()
        {
            var connection = CurrentConnection;
            if (connection == null)
            {
                return false;
            }

            await DisconnectAsync();
            return await ConnectAsync(connection);
        }

        /// <summary>
        /// Uses a separate SocketClient, so the shared client and this manager's state stay
        /// unchanged. The finally block disconnects and disposes it whether the connect succeeded,
        /// failed or threw.
        /// </summary>
        public async Task<bool> TestConnectionAsync(string host, int port)
        {
            var testClient = new SocketClient();
            try
            {
                return await testClient.ConnectAsync(host, port, false);
            }
            finally
            {
                await testClient.DisconnectAsync();
                testClient.Dispose();
            }
        }

        private void OnSocketConnected(object? sender, EventArgs e)
        {
            // A connect to another target from another path (Favorites, Find) is not the saved
            // connection: it is neither reported nor reconnected as that one.
            var current = CurrentConnection;
            // The check compares plain text: RemoteEndpoint must equal Host:Port exactly.
            if (current != null && _socketClient.RemoteEndpoint != $"{current.Host}:{current.Port}")
            {
                CurrentConnection = null;
            }

            IsConnected = true;
            _reconnectAttempts = 0;
            OnConnectionStateChanged(CurrentConnection, true, "Socket connected");
        }

        /// <summary>
        /// Reports the drop, then arms one retry ReconnectIntervalMs later, but only while
        /// auto-reconnect is on and a saved connection is current.
        /// </summary>
        private void OnSocketDisconnected(object? sender, EventArgs e)
        {
            IsConnected = false;
            OnConnectionStateChanged(CurrentConnection, false, "Socket disconnected");

            // Enable auto-reconnect after a delay
            if (_autoReconnectEnabled && CurrentConnection != null)
            {
                _reconnectTimer.Change(ReconnectIntervalMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Reports not connected, but does not change IsConnected or arm a reconnect.
        /// </summary>
        private void OnSocketError(object? sender, System.IO.ErrorEventArgs e)
        {
            OnConnectionStateChanged(CurrentConnection, false, "Socket error occurred");
        }

        /// <summary>
        /// Acts only while disconnected, with a current connection and fewer than
        /// MaxReconnectAttempts tries made. With the limit of 5, failures of tries 1 to 4 each arm
        /// one more tick 5 seconds later, and the fifth failure raises a final "Max reconnect
        /// attempts reached" event and stops. A success switches the timer back to repeating.
        /// Exceptions are rescheduled in the same way, but the fifth one stops without the final
        /// event.
        /// </summary>
        private async void ReconnectTimerCallback(object? state)
        {
            if (!IsConnected && CurrentConnection != null && _reconnectAttempts < MaxReconnectAttempts)
            {
                _reconnectAttempts++;
                try
                {
                    var success = await _socketClient.ConnectAsync(CurrentConnection.Host, CurrentConnection.Port, false);
                    if (success)
                    {
                        IsConnected = true;
                        OnConnectionStateChanged(CurrentConnection, true, "Reconnected successfully");
                        _reconnectTimer.Change(ReconnectIntervalMs, ReconnectIntervalMs);
                    }
                    else
                    {
                        OnConnectionStateChanged(CurrentConnection, false, $"Reconnect attempt {_reconnectAttempts}/{MaxReconnectAttempts} failed");

                        if (_reconnectAttempts < MaxReconnectAttempts)
                        {
                            _reconnectTimer.Change(ReconnectIntervalMs, Timeout.Infinite);
                        }
                        else
                        {
                            OnConnectionStateChanged(CurrentConnection, false, "Max reconnect attempts reached");
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnConnectionStateChanged(CurrentConnection, false, $"Reconnect attempt {_reconnectAttempts}/{MaxReconnectAttempts} error: {ex.Message}", ex);

                    if (_reconnectAttempts < MaxReconnectAttempts)
                    {
                        _reconnectTimer.Change(ReconnectIntervalMs, Timeout.Infinite);
                    }
                }
            }
        }

        /// <summary>
        /// Raises the event synchronously on the caller's thread, including the timer and socket
        /// event threads.
        /// </summary>
        private void OnConnectionStateChanged(Connection? connection, bool isConnected, string? message, Exception? exception = null)
        {
            ConnectionStateChanged?.Invoke(this, new ConnectionEventArgs
            {
                Connection = connection,
                IsConnected = isConnected,
                Message = message,
                Exception = exception
            });
        }

        /// <summary>
        /// Disposes the timer, the SocketClient passed to the constructor and any pooled clients,
        /// then empties the pool.
        /// </summary>
        public void Dispose()
        {
            _reconnectTimer?.Dispose();
            _socketClient?.Dispose();

            foreach (var client in _connectionPool.Values)
            {
                client.Dispose();
            }
            _connectionPool.Clear();
        }
    }
}
