/*
 * Starts the app on a single-threaded apartment thread, as Windows Forms needs, turns on visual
 * styles and runs the wizard form until it closes.
 */
using EntraMigrationAgent;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
