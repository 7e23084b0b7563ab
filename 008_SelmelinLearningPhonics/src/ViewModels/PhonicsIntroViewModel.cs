/*
 * Builds the phonics intro for the current student from today's plan. RefreshAsync clears all
 * shown state and then follows exactly one path. Without a student or a usable plan, it shows only
 * a notice. A test waiting for grading shows the Final card with the waiting wind. A due test
 * shows the Final card and enables EnterFinalTestCommand. Otherwise it lists unit cards, each of
 * which opens online learning or, from its side button, the book. Each path sets its own header,
 * tags and wind values. InitializeAsync wraps the refresh with the loading flag, and the final
 * test's exit calls RefreshAsync directly.
 */
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using Selmelin.Learning.Kit.Audio.Scoring;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Phonics.Services;
using Selmelin.Learning.Phonics.Views;
using Selmelin.Shared.Academy;
using System.Threading.Tasks;
using Selmelin.Learning.Kit.Controls;
using Selmelin.WPF.Common.Models.Domain;

namespace Selmelin.Learning.Phonics.ViewModels
{
    /// <summary>
    /// 파닉스 학습 인트로 화면.
    /// 학생의 파닉스 진도에서 오늘 할 유닛을 순서대로 펼치고, 온라인 또는 교재로 들어가게 한다.
    /// 파이널 테스트 차례이거나 채점 대기 중이면 Final 카드만 보인다.
    /// </summary>
    public class PhonicsIntroViewModel : BaseViewModel
    {
        private readonly PhonicsScheduleService _schedule;
        private readonly SessionService _session;
        private readonly NavigationService _navigation;
        private readonly IServiceProvider _services;
        private readonly DataDatabaseService _dataDb;
        private readonly Selmelin.WPF.Common.Services.Network.ApiClients.StudentRecordApiClient _records;
        private bool _isFinalTestPending;
        private bool _isLoading;
        private bool _isEmpty;
        private bool _isFinalTestDue;

        /// <summary>파이널 테스트를 봤는데 선생님이 아직 채점하지 않은 상태.</summary>
        public bool IsFinalTestPending
        {
            get => _isFinalTestPending;
            // IsFinalCardShown is derived from this flag and IsFinalTestDue, so its change is
            // raised alongside either one.
            private set { SetProperty(ref _isFinalTestPending, value); OnPropertyChanged(nameof(IsFinalCardShown)); }
        }

        /// <summary>인트로 유닛 카드 목록 — 오늘의 유닛, 진도 순</summary>
        public System.Collections.Generic.IReadOnlyList<Selmelin.Learning.Kit.Controls.IntroUnitItem> Units
        {
            get => _units;
            private set => SetProperty(ref _units, value);
        }

        /// <summary>인트로 제목</summary>
        public string HeaderText
        {
            get => _headerText;
            private set => SetProperty(ref _headerText, value);
        }

        /// <summary>"Course 1" 꼴의 코스 표시</summary>
        public string CourseLead
        {
            get => _courseLead;
            private set => SetProperty(ref _courseLead, value);
        }

        /// <summary>코스 제목 한 줄</summary>
        public string CourseText
        {
            get => _courseText;
            private set => SetProperty(ref _courseText, value);
        }

        /// <summary>안내 문구 — 평소엔 ""</summary>
        public string NoticeText
        {
            get => _noticeText;
            private set => SetProperty(ref _noticeText, value);
        }

        /// <summary>Final 카드 표시 여부</summary>
        public bool IsFinalCardShown => IsFinalTestDue || IsFinalTestPending;

        public int WindCount
        {
            get => _windCount;
            private set => SetProperty(ref _windCount, value);
        }

        public double WindStrength
        {
            get => _windStrength;
            private set => SetProperty(ref _windStrength, value);
        }

