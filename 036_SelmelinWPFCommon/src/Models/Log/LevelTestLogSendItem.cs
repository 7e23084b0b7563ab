/*
 * Carries one level-test answer as it is sent with a submission. LevelTestLogEntry extends it with
 * the submission id.
 */
namespace Selmelin.WPF.Common.Models.Log;

/// <summary>응시와 함께 서버로 보내는 답 한 줄(DATA_LEVELTEST_LOG).</summary>
public class LevelTestLogSendItem
{
    public string Phase { get; set; } = "";
    public int Level { get; set; }
    public int BatchNo { get; set; }
    public int QuestionId { get; set; }
    public string StudentAnswer { get; set; } = "";
    public bool IsCorrect { get; set; }
    public int? TimeSpentSec { get; set; }
    public string AnsweredAt { get; set; } = "";
}
