/*
 * Opens one of two screens by key. CLASSROOM builds a classroom lesson by hand. Any other key
 * resolves the speaking learning view model from the request's services. Both paths await the view
 * model's initialization and return a view whose DataContext is that model, so the caller receives
 * a screen that is already loaded.
 */
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Speaking.ViewModels;
using Selmelin.Learning.Speaking.ViewModels.Classroom;
using Selmelin.Learning.Speaking.Views;
using Selmelin.Learning.Speaking.Views.Classroom;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;

namespace Selmelin.Learning.Speaking;

/// <summary>말하기 진입 — "SPEAKING"은 말하기 학습, "CLASSROOM"은 교실영어 한 회차.</summary>
public sealed class SpeakingEntrance : IScreenEntry
{
    public IReadOnlyList<string> Keys => [ScreenKeys.Speaking, ScreenKeys.Classroom];

    public async Task<object> OpenAsync(string key, ScreenRequest request)
    {
        // A null OnClose becomes a no-op, so the lesson can always call its close callback.
        if (key == ScreenKeys.Classroom)
            return await OpenClassroomAsync(request.Services, request.OnClose ?? (() => { }));
        // SpeakingModule registers this model as scoped, so opens that resolve from the same scope
        // share one instance.
        var vm = request.Services.GetRequiredService<SpeakingLearningViewModel>();
        // Extra is passed on only when its Module is "SPEAKING". Any other extra, and a null one,
        // is ignored.
        if (request.Extra is { Module: "SPEAKING" } extra)
            vm.Extra = extra;
        await vm.InitializeAsync();
        return new SpeakingLearningView { DataContext = vm };
    }

    /// <summary>교실영어 화면 — 닫히면 <paramref name="close"/>를 부른다.</summary>
    public static async Task<object> OpenClassroomAsync(IServiceProvider services, Action close)
    {
        // The model is constructed here rather than resolved, because its close callback differs
        // from call to call. Every service it needs must be registered, or GetRequiredService
        // throws.
        var vm = new ClassroomLessonViewModel(
            services.GetRequiredService<DataDatabaseService>(), services.GetRequiredService<ContentDatabaseService>(),
            services.GetRequiredService<IAudioRecorder>(), services.GetRequiredService<IAudioPlayer>(),
            services.GetRequiredService<ISoundEffectPlayer>(), services.GetRequiredService<ISpeechGrader>(),
            services.GetRequiredService<IRecordingStore>(), services.GetRequiredService<ICdnService>(), close);
        // A current student must be set before this call; the null-forgiving operator only
        // silences the compiler's warning.
        await vm.InitializeAsync(services.GetRequiredService<SessionService>().CurrentStudent!.StudentId);
        return new ClassroomView { DataContext = vm };
    }
}
