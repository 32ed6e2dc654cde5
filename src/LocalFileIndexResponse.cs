namespace Assist_Companion
{
    /// <summary>
    /// インデックス応答。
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
