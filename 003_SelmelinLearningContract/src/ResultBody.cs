/*
 * Holds a lesson's scoring result: a score that can be null, plus counts of correct and answered
 * cells.
 */
using System.Text.Json.Serialization;

namespace Selmelin.Learning.Contract;

public sealed record ResultBody
{
    /// <summary>
    /// 得点。まだ採点されていないとき、null。
    /// </summary>
    public int? Score { get; init; }

    /// <summary>授業の結果のうち、正解したセルの数。</summary>
    public int CorrectCount { get; init; }

    /// <summary>授業の結果のうち、回答したセルの総数。</summary>
    public int SentenceCount { get; init; }

    /// <summary>
    /// A shared empty result, with Score null and both counts zero.
    /// </summary>
    public static readonly ResultBody None = new();
}
