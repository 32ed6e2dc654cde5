/*
 * Renames or moves one tracked file inside a project's base path. Move resolves both paths, then
 * checks each condition in turn. The base must exist and hold both paths. The source must be an
 * existing tracked file. The caller's predicate must not reject either path. The destination
 * folder must already exist and be accepted. The two paths must differ, and the destination must
 * be free. The file is then moved, through a temporary name when only letter case changes. Access
 * and I/O errors become failed results with a message; success returns the destination as a
 * portable path.
 */
namespace Assist_Companion;

/// <summary>Moves/renames one indexed file through an atomic local filesystem operation.</summary>
internal static class ProjectItemMoveService
{
    public static MoveProjectItemResult Move(
        string? basePath,
        string oldItemPath,
        string newItemPath,
        Func<string, bool> isDisallowedPath,
        Func<string, bool> isTrackedSource,
        Func<string, bool> isTrackedDestinationDirectory)
    {
        // Resolution happens before the base is checked, but the resolved paths are used only
        // after these checks pass.
        var normalizedBase = ProjectItemPathResolver.TryGetFullPath(basePath);
        var sourcePath = ProjectItemPathResolver.Resolve(oldItemPath, normalizedBase);
        var destinationPath = ProjectItemPathResolver.Resolve(newItemPath, normalizedBase);

        if (normalizedBase == null || !Directory.Exists(normalizedBase))
        {
            return Failed("The project's Base path is not available.");
        }

        if (sourcePath == null || destinationPath == null
            || !ProjectItemPathResolver.IsWithinDirectory(sourcePath, normalizedBase)
            || !ProjectItemPathResolver.IsWithinDirectory(destinationPath, normalizedBase))
        {
            return Failed("Both paths must remain inside the project's Base path.");
        }

        // The source must be an existing file, not a folder, and the caller must report it as
        // tracked.
        if (!File.Exists(sourcePath) || Directory.Exists(sourcePath) || !isTrackedSource(sourcePath))
        {
            return Failed("The source file is not an indexed Project Item in the current project.");
        }

        // Which paths count as disallowed is decided entirely by the caller's predicate, applied
        // to both ends.
        if (isDisallowedPath(sourcePath) || isDisallowedPath(destinationPath))
        {
            return Failed("Executable and script paths are not allowed.");
        }

        var destinationDirectory = Path.GetDirectoryName(destinationPath);
        // No folders are created, so the destination folder must already exist and be accepted by
        // the caller.
        if (destinationDirectory == null || !Directory.Exists(destinationDirectory) || !isTrackedDestinationDirectory(destinationDirectory))
        {
            return Failed("The destination folder does not exist inside the current Base path.");
        }

        // For example, "Notes.md" to "notes.md" is a case-only change, while two identical paths
        // are rejected just below.
        var caseOnlyChange = string.Equals(sourcePath, destinationPath, StringComparison.OrdinalIgnoreCase);
        if (string.Equals(sourcePath, destinationPath, StringComparison.Ordinal))
        {
            return Failed("The new path is the same as the current path.");
        }

        // Skipped for case-only changes, because the destination then names the source file
        // itself.
        if (!caseOnlyChange && (File.Exists(destinationPath) || Directory.Exists(destinationPath)))
        {
            return Failed("A file or folder already exists at the destination path.");
        }

        try
        {
            if (caseOnlyChange)
            {
                MoveWithCaseChange(sourcePath, destinationPath);
            }
            else
            {
                File.Move(sourcePath, destinationPath);
            }
            // The returned path is in portable form relative to the base, for the caller to store.
            return new MoveProjectItemResult(true, "The local file was renamed or moved.", ProjectItemPathResolver.ToPortablePath(destinationPath, normalizedBase));
        }
        catch (UnauthorizedAccessException)
        {
            return Failed("Windows denied access while renaming or moving the file.");
        }
        catch (IOException)
        {
            return Failed("Windows could not rename or move the file. It may be open, locked, or unavailable.");
        }
    }

    private static void MoveWithCaseChange(string sourcePath, string destinationPath)
    {
        // The file first moves to a fresh ".tmp" name in the same folder, so neither File.Move
        // call has a source and destination that differ only in case. If the second move fails,
        // the original name is restored when it is free and the exception is rethrown, so Move
        // turns it into a failed result.
        var directory = Path.GetDirectoryName(sourcePath)!;
        string intermediatePath;
        do
        {
            intermediatePath = Path.Combine(directory, ".assist-rename-" + Guid.NewGuid().ToString("N") + ".tmp");
        } while (File.Exists(intermediatePath) || Directory.Exists(intermediatePath));

        File.Move(sourcePath, intermediatePath);
        try
        {
            File.Move(intermediatePath, destinationPath);
        }
        catch
        {
            if (!File.Exists(sourcePath) && File.Exists(intermediatePath))
            {
                File.Move(intermediatePath, sourcePath);
            }
            throw;
        }
    }

    private static MoveProjectItemResult Failed(string message) => new(false, message, null);
}
