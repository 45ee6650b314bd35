/*
 * Holds outgoing SocketMessages in a bounded FIFO queue while they cannot be sent, and later
 * replays them through a send function the caller supplies. Enqueue refuses the context names
 * listed in IsRealTimeCommand, and when the queue is full it drops the oldest entry before adding
 * the new one. ProcessQueue takes everything out of the queue, puts priority entries first and
 * then orders by enqueue time, skips entries more than five minutes old, and sends one at a time
 * with a 100 ms pause between sends. A failed send from the important list is put back in the
 * queue if it is under two minutes old. Events report each enqueue, each processing pass and each
 * clear.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using RemoteViewer.Protocol;

namespace RemoteViewer.Networking
{
    /// <summary>
    /// Manages command queuing to prevent overwhelming the connection
    /// </summary>
    public class CommandQueue
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        private readonly ConcurrentQueue<QueuedCommand> _queue;
        private readonly int _maxQueueSize;
        /// <summary>
        /// Increased atomically, so ids start at 1 and are unique within one queue.
        /// </summary>
        private int _commandIdCounter;

        public event EventHandler<CommandQueuedEventArgs> CommandQueued;
        public event EventHandler<CommandsSentEventArgs> CommandsSent;
        public event EventHandler QueueCleared;

        public CommandQueue(int maxQueueSize = 100)
        {
            _queue = new ConcurrentQueue<QueuedCommand>();
            _maxQueueSize = maxQueueSize;
        }

        public int Count => _queue.Count;
        public bool IsEmpty => _queue.IsEmpty;

        /// <summary>
        /// Queue a command for sending when connection is available
        /// </summary>
        public bool Enqueue(SocketMessage message, bool isPriority = false)
        {
            // Don't queue certain real-time commands
            if (IsRealTimeCommand(message.Context))
            {
                Logger.Debug($"Skipping queue for real-time command: {message.Context}");
                // False tells the caller that the message was not kept and must be sent now or
                // dropped.
                return false;
            }

            if (_queue.Count >= _maxQueueSize)
            {
                // With the default limit of 100, the 101st enqueue first removes the entry queued
                // earliest.
                Logger.Warn($"Command queue is full ({_maxQueueSize} items). Dropping oldest command.");
                _queue.TryDequeue(out _); // Remove oldest
            }

            var queuedCommand = new QueuedCommand
            {
                Message = message,
                QueuedAt = DateTime.UtcNow,
                IsPriority = isPriority,
                Id = System.Threading.Interlocked.Increment(ref _commandIdCounter)
            };

            _queue.Enqueue(queuedCommand);
            Logger.Info($"Queued command: {message.Context} (Queue size: {_queue.Count})");

            CommandQueued?.Invoke(this, new CommandQueuedEventArgs
            {
                Command = queuedCommand,
                QueueSize = _queue.Count
            });

            return true;
        }

        /// <summary>
        /// Process queued commands in order, respecting priorities
        /// </summary>
        public async Task<int> ProcessQueue(Func<SocketMessage, Task> sendFunc)
        {
            if (_queue.IsEmpty)
            {
                Logger.Debug("Command queue is empty, nothing to process");
                return 0;
            }

            Logger.Info($"Processing {_queue.Count} queued commands...");
            
            var processed = 0;
            var failed = 0;

            // Take snapshot of queue
            var commands = new List<QueuedCommand>();
            // Empties the queue up front. Commands enqueued while this pass runs, including
            // failures put back below, wait for the next ProcessQueue call.
            while (_queue.TryDequeue(out var cmd))
            {
                commands.Add(cmd);
            }

            // Sort by priority (priority commands first, then by queue time)
            commands = commands.OrderByDescending(c => c.IsPriority)
                              .ThenBy(c => c.QueuedAt)
                              .ToList();

            // LINQ ordering is stable. For example, a normal command queued at t0 and a priority
            // command queued at t1 go out as priority first, then normal.
            foreach (var command in commands)
            {
                try
                {
                    // Skip very old commands (older than 5 minutes)
                    if (DateTime.UtcNow - command.QueuedAt > TimeSpan.FromMinutes(5))
                    {
                        // An expired command is dropped and counted as neither processed nor
                        // failed.
                        Logger.Debug($"Skipping expired command: {command.Message.Context}");
                        continue;
                    }

                    // Sends are awaited one after another. An exception from sendFunc lands in the
                    // catch below and does not stop the loop.
                    await sendFunc(command.Message);
                    processed++;

                    // Small delay between commands to prevent flooding
                    await Task.Delay(100);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"Failed to send queued command: {command.Message.Context}");
                    failed++;
                    
                    // Re-queue critical commands if send failed
                    if (IsImportantCommand(command.Message.Context) && 
                        DateTime.UtcNow - command.QueuedAt < TimeSpan.FromMinutes(2))
                    {
                        // A command put back goes to the end of the queue and is not retried in
                        // this pass. It can be put back again on later passes until it is two
                        // minutes old.
                        _queue.Enqueue(command);
                    }
                }
            }

            Logger.Info($"Processed {processed} queued commands ({failed} failed)");
            
            // RemainingCount includes commands put back during this pass and any enqueued while it
            // ran.
            CommandsSent?.Invoke(this, new CommandsSentEventArgs
            {
                ProcessedCount = processed,
                FailedCount = failed,
                RemainingCount = _queue.Count
            });

            return processed;
        }

        /// <summary>
        /// Clear all queued commands
        /// </summary>
        public void Clear()
        {
            var cleared = _queue.Count;
            // The logged count is read before emptying the queue and can differ if other threads
            // enqueue at the same time.
            while (_queue.TryDequeue(out _)) { }
            
            Logger.Info($"Cleared {cleared} commands from queue");
            QueueCleared?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Get all queued commands
        /// </summary>
        public List<QueuedCommand> GetQueuedCommands()
        {
            // Returns a copy in FIFO order; changing the list does not affect the queue.
            return _queue.ToList();
        }

        /// <summary>
        /// Matches the exact context string, so case matters.
        /// </summary>
        public bool IsRealTimeCommand(string context)
        {
            // These commands should never be queued as they represent real-time state
            return context switch
            {
                "ping" => true,
                "pong" => true,
                "nowplayingposition" => true,
                "playerstatus" => true,
                "init" => true,
                "protocol" => true,
                "verifyconnection" => true,
                _ => false
            };
        }

        /// <summary>
        /// Only these exact context names are retried after a failed send.
        /// </summary>
        private bool IsImportantCommand(string context)
        {
            // These commands are important and should be retried if send fails
            return context switch
            {
                "playerplay" => true,
                "playerpause" => true,
                "playerstop" => true,
                "playernext" => true,
                "playerprevious" => true,
                "playervolume" => true,
                "playlistplay" => true,
                _ => false
            };
        }
    }

    public class QueuedCommand
    {
        public int Id { get; set; }
        public SocketMessage Message { get; set; }
        public DateTime QueuedAt { get; set; }
        public bool IsPriority { get; set; }
        /// <summary>
        /// Worked out again from the current UTC time on each read.
        /// </summary>
        public TimeSpan Age => DateTime.UtcNow - QueuedAt;

        public override string ToString()
        {
            return $"[{Id}] {Message.Context} (Age: {Age.TotalSeconds:F0}s, Priority: {IsPriority})";
        }
    }

    public class CommandQueuedEventArgs : EventArgs
    {
        public QueuedCommand Command { get; set; }
        public int QueueSize { get; set; }
    }

    public class CommandsSentEventArgs : EventArgs
    {
        public int ProcessedCount { get; set; }
        public int FailedCount { get; set; }
        public int RemainingCount { get; set; }
    }
}
