using Selmelin.WPF.Common.Models.Content.LevelTest;

namespace Selmelin.Learning.LevelTest.Services
{
    /// <summary>
    /// 단어 레벨 테스트 묶음(Jump) 채점 후 다음 행동 결정.
    /// </summary>
    public sealed record LevelTestWordBatchDecision(
        LevelTestDecision Decision,
        int NextLevel,
        int NextBatchNo,
        int FinalLevel,
        LevelTestArrival ArrivalForNext,
        LevelTestConfirmReason ConfirmReason = LevelTestConfirmReason.None);
}
