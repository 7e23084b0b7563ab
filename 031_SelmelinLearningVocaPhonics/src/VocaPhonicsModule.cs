/*
 * Registers the module's services and view models in the DI container and stores two development
 * options in static properties.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Kit.Network;
using Selmelin.Learning.VocaPhonics.Services;
using Selmelin.Learning.VocaPhonics.ViewModels;
using Selmelin.Learning.VocaPhonics.ViewModels.Phases;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network.ApiClients;

namespace Selmelin.Learning.VocaPhonics;

public static class VocaPhonicsModule
{
    /// <summary>开发跳转步骤（0=从头开始，2=听音阶段开始）</summary>
    public static int DevJumpStep { get; private set; }

    /// <summary>是否显示判题来源（本地 vs Pipeline，白箱/黑箱）</summary>
    public static bool ShowJudgeSource { get; private set; }

    public static IServiceCollection AddVocaPhonicsModule(
        this IServiceCollection services, int devJumpStep = 0, bool showJudgeSource = false)
    {
        // These are static, so the last call to this method sets the value for the whole process.
        DevJumpStep = devJumpStep;
        ShowJudgeSource = showJudgeSource;
        services.AddSingleton<VocaPhonicsScheduleService>();
        services.AddSingleton<VocaPhonicsRecordingStore>();
        services.AddScoped<VocaPhonicsResultStore>();
        services.AddSingleton<IResultOutbox, VocaPhonicsResultOutbox>();
        services.AddSingleton<IResultInbox, VocaPhonicsInbox>();
        // Added rather than tried, so this entry sits alongside other IScreenEntry registrations
        // when all of them are resolved.
        services.AddSingleton<IScreenEntry, VocaPhonicsEntrance>();
        services.AddSingleton<VocaPhonicsWordSound>();
        // TryAdd registers only when the service type is not already registered, so a host
        // registration made earlier takes precedence.
        services.TryAddSingleton<IVocaPhonicsShadowScorer, VocaPhonicsShadowScorer>();
        services.TryAddSingleton<IRecordingStore, FileRecordingStore>();
        services.TryAddSingleton<ISpeechGrader, WhisperSpeechGrader>();
        services.TryAddSingleton<ILevelMoveAck, MiniServerLevelMoveAck>();
        services.TryAddSingleton<StudentRecordApiClient>();
        services.TryAddSingleton<LearnedDatabaseService>();
        // Scoped, so one instance is shared within a scope.
        services.AddScoped<VocaPhonicsIntroViewModel>();
        services.AddScoped<VocaPhonicsLearningViewModel>();
        // The session and step view models are transient, so each resolve creates a new instance.
        services.AddTransient<VocaPhonicsSessionStartViewModel>();
        services.AddTransient<VocaPhonicsStep1_SpeakViewModel>();
        services.AddTransient<VocaPhonicsStep2_MatchViewModel>();
        services.AddTransient<VocaPhonicsStep3_ListenViewModel>();
        services.AddTransient<VocaPhonicsStep4_TestViewModel>();
        services.AddTransient<VocaPhonicsStep5_ResultViewModel>();
        return services;
    }
}
