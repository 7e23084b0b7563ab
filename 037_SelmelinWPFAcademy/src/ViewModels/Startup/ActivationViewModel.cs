/*
 * Collects an install/login code and sends it to the central server with a device fingerprint and
 * the fixed app type. On a success status it stores the activation locally and completes the task
 * that callers await through WaitForCompletionAsync. ActivateCommand runs ActivateAsync, and its
 * can-execute predicate reports false while IsLoading is true. Any other outcome leaves that task
 * pending and sets ErrorMessage, so the user can retry on the same instance.
 */
using System.Windows.Input;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.Security;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.CentralClient.Services.Network;
using Selmelin.WPF.CentralClient.Services.Security;

namespace Selmelin.WPF.Academy.ViewModels.Startup;

/// <summary>
/// 최초 실행 활성화 화면 — 설치·로그인 코드 입력 후 학원 기기 등록.
/// 이 프로그램은 코드 타입을 <c>academy</c> 로만 활성화한다.
/// </summary>
public class ActivationViewModel : BaseViewModel
{
    /// <summary>이 프로그램(학원용)의 코드 타입 — 서버에 보내는 앱 타입.</summary>
    private const string ThisAppType = "academy";

    private readonly ICentralServerApiService _centralApi;
    private readonly LogService _log;

    /// <summary>
    /// Continuations of WaitForCompletionAsync are queued rather than run inline inside
    /// TrySetResult, so the rest of ActivateAsync finishes first. A second success only makes
    /// TrySetResult return false.
    /// </summary>
    private readonly TaskCompletionSource _completed
        = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private string _code = string.Empty;
    public string Code
    {
        get => _code;
        set => SetProperty(ref _code, value);
    }

    private string _errorMessage = string.Empty;
    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public ICommand ActivateCommand { get; }

    public ActivationViewModel(ICentralServerApiService centralApi, LogService log)
    {
        _centralApi = centralApi;
        _log = log;

        ActivateCommand = new RelayCommand(
            async () => await ActivateAsync(),
            () => !IsLoading);
    }

    /// <summary>활성화가 끝날 때까지 기다린다.</summary>
    public Task WaitForCompletionAsync() => _completed.Task;

    private async Task ActivateAsync()
    {
        // A null Code counts as empty, and surrounding whitespace is trimmed. " AB12 " is sent as
        // "AB12", and all-whitespace input shows the prompt without any server call.
        var code = (Code ?? string.Empty).Trim();
        if (code.Length == 0)
        {
            ErrorMessage = "설치·로그인 코드를 입력해 주세요.";
            return;
        }

        ErrorMessage = string.Empty;
        IsLoading = true;

        // The same fingerprint is sent to the server and then saved in ActivationInfo, so the
        // stored record matches what was registered. LastSourceInfo is read after Get so that it
        // describes this computation.
        var fingerprint = DeviceFingerprint.Get();
        _log.Info("활성화 시도 — appType=academy, 지문재료="
                  + DeviceFingerprint.LastSourceInfo);

        var result = await _centralApi.ActivateAsync(code, ThisAppType, fingerprint, false);
        // IsLoading is cleared before the status is examined, so the command is usable again after
        // every server response.
        IsLoading = false;

        // A null result is treated as the server being unreachable, not as a rejected code.
        if (result == null)
        {
            ErrorMessage = "인터넷에 연결되어 있지 않거나 서버에 접속할 수 없습니다.\n연결을 확인한 뒤 다시 시도해 주세요.";
            _log.Info("활성화 실패 — 중앙 서버 연결 불가");
            return;
        }

        _log.Info($"활성화 응답 — status={result.Status}");

        switch (result.Status)
        {
            // A fresh activation and an already-registered device are handled identically.
            case "activated":
            case "already_active":
                // A failed save is only logged. The activation still completes for this run.
                if (!ActivationStore.Save(new ActivationInfo(ThisAppType, fingerprint,
                        result.AcademyId, result.AcademyName, DateTime.Now, code)))
                    _log.Error("activation.academy.json 저장 실패 — 다음 실행 시 코드를 다시 묻게 됨", null);
                _log.Info("활성화 완료 — 학원=" + (result.AcademyName ?? "(미상)"));
                _completed.TrySetResult();
                break;
            case "invalid_code":
                ErrorMessage = "설치·로그인 코드가 올바르지 않습니다. 다시 확인해 주세요.";
                break;
            case "revoked":
                ErrorMessage = "사용이 중지된 코드입니다. 본사에 문의해 주세요.";
                break;
            case "academy_inactive":
                ErrorMessage = "학원 계약이 종료되어 사용할 수 없습니다. 본사에 문의해 주세요.";
                break;
            case "type_mismatch":
                ErrorMessage = "이 코드는 학원용이 아닙니다. 받으신 코드를 다시 확인해 주세요.";
                break;
            // Unrecognised statuses show the server's Message when it has text, otherwise a
            // generic failure notice.
            default:
                ErrorMessage = string.IsNullOrWhiteSpace(result.Message)
                    ? "활성화에 실패했습니다. 본사에 문의해 주세요."
                    : result.Message;
                break;
        }
    }
}
