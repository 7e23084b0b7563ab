namespace Selmelin.WPF.Common.Models.Domain;

/// <summary>학생의 단어 학습 위치 — DATA_USER_LOC(WORD) 와 단어 전용 설정(DATA_WORD_USER_LOC).</summary>
public class WordUserLoc
{
    public int StudentId { get; set; }
    public int CurrentLevel { get; set; }
    public int CurrentUnit { get; set; }
    public int CurrentRoadmapNo { get; set; }
    /// <summary>마지막으로 배운 단어 번호(레벨 안에서 1부터).</summary>
    public int CurrentWordNo { get; set; }
    public int DailyWordCount { get; set; }
    public int DailyReviewCount { get; set; }
}
