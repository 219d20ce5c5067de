namespace AgentOfGitra.Models;

/// <summary>
/// グラフ描画用の線分。
/// </summary>
/// <param name="FromLane">開始 Lane 番号。</param>
/// <param name="FromY">開始 Y 座標。</param>
/// <param name="ToLane">終了 Lane 番号。</param>
/// <param name="ToY">終了 Y 座標。</param>
/// <param name="Color">線の色。</param>
public sealed record GraphSegment(
    int FromLane,
    float FromY,
    int ToLane,
    float ToY,
    int Color);
