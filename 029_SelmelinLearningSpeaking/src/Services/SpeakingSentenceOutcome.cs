using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.WPF.Common.Models.Content.Speaking;

namespace Selmelin.Learning.Speaking.Services;

/// <summary>문장별 기록 결과</summary>
public class SpeakingSentenceOutcome
{
    public required SpeakingSentence Sentence { get; init; }
    public bool IsCorrect { get; init; }
    /// <summary>일치율(0~100).</summary>
    public int MatchRate { get; init; }
    public SpeechSentenceVerdict Verdict { get; init; }
    /// <summary>이 기록 이전의 등급</summary>
    public int BeforeMastery { get; init; }
    /// <summary>이 기록 이후의 등급</summary>
    public int AfterMastery { get; init; }
    /// <summary>이번 기록으로 등급이 올랐는가</summary>
    public bool GradeUpgraded { get; init; }
    /// <summary>이 기록에서 내려진 자가채점(기본 2).</summary>
    public int SelfGrade { get; init; } = 2;
    /// <summary>이 기록 이전의 등급</summary>
    public int FromGrade { get; init; }
    /// <summary>이 기록 이후의 등급</summary>
    public int ToGrade { get; init; }
    /// <summary>인식된 문장.</summary>
    public string RecognizedText { get; init; } = "";
}
