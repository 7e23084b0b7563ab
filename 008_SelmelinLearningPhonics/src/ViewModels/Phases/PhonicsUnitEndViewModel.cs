/*
 * Backs the unit end screen. SetResult builds the same trimmed title as the start card, one score
 * line per step that has an entry in stepScores, and the hasMoreToday flag. The continue and
 * points commands forward to their callbacks and do nothing when those are unset.
 */
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>유닛 끝 화면 — 스텝별 점수와 다음 갈 곳(대시보드/포인트).</summary>
public class PhonicsUnitEndViewModel : BaseViewModel
{
    public PhonicsUnitEndViewModel()
    {
        ContinueCommand = new RelayCommand(() => OnContinueRequested?.Invoke());
        PointsCommand = new RelayCommand(() => OnPointsRequested?.Invoke());
    }

    public Action? OnContinueRequested { get; set; }
    public Action? OnPointsRequested { get; set; }
    public RelayCommand ContinueCommand { get; }
    public RelayCommand PointsCommand { get; }

    private string _title = "";
    public string Title { get => _title; set => SetProperty(ref _title, value); }

    private List<string> _scoreLines = new();
    /// <summary>점수가 남은 스텝마다 "이름 — 점수".</summary>
    public List<string> ScoreLines { get => _scoreLines; set => SetProperty(ref _scoreLines, value); }

    private bool _hasMoreToday;
    public bool HasMoreToday { get => _hasMoreToday; set => SetProperty(ref _hasMoreToday, value); }

    public void SetResult(string courseTitle, int unitNo, string unitTitle, IReadOnlyList<PhonicsStep> steps,
        IReadOnlyDictionary<long, int> stepScores, bool hasMoreToday)
    {
        Title = $"{courseTitle} · Unit {unitNo} {unitTitle}".Trim(' ', '·');
        // Lines follow the order of steps, not the dictionary's order, and steps without a score
        // are left out. Steps 11, 12 and 13 with scores only for 11 and 13 give two lines, each a
        // display name, a dash and the score.
        ScoreLines = steps.Where(s => stepScores.ContainsKey(s.StepId))
            .Select(s => $"{PhonicsSessionStartViewModel.GetStudyTypeDisplayName(s.StudyType)} — {stepScores[s.StepId]}")
            .ToList();
        HasMoreToday = hasMoreToday;
    }
}
