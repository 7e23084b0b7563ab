/*
 * Loads a student's point figures for the vault screen and exposes commands to leave it.
 * InitializeAsync reads the student from the host, fetches the total from the points API and
 * splits it into a base amount plus an earned amount. Earned is either the value passed in
 * (overlay mode, after a lesson) or today's points summed from this month's log. The commands go
 * back to the dashboard through the host, open the full points view, or raise RequestClose for the
 * overlay that hosts this screen.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Points.Views;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Points.ViewModels
{
    public class PointVaultViewModel : BaseViewModel
    {
        private readonly PointsApiClient _api;
        private readonly NavigationService _navigation;
        private readonly IStudentHost _host;
        private readonly IServiceProvider _services;

        private string _studentName = "";
        private int   _earnedPoints;
        private int   _baseTotalPoints;
        private bool  _animate = true;

        public string StudentName     { get => _studentName;     private set => SetProperty(ref _studentName, value); }
        public int    EarnedPoints    { get => _earnedPoints;    private set => SetProperty(ref _earnedPoints, value); }
        public int    BaseTotalPoints { get => _baseTotalPoints; private set => SetProperty(ref _baseTotalPoints, value); }
        public bool   Animate         { get => _animate;         private set => SetProperty(ref _animate, value); }

        public event Action? RequestClose;

        public RelayCommand BackCommand       { get; }
        public RelayCommand ShowDetailCommand { get; }
        public RelayCommand PopupBackCommand  { get; }

        public bool IsDevReplayVisible => PointsModule.DevReplay;

        public PointVaultViewModel(PointsApiClient api, NavigationService navigation, IStudentHost host, IServiceProvider services)
        {
            _api        = api;
            _navigation = navigation;
            _host       = host;
            _services   = services;

            // 대시보드 이동은 IStudentHost에 위임
            BackCommand = new RelayCommand(() => _host.GoDashboardAsync());

            // Awaits the detail view model's load with "ALL" before navigating, so the new view is
            // shown with its data already loaded.
            ShowDetailCommand = new RelayCommand(async () =>
            {
                // 포인트 본관은 항상 모든 로그 표시
                var vm = _services.GetRequiredService<PointsViewModel>();
                await vm.InitializeAsync("ALL");
                _navigation.Navigate(new PointsView { DataContext = vm });
            });

            // DEV 리플레이 팝업 닫기(오버레이 호스트가 이벤트로 처리)
            PopupBackCommand = new RelayCommand(() => RequestClose?.Invoke());
        }

        /// <summary>
        /// 초기화. earnedPoints 지정 시 오버레이 모드:
        ///  - EarnedPoints = 직전 학습에서 획득한 포인트(전달값, 애니메이션 대상)
        ///  - BaseTotalPoints = 총보유 − 직전 학습 획득분 (이전 보유액, 숫자 롤 기준)
        /// 미지정 시 본관 모드: 총포인트 전체 + 오늘 포인트.
        /// animate: 명시 시 우선, 미지정이면 earnedPoints 존재 여부로 결정.
        /// </summary>
        public async Task InitializeAsync(int? earnedPoints = null, bool? animate = null)
        {
            var studentId = _host.StudentId;
            // With no valid student id, it returns before any property is set, so earlier values
            // stay as they were.
            if (studentId <= 0) return;

            StudentName = _host.StudentName;

            int total = 0;
            try
            {
                var summary = await _api.GetSummaryAsync(studentId);
                // A failed or empty summary leaves total at 0, which later clamps BaseTotalPoints
                // to 0.
                total = summary?.TotalPoints ?? 0;
            }
            catch (Exception ex)
            {
                AppLog.Warn("[PointVault] 포인트 합계 조회 실패", ex);
            }

            // A negative value passed in counts as 0.
            int earned = earnedPoints.HasValue ? Math.Max(0, earnedPoints.Value) : await GetTodayPointsAsync(studentId);

            // An explicit animate argument wins; otherwise only overlay mode animates.
            Animate = animate ?? earnedPoints.HasValue;
            // For example, a total of 500 with 30 earned gives a base of 470. If earned exceeds
            // total, such as 30 earned when the summary failed, the base is 0.
            BaseTotalPoints = Math.Max(0, total - earned);
            EarnedPoints    = earned;
        }

        private async Task<int> GetTodayPointsAsync(int studentId)
        {
            try
            {
                var today = AppClock.TodayDate;
                // Only the current month's log is requested, keyed as year times 100 plus month.
                var logs = await _api.GetLogAsync(studentId, today.Year * 100 + today.Month);
                int sum = 0;
                foreach (var l in logs)
                {
                    // Entries whose CreatedAt cannot be parsed are skipped, and only entries from
                    // today are added.
                    if (DateTime.TryParse(l.CreatedAt, out var dt) && dt.Date == today)
                        sum += l.Points;
                }
                // If negative entries outweigh positive ones, the sum is reported as 0.
                return Math.Max(0, sum);
            }
            catch (Exception ex)
            {
                AppLog.Warn("[PointVault] 오늘 포인트 조회 실패", ex);
                return 0;
            }
        }
    }
}
