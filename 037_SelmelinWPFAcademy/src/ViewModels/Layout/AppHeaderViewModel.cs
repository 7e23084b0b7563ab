using Selmelin.WPF.Academy.Services.Learning.Sessions;
using Selmelin.WPF.Academy.ViewModels.Academy;
using Selmelin.WPF.Academy.ViewModels.Startup;
using Selmelin.WPF.Academy.Views.Academy;
using Selmelin.WPF.Academy.Views.Startup;
using Selmelin.WPF.AppHost.Services.Learning;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Auth;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.ViewModels.Base;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Selmelin.WPF.Academy.ViewModels.Layout
{
    /// <summary>
    /// 앱 상단 헤더 ViewModel.
    /// 학생 이름 · 유닛명 표시 / 홈 버튼 / 로그아웃 버튼을 관리합니다.
    /// </summary>
    public class AppHeaderViewModel : BaseViewModel
    {
        private readonly SessionService _session;
        private readonly NavigationService _navigation;
        private readonly System.IServiceProvider _services;
        private readonly IAuthService _authService;

        // 학습 세션 추적 — 로그아웃/홈 도중에서 스코프·cleanup 호출 위해
        private LearningSessionScope? _currentScope;
        private System.Action? _learningCleanup;

        private string? _courseName;
        private string? _unitName;
        private bool    _isLearning;

        /// <summary>
        /// Computed from the session, so SetContext raises its change notice to refresh the name
        /// after login or logout.
        /// </summary>
        public string StudentName => _session.CurrentStudent?.Name ?? "";

        /// <summary>코스명 (예: BECH). null이면 숨김.</summary>
        public string? CourseName
        {
            get => _courseName;
            // HasCourseInfo depends on both names, so each setter raises it as well.
            set { SetProperty(ref _courseName, value); OnPropertyChanged(nameof(HasCourseInfo)); }
        }

        /// <summary>유닛명 + 주차 + 모듈명 (예: U01 W01 · Phonics). null이면 숨김.</summary>
        public string? UnitName
        {
            get => _unitName;
            set { SetProperty(ref _unitName, value); OnPropertyChanged(nameof(HasCourseInfo)); }
        }

        /// <summary>
        /// Whitespace-only names count as empty, so the course info area stays hidden.
        /// </summary>
        public bool HasCourseInfo =>
            !string.IsNullOrWhiteSpace(_courseName) || !string.IsNullOrWhiteSpace(_unitName);

        /// <summary>
        /// 학습 중 여부.
        /// true이면 홈 버튼 클릭 시 확인 대화창을 표시합니다.
        /// </summary>
        public bool IsLearning
        {
            get => _isLearning;
            set => SetProperty(ref _isLearning, value);
        }

        public ICommand HomeCommand { get; }
        public ICommand LogoutCommand { get; }

        /// <summary>머리말에서 여는 화면(POINTS, POINT_VAULT, HISTORY) — 키로 화면 러너가 연다.</summary>
        public ICommand OpenScreenCommand { get; }

        public AppHeaderViewModel(
            SessionService session,
            NavigationService navigation,
            System.IServiceProvider services,
            IAuthService authService)
        {
            _session = session;
            _navigation = navigation;
            _services = services;
            _authService = authService;

            HomeCommand = new RelayCommand(GoHome);
            LogoutCommand = new RelayCommand(async () => await LogoutAsync());
            OpenScreenCommand = new RelayCommand<string>(async key =>
                await services.GetRequiredService<Runner>().ScreenOpen(key!, GoHome));

            // 학습 모듈이 호스트에 알린 머리말·대시보드·로그아웃
            var host = services.GetRequiredService<LearningHost>();
            host.HeaderChanged += (_, _) => SetContext(host.CourseName, host.UnitName, host.IsLearning);
            host.DashboardRequested += async (_, _) =>
            {
                IsLearning = false;
                await services.GetRequiredService<AcademyShellViewModel>().RefreshCurrentChildAsync();
                GoHome();
            };
            host.LogoutRequested += async (_, _) => await SignOutAsync();
        }

        /// <summary>
        /// 현재 학습 컨텍스트 설정.
        /// 각 화면 진입 시 호출합니다.
        /// </summary>
        /// <param name="courseName">코스명 (예: BECH). null이면 미표시.</param>
        /// <param name="unitName">유닛명 + 주차 + 모듈명 (예: Unit 01-07-Word). null이면 미표시.</param>
        /// <param name="isLearning">학습 중 여부 — true이면 홈 버튼 시 확인 대화창 표시.</param>
        public void SetContext(
            string? courseName = null,
            string? unitName   = null,
            bool    isLearning = false)
        {
            // Calling with no arguments clears the course and unit and sets IsLearning to false.
            CourseName = courseName;
            UnitName = unitName;
            IsLearning = isLearning;
            OnPropertyChanged(nameof(StudentName));
        }

        /// <summary>
        /// 학습 세션 등록 — StartLearning에서 호출. cleanup은 홈/로그아웃 시 OnNavigatedFrom 대체.
        /// </summary>
        public void RegisterLearningScope(LearningSessionScope scope, System.Action? cleanup = null)
        {
            // Replaces any earlier scope without disposing it; the caller must clear or finish the
            // previous one first.
            _currentScope = scope;
            _learningCleanup = cleanup;
        }

        public void ClearLearningScope()
        {
            _currentScope = null;
            _learningCleanup = null;
        }

        // ★ async Task로 변경 — await 사이에 SetContext가 덮어쓰지 않도록
        private async Task LogoutAsync()
        {
            // Cancel leaves the learning session and the screen untouched.
            var result = MessageBox.Show(
                "로그아웃 하시겠습니까?",
                "로그아웃 확인",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.OK)
                return;

            await SignOutAsync();
        }

        private async Task SignOutAsync()
        {
            // 학습 스코프/cleanup 정리
            _currentScope?.Dispose();
            _currentScope = null;
            _learningCleanup?.Invoke();
            _learningCleanup = null;

            // Context is cleared only after LogoutAsync so StudentName refreshes from the cleared
            // session.
            await _authService.LogoutAsync();
            SetContext();

            // The login view model comes from the container, so its lock state and retry timer may
            // be reused as they were.
            var loginViewModel = _services.GetRequiredService<LoginViewModel>();
            _navigation.Navigate(new LoginView { DataContext = loginViewModel });
        }

        private void GoHome()
        {
            // The confirmation dialog is shown only when learning is in progress; otherwise home
            // is immediate.
            if (IsLearning)
            {
                var result = MessageBox.Show(
                    "학습이 종료되지 않았습니다. 정말 나가시겠습니까?",
                    "확인",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.OK)
                    return;
            }

            // 진행 중 학습 세션 명시 정리 — Navigation 전에
            _currentScope?.Dispose();
            _currentScope = null;
            _learningCleanup?.Invoke();
            _learningCleanup = null;

            var shellViewModel = _services.GetRequiredService<AcademyShellViewModel>();
            _navigation.Navigate(new AcademyShellView(shellViewModel));
            // Context is cleared after navigation; the dashboard load also calls SetContext with
            // no arguments.
            SetContext();
        }
    }
}
