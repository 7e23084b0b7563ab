/*
 * Runs one course's final test as a chain of screens: intro, then speaking, then writing, then the
 * end screen. InitializeAsync loads the course and its questions once. Each phase screen is
 * resolved from the service provider and linked to the next step through callbacks. The questions
 * are split on IsSpeak: speaking takes those with the flag, and writing takes the rest. _resultId
 * is shared across the phases; it stays 0 when no record row exists, and completion is then
 * skipped. Every screen change goes through CurrentPageViewModel, which disposes the screen being
 * left and reports the learning state to the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Phonics.Services;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.System;
using Selmelin.Learning.Contract;

namespace Selmelin.Learning.Phonics.ViewModels
{
    /// <summary>
    /// 파닉스 과정의 파이널 테스트 러너. 안내 → 말하기 → 쓰기 → 종료를 순서대로 다룬다.
    /// <para>
    /// 각 화면은 자식 뷰모델이 맡고, 이 러너는 단계 사이의 흐름만 다룬다.
    /// </para>
    /// </summary>
    public class PhonicsFinalTestViewModel : BaseViewModel, ILearningScreen
    {
        private readonly ContentDatabaseService _contentDb;
        private readonly DataDatabaseService _dataDb;
        private readonly SessionService _session;
        private readonly NavigationService _navigation;
        private readonly IServiceProvider _services;
        private readonly PhonicsFinalTestRecordingStore _recordingStore;
        private readonly LogService _log;
        private readonly ILearningHost _host;

        /// <summary>
        /// 현재 화면의 뷰모델.
        /// </summary>
        BaseViewModel? _currentPageViewModel;
        public BaseViewModel? CurrentPageViewModel
        {
            get => _currentPageViewModel;
            // The old screen is disposed only when a different value arrives, so assigning the
            // same screen again keeps it alive. Setting null disposes the current screen.
            set
            {
                // 다른 화면으로 넘어가면 이전 화면을 정리한다.
                if (!ReferenceEquals(_currentPageViewModel, value))
                    (_currentPageViewModel as IDisposable)?.Dispose();
                SetProperty(ref _currentPageViewModel, value);
                // 안내·종료 화면이 아닌 시험 화면일 때만 학습 중으로 알린다.
                _host.SetLearning(value != null
                    && value is not Phases.PhonicsFinalTestIntroViewModel
                    && value is not Phases.PhonicsFinalTestEndViewModel);
            }
        }

        /// <summary>학습을 멈추면 현재 화면을 비운다.</summary>
        public void StopLearning() => CurrentPageViewModel = null;
        private string _courseTitle = "";
        private List<PhonicsFinalTestQuestion> _questions = new();

        public PhonicsFinalTestViewModel(ContentDatabaseService contentDb, DataDatabaseService dataDb,
            SessionService session,
            NavigationService navigation, IServiceProvider services,
            PhonicsFinalTestRecordingStore recordingStore, LogService log, ILearningHost host)
        {
            _contentDb = contentDb;
            _dataDb = dataDb;
            _session = session;
            _navigation = navigation;
            _services = services;
            _recordingStore = recordingStore;
            _log = log;
            _host = host;
        }

        private long _courseId;
        private int _level;
        private long _resultId;

        /// <summary>과정 하나의 시험을 연다 — 문제를 한 번에 읽어 안내 화면부터 시작한다.</summary>
        public async Task InitializeAsync(long courseId)
        {
            _courseId = courseId;

            var course = (await _contentDb.GetPhonicsCoursesAsync()).FirstOrDefault(c => c.CourseId == courseId);
            _courseTitle = course?.CourseTitle ?? "";
            // When no course matches, the level falls back to the course id cast to int, and the
            // title stays empty.
            _level = course?.Level ?? (int)courseId;

            _questions = await _contentDb.GetPhonicsFinalTestAsync(courseId);
            _log.Info($"[PhonicsFinalTest] 시험 입장 — course={courseId}, 문제 {_questions.Count}개");

            // With no questions the test never starts: a warning is shown and control returns to
            // the phonics intro.
            if (_questions.Count == 0)
            {
                MessageBox.Show("이 과정의 시험 문제를 찾지 못했습니다. 선생님께 알려주세요.",
                    "Selmelin English", MessageBoxButton.OK, MessageBoxImage.Warning);
                ExitToIntro();
                return;
            }

            ShowIntro();
        }

        /// <summary>입장 전 안내 화면.</summary>
        private void ShowIntro()
        {
            var vm = _services.GetRequiredService<Phases.PhonicsFinalTestIntroViewModel>();
            vm.SetTest(_level, _courseTitle, _questions);
            vm.OnStartRequested = StartTest;
            vm.OnExitRequested = ExitToIntro;
            CurrentPageViewModel = vm;
        }

        /// <summary>안내 화면의 시작 버튼 — 시험 기록 행을 만들고 말하기로 간다.</summary>
        private void StartTest() => _ = StartTestAsync();

        private async Task StartTestAsync()
        {
            // Reset first so a restart does not reuse the previous row. The id stays 0 when there
            // is no current student or when creating the row fails; the phases still run, but
            // nothing is completed at the end.
            _resultId = 0;
            var student = _session.CurrentStudent;
            if (student != null)
            {
                // 다시 시작하면 이전에 녹음한 소리를 지운다.
                _recordingStore.ClearCourseFolder(student.StudentId, _courseId);
                try
                {
                    _resultId = await _dataDb.StartPhonicsFinalTestAsync(student.StudentId, _courseId);
                }
                catch (Exception ex)
                {
                    _log.Error("[PhonicsFinalTest] 기록 행 생성 실패 — 기록 없이 진행합니다", ex);
                }
            }

            ShowSpeak();
        }

        /// <summary>말하기 화면. 말하기 문제가 없으면 쓰기로 넘어간다.</summary>
        private void ShowSpeak()
        {
            // With no speaking questions this goes straight to ShowWrite, which is also the
            // speaking screen's completion callback.
            var speakQs = _questions.Where(q => q.IsSpeak).ToList();
            if (speakQs.Count == 0) { ShowWrite(); return; }

            var vm = _services.GetRequiredService<Phases.PhonicsFinalTestSpeakViewModel>();
            vm.OnCompleted = ShowWrite;
            vm.OnExitRequested = ExitToIntro;
            vm.SetQuestions(_courseId, _resultId, _level, _courseTitle, speakQs);
            CurrentPageViewModel = vm;
        }

        /// <summary>쓰기 화면. 쓰기 문제가 없으면 시험을 끝낸다.</summary>
        private void ShowWrite()
        {
            _log.Info($"[PhonicsFinalTest] 말하기 종료 → 쓰기 시험 — course={_courseId}");
            var writeQs = _questions.Where(q => !q.IsSpeak).ToList();
            // With no writing questions the test finishes at once, so a test made only of speaking
            // questions ends after the speaking phase.
            if (writeQs.Count == 0)
            {
                _ = FinishTestAsync();
                return;
            }

            var vm = _services.GetRequiredService<Phases.PhonicsFinalTestWriteViewModel>();
            vm.OnCompleted = () => _ = FinishTestAsync();
            vm.OnExitRequested = ExitToIntro;
            vm.SetQuestions(_resultId, _level, _courseTitle, writeQs);
            CurrentPageViewModel = vm;
        }

        /// <summary>시험을 끝내고 종료 화면을 띄운다 — 기록을 확정하고, 채점은 선생님이 한다.</summary>
        private async Task FinishTestAsync()
        {
            // Completion is attempted only when a record row was created. A failure is only
            // logged, and the end screen is shown anyway.
            if (_resultId > 0)
            {
                try
                {
                    await _dataDb.CompletePhonicsFinalTestAsync(_resultId);
                    _log.Info($"[PhonicsFinalTest] 시험 종료·기록 확정 — course={_courseId}, result={_resultId}");
                    // 완료된 기록을 바로 동기화한다.
                    _host.SyncNowAsync();
                }
                catch (Exception ex)
                {
                    _log.Error("[PhonicsFinalTest] 기록 확정 실패", ex);
                }
            }

            var vm = _services.GetRequiredService<Phases.PhonicsFinalTestEndViewModel>();
            vm.OnDoneRequested = () => _ = GoDashboardAsync();
            vm.SetResult(_courseTitle);
            CurrentPageViewModel = vm;
        }

        /// <summary>종료 → 대시보드로 돌아간다.</summary>
        private async Task GoDashboardAsync()
        {
            // Clearing the page disposes the end screen and resets the learning flag before the
            // host leaves for the dashboard.
            CurrentPageViewModel = null;
            await _host.GoDashboardAsync();
        }

        /// <summary>인트로 화면으로 돌아간다.</summary>
        private void ExitToIntro()
        {
            // Clearing the page disposes whichever phase screen is open and turns off the learning
            // flag.
            CurrentPageViewModel = null;
            var introVm = _services.GetRequiredService<PhonicsIntroViewModel>();
            // The refresh is started but not awaited, so the intro view is shown while its data is
            // still loading.
            _ = introVm.RefreshAsync();
            _navigation.Navigate(new Views.PhonicsIntroView { DataContext = introVm });
        }
    }
}
