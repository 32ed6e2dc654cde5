/*
 * Creates today's dated Worklog under the project's 100_Admin\WorkLogs folder from a template, and
 * decides which listed entries count as such Worklogs. Ensure checks the base folder and both
 * existing subfolders, then reports an existing file or fills the template, writes it to a hidden
 * temporary file in the same folder and moves it into place without overwriting. Failures return
 * false, false and no paths; an existing file returns true, true; a new file returns true, false.
 */
using System.Globalization;

namespace Assist_Companion;

/// <summary>
/// Performs the exclusive filesystem creation for today's Worklog.
/// </summary>
internal static class TodayWorklogFile
{
    /// <summary>
    /// Accepts only a local, non-external file that WorklogPathPolicy treats as a dated Worklog
    /// under basePath and that still exists on disk.
    /// </summary>
    internal static bool IsEligible(LocalFileEntry entry, string basePath)
    {
        return !entry.IsDirectory && !entry.IsExternal
            && WorklogPathPolicy.IsProtectedFile(entry.FullPath, basePath)
            && File.Exists(entry.FullPath);
    }

    internal static WorklogOperationResult Ensure(
        string basePath,
        string templatePath,
        string projectName,
        int projectItemId,
        DateTime today)
    {
        // A null resolved root is reported the same way as a root folder that does not exist.
        var root = ProjectItemPathResolver.TryGetFullPath(basePath);
        if (root == null || !Directory.Exists(root))
        {
            return new WorklogOperationResult(
                false,
                false,
                "The verified project Base folder is unavailable.",
                null,
                null,
                null);
        }

        // Never create 100_Admin or WorkLogs implicitly.  A missing directory
        // is a governance fact to report, not a signal to change the workspace.
        var adminPath = Path.Combine(root, "100_Admin");
        var worklogDirectory = Path.Combine(adminPath, "WorkLogs");
        if (!Directory.Exists(worklogDirectory))
        {
            return new WorklogOperationResult(
                false,
                false,
                "The project's 100_Admin\\Worklogs folder does not exist.",
                null,
                null,
                null);
        }

        // This runs after the existence check, so GetAttributes never sees a missing folder; a
        // junction or link on either folder stops creation.
        if ((File.GetAttributes(adminPath) & FileAttributes.ReparsePoint) != 0
            || (File.GetAttributes(worklogDirectory) & FileAttributes.ReparsePoint) != 0)
        {
            return new WorklogOperationResult(
                false,
                false,
                "The Worklog folder must not redirect outside the verified project folder.",
                null,
                null,
                null);
        }

        // The yyyy_MM_dd invariant name is the form WorklogPathPolicy accepts, so a created file
        // is later recognised as protected.
        var outputPath = Path.Combine(
            worklogDirectory,
            today.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture) + "_work_log.md");
        var portablePath = ProjectItemPathResolver.ToPortablePath(outputPath, root);

        // Used by the early existence check and by a lost move race; a file that is itself a
        // reparse point is refused.
        WorklogOperationResult Existing()
        {
            if ((File.GetAttributes(outputPath) & FileAttributes.ReparsePoint) != 0)
            {
                return new WorklogOperationResult(
                    false,
                    false,
                    "Today's Worklog must be a regular project file.",
                    null,
                    null,
                    null);
            }

            return new WorklogOperationResult(
                true,
                true,
                "Today's Worklog already exists.",
                portablePath,
                projectItemId,
                outputPath);
        }

        if (File.Exists(outputPath))
        {
            return Existing();
        }

        // The template is checked only when the output is missing, so an existing Worklog is still
        // reported if the template is gone.
        if (!File.Exists(templatePath))
        {
            return new WorklogOperationResult(
                false,
                false,
                "The configured Worklog template file was not found.",
                null,
                null,
                null);
        }

        // Only these two values are replaced, and the original template
        // content is otherwise untouched.
        var content = File.ReadAllText(templatePath)
            .Replace(
                "yyyy-mm-dd",
                today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                StringComparison.Ordinal)
            .Replace(
                "Jira Ticket Description",
                projectName,
                StringComparison.Ordinal);

        // Preparing complete UTF-8 bytes behind a same-directory hidden temp
        // file keeps the no-overwrite contract while preventing another
        // process from observing an empty final file.
        var temporaryPath = Path.Combine(
            worklogDirectory,
            ".assist-worklog-" + Guid.NewGuid().ToString("N") + ".tmp");

        try
        {
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            using (var writer = new StreamWriter(
                stream,
                new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
            {
                // The encoder writes no byte-order mark, so the file starts directly with the
                // template text.
                writer.Write(content);
            }

            try
            {
                // If another process creates the final file first, it remains
                // intact and is reported below.
                File.Move(temporaryPath, outputPath, overwrite: false);
            }
            catch (IOException) when (File.Exists(outputPath))
            {
                // The filter handles the IOException only when the final file now exists; other
                // move failures propagate after the finally block.
                return Existing();
            }
        }
        finally
        {
            // This runs after a successful move too, when the temporary file is already gone, so
            // the existence check avoids a needless delete.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }

        return new WorklogOperationResult(
            true,
            false,
            "Created today's Worklog.",
            portablePath,
            projectItemId,
            outputPath);
    }
}
