using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>
/// 시험을 마쳤을 때의 끝 화면 ViewModel입니다(설계서 §18.4).
/// 기록이 남았다는 표시는 없습니다 — 결과는 선생님이 확인하십니다.
/// </summary>
public class PhonicsFinalTestEndViewModel : BaseViewModel
{
    /// <summary>[끝내기] 요청.</summary>
    public Action? OnDoneRequested { get; set; }

    /// <summary>시험 제목(예: n형_초파닉스 파이널 테스트).</summary>
    private string _testTitle = "";
    public string TestTitle { get => _testTitle; set => SetProperty(ref _testTitle, value); }

    /// <summary>아래의 한 줄.</summary>
    private string _subText = "";
    public string SubText { get => _subText; set => SetProperty(ref _subText, value); }

    public RelayCommand DoneCommand { get; }

    /// <summary>시험을 마치며 한 번만 채워집니다.</summary>
    public void SetResult(string courseTitle)
    {
        // The title repeats the intro's format, so the start and end screens name the test the
        // same way.
        TestTitle = $"{courseTitle} 파이널 테스트";
        SubText = "시험이 끝났습니다. 결과는 선생님이 확인하십니다.";
    }

    public PhonicsFinalTestEndViewModel()
    {
        // The screen only raises the request. The owner decides where Done leads.
        DoneCommand = new RelayCommand(() => OnDoneRequested?.Invoke());
    }
}
