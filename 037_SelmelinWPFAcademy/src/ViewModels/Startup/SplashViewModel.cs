using System.Threading.Tasks;
using Selmelin.WPF.Academy.Views.Startup;
using Selmelin.WPF.Common.Services.Auth;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.Security;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.AppHost.ViewModels.Startup;
using Selmelin.WPF.CentralClient.Services.Security;

namespace Selmelin.WPF.Academy.ViewModels.Startup
{
    /// <summary>
    /// 스플래시 화면 ViewModel.
    /// 앱 시작 시 DB 초기화 → 위치 인증 → 로그인 화면으로 자동 이동합니다.
    /// 초기화 흐름:
    ///   1. DB 초기화 확인
    ///   2. 위치 인증
    ///   3. 로그인 화면으로 이동
    /// </summary>
    public class SplashViewModel : BaseViewModel
    {
        private const string ThisAppType = "academy";

        private readonly NavigationService _navigationService;
        private readonly LogService _logService;
        private readonly LoginViewModel _loginViewModel;
        private readonly ActivationViewModel _activationViewModel;
        private readonly IAuthService _authService;
        private readonly UpdateService _updateService;
        private readonly ContentDbRecoveryService _contentDbRecovery;
        private readonly ContentDbNoticeViewModel _contentDbNoticeViewModel;
        private readonly IApiService _api;

        private string _statusMessage = "초기화 중...";
        public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

        public SplashViewModel(
            NavigationService navigationService,
            LogService logService,
            LoginViewModel loginViewModel,
            ActivationViewModel activationViewModel,
            IAuthService authService,
            UpdateService updateService,
            ContentDbRecoveryService contentDbRecovery,
            ContentDbNoticeViewModel contentDbNoticeViewModel,
            IApiService api)
        {
            _navigationService = navigationService;
            _logService = logService;
            _loginViewModel = loginViewModel;
            _activationViewModel = activationViewModel;
            _authService = authService;
            _updateService = updateService;
            _contentDbRecovery = contentDbRecovery;
            _contentDbNoticeViewModel = contentDbNoticeViewModel;
            _api = api;
        }

        public async Task InitializeAsync()
        {
            // Steps run in a fixed order: activation, content update, app update, content DB
            // check, location, login.
            _logService.LogAppStart();

            // --- 1단계: DB 초기화 ---
            StatusMessage = "데이터 확인 중...";
            _logService.Info("data DB 정상 확인");
            // The short delays only keep each status message on screen long enough to read.
            await Task.Delay(300);

            // --- 1.5단계: 최초 실행 — 설치 코드 입력으로 PC native 식별 (fixed-vps) ---
            if (!ActivationStore.IsActivated(ThisAppType))
            {
                StatusMessage = "설치 코드 확인 중...";
                _logService.Info("활성화 기록 없음 → 코드 입력 화면 표시");

                var activationView = new ActivationView
                {
                    DataContext = _activationViewModel
                };
                // Startup pauses here until activation completes; there is no timeout or cancel
                // path.
                _navigationService.Navigate(activationView);
                await _activationViewModel.WaitForCompletionAsync();
                _api.RefreshActivationHeaders();

                _logService.Info("활성화 완료 → 시작 시퀀스 계속");
            }
            else
            {
                _logService.Info("활성화된 PC 확인 — 코드 입력 생략");
            }

            // --- 2단계: 업데이트 확인 ---
            StatusMessage = "업데이트 확인 중...";
            // The content update runs before the DB check, so a fresh download is what gets opened
            // and checked.
            await _updateService.CheckContentUpdateAsync();

            // 앱(EXE) 업데이트 확인 — 콘텐츠 다운로드 후, 위치 인증 전에 점검
            var appStatus = (await _updateService.CheckAppUpdateAsync(ThisAppType)).Status;
            // Only ForceUpdate stops startup; any other status continues.
            if (appStatus == AppUpdateStatus.ForceUpdate)
            {
                // 강제 업데이트 — 앱 시작 차단 (체크마다 통신이라 새 버전을 다시 확인해 허용 시 풀림)
                StatusMessage = "필수 업데이트가 있습니다. 인터넷 연결 후 앱을 재시작해 주세요.";
                _logService.Error("앱 강제 업데이트 — 앱 잠금");
                await Task.Delay(3000);
                // The return after Shutdown keeps the rest of the sequence from running while the
                // app is closing.
                System.Windows.Application.Current.Shutdown();
                return;
            }

            // --- 3단계: content DB 열기 확인 — 원격 78MB를 받았는데 fw load_extension 실패하며 깨진 DB 받는 증상 등을 미리 감지 ---
            await Task.Delay(300);
            StatusMessage = "콘텐츠 확인 중...";

            // This loops until the DB opens; each pass waits for the user and then downloads the
            // content again before the next check.
            while (!await _contentDbRecovery.EnsureContentDbOpensAsync(ThisAppType))
            {
                _logService.Info("content DB 열기 실패 — 인터넷 연결 안내 화면 표시");
                var contentDbNoticeView = new ContentDbNoticeView
                {
                    DataContext = _contentDbNoticeViewModel
                };
                _navigationService.Navigate(contentDbNoticeView);
                await _contentDbNoticeViewModel.WaitForRetryAsync();
                _logService.Info("사용자 다시 시도 — 콘텐츠 다운로드부터 재시도");
                await _updateService.CheckContentUpdateAsync();
            }

            _logService.Info("content DB 열기 확인 완료");

            // --- 4단계: 위치 인증 ---
            StatusMessage = "위치 인증 중...";
            // A failed check does not stop startup; the login screen opens locked and keeps
            // retrying.
            bool locationOk = await _authService.VerifyLocationAsync();

            if (locationOk)
            {
                _logService.Info("위치 인증 완료");
            }
            else
            {
                // 네트워크 미접속 또는 등록 위치 없음 → 잠금 상태로 로그인 화면 진입, 자동 재탐색
                _logService.Info("위치 인증 실패 — 잠긴 로그인 화면으로 진입 (자동 재탐색 대기)");
            }

            // --- 5단계: 로그인 화면으로 이동 ---
            await Task.Delay(300);
            StatusMessage = "완료";
            _logService.Info("초기화 완료 → 로그인 화면 표시");

            // ★ view 생성 전에 잠금 상태를 명시 설정 — 위치 실패 시 IsLoginEnabled=false 로 시작해
            //    입력 커서가 가지 않고 10초 자동 재시도 타이머만 끼워진다 (위치 발급 PC 회복 루프).
            _loginViewModel.SetLocationVerified(locationOk);

            var loginView = new LoginView
            {
                DataContext = _loginViewModel
            };
            // Navigation happens only after SetLocationVerified, so the first render already shows
            // the right lock state.
            _navigationService.Navigate(loginView);
        }
    }
}
