namespace AgentOfGitra.Models;

/// <summary>
/// merge 実行前に取得するコンテキスト情報。
/// </summary>
/// <param name="TargetBranch">
/// merge 対象ブランチ名。
/// 例: "main"、"origin/develop"
/// </param>
/// <param name="TargetCommitHash">
/// merge 対象ブランチの HEAD コミット SHA。
/// </param>
/// <param name="CurrentBranch">
/// 現在のブランチ名。
/// </param>
/// <param name="CurrentHeadHash">
/// 現在のブランチの HEAD コミット SHA。
/// </param>
/// <param name="CommitCount">
/// merge 対象ブランチが HEAD にまだ取り込まれていないコミット数。
/// </param>
/// <param name="IsFastForward">
/// fast-forward merge が可能かどうか。
/// </param>
public sealed record MergePreview(
    string TargetBranch,
    string TargetCommitHash,
    string CurrentBranch,
    string CurrentHeadHash,
    int CommitCount,
    bool IsFastForward);
