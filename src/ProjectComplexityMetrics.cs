namespace Assist_Companion
{
    /// <summary>
    /// Document counts, sizes and the weighted score of a project or one of its folders.
    /// </summary>
    internal sealed record ProjectComplexityMetrics(
        int Score,
        int DocumentCount,
        int FolderCount,
        int MaxDepth,
        long DocumentBytes,
        int DocumentLocationCount)
    {
        /// <summary>
        /// Defaults to 2 whenever the creator leaves it unset, unlike the other init properties,
        /// which fall back to zero.
        /// </summary>
        public int DocumentLoadVersion { get; init; } = 2;
        public int MarkdownCount { get; init; }
        public long MarkdownBytes { get; init; }
        public int TextCount { get; init; }
        public long TextBytes { get; init; }
        /// <summary>
        /// Kept as double rather than int, so fractional points are preserved.
        /// </summary>
        public double CountPoints { get; init; }
        public double SizePoints { get; init; }
        /// <summary>
        /// Left at zero unless the creator copies the targets in.
        /// </summary>
        public int TargetDocumentCount { get; init; }
        public int TargetKilobytes { get; init; }
        public int CountWeightPercent { get; init; }
    }
}
