using System.Threading.Tasks;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.AppHost.ViewModels.Startup;

/// <summary>
/// 학원 ecc_status 가 suspended·terminated 일 때 잠그는 안내 화면의 VM (설계 §6.2 — 제3기).
/// 학생·선생님 앱 공통 — 안내 분기는 ecc_status ("정지" vs "계약 종료") 로 고른다.
/// </summary>
public class AcademyLockViewModel : BaseViewModel
{
    /// <summary>
    /// Starts as "SUSPENDED" so Detail has a value before the splash sets Status; only the
    /// ShouldDropContent branch changes the wording.
    /// </summary>
    private string _status = "SUSPENDED";
    /// <summary>ecc_status 값 — 안내 글을 이 값에 따라 고른다.</summary>
    public string Status { get => _status; set { SetProperty(ref _status, value); OnPropertyChanged(nameof(Headline)); OnPropertyChanged(nameof(Detail)); } }

    private bool _canRetry = true;
    /// <summary>"다시 시도" 를 누를 수 있는 동안 true — 누른 뒤 다음 대기까지는 버튼이 잠긴다.</summary>
    public bool CanRetry { get => _canRetry; set => SetProperty(ref _canRetry, value); }

    private string _message = "";
    /// <summary>"다시 시도" 뒤 아직 잠긴 것을 알리는 글.</summary>
    public string Message { get => _message; set => SetProperty(ref _message, value); }
    public bool HasMessage => !string.IsNullOrWhiteSpace(_message);

    /// <summary>
    /// Replaced on every WaitForRetryAsync, so a retry only completes the most recent wait; null
    /// until the first wait.
    /// </summary>
    private TaskCompletionSource<bool>? _tcs;

    public string Headline => "사용이 중지되었습니다";

    public string Detail => AcademyLockPolicy.ShouldDropContent(Status)
        ? "학원 계약이 종료되어 프로그램을 사용할 수 없습니다.\n자세한 내용은 학원 선생님께 문의해 주세요."
        : "학원 사용이 일시 중지되었습니다.\n자세한 내용은 학원 선생님께 문의해 주세요.";

    /// <summary>"다시 시도" 가 올 때까지 기다린다 — 누르면 학원 상태를 다시 확인한다.</summary>
    public Task WaitForRetryAsync()
    {
        CanRetry = true;
        // RunContinuationsAsynchronously keeps the splash loop from resuming inline inside the
        // button handler that calls RequestRetry.
        _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _tcs.Task;
    }
    public void RequestRetry()
    {
        // Guards against double clicks: a second press before the next WaitForRetryAsync is
        // ignored.
        if (!CanRetry) return;
        CanRetry = false;
        Message = "";
        // HasMessage reads the field directly, so it has to be raised by hand whenever Message
        // changes.
        OnPropertyChanged(nameof(HasMessage));
        _tcs?.TrySetResult(true);
    }

    /// <summary>"다시 시도" 를 눌렀는데 아직 풀리지 않았을 때 알린다.</summary>
    public void ShowStillLocked()
    {
        Message = "아직 잠금이 풀리지 않았습니다. 잠시 뒤 다시 눌러 주세요.";
        OnPropertyChanged(nameof(HasMessage));
    }
}
