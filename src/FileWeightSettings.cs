namespace Assist_Companion
{
    /// <summary>
    /// 重み付け設定。
    /// </summary>
    internal sealed record FileWeightSettings(
        int TargetDocumentCount,
        int TargetKilobytes,
        int CountPercent);
}
