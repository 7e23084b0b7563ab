/*
 * Drives the login screen: it holds the entered code, the error text, and the loading and lock
 * flags the view binds to. SetLocationVerified either unlocks login or starts a 10-second
 * dispatcher timer. Each tick re-verifies the location, and the first success unlocks login and
 * stops the timer. On a successful login, a student who has finished orientation gets a shell
 * reset, then the login gate's first screen, falling back to the shell view; other students go to
 * orientation. The constructor also makes a finished level test return to this same instance.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using Selmelin.WPF.Academy.Services.Learning.Sessions;
using Selmelin.WPF.Academy.ViewModels.Academy;
using Selmelin.WPF.Academy.Views.Academy;
using Selmelin.WPF.Academy.Views.Startup;
using Selmelin.WPF.AppHost.Services.Learning;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Auth;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;

namespace Selmelin.WPF.Academy.ViewModels.Startup
{
    /// <summary>
    /// 로그인 화면의 ViewModel.
    /// 인증 상태 관리와 로그인 처리를 담당합니다.
    /// 로그인 성공 시 SessionService에 학생 정보를 저장하고
    /// Orientation 완료 여부에 따라 다음 화면으로 이동합니다.
    /// </summary>
    public class LoginViewModel : BaseViewModel
    {
        private readonly IAuthService _authService;
        private readonly NavigationService _navigationService;
        private readonly DataDatabaseService _dataDb;
        private readonly SessionService _session;
        private readonly System.IServiceProvider _services;
        private string _code = string.Empty;
        private string _errorMessage = string.Empty;
        private bool _isLoading = false;
        private bool _isLocationLocked = false;
        private bool _isLoginEnabled = true;
        /// <summary>
        /// The timer exists only while login is locked; null means no retry loop is running.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _retryTimer;
        /// <summary>
        /// Ticks keep firing every 10 seconds even while an earlier verification is still awaiting,
        /// so this flag prevents two verifications from overlapping.
        /// </summary>
        private bool _isRetrying = false;

        public string Code { get => _code; set => SetProperty(ref _code, value); }
        public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
        public bool IsLocationLocked { get => _isLocationLocked; set => SetProperty(ref _isLocationLocked, value); }
        public bool IsLoginEnabled { get => _isLoginEnabled; set => SetProperty(ref _isLoginEnabled, value); }

        /// <summary>
        /// 위치 검증 결과에 따라 로그인 잠금 해제/유지.
        /// 잠긴 상태에서는 10초마다 자동 재시도 — 위치 발급 PC 재시작 회복 지원.
        /// </summary>
        public void SetLocationVerified(bool verified)
        {
            // The two flags are always set to opposite values.
            IsLocationLocked = !verified;
            IsLoginEnabled = verified;

            if (verified)
            {
                _retryTimer?.Stop();
                _retryTimer = null;
            }
            else if (_retryTimer == null)
            {
                // A timer is created only when none is running, so repeated calls with false do
                // not add more timers or Tick handlers.
                _retryTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = System.TimeSpan.FromSeconds(10)
                };
                // Exceptions thrown inside the async handler are caught within RetryLocationAsync,
                // so a failed tick does not stop the timer.
                _retryTimer.Tick += async (_, _) => await RetryLocationAsync();
                _retryTimer.Start();
            }
        }

        private async System.Threading.Tasks.Task RetryLocationAsync()
        {
            if (_isRetrying) return;
            _isRetrying = true;
            try
            {
                bool ok = await _authService.VerifyLocationAsync();
                var log = _services.GetRequiredService<LogService>();
                log.Info($"[로그인] 위치 인증 자동 재시도 — {(ok ? "성공 → 잠금 해제" : "실패")}");
                // Success goes back through SetLocationVerified(true), which stops and drops the
                // timer and ends the retry loop.
                if (ok) SetLocationVerified(true);
            }
            catch
            {
                // 다음 tick에서 재시도
            }
            finally
            {
                // The flag is reset in finally, so a verification that throws does not block later
                // ticks.
                _isRetrying = false;
            }
        }

        public ICommand LoginCommand { get; }
        public ICommand EnterLevelTestCommand { get; }

        public LoginViewModel(
            IAuthService authService,
            NavigationService navigationService,
            DataDatabaseService dataDb,
            SessionService session,
            System.IServiceProvider services)
        {
            _authService = authService;
            _navigationService = navigationService;
            _dataDb = dataDb;
            _session = session;
            _services = services;

            // The command cannot run while IsLoading is true, and LoginAsync itself returns early
            // while login is locked.
            LoginCommand = new RelayCommand(
                async () => await LoginAsync(),
                () => !IsLoading);

            EnterLevelTestCommand = new RelayCommand(async () => await EnterLevelTestAsync());

            // 게스트 화면(레벨테스트)이 끝나면 이 로그인 화면으로 돌아온다
            services.GetRequiredService<GuestHost>().EntranceRequested += (_, _) => navigationService.Navigate(new LoginView { DataContext = this });

            // 오늘의 장면을 로그인 화면 뒤에 세운다 — 못 세워도 로그인은 그대로 된다.
            services.GetRequiredService<ILoginScene>().Change(System.DateTime.Now);
        }

        /// <summary>
        /// 로그인 처리.
        /// 성공 시 Orientation 완료 여부 확인 후 다음 화면으로 이동합니다.
        /// </summary>
        private async Task LoginAsync()
        {
            if (!IsLoginEnabled) return;

            var log = _services.GetRequiredService<LogService>();
            // Only the code's length is logged, never the code itself; a null code logs 0.
            log.Info($"[로그인] 시도 — 코드길이={Code?.Length ?? 0}, IsLoading={IsLoading}");

            ErrorMessage = string.Empty;
            IsLoading = true;

            try
            {
                // An exception from the auth service is not caught here, but the finally block
                // still clears IsLoading.
                var result = await _authService.LoginAsync(Code);

                if (!result.Success)
                {
                    ErrorMessage = result.ErrorMessage ?? "로그인에 실패했습니다.";
                    var logF = _services.GetRequiredService<LogService>();
                    logF.Info("[로그인] 실패 — " + ErrorMessage);
                    return;
                }

                var logSuccess = _services.GetRequiredService<LogService>();
                logSuccess.Info("[로그인] 성공");

                // Orientation 완료 여부에 따라 다음 화면 분기
                if (result.Student!.OrientationCompleted)
                {
                    var shellVm = _services.GetRequiredService<AcademyShellViewModel>();
                    // The shell is reset before the gate is asked, so it is fresh whether it is
                    // shown now or later.
                    await shellVm.ResetForNewLoginAsync();
                    // 로그인 관문이 첫 화면을 정한다 — 빈 키면 대시보드
                    var firstKey = await _services.GetRequiredService<ILoginGate>().FirstScreenKeyAsync(result.Student.StudentId);
                    // Short-circuit order: an empty key goes straight to the shell without calling
                    // the runner. A non-empty key falls back to the shell only when ScreenOpen
                    // returns null.
                    if (firstKey.Length == 0 || await _services.GetRequiredService<Runner>().ScreenOpen(firstKey) is null)
                        _navigationService.Navigate(new AcademyShellView(shellVm));
                }
                else
                {
                    var orientationVm = _services.GetRequiredService<OrientationViewModel>();
                    _navigationService.Navigate(new OrientationView(orientationVm));
                }
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async System.Threading.Tasks.Task EnterLevelTestAsync()
        {
            // The level test opens through its fixed screen key and does not require a logged-in
            // student.
            await _services.GetRequiredService<Runner>().ScreenOpen(ScreenKeys.LevelTest);
        }
    }
}
