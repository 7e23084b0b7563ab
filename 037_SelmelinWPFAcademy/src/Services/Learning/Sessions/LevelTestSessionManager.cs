using Selmelin.WPF.Academy.Services.Network.Http.Wordbook;
using Selmelin.WPF.Common.Diagnostics.Poly;

namespace Selmelin.WPF.Academy.Services.Learning.Sessions;

/// <summary>
/// 레벨테스트 모드 전환 판정.
/// </summary>
public enum LevelTestDecision
{
    /// <summary>다음 상위 레벨의 첫 배치로 전환 (MaxReviewCount 유지)</summary>
    MoveUp,
    /// <summary>현재 레벨에 10단어 추가 학습 (MaxReviewCount +10)</summary>
    AddTen,
    /// <summary>하위 레벨의 첫 배치로 전환 (MaxReviewCount 유지)</summary>
    MoveDown,
    /// <summary>확정. 그동안 쌓인 MaxReviewCount 를 최종값으로 저장</summary>
    Confirm,
}

/// <summary>
/// 판정의 근거. 최종 저장 시점에 step.confirm_reason 에 실려 서버로 전송됨.
/// </summary>
public enum LevelTestConfirmReason
{
    /// <summary>
    /// No reason yet; used until a Confirm decision is reached.
    /// </summary>
    None,
    /// <summary>1분기에서 바로 정답률 100% → 상위 확인 완료</summary>
    MaxLevelCeiling,
    /// <summary>1분기에서 바로 정답률 0% → 하위 확인 완료</summary>
    MinLevelFloor,
    /// <summary>2분기 첫 배치(+10)에서 정답률 통과 → 현재 레벨 유지로 확정</summary>
    SecondBatchPass,
    /// <summary>2분기 첫 배치(+10)에서 정답률 미달 → 하위로 재확인 후 유지</summary>
    MinLevelSecondBatch,
    /// <summary>직전 상위(+1) 전환에서 실패해 회귀한 경우</summary>
    ReturnedFromUpper,
}
