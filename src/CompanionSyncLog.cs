/*
 * Appends one JSON line per synchronization event to sync.log under the roaming application-data
 * folder. Each line holds only the last characters of the client instance id and a SHA-256
 * fingerprint of any path, not the values themselves. A lock serializes writes, and the file is
 * cut to its last 500 lines once it passes 256 KiB. Setting ASSIST_COMPANION_DISABLE_SYNC_LOG to
 * exactly 1 turns logging off, and any failure while logging is swallowed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Assist_Companion;

internal static class CompanionSyncLog
{
    private const long MaximumLogBytes = 262_144;
    private static readonly object Sync = new();

    public static string LogPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Assist Companion",
            "sync.log");

    public static void Write(
        string eventName,
        string status,
        int? projectId = null,
        string? clientInstanceId = null,
        long? contextSequence = null,
        string? processInstanceId = null,
        string? path = null)
    {
        if (string.Equals(
            Environment.GetEnvironmentVariable("ASSIST_COMPANION_DISABLE_SYNC_LOG"),
            "1",
            StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            // The lock covers the append and the trim together, so within this process no entry is
            // written while the file is being rewritten.
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                var entry = JsonSerializer.Serialize(new
                {
                    loggedUtc = DateTime.UtcNow,
                    eventName,
                    status,
                    projectId,
                    clientInstanceSuffix = Suffix(clientInstanceId),
                    contextSequence,
                    processInstanceId,
                    pathFingerprint = Fingerprint(path),
                });
                File.AppendAllText(LogPath, entry + Environment.NewLine);
                TrimIfNeeded(LogPath);
            }
        }
        catch
        {
            // Diagnostics must never interfere with the synchronization action.
        }
    }

    /// <summary>
    /// Keeps at most the last 12 characters: a 16-character id abcdefghijklmnop is logged as
    /// efghijklmnop. A shorter id is kept whole, and a blank one gives null.
    /// </summary>
    private static string? Suffix(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? null
            : value[^Math.Min(12, value.Length)..];

    /// <summary>
    /// Converts the path to an upper-case full path without a trailing separator before hashing, so
    /// C:\Work\ and c:\work give the same 64-character hex value. Paths GetFullPath rejects are
    /// hashed from their trimmed, upper-cased text.
    /// </summary>
    internal static string? Fingerprint(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        string normalized;
        try
        {
            normalized = Path.GetFullPath(path.Trim())
                .TrimEnd(Path.DirectorySeparatorChar)
                .ToUpperInvariant();
        }
        catch
        {
            normalized = path.Trim().ToUpperInvariant();
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    internal static void TrimIfNeeded(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists || file.Length <= MaximumLogBytes)
        {
            return;
        }

        // Keeps the last 500 lines whatever their size and discards everything older.
        var lines = File.ReadLines(path).TakeLast(500).ToArray();
        File.WriteAllLines(path, lines);
    }
}
