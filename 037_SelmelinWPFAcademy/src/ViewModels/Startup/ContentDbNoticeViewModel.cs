using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Startup;

/// <summary>
/// 콘텐츠 DB 연결 재시도 안내 화면의 상태.
/// 재시도 버튼이 눌릴 때까지 기다렸다가 다시 시도하게 한다.
/// </summary>
public class ContentDbNoticeViewModel : BaseViewModel
{
    private bool _canRetry = true;
    /// <summary>재시도 버튼 사용 가능 여부.</summary>
    public bool CanRetry
    {
        get => _canRetry;
        set => SetProperty(ref _canRetry, value);
    }

    /// <summary>
    /// Each wait replaces this source, so only the most recent WaitForRetryAsync is completed by a
    /// retry.
    /// </summary>
    private TaskCompletionSource<bool>? _tcs;

    /// <summary>
    /// 재시도 버튼이 눌릴 때까지 대기한다.
    /// </summary>
    public Task WaitForRetryAsync()
    {
        // Re-enabled on each wait because RequestRetry turned it off.
        CanRetry = true;
        _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _tcs.Task;
    }

    /// <summary>
    /// 재시도를 요청한다 — 대기 중인 WaitForRetryAsync를 끝낸다.
    /// </summary>
    public void RequestRetry()
    {
        // Repeat clicks before the next wait are ignored, so a single wait is never completed
        // twice.
        if (CanRetry == false) return;
        CanRetry = false;
        _tcs?.TrySetResult(true);
    }
}
