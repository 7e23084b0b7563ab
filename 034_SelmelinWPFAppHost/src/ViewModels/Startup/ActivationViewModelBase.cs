/*
 * Runs the activation screen. ActivateAsync trims the entered code and sends it to the central
 * server with the app type and this device's fingerprint. The returned status either becomes a
 * saved local activation record or an on-screen message. On success, the OnActivatedAsync hook
 * runs and then the task from WaitForCompletionAsync completes, which is what callers await before
 * continuing. Derived view models supply the type-mismatch text and may override the contact and
 * consumed messages.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Selmelin.WPF.CentralClient.Services.Network;
using Selmelin.WPF.CentralClient.Services.Security;
using Selmelin.WPF.Common.Constants;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.AppHost.ViewModels.Startup;

/// <summary>
/// 활성화(설치·로그인) 화면 VM 의 공통 바탕 — 설계 문서 §6.2 의 공통 골격.
/// 각 앱이 자기 앱 식별자(App)로 물려 쓴다.
/// 활성화 성공 시 로컬 활성화 기록을 남기고, 완료를 알려 준다(WaitForCompletionAsync).
/// </summary>
public abstract class ActivationViewModelBase : BaseViewModel
{
    private readonly ICentralServerApiService _centralApi;
    protected AppIdentity App { get; }
    private readonly LogService _log;
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiter of WaitForCompletionAsync from running
    /// inline inside ActivateAsync at TrySetResult, and TrySetResult makes a repeated success
    /// harmless.
    /// </summary>
    private readonly TaskCompletionSource _completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private string _code = string.Empty;
    private string _errorMessage = string.Empty;
    private bool _isLoading;
    private bool _isReplaceConfirmVisible;
    private bool _isNormalVisible = true;

    protected ActivationViewModelBase(ICentralServerApiService centralApi, AppIdentity app, LogService log)
    {
        _centralApi = centralApi;
        App = app;
        _log = log;
        // Both commands can run only while no request is in flight; the force variant sends
        // forceReplace=true instead of false.
        ActivateCommand = new RelayCommand(async () => await ActivateAsync(false), () => !IsLoading);
        ForceActivateCommand = new RelayCommand(async () => await ActivateAsync(true), () => !IsLoading);
        // Cancelling only hides the confirm panel and clears the error; the typed code is kept for
        // another try.
        CancelReplaceCommand = new RelayCommand(() =>
        {
            IsReplaceConfirmVisible = false;
            ErrorMessage = string.Empty;
        });
    }

    /// <summary>입력 칸 글.</summary>
    public string Code { get => _code; set => SetProperty(ref _code, value); }

    public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    public bool IsReplaceConfirmVisible
    {
        get => _isReplaceConfirmVisible;
        // Setting this also sets IsNormalVisible to the opposite value, so the two panels never
        // show together.
        set { SetProperty(ref _isReplaceConfirmVisible, value); IsNormalVisible = !value; }
    }
    public bool IsNormalVisible { get => _isNormalVisible; set => SetProperty(ref _isNormalVisible, value); }

    public ICommand ActivateCommand { get; }
    public ICommand ForceActivateCommand { get; }
    public ICommand CancelReplaceCommand { get; }

    /// <summary>활성화 완료까지 대기 — 스플래시는 이 완료 뒤 시작 시퀀스를 이어 간다(설계 문서 §6.2).</summary>
    public Task WaitForCompletionAsync() => _completed.Task;

    /// <summary>"본사에 문의해 주세요" 꼴 안내말의 맺음말 — 파생 VM 이 재정의할 수 있다.</summary>
    protected virtual string ContactHint => "본사에 문의해 주세요.";

    /// <summary>이미 쓰인 코드 안내글 — 파생 VM 이 재정의할 수 있다.</summary>
    protected virtual string ConsumedMessage => "이미 사용된 코드입니다. " + ContactHint;

    /// <summary>활성화 성공 직후 훅.</summary>
    protected virtual Task OnActivatedAsync(ActivateResult result, string code) => Task.CompletedTask;

    private async Task ActivateAsync(bool forceReplace)
    {
        // A null Code counts as empty, and surrounding whitespace is trimmed, so an input of only
        // spaces shows the prompt without calling the server.
        var code = (Code ?? string.Empty).Trim();
        if (code.Length == 0) { ErrorMessage = "설치·로그인 코드를 입력해 주세요."; return; }

        ErrorMessage = string.Empty;
        IsLoading = true;
        // The same fingerprint that is sent to the server is stored in the activation record
        // below.
        var fingerprint = DeviceFingerprint.Get();
        _log.Info($"활성화 시도 — appType={App.AppType}, forceReplace={forceReplace}, 지문재료={DeviceFingerprint.LastSourceInfo}");
        var result = await _centralApi.ActivateAsync(code, App.AppType, fingerprint, forceReplace).ConfigureAwait(true);
        IsLoading = false;

        // A null result is treated as a connection failure; IsLoading was already cleared, so the
        // buttons are usable again.
        if (result == null)
        {
            ErrorMessage = "인터넷에 연결되어 있지 않거나 서버에 접속할 수 없습니다.\n연결을 확인한 뒤 다시 시도해 주세요.";
            _log.Info("활성화 실패 — 중앙 서버 연결 불가");
            return;
        }
        _log.Info($"활성화 응답 — status={result.Status}");

        switch (result.Status)
        {
            case "activated":
            case "already_active":
                // A failed save is only logged and completion still goes ahead, so this run
                // continues but the next launch asks for the code again.
                var saved = ActivationStore.Save(new ActivationInfo(
                    App.AppType, fingerprint, result.AcademyId, result.AcademyName, AppClock.Now, code, result.Role));
                if (!saved) _log.Error($"activation.{App.AppType}.json 저장 실패 — 다음 실행 시 코드를 다시 묻게 됨", null);
                IsReplaceConfirmVisible = false;
                _log.Info($"활성화 완료 — 학원={result.AcademyName ?? "(미상)"}");
                // The hook runs before completion is signalled, so whatever it prepares is ready
                // when the waiting caller resumes.
                await OnActivatedAsync(result, code);
                _completed.TrySetResult();
                break;

            case "replace_required":
                IsReplaceConfirmVisible = true;
                ErrorMessage = "이 코드는 이미 다른 PC 에서 사용 중입니다.\n이 PC 로 옮기면 기존 PC 에서는 사용할 수 없게 됩니다.";
                break;

            case "invalid_code":
                ErrorMessage = "설치·로그인 코드가 올바르지 않습니다. 다시 확인해 주세요.";
                break;

            case "consumed":
                ErrorMessage = ConsumedMessage;
                break;

            case "revoked":
                ErrorMessage = $"사용이 중지된 코드입니다. {ContactHint}";
                break;

            case "academy_inactive":
                ErrorMessage = $"학원 계약이 종료되어 사용할 수 없습니다. {ContactHint}";
                break;

            case "type_mismatch":
                ErrorMessage = TypeMismatchMessage;
                break;

            default:
                // Unknown statuses show the server's message when it has non-blank text; otherwise
                // they show a generic failure with the contact hint.
                ErrorMessage = string.IsNullOrWhiteSpace(result.Message) ? $"활성화에 실패했습니다. {ContactHint}" : result.Message!;
                break;
        }
    }

    /// <summary>형식은 맞는데 다른 종류의 앱용 코드인 경우의 안내 — 파생에서 지정.</summary>
    protected abstract string TypeMismatchMessage { get; }
}
