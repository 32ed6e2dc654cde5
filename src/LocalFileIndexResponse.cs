namespace Assist_Companion
{
    /// <summary>
    /// The file index answered to GET /api/files.
    /// </summary>
    internal sealed record LocalFileIndexResponse(
        int? ProjectId,
        long Version,
        bool Changed,
        IReadOnlyList<LocalFileEntry> Entries,
        bool IsComplete = true,
        FileIndexMetrics? Metrics = null,
        string? BasePath = null,
        bool IsBasePathComplete = false,
        ProjectComplexityMetrics? Complexity = null);
}
