namespace DralaNor;

// What .NET generates for Windows Forms apps, written out for net48.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must run before any window is created, or it throws.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
