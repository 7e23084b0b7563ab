using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.Services.Security;
using Selmelin.WPF.AppHost.Services.System;
using Selmelin.WPF.CentralClient.Services.Security;
using Selmelin.WPF.Common.Constants;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.AppHost.ViewModels.Startup;

/// <summary>
/// 스플래시 화면 VM 의 공통 바탕 — 설치 코드 → 학원 상태 → 업데이트 → 콘텐츠 확인 → 로그인
/// 순서의 공통 부분을 여기에 모은다. 각 앱이 활성화 화면·로그인 화면 등을 지정해 물려 쓴다.
/// </summary>
public abstract class SplashViewModelBase : BaseViewModel
{
    private readonly UpdateService _updateService;
    private readonly ContentDbRecoveryService _contentDbRecovery;
    private readonly ContentDbNoticeViewModel _contentDbNotice;
    private readonly AcademyLockViewModel? _academyLock;
    private string _statusMessage = "초기화 중...";

    protected NavigationService Navigation { get; }
    protected LogService Log { get; }
    protected AppIdentity App { get; }
    protected ActivationViewModelBase Activation { get; }

    /// <summary>아래쪽 짧은 상태 줄.</summary>
    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

    protected SplashViewModelBase(
        NavigationService navigation,
        LogService log,
        AppIdentity app,
        UpdateService updateService,
        ContentDbRecoveryService contentDbRecovery,
        ActivationViewModelBase activation,
        ContentDbNoticeViewModel contentDbNotice,
        AcademyLockViewModel? academyLock = null)
    {
        Navigation = navigation;
        Log = log;
        App = app;
        _updateService = updateService;
        _contentDbRecovery = contentDbRecovery;
        Activation = activation;
        _contentDbNotice = contentDbNotice;
        _academyLock = academyLock;
    }

    /// <summary>content DB 열기 실패 시 보여 줄 안내(다시 시도) 컨트롤 — 안내 VM 을 받은 앱이 채운다.</summary>
    protected virtual UserControl? CreateContentDbNoticeView() => null;

    /// <summary>활성화 확인 직후 훅.</summary>
    protected virtual Task AfterActivatedAsync() => Task.CompletedTask;

    /// <summary>업데이트 확인 뒤 훅.</summary>
    protected virtual Task AfterUpdateAsync() => Task.CompletedTask;

    /// <summary>로그인 화면으로 넘기기 전 훅.</summary>
    protected virtual Task BeforeSailAsync() => Task.CompletedTask;

    /// <summary>콘텐츠 업데이트 확인.</summary>
    protected virtual Task CheckContentAsync() => _updateService.CheckContentUpdateAsync();

    /// <summary>앱 업데이트 확인.</summary>
    protected virtual Task<AppUpdateCheck> CheckAppAsync(UpdateService update)
        => update.CheckAppUpdateAsync(App.AppType, null);

