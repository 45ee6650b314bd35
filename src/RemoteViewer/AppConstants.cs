using System.Drawing;

namespace RemoteViewer
{
    public static class AppConstants
    {
        public static class Zoom
        {
            /// <summary>Zoom factors CycleZoomLevel steps through; 1.0 is the default.</summary>
            public static readonly float[] LEVELS = { 0.75f, 0.9f, 1.0f, 1.1f, 1.25f, 1.5f };
        }

        public static class Colors
        {
            public static readonly Color SUCCESS_GREEN = Color.FromArgb(76, 175, 80);
            public static readonly Color CONNECTED_BLUE = Color.FromArgb(33, 150, 243);
            public static readonly Color INACTIVE_GRAY = Color.FromArgb(128, 128, 128);
        }

        public static class Network
        {
            /// <summary>Ports the favorites scan probes: the plug-in's default 3000 and the range the firewall rules open.</summary>
            public static readonly int[] COMMON_PORTS = { 3000, 3001, 3002, 3003, 3004, 3005, 3006, 3007, 3008, 3009, 3010 };
        }
    }
}
