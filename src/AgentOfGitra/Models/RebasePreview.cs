using System.Collections.Generic;

namespace AgentOfGitra.Models;

/// <summary>
/// rebase 実行前に取得するプレビュー情報。
/// </summary>
/// <param name="Target">rebase 対象の表示名（例: "origin/main"）。</param>
/// <param name="TargetHash">対象の SHA。</param>
/// <param name="CurrentBranch">現在のブランチ名（例: "feature/foo"）。</param>
/// <param name="HeadHash">現在の HEAD の SHA。</param>
/// <param name="BaseHash">merge-base の SHA。</param>
/// <param name="CommitCount">書き換え対象となるコミット数。</param>
/// <param name="PublishedRefs">公開済みの追跡ブランチ名一覧。</param>
public sealed record RebasePreview(
    string Target,
    string TargetHash,
    string CurrentBranch,
    string HeadHash,
    string BaseHash,
    int CommitCount,
    IReadOnlyList<string> PublishedRefs);
