/*
 * Turns on visual styles, GDI-based text rendering and per-monitor-v2 DPI scaling for the WinForms
 * application.
 */
using System.Windows.Forms;
using CPod.Formats.Pod;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
