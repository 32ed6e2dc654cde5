namespace Assist_Companion
{
    /// <summary>
    /// The file weight targets and the count weight in percent.
    /// </summary>
    internal sealed record FileWeightSettings(
        int TargetDocumentCount,
        int TargetKilobytes,
        int CountPercent);
}
