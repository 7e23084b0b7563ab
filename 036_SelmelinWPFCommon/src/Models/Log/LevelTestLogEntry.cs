namespace Selmelin.WPF.Common.Models.Log;

/// <summary>레벨테스트 한 문항의 답(DATA_LEVELTEST_LOG 한 행) — 보내는 줄에 응시 번호를 더한 것.</summary>
public class LevelTestLogEntry : LevelTestLogSendItem
{
    public long SubmissionId { get; set; }
}
