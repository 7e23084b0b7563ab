using System.Text.Json.Serialization;

namespace Selmelin.Learning.Contract;

/// <summary>
/// ログインが返す「授業の切符」。
/// 生徒を授業セッションへ案内するための情報であり、DBレコードではない。
/// </summary>
public sealed record LearningTicket
{
    // --- 生徒の識別 ---

    /// <summary>生徒 ID。</summary>
    public required int StudentId { get; init; }

    // --- 指定 ---

    /// <summary>科目。SseDatum.ModuleCode に対応する。</summary>
    public required string Module { get; init; }

    /// <summary>科目ごとのレベル。</summary>
    public int Level { get; init; } = 1;

    /// <summary>科目（+レベル）の範囲で通し番号化されたユニット番号。SseDatum.UnitNo に対応する。</summary>
    public required int UnitNo { get; init; }

    /// <summary>テスト枠フラグ。false を単元本演習、true をテスト枠とする。</summary>
    public bool IsTestSlot { get; init; }

    // --- スケジュールと採点 ---

    /// <summary>単元の周回回数。LearningResult.Inning と対応する。やり直し（復習授業）では 1 より大きくなる。</summary>
    public int Inning { get; init; } = 1;

    /// <summary>プロジェクト全体の周回回数。LearningResult.JourneyNo と対応する。</summary>
    public int JourneyNo { get; init; } = 1;

    // --- 再学習 ---

    /// <summary>結果ID。</summary>
    public long ResultId { get; init; }

    /// <summary>途中から再開するステップの番号（LearningResult.LastStepNo）。</summary>
    public int LastStepNo { get; init; }

    /// <summary>再開か新規か。true のとき前回のつづきから再開する。</summary>
    public bool IsResume { get; init; }

    /// <summary>やり直し授業かどうか。*Inning &gt; 1* と等価。</summary>
    [JsonIgnore]
    public bool IsRestudy => Inning > 1;

    // --- データ束ね ---

    /// <summary>この箇所を含むデーター束の、先頭を指している値。</summary>
    public int BundleIndex { get; init; }

    /// <summary>同上のデーター束のスロット数。</summary>
    public int BundleCount { get; init; }

    // --- ボーナス授業 ---

    /// <summary>ボーナス授業かどうか。</summary>
    public bool IsExtra { get; init; }

    /// <summary>ボーナス授業ID。IsExtra = true のときのみ意味がある。</summary>
    public long ExtraId { get; init; }
}
