/*
 * Drives automatic reconnection after an unexpected disconnect by retrying the same host and port
 * with growing delays, for up to ten attempts. OnConnectionLost starts a cycle.
 * ScheduleReconnection then arms a one-shot timer that runs TryReconnect and a one-second
 * countdown timer that raises CountdownTick, and each failed attempt schedules the next one. The
 * attempt count, the reconnecting flag and the timers are shared between the caller's thread and
 * timer threads, and _reconnectLock guards scheduling and cancellation. Progress is reported
 * through the events and through ConnectionStateManager transitions to Reconnecting, then to
 * Disconnected when the cycle gives up or is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using RemoteViewer.Networking;

namespace RemoteViewer.Networking
{
    /// <summary>
    /// Event data describing a reconnection attempt
    /// </summary>
    public class ReconnectionEventArgs : EventArgs
    {
        public int Attempt { get; set; }
        public int MaxAttempts { get; set; }
        public int NextDelayMs { get; set; }
        /// <summary>
        /// Integer division truncates to whole seconds, so a NextDelayMs of 2000 reads next in 2s
        /// and 1500 would read 1s.
        /// </summary>
        public string Status => $"Reconnecting... (attempt {Attempt}/{MaxAttempts}, next in {NextDelayMs / 1000}s)";
    }

    /// <summary>
    /// Handles automatic reconnection with exponential backoff
    /// </summary>
    public class ReconnectionManager : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        private readonly SocketClient _client;
        private readonly ConnectionStateManager _stateManager;
        private System.Threading.Timer? _reconnectTimer;
        private System.Threading.Timer? _countdownTimer;
        /// <summary>
        /// Counts attempts in the current cycle and indexes the backoff table when scheduling; it
        /// is reset to zero on success, on cancel and when a new cycle starts.
        /// </summary>
        private int _reconnectAttempts;
        private bool _autoReconnectEnabled = true;
        private string? _lastHost;
        private int _lastPort;
        private readonly object _reconnectLock = new object();
        private int _currentCountdown;
        /// <summary>
        /// Stays true from OnConnectionLost until success, giving up or cancellation; a failed
        /// attempt reschedules only while it is still set, so clearing it stops the loop.
        /// </summary>
        private bool _isReconnecting;
        
        // Configuration
        private readonly int[] _backoffDelays = { 1000, 2000, 4000, 8000, 16000, 30000 };
        /// <summary>
        /// Caps a cycle at ten attempts; with the backoff table the waits before them are 1, 2, 4,
        /// 8 and 16 seconds, then 30 seconds five times, 181 seconds in all.
        /// </summary>
        private const int MaxReconnectAttempts = 10;
        
        public event EventHandler<ReconnectionEventArgs>? ReconnectionAttempting;
        public event EventHandler? ReconnectionSucceeded;
        public event EventHandler<string>? ReconnectionFailed;
        /// <summary>
        /// Raised about once a second with the whole seconds left before the next attempt, counting
        /// down from the delay in seconds to 1.
        /// </summary>
        public event EventHandler<int>? CountdownTick;
        
        /// <summary>
        /// Only OnConnectionLost checks this, so turning it off blocks new cycles but does not stop
        /// a running one; CancelReconnection does that.
        /// </summary>
        public bool AutoReconnectEnabled
        {
            get { return _autoReconnectEnabled; }
            set { _autoReconnectEnabled = value; }
        }
        
        public bool IsReconnecting => _isReconnecting;
        public int ReconnectAttempts => _reconnectAttempts;
        public int MaxAttempts => MaxReconnectAttempts;
        
        public ReconnectionManager(SocketClient client, ConnectionStateManager stateManager)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
        }
        
        /// <summary>
        /// Called when connection is lost unexpectedly
        /// </summary>
        public void OnConnectionLost(string host, int port)
        {
            lock (_reconnectLock)
            {
                // A second loss report during a running cycle is ignored, so the attempt count and
                // target are not reset mid-cycle.
                if (!_autoReconnectEnabled || _isReconnecting)
                {
                    return;
                }
                
                Logger.Info($"Connection lost to {host}:{port}. Starting auto-reconnection...");
                _lastHost = host;
                _lastPort = port;
                _reconnectAttempts = 0;
                _isReconnecting = true;
                
                ScheduleReconnection();
            }
        }
        
        /// <summary>
        /// Schedules next reconnection attempt with exponential backoff
        /// </summary>
        private void ScheduleReconnection()
        {
            // Both callers hold _reconnectLock when calling here. Reaching the cap ends the cycle:
            // the flag is cleared before ReconnectionFailed fires, the state moves to
            // Disconnected, and no timer is armed.
            if (_reconnectAttempts >= MaxReconnectAttempts)
            {
                Logger.Warn($"Max reconnection attempts ({MaxReconnectAttempts}) reached");
                _isReconnecting = false;
                ReconnectionFailed?.Invoke(this, $"Failed to reconnect after {MaxReconnectAttempts} attempts");
                _stateManager.TransitionTo(ConnectionState.Disconnected, "Max reconnection attempts reached");
                return;
            }
            
            var delay = GetBackoffDelay(_reconnectAttempts);
            // Whole seconds of the wait, e.g. 4000 ms gives 4; OnCountdownTick reports this value
            // and then decrements it.
            _currentCountdown = delay / 1000; // Convert to seconds
            _stateManager.TransitionTo(ConnectionState.Reconnecting, 
                $"Reconnecting in {_currentCountdown}s (attempt {_reconnectAttempts + 1}/{MaxReconnectAttempts})");
            Logger.Info($"Scheduling reconnection attempt {_reconnectAttempts + 1} in {delay}ms");
            
            // Start countdown timer
            _countdownTimer?.Dispose();
            // A due time of 0 makes the first tick fire at once, so a 4-second wait reports 4, 3,
            // 2, 1 at one-second steps; the previous countdown timer is disposed first so two
            // never run together.
            _countdownTimer = new System.Threading.Timer(OnCountdownTick, null, 0, 1000);
            
            _reconnectTimer?.Dispose();
            // One-shot timer (period Infinite) that runs TryReconnect after the delay; the timer
            // does not await the async lambda, so TryReconnect handles its own exceptions.
            _reconnectTimer = new System.Threading.Timer(async _ => await TryReconnect(), null, delay, Timeout.Infinite);
        }
        
        /// <summary>
        /// Handles countdown tick for UI updates
        /// </summary>
        private void OnCountdownTick(object? state)
        {
            // When the count reaches zero the timer disposes itself; TryReconnect also stops it as
            // soon as the attempt begins.
            if (_currentCountdown > 0)
            {
                CountdownTick?.Invoke(this, _currentCountdown);
                _currentCountdown--;
            }
            else
            {
                _countdownTimer?.Dispose();
                _countdownTimer = null;
            }
        }
        
        /// <summary>
        /// Attempts to reconnect to the server
        /// </summary>
        private async Task TryReconnect()
        {
            // Stop countdown
            _countdownTimer?.Dispose();
            _countdownTimer = null;
            
            lock (_reconnectLock)
            {
                // Incremented before connecting, so the first attempt reports 1 and the count
                // matches the attempt number in logs and events.
                _reconnectAttempts++;
            }
            Logger.Info($"Attempting reconnection {_reconnectAttempts}/{MaxReconnectAttempts} to {_lastHost}:{_lastPort}");
            // NextDelayMs uses the already incremented count, which is the index
            // ScheduleReconnection will use if this attempt fails; after attempt 1 it is 2000.
            ReconnectionAttempting?.Invoke(this, new ReconnectionEventArgs 
            { 
                Attempt = _reconnectAttempts,
                MaxAttempts = MaxReconnectAttempts,
                NextDelayMs = GetBackoffDelay(_reconnectAttempts)
            });
            
            try
            {
                // Uses the host and port saved by OnConnectionLost, which are set before any
                // attempt is scheduled.
                var success = await _client.ConnectAsync(_lastHost!, _lastPort, false);
                
                if (success)
                {
                    Logger.Info("Reconnection successful!");
                    // Success clears the count and the flag before ReconnectionSucceeded is
                    // raised, so handlers see the cycle as finished and a later loss can start a
                    // new one.
                    _reconnectAttempts = 0;
                    _isReconnecting = false;
                    ReconnectionSucceeded?.Invoke(this, EventArgs.Empty);
                    
                    // Restore session state after reconnection
                    await RestoreSessionState();
                }
                else
                {
                    Logger.Warn($"Reconnection attempt {_reconnectAttempts} failed");
                    lock (_reconnectLock)
                    {
                        // CancelReconnection clears the flag under the same lock, so an attempt
                        // that finishes after a cancel does not schedule another.
                        if (_isReconnecting)
                            ScheduleReconnection();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Reconnection attempt {_reconnectAttempts} failed with exception");
                lock (_reconnectLock)
                {
                    // An exception counts as a failed attempt and follows the same reschedule
                    // rule.
                    if (_isReconnecting)
                        ScheduleReconnection();
                }
            }
        }
        
        /// <summary>
        /// Gets exponential backoff delay for current attempt
        /// </summary>
        private int GetBackoffDelay(int attempt)
        {
            // Attempts past the table's end use its last entry, e.g. attempt 7 gets 30000.
            if (attempt >= _backoffDelays.Length)
                return _backoffDelays[^1]; // Last (max) delay
                
            return _backoffDelays[attempt];
        }
        
        /// <summary>
        /// Restores session state after reconnection
        /// </summary>
        private async Task RestoreSessionState()
        {
            // Only waits 500 ms and logs; any exception is logged here and not passed on to
            // TryReconnect.
            try
            {
                Logger.Info("Restoring session state after reconnection...");
                
                // Small delay to let connection stabilize
                await Task.Delay(500);
                
                Logger.Info("Session state restoration complete");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to restore session state");
            }
        }
        
        /// <summary>
        /// Cancels any active reconnection attempts
        /// </summary>
        public void CancelReconnection()
        {
            // Disposes both timers and clears the flag under the lock, so a failed attempt already
            // in flight sees the flag cleared and does not reschedule; the state moves to
            // Disconnected only from Reconnecting, and other states are left alone.
            lock (_reconnectLock)
            {
                Logger.Info("Cancelling reconnection attempts");
                _reconnectTimer?.Dispose();
                _reconnectTimer = null;
                _countdownTimer?.Dispose();
                _countdownTimer = null;
                _reconnectAttempts = 0;
                _isReconnecting = false;
                
                if (_stateManager.CurrentState == ConnectionState.Reconnecting)
                {
                    _stateManager.TransitionTo(ConnectionState.Disconnected, "Reconnection cancelled by user");
                }
            }
        }
        
        /// <summary>
        /// Resets reconnection state
        /// </summary>
        public void Reset()
        {
            // Also forgets the target, so the next cycle needs OnConnectionLost with a host and
            // port.
            CancelReconnection();
            _lastHost = null;
            _lastPort = 0;
        }
        
        public void Dispose()
        {
            // Through CancelReconnection, disposing also moves a Reconnecting state to
            // Disconnected.
            CancelReconnection();
            _reconnectTimer?.Dispose();
            _countdownTimer?.Dispose();
        }
    }
}
