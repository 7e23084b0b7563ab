/*
 * Presents the finished exam round from the shared WordSession and passes the learner's choice to
 * practise again or finish on through events. The ○/△/✗ counts over NewWords use the same
 * thresholds as the exam feedback: 100 and above, 60–99, and below 60. The constructor first
 * copies the session's PointPerQuestion onto every new word.
 */
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Word.Phases;

/// <summary>
/// 단어 시험 결과 ViewModel (ExamView 전용)
/// 재시험 시 RePracticeRequested, 완료 시 Completed 이벤트 발생
/// </summary>
public class WordResultViewModel : BaseViewModel
{
    private readonly WordSession _session;

    public event Action? RePracticeRequested;
    public event Action? Completed;

    public RelayCommand RePracticeCommand { get; }
    public RelayCommand CompleteCommand { get; }

    public int ScoreCurrent => _session.ScoreCurrent;
    public string RoundTitle => _session.ExamRound == 1 ? "시험 결과" : $"재시험 결과 ({_session.ExamRound}회차)";
    public int NewWordCount => _session.NewWordCount;
    public int Step2CorrectCount => _session.Step2NewCorrectCount;
    public int CircleCount => _session.NewWords.Count(w => w.ScoreStep2 >= 100);
    public int TriangleCount => _session.NewWords.Count(w => w.ScoreStep2 >= 60 && w.ScoreStep2 < 100);
    /// <summary>
    /// GetValueOrDefault turns an unscored word into 0, so it counts here. Circle and Triangle
    /// compare the nullable score directly, so a null matches neither.
    /// </summary>
    public int CrossCount => _session.NewWords.Count(w => w.ScoreStep2.GetValueOrDefault() < 60);
    public List<SessionWordItem> ExamResults => _session.ExamQueue;
    /// <summary>
    /// True when the exam just run added any item scoring under 100.
    /// </summary>
    public bool HasWrongWords => _session.WrongWords.Count > 0;

    /// <summary>PointPerQuestion을 세션에서 가져와 갱신 후 ViewModel 생성</summary>
    public WordResultViewModel(WordSession session)
    {
        // PointPerQuestion is written onto each NewWords item before any binding reads the
        // results.
        _session = session;

        foreach (var w in _session.NewWords)
            w.PointPerQuestion = _session.PointPerQuestion;

        RePracticeCommand = new RelayCommand(() =>
        {
            RePracticeRequested?.Invoke();
            return Task.CompletedTask;
        });
        CompleteCommand = new RelayCommand(() =>
        {
            Completed?.Invoke();
            return Task.CompletedTask;
        });
    }
}
