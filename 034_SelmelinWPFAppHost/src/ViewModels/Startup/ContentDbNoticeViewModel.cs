using System.Threading.Tasks;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.AppHost.ViewModels.Startup;

/// <summary>
/// content DB 를 끝내 열지 못했을 때 보여 주는 안내 화면의 VM.
/// 활성화 화면과 같은 패턴 — "다시 시도" 가 올 때까지 기다린다.
/// </summary>
public class ContentDbNoticeViewModel : BaseViewModel
{
    private bool _canRetry = true;
    /// <summary>다시 시도 진행 중에는 버튼이 잠긴다(이중 진입 방지).</summary>
    public bool CanRetry { get => _canRetry; set => SetProperty(ref _canRetry, value); }

    private TaskCompletionSource<bool>? _tcs;

    /// <summary>"다시 시도" 가 올 때까지 기다린다 — 누르면 콘텐츠 확인부터 다시 한다.</summary>
    public Task WaitForRetryAsync()
    {
        // Re-enables the button for each new wait, because RequestRetry disabled it.
        CanRetry = true;
        // A fresh source for each wait, so a completed task from an earlier retry can't be awaited
        // again.
        _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _tcs.Task;
    }

    /// <summary>화면의 "다시 시도" 버튼이 부른다.</summary>
    public void RequestRetry()
    {
        if (!CanRetry) return;
        CanRetry = false;
        _tcs?.TrySetResult(true);
    }
}
