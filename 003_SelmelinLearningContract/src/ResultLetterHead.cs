using System.Text.Json.Serialization;

namespace Selmelin.Learning.Contract;

/// <summary>
/// 授業の結果のサマリー情報。
/// </summary>
public sealed record ResultLetterHead
{
    // --- 生徒の識別 ---

    /// <summary>生徒 ID。</summary>
    public required int StudentId { get; init; }

    /// <summary>
    /// 結果ID。
    /// </summary>
    public string ResultUid { get; init; }

    // --- 指定 ---

    /// <summary>科目。SseDatum.ModuleCode に対応する。</summary>
    public required string Module { get; init; }

    /// <summary>科目ごとのレベル。</summary>
    public int Level { get; init; } = 1;

    /// <summary>科目（+レベル）の範囲で通し番号化されたユニット番号。</summary>
    public required int UnitNo { get; init; }

    /// <summary>テスト枠フラグ。false を単元本演習、true をテスト枠とする。</summary>
    public bool IsTestSlot { get; init; }

    // --- スケジュール ---

    /// <summary>単元の周回回数。Inning &gt; 1 のときやり直し（復習授業）である。</summary>
    public int Inning { get; init; } = 1;

    /// <summary>プロジェクト全体の周回回数。</summary>
    public int JourneyNo { get; init; } = 1;

    // --- 授業の状況 ---

    /// <summary>授業の結果行が最後まで保存されているかどうか。</summary>
    public bool IsCompleted { get; init; } = true;

    /// <summary>授業が終わった日時 (UTC datetime文字列)。</summary>
    public string CompletedAt { get; init; }

    /// <summary>授業を始めた日時 (UTC datetime文字列)。</summary>
    public string StartedAt { get; init; }

    // --- 採点 ---

    /// <summary>進行中の授業で、まだ得点が計算されていないとき、null。</summary>
    public int? Score { get; init; }

    /// <summary>授業の結果のうち、正解したセルの数。</summary>
    public int CorrectCount { get; init; }

    /// <summary>授業の結果のうち、回答したセルの総数。</summary>
    public int SentenceCount { get; init; }

    // --- ボーナス授業 ---

    /// <summary>ボーナス授業かどうか。</summary>
    public bool IsExtra { get; init; }
}
