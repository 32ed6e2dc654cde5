using System.Diagnostics;
using System.Text.Json;

namespace Assist_Companion;

/// <summary>
/// Runs each shell launch (open, explore, Notepad) and writes one JSON line for it, kept like the
/// synchronization log: the path only as a fingerprint, trimmed once it grows large.
/// </summary>
internal static class ShellDiagnostics
{
    private static readonly object Sync = new();

    public static string LogPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Assist Companion",
            "shell-diagnostics.log");

    /// <summary>
    /// A failed launch is logged and rethrown, since every caller reports it to the user.
    /// </summary>
    public static void Launch(string operation, string path, Func<Process?> launch)
    {
        try
        {
            launch()?.Dispose();
        }
        catch (Exception exception)
        {
            Write(operation, path, exception);
            throw;
        }

        Write(operation, path, null);
    }

    private static void Write(string operation, string path, Exception? exception)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                var entry = JsonSerializer.Serialize(new
                {
                    loggedUtc = DateTime.UtcNow,
                    operation,
                    status = exception is null ? "succeeded" : "failed",
                    pathFingerprint = CompanionSyncLog.Fingerprint(path),
                    exceptionType = exception?.GetType().Name,
                });
                File.AppendAllText(LogPath, entry + Environment.NewLine);
                CompanionSyncLog.TrimIfNeeded(LogPath);
            }
        }
        catch
        {
            // Diagnostics must never change the outcome of the launch.
        }
    }
}