    /// <summary>상태 분기가 아니라 순서대로 진행한다.</summary>
    public async Task InitializeAsync()
    {
        Log.LogAppStart();
        StatusMessage = "데이터 확인 중...";
        // data DB 는 App.OnStartup 에서 이미 확인됐다.
        Log.Info("data DB 정상 확인");

        // 설계 문서 §2.2 — 이 PC 가 아직 활성화되지 않았다면 활성화 화면을 띄운다.
        if (!ActivationStore.IsActivated(App.AppType))
        {
            StatusMessage = "설치 코드 확인 중...";
            Log.Info("활성화 기록 없음 → 코드 입력 화면 표시");
            Navigation.Navigate(CreateActivationView());
            await Activation.WaitForCompletionAsync();
            Log.Info("활성화 완료 → 시작 시퀀스 계속");
        }
        else
        {
            Log.Info("활성화된 PC 확인 — 코드 입력 생략");
        }

        // 활성화 뒤 훅.
        await AfterActivatedAsync();

        // 설계 문서 §6.2 제3기 — 학원이 정지·종료됐으면 다른 무엇보다 먼저 잠근다.
        // (교재 파일은 ShouldDropContent 인 상태일 때만 지운다.)
        if (_academyLock != null)
        {
            StatusMessage = "학원 상태 확인 중...";
            var shown = false;
            string ecc;
            // The loop ends only when the check returns a non-locked value, or below when an app
            // provides no lock view.
            while (AcademyLockPolicy.IsLocked(ecc = await CheckAcademyLockAsync().ConfigureAwait(true)))
            {
                Log.Info($"학원 잠금 — {ecc}");
                _academyLock.Status = ecc;
                // Deletes content only for statuses ShouldDropContent accepts, on every pass,
                // before the lock screen is shown.
                if (AcademyLockPolicy.ShouldDropContent(ecc)) ContentDbRecoveryService.DeleteContentDb(Log);
                var view = CreateAcademyLockView();
                if (view == null) break; // 잠금 화면을 제공하지 않는 앱 — 그대로 진행.
                Navigation.Navigate(view);
                // Only on the second pass onward: reaching here again means the retry found the
                // academy still locked.
                if (shown) _academyLock.ShowStillLocked(); // "다시 시도" 다음 번 확인 — 아직 잠김.
                shown = true;
                // "다시 시도" 를 누르면 학원 상태를 다시 확인한다.
                await _academyLock.WaitForRetryAsync().ConfigureAwait(true);
            }
            if (shown) Log.Info("학원 잠금 해제됨 — 시작 시퀀스 계속");
        }

        // 업데이트 확인 — 콘텐츠와 앱 확인은 서로 상관없으니 동시에 돈다.
        StatusMessage = "업데이트 확인 중...";
        // Both checks are started before either is awaited, so they run at the same time.
        var contentTask = CheckContentAsync();
        var appTask = CheckAppAsync(_updateService);
        await Task.WhenAll(contentTask, appTask);

        // Reading Result is safe here because WhenAll has already completed appTask.
        var updateCheck = appTask.Result;
        // Installing successfully shuts the app down after a 1.5 s pause so the status line can be
        // read.
        if (updateCheck.HasUpdate && await _updateService.TryInstallUpdateAsync(updateCheck, s => StatusMessage = s))
        {
            await Task.Delay(1500);
            Application.Current.Shutdown();
            return;
        }

        // 필수 업데이트를 설치하지 못했으면 종료한다.
        if (updateCheck.Status == AppUpdateStatus.ForceUpdate)
        {
            StatusMessage = "필수 업데이트가 있습니다. 인터넷 연결 후 앱을 재시작해 주세요.";
            Log.Error("앱 강제 업데이트 — 앱 잠금", null);
            await Task.Delay(3000);
            Application.Current.Shutdown();
            return;
        }

        // 최신 판이면 복구를 시도한다 — 고쳤으면 종료하고, 아니면 그대로 진행한다.
        if (!updateCheck.HasUpdate && await _updateService.TryRepairAsync(s => StatusMessage = s))
        {
            await Task.Delay(1500);
            Application.Current.Shutdown();
            return;
        }

        // 업데이트 확인 뒤 훅.
        await AfterUpdateAsync();

        StatusMessage = "콘텐츠 확인 중...";
        // _contentDbNotice is non-nullable in the constructor, so this branch runs only if null is
        // passed anyway.
        if (_contentDbNotice == null)
        {
            // 안내 화면이 없는 앱 — 열지 못해도 경고만 보이고 계속 진행한다.
            if (!await _contentDbRecovery.EnsureContentDbOpensAsync(App.AppType).ConfigureAwait(true))
            {
                StatusMessage = "콘텐츠 준비에 실패했습니다. 인터넷 연결 후 앱을 재시작하면 해결됩니다.";
                Log.Error($"content DB 열기 실패 — {App.AppType} 는 경고 후 계속 진행", null);
                await Task.Delay(3000); // 메시지를 잠깐 보인 뒤 넘어간다.
            }
            else Log.Info("content DB 열기 확인 완료");
        }
        else
        for (;;)
        {
            // 안내 VM 을 받은 앱: content DB 를 열지 못하면 넘어가지 않는다.
            // 안내 화면(다시 시도) → 누르면 콘텐츠 확인부터 다시.
            if (await _contentDbRecovery.EnsureContentDbOpensAsync(App.AppType).ConfigureAwait(true))
            {
                Log.Info("content DB 열기 확인 완료");
                break;
            }

            Log.Info("content DB 열기 실패 — 인터넷 연결 안내 화면 표시");
            var noticeView = CreateContentDbNoticeView()
                ?? throw new InvalidOperationException("content DB 안내 VM 을 받은 앱은 CreateContentDbNoticeView 를 구현해야 한다.");
            Navigation.Navigate(noticeView);
            await _contentDbNotice.WaitForRetryAsync().ConfigureAwait(true);
            Log.Info("사용자 다시 시도 — 콘텐츠 다운로드부터 재시도");
            // Runs the content download again before the next open attempt.
            await CheckContentAsync(); // 콘텐츠 확인부터 다시
        }

        await BeforeSailAsync();
        StatusMessage = "";
        if (SailAsync != null)
            await SailAsync().ConfigureAwait(true);

        // MarkStarted runs only after every check has passed and SailAsync has finished.
        _updateService.MarkStarted(App.AppType);
        Log.Info("초기화 완료 → 로그인 화면 표시");
        NavigateToLogin();
    }

    /// <summary>로그인 화면으로 넘기기 전 마지막으로 부르는 앱별 작업 — 없으면 건너뛴다.</summary>
    public Func<Task>? SailAsync { get; set; }

    protected abstract UserControl CreateActivationView();
    protected abstract void NavigateToLogin();

    /// <summary>학원 상태 확인 — 잠금 값이면 잠금 화면을 띄운다. 기본은 "OK"(잠금 없음).</summary>
    protected virtual Task<string> CheckAcademyLockAsync() => Task.FromResult("OK");

    /// <summary>학원 잠금 화면의 컨트롤 — 안내 글은 ecc_status 에 따라 화면이 스스로 고른다.</summary>
    protected virtual UserControl? CreateAcademyLockView() => null;
}
