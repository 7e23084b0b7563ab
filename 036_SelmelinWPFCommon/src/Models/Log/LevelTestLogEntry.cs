namespace Selmelin.WPF.Common.Models.Log;

/// <summary>레벨테스트 한 문항의 답(DATA_LEVELTEST_LOG 한 행).</summary>
public class LevelTestLogEntry
{
    public long SubmissionId { get; set; }
    public string Phase { get; set; } = "";
    public int Level { get; set; }
    public int BatchNo { get; set; }
    public int QuestionId { get; set; }
    public string StudentAnswer { get; set; } = "";
    public bool IsCorrect { get; set; }
    public int? TimeSpentSec { get; set; }
    public string AnsweredAt { get; set; } = "";
}
