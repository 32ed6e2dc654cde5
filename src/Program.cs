/*
 * Starts the app only when a single-instance guard can be acquired, running MainForm on an STA
 * thread.
 */
namespace Assist_Companion;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        using (var instanceGuard = SingleInstanceGuard.TryAcquire())
        {
            if (instanceGuard is null)
            {
                // A null guard ends startup before any window is created.
                return;
            }

            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
    }
}
