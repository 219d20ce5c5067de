namespace AgentOfGitra.Models;

/// <summary>
/// merge 実行の結果。
/// </summary>
/// <param name="Outcome">
/// merge 実行の結果種別。
/// </param>
/// <param name="Message">
/// ユーザーにそのまま表示できる結果メッセージ。
/// </param>
public sealed record MergeResult(MergeOutcome Outcome, string Message);
