/*
 * Holds the companion's per-user settings and reads and writes them as indented JSON in
 * settings.json under the roaming application-data folder. Load returns a usable object even when
 * the file is missing or unreadable. Save writes through a temporary file that replaces the real
 * one, and after an unreadable Load it first copies the old file aside. Between the two, callers
 * edit per-project maps keyed by project id: the setters normalize paths, drop empty entries and
 * report whether anything changed, and the file-weight numbers are clamped into fixed ranges. Path
 * comparisons ignore case.
 */
using System.Text.Json;

namespace Assist_Companion;

internal sealed class CompanionSettings
{
    /// <summary>
    /// Defaults and bounds for the file-weight numbers. GetFileWeightSettings and
    /// SetFileWeightSettings clamp into these ranges, and the percent is held to 0 through 100.
    /// </summary>
    public const int DefaultFileWeightTargetDocumentCount = 20;
    public const int DefaultFileWeightTargetKilobytes = 100;
    public const int DefaultFileWeightCountPercent = 50;
    public const int MinimumFileWeightTargetDocumentCount = 1;
    public const int MaximumFileWeightTargetDocumentCount = 100000;
    public const int MinimumFileWeightTargetKilobytes = 1;
    public const int MaximumFileWeightTargetKilobytes = 10000000;
    public const string DefaultTemplatePath = @"C:\Data\Dev\Web\Assist_Template\000_00_00_0000_Template\100_Admin\WorkLogs\0000_00_00_work_log.md";

    public string? PairingTokenHash { get; set; }
    public string TemplatePath { get; set; } = DefaultTemplatePath;
    /// <summary>
    /// Base folder per project id. A project without a base path has no key at all, because
    /// SetProjectBasePath removes the key on blank input.
    /// </summary>
    public Dictionary<int, string> ProjectBasePaths { get; set; } = new();
    /// <summary>
    /// External paths per project, stored by SetProjectExternalPaths as full paths, de-duplicated
    /// and sorted ignoring case.
    /// </summary>
    public Dictionary<int, List<string>> ProjectExternalPaths { get; set; } = new();
    /// <summary>
    /// Focused external paths per project, in the order they were added, at most 120 per project
    /// through AddProjectFocusExternalPath. A project whose list becomes empty loses its key.
    /// </summary>
    public Dictionary<int, List<string>> ProjectFocusExternalPaths { get; set; } = new();
    public List<PendingFolderRename> PendingFolderRenames { get; set; } = new();
    public int FileWeightTargetDocumentCount { get; set; } = DefaultFileWeightTargetDocumentCount;
    public int FileWeightTargetKilobytes { get; set; } = DefaultFileWeightTargetKilobytes;
    public int FileWeightCountPercent { get; set; } = DefaultFileWeightCountPercent;
    public int? WindowTop { get; set; }
    public int? WindowLeft { get; set; }
    public int? WindowWidth { get; set; }
    public int? WindowHeight { get; set; }

    /// <summary>
    /// Set when Load could not read an existing file; the first Save copies that file aside first.
    /// </summary>
    private bool _keepUnreadableFile;

