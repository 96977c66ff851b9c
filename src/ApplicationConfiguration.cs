/*
 * Applies process-wide Windows Forms defaults (visual styles, GDI text rendering and system-aware
 * DPI scaling) before any window opens.
 */
using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
