using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Models.Log;

namespace Selmelin.WPF.Common.Models.Session;

/// <summary>단어 학습 한 회차 — 새 단어·복습 단어·시험 순서와 회차별 점수.</summary>
public class WordSession
{
    public string SessionType { get; set; } = "daily";
    public WordUserLoc UserLoc { get; set; } = new();
    public int Pace { get; set; } = 1;
    public bool IsRestudy { get; set; }
    public int CurrentUnitNo { get; set; }
    public long ResultId { get; set; }

    public List<SessionWordItem> NewWords { get; set; } = new();
    public List<SessionWordItem> ReviewWords { get; set; } = new();
    public List<SessionWordItem> ExamQueue { get; set; } = new();
    /// <summary>이번 회 시험에서 100점이 안 된 단어.</summary>
    public List<SessionWordItem> WrongWords { get; } = new();
    public List<WordLogEntry> Logs { get; } = new();

    /// <summary>시험 회차. 1 = 첫 시험, 틀린 단어 쓰기 뒤 재시험마다 1씩.</summary>
    public int ExamRound { get; set; } = 1;

    public int NewWordCount => NewWords.Count;
    /// <summary>새 단어 한 문항의 배점(100점 만점을 새 단어 수로 나눔).</summary>
    public int PointPerQuestion => NewWordCount > 0 ? 100 / NewWordCount : 0;
    /// <summary>이번 회에 새 단어 중 100점을 받은 수.</summary>
    public int Step2NewCorrectCount => NewWords.Count(w => (w.ScoreStep2 ?? 0) >= 100);

    public int ScoreCurrent { get; private set; }
    public int ScoreFirst { get; private set; }
    public int ScoreFinal { get; private set; }
    public int FinalNewCorrectCount { get; private set; }

    /// <summary>이번 회 시험을 마감한다: 새 단어 점수의 평균이 이번 회 점수, 첫 회면 첫 점수로도 남긴다.</summary>
    public void CommitRoundScore()
    {
        ScoreCurrent = NewWordCount > 0 ? (int)Math.Round(NewWords.Average(w => w.ScoreStep2 ?? 0)) : 0;
        if (ExamRound == 1) ScoreFirst = ScoreCurrent;
        ScoreFinal = ScoreCurrent;
        FinalNewCorrectCount = Step2NewCorrectCount;
    }
}
