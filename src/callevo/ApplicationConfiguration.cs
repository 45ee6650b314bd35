/*
 * Sets process-wide WinForms defaults: visual styles, GDI+ text rendering off, and per-monitor DPI
 * awareness.
 */
using System.Windows.Forms;

namespace callevo
{
    static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        }
    }
}
