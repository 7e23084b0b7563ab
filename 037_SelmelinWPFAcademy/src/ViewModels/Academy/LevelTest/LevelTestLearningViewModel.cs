/*
 * Runs a level test as a fixed chain of phase view models, showing one at a time through
 * CurrentPhaseViewModel: session start, word, grammar, reading, then result. Each phase is
 * resolved from the service provider and given the shared Session. Each phase also gets a
 * completion callback that calls the next Show method, so control moves forward through callbacks
 * rather than a loop. Starting the session inserts a submission header and stores the returned id
 * on the session. The result step stamps the completion time on that row and runs a result sync
 * before the result screen appears. InitializeAsync must be called first to show the start screen.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Academy.Services.Network;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Academy.Views.Startup;
using Selmelin.WPF.Academy.ViewModels.Startup;
using Selmelin.WPF.Academy.ViewModels.Academy.LevelTest.Phases;

namespace Selmelin.WPF.Academy.ViewModels.Academy.LevelTest
{
    /// <summary>
    /// LevelTestLearning 창 제어 ViewModel
    /// </summary>
    public class LevelTestLearningViewModel : BaseViewModel
    {
        /// <summary>
        /// Each phase view model is resolved from here at the moment it is shown.
        /// </summary>
        private readonly IServiceProvider _services;
        private readonly NavigationService _navigation;
        private readonly DataDatabaseService _dataDb;
        private readonly ResultSyncService _resultSync;

        /// <summary>
        /// The view binds to CurrentPhaseViewModel, so whatever is assigned here is the screen the
        /// learner sees.
        /// </summary>
        private BaseViewModel? _currentPhaseViewModel;

        public BaseViewModel? CurrentPhaseViewModel
        {
            get => _currentPhaseViewModel;
            set => SetProperty(ref _currentPhaseViewModel, value);
        }

        /// <summary>
        /// Stays null until the start phase supplies a session. After that, every later phase
        /// receives this same object, so the SubmissionId and CompletedAt written here are shared
        /// with them.
        /// </summary>
        public LevelTestSession? Session { get; private set; }

        public LevelTestLearningViewModel(
            IServiceProvider services,
            NavigationService navigation,
            DataDatabaseService dataDb,
            ResultSyncService resultSync)
        {
            _services = services;
            _navigation = navigation;
            _dataDb = dataDb;
            _resultSync = resultSync;
        }

        public async Task InitializeAsync()
        {
            await ShowSessionStartAsync();
        }

        private async Task ShowSessionStartAsync()
        {
            var vm = _services.GetRequiredService<LevelTestSessionStartViewModel>();
            // The callback itself is synchronous, so the task of the next step is discarded and
            // the start screen does not wait for it.
            vm.OnStartRequested = () => _ = OnSessionStartCompletedAsync(vm);
            await vm.InitializeAsync();

            // The view switches only after the phase's own initialization has finished.
            CurrentPhaseViewModel = vm;
        }

        private async Task OnSessionStartCompletedAsync(LevelTestSessionStartViewModel sessionStartVm)
        {
            Session = sessionStartVm.Session;
            // If the start phase produced no session, no header is inserted and the flow stays on
            // the start screen.
            if (Session == null)
                return;

            var session = Session;

            var submissionId = await _dataDb.InsertLevelTestSubmissionHeaderAsync(
                session.AcademyCode,
                session.SubmissionCode,
                session.StudentName,
                session.Grade,
                session.StudyPeriod,
                session.SelfLevel,
                session.StartLevel);

            // ShowResultAsync later uses this id to write the completion time onto the same
            // submission row.
            session.SubmissionId = submissionId;

            await ShowWordCatAsync();
        }

        private async Task ShowWordCatAsync()
        {
            if (Session == null)
                return;

            var vm = _services.GetRequiredService<LevelTestWordViewModel>();
            vm.Initialize(Session);
            vm.OnWordCatCompleted = () => OnWordCatCompleted(vm);
            await vm.InitializeAsync();

            CurrentPhaseViewModel = vm;
        }

        private async Task ShowGrammarCatAsync()
        {
            if (Session == null)
                return;

            var vm = _services.GetRequiredService<LevelTestGrammarViewModel>();
            vm.Initialize(Session);
            vm.OnGrammarCatCompleted = () => OnGrammarCatCompleted(vm);
            await vm.InitializeAsync();

            CurrentPhaseViewModel = vm;
        }

        private async Task ShowReadingCatAsync()
        {
            if (Session == null)
                return;

            var vm = _services.GetRequiredService<LevelTestReadingViewModel>();
            vm.Initialize(Session);
            vm.OnReadingCompleted = () => OnReadingCatCompleted(vm);
            await vm.InitializeAsync();

            CurrentPhaseViewModel = vm;
        }

        private async Task ShowResultAsync()
        {
            if (Session == null)
                return;

            var session = Session;

            // The "o" format gives an ISO 8601 round-trip timestamp string in local time.
            session.CompletedAt = DateTime.Now.ToString("o");
            await _dataDb.UpdateLevelTestSubmissionCompletedAtAsync(session.SubmissionId, session.CompletedAt);

            // The result screen appears only after the sync call returns. A thrown exception stops
            // the flow here, and the caller then returns to the login screen.
            await _resultSync.SyncWithImmediateRetryAsync();

            // Unlike the test phases, the result view model gets no session and no InitializeAsync
            // call; its only wiring is the route back to login.
            var vm = _services.GetRequiredService<LevelTestResultViewModel>();
            vm.OnReturnRequested = () => ReturnToLogin();

            CurrentPhaseViewModel = vm;
        }

        private void OnWordCatCompleted(LevelTestWordViewModel wordVm)
        {
            if (Session == null)
                return;

            // Finishing the word phase always leads to the grammar phase.
            _ = ShowGrammarCatAsync();
        }

        private void OnGrammarCatCompleted(LevelTestGrammarViewModel grammarVm)
        {
            if (Session == null)
                return;

            _ = ShowReadingCatAsync();
        }

        /// <summary>
        /// This is async void because it is used as a plain callback. The try/catch turns any
        /// failure in the result step, such as the database update or the sync, into a return to
        /// the login screen.
        /// </summary>
        private async void OnReadingCatCompleted(LevelTestReadingViewModel readingVm)
        {
            if (Session == null)
                return;

            try
            {
                await ShowResultAsync();
            }
            catch (Exception)
            {
                ReturnToLogin();
            }
        }

        /// <summary>
        /// Builds a fresh login view with its view model and navigates to it. Any exception from
        /// resolving or navigating is swallowed, so this method does not throw.
        /// </summary>
        public void ReturnToLogin()
        {
            try
            {
                var loginVm = _services.GetRequiredService<LoginViewModel>();
                var loginView = new LoginView { DataContext = loginVm };
                _navigation.Navigate(loginView);
            }
            catch
            {
                // Ignore navigation errors during shutdown/relaunch.
            }
        }
    }
}
