using System.Collections.Generic;
using Selmelin.WPF.Common.Models.Content.Speaking;
using Selmelin.WPF.Common.Models.Domain;

namespace Selmelin.Learning.Speaking.Services;

/// <summary>말하기 회독 진행 상태.</summary>
public class SpeakingSession
{
    public SpeakingUserLoc? UserLoc { get; set; }

    /// <summary>회독의 차시 번호.</summary>
    public int SessionUnitNo { get; set; } = 1;

    public List<SpeakingSentence> NewSentences { get; set; } = new();
    public List<SpeakingSentence> ReviewSentences { get; set; } = new();

    /// <summary>레벨당 총 차시 수 — CurrentUnit이 이 값 이하이면 일반 회독, 넘으면 복습만 본 날.</summary>
    public int TotalUnitsInLevel { get; set; } = 30;

    public int MasteryEmeraldCount { get; set; }
    public int MasteryGreenCount { get; set; }

    /// <summary>true = 차시 번호가 레벨의 총 차시 수를 넘은 복습만 본 날.</summary>
    public bool IsReviewOnlyDay => SessionUnitNo > TotalUnitsInLevel;
    /// <summary>the unit the learner is on now; on the review-only day this is past TotalUnitsInLevel.</summary>
    public int CurrentUnit => SessionUnitNo;

    /// <summary>세션 설정값으로 덮어쓰는 레벨(null이면 학생 현재 레벨).</summary>
    public int? LevelOverride { get; set; }

    /// <summary>세션 레벨 — LevelOverride가 있으면 그 값, 아니면 학생 현재 레벨(없으면 1).</summary>
    public int CurrentLevel => LevelOverride ?? UserLoc?.CurrentLevel ?? 1;
}
