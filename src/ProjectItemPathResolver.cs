/*
 * Resolves project item paths against a base folder and converts full paths back to base-relative
 * form when they lie inside it. Resolve normalizes fully qualified paths and returns them as
 * given. It keeps a relative path only if its combined result stays under the base. ToPortablePath
 * does the reverse, and both rely on TryGetFullPath and IsWithinDirectory.
 */
namespace Assist_Companion;

/// <summary>
/// Resolves project-provided item paths; relative paths may not target locations outside the project's folder.
/// </summary>
internal static class ProjectItemPathResolver
{
    public static string? Resolve(string? itemPath, string basePath)
    {
        if (string.IsNullOrWhiteSpace(itemPath)) return null;

        var trimmed = itemPath.Trim();
        if (Path.IsPathFullyQualified(trimmed)) return TryGetFullPath(trimmed);
        // Rooted but not fully qualified paths such as "\x" or "C:x" depend on the current drive
        // or directory, so they are rejected.
        if (Path.IsPathRooted(trimmed)) return null;

        var baseFullPath = TryGetFullPath(basePath);
        if (baseFullPath is null) return null;

        var resolved = TryGetFullPath(Path.Combine(baseFullPath, trimmed));
        // A path like "..\other\x" normalizes outside the base, so it yields null.
        return resolved is not null && IsWithinDirectory(resolved, baseFullPath) ? resolved : null;
    }

    public static string ToPortablePath(string fullPath, string basePath)
    {
        var resolvedPath = TryGetFullPath(fullPath);
        var fullBasePath = TryGetFullPath(basePath);
        if (resolvedPath is null || fullBasePath is null || !IsWithinDirectory(resolvedPath, fullBasePath))
            return resolvedPath ?? fullPath;

        return Path.GetRelativePath(fullBasePath, resolvedPath);
    }

    public static string? TryGetFullPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // GetFullPath throws on malformed paths; callers get null instead.
        try { return Path.GetFullPath(path.Trim()); }
        catch (Exception) { return null; }
    }

    public static bool IsWithinDirectory(string path, string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath)) return false;

        var normalizedDirectory = Path.TrimEndingDirectorySeparator(directoryPath);
        // The appended separator stops "C:\proj" from matching "C:\project2".
        var directoryPrefix = normalizedDirectory + Path.DirectorySeparatorChar;
        return path.StartsWith(directoryPrefix, StringComparison.OrdinalIgnoreCase)
            || string.Equals(path, normalizedDirectory, StringComparison.OrdinalIgnoreCase);
    }
}
