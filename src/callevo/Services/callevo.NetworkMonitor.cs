/*
 * Watches network availability and reports it through three events, using two sources: the
 * platform's network-change notifications and a timer that polls availability every five seconds,
 * with its first check right away. Both sources share _lastNetworkState, which the constructor
 * seeds, so a poll raises events only when the current state differs from the last one either
 * source recorded. Each availability transition raises NetworkAvailable or NetworkUnavailable
 * first and then NetworkChanged, while an address change raises only NetworkChanged. Start and
 * Stop are guarded by _isMonitoring, so repeated calls do nothing, and Dispose just calls Stop.
 */
using Timer = System.Threading.Timer;
using System;
using System.Net.NetworkInformation;
using System.Threading;
using NLog;

namespace callevo.Services
{
    public class NetworkMonitor : INetworkMonitor, IDisposable
    {
        private readonly static NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        private Timer? _checkTimer;
        /// <summary>
        /// Last known availability; written from the notification thread and from timer callbacks,
        /// and compared by each poll.
        /// </summary>
        private bool _lastNetworkState;
        private bool _isMonitoring;

        public event EventHandler? NetworkAvailable;
        public event EventHandler? NetworkUnavailable;
        public event EventHandler? NetworkChanged;

        public bool IsNetworkAvailable
        {
            get
            {
                return NetworkInterface.GetIsNetworkAvailable();
            }
        }

        public NetworkMonitor()
        {
            _lastNetworkState = IsNetworkAvailable;
        }

        public void Start()
        {
            if (_isMonitoring)
                return;

            // Set before subscribing so a second Start returns early instead of attaching the
            // handlers twice and creating a second timer.
            _isMonitoring = true;

            // Subscribe to network change events
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;

            // Also periodically check (backup method for better detection)
            _checkTimer = new Timer(CheckNetworkState, null, TimeSpan.Zero, TimeSpan.FromSeconds(5));

            Logger.Info("Network monitoring started");
        }

        public void Stop()
        {
            if (!_isMonitoring)
                return;

            _isMonitoring = false;

            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;

            _checkTimer?.Dispose();
            _checkTimer = null;

            Logger.Info("Network monitoring stopped");
        }

        /// <summary>
        /// Raises events on every notification, even when the value matches _lastNetworkState;
        /// recording the value afterwards keeps the next poll from raising the same transition
        /// again.
        /// </summary>
        private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        {
            Logger.Debug($"Network availability changed: {e.IsAvailable}");

            if (e.IsAvailable)
            {
                NetworkAvailable?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                NetworkUnavailable?.Invoke(this, EventArgs.Empty);
            }

            NetworkChanged?.Invoke(this, EventArgs.Empty);
            _lastNetworkState = e.IsAvailable;
        }

        private void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            Logger.Debug("Network address changed");
            NetworkChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs on a thread pool thread. The try also covers subscriber handlers, so an exception
        /// thrown by one of them is logged instead of escaping the timer callback.
        /// </summary>
        private void CheckNetworkState(object? state)
        {
            try
            {
                var currentState = IsNetworkAvailable;
                if (currentState != _lastNetworkState)
                {
                    Logger.Info($"Network state changed: {_lastNetworkState} -> {currentState}");

                    if (currentState)
                    {
                        NetworkAvailable?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        NetworkUnavailable?.Invoke(this, EventArgs.Empty);
                    }

                    NetworkChanged?.Invoke(this, EventArgs.Empty);
                    _lastNetworkState = currentState;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error checking network state");
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
