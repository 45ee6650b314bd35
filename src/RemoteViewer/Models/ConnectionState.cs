using System;
using System.Drawing;
using System.ComponentModel;

namespace RemoteViewer.Models
{
    /// <summary>
    /// Represents the connection state to a MusicBee device
    /// </summary>
    public class ConnectionState : INotifyPropertyChanged
    {
        /// <summary>
        /// UI-facing connection model. The defaults are localhost:3000, and Reset returns to them.
        /// </summary>
        private bool _isConnected;
        private string _host = "localhost";
        private int _port = 3000;
        private string _statusMessage = "";
        private DateTime? _lastConnected;

        /// <summary>
        /// Whether we're currently connected to a device
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                // Only IsConnected, StatusText and ConnectionButtonText are announced here.
                // Bindings to DeviceTooltip, DeviceIconColor or PowerButtonColor get no
                // notification from this setter.
                if (_isConnected != value)
                {
                    _isConnected = value;
                    OnPropertyChanged(nameof(IsConnected));
                    OnPropertyChanged(nameof(StatusText));
                    OnPropertyChanged(nameof(ConnectionButtonText));

                    if (value)
                    {
                        // Stamped in local time on every change to connected. Disconnecting keeps
                        // the previous value.
                        LastConnected = DateTime.Now;
                    }
                }
            }
        }

        /// <summary>
        /// The IP address or hostname of the MusicBee device
        /// </summary>
        public string Host
        {
            get => _host;
            set
            {
                // The comparison runs before the null fallback, so assigning null stores
                // "localhost". It raises change events even when the host already was "localhost".
                if (_host != value)
                {
                    _host = value ?? "localhost";
                    OnPropertyChanged(nameof(Host));
                    OnPropertyChanged(nameof(ConnectionString));
                    OnPropertyChanged(nameof(HasCustomSettings));
                }
            }
        }

        /// <summary>
        /// The port number to connect to (default: 3000)
        /// </summary>
        public int Port
        {
            get => _port;
            set
            {
                if (_port != value)
                {
                    _port = value;
                    OnPropertyChanged(nameof(Port));
                    OnPropertyChanged(nameof(ConnectionString));
                }
            }
        }

        /// <summary>
        /// The last status message from the device
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                if (_statusMessage != value)
                {
                    // Null is stored as an empty string, so bindings never see null.
                    _statusMessage = value ?? "";
                    OnPropertyChanged(nameof(StatusMessage));
                }
            }
        }

        /// <summary>
        /// When we last connected (for showing reconnect options)
        /// </summary>
        public DateTime? LastConnected
        {
            get => _lastConnected;
            set
            {
                if (_lastConnected != value)
                {
                    _lastConnected = value;
                    OnPropertyChanged(nameof(LastConnected));
                }
            }
        }

        /// <summary>
        /// Formatted connection string for display
        /// </summary>
        public string ConnectionString => $"{Host}:{Port}";

        /// <summary>
        /// Display text for connection status
        /// </summary>
        public string StatusText => IsConnected ? "Connected" : "Disconnected";

        /// <summary>
        /// Button text for connection toggle
        /// </summary>
        public string ConnectionButtonText => IsConnected ? "Disconnect" : "Connect";

        /// <summary>
        /// Whether this device has custom connection settings (host other than localhost)
        /// </summary>
        public bool HasCustomSettings => !string.IsNullOrEmpty(Host) &&
                                         Host != "localhost";

        /// <summary>
        /// Tooltip for device icon
        /// </summary>
        public string DeviceTooltip => IsConnected ?
            $"Connected to {Host}:{Port}" :
            HasCustomSettings ? $"Server: {Host}:{Port}" : "Not connected";

        /// <summary>
        /// Get the appropriate icon color based on connection state
        /// </summary>
        public Color DeviceIconColor => IsConnected ?
            AppConstants.Colors.SUCCESS_GREEN :
            HasCustomSettings ? AppConstants.Colors.CONNECTED_BLUE : AppConstants.Colors.INACTIVE_GRAY;

        /// <summary>
        /// Get the appropriate power button color
        /// </summary>
        public Color PowerButtonColor => IsConnected ?
            AppConstants.Colors.SUCCESS_GREEN :
            AppConstants.Colors.INACTIVE_GRAY;

        /// <summary>
        /// Property change notification
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Reset connection state to disconnected
        /// </summary>
        public void Reset()
        {
            // Each setter raises events only if its value changes. Resetting an already-default
            // instance notifies nothing except LastConnected when it was set.
            IsConnected = false;
            Host = "localhost";
            Port = 3000;
            StatusMessage = "";
            LastConnected = null;
        }

        /// <summary>
        /// Update connection details
        /// </summary>
        public void SetConnection(string host, int port)
        {
            // Calling this with the current values raises no events.
            Host = host;
            Port = port;
        }
    }
}