        public IReadOnlyList<PhonicsIntroTag> Tags
        {
            get => _tags;
            private set => SetProperty(ref _tags, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        /// <summary>
        /// 표시할 유닛이 없을 때
        /// </summary>
        public bool IsEmpty
        {
            get => _isEmpty;
            set => SetProperty(ref _isEmpty, value);
        }

        /// <summary>파이널 테스트를 볼 차례 — Final 카드만 인트로에 보인다</summary>
        public bool IsFinalTestDue
        {
            get => _isFinalTestDue;
            set { SetProperty(ref _isFinalTestDue, value); OnPropertyChanged(nameof(IsFinalCardShown)); }
        }

        /// <summary>Final 카드 제목</summary>
        public string FinalTestTitle
        {
            get => _finalTestTitle;
            set => SetProperty(ref _finalTestTitle, value);
        }

        public RelayCommand EnterFinalTestCommand { get; }

        /// <summary>대시보드로 돌아간다.</summary>
        public RelayCommand BackCommand { get; }

        private System.Collections.Generic.IReadOnlyList<Selmelin.Learning.Kit.Controls.IntroUnitItem> _units = System.Array.Empty<Selmelin.Learning.Kit.Controls.IntroUnitItem>();
        private string _headerText = "";
        private string _courseLead = "";
        private string _courseText = "";
        private string _noticeText = "";
        private int _windCount = 3;
        private double _windStrength = 1.0;
        private IReadOnlyList<PhonicsIntroTag> _tags = System.Array.Empty<PhonicsIntroTag>();

        private string _finalTestTitle = "";

        /// <summary>
        /// Holds the course whose final test can be entered; 0 means there is none. Only the due
        /// path sets it, and both EnterFinalTestCommand's guard and its can-execute check read it.
        /// </summary>
        private long _finalTestCourseId;
        private readonly Selmelin.Learning.Kit.Audio.Scoring.IPhonemeRecognizer _phonemeRecognizer;

        public PhonicsIntroViewModel(PhonicsScheduleService schedule, SessionService session,
            NavigationService navigation, IServiceProvider services,
            DataDatabaseService dataDb,
            Selmelin.Learning.Kit.Audio.Scoring.IPhonemeRecognizer phonemeRecognizer,
            ILearningHost host,
            Selmelin.WPF.Common.Services.Network.ApiClients.StudentRecordApiClient records)
        {
            _schedule = schedule;
            _session = session;
            _navigation = navigation;
            _services = services;
            _dataDb = dataDb;
            _phonemeRecognizer = phonemeRecognizer;

            // The phoneme model preload starts before the test view model loads its questions.
            // Navigation happens only after InitializeAsync returns.
            EnterFinalTestCommand = new RelayCommand(async () =>
            {
                if (_finalTestCourseId <= 0) return;
                _phonemeRecognizer.PreloadAsync();   // 음소 인식 모델을 미리 올린다

                var vm = _services.GetRequiredService<PhonicsFinalTestViewModel>();
                await vm.InitializeAsync(_finalTestCourseId);
                _navigation.Navigate(new PhonicsFinalTestView { DataContext = vm });
            }, () => _finalTestCourseId > 0);
            _records = records;
            BackCommand = new RelayCommand(() => host.GoDashboardAsync());
        }

        public async Task InitializeAsync()
        {
            IsLoading = true;
            // The finally block clears the loading flag even when the refresh throws.
            try { await RefreshAsync(); }
            finally { IsLoading = false; }
        }

        /// <summary>오늘 유닛과 표시글 새로고침</summary>
        public async Task RefreshAsync()
        {
            // Every flag, list and notice is reset first, so a refresh never keeps cards or flags
            // from the path taken last time.
            _finalTestCourseId = 0;
            IsFinalTestDue = false;
            IsFinalTestPending = false;
            IsEmpty = false;
            NoticeText = "";
            Units = System.Array.Empty<Selmelin.Learning.Kit.Controls.IntroUnitItem>();
            Tags = System.Array.Empty<PhonicsIntroTag>();

            var student = _session.CurrentStudent;
            if (student == null)
            {
                IsEmpty = true;
                NoticeText = "로그인 정보가 없습니다.";
                return;
            }

            PhonicsTodayPlan? plan = await _schedule.GetTodayPlanAsync(student.StudentId);
            // The course line and the Final card title are set before branching, so every path
            // that has a plan shows them.
            if (plan != null)
                SetCourse(plan.Level, plan.CourseTitle);

            // Pending is checked before due, so a test that waits for grading wins over a due one.
            // _finalTestCourseId stays 0 here, which keeps the enter command disabled.
            if (plan?.IsFinalTestPending == true)
            {
                IsFinalTestPending = true;
                NoticeText = "선생님이 채점하면 다음 코스가 열려요.";
                HeaderText = Selmelin.Learning.Kit.Controls.StudentHeaderText.CourseUnit(
                    Selmelin.Learning.Kit.Controls.StudentHeaderText.Course(plan.Level), 0) + " · 파이널 테스트";
                Tags = new[] { PhonicsIntroTag.Final(plan.Level, plan.CourseTitle) };
                (WindCount, WindStrength) = PhonicsIntroWind.Waiting;
                return;
            }

            IsFinalTestDue = plan?.IsFinalTestDue == true;
            if (IsFinalTestDue && plan != null)
            {
                _finalTestCourseId = plan.FinalTestCourseId;
                HeaderText = Selmelin.Learning.Kit.Controls.StudentHeaderText.CourseUnit(
                    Selmelin.Learning.Kit.Controls.StudentHeaderText.Course(plan.Level), 0) + " · 파이널 테스트";
                Tags = new[] { PhonicsIntroTag.Final(plan.Level, plan.CourseTitle) };
                (WindCount, WindStrength) = PhonicsIntroWind.FinalTest;
                // The command's can-execute result changes only now that _finalTestCourseId is
                // above 0, so the button is told to check again.
                EnterFinalTestCommand.RaiseCanExecuteChanged();
                return;
            }

            // A plan with no units is handled the same as a missing plan, with an empty screen and
            // a notice.
            if (plan == null || plan.Units.Count == 0)
            {
                IsEmpty = true;
                NoticeText = "오늘의 학습 정보를 불러오지 못했습니다. 선생님께 알려주세요.";
                return;
            }

            // 계정 기록과 로컬 기록을 합쳐 유닛별 완료 회차를 구한다.
            var doneInnings = new System.Collections.Generic.Dictionary<long, int>();
            // Finished innings are merged from the account record and the local database. If
            // either fetch throws, the dictionary stays empty and every unit is counted as having
            // 0 finished innings.
            try
            {
                var acct = await _records.GetUnitInningsAsync(student.StudentId, "PHONICS");
                var localCounts = await _dataDb.GetPhonicsUnitInningsAsync(student.StudentId);
                doneInnings = InningRule.DoneByUnit(acct, localCounts);
            }
            catch (System.Exception ex)
            {
                AppLog.Warn("[PhonicsIntro] 오늘 회차 조회 실패", ex);
            }

            var items = new System.Collections.Generic.List<Selmelin.Learning.Kit.Controls.IntroUnitItem>();
            foreach (var u in plan.Units)
            {
                var unit = u;
                bool incomplete = false;
                // A unit counts as incomplete when an unfinished result exists for it. A failed
                // lookup leaves it false and only logs a warning.
                try { incomplete = (await _dataDb.GetIncompletePhonicsResultAsync(student.StudentId, u.UnitId)).HasValue; }
                catch (System.Exception ex) { AppLog.Warn($"[PhonicsIntro] 하다 만 줄 조회 실패 — unit={u.UnitId}", ex); }
                // A unit missing from the merged counts is treated as 0 done innings. Its state is
                // then decided together with the incomplete flag and IsDoneToday.
                var state = Selmelin.Learning.Kit.Controls.IntroUnitRule.StateOf(
                    doneInnings.TryGetValue(u.UnitId, out var done) ? done : 0, incomplete, u.IsDoneToday);
                items.Add(new Selmelin.Learning.Kit.Controls.IntroUnitItem(
                    $"Unit {u.UnitNo}",
                    PhonicsUnitLetters.Row(u.UnitTitle),
                    state,
                    new RelayCommand(() => EnterOnlineAsync(unit, state)), 0)
                {
                    // 옆 버튼은 교재 학습으로 들어간다.
                    SideText = "교재",
                    SideIcon = "Book",
                    SideCommand = new RelayCommand(() => EnterBookAsync(unit)),
                });
            }
            Units = items;

            // 모든 코스를 마쳤어도 유닛으로 복습할 수 있다.
            NoticeText = plan.IsAllFinished
                ? "파닉스 전 코스 완주! 위 유닛으로 복습할 수 있어요."
                : "";

            HeaderText = Selmelin.Learning.Kit.Controls.StudentHeaderText.CourseUnits(
                Selmelin.Learning.Kit.Controls.StudentHeaderText.Course(plan.Level),
                plan.Units.Select(u => u.UnitNo).ToList());

            // Only the first two units get tags, placed at spot A and then spot B. A plan with one
            // unit gives one tag.
            Tags = plan.Units.Take(2)
                .Select((u, i) => PhonicsIntroTag.Unit(i == 0 ? PhonicsTagSpot.A : PhonicsTagSpot.B, u.UnitNo, u.UnitTitle))
                .ToList();

            // 바람 연출은 장면 유닛의 상태에 맞춘다
            var sceneIndex = Selmelin.Learning.Kit.Controls.IntroUnitRule.SceneIndex(items.Select(i => i.State).ToList());
            (WindCount, WindStrength) = PhonicsIntroWind.ForUnit(sceneIndex >= 0 ? items[sceneIndex].State : Selmelin.Learning.Kit.Controls.IntroUnitState.NotStarted);
        }

        /// <summary>코스 정보로 코스 표시와 Final 카드 제목을 함께 세운다.</summary>
        private void SetCourse(int level, string courseTitle)
        {
            // A level of 0 or less leaves the course lead empty. When the split title has no body,
            // only its lead is shown.
            CourseLead = level > 0 ? $"Course {level}" : "";
            var (lead, body) = PhonicsUnitLetters.SplitCourse(courseTitle);
            CourseText = string.IsNullOrEmpty(body) ? lead : lead + " " + body;
            // For example, a course text of "X" gives the Final card title "X 파이널 테스트".
            FinalTestTitle = CourseText + " 파이널 테스트";
        }

        private async Task EnterOnlineAsync(PhonicsTodayUnit unit, Selmelin.Learning.Kit.Controls.IntroUnitState state)
        {
            // A completed unit cannot be re-entered online, but its book button still opens the
            // book.
            if (state == Selmelin.Learning.Kit.Controls.IntroUnitState.Completed) return;

            var vm = _services.GetRequiredService<PhonicsLearningViewModel>();
            await vm.InitializeAsync(unit.UnitId, unit.UnitNo, unit.UnitTitle, unit.CourseTitle);
            _navigation.Navigate(new PhonicsLearningView { DataContext = vm });
        }

        private async Task EnterBookAsync(PhonicsTodayUnit unit)
        {
            var vm = _services.GetRequiredService<PhonicsBookViewModel>();
            await vm.InitializeAsync(unit.UnitId, unit.UnitNo, unit.UnitTitle, unit.CourseTitle);
            _navigation.Navigate(new PhonicsBookView { DataContext = vm });
        }
    }
}