    /// <summary>
    /// Computed on each access from the roaming application-data folder, so Load and Save use the
    /// same location.
    /// </summary>
    private static string SettingsPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Assist Companion",
            "settings.json");

    public static CompanionSettings Load()
    {
        try
        {
            // A missing file gives plain defaults without setting the unreadable flag, so the next
            // Save simply creates the file.
            if (!File.Exists(SettingsPath))
            {
                return new CompanionSettings();
            }

            // Deserialize yields null for a file holding the JSON literal null, hence the
            // fallback. Keys absent from the file keep their initializer values.
            var settings = JsonSerializer.Deserialize<CompanionSettings>(File.ReadAllText(SettingsPath)) ?? new CompanionSettings();
            // An explicit null in the JSON overwrites the initializers, so each collection is
            // restored here. The methods below index into these collections without null checks.
            settings.ProjectBasePaths ??= new Dictionary<int, string>();
            settings.ProjectExternalPaths ??= new Dictionary<int, List<string>>();
            settings.ProjectFocusExternalPaths ??= new Dictionary<int, List<string>>();
            settings.PendingFolderRenames ??= new List<PendingFolderRename>();
            return settings;
        }
        catch
        {
            // Any read or parse failure yields defaults; the next Save first copies the unreadable
            // file to settings.json.unreadable, so what it held is not lost.
            return new CompanionSettings { _keepUnreadableFile = true };
        }
    }

    public void Save()
    {
        var directory = Path.GetDirectoryName(SettingsPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Only a Save that follows a failed Load copies the old file aside, overwriting any
        // earlier .unreadable copy. This keeps the broken file before defaults replace it.
        if (_keepUnreadableFile && File.Exists(SettingsPath))
        {
            File.Copy(SettingsPath, SettingsPath + ".unreadable", true);
        }

        // Cleared before writing, so later saves overwrite settings.json without copying again.
        // The private field is not itself written to JSON, because the serializer skips fields by
        // default.
        _keepUnreadableFile = false;
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        var temporaryPath = SettingsPath + ".tmp";
        try
        {
            // Writing to .tmp first and then moving it over settings.json with overwrite means a
            // failure while writing leaves the previous file in place.
            File.WriteAllText(temporaryPath, json);
            File.Move(temporaryPath, SettingsPath, true);
        }
        finally
        {
            // Removes the leftover temporary file when the write or the move threw. After a
            // successful move it no longer exists.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Clamps on read as well, because values loaded from JSON never pass through
    /// SetFileWeightSettings. For example, a stored count of 0 comes back as 1 and a percent of 150
    /// comes back as 100.
    /// </summary>
    public FileWeightSettings GetFileWeightSettings()
    {
        return new FileWeightSettings(
            Math.Clamp(FileWeightTargetDocumentCount, MinimumFileWeightTargetDocumentCount, MaximumFileWeightTargetDocumentCount),
            Math.Clamp(FileWeightTargetKilobytes, MinimumFileWeightTargetKilobytes, MaximumFileWeightTargetKilobytes),
            Math.Clamp(FileWeightCountPercent, 0, 100));
    }

    /// <summary>
    /// Clamps each value into the same ranges before storing it, so a later GetFileWeightSettings
    /// returns the stored numbers unchanged.
    /// </summary>
    public void SetFileWeightSettings(FileWeightSettings settings)
    {
        FileWeightTargetDocumentCount = Math.Clamp(settings.TargetDocumentCount, MinimumFileWeightTargetDocumentCount, MaximumFileWeightTargetDocumentCount);
        FileWeightTargetKilobytes = Math.Clamp(settings.TargetKilobytes, MinimumFileWeightTargetKilobytes, MaximumFileWeightTargetKilobytes);
        FileWeightCountPercent = Math.Clamp(settings.CountPercent, 0, 100);
    }

    /// <summary>
    /// Returns an empty string, not null, for a null id or for a project without an entry.
    /// </summary>
    public string GetProjectBasePath(int? projectId)
    {
        return projectId is not null && ProjectBasePaths.TryGetValue(projectId.Value, out var path)
            ? path
            : string.Empty;
    }

    public void SetProjectBasePath(int projectId, string path)
    {
        // Blank or whitespace input deletes the entry instead of storing an empty path.
        if (string.IsNullOrWhiteSpace(path))
        {
            ProjectBasePaths.Remove(projectId);
            return;
        }

        ProjectBasePaths[projectId] = path;
    }

    /// <summary>
    /// Compares normalized forms, so C:\Work\ and c:\work name the same folder. Returns the first
    /// other project found with that base path. Returns null when none matches or when the given
    /// path is blank or cannot be resolved.
    /// </summary>
    public int? FindOtherProjectUsingBasePath(int projectId, string? path)
    {
        var normalizedPath = NormalizeDirectoryPath(path);
        if (normalizedPath is null) return null;
        foreach (var (existingProjectId, existingPath) in ProjectBasePaths)
        {
            // Skips the project being edited, so assigning a project its own current path is not
            // returned as a clash.
            if (existingProjectId != projectId
                && string.Equals(NormalizeDirectoryPath(existingPath), normalizedPath, StringComparison.OrdinalIgnoreCase))
            {
                return existingProjectId;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns false whenever either side is blank or cannot be resolved, so two invalid paths
    /// never count as the same.
    /// </summary>
    internal static bool AreSameDirectoryPath(string? first, string? second)
    {
        var normalizedFirst = NormalizeDirectoryPath(first);
        var normalizedSecond = NormalizeDirectoryPath(second);
        return normalizedFirst is not null && normalizedSecond is not null
            && string.Equals(normalizedFirst, normalizedSecond, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims spaces, resolves the path against the current directory and strips trailing
    /// separators; for example, " C:\Work\ " becomes C:\Work. Paths that GetFullPath rejects with
    /// these two exception types give null instead of throwing.
    /// </summary>
    private static string? NormalizeDirectoryPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            return Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the stored list itself, typed as read-only, or a fresh empty list for a null id or a
    /// missing entry.
    /// </summary>
    public IReadOnlyList<string> GetProjectExternalPaths(int? projectId)
    {
        return projectId is not null && ProjectExternalPaths.TryGetValue(projectId.Value, out var paths)
            ? paths
            : new List<string>();
    }

    /// <summary>
    /// Returns true only when the stored set changed. Blank entries are dropped and entries
    /// GetFullPath rejects are skipped silently. The rest become full paths, de-duplicated and
    /// sorted ignoring case.
    /// </summary>
    public bool SetProjectExternalPaths(int projectId, IEnumerable<string> paths)
    {
        var normalizedPaths = new List<string>();
        foreach (var path in paths.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            try
            {
                normalizedPaths.Add(Path.GetFullPath(path));
            }
            catch (ArgumentException)
            {
            }
            catch (NotSupportedException)
            {
            }
        }

        normalizedPaths = normalizedPaths
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Example: stored [C:\A] and input [" ", c:\a] normalize to [c:\a], which matches ignoring
        // case. Nothing is written, the stored casing stays and the method returns false. With no
        // stored entry, an empty result also counts as unchanged.
        if (ProjectExternalPaths.TryGetValue(projectId, out var existingPaths)
            ? existingPaths.SequenceEqual(normalizedPaths, StringComparer.OrdinalIgnoreCase)
            : normalizedPaths.Count == 0)
        {
            return false;
        }

        // An empty result removes the key rather than storing an empty list, which keeps unused
        // projects out of the saved file.
        if (normalizedPaths.Count == 0)
        {
            ProjectExternalPaths.Remove(projectId);
        }
        else
        {
            ProjectExternalPaths[projectId] = normalizedPaths;
        }

        return true;
    }

    public IReadOnlyList<string> GetProjectFocusExternalPaths(int? projectId)
    {
        return projectId is not null && ProjectFocusExternalPaths.TryGetValue(projectId.Value, out var paths)
            ? paths
            : new List<string>();
    }

    /// <summary>
    /// Stores the full path. Exceptions from GetFullPath reach the caller here. Returns false,
    /// adding nothing, for a duplicate ignoring case or when the project already holds 120 focus
    /// paths.
    /// </summary>
    public bool AddProjectFocusExternalPath(int projectId, string path)
    {
        var fullPath = Path.GetFullPath(path);
        // A new list is registered before the checks. Because it starts empty, neither check can
        // reject the path, so the path is always added and no empty list is left behind.
        if (!ProjectFocusExternalPaths.TryGetValue(projectId, out var focusPaths))
        {
            focusPaths = new List<string>();
            ProjectFocusExternalPaths[projectId] = focusPaths;
        }

        if (focusPaths.Contains(fullPath, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        if (focusPaths.Count >= 120)
        {
            return false;
        }

        focusPaths.Add(fullPath);
        return true;
    }

    /// <summary>
    /// Returns false when the project has no list or the path cannot be resolved. Otherwise it
    /// removes every entry equal to the full path ignoring case and reports whether any went.
    /// </summary>
    public bool RemoveProjectFocusExternalPath(int projectId, string path)
    {
        if (!ProjectFocusExternalPaths.TryGetValue(projectId, out var focusPaths))
        {
            return false;
        }

        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(path);
        }
        catch
        {
            return false;
        }

        var removed = focusPaths.RemoveAll(candidate =>
            string.Equals(candidate, fullPath, StringComparison.OrdinalIgnoreCase)) > 0;
        // Dropping an emptied list keeps the key absent, as SetProjectExternalPaths does for empty
        // sets.
        if (focusPaths.Count == 0)
        {
            ProjectFocusExternalPaths.Remove(projectId);
        }

        return removed;
    }

    /// <summary>
    /// All four removals run before their results are combined, so every kind of entry for the
    /// project is cleared. Returns true if any entry was removed.
    /// </summary>
    public bool RemoveProjectSettings(int projectId)
    {
        var removedBasePath = ProjectBasePaths.Remove(projectId);
        var removedExternalPaths = ProjectExternalPaths.Remove(projectId);
        var removedFocusExternalPaths = ProjectFocusExternalPaths.Remove(projectId);
        var removedRenameOperations = PendingFolderRenames.RemoveAll(operation => operation.ProjectId == projectId);
        return removedBasePath || removedExternalPaths || removedFocusExternalPaths || removedRenameOperations > 0;
    }
}
