namespace Selmelin.WPF.Common.Models.Result;

/// <summary>소리 내어 읽기 한 번의 채점 — 인식된 글과 0~100 점수.</summary>
public class ReadingListenScore
{
    public string StudentInput { get; set; } = "";
    public int Score { get; set; }
}
