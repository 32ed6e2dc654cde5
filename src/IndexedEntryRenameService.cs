/*
 * Plans and carries out renames of indexed files and folders inside a project's base path. The two
 * plan methods validate the source and the new name and keep the destination in the source's own
 * folder. They collect the project items whose stored path points at the source file, or lies
 * under the source folder, and pair each item's old stored path with its rewritten portable path.
 * Plans touching more items than ProjectFolderRenameService.MaximumAffectedItems are refused, and
 * accepted ones are wrapped in a PendingFolderRename. ReconcileFileAndExecute later compares such
 * a file operation with the disk, moves the file only when needed, and records "pending_sync" or
 * "error" with a message on the operation.
 */
namespace Assist_Companion;

internal static class IndexedEntryRenameService
{
    public static RenameProjectFolderResult CreateFilePlan(
        int projectId,
        RenameIndexedEntryRequest request,
        string? basePath,
        IReadOnlyList<ProjectItemRequest> currentItems,
        Func<string, bool> isIndexedFile,
        Func<string, bool> isDisallowedPath)
    {
        var fullBasePath = ProjectItemPathResolver.TryGetFullPath(basePath);
        var sourcePath = ProjectItemPathResolver.TryGetFullPath(request.FullPath);
        if (fullBasePath is null || !Directory.Exists(fullBasePath))
            return Failed("The project's Base path is not available.");
        // The source must lie inside the base path, be an existing file and not a directory, and
        // be indexed according to the caller's predicate.
        if (sourcePath is null || !ProjectItemPathResolver.IsWithinDirectory(sourcePath, fullBasePath)
            || !File.Exists(sourcePath) || Directory.Exists(sourcePath) || !isIndexedFile(sourcePath))
            return Failed("The selected file is not available in the current Base path index.");

        var newName = ValidateName(request.NewName);
        if (newName is null) return Failed("The new file name is not valid.");
        // ValidateName rejects separators, so the destination always stays in the source's folder.
        var destinationPath = Path.Combine(Path.GetDirectoryName(sourcePath)!, newName);
        if (isDisallowedPath(destinationPath)) return Failed("That file type cannot be created through Assist.");
        // Ordinal equality catches an unchanged name. A case-only change such as a.txt to A.txt
        // passes, and the next check skips the existence test for it because that test would find
        // the source file itself.
        if (string.Equals(sourcePath, destinationPath, StringComparison.Ordinal))
            return Failed("The file name did not change.");
        if (!string.Equals(sourcePath, destinationPath, StringComparison.OrdinalIgnoreCase)
            && (File.Exists(destinationPath) || Directory.Exists(destinationPath)))
            return Failed("A file or folder already exists with the new file name.");

        // Stored item paths are resolved against the base path and compared case-insensitively to
        // the source. Each update keeps the trimmed old stored path as ExpectedItemPath next to
        // the new portable path.
        var items = currentItems
            .Select(item => new { Item = item, FullPath = ProjectItemPathResolver.Resolve(item.ItemPath, fullBasePath) })
            .Where(candidate => string.Equals(
                candidate.FullPath,
                sourcePath,
                StringComparison.OrdinalIgnoreCase))
            .Select(candidate => new FolderPathUpdate(
                ProjectItemId: candidate.Item.ProjectItemId,
                ExpectedItemPath: candidate.Item.ItemPath?.Trim() ?? "",
                ItemPath: ProjectItemPathResolver.ToPortablePath(destinationPath, fullBasePath)))
            .ToList();
        // The limit is checked only after every matching item has been collected.
        if (items.Count > ProjectFolderRenameService.MaximumAffectedItems)
            return Failed("More than 100 Project Items reference this file and cannot be updated through Assist.");

        return Ready(projectId, "file", sourcePath, destinationPath, fullBasePath, items);
    }
    public static RenameProjectFolderResult CreateFolderPlan(
        int projectId,
        RenameIndexedEntryRequest request,
        string? basePath,
        IReadOnlyList<ProjectItemRequest> currentItems,
        Func<string, bool> isIndexedDirectory)
    {
        var fullBasePath = ProjectItemPathResolver.TryGetFullPath(basePath);
        var sourcePath = ProjectItemPathResolver.TryGetFullPath(request.FullPath);
        if (fullBasePath is null || !Directory.Exists(fullBasePath))
            return Failed("The project's Base path is not available.");
        // The base folder itself can never be the source. Unlike files, folders get no
        // disallowed-path check.
        if (sourcePath is null
            || !ProjectItemPathResolver.IsWithinDirectory(sourcePath, fullBasePath)
            || string.Equals(sourcePath, fullBasePath, StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(sourcePath)
            || !isIndexedDirectory(sourcePath))
            return Failed("The selected folder is not available in the current Base path index.");

        var newName = ValidateName(request.NewName);
        if (newName is null)
            return Failed("The new folder name is not valid.");

        // The source lies strictly inside the base path, so it always has a parent folder.
        var parentPath = Path.GetDirectoryName(sourcePath)!;
        var destinationPath = Path.Combine(parentPath, newName);
        if (string.Equals(sourcePath, destinationPath, StringComparison.Ordinal))
            return Failed("The folder name did not change.");
        if (!string.Equals(sourcePath, destinationPath, StringComparison.OrdinalIgnoreCase)
            && (File.Exists(destinationPath) || Directory.Exists(destinationPath)))
            return Failed("A file or folder already exists with the new folder name.");

        // Every item under the source keeps its path relative to the source. For example, with
        // C:\Base\Docs renamed to Notes, Docs\sub\x.txt gives sub\x.txt, which becomes
        // C:\Base\Notes\sub\x.txt before conversion to portable form. Items that do not resolve
        // are skipped.
        var items = new List<FolderPathUpdate>();
        foreach (var item in currentItems)
        {
            var fullItemPath = ProjectItemPathResolver.Resolve(item.ItemPath, fullBasePath);
            if (fullItemPath is null || !ProjectItemPathResolver.IsWithinDirectory(fullItemPath, sourcePath))
                continue;
            var relativeItemPath = Path.GetRelativePath(sourcePath, fullItemPath);
            var destinationItemPath = Path.Combine(destinationPath, relativeItemPath);
            items.Add(new FolderPathUpdate(
                ProjectItemId: item.ProjectItemId,
                ExpectedItemPath: item.ItemPath?.Trim() ?? "",
                ItemPath: ProjectItemPathResolver.ToPortablePath(destinationItemPath, fullBasePath)));
        }
        if (items.Count > ProjectFolderRenameService.MaximumAffectedItems)
            return Failed("The folder contains more than 100 tracked Project Items and cannot be renamed through Assist.");

        return Ready(projectId, "folder", sourcePath, destinationPath, fullBasePath, items);
    }
    /// <summary>
    /// Stored paths are portable, so they are resolved against the current base path. The method
    /// returns true only when the disk is left in, or found in, the renamed state, and repeated
    /// calls end in the same status.
    /// </summary>
    public static bool ReconcileFileAndExecute(PendingFolderRename operation, string? basePath)
    {
        var fullBasePath = ProjectItemPathResolver.TryGetFullPath(basePath);
        var oldPath = ProjectItemPathResolver.Resolve(operation.OldFolderPath, fullBasePath);
        var newPath = ProjectItemPathResolver.Resolve(operation.NewFolderPath, fullBasePath);
        if (fullBasePath is null || oldPath is null || newPath is null
            || !ProjectItemPathResolver.IsWithinDirectory(oldPath, fullBasePath)
            || !ProjectItemPathResolver.IsWithinDirectory(newPath, fullBasePath))
        {
            SetError(operation, "The pending file paths are no longer valid for this Base path.");
            return false;
        }
        var oldExists = File.Exists(oldPath);
        var newExists = File.Exists(newPath);
        var isCaseOnlyRename = string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase);

        // Already marked for sync with the new file present: only the stale message is cleared.
        if (string.Equals(operation.Status, "pending_sync", StringComparison.Ordinal) && newExists)
        {
            operation.Message = null;
            return true;
        }

        // For a case-only rename the on-disk name, as the folder lists it, is compared ordinally,
        // since File.Exists cannot tell the two casings apart.
        if (isCaseOnlyRename
            && oldExists
            && string.Equals(new DirectoryInfo(Path.GetDirectoryName(oldPath)!).EnumerateFiles(Path.GetFileName(oldPath)).FirstOrDefault()?.Name, Path.GetFileName(newPath), StringComparison.Ordinal))
        {
            operation.Status = "pending_sync";
            operation.Message = null;
            return true;
        }

        // The old file is gone and the new one exists, so the rename is accepted as already done
        // without moving anything.
        if (!oldExists && newExists)
        {
            operation.Status = "pending_sync";
            operation.Message = null;
            return true;
        }
        // Refused cases are: the source is missing, a distinct file already holds the new name, or
        // a folder holds it. For a case-only rename, newExists is true only because it is the same
        // file, so that case is excluded.
        if (!oldExists || (!isCaseOnlyRename && newExists) || Directory.Exists(newPath))
        {
            SetError(operation, "The pending file rename cannot determine a safe local file state.");
            return false;
        }

        try
        {
            // A case-only rename goes through a temporary name.
            if (isCaseOnlyRename)
                MoveFileWithCaseChange(oldPath, newPath);
            else
                File.Move(oldPath, newPath);
            operation.Status = "pending_sync";
            operation.Message = null;
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            SetError(operation, "Windows denied access while renaming the file.");
            return false;
        }
        catch (IOException)
        {
            SetError(operation, "Windows could not rename the file. It may be open, locked, or unavailable.");
            return false;
        }
    }

