/*
 * Tracks received and lost packet counts, the time of the last received packet and the ten most
 * recent latency samples, and grades them into a ConnectionQuality each time Quality is read.
 * Counters are increased with Interlocked, and the latency queue is locked on itself while it is
 * read and trimmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RemoteViewer.Networking
{
    /// <summary>
    /// Monitors connection health by tracking activity and response times
    /// </summary>
    public class ConnectionHealth
    {
        /// <summary>
        /// Starts at construction time, so a new instance is not graded Poor for inactivity during
        /// its first 30 seconds.
        /// </summary>
        private DateTime _lastActivityTime = DateTime.Now;
        private int _packetsReceived = 0;
        private int _packetsLost = 0;
        private readonly Queue<double> _latencyHistory = new Queue<double>();
        private const int MaxLatencyHistory = 10;

        public int PacketsReceived => _packetsReceived;
        public int PacketsLost => _packetsLost;
        public DateTime LastActivityTime => _lastActivityTime;
        public double AverageLatency 
        { 
            get
            {
                lock (_latencyHistory)
                {
                    // With no samples this returns 0, which counts as under every latency
                    // threshold.
                    return _latencyHistory.Count > 0 ? _latencyHistory.Average() : 0;
                }
            }
        }

        public ConnectionQuality Quality => CalculateQuality();

        public void RecordPacket()
        {
            Interlocked.Increment(ref _packetsReceived);
            _lastActivityTime = DateTime.Now;
        }

        public void RecordLostPacket()
        {
            Interlocked.Increment(ref _packetsLost);
        }

        public void RecordLatency(double milliseconds)
        {
            lock (_latencyHistory)
            {
                _latencyHistory.Enqueue(milliseconds);
                // Keeps only the latest MaxLatencyHistory samples, so the average covers the last
                // ten readings.
                while (_latencyHistory.Count > MaxLatencyHistory)
                {
                    _latencyHistory.Dequeue();
                }
            }
        }

        /// <summary>
        /// The first rule that matches wins. For example, a 120 ms average with 2 lost out of 100
        /// packets (rate 0.02) fails Excellent and passes Good. More than 30 seconds with no packet
        /// gives Poor whatever the latency.
        /// </summary>
        private ConnectionQuality CalculateQuality()
        {
            var timeSinceLastActivity = DateTime.Now - _lastActivityTime;
            var avgLatency = AverageLatency;
            var totalPackets = _packetsReceived + _packetsLost;
            var lossRate = totalPackets > 0 ? (double)_packetsLost / totalPackets : 0;

            // Quality scoring
            if (timeSinceLastActivity.TotalSeconds > 30)
                return ConnectionQuality.Poor;

            if (avgLatency < 50 && lossRate < 0.01)
                return ConnectionQuality.Excellent;

            if (avgLatency < 150 && lossRate < 0.05)
                return ConnectionQuality.Good;

            if (avgLatency < 300 && lossRate < 0.10)
                return ConnectionQuality.Fair;

            return ConnectionQuality.Poor;
        }
    }
}
