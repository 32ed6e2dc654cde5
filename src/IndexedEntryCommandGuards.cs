/*
 * Checks commands from a connected project that target an indexed file or folder, and returns
 * either the matching index entry or a user-facing error, never both. Each guard first requires
 * the request's project id to equal the connected one, then normalizes the requested path with
 * Path.GetFullPath. It then looks for exactly one index entry whose normalized path matches
 * case-insensitively, and only after that checks that the item still exists on disk. The file
 * guard admits external entries only when the path also appears in the approved external list,
 * while the folder guard rejects external entries but builds an entry on the fly for the base
 * folder itself.
 */
namespace Assist_Companion;

internal static class IndexedFileCommandGuard
{
    public static (LocalFileEntry? Entry, string? Error) Resolve(
        int? currentProjectId,
        IReadOnlyList<LocalFileEntry> fileEntries,
        IndexedFileRequest request,
        IReadOnlyList<string>? approvedExternalPaths = null)
    {
        // A null current project rejects every request, and this runs before any path handling.
        if (currentProjectId is null || request.ProjectId != currentProjectId.Value)
            return (null, "The requested project is not connected to the companion.");

        var requestedPath = TryGetFullPath(request.FullPath);
        if (requestedPath is null)
            return (null, "The requested file path is invalid.");

        // External entries pass only if some approved path normalizes to the requested path, so
        // "c:\data\A.TXT " in the list admits an entry at C:\Data\a.txt. If two file entries
        // normalize to the same path, SingleOrDefault throws instead of returning an error tuple.
        var entry = fileEntries.SingleOrDefault(candidate =>
            !candidate.IsDirectory
            && (!candidate.IsExternal
                || (approvedExternalPaths ?? Array.Empty<string>()).Any(path =>
                    string.Equals(TryGetFullPath(path), requestedPath, StringComparison.OrdinalIgnoreCase)))
            && string.Equals(
                TryGetFullPath(candidate.FullPath),
                requestedPath,
                StringComparison.OrdinalIgnoreCase));
        if (entry is null)
            return (null, "The requested path is not an approved indexed file.");

        // The disk check comes after the index match, so a stale entry gets its own message
        // instead of the not-approved one.
        if (!File.Exists(requestedPath))
            return (null, "The requested file is no longer available.");

        return (entry, null);
    }

    /// <summary>
    /// Null, whitespace or a path that GetFullPath rejects becomes null, so callers report an
    /// invalid path instead of handling exceptions. A relative path resolves against the process's
    /// current directory.
    /// </summary>
    private static string? TryGetFullPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            return Path.GetFullPath(path.Trim());
        }
        catch (Exception)
        {
            return null;
        }
    }
}

internal static class IndexedFolderCommandGuard
{
    public static (LocalFileEntry? Entry, string? Error) Resolve(
        int? currentProjectId,
        IReadOnlyList<LocalFileEntry> fileEntries,
        IndexedFolderRequest request,
        string? indexedBasePath = null)
    {
        if (currentProjectId is null || request.ProjectId != currentProjectId.Value)
            return (null, "The requested project is not connected to the companion.");

        var requestedPath = TryGetFullPath(request.FullPath);
        if (requestedPath is null)
            return (null, "The requested folder path is invalid.");

        var basePath = TryGetFullPath(indexedBasePath);
        // The base folder is matched before the index lookup, since the lookup below would need an
        // entry for it in fileEntries.
        if (basePath is not null && string.Equals(basePath, requestedPath, StringComparison.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(requestedPath))
                return (null, "The requested folder is no longer available.");

            // The synthetic entry is built from the normalized path, with the folder's last-write
            // time read from disk and a zero size.
            var baseEntry = new LocalFileEntry(
                requestedPath,
                string.Empty,
                "Base path",
                true,
                false,
                requestedPath,
                "Base path",
                Directory.GetLastWriteTimeUtc(requestedPath),
                false,
                0L,
                null,
                null,
                null);
            return (baseEntry, null);
        }

        // Only non-external directory entries qualify, so an external folder is refused even if it
        // is indexed.
        var entry = fileEntries.SingleOrDefault(candidate =>
            candidate.IsDirectory
            && !candidate.IsExternal
            && string.Equals(
                TryGetFullPath(candidate.FullPath),
                requestedPath,
                StringComparison.OrdinalIgnoreCase));
        if (entry is null)
            return (null, "The requested path is not an indexed Base-path folder.");

        if (!Directory.Exists(requestedPath))
            return (null, "The requested folder is no longer available.");

        return (entry, null);
    }

    /// <summary>
    /// Same normalization as the file guard: an unusable path yields null.
    /// </summary>
    private static string? TryGetFullPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            return Path.GetFullPath(path.Trim());
        }
        catch (Exception)
        {
            return null;
        }
    }
}
