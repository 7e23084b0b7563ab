/*
 * Turns one unit's test results into display strings for the result screen and passes its two
 * button commands on to callbacks that the owner sets. SetResult is the only place the text
 * properties change. It builds the title, score, day and per-word lines, then raises a change
 * notice for each one so bound views refresh.
 */
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.VocaPhonics.ViewModels.Phases;

/// <summary>5단계 결과 — 점수와 단어별 맞음·틀림, 오늘 학습을 다 마쳤는지 보여 준다.</summary>
public class VocaPhonicsStep5_ResultViewModel : BaseViewModel
{
    public Action? OnContinueRequested { get; set; }
    public Action? OnPointsRequested { get; set; }

    public string TitleText { get; private set; } = "";
    public string ScoreText { get; private set; } = "";
    public string DayText { get; private set; } = "";
    public IReadOnlyList<string> Lines { get; private set; } = Array.Empty<string>();

    public RelayCommand ContinueCommand { get; }
    public RelayCommand PointsCommand { get; }

    public VocaPhonicsStep5_ResultViewModel()
    {
        // The callback is invoked null-conditionally, so pressing the button before the owner sets
        // OnContinueRequested does nothing.
        ContinueCommand = new RelayCommand(() => OnContinueRequested?.Invoke());
        PointsCommand = new RelayCommand(() => OnPointsRequested?.Invoke());
    }

    public void SetResult(string courseTitle, int unitNo, string unitTitle,
        IReadOnlyList<VocaPhonicsTestResult> results, int score, bool dayCompleted)
    {
        TitleText = $"{courseTitle} · UNIT {unitNo:00} {unitTitle}";
        // The score comes from the caller and is not computed here. Only the count is taken from
        // the results. For example, score 75 with 3 of 4 correct shows "75점 (3 / 4)".
        ScoreText = $"{score}점 ({results.Count(r => r.IsCorrect)} / {results.Count})";
        DayText = dayCompleted ? "오늘 학습을 모두 마쳤어요." : "오늘 남은 유닛이 있어요.";
        // Each line shows O or X, then the word, its meaning and the recognized text. The
        // judge-source label is added only while the module's ShowJudgeSource flag is on.
        Lines = results.Select(r => $"{(r.IsCorrect ? "O" : "X")}  {r.Word}  {r.Meaning}  {r.Recognized}"
            + (VocaPhonicsModule.ShowJudgeSource ? $"  · {SpeechJudgeSource.ToLabel(r.Source)}" : "")).ToList();
        OnPropertyChanged(nameof(TitleText));
        OnPropertyChanged(nameof(ScoreText));
        OnPropertyChanged(nameof(DayText));
        OnPropertyChanged(nameof(Lines));
    }
}
