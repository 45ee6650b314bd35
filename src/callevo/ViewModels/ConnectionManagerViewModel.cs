/*
 * Presents an IConnectionManager's saved connections and live connection state as bindable
 * properties for a WinForms view. Each command calls the manager and turns both failures and
 * caught exceptions into StatusMessage text, so none of them throws. Live state
 * (CurrentConnection, IsConnected) changes only when the manager raises ConnectionStateChanged,
 * which is marshalled to the UI thread; command results never set it. Property writes go through
 * SetProperty, and OnPropertyChanged also raises the derived Can* flags that depend on the changed
 * property. The constructor starts loading connections without awaiting, so Connections can be
 * empty at first.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using callevo.Data.Entities;
using callevo.Services;

namespace callevo.ViewModels
{
    /// <summary>
    /// ViewModel for managing connections - implements MVVM pattern
    /// </summary>
    public class ConnectionManagerViewModel : INotifyPropertyChanged
    {
        private readonly IConnectionManager _connectionManager;
        /// <summary>
        /// Created once and changed in place with Clear, Add and Remove, so views bound through
        /// Connections keep the same instance.
        /// </summary>
        private readonly ObservableCollection<Connection> _connections;
        /// <summary>
        /// The entry the commands act on, which can differ from _currentConnection, the one the
        /// manager reports as live.
        /// </summary>
        private Connection? _selectedConnection;
        private Connection? _currentConnection;
        private bool _isConnected;
        /// <summary>
        /// Blocks overlapping Connect, Disconnect and Reconnect calls: each sets it before awaiting
        /// and clears it in finally.
        /// </summary>
        private bool _isConnecting;
        private string _statusMessage;
        private string _newHost;
        private int _newPort;
        private string _newName;

        public event PropertyChangedEventHandler? PropertyChanged;

        public ObservableCollection<Connection> Connections => _connections;

        public Connection? SelectedConnection
        {
            get => _selectedConnection;
            set => SetProperty(ref _selectedConnection, value);
        }

        public Connection? CurrentConnection
        {
            get => _currentConnection;
            private set => SetProperty(ref _currentConnection, value);
        }

        public bool IsConnected
        {
            get => _isConnected;
            private set => SetProperty(ref _isConnected, value);
        }

        public bool IsConnecting
        {
            get => _isConnecting;
            private set => SetProperty(ref _isConnecting, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetProperty(ref _statusMessage, value);
        }

        public string NewHost
        {
            get => _newHost;
            set => SetProperty(ref _newHost, value);
        }

        public int NewPort
        {
            get => _newPort;
            set => SetProperty(ref _newPort, value);
        }

        public string NewName
        {
            get => _newName;
            set => SetProperty(ref _newName, value);
        }

        public bool CanConnect => SelectedConnection != null && !IsConnecting;
        public bool CanDisconnect => IsConnected && !IsConnecting;
        /// <summary>
        /// Accepts only ports 1 to 65535: NewPort 0 or 70000, or a blank or whitespace host, makes
        /// this false.
        /// </summary>
        public bool CanAddConnection => !string.IsNullOrWhiteSpace(NewHost) && NewPort > 0 && NewPort <= 65535;
        /// <summary>
        /// Checks IsConnected, not whether the selection is the live connection, so no entry can be
        /// deleted while any connection is up.
        /// </summary>
        public bool CanDeleteConnection => SelectedConnection != null && !IsConnected;

        /// <summary>
        /// Initial state goes through the private setters, which raise PropertyChanged before any
        /// view has subscribed.
        /// </summary>
        public ConnectionManagerViewModel(IConnectionManager connectionManager)
        {
            _connectionManager = connectionManager;
            _connections = new ObservableCollection<Connection>();
            _statusMessage = "Not connected";
            _newHost = string.Empty;
            _newPort = 3000;
            _newName = string.Empty;

            // Subscribe to connection events
            _connectionManager.ConnectionStateChanged += OnConnectionStateChanged;

            // Initialize state
            CurrentConnection = _connectionManager.CurrentConnection;
            IsConnected = _connectionManager.IsConnected;

            // Load initial connections
            _ = LoadConnectionsAsync();
        }

        public async Task LoadConnectionsAsync()
        {
            try
            {
                var connections = await _connectionManager.GetConnectionsAsync();
                // Clearing after the await means a failed fetch throws first and leaves the
                // existing items in place.
                _connections.Clear();
                
                foreach (var connection in connections)
                {
                    _connections.Add(connection);
                }

                // Select default connection
                var defaultConnection = connections.FirstOrDefault(c => c.IsDefault);
                // The first IsDefault entry wins; if none is marked, the current selection is
                // kept.
                if (defaultConnection != null)
                {
                    SelectedConnection = defaultConnection;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Failed to load connections: {ex.Message}";
            }
        }

        public async Task ConnectAsync()
        {
            if (SelectedConnection == null || IsConnecting) return;

            IsConnecting = true;
            StatusMessage = $"Connecting to {SelectedConnection}...";

            try
            {
                var success = await _connectionManager.ConnectAsync(SelectedConnection);
                // On success the status is left as is here; the success text arrives through
                // ConnectionStateChanged and UpdateConnectionState.
                if (!success)
                {
                    StatusMessage = $"Failed to connect to {SelectedConnection}";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Connection error: {ex.Message}";
            }
            finally
            {
                // Resetting in finally re-enables the commands after a failure, and the change
                // raises CanConnect, CanDisconnect and CanDeleteConnection.
                IsConnecting = false;
            }
        }

        public async Task DisconnectAsync()
        {
            if (!IsConnected || IsConnecting) return;

            IsConnecting = true;
            StatusMessage = "Disconnecting...";

            try
            {
                await _connectionManager.DisconnectAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Disconnect error: {ex.Message}";
            }
            finally
            {
                IsConnecting = false;
            }
        }

        public async Task ReconnectAsync()
        {
            // Needs no selected connection; what gets reconnected is left to the manager.
            if (IsConnecting) return;

            IsConnecting = true;
            StatusMessage = "Reconnecting...";

            try
            {
                await _connectionManager.ReconnectAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Reconnect error: {ex.Message}";
            }
            finally
            {
                IsConnecting = false;
            }
        }

        public async Task AddConnectionAsync()
        {
            if (!CanAddConnection) return;

            try
            {
                // With host "studio", port 3000 and a blank name, the stored name becomes
                // "studio:3000".
                var name = string.IsNullOrWhiteSpace(NewName) ? $"{NewHost}:{NewPort}" : NewName;
                var connection = await _connectionManager.AddConnectionAsync(NewHost, NewPort, name);
                
                // The returned entry is appended locally instead of reloading the whole list.
                _connections.Add(connection);
                SelectedConnection = connection;
                
                // Clear form
                NewHost = string.Empty;
                // Restores the constructor defaults; CanAddConnection ends false because the host
                // is now empty.
                NewPort = 3000;
                NewName = string.Empty;
                
                StatusMessage = $"Added connection: {connection}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Failed to add connection: {ex.Message}";
            }
        }

        public async Task DeleteConnectionAsync()
        {
            if (SelectedConnection == null || IsConnected) return;

            try
            {
                // Captured before the await so the removal and the message use the same object
                // even if the selection changes meanwhile.
                var connectionToDelete = SelectedConnection;
                await _connectionManager.DeleteConnectionAsync(connectionToDelete.Id);
                
                _connections.Remove(connectionToDelete);
                // Falls back to the first remaining entry, or null when the list is empty, which
                // turns CanConnect and CanDeleteConnection false.
                SelectedConnection = _connections.FirstOrDefault();
                
                StatusMessage = $"Deleted connection: {connectionToDelete}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Failed to delete connection: {ex.Message}";
            }
        }

        public async Task SetAsDefaultAsync()
        {
            if (SelectedConnection == null) return;

            try
            {
                await _connectionManager.SetDefaultConnectionAsync(SelectedConnection.Id);
                
                // Update UI
                foreach (var conn in _connections)
                {
                    // Mirrors the manager's change locally so that only the selected entry stays
                    // marked as default.
                    conn.IsDefault = conn.Id == SelectedConnection.Id;
                }
                
                StatusMessage = $"Set {SelectedConnection} as default";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Failed to set default: {ex.Message}";
            }
        }

        public async Task TestConnectionAsync()
        {
            if (SelectedConnection == null) return;

            try
            {
                StatusMessage = $"Testing connection to {SelectedConnection}...";
                // Tests the host and port directly and does not touch IsConnected or
                // CurrentConnection.
                var success = await _connectionManager.TestConnectionAsync(SelectedConnection.Host, SelectedConnection.Port);
                StatusMessage = success ? $"Connection test successful for {SelectedConnection}" : $"Connection test failed for {SelectedConnection}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Connection test error: {ex.Message}";
            }
        }

        private void OnConnectionStateChanged(object? sender, ConnectionEventArgs e)
        {
            // Ensure UI updates happen on UI thread
            if (System.Windows.Forms.Application.OpenForms.Count > 0)
            {
                // The first open form is the marshalling target; Invoke blocks the raising thread
                // until the update runs on the UI thread.
                var form = System.Windows.Forms.Application.OpenForms[0];
                if (form != null && form.InvokeRequired)
                {
                    form.Invoke(new Action(() =>
                    {
                        UpdateConnectionState(e);
                    }));
                    return;
                }

                // Already on the UI thread, or no form handle to marshal through, so the update
                // runs directly.
                UpdateConnectionState(e);
                return;
            }

            UpdateConnectionState(e);
        }

        private void UpdateConnectionState(ConnectionEventArgs e)
        {
            // The setters notify only on a real change, so the explicit Can* raises below still
            // fire when IsConnected keeps its value; a null message becomes "Status changed".
            CurrentConnection = e.Connection;
            IsConnected = e.IsConnected;
            StatusMessage = e.Message ?? "Status changed";
            
            // Update command availability
            OnPropertyChanged(nameof(CanConnect));
            OnPropertyChanged(nameof(CanDisconnect));
            OnPropertyChanged(nameof(CanDeleteConnection));
        }

        /// <summary>
        /// Raising a Can* name recurses once but matches no branch, so it stops there; setting
        /// IsConnecting, for example, raises IsConnecting, then CanConnect, CanDisconnect and
        /// CanDeleteConnection.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // The base property is raised before its dependents, so listeners see it first.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            
            // Update command availability when relevant properties change
            if (propertyName == nameof(SelectedConnection))
            {
                OnPropertyChanged(nameof(CanConnect));
                OnPropertyChanged(nameof(CanDeleteConnection));
            }
            else if (propertyName == nameof(IsConnected) || propertyName == nameof(IsConnecting))
            {
                OnPropertyChanged(nameof(CanConnect));
                OnPropertyChanged(nameof(CanDisconnect));
                OnPropertyChanged(nameof(CanDeleteConnection));
            }
            else if (propertyName == nameof(NewHost) || propertyName == nameof(NewPort) || propertyName == nameof(NewName))
            {
                OnPropertyChanged(nameof(CanAddConnection));
            }
        }

        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string? propertyName = null)
        {
            // Returns false and raises nothing when the value is unchanged, for example setting
            // NewPort to 3000 while it is already 3000.
            if (Equals(backingStore, value)) return false;
            
            backingStore = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
