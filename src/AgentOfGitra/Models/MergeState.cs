namespace AgentOfGitra.Models;

/// <summary>
/// Merge 進行状態を保持する不変レコード。
/// </summary>
/// <param name="IsInProgress">
/// merge が進行中かどうか。
/// </param>
/// <param name="TargetCommitHash">
/// merge 対象コミットの SHA。null は未確定を示す。
/// </param>
public sealed record MergeState(bool IsInProgress, string? TargetCommitHash)
{
    /// <summary>
    /// merge が進行していない状態。
    /// </summary>
    public static MergeState None { get; } = new(false, null);
}
