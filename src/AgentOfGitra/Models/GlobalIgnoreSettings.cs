namespace AgentOfGitra.Models;

/// <summary>
/// Global ignore 設定の編集元データ。
/// </summary>
/// <param name="Rules">
/// ignore ルール（1行1ルール）。
/// </param>
/// <param name="ImportCompleted">
/// 既存 Git 設定の取込が完了しているかどうか。
/// </param>
public sealed record GlobalIgnoreSettings(string Rules, bool ImportCompleted);