    private static RenameProjectFolderResult Ready(
        int projectId,
        string operationType,
        string sourcePath,
        string destinationPath,
        string basePath,
        List<FolderPathUpdate> updates)
    {
        // Both paths are stored in portable form relative to the base, which
        // ReconcileFileAndExecute resolves again later.
        return new RenameProjectFolderResult(
            true,
            "The rename is ready.",
            new PendingFolderRename
            {
                ProjectId = projectId,
                OperationType = operationType,
                OldFolderPath = ProjectItemPathResolver.ToPortablePath(sourcePath, basePath),
                NewFolderPath = ProjectItemPathResolver.ToPortablePath(destinationPath, basePath),
                Items = updates
            });
    }

    /// <summary>
    /// Returns the trimmed name or null. Empty or whitespace input, "." and "..", invalid file-name
    /// characters, and anything that GetFileName would shorten (for example "..\x") all fail.
    /// </summary>
    private static string? ValidateName(string? value)
    {
        var name = value?.Trim() ?? "";
        if (name.Length == 0
            || name is "." or ".."
            || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || !string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal))
            return null;
        return name;
    }
    /// <summary>
    /// Moves the file in two steps, first to a unique temporary name in the same folder and then to
    /// the target. A single direct move may not change the casing when the two names compare equal.
    /// </summary>
    private static void MoveFileWithCaseChange(string sourcePath, string destinationPath)
    {
        var directory = Path.GetDirectoryName(sourcePath)!;
        string temporaryPath;
        do
        {
            // New GUID names are generated until one matches neither a file nor a folder.
            temporaryPath = Path.Combine(directory, ".assist-file-rename-" + Guid.NewGuid().ToString("N"));
        }
        while (File.Exists(temporaryPath) || Directory.Exists(temporaryPath));

        File.Move(sourcePath, temporaryPath);
        try
        {
            File.Move(temporaryPath, destinationPath);
        }
        catch
        {
            if (!File.Exists(sourcePath) && File.Exists(temporaryPath))
                File.Move(temporaryPath, sourcePath);
            throw;
        }
    }

    /// <summary>
    /// Marks the operation failed. The message is kept for display, and the status lets later calls
    /// tell failure apart from "pending_sync".
    /// </summary>
    private static void SetError(PendingFolderRename operation, string message)
    {
        operation.Status = "error";
        operation.Message = message;
    }
    /// <summary>
    /// A failed result carries no pending operation.
    /// </summary>
    private static RenameProjectFolderResult Failed(string message) => new(false, message, null);
}
