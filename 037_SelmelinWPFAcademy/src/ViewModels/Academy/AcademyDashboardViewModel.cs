/*
 * Builds the logged-in student's learning dashboard. The constructor starts an unawaited load that
 * reads the domain track, word progress and speaking mastery for the session's student, then
 * builds one card per module; each card's Availability merges today's study check with yesterday's
 * score. IsLoading stays true until the load ends, and if the load fails, properties it had not
 * yet set keep their previous values. EnterModuleCommand opens the listening screen directly for
 * "LISTENING" and sends every other key to the screen runner, whose close callback returns to the
 * dashboard through the student host.
 */
using Microsoft.Extensions.DependencyInjection;
using Selmelin.WPF.Academy.ViewModels.Academy.Listening;
using Selmelin.WPF.Academy.ViewModels.Layout;
using Selmelin.WPF.Academy.Views.Academy;
using Selmelin.WPF.Academy.Views.Academy.Listening;
using Selmelin.WPF.AppHost.Services.Learning;
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Selmelin.WPF.Academy.ViewModels.Academy
{
    /// <summary>
    /// 학생 학습 메인 대시보드 ViewModel.
    /// 도메인 전경 현황(Path A~E) + 모듈 카드 8개를 표시합니다.
    /// 모듈 선택 시 해당 학습 화면으로 이동합니다.
    /// </summary>
    public class AcademyDashboardViewModel : BaseViewModel
    {
        private readonly DataDatabaseService _dataDb;
        private readonly NavigationService _navigation;
        private readonly SessionService _session;
        /// <summary>
        /// The provider resolves the listening view model, the runner and the student host only
        /// when a module is entered, not at construction.
        /// </summary>
        private readonly System.IServiceProvider _services;
        private readonly AppHeaderViewModel _headerVm;

        public AppHeaderViewModel HeaderVm => _headerVm;

        /// <summary>
        /// Falls back to an empty string when the session has no current student.
        /// </summary>
        public string StudentName => _session.CurrentStudent?.Name ?? "";

        private int _programLevel;
        public int ProgramLevel
        {
            get => _programLevel;
            set => SetProperty(ref _programLevel, value);
        }

        // ── 도메인 전경 현황 ──
        private DomainTrackInfo _domainTrack = new();

        public DomainTrackInfo DomainTrack
        {
            get => _domainTrack;
            set => SetProperty(ref _domainTrack, value);
        }

        // ── 모듈 카드 목록 ──
        private ObservableCollection<ModuleCard> _moduleCards = new();

        public ObservableCollection<ModuleCard> ModuleCards
        {
            get => _moduleCards;
            set => SetProperty(ref _moduleCards, value);
        }

        /// <summary>
        /// Starts true because the constructor begins loading at once, so the view shows the
        /// loading state from the start.
        /// </summary>
        private bool _isLoading = true;

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        /// <summary>모듈 카드 선택 커맨드</summary>
        public RelayCommand<string> EnterModuleCommand { get; }

        public AcademyDashboardViewModel(
            DataDatabaseService dataDb,
            NavigationService navigation,
            SessionService session,
            System.IServiceProvider services,
            AppHeaderViewModel headerVm)
        {
            _dataDb = dataDb;
            _navigation = navigation;
            _session = session;
            _services = services;
            _headerVm = headerVm;

            // LISTENING is this program's own screen; every other key, the modules' included, goes to the screen runner;
            // a screen that closes itself (classroom, vault popup) goes back to the dashboard.
            EnterModuleCommand = new RelayCommand<string>(
                async (string moduleName) =>
                {
                    // The comparison is exact and case-sensitive, so only the key "LISTENING"
                    // takes this branch.
                    if (moduleName == "LISTENING")
                    {
                        var listeningVm = _services.GetRequiredService<ListeningLearningViewModel>();
                        // Initialization is awaited before the view is created, so the view binds
                        // to a view model that has finished loading.
                        await listeningVm.InitializeAsync();
                        var listeningView = new ListeningLearningView
                        {
                            DataContext = listeningVm
                        };
                        _navigation.Navigate(listeningView);
                    }
                    else
                    {
                        // The close callback discards the GoDashboardAsync task, so the runner
                        // does not wait for the return to the dashboard to finish.
                        await _services.GetRequiredService<Runner>().ScreenOpen(moduleName,
                            () => _ = _services.GetRequiredService<IStudentHost>().GoDashboardAsync());
                    }
                }
            );

            // The load is not awaited, so the constructor returns before any data arrives.
            // LoadDashboardAsync catches its own exceptions and always clears IsLoading.
            _ = LoadDashboardAsync();
        }

        /// <summary>대시보드 데이터 로드</summary>
        public async Task LoadDashboardAsync()
        {
            IsLoading = true;
            try
            {
                // The null-forgiving access throws when no student is in session; the catch below
                // then keeps the default values.
                int studentId = _session.CurrentStudent!.StudentId;
                // With no arguments, SetContext clears the course and unit and marks the header as
                // not learning, so its home button skips the confirmation dialog.
                _headerVm.SetContext();

                // The three reads run one after another, and nothing is assigned until all have
                // returned. If any read throws, the track, level and cards all keep their earlier
                // values.
                var track = await _dataDb.GetDomainTrackStatusAsync(studentId);

                var wordLoc = await _dataDb.GetWordUserLocAsync(studentId);

                var (speakingEmerald, speakingGreen) = await _dataDb.GetSpeakingMasteryStatsAsync(studentId);

                // The level falls back to 1 when the student has no word-progress record.
                ProgramLevel = wordLoc?.CurrentLevel ?? 1;
                DomainTrack = track;
                ModuleCards = await BuildModuleCardsAsync(studentId, wordLoc,
                    speakingEmerald, speakingGreen);
            }
            catch (Exception)
            {
                // 조회 실패 시 기본값 유지
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// 모듈 카드 8개를 생성합니다.
        /// 오늘 학습 가능 여부(ShouldStudyTodayAsync)는 ModuleCard.Availability 하나로 통합 —
        /// 결과가 Empty일 때만 어제 점수를 조회해 그에 따른 상태로 바꾸고(PHONICS는 Available),
        /// 그 밖의 결과는 그대로 보여 준다.
        /// </summary>
        private async Task<ObservableCollection<ModuleCard>> BuildModuleCardsAsync(
            int studentId,
            WordUserLoc? wordLoc,
            int speakingEmerald,
            int speakingGreen)
        {
            // The order of this array is the order in which the cards appear on the dashboard.
            string[] modules = { "WORD", "GRAMMAR", "SYNTAX", "READING",
                                 "WRITING", "SPEAKING", "LISTENING", "PHONICS" };

            // The code "TEST" is used only when the session has no current student.
            string academyCode = _session.CurrentStudent?.AcademyCode ?? "TEST";

            var cards = new ObservableCollection<ModuleCard>();
            foreach (var moduleName in modules)
            {
                var card = new ModuleCard
                {
                    ModuleName  = moduleName,
                    DisplayName = GetDisplayName(moduleName),
                    CurrentUnit = 1
                };

                // Without a word-progress record, the WORD card keeps its default counts.
                if (moduleName == "WORD" && wordLoc != null)
                {
                    card.NewWordCount = wordLoc.DailyWordCount;
                    card.ReviewWordCount = wordLoc.DailyReviewCount;
                    card.CurrentWordNo = wordLoc.CurrentWordNo;
                }
                else if (moduleName == "SPEAKING")
                {
                    card.EmeraldCount = speakingEmerald;
                    card.GreenCount = speakingGreen;
                }

                // 오늘 학습 가능 여부 — Availability 하나로 통합
                var availability = await _dataDb.ShouldStudyTodayAsync(studentId, moduleName, academyCode);
                card.Availability = availability;

                // Empty일 때 어제 점수로 오늘의 상태(Clear/Challenge/Retry/Empty)를 재판정.
                // 그 밖의 결과는 그대로 유지.
                if (card.Availability == StudyAvailability.Empty)
                {
                    // PHONICS는 점수 기록 없음 → 상태 표시 없이 학습 가능(Available)으로 확정
                    if (moduleName == "PHONICS")
                    {
                        card.Availability = StudyAvailability.Available;
                    }
                    else
                    {
                        // The score is stored on the card and also decides its state; for example,
                        // 72 shows 72 and sets Challenge.
                        var yesterdayScore = await _dataDb.GetTodayScoreFinalAsync(studentId, moduleName);
                        card.TodayScore = yesterdayScore;
                        card.Availability = ResolveScoreState(yesterdayScore);
                    }
                }

                cards.Add(card);
            }
            return cards;
        }

        /// <summary>
        /// 점수를 모듈 카드 상태로 변환합니다.
        /// null(기록 없음/실패)→Empty, ≥80→Clear, 60~79→Challenge, &lt;60→Retry.
        /// </summary>
        private static StudyAvailability ResolveScoreState(int? score)
        {
            // Boundaries traced: 80 gives Clear, 79 and 60 give Challenge, 59 gives Retry, and any
            // negative value also gives Retry.
            if (score == null) return StudyAvailability.Empty;
            if (score >= 80) return StudyAvailability.Clear;
            if (score >= 60) return StudyAvailability.Challenge;
            return StudyAvailability.Retry;
        }

        /// <summary>모듈명 → 표시 이름 변환</summary>
        private static string GetDisplayName(string moduleName) => moduleName switch
        {
            "WORD"      => "단어 (WORD)",
            "GRAMMAR"   => "문법 (GRAMMAR)",
            "SYNTAX"    => "구문 (SYNTAX)",
            "READING"   => "리딩 (READING)",
            "WRITING"   => "영작 (WRITING)",
            "SPEAKING"  => "SPEAKING",
            "LISTENING" => "LISTENING",
            "PHONICS"   => "PHONICS",
            _           => moduleName
        };
    }
}
