/*
 * Starts the WPF application through a generic host. It reads appsettings.json from the executable
 * folder and registers the services, mostly as singletons. It then starts the host, hooks the
 * three global exception handlers and initializes both SQLite databases. Next it shows the main
 * window, navigates to the splash screen and waits for it, and records the academy code. Finally
 * it runs one result sync, repeats it every five minutes, and opens the SignalR connection. Every
 * later lookup, including those in the exception handlers and OnExit, goes through the shared
 * _host container, and OnExit tears these pieces down in reverse.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Selmelin.WPF.Academy.Services.Learning.Sessions;
using Selmelin.WPF.Academy.Services.Network;
using Selmelin.WPF.Academy.Services.Network.ApiClients;
using Selmelin.Learning.Kit.Network;
using Selmelin.WPF.Academy.Services.Network.Gpt;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.WPF.Academy.ViewModels.Academy;
using Selmelin.WPF.Academy.ViewModels.Academy.Ebooks;
using Selmelin.Learning.Grammar.Services;
using Selmelin.Learning.Grammar.ViewModels;
using Selmelin.WPF.Academy.ViewModels.Academy.Listening.Phases;
using Selmelin.Learning.Speaking.Services;
using Selmelin.Learning.Speaking.ViewModels;
using Selmelin.Learning.Speaking.ViewModels.Phases;
using Selmelin.Learning.Reading.ViewModels;
using Selmelin.Learning.Syntax.Services;
using Selmelin.Learning.Syntax.ViewModels;
using Selmelin.Learning.Word.ViewModels;
using Selmelin.Learning.Word.Services;
using Selmelin.WPF.Academy.ViewModels.Academy.Word.Phases;
using Selmelin.WPF.Academy.ViewModels.Layout;
using Selmelin.WPF.Academy.ViewModels.Startup;
using Selmelin.WPF.Academy.Services.Auth;
using Selmelin.WPF.Academy.Views.Startup;
using Selmelin.WPF.Academy.ViewModels.Academy.Listening;
using Selmelin.Learning.LevelTest.Services;
using Selmelin.Learning.LevelTest.ViewModels.Phases;
using Selmelin.Learning.LevelTest.ViewModels;
using Selmelin.Learning.Writing.ViewModels.Phases;
using Selmelin.Learning.Writing.ViewModels;
using Selmelin.WPF.Common.Extensions;
using Selmelin.WPF.AppHost.Extensions;
using Selmelin.Learning.Scenes;
using Selmelin.WPF.AppHost.Models.Realtime;
using Selmelin.WPF.Common.Services.Auth;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.AppHost.Services.Realtime;
using Selmelin.WPF.Common.Services.Security;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.AppHost.ViewModels.Startup;
using Selmelin.WPF.AppHost.Services.Network;
using Selmelin.WPF.CentralClient.Services.Security;
using Selmelin.Learning.Grammar;
using Selmelin.Learning.History;
using Selmelin.Learning.LevelTest;
using Selmelin.Learning.Library;
using Selmelin.Learning.Phonics;
using Selmelin.Learning.Points;
using Selmelin.Learning.Portfolio;
using Selmelin.Learning.Reading;
using Selmelin.Learning.Speaking;
using Selmelin.Learning.Syntax;
using Selmelin.Learning.VocaPhonics;
using Selmelin.Learning.Word;
using Selmelin.Learning.Writing;

namespace Selmelin.WPF.Academy;

public partial class App : Application
{
    /// <summary>
    /// Assigned once in OnStartup. The exception handlers and OnExit read it with the
    /// null-forgiving operator, so they assume startup got at least as far as Build.
    /// </summary>
    private IHost? _host;
    /// <summary>
    /// Created only after the first startup sync has finished, and set to null in OnExit once it is
    /// stopped.
    /// </summary>
    private DispatcherTimer? _syncTimer;


    /// <summary>
    /// Because this override is async void, each await resumes on the UI thread, and the steps
    /// below run strictly one after another in the order written.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _host = Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration((_, config) =>
            {
                config.SetBasePath(AppContext.BaseDirectory);
                // With optional set to false, Build throws when appsettings.json is absent from
                // AppContext.BaseDirectory. Because reloadOnChange is false, edits made while the
                // app runs are not picked up.
                config.AddJsonFile("appsettings.json", optional: false, reloadOnChange: false);
            })
            .ConfigureServices(RegisterServices)
            .Build();

        // StartAsync runs the registered hosted services before any window is opened.
        await _host.StartAsync();

        // ── Unhandled Exception 핸들러 ─────────────────────
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // These handlers are attached only after the host has started, because each one resolves
        // LogService from _host. A failure earlier in this method is not logged by them.
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // ── SQLite 초기화 ──────────────────────────────────
        var dataDb = _host.Services.GetRequiredService<DataDatabaseService>();
        // Both databases finish initializing before MainWindow and the view models are resolved
        // below.
        await dataDb.InitializeAsync();

        var learnedDb = _host.Services.GetRequiredService<LearnedDatabaseService>();
        await learnedDb.InitializeAsync();

        // ── 메인 창 열기 ───────────────────────────────────
        var mainWindow = _host.Services.GetRequiredService<MainWindow>();
        // Resolving MainWindow runs its constructor, which hands the window's content area to
        // NavigationService. The Navigate call below depends on that.
        mainWindow.Show();

        // ── 스플래시 표시 ──────────────────────────────────
        var nav = _host.Services.GetRequiredService<NavigationService>();
        var splashVm = _host.Services.GetRequiredService<SplashViewModel>();
        // The splash view is created directly, not resolved from the container. The singleton view
        // model is attached as its DataContext.
        var splash = new SplashView { DataContext = splashVm };
        nav.Navigate(splash);

        // Startup waits here until splash initialization completes. Only then do the academy code,
        // sync and SignalR steps run.
        await splashVm.InitializeAsync();
        // When no academy code is stored for "academy", an empty string is passed instead of null.
        await dataDb.SetAcademyCodeAsync(ActivationStore.AcademyCodeOf("academy") ?? "");

        // ── 동기화 타이머 시작 (5분 주기) ──────────────────
        var syncService = _host.Services.GetRequiredService<ResultSyncService>();
        // This first sync is not wrapped in a try block. If it throws, the timer and the SignalR
        // connection below are never set up.
        await syncService.SyncAllPendingAsync();

        _syncTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        // The handler catches and logs every failure. Otherwise the exception of this async lambda
        // would be raised on the dispatcher and reach OnDispatcherUnhandledException, which shows
        // an error dialog. The timer does not wait for the handler, so a new tick can start a sync
        // while an earlier one is still awaiting.
        _syncTimer.Tick += async (_, _) =>
        {
            try
            {
                await syncService.SyncAllPendingAsync();
            }
            catch (Exception ex)
            {
                _host.Services.GetRequiredService<LogService>()
                    .Error("[주기 동기화] 실패", ex);
            }
        };
        _syncTimer.Start();

        // ── SignalR 연결 (스플래시 이후, 앱 레벨 영구 연결) ────
        // 실패해도 앱 정상 실행에 영향 없음. 로그만 남김.
        var signalRManager = _host.Services.GetRequiredService<ISignalRConnectionManager>();
        try
        {
            // A failed connection is only logged, and startup still completes with the window
            // usable.
            await signalRManager.StartAsync("/hubs/ping");
        }
        catch (Exception ex)
        {
            _host.Services.GetRequiredService<LogService>()
                .Error("[SignalR.StartAsync] 시작 실패", ex);
        }
    }

    /// <summary>
    /// The exception is logged and a fixed error dialog is shown. Handled is set to true, so the
    /// application keeps running instead of shutting down.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        var log = _host!.Services.GetRequiredService<LogService>();
        log.Error("UI 스레드 오류", e.Exception);
        MessageBox.Show(
            "오류가 발생했습니다. 선생님께 문의해 주세요.",
            "Selmelin English",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        e.Handled = true;
    }

    /// <summary>
    /// Exceptions from non-UI threads can only be logged here, because this event does not let the
    /// process continue. When ExceptionObject is not an Exception, the as cast passes null to the
    /// log.
    /// </summary>
    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        var log = _host!.Services.GetRequiredService<LogService>();
        log.Error("백그라운드 스레드 오류", e.ExceptionObject as Exception);
    }

    private void OnUnobservedTaskException(
        object? sender,
        System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        var log = _host!.Services.GetRequiredService<LogService>();
        log.Error("Task 오류", e.Exception);
        // After logging, SetObserved marks the faulted task's exception as observed, so the
        // runtime does not escalate it.
        e.SetObserved();
    }

    private static void RegisterServices(IServiceCollection services)
    {
        // Selmelin.WPF.Common의 공통 인프라(HTTP, 설정, 로깅, 인증, Result) 등록 — 학습 호스트·화면 러너·결과 루프를 함께.
        // appSource: "academy" (appsettings.json의 로그 파일명 및 ApiBaseUrl 해석에 사용).
        services.AddHostInfrastructure("academy");
        services.AddScenesModule();
        services.AddSingleton<LearnedDatabaseService>();


        // ViewModels
        services.AddSingleton<SplashViewModel>();
        services.AddSingleton<ContentDbRecoveryService>();
        services.AddSingleton<ContentDbNoticeViewModel>();
        services.AddSingleton<ActivationViewModel>();
        services.AddSingleton<LoginViewModel>();
        services.AddSingleton<AppHeaderViewModel>();

        // MainWindow
        services.AddSingleton<MainWindow>();

        // 인증: Academy는 GPS 검증 포함 AuthService 사용
        services.AddSingleton<IAuthService, Selmelin.WPF.Academy.Services.Auth.AuthServiceWithLocation>();

        // SignalR 연결 옵션
        services.AddSingleton(new SignalRConnectionOptions
        {
            AcademyCode = "ACADEMY_TEST",
            UserType = "student",
            UserCode = "academy_pc"
        });

        // SignalR 연결 관리자 (앱 레벨 단일 연결)
        services.AddSingleton<ISignalRConnectionManager, SignalRConnectionManager>();

        // GPT Mini 서버 클라이언트 (HttpClient 포함)
        services.AddHttpClient<IGptClient, MiniServerGptClient>();

        // 결과 동기화 서비스 — SQLite 비동기 저장 후 5분 주기로 서버 전송
        services.AddSingleton<ResultSyncService>();

        // API 클라이언트
        services.AddSingleton<LearningSessionApiClient>();

        // 채점·녹음 — 모듈 등록보다 먼저, 모듈의 TryAdd 가 같은 것을 또 넣지 않게
        services.AddSingleton<ScoringService>();
        // The three grader interfaces use factories that return the one ScoringService singleton,
        // so all of them share that single instance rather than getting separate copies.
        services.AddSingleton<IGrammarAnswerGrader>(sp => sp.GetRequiredService<ScoringService>());
        services.AddSingleton<ISyntaxKorGrader>(sp => sp.GetRequiredService<ScoringService>());
        services.AddSingleton<IWritingAnswerGrader>(sp => sp.GetRequiredService<ScoringService>());
        services.AddSingleton<ISpeechGrader, WhisperSpeechGrader>();
        services.AddSingleton<IRecordingStore, FileRecordingStore>();
        services.AddSingleton<ILevelMoveAck, MiniServerLevelMoveAck>();
        services.AddSingleton<IReadingTranslateScorer, MockReadingTranslateScorer>();
        services.AddSingleton<IWordMeaningScorer, WordMeaningScorer>();
        services.AddSingleton<IReadingListenScorer, WhisperReadingListenScorer>();
        services.AddSingleton<IWhisperSpeakingScorer, WhisperSpeakingScorer>();

        // ─── 오디오 서비스 ──────────────────────────────
        services.AddSingleton<IAudioRecorder, NAudioRecorder>();
        services.AddSingleton<IVadDetector, NAudioVadDetector>();
        services.AddSingleton<IAudioCache, AudioCache>();
        services.AddSingleton<IAudioPlayer, AudioPlayer>();
        services.AddSingleton<ISoundEffectPlayer, SoundEffectPlayer>();

        // 대시보드
        services.AddSingleton<AcademyDashboardViewModel>();

        // 원어민 반 대시보드
        services.AddSingleton<AcademySchoolDashboardViewModel>();

        // 메인 쉘
        services.AddSingleton<AcademyShellViewModel>();

        services.AddSingleton<EbooksShelfViewModel>();

        // WORD 세션 시작 화면 ViewModel
        services.AddSingleton<WordSessionStartViewModel>();

        // LISTENING (step1~step3 합본 단일 VM)
        services.AddSingleton<ListeningLearningViewModel>();

        // LISTENING step1~step3
        services.AddSingleton<ListeningStep1_TestViewModel>();
        services.AddSingleton<ListeningStep2_ResultViewModel>();
        services.AddSingleton<ListeningStep3_DictationViewModel>();

        services.AddSingleton<OrientationViewModel>();

        // 학습 모듈 — 저마다 입구(IScreenEntry)·결과 저장·보낼 글함과 화면 ViewModel 을 등록한다
        services.AddGrammarModule();
        services.AddHistoryModule();
        services.AddLevelTestModule();
        services.AddLibraryModule();
        services.AddPhonicsModule();
        services.AddPointsModule();
        services.AddPortfolioModule();
        services.AddReadingModule();
        services.AddSpeakingModule();
        services.AddSyntaxModule();
        services.AddVocaPhonicsModule();
        services.AddWordModule();
        services.AddWritingModule();

    }

    /// <summary>
    /// Teardown runs in order. The timer stops first so no new sync starts, then the SignalR
    /// connection closes, then the host.
    /// </summary>
    protected override async void OnExit(ExitEventArgs e)
    {
        _syncTimer?.Stop();
        _syncTimer = null;

        // SignalR 연결 정리 — 앱 종료 시 반드시 정리
        try
        {
            var signalRManager = _host!.Services.GetRequiredService<ISignalRConnectionManager>();
            // A failure here is only logged, so the host is still stopped and disposed below.
            await signalRManager.StopAsync();
        }
        catch (Exception ex)
        {
            _host!.Services.GetRequiredService<LogService>()
                .Error("[SignalR.StopAsync] 종료 실패", ex);
        }

        await _host!.StopAsync();
        // Disposing the host releases the container and the singleton services it created.
        _host.Dispose();
        base.OnExit(e);
    }
}
