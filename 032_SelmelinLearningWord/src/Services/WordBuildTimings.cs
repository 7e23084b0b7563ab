namespace Selmelin.Learning.Word.Services;

/// <summary>
/// 단어 입체빌드 애니메이션 전용 수치 묶음. 일정 로직과 섞지 않는다.
/// </summary>
public static class WordBuildTimings
{
    #region 초기 연출(젬 표시→드롭→틈→라벨→합체)

    /// <summary>젬 라운드 첫 항목 등장 전 대기.</summary>
    public const int FirstPartDelayMs = 700;

    /// <summary>젬 라운드 2번째 항목부터 등장 전 대기.</summary>
    public const int NextPartDelayMs = 1200;

    /// <summary>단계 진입 애니 길이.</summary>
    public const int PartEnterMs = 900;

    /// <summary>드롭 진입 직후 라벨 등장까지(빌드 모드).</summary>
    public const int LabelAfterEnterMs = 800;

    /// <summary>라벨 등장 후 합체까지.</summary>
    public const int JoinAfterLabelMs = 1100;

    /// <summary>합체(수렴+소실) 길이.</summary>
    public const int JoinMs = 900;

    /// <summary>합체 직후 선행 라벨이 떠 있는 시간.</summary>
    public const int HideAfterJoinMs = 1100;

    /// <summary>보관함 반대위치 슬라이드.</summary>
    public const int BoxSwapMs = 380;

    /// <summary>자동 게이트 마지막 항목 대기.</summary>
    public const int AutoGateMs = 1800;

    #endregion

    #region 합체 선행 설명(직역 → 다듬기) — 튜닝 대상

    /// <summary>예문 직역 → 다듬은 설명으로 교체까지(선행 직역 → 다듬기 흐름).</summary>
    public const int PolishedAfterLiteralMs = 1500;

    #endregion

    #region 분리 노출 연출

    /// <summary>뜻 합체 후 분리 노출까지.</summary>
    public const int SplitAfterMeaningMs = 1600;

    /// <summary>분리 노출 홀드.</summary>
    public const int SplitHoldMs = 2800;

    /// <summary>의미 합체 후 뜻 라벨 표시까지.</summary>
    public const int FinalMeaningAfterJoinMs = 1000;

    /// <summary>뜻 합체 후 평문 자동 전환까지.</summary>
    public const int PlainAfterFinalMs = 1500;

    /// <summary>평문 카드 페이드인.</summary>
    public const int PlainFadeMs = 1600;

    /// <summary>단일요소 페이드.</summary>
    public const int FadeMs = 350;

    #endregion

    #region 구조 경계

    /// <summary>분리된 단어쌍 간격.</summary>
    public const double ApartGap = 48d;

    /// <summary>단계 진입 슬라이드 거리.</summary>
    public const double EnterSlide = 24d;

    #endregion

    #region 행동 정책

    /// <summary>젬은 첫 항목만이 아니라 매 항목 대기 상태로 등장.</summary>
    public const bool GateEveryPart = true;

    #endregion
}
