/*
 * Holds the current ConnectionState with the time it was entered, plus a reconnect attempt count
 * and the last error message, all written under one lock. TransitionTo ignores a request for the
 * state already held. Otherwise it updates the time, error and counter, then raises StateChanged
 * after the lock is released, passing the old and new states. Reset returns to Disconnected and
 * clears the bookkeeping without raising the event.
 */
using System;
using NLog;

namespace RemoteViewer.Networking
{
    /// <summary>
    /// Explicit state machine for connection lifecycle management
    /// </summary>
    public class ConnectionStateManager
    {
        private ConnectionState _currentState;
        private DateTime _stateChangedAt = DateTime.Now;
        private readonly object _stateLock = new object();
        private int _reconnectAttempts;
        private string? _lastError;
        public ConnectionState CurrentState 
        { 
            get 
            {
                lock (_stateLock)
                {
                    return _currentState;
                }
            }
        }
        
        /// <summary>
        /// Read without the lock, so the value can be a moment out of date during a transition.
        /// </summary>
        public TimeSpan TimeInState => DateTime.Now - _stateChangedAt;
        
        public bool CanSendCommands => CurrentState == ConnectionState.Connected;
        
        /// <summary>
        /// Each comparison reads CurrentState separately, taking the lock each time.
        /// </summary>
        public bool IsConnecting => 
            CurrentState == ConnectionState.Connecting || 
            CurrentState == ConnectionState.Authenticating;
            
        public bool IsConnected =>
            CurrentState == ConnectionState.Connected;
            
        public int ReconnectAttempts => _reconnectAttempts;
        public string? LastError => _lastError;

        public event EventHandler<ConnectionStateChangedEventArgs>? StateChanged;

        /// <summary>
        /// Transition to a new connection state
        /// </summary>
        public void TransitionTo(ConnectionState newState, string reason = null, Exception error = null)
        {
            ConnectionState previousState;
            
            lock (_stateLock)
            {
                previousState = _currentState;
                
                // A repeated state is ignored entirely: no event, no counter change, and any error
                // passed in is discarded. So Reconnecting to Reconnecting does not add an attempt.
                if (previousState == newState)
                {
                    return; // No change
                }

                _currentState = newState;
                _stateChangedAt = DateTime.Now;
                if (error != null)
                {
                    // The message stays until a later error replaces it or the state reaches
                    // Connected, or until Reset.
                    _lastError = error.Message;
                }
                
                if (newState == ConnectionState.Connected)
                {
                    // Reaching Connected clears the error even if this same call passed one in,
                    // because the clear runs after the assignment above.
                    _reconnectAttempts = 0;
                    _lastError = null;
                }
                
                if (newState == ConnectionState.Reconnecting)
                {
                    // Counts each entry into Reconnecting. For example, Reconnecting, then
                    // Connecting, then Reconnecting again gives 2.
                    _reconnectAttempts++;
                }
            }

            // Handlers run without the lock held. One that reads CurrentState may already see a
            // later state if another thread changed it in the meantime.
            StateChanged?.Invoke(this, new ConnectionStateChangedEventArgs
            {
                OldState = previousState,
                NewState = newState,
                Reason = reason,
                Error = error
            });
        }

        /// <summary>
        /// Reset state manager for new connection
        /// </summary>
        public void Reset()
        {
            lock (_stateLock)
            {
                // No StateChanged event is raised, so listeners are not told about this return to
                // Disconnected.
                _currentState = ConnectionState.Disconnected;
                _stateChangedAt = DateTime.Now;
                _reconnectAttempts = 0;
                _lastError = null;
            }
        }
    }

    public class ConnectionStateChangedEventArgs : EventArgs
    {
        public ConnectionState OldState { get; set; }
        public ConnectionState NewState { get; set; }
        public string Reason { get; set; }
        public Exception Error { get; set; }
    }
}
