/*
 * Splits outgoing byte arrays into base64 chunks of up to 512 KB and rebuilds incoming chunks into
 * whole payloads, grouped by transfer id. ProcessChunk checks the chunk count, index, base64 text,
 * chunk size and running total, then stores the chunk in a per-id ChunkedTransfer held in a
 * concurrent dictionary. It raises TransferProgress after each stored chunk; once every index has
 * arrived it removes the transfer and raises TransferCompleted with the joined bytes. A failed
 * check or an exception removes and disposes the transfer and raises TransferError. A timer
 * running once a minute drops transfers that have had no new chunk for more than five minutes, and
 * Dispose stops that timer and clears what is left.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace RemoteViewer.Networking
{
    /// <summary>
    /// Handles chunked transfer of large data
    /// </summary>
    public class ChunkedDataHandler : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Keyed by transfer id. It is read and changed both by ProcessChunk callers and by the
        /// cleanup timer, which runs on a thread-pool thread.
        /// </summary>
        private readonly ConcurrentDictionary<string, ChunkedTransfer> _activeTransfers;
        /// <summary>
        /// The timer first fires one minute after construction and then once a minute until
        /// Dispose.
        /// </summary>
        private readonly System.Threading.Timer _cleanupTimer;
        private const int MaxChunkSize = 512 * 1024; // 512KB per chunk
        private const int MaxTotalSize = 10 * 1024 * 1024; // 10MB total

        public event EventHandler<ChunkedDataCompletedEventArgs> TransferCompleted;
        public event EventHandler<ChunkedDataProgressEventArgs> TransferProgress;
        public event EventHandler<ChunkedDataErrorEventArgs> TransferError;

        public ChunkedDataHandler()
        {
            _activeTransfers = new ConcurrentDictionary<string, ChunkedTransfer>();
            _cleanupTimer = new System.Threading.Timer(CleanupAbandonedTransfers, null, 
                TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// Process incoming chunk data
        /// </summary>
        public void ProcessChunk(string transferId, int chunkIndex, int totalChunks, string encodedData, string contentType = null)
        {
            try
            {
                // The upper bound is the ceiling of MaxTotalSize / MaxChunkSize: (10485760 +
                // 524287) / 524288 = 20 in integer division, so at most 20 chunks are accepted.
                // The error path runs before any transfer exists for a new id.
                if (totalChunks <= 0 || totalChunks > (MaxTotalSize + MaxChunkSize - 1) / MaxChunkSize)
                {
                    Logger.Warn($"Invalid chunk count {totalChunks} for transfer {transferId}");
                    HandleTransferError(transferId, "Invalid chunk count");
                    return;
                }

                // The first chunk seen for an id fixes the stored chunk count and content type,
                // and later chunks reuse that transfer. The transfer is created before the index
                // check, so a bad index below discards it together with any chunks it already
                // holds.
                var transfer = _activeTransfers.GetOrAdd(transferId, 
                    id => new ChunkedTransfer(id, totalChunks, contentType));

                if (chunkIndex < 0 || chunkIndex >= totalChunks)
                {
                    Logger.Warn($"Invalid chunk index {chunkIndex} for transfer {transferId}");
                    HandleTransferError(transferId, "Invalid chunk index");
                    return;
                }

                // Decode base64 chunk data
                byte[] decodedData;
                try
                {
                    // Invalid base64 raises FormatException, handled here. A null string raises
                    // ArgumentNullException instead, which reaches the outer catch.
                    decodedData = Convert.FromBase64String(encodedData);
                }
                catch (FormatException ex)
                {
                    Logger.Error(ex, $"Failed to decode chunk {chunkIndex} for transfer {transferId}");
                    HandleTransferError(transferId, "Failed to decode chunk data");
                    return;
                }

                // Validate chunk size
                if (decodedData.Length > MaxChunkSize)
                {
                    Logger.Warn($"Chunk {chunkIndex} exceeds size limit for transfer {transferId}");
                    HandleTransferError(transferId, "Chunk exceeds size limit");
                    return;
                }

                // Validate total size
                if ((long)transfer.GetProgress().ReceivedBytes + decodedData.Length > MaxTotalSize)
                {
                    // Reached when the bytes already stored plus this chunk would pass 10 MB. The
                    // sum is widened to long so the addition cannot wrap.
                    Logger.Warn($"Transfer {transferId} exceeds total size limit");
                    HandleTransferError(transferId, "Transfer exceeds size limit");
                    return;
                }

                // Add chunk to transfer
                if (!transfer.AddChunk(chunkIndex, decodedData))
                {
                    // AddChunk returns false only when the index is outside the count fixed by the
                    // first chunk. The transfer is kept and no error event is raised. A repeated
                    // index returns true, so progress is reported again.
                    Logger.Warn($"Failed to add chunk {chunkIndex} to transfer {transferId}");
                    return;
                }

                // Report progress
                var progress = transfer.GetProgress();
                // PercentComplete uses integer division. For example, 3 of 7 chunks gives 300 / 7
                // = 42. Handlers run on whichever thread called ProcessChunk.
                TransferProgress?.Invoke(this, new ChunkedDataProgressEventArgs
                {
                    TransferId = transferId,
                    ReceivedChunks = progress.ReceivedChunks,
                    TotalChunks = progress.TotalChunks,
                    ReceivedBytes = progress.ReceivedBytes,
                    PercentComplete = (progress.ReceivedChunks * 100) / progress.TotalChunks
                });

                // Check if transfer is complete
                if (transfer.IsComplete())
                {
                    // Two threads can both see the transfer as complete. CompleteTransfer uses
                    // TryRemove, so only one of them raises TransferCompleted.
                    CompleteTransfer(transferId, transfer);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Error processing chunk for transfer {transferId}");
                // Any exception that gets past the checks above is turned into a TransferError
                // event for this id.
                HandleTransferError(transferId, "Internal error processing chunk");
            }
        }

        /// <summary>
        /// Prepare data for chunked transfer
        /// </summary>
        public ChunkedDataRequest[] PrepareChunkedData(byte[] data, string contentType = null)
        {
            // A payload of exactly 10 MB is allowed, which matches the receiver's total limit.
            if (data.Length > MaxTotalSize)
            {
                throw new ArgumentException($"Data exceeds maximum size of {MaxTotalSize} bytes");
            }

            // Each call gets a new GUID, so separate payloads never share a transfer id.
            var transferId = Guid.NewGuid().ToString();
            // For example, 1,200,000 bytes gives ceiling(2.29) = 3 chunks of 524288, 524288 and
            // 151424 bytes. An empty array gives no requests.
            var totalChunks = (int)Math.Ceiling((double)data.Length / MaxChunkSize);
            var requests = new ChunkedDataRequest[totalChunks];

            for (int i = 0; i < totalChunks; i++)
            {
                var offset = i * MaxChunkSize;
                // Every chunk except the last is full size; the last holds whatever remains.
                var chunkSize = Math.Min(MaxChunkSize, data.Length - offset);
                var chunkData = new byte[chunkSize];
                Array.Copy(data, offset, chunkData, 0, chunkSize);

                requests[i] = new ChunkedDataRequest
                {
                    TransferId = transferId,
                    ChunkIndex = i,
                    TotalChunks = totalChunks,
                    Data = Convert.ToBase64String(chunkData),
                    ContentType = contentType
                };
            }

            Logger.Info($"Prepared {totalChunks} chunks for transfer {transferId} ({data.Length} bytes)");
            return requests;
        }

        /// <summary>
        /// Only the caller that wins TryRemove goes on. If GetCompleteData returns null because
        /// chunks are missing, no event is raised and the transfer is already gone from the
        /// dictionary.
        /// </summary>
        private void CompleteTransfer(string transferId, ChunkedTransfer transfer)
        {
            if (_activeTransfers.TryRemove(transferId, out _))
            {
                // Assemble complete data
                var completeData = transfer.GetCompleteData();
                
                if (completeData != null)
                {
                    Logger.Info($"Transfer {transferId} completed ({completeData.Length} bytes)");
                    
                    TransferCompleted?.Invoke(this, new ChunkedDataCompletedEventArgs
                    {
                        TransferId = transferId,
                        Data = completeData,
                        ContentType = transfer.ContentType
                    });
                }
            }
        }

        private void HandleTransferError(string transferId, string error)
        {
            // TransferError is raised even when no transfer was stored for the id, as with a bad
            // chunk count on a first chunk.
            if (_activeTransfers.TryRemove(transferId, out var transfer))
            {
                transfer.Dispose();
            }

            TransferError?.Invoke(this, new ChunkedDataErrorEventArgs
            {
                TransferId = transferId,
                Error = error
            });
        }

        /// <summary>
        /// Works in two passes: it first collects the stale ids, then removes them. TryRemove skips
        /// any id that completed or failed in between. Enumerating a ConcurrentDictionary while it
        /// changes does not throw.
        /// </summary>
        private void CleanupAbandonedTransfers(object state)
        {
            var now = DateTime.UtcNow;
            var abandoned = new List<string>();

            foreach (var kvp in _activeTransfers)
            {
                // The five-minute timeout runs from the last newly stored chunk, not from when the
                // transfer began.
                if (kvp.Value.IsAbandoned(now, TimeSpan.FromMinutes(5)))
                {
                    abandoned.Add(kvp.Key);
                }
            }

            foreach (var transferId in abandoned)
            {
                if (_activeTransfers.TryRemove(transferId, out var transfer))
                {
                    transfer.Dispose();
                    Logger.Warn($"Cleaned up abandoned transfer {transferId}");
                }
            }
        }

        /// <summary>
        /// The timer is disposed first so a cleanup pass is not started on transfers being cleared.
        /// A tick already running may still overlap.
        /// </summary>
        public void Dispose()
        {
            _cleanupTimer?.Dispose();
            foreach (var transfer in _activeTransfers.Values)
            {
                transfer.Dispose();
            }
            _activeTransfers.Clear();
        }

        /// <summary>
        /// Represents an in-progress chunked transfer
        /// </summary>
        private class ChunkedTransfer : IDisposable
        {
            private readonly string _transferId;
            private readonly int _totalChunks;
            /// <summary>
            /// One slot per chunk index, holding the decoded bytes in the order they will be
            /// joined.
            /// </summary>
            private readonly byte[][] _chunks;
            /// <summary>
            /// Marks which indexes have arrived. Completion and progress are based on these flags,
            /// not on null slots in _chunks.
            /// </summary>
            private readonly bool[] _receivedChunks;
            private readonly DateTime _startTime;
            private DateTime _lastActivityTime;
            /// <summary>
            /// Running sum of stored chunk lengths. It sizes the joined array and is checked
            /// against the 10 MB total.
            /// </summary>
            private int _totalBytes;
            /// <summary>
            /// Held while adding a chunk and while joining. IsComplete and GetProgress read the
            /// flags without it.
            /// </summary>
            private readonly object _syncRoot = new object();

            public string ContentType { get; }

            public ChunkedTransfer(string transferId, int totalChunks, string contentType)
            {
                _transferId = transferId;
                _totalChunks = totalChunks;
                _chunks = new byte[totalChunks][];
                _receivedChunks = new bool[totalChunks];
                _startTime = DateTime.UtcNow;
                _lastActivityTime = _startTime;
                // A null content type becomes the generic binary type.
                ContentType = contentType ?? "application/octet-stream";
            }

            /// <summary>
            /// The range check runs outside the lock because the chunk count never changes. A
            /// repeated index keeps the first data and does not refresh the activity time.
            /// </summary>
            public bool AddChunk(int index, byte[] data)
            {
                if (index < 0 || index >= _totalChunks)
                    return false;

                lock (_syncRoot)
                {
                    if (_receivedChunks[index])
                        return true; // Already received

                    _chunks[index] = data;
                    _receivedChunks[index] = true;
                    _totalBytes += data.Length;
                    _lastActivityTime = DateTime.UtcNow;
                }

                return true;
            }

            /// <summary>
            /// Scans all flags on each call and stops at the first gap.
            /// </summary>
            public bool IsComplete()
            {
                for (int i = 0; i < _totalChunks; i++)
                {
                    if (!_receivedChunks[i])
                        return false;
                }
                return true;
            }

            public byte[] GetCompleteData()
            {
                lock (_syncRoot)
                {
                    if (!IsComplete())
                        return null;

                    // Because every flag is set, every slot holds data and the chunk lengths add
                    // up to exactly _totalBytes. Chunks are copied in index order.
                    var completeData = new byte[_totalBytes];
                    int offset = 0;

                    for (int i = 0; i < _totalChunks; i++)
                    {
                        var chunk = _chunks[i];
                        if (chunk != null)
                        {
                            Array.Copy(chunk, 0, completeData, offset, chunk.Length);
                            offset += chunk.Length;
                        }
                    }

                    return completeData;
                }
            }

            /// <summary>
            /// Counts flags on each call. The byte total is the sum of stored chunk lengths.
            /// </summary>
            public (int ReceivedChunks, int TotalChunks, int ReceivedBytes) GetProgress()
            {
                int receivedCount = 0;
                for (int i = 0; i < _totalChunks; i++)
                {
                    if (_receivedChunks[i])
                        receivedCount++;
                }
                return (receivedCount, _totalChunks, _totalBytes);
            }

            public bool IsAbandoned(DateTime now, TimeSpan timeout)
            {
                // Strictly greater than: a transfer idle for exactly the timeout is kept.
                return (now - _lastActivityTime) > timeout;
            }

            /// <summary>
            /// Only releases the chunk arrays. The received flags and byte total stay as they were.
            /// </summary>
            public void Dispose()
            {
                // Clear chunk data
                for (int i = 0; i < _totalChunks; i++)
                {
                    _chunks[i] = null;
                }
            }
        }
    }

    /// <summary>
    /// Request for a single chunk
    /// </summary>
    public class ChunkedDataRequest
    {
        public string TransferId { get; set; } = string.Empty;
        public int ChunkIndex { get; set; }
        public int TotalChunks { get; set; }
        public string Data { get; set; } = string.Empty; // Base64 encoded chunk data
        public string ContentType { get; set; }
    }

    public class ChunkedDataCompletedEventArgs : EventArgs
    {
        public string TransferId { get; set; } = string.Empty;
        public byte[] Data { get; set; } = Array.Empty<byte>();
        public string ContentType { get; set; }
    }

    public class ChunkedDataProgressEventArgs : EventArgs
    {
        public string TransferId { get; set; } = string.Empty;
        public int ReceivedChunks { get; set; }
        public int TotalChunks { get; set; }
        public int ReceivedBytes { get; set; }
        /// <summary>
        /// Ranges from 0 to 100 and is rounded down.
        /// </summary>
        public int PercentComplete { get; set; }
    }

    public class ChunkedDataErrorEventArgs : EventArgs
    {
        public string TransferId { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
    }
}
