namespace Assist_Companion;

/// <summary>
/// Picks the folder a Browse… dialog starts in.
/// </summary>
internal static class BrowsePathResolver
{
    /// <summary>
    /// For a file path its folder, else the path itself, walking up to the nearest folder that
    /// exists; null for a blank or malformed path, or when no folder on the way exists.
    /// </summary>
    public static string? GetNearestExistingDirectory(string? path, bool fileMode)
    {
        var fullPath = ProjectItemPathResolver.TryGetFullPath(path ?? string.Empty);
        var directory = fullPath is not null && fileMode ? Path.GetDirectoryName(fullPath) : fullPath;
        while (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            directory = Path.GetDirectoryName(directory);
        }

        return string.IsNullOrEmpty(directory) ? null : directory;
    }
}
