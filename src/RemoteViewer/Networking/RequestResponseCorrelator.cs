/*
 * Matches replies to outgoing requests by a generated ID. SendRequestAsync registers a
 * PendingRequest under a fresh ID, sends a CorrelatedSocketMessage that carries the ID and awaits
 * that request's task. The receive path must call ProcessResponse with the incoming context, data
 * and ID to complete it. Each pending request faults with TimeoutException when its own timer
 * expires, and SendRequestAsync removes the entry from the shared dictionary when it finishes,
 * with a 30-second sweep as a backstop. Dispose cancels whatever is still waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using RemoteViewer.Protocol;

namespace RemoteViewer.Networking
{
    /// <summary>
    /// Manages request-response correlation for socket communications
    /// Single Responsibility: Correlate requests with their responses
    /// </summary>
    public class RequestResponseCorrelator : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Stores pending requests waiting for responses
        /// </summary>
        private class PendingRequest
        {
            public string RequestId { get; }
            public string Context { get; }
            /// <summary>
            /// Completed once, by a response, the timeout callback or Cancel; each of these uses a
            /// TrySet call, so any later completion is a no-op.
            /// </summary>
            private readonly TaskCompletionSource<object?> _tcs;
            private readonly CancellationTokenSource _cts;
            private readonly DateTime _createdAt;
            private readonly TimeSpan _timeout;
            
            public PendingRequest(string requestId, string context, TimeSpan timeout)
            {
                RequestId = requestId;
                Context = context;
                _timeout = timeout;
                _createdAt = DateTime.UtcNow;
                _tcs = new TaskCompletionSource<object?>();
                // The source cancels itself after the timeout, and the registered callback fires
                // on any cancellation of this source, not only on expiry.
                _cts = new CancellationTokenSource(timeout);
                
                _cts.Token.Register(() => 
                {
                    _tcs.TrySetException(new TimeoutException($"Request {requestId} timed out"));
                });
            }
            
            public async Task<T?> GetResponseAsync<T>() where T : class
            {
                var result = await _tcs.Task;
                // A response of a different type comes back as null rather than as an exception.
                return result as T;
            }
            
            public void SetResponse(object? response)
            {
                // The result is set before the source is cancelled, so the callback's
                // TrySetException finds the task already done and the caller gets the response,
                // not a timeout.
                _tcs.TrySetResult(response);
                _cts.Cancel();
            }
            
            public void Cancel()
            {
                // Canceled is set first for the same reason, so the waiter sees cancellation
                // rather than a timeout.
                _tcs.TrySetCanceled();
                _cts.Cancel();
            }
            
            /// <summary>
            /// Used by the sweep; a request older than its timeout has normally already faulted
            /// through its token.
            /// </summary>
            public bool IsTimedOut(DateTime now) => (now - _createdAt) > _timeout;
        }
        
        private readonly ConcurrentDictionary<string, PendingRequest> _pendingRequests;
        private readonly System.Threading.Timer _cleanupTimer;
        /// <summary>
        /// Changed only through Interlocked.Increment, so IDs stay distinct across threads.
        /// </summary>
        private int _requestIdCounter;
        
        public RequestResponseCorrelator()
        {
            _pendingRequests = new ConcurrentDictionary<string, PendingRequest>();
            
            // Start cleanup timer to remove stale requests
            _cleanupTimer = new System.Threading.Timer(CleanupTimedOutRequests, null, 
                TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }
        
        /// <summary>
        /// Sends a request and waits for the correlated response
        /// </summary>
        public async Task<T?> SendRequestAsync<T>(SocketClient client, string context, 
            object? data = null, TimeSpan? timeout = null) where T : class
        {
            // Fails before anything is registered, so no pending entry is left behind while
            // disconnected.
            if (!client.IsConnected)
                throw new InvalidOperationException("Client is not connected");
            
            var requestId = GenerateRequestId();
            // Waits 10 seconds by default when no timeout is given.
            var actualTimeout = timeout ?? TimeSpan.FromSeconds(10);
            var pendingRequest = new PendingRequest(requestId, context, actualTimeout);
            
            // TryAdd fails only if the ID is already present, which the counter in
            // GenerateRequestId avoids.
            if (!_pendingRequests.TryAdd(requestId, pendingRequest))
            {
                throw new InvalidOperationException("Failed to add pending request");
            }
            
            try
            {
                // Always use correlated message to ensure ID is in JSON
                var correlatedMessage = new CorrelatedSocketMessage(context, data, requestId);
                
                await client.SendMessageAsync(correlatedMessage);
                Logger.Debug($"Sent correlated request {requestId} for {context}");
                
                // Completes when ProcessResponse supplies data under this ID, faults after the
                // timeout, or is canceled by the sweep or Dispose; a cancellation reaches the
                // caller as an exception without the timeout log.
                var response = await pendingRequest.GetResponseAsync<T>();
                Logger.Debug($"Received response for request {requestId}");
                
                return response;
            }
            catch (TimeoutException)
            {
                Logger.Warn($"Request {requestId} for {context} timed out after {actualTimeout.TotalSeconds}s");
                throw;
            }
            finally
            {
                // Runs on every exit, including send failures and cancellation, so a late reply
                // for this ID finds nothing and is dropped.
                _pendingRequests.TryRemove(requestId, out _);
            }
        }
        
        /// <summary>
        /// Processes an incoming response and correlates it with pending request
        /// </summary>
        public void ProcessResponse(string context, object? data, string? correlationId = null)
        {
            // Messages without an ID are ignored here.
            if (string.IsNullOrEmpty(correlationId))
            {
                return; // Not a correlated response
            }
            
            // An unknown ID, such as a reply that arrives after its request timed out and was
            // removed, is dropped silently.
            if (_pendingRequests.TryGetValue(correlationId, out var request))
            {
                // Verify response matches expected context (with tolerance for different response types)
                if (request.Context == context || IsResponseForRequest(request.Context, context))
                {
                    // A reply whose context neither equals nor maps to the request's context is
                    // ignored, and the request keeps waiting until it times out.
                    request.SetResponse(data);
                    Logger.Debug($"Matched response for request {correlationId} ({context})");
                }
            }
        }
        
        /// <summary>
        /// Checks if a response context is valid for a given request context
        /// </summary>
        private bool IsResponseForRequest(string requestContext, string responseContext)
        {
            // Maps each request context to the reply context it accepts, e.g. a browseartists
            // request accepts an artists reply and ping accepts pong; unlisted request contexts
            // accept only an exact match, which ProcessResponse checks first.
            return requestContext switch
            {
                "browsegenres" => responseContext == "genres",
                "browseartists" => responseContext == "artists",
                "browsealbums" => responseContext == "albums",
                "browsetracks" => responseContext == "tracks",
                "playlistlist" => responseContext == "playlists",
                "nowplayinglist" => responseContext == "nowplayinglist",
                "nowplayingtrack" => responseContext == "nowplayingtrack",
                "nowplayingcover" => responseContext == "nowplayingcover",
                "nowplayingposition" => responseContext == "nowplayingposition",
                "nowplayinglyrics" => responseContext == "nowplayinglyrics",
                "ping" => responseContext == "pong",  // Handle ping/pong response
                _ => false
            };
        }
        
        private string GenerateRequestId()
        {
            var id = Interlocked.Increment(ref _requestIdCounter);
            // Joins the counter and the current UTC ticks, e.g. req_5_ followed by the tick count.
            return $"req_{id}_{DateTime.UtcNow.Ticks}";
        }
        
        private void CleanupTimedOutRequests(object? state)
        {
            var now = DateTime.UtcNow;
            // Keys are gathered first and removed in a second pass; ConcurrentDictionary
            // enumeration tolerates concurrent changes, and TryRemove skips entries that
            // SendRequestAsync already removed.
            var timedOutRequests = new System.Collections.Generic.List<string>();
            
            foreach (var kvp in _pendingRequests)
            {
                if (kvp.Value.IsTimedOut(now))
                {
                    timedOutRequests.Add(kvp.Key);
                }
            }
            
            foreach (var requestId in timedOutRequests)
            {
                if (_pendingRequests.TryRemove(requestId, out var request))
                {
                    // The timeout has normally already faulted the task, so this TrySetCanceled
                    // usually has no effect and the step mainly drops the entry.
                    request.Cancel();
                    Logger.Debug($"Cleaned up timed-out request {requestId}");
                }
            }
        }
        
        public void Dispose()
        {
            _cleanupTimer?.Dispose();
            
            // Each still-waiting caller's task is canceled before the dictionary is cleared.
            foreach (var request in _pendingRequests.Values)
            {
                request.Cancel();
            }
            
            _pendingRequests.Clear();
        }
    }
    
    /// <summary>
    /// Extended SocketMessage that includes correlation ID
    /// </summary>
    public class CorrelatedSocketMessage : SocketMessage
    {
        /// <summary>
        /// Holds the request ID that ProcessResponse expects back as its correlationId.
        /// </summary>
        public string? CorrelationId { get; }
        
        public CorrelatedSocketMessage(string context, object? data, string correlationId) 
            : base(context, data)
        {
            CorrelationId = correlationId;
        }
        
        /// <summary>
        /// Serializes to JSON including correlation ID
        /// </summary>
        public string ToJson()
        {
            // Writes the lower-case keys context, data and id, with id holding the correlation ID.
            return Newtonsoft.Json.JsonConvert.SerializeObject(new 
            { 
                context = Context, 
                data = Data, 
                id = CorrelationId 
            });
        }
    }
}
