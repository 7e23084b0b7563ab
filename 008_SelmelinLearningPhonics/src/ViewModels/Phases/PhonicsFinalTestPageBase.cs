using System.Collections.ObjectModel;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>
/// 파이널 테스트 화면들의 공통 뼈대입니다.
/// 상단 진행 막대와 진행 글씨를 여기에 둬서 화면들이 같은 동작을 하게 합니다(설계서 §18.6).
/// </summary>
public abstract class PhonicsFinalTestPageBase : BaseViewModel
{
    /// <summary>코스 제목(예: 코스 2 · Level 1과 n형).</summary>
    private string _courseTitle = "";
    public string CourseTitle { get => _courseTitle; set => SetProperty(ref _courseTitle, value); }

    /// <summary>진행 막대의 글씨(예: 3 / 21).</summary>
    private string _progressText = "";
    public string ProgressText { get => _progressText; set => SetProperty(ref _progressText, value); }

    /// <summary>위에서 답하는 문제의 글씨(예: 문제 3 / 21).</summary>
    private string _counterText = "";
    public string CounterText { get => _counterText; set => SetProperty(ref _counterText, value); }

    /// <summary>위의 진행 막대가 문제 수만큼 그리는 깨알들.</summary>
    public ObservableCollection<PhonicsFinalTestStepMark> Steps { get; } = new();

    /// <summary>문제 수만큼 진행 깨알을 채웁니다.</summary>
    protected void BuildSteps(int count)
    {
        // Clearing first lets the page be built again for another test without leftover marks.
        Steps.Clear();
        for (int i = 1; i <= count; i++)
        {
            // No is 1-based, matching the numbers shown. Step indexes elsewhere are 0-based.
            Steps.Add(new PhonicsFinalTestStepMark { No = i });
        }

        // The texts show 0 until the first MoveToStep, so nothing looks answered before the test
        // starts.
        ProgressText = $"0 / {count}";
        CounterText = $"문제 0 / {count}";
    }

    /// <summary>막대와 글씨를 index번(0부터) 문제에 맞춥니다.</summary>
    protected void MoveToStep(int index)
    {
        // Marks before index are done, and the mark at index is current. For index 2 of 21, marks
        // 0 and 1 are done and the text reads "3 / 21". An index at or past Count marks everything
        // done with none current.
        for (int i = 0; i < Steps.Count; i++)
        {
            Steps[i].IsDone = i < index;
            Steps[i].IsCurrent = i == index;
        }

        ProgressText = $"{index + 1} / {Steps.Count}";
        CounterText = $"문제 {index + 1} / {Steps.Count}";
    }

    /// <summary>모든 문제를 마쳤을 때 막대를 끝까지 채웁니다.</summary>
    protected void MarkAllDone()
    {
        // The text is left as the last MoveToStep set it. Only the marks fill up.
        foreach (var step in Steps)
        {
            step.IsDone = true;
            step.IsCurrent = false;
        }
    }
}

/// <summary>
/// 화면 위 진행 막대에 놓이는 깨알 하나입니다(설계서 §18.4.6).
/// </summary>
public class PhonicsFinalTestStepMark : BaseViewModel
{
    /// <summary>1부터 시작하는 번호.</summary>
    public int No { get; set; }

    /// <summary>이미 풀었는지.</summary>
    private bool _isDone;
    public bool IsDone { get => _isDone; set => SetProperty(ref _isDone, value); }

    /// <summary>지금 문제를 받는 중인지.</summary>
    private bool _isCurrent;
    public bool IsCurrent { get => _isCurrent; set => SetProperty(ref _isCurrent, value); }
}
