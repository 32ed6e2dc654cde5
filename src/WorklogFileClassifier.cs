using System.Globalization;
using System.Text.RegularExpressions;

namespace Assist_Companion;

/// <summary>
/// Classifies the project worklog folder. The desktop workflow uses date-prefixed
/// Markdown entries and marks the newest entry as stale until today's log is created.
/// </summary>
internal static class WorklogFileClassifier
{
    /// <summary>
    /// Compared against the directory part of RelativePath with its separators turned into
    /// backslashes, so it matches on every OS.
    /// </summary>
    internal const string WorklogFolderRelativePath = @"100_Admin\WorkLogs";

    private static readonly Regex DatePattern = new(
        @"^(?<date>\d{4}_\d{2}_\d{2})_work_log\.md$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Flags at most one entry: the newest dated log in the Worklog folder, and only when it is
    /// older than today.
    /// </summary>
    internal static IReadOnlyList<LocalFileEntry> MarkStaleNewest(
        IReadOnlyList<LocalFileEntry> entries,
        DateTime today)
    {
        // Only date validity matters here; file timestamps are ignored.
        var newest = entries
            .Where(entry => !entry.IsDirectory && !entry.IsExternal && IsInWorklogFolder(entry))
            .Select(entry => (Entry: entry, Date: ParseDate(entry.Name)))
            .Where(candidate => candidate.Date != null)
            .OrderByDescending(candidate => candidate.Date)
            .FirstOrDefault();

        // A log dated today or in the future means nothing is stale, and the original list is
        // returned unchanged.
        if (newest.Entry == null || newest.Date!.Value.Date >= today.Date)
        {
            return entries;
        }

        // Records are copied with 'with', so the caller's entries are never mutated.
        return entries.Select(entry =>
            string.Equals(entry.FullPath, newest.Entry.FullPath, StringComparison.OrdinalIgnoreCase)
                ? entry with { IsStaleWorklog = true }
                : entry).ToArray();
    }

    private static bool IsInWorklogFolder(LocalFileEntry entry)
    {
        return string.Equals(
            Path.GetDirectoryName(entry.RelativePath)?.Replace('/', '\\'),
            WorklogFolderRelativePath,
            StringComparison.OrdinalIgnoreCase);
    }

    private static DateTime? ParseDate(string fileName)
    {
        var match = DatePattern.Match(fileName);
        // The regex accepts 2024_02_30; TryParseExact rejects impossible dates, which are treated
        // as unrelated files.
        return match.Success
            && DateTime.TryParseExact(
                match.Groups["date"].Value,
                "yyyy_MM_dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var value)
            ? value
            : null;
    }
}
