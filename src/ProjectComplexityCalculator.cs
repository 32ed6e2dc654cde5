/*
 * Scores how much Markdown and text material a project holds, both for the whole project and for
 * each folder. Calculate drops external entries, keeps `.md` and `.txt` files and collects
 * distinct folder paths. It then calls BuildMetrics once for the project and once for every
 * folder. The project-wide score measures documents against the configured target count and
 * kilobytes. A folder's score is its share of the project's document count and bytes. Both blend a
 * count fraction weighted by CountPercent with a size fraction weighted by the rest, clamped to
 * 0–100, and all path matching ignores case after NormalizePath.
 */
namespace Assist_Companion;

internal static class ProjectComplexityCalculator
{
    internal static ProjectComplexityResult Calculate(IReadOnlyList<LocalFileEntry> entries, FileWeightSettings settings)
    {
        // External entries are removed here, so neither the overall metrics nor any folder metrics
        // include them.
        var internalEntries = entries.Where(entry => !entry.IsExternal).ToArray();
        var documents = internalEntries.Where(entry => !entry.IsDirectory && IsDocument(entry.Name)).ToArray();
        // The base folder itself normalizes to an empty string and is dropped, because the overall
        // metrics already cover it; duplicates that differ only in case or separator collapse to
        // one key.
        var folderPaths = internalEntries
            .Where(entry => entry.IsDirectory)
            .Select(entry => NormalizePath(entry.RelativePath))
            .Where(path => path.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var projectCount = documents.Length;
        // Negative sizes are floored at zero, the same floor BuildMetrics uses, so folder byte
        // shares are measured against a total built the same way.
        var projectBytes = documents.Sum(entry => Math.Max(0, entry.SizeBytes));
        var overall = BuildMetrics(documents, folderPaths, string.Empty, settings, projectCount, projectBytes, true);
        var branch = new Dictionary<string, ProjectComplexityMetrics>(StringComparer.OrdinalIgnoreCase);

        foreach (var folderPath in folderPaths)
        {
            branch[folderPath] = BuildMetrics(documents, folderPaths, folderPath, settings, projectCount, projectBytes, false);
        }

        return new ProjectComplexityResult(overall, branch);
    }

    /// <summary>
    /// Gives a file's rounded percentage of the project bytes, for example 2,500 of 10,000 bytes
    /// gives 25. A non-positive size or total returns 0 instead of dividing.
    /// </summary>
    internal static int CalculateFileScore(long sizeBytes, long projectBytes)
    {
        if (sizeBytes <= 0 || projectBytes <= 0)
        {
            return 0;
        }

        // Math.Round uses banker's rounding by default, so 12.5 becomes 12. The clamp caps the
        // result at 100 when a file is larger than the total passed in.
        return Math.Clamp((int)Math.Round(100d * sizeBytes / projectBytes), 0, 100);
    }

    internal static bool IsMarkdown(string name)
    {
        // A null name is treated as empty, so it has no extension and returns false; ".MD" matches
        // because case is ignored.
        return string.Equals(Path.GetExtension(name ?? string.Empty), ".md", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsText(string name)
    {
        return string.Equals(Path.GetExtension(name ?? string.Empty), ".txt", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsDocument(string name)
    {
        return IsMarkdown(name) || IsText(name);
    }

    private static ProjectComplexityMetrics BuildMetrics(
        IReadOnlyList<LocalFileEntry> documents,
        IReadOnlyList<string> folderPaths,
        string subtreePath,
        FileWeightSettings settings,
        int projectCount,
        long projectBytes,
        bool isOverall)
    {
        // An empty subtreePath matches every document, which is how the overall call covers the
        // whole project.
        var subtreeDocuments = documents.Where(entry => IsWithinSubtree(entry.RelativePath, subtreePath)).ToArray();
        // A folder counts only when it is inside the subtree and has at least one document
        // somewhere beneath it, so empty folders add neither to the folder count nor to the depth.
        var subtreeFolders = folderPaths.Where(path => IsWithinSubtree(path, subtreePath)
            && subtreeDocuments.Any(document => IsWithinSubtree(document.RelativePath, path))).ToArray();
        // Append(0) keeps Max from throwing when no folder qualifies. For subtree "docs", the
        // folder "docs\a\b" has depth 2 and "docs" itself has depth 0.
        var folderDepth = subtreeFolders.Select(path => GetRelativeDepth(path, subtreePath)).Append(0).Max();
        var documentCount = subtreeDocuments.Length;
        var documentBytes = subtreeDocuments.Sum(entry => Math.Max(0, entry.SizeBytes));
        // Counts the distinct parent folders that hold documents; documents directly in the base
        // folder give an empty parent, which counts as one.
        var uniqueFolders = subtreeDocuments.Select(entry => NormalizePath(Path.GetDirectoryName(entry.RelativePath) ?? string.Empty))
            .Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Overall, 30 documents against a target of 60 gives 0.5; a folder holding 6 of the
        // project's 30 documents gives 0.2.
        var countFraction = isOverall
            ? Fraction(documentCount, settings.TargetDocumentCount)
            : Fraction(documentCount, projectCount);
        // The overall size is converted to kilobytes of 1024 bytes before it is compared with
        // TargetKilobytes.
        var sizeFraction = isOverall
            ? Fraction(documentBytes / 1024d, settings.TargetKilobytes)
            : Fraction(documentBytes, projectBytes);
        // With CountPercent 40, a count fraction of 0.5 and a size fraction of 0.25, this gives 20
        // count points and 15 size points, for a score of 35.
        var countPoints = countFraction * settings.CountPercent;
        var sizePoints = sizeFraction * (100 - settings.CountPercent);

        return new ProjectComplexityMetrics(
            Math.Clamp((int)Math.Round(countPoints + sizePoints), 0, 100),
            documentCount,
            subtreeFolders.Length,
            folderDepth,
            documentBytes,
            uniqueFolders)
        {
            MarkdownCount = subtreeDocuments.Count(entry => IsMarkdown(entry.Name)),
            MarkdownBytes = subtreeDocuments.Where(entry => IsMarkdown(entry.Name)).Sum(entry => Math.Max(0, entry.SizeBytes)),
            TextCount = subtreeDocuments.Count(entry => IsText(entry.Name)),
            TextBytes = subtreeDocuments.Where(entry => IsText(entry.Name)).Sum(entry => Math.Max(0, entry.SizeBytes)),
            CountPoints = countPoints,
            SizePoints = sizePoints,
            TargetDocumentCount = settings.TargetDocumentCount,
            TargetKilobytes = settings.TargetKilobytes,
            CountWeightPercent = settings.CountPercent
        };
    }

    /// <summary>
    /// A non-positive value or reference yields 0, and the result is capped at 1, so 90 documents
    /// against a target of 60 still earn only full points.
    /// </summary>
    private static double Fraction(double value, double reference)
    {
        return value <= 0 || reference <= 0 ? 0 : Math.Min(1, value / reference);
    }

    /// <summary>
    /// Matches the subtree folder itself or anything under it followed by a backslash, so "docs2\a"
    /// is not inside "docs"; an empty subtree matches everything.
    /// </summary>
    private static bool IsWithinSubtree(string path, string subtreePath)
    {
        var candidate = NormalizePath(path);
        var prefix = NormalizePath(subtreePath);
        return prefix.Length == 0 || string.Equals(candidate, prefix, StringComparison.OrdinalIgnoreCase)
            || candidate.StartsWith(prefix + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Callers pass only paths already inside the subtree, so cutting off the prefix plus one
    /// separator leaves the remaining segments to count.
    /// </summary>
    private static int GetRelativeDepth(string path, string subtreePath)
    {
        var candidate = NormalizePath(path);
        var prefix = NormalizePath(subtreePath);
        if (prefix.Length > 0)
        {
            if (string.Equals(candidate, prefix, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            candidate = candidate[(prefix.Length + 1)..];
        }
        return candidate.Split('\\', StringSplitOptions.RemoveEmptyEntries).Length;
    }

    /// <summary>
    /// Splitting on both separators and dropping empty segments turns "/a//b/" into "a\b" and null
    /// into an empty string.
    /// </summary>
    private static string NormalizePath(string path)
    {
        return string.Join('\\', (path ?? string.Empty).Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries));
    }
}
