using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>
/// 시험을 여는 안내판 ViewModel입니다(설계서 §18.2).
/// </summary>
public class PhonicsFinalTestIntroViewModel : BaseViewModel
{
    private readonly IAudioRecorder _recorder;

    /// <summary>[시험 시작하기] 요청.</summary>
    public Action? OnStartRequested { get; set; }

    /// <summary>[나가기] 요청.</summary>
    public Action? OnExitRequested { get; set; }

    public RelayCommand StartCommand { get; }
    public RelayCommand ExitCommand { get; }
    public RelayCommand RecheckMicCommand { get; }

    /// <summary>코스 제목(예: 코스 2 · Level 1과 n형).</summary>
    private string _courseTitle = "";
    public string CourseTitle { get => _courseTitle; set => SetProperty(ref _courseTitle, value); }

    /// <summary>시험 제목(예: n형_초파닉스 파이널 테스트).</summary>
    private string _testTitle = "";
    public string TestTitle { get => _testTitle; set => SetProperty(ref _testTitle, value); }

    /// <summary>말하기 구간 줄(예: 1 ~ 7번   말하기 — …).</summary>
    private string _speakText = "";
    public string SpeakText { get => _speakText; set => SetProperty(ref _speakText, value); }

    /// <summary>듣고 쓰기 구간 줄.</summary>
    private string _writeText = "";
    public string WriteText { get => _writeText; set => SetProperty(ref _writeText, value); }

    /// <summary>모두 몇 문제(예: 모두 21문제 · 한 번만 볼 수 있어요).</summary>
    private string _countText = "";
    public string CountText { get => _countText; set => SetProperty(ref _countText, value); }

    /// <summary>마이크가 잡혔는지 — 잡혔을 때만 [시험 시작하기] 가 켜집니다(설계서 §18.2).</summary>
    private bool _isMicReady;
    public bool IsMicReady
    {
        get => _isMicReady;
        set
        {
            SetProperty(ref _isMicReady, value);
            // SetProperty alone does not make WPF re-query CanExecute. Without this call, the
            // start button stays in its old enabled state after the microphone check.
            StartCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>마이크 줄의 글씨.</summary>
    private string _micText = "";
    public string MicText { get => _micText; set => SetProperty(ref _micText, value); }

    public PhonicsFinalTestIntroViewModel(IAudioRecorder recorder)
    {
        _recorder = recorder;

        // The start button is enabled only while IsMicReady is true. A microphone unplugged later
        // is noticed only when the check runs again.
        StartCommand = new RelayCommand(() => OnStartRequested?.Invoke(), () => IsMicReady);
        ExitCommand = new RelayCommand(() => OnExitRequested?.Invoke());
        // The recheck button runs the same CheckMic, so the text and the button state always
        // change together.
        RecheckMicCommand = new RelayCommand(CheckMic);
    }

    /// <summary>시험 문제를 보고 한 번만 채워집니다.</summary>
    public void SetTest(int level, string courseTitle,
        IReadOnlyList<PhonicsFinalTestQuestion> questions)
    {
        CourseTitle = $"코스 {level} · {courseTitle}";
        TestTitle = $"{courseTitle} 파이널 테스트";

        // Speaking questions are assumed to come first in the list. With 7 speaking questions out
        // of 21, the lines read "1 ~ 7" and "8 ~ 21". If there are none, the speaking line reads
        // "1 ~ 0".
        int speakCount = questions.Count(q => q.IsSpeak);

        SpeakText = $"1 ~ {speakCount}번   말하기 — 큐브가 멈추면 소리 내어 읽으세요 (녹음됩니다)";
        WriteText = $"{speakCount + 1} ~ {questions.Count}번   듣고 쓰기 — 소리를 듣고 알맞게 쓰세요";
        CountText = $"모두 {questions.Count}문제 · 한 번만 볼 수 있어요";

        // Checking on set means the button state is correct before the screen is first shown.
        CheckMic();
    }

    /// <summary>마이크가 잡혔는지 봅니다.</summary>
    private void CheckMic()
    {
        bool ready = _recorder.HasMicrophone();
        IsMicReady = ready;
        MicText = ready
            ? "🎤  마이크 준비 완료"
            : "🎤  마이크를 찾지 못했습니다. 마이크를 꽂은 뒤 [다시 확인] 을 눌러 주세요.";
    }
}
