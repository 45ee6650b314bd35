/*
 * Carries byte counts and a transfer rate for network activity, and formats byte values in
 * 1024-based units up to GB.
 */
using System;
using System.Text.Json;
using NLog;

namespace RemoteViewer.Networking
{
    public class NetworkActivityEventArgs : EventArgs
    {
        public int BytesReceived { get; set; }
        public long TotalBytesReceived { get; set; }
        public double BytesPerSecond { get; set; }
        
        public string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            double len = bytes;
            int order = 0;
            // Divides by 1024 until the value is below 1024 or the unit is GB. For example, 1536
            // gives "1.5 KB". Negative values stay in B.
            while (len >= 1024 && order < sizes.Length - 1) {
                order++;
                len = len/1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }
        
        public string FormatBytesPerSecond()
        {
            // The rate is cut to a whole number of bytes before formatting.
            return FormatBytes((long)BytesPerSecond) + "/s";
        }
    }
}
