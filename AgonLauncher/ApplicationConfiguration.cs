/// <summary>
/// Startup settings applied once, before the first form is created.
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    ///  Initializes the application configuration.
    /// </summary>
    public static void Initialize()
    {
        // Visual styles must be enabled before any window or control is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // PerMonitorV2 scales WinForms controls properly; our custom painting handles high DPI.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
