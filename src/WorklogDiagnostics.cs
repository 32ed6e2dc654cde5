/*
 * Appends one JSON line per Worklog event to a diagnostics log, unless an environment variable
 * disables it. Paths are stored only as SHA-256 fingerprints and incident ids only as parsed
 * GUIDs. A process-wide lock serialises the append and the size trim, and every exception is
 * swallowed so logging cannot change the caller's result.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Assist_Companion;

/// <summary>
/// Owner-only operational evidence. Paths are represented only by a one-way
/// fingerprint so a support capture reveals neither workspace structure nor a
/// reusable Jira/client identifier beyond the requested numeric route values.
/// </summary>
internal static class WorklogDiagnostics
{
    private static readonly object Sync = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// 262,144 bytes is 256 KiB; once the file grows past this, it is cut back to RetainedLineCount
    /// lines.
    /// </summary>
    private const long MaximumLogBytes = 262_144;
    private const int RetainedLineCount = 500;

    public static string LogPath
    {
        get
        {
            // The override is used only when it is fully qualified, and it is read on every
            // access, so a change applies to the next Write.
            var overridePath = Environment.GetEnvironmentVariable(
                "ASSIST_COMPANION_WORKLOG_LOG_PATH");
            return string.IsNullOrWhiteSpace(overridePath) || !Path.IsPathFullyQualified(overridePath)
                ? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Assist Companion",
                    "worklog-diagnostics.log")
                : overridePath;
        }
    }

    public static void Write(
        string eventName,
        string stage,
        string status,
        int? projectId = null,
        int? projectItemId = null,
        string? incidentId = null,
        string? reason = null,
        DateTime? filenameDate = null,
        DateTime? today = null,
        string? path = null,
        bool? templateAvailable = null,
        bool? folderAvailable = null,
        bool? alreadyExisted = null,
        Exception? exception = null)
    {
        // Only the exact value "1" disables logging; "true" or " 1" leave it on.
        if (string.Equals(
            Environment.GetEnvironmentVariable("ASSIST_COMPANION_DISABLE_WORKLOG_LOG"),
            "1",
            StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            lock (Sync)
            {
                // The folder is created on every write, so deleting it between writes does not
                // stop logging.
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                var entry = JsonSerializer.Serialize(new
                {
                    loggedUtc = DateTime.UtcNow,
                    @event = eventName,
                    stage,
                    status,
                    projectId,
                    projectItemId,
                    incidentId = NormalizeIncidentId(incidentId),
                    reason,
                    detectedDate = FormatDate(filenameDate),
                    expectedDate = FormatDate(today),
                    pathFingerprint = Fingerprint(path),
                    templateAvailable,
                    folderAvailable,
                    alreadyExists = alreadyExisted,
                    exceptionType = exception?.GetType().Name,
                    exceptionCode = exception?.HResult
                }, JsonOptions);
                File.AppendAllText(LogPath, entry + Environment.NewLine);
                // Trimming runs inside the same lock as the append, so another Write in this
                // process cannot append while the file is rewritten.
                TrimIfNeeded();
            }
        }
        catch
        {
            // Observability is never allowed to change the user's routing outcome.
        }
    }

    private static string? NormalizeIncidentId(string? value)
    {
        // A null or non-GUID value is dropped; a valid GUID is rewritten as 32 lowercase hex
        // digits with no hyphens.
        return Guid.TryParse(value, out var parsed) ? parsed.ToString("N") : null;
    }

    private static string? FormatDate(DateTime? value)
    {
        return value?.ToString("yyyy-MM-dd");
    }

    private static string? Fingerprint(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        string normalized;
        try
        {
            // Case and trailing separators are normalised away, so C:\A\ and c:\a give the same
            // fingerprint.
            normalized = Path.GetFullPath(path.Trim())
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToUpperInvariant();
        }
        catch
        {
            // When GetFullPath throws, the trimmed, upper-cased input is hashed as given.
            normalized = path.Trim().ToUpperInvariant();
        }

        // This yields 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    internal static string? GetPathFingerprintForTesting(string? path) => Fingerprint(path);

    private static void TrimIfNeeded()
    {
        var info = new FileInfo(LogPath);
        if (!info.Exists || info.Length <= MaximumLogBytes)
        {
            return;
        }

        // The trim keeps a line count, not a byte count, so 500 long lines can still exceed
        // MaximumLogBytes.
        var lines = File.ReadLines(LogPath).TakeLast(RetainedLineCount).ToArray();
        File.WriteAllLines(LogPath, lines);
    }
}
