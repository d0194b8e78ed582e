using System.Windows.Forms;

// To customize application configuration such as set high DPI settings or default font,
// see https://aka.ms/applicationconfiguration.
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before the first window is created, or SetCompatibleTextRenderingDefault throws.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
