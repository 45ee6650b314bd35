/*
 * Holds one discovered endpoint's name, address, port and context string, and renders itself as
 * text in the form name at address:port.
 */
using System.Net.NetworkInformation;

namespace RemoteViewer.Networking
{
    public class DiscoveredService
    {
        public string Name { get; set; } = "";
        public string Address { get; set; } = "";
        public int Port { get; set; }
        public string Context { get; set; } = "";

        public override string ToString()
        {
            return $"{Name} at {Address}:{Port}";
        }
    }
}
