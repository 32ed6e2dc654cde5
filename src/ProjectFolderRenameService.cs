/*
 * Plans and then performs the renaming of one folder under a project's base path, chosen through
 * one tracked file inside it. CreatePlan checks the request against the disk and the index
 * callbacks without changing anything. It builds a PendingFolderRename that lists new portable
 * paths for every tracked item under the folder. ReconcileAndExecute runs later on that stored
 * operation, first working out from the disk whether the rename already happened. It does the move
 * only when the state is clear, and it records the outcome in Status as "pending_sync" or "error"
 * with a message. Operations marked "file" are handed to IndexedEntryRenameService.
 */
namespace Assist_Companion;

/// <summary>Creates and reconciles direct, atomic Project Folder renaming.</summary>
internal static class ProjectFolderRenameService
{
    /// <summary>
    /// The largest number of tracked items one folder rename may rewrite; the message returned when
    /// it is exceeded states the number separately.
    /// </summary>
    public const int MaximumAffectedItems = 100;

    public static RenameProjectFolderResult CreatePlan(int projectId, RenameProjectFolderRequest request, string? basePath,
        IReadOnlyList<ProjectItemRequest> currentItems, Func<string, bool> isIndexedFile, Func<string, bool> isIndexedDirectory)
    {
        // Paths are resolved before the base is checked, but none of them is used until the checks
        // below pass.
        var normalizedBase = ProjectItemPathResolver.TryGetFullPath(basePath);
        var oldPath = ProjectItemPathResolver.Resolve(request.OldItemPath, normalizedBase);
        var newPath = ProjectItemPathResolver.Resolve(request.NewItemPath, normalizedBase);
        // SingleOrDefault throws, rather than returning null, if more than one current item has
        // this id.
        var indexedProjectItem = currentItems.SingleOrDefault(item => item.ProjectItemId == request.ProjectItemId);
        var indexedPath = ProjectItemPathResolver.Resolve(indexedProjectItem?.ItemPath, normalizedBase);

        if (normalizedBase == null || !Directory.Exists(normalizedBase)) return Failed("The project's Base path is not available.");
        // The requested old path must be the item's tracked path, ignoring case, and both old and
        // new paths must lie inside the base.
        if (indexedProjectItem == null || oldPath == null || newPath == null || indexedPath == null
            || !string.Equals(oldPath, indexedPath, StringComparison.OrdinalIgnoreCase)
            || !ProjectItemPathResolver.IsWithinDirectory(oldPath, normalizedBase) || !ProjectItemPathResolver.IsWithinDirectory(newPath, normalizedBase))
            return Failed("The old path is not the tracked path for this Project Item.");
        // The old path must be an existing file, not a folder, that the caller's index knows
        // about.
        if (!File.Exists(oldPath) || Directory.Exists(oldPath) || !isIndexedFile(oldPath)) return Failed("The selected Project Item file is not available in the current Base path index.");

        var oldRelative = Path.GetRelativePath(normalizedBase, oldPath);
        var newRelative = Path.GetRelativePath(normalizedBase, newPath);
        var oldParts = SplitRelativePath(oldRelative);
        var newParts = SplitRelativePath(newRelative);
        // For example, "a\b\c.md" to "a\x\c.md" passes. A file sitting directly in the base, a
        // change in depth, or any change in the file name, including case, is rejected.
        if (oldParts.Length < 2 || oldParts.Length != newParts.Length || !string.Equals(oldParts[^1], newParts[^1], StringComparison.Ordinal))
            return Failed("Change exactly one folder name without changing the file name or folder depth.");
        var changedIndexes = new List<int>();
        // Folder segments are compared exactly, so a case-only change such as "docs" to "Docs"
        // counts as the one change.
        for (var i = 0; i < oldParts.Length - 1; i++) if (!string.Equals(oldParts[i], newParts[i], StringComparison.Ordinal)) changedIndexes.Add(i);
        if (changedIndexes.Count != 1) return Failed("Change exactly one folder name at a time.");
        var changedIndex = changedIndexes[0];
        // Because the paths were split on separators, the new segment cannot contain one; blanks,
        // "." and ".." and invalid file name characters are rejected here.
        if (string.IsNullOrWhiteSpace(newParts[changedIndex]) || newParts[changedIndex] is "." or
            ".." || newParts[changedIndex].IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return Failed("The new folder name is not valid.");

        // With base B, old parts [a, b, c.md] and changed index 1, the old folder is B\a\b and the
        // new one B\a\x.
        var oldFolder = Path.Combine([normalizedBase, ..oldParts[..(changedIndex + 1)]]);
        var newFolder = Path.Combine([normalizedBase, ..newParts[..(changedIndex + 1)]]);
        var oldParent = Path.GetDirectoryName(oldFolder);
        var newParent = Path.GetDirectoryName(newFolder);
        // The parent check also keeps the base folder itself from being renamed.
        if (oldParent == null || newParent == null || !string.Equals(oldParent, newParent, StringComparison.OrdinalIgnoreCase) || string.Equals(oldFolder, normalizedBase, StringComparison.OrdinalIgnoreCase))
            return Failed("The folder must be renamed in place under the same parent folder.");
        if (!Directory.Exists(oldFolder) || !isIndexedDirectory(oldFolder)) return Failed("The source folder is not available in the current Base path index.");
        // A case-only rename is exempt because the new name already resolves to the same existing
        // folder when names ignore case.
        if (!string.Equals(oldFolder, newFolder, StringComparison.OrdinalIgnoreCase) && (Directory.Exists(newFolder) || File.Exists(newFolder)))
            return Failed("A file or folder already exists with the new folder name.");

        var updates = new List<FolderPathUpdate>();
        // Each tracked item under the old folder gets its original trimmed path and a new portable
        // path that keeps the same relative position under the new folder.
        foreach (var item in currentItems)
        {
            var candidate = ProjectItemPathResolver.Resolve(item.ItemPath, normalizedBase);
            if (candidate == null || !ProjectItemPathResolver.IsWithinDirectory(candidate, oldFolder)) continue;
            var relative = Path.GetRelativePath(oldFolder, candidate);
            var updatedPath = Path.Combine(newFolder, relative);
            updates.Add(new FolderPathUpdate(item.ProjectItemId, item.ItemPath?.Trim() ?? "", ProjectItemPathResolver.ToPortablePath(updatedPath, normalizedBase)));
        }
        // Guarantees that the item that started the request is among the paths being rewritten.
        if (!updates.Any(update => update.ProjectItemId == request.ProjectItemId))
            return Failed("The selected Project Item is not inside the folder being renamed.");
        if (updates.Count > MaximumAffectedItems)
            return Failed("The folder contains more than 100 tracked Project Items and cannot be renamed through Assist.");

        var operation = new PendingFolderRename
        {
            ProjectId = projectId,
            OperationType = "folder",
            OldFolderPath = ProjectItemPathResolver.ToPortablePath(oldFolder, normalizedBase),
            NewFolderPath = ProjectItemPathResolver.ToPortablePath(newFolder, normalizedBase),
            Items = updates
        };
        return new RenameProjectFolderResult(true, "The folder rename is ready.", operation);
    }

    public static bool ReconcileAndExecute(PendingFolderRename operation, string? basePath)
    {
        // Only operations not marked "file" continue into the folder logic below.
        if (string.Equals(operation.OperationType, "file", StringComparison.Ordinal)) return IndexedEntryRenameService.ReconcileFileAndExecute(operation, basePath);
        var normalizedBase = ProjectItemPathResolver.TryGetFullPath(basePath);
        var oldFolder = ProjectItemPathResolver.Resolve(operation.OldFolderPath, normalizedBase);
        var newFolder = ProjectItemPathResolver.Resolve(operation.NewFolderPath, normalizedBase);
        // Stored paths are resolved again against the current base and must still lie inside it.
        if (normalizedBase == null || oldFolder == null || newFolder == null || !ProjectItemPathResolver.IsWithinDirectory(oldFolder, normalizedBase) || !ProjectItemPathResolver.IsWithinDirectory(newFolder, normalizedBase))
        {
            SetError(operation, "The pending folder paths are no longer valid for this Base path.");
            return false;
        }
        var oldExists = Directory.Exists(oldFolder);
        var newExists = Directory.Exists(newFolder);
        var caseOnly = string.Equals(oldFolder, newFolder, StringComparison.OrdinalIgnoreCase);
        // A rerun after the rename finished does nothing except clear the message.
        if (string.Equals(operation.Status, "pending_sync", StringComparison.Ordinal) && newExists) { operation.Message = null; return true; }
        // A case-only rename already done shows up as the old folder existing with the new exact
        // name, as its parent lists it.
        if (caseOnly && oldExists && string.Equals(new DirectoryInfo(Path.GetDirectoryName(oldFolder)!).EnumerateDirectories(Path.GetFileName(oldFolder)).FirstOrDefault()?.Name, Path.GetFileName(newFolder), StringComparison.Ordinal))
        {
            // The case-only rename has already happened, so it is only recorded as done.
            operation.Status = "pending_sync";
            operation.Message = null;
            return true;
        }
        // The old folder is gone and the new one exists, so the move is treated as already done.
        if (!oldExists && newExists) { operation.Status = "pending_sync"; operation.Message = null; return true; }
        // Neither folder exists, or both exist under different names; either way no move is
        // attempted.
        if (!oldExists || (!caseOnly && newExists)) { SetError(operation, "The pending folder rename cannot determine a safe local folder state."); return false; }
        try
        {
            // Case-only renames go through an intermediate name; others use a single
            // Directory.Move.
            if (caseOnly) MoveDirectoryWithCaseChange(oldFolder, newFolder);
            else Directory.Move(oldFolder, newFolder);
            operation.Status = "pending_sync";
            operation.Message = null;
            return true;
        }
        catch (UnauthorizedAccessException) { SetError(operation, "Windows denied access while renaming the folder."); }
        catch (IOException) { SetError(operation, "Windows could not rename the folder. It may be open, locked, or unavailable."); }
        // Reached only after a caught exception, which has already set the error status.
        return false;
    }

    /// <summary>
    /// Empty segments are dropped, so doubled or trailing separators do not add parts.
    /// </summary>
    private static string[] SplitRelativePath(string path) => path.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
    private static void MoveDirectoryWithCaseChange(string sourceFolder, string destinationFolder)
    {
        // The folder first moves to a sibling with a fresh unused name, so that neither
        // Directory.Move call has a source and destination that differ only in case. The GUID is
        // regenerated until nothing by that name exists.
        var parent = Path.GetDirectoryName(sourceFolder)!;
        string intermediate;
        do { intermediate = Path.Combine(parent, ".assist-folder-rename-" + Guid.NewGuid().ToString("N")); }
        while (Directory.Exists(intermediate) || File.Exists(intermediate));
        Directory.Move(sourceFolder, intermediate);
        // If the second move fails, the folder is moved back to its original name when that name
        // is free and the intermediate folder still exists, then the exception is rethrown to the
        // caller's handlers.
        try { Directory.Move(intermediate, destinationFolder); }
        catch { if (!Directory.Exists(sourceFolder) && Directory.Exists(intermediate)) Directory.Move(intermediate, sourceFolder); throw; }
    }
    private static void SetError(PendingFolderRename operation, string message) { operation.Status = "error"; operation.Message = message; }
    /// <summary>
    /// A failed plan carries only the message and no operation.
    /// </summary>
    private static RenameProjectFolderResult Failed(string message) => new(false, message, null);
}
