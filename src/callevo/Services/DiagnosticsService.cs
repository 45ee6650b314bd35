/*
 * Collects process diagnostics in one lazily created instance and writes every report to the log.
 * Byte counters and the last heap reading are updated with Interlocked calls, so socket code on
 * any thread can record traffic while a snapshot reads it. Each memory snapshot reports its heap
 * change against the one before it, and the first snapshot reports it against zero. Dispose writes
 * a final uptime and traffic line.
 */
using System;
using System.Diagnostics;
using System.Threading;
using NLog;

namespace callevo.Services
{
    /// <summary>
    /// Process-wide diagnostics: a start-up summary, memory snapshots at labelled points, and
    /// counters of the bytes the socket sends and receives. Everything is written to the log.
    /// </summary>
    public sealed class DiagnosticsService : IDisposable
    {
        /// <summary>
        /// Lazy's default mode is thread-safe, so concurrent first reads of Instance still build
        /// only one object.
        /// </summary>
        private static readonly Lazy<DiagnosticsService> _instance =
            new Lazy<DiagnosticsService>(() => new DiagnosticsService());

        public static DiagnosticsService Instance => _instance.Value;

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set when the instance is built, so the uptime at exit counts from the first use of
        /// Instance, not from process start.
        /// </summary>
        private readonly DateTime _startedUtc = DateTime.UtcNow;
        private long _bytesSent;
        private long _bytesReceived;
        private long _lastManagedBytes;
        private bool _disposed;

        private DiagnosticsService() { }

        public long BytesSent => Interlocked.Read(ref _bytesSent);
        public long BytesReceived => Interlocked.Read(ref _bytesReceived);

        public void LogStartupDiagnostics()
        {
            using var process = Process.GetCurrentProcess();
            _logger.Info($"Startup diagnostics: OS={Environment.OSVersion}, 64-bit OS={Environment.Is64BitOperatingSystem}, " +
                         $"64-bit process={Environment.Is64BitProcess}, CLR={Environment.Version}, " +
                         $"Mono={Type.GetType("Mono.Runtime") != null}, processors={Environment.ProcessorCount}, " +
                         $"machine={Environment.MachineName}, pid={process.Id}, directory={AppDomain.CurrentDomain.BaseDirectory}");
            LogMemorySnapshot("startup");
        }

        /// <summary>
        /// Logs managed heap and working set, with the change of the managed heap since the last snapshot.
        /// </summary>
        public void LogMemorySnapshot(string label)
        {
            // With false, the heap size is read without forcing a collection, so the figure
            // includes garbage that has not been collected yet.
            var managed = GC.GetTotalMemory(false);
            // Exchange stores the new reading and returns the old one in one step. For example, a
            // first snapshot at 52,428,800 bytes logs managed=51200 KB with a delta of 51200 KB.
            var previous = Interlocked.Exchange(ref _lastManagedBytes, managed);
            using var process = Process.GetCurrentProcess();
            _logger.Info($"Memory [{label}]: managed={managed / 1024} KB (delta {(managed - previous) / 1024} KB), " +
                         $"working set={process.WorkingSet64 / 1024} KB, gen0/1/2 collections=" +
                         $"{GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)}, " +
                         $"socket sent={BytesSent} B, received={BytesReceived} B");
        }

        public void RecordBytesSent(int count) => Interlocked.Add(ref _bytesSent, count);

        public void RecordBytesReceived(int count) => Interlocked.Add(ref _bytesReceived, count);

        public void Dispose()
        {
            // The flag keeps a second Dispose call from logging the exit line again.
            if (_disposed) return;
            _disposed = true;
            // The hh\:mm\:ss format shows only the hours component of the TimeSpan, so an uptime
            // of 1 day 2 h 3 min prints as 02:03:00.
            _logger.Info($"Diagnostics at exit: uptime={DateTime.UtcNow - _startedUtc:hh\\:mm\\:ss}, " +
                         $"socket sent={BytesSent} B, received={BytesReceived} B");
        }
    }
}
