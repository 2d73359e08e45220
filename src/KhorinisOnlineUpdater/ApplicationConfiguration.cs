// Grundlegende WinForms-Initialisierung für .NET 8.
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before any form is created, since these settings only affect windows made
    /// afterwards.
    /// </summary>
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(
            System.Windows.Forms.HighDpiMode.SystemAware);
    }
}
