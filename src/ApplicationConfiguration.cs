namespace JALLANOR;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must run before the first window is created, or it throws.
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
