namespace AgentOfGitra.Models;

/// <summary>
/// rebase 実行の結果。
/// </summary>
/// <param name="Outcome">rebase 実行の結果種別。</param>
/// <param name="Message">ユーザーにそのまま表示できる結果メッセージ。</param>
public sealed record RebaseResult(RebaseOutcome Outcome, string Message);
