namespace Selmelin.Learning.Contract;

/// <summary>
/// サーバが端末へ返す、過去データの取得スロット。
/// Module の中身は特にチェック／バリデートしない。
/// </summary>
public sealed record LearningSlot
{
    // --- 指定 ---

    /// <summary>
    /// モジュールコード。
    /// SseDatum.ModuleCode に対応する。
    /// </summary>
    public required string Module { get; init; }

    /// <summary>
    /// 科目ごとのレベル。
    /// </summary>
    public int Level { get; init; }

    /// <summary>
    /// モジュール（+レベル）の範囲で通し番号化されたユニット番号。ユニット特定に必須の要素。
    /// SseDatum.UnitNo に対応する。
    /// </summary>
    public required int UnitNo { get; init; }

    /// <summary>テスト枠フラグ。false を単元本演習、true をテスト枠とする。</summary>
    public bool IsTestSlot { get; init; }

    // --- データ束ね ---

    /// <summary>
    /// この箇所を含むデーター束の、先頭を指している値。
    /// </summary>
    public int BundleIndex { get; init; }

    /// <summary>
    /// 上記BundleIndexが属したデーター束の、箇所の数。
    /// </summary>
    public int BundleCount { get; init; }

    // --- ボーナス授業 ---

    /// <summary>ボーナス授業かどうか。</summary>
    public bool IsExtra { get; init; }

    /// <summary>
    /// ボーナス授業ID。IsExtra = true のときのみ意味がある。
    /// </summary>
    public long ExtraId { get; init; }
}
