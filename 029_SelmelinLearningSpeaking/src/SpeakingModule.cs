/*
 * Registers the speaking and classroom services in the container and stores four developer
 * switches in static properties. The Add registrations always append. The TryAdd ones give way to
 * anything of the same service type registered earlier, so a host can supply its own
 * implementation by registering it before this call.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Kit.Network;
using Selmelin.Learning.Speaking.Services;
using Selmelin.Learning.Speaking.ViewModels;
using Selmelin.Learning.Speaking.ViewModels.Phases;
using Selmelin.WPF.Common.Services.Network.ApiClients;

namespace Selmelin.Learning.Speaking;

/// <summary>말하기·교실영어 모듈 등록.</summary>
public static class SpeakingModule
{
    /// <summary>개발용 — 저장된 결과 화면으로 바로 간다.</summary>
    public static bool DevJumpToResult { get; private set; }

    /// <summary>개발용 — 단계 건너뛰기 버튼.</summary>
    public static bool DevStepJump { get; private set; }

    /// <summary>개발용 — 정지 버튼.</summary>
    public static bool DevPause { get; private set; }

    /// <summary>개발용 — 자동 정답 표시에 판정 출처를 붙인다.</summary>
    public static bool DevJudgeDetail { get; private set; }

    /// <summary>
    /// The switches are static, so they are global to the process and the last call's values win.
    /// </summary>
    public static IServiceCollection AddSpeakingModule(this IServiceCollection services,
        bool devJumpToResult = false, bool devStepJump = false, bool devPause = false, bool devJudgeDetail = false)
    {
        DevJumpToResult = devJumpToResult;
        DevStepJump = devStepJump;
        DevPause = devPause;
        DevJudgeDetail = devJudgeDetail;

        services.AddSingleton<SpeakingSessionService>();
        services.AddSingleton<SpeakingRecordingStore>();
        services.AddScoped<SpeakingResultStore>();
        // Both outboxes are kept. Resolving IEnumerable<IResultOutbox> yields both, while a single
        // IResultOutbox resolves to the last one added, ClassroomReviewOutbox.
        services.AddSingleton<IResultOutbox, SpeakingResultOutbox>();
        services.AddSingleton<IResultOutbox, ClassroomReviewOutbox>();
        services.AddSingleton<IResultInbox, ClassroomSpotcheckSync>();
        services.AddSingleton<IScreenEntry, SpeakingEntrance>();

        // Each TryAdd is skipped when its service type is already registered, so the order of
        // registration calls decides which implementation is used.
        services.TryAddSingleton<IRecordingStore, FileRecordingStore>();
        services.TryAddSingleton<IWhisperSpeakingScorer, WhisperSpeakingScorer>();
        services.TryAddSingleton<ISpeechGrader, WhisperSpeechGrader>();
        // The default phoneme scorer returns empty candidate and variant lists.
        services.TryAddSingleton<IMoviePhonemeScorer, MoviePhonemeScorer>();
        services.TryAddSingleton<ILevelMoveAck, MiniServerLevelMoveAck>();
        services.TryAddSingleton<StudentRecordApiClient>();

        services.AddScoped<SpeakingLearningViewModel>();
        // Transient, so every resolve creates a new start view model, unlike the scoped learning
        // model above.
        services.AddTransient<SpeakingSessionStartViewModel>();
        return services;
    }
}
