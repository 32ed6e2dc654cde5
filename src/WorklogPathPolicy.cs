/*
 * Decides whether a path is a dated Worklog sitting directly in 100_Admin\WorkLogs under the
 * project base folder.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Assist_Companion;

/// <summary>Decides which project-folder paths count as protected dated Worklogs.</summary>
internal static class WorklogPathPolicy
{
    private static readonly Regex DatedWorklogPattern = new(
        @"^(?<date>\d{4}_\d{2}_\d{2})_work_log\.md$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static bool IsProtectedFile(string path, string basePath)
    {
        var projectRoot = ProjectItemPathResolver.TryGetFullPath(basePath);
        var candidate = ProjectItemPathResolver.TryGetFullPath(path);
        if (projectRoot == null || candidate == null
            || !ProjectItemPathResolver.IsWithinDirectory(candidate, projectRoot))
        {
            return false;
        }

        var relative = Path.GetRelativePath(projectRoot, candidate)
            .Split(
                [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                StringSplitOptions.RemoveEmptyEntries);
        // Exactly three segments are required, for example 100_Admin, WorkLogs and the file name;
        // a file in a subfolder of WorkLogs gives four and is rejected.
        if (relative.Length != 3
            || !string.Equals(relative[0], "100_Admin", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(relative[1], "WorkLogs", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The regex checks only the digit layout; TryParseExact then rejects impossible dates such
        // as month 13.
        var match = DatedWorklogPattern.Match(relative[2]);
        return match.Success
            && DateTime.TryParseExact(
                match.Groups["date"].Value,
                "yyyy_MM_dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out _);
    }
}

internal enum RestrictedOpenAction
{
    None,
    Notepad,
    Explorer
}
