/*
 * Builds a plain-text report for one project. The report has a header with the project and base
 * path, a table of Markdown, text and total counts and sizes taken from the given metrics, the
 * five largest internal `.md`/`.txt` files from the raw entries, and a scope line. Every column is
 * padded to its widest cell so the rows line up in a monospaced font. Documents are selected with
 * the same IsDocument test the calculator uses.
 */
namespace Assist_Companion;

internal static class ProjectDocumentReport
{
    internal static string Build(string project, string basePath, ProjectComplexityMetrics metrics, IReadOnlyList<LocalFileEntry> entries)
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("Project: " + project);
        builder.AppendLine("Base path: " + basePath);
        builder.AppendLine();
        builder.AppendLine();
        var rows = new[]
        {
            ("Markdown (.md)", $"{metrics.MarkdownCount:N0} files", Size(metrics.MarkdownBytes)),
            ("Text (.txt)", $"{metrics.TextCount:N0} files", Size(metrics.TextBytes)),
            ("Total documents", $"{metrics.DocumentCount:N0}", Size(metrics.DocumentBytes))
        };
        // Each width is the longest cell in its column; labels and counts are padded on the right
        // and sizes on the left, so sizes line up by their last digit.
        var labelWidth = rows.Max(row => row.Item1.Length);
        var valueWidth = rows.Max(row => row.Item2.Length);
        var sizeWidth = rows.Max(row => row.Item3.Length);
        foreach (var row in rows)
        {
            builder.AppendLine($"{row.Item1.PadRight(labelWidth)} : {row.Item2.PadRight(valueWidth)} | {row.Item3.PadLeft(sizeWidth)}");
        }

        builder.AppendLine();
        builder.AppendLine();
        builder.AppendLine("FIVE LARGEST DOCUMENTS");
        // Equal sizes are ordered by path, ignoring case, so the list stays in the same order
        // between builds; Take(5) returns fewer rows when the project has fewer documents.
        var largest = entries.Where(entry => !entry.IsDirectory && !entry.IsExternal && ProjectComplexityCalculator.IsDocument(entry.Name)).OrderByDescending(entry => entry.SizeBytes)
            .ThenBy(entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase).Take(5)
            .Select(entry => (Path: entry.RelativePath, Size: Size(Math.Max(0, entry.SizeBytes)))).ToArray();
        if (largest.Length == 0)
        {
            builder.AppendLine("No Markdown or text documents in this project.");
        }
        else
        {
            var widest = largest.Max(row => row.Path.Length);
            // The size width is recomputed for this second table, separately from the totals table
            // above.
            sizeWidth = largest.Max(row => row.Size.Length);
            foreach (var row in largest)
            {
                builder.AppendLine($"{row.Path.PadRight(widest)} | {row.Size.PadLeft(sizeWidth)}");
            }
        }

        builder.AppendLine();
        builder.AppendLine("Scope: Base and all descendants; external references and other file types excluded.");
        return builder.ToString();
    }

    /// <summary>
    /// For example, 1,536 bytes shows as "1.50 KB", 512 as "512 B" and 2,097,152 as "2.00 MB"; zero
    /// or negative shows as a bare "0". The N format follows the current culture.
    /// </summary>
    private static string Size(long bytes)
    {
        return bytes <= 0 ? "0" : bytes >= 1_048_576 ? $"{bytes / 1_048_576d:N2} MB" : bytes >= 1024 ? $"{bytes / 1024d:N2} KB" : $"{bytes:N0} B";
    }
}
