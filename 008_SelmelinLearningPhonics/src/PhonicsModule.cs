/*
 * Registers the phonics module's services, result outboxes, screen entry, resource dictionary and
 * view models on the given IServiceCollection, then returns that same collection so calls can be
 * chained. Most registrations are added unconditionally. The phoneme recognizer is the exception:
 * it is only added if none is registered yet.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Phonics.Services;
using Selmelin.Learning.Phonics.ViewModels;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics;

public static class PhonicsModule
{
    public static IServiceCollection AddPhonicsModule(this IServiceCollection services)
    {
        services.AddSingleton<PhonicsScheduleService>();
        services.AddSingleton<PhonicsFinalTestRecordingStore>();
        // TryAddSingleton keeps any IPhonemeRecognizer registered earlier, so
        // PhonicsPhonemeRecognizer is used only when nothing else is.
        services.TryAddSingleton<Selmelin.Learning.Kit.Audio.Scoring.IPhonemeRecognizer, PhonicsPhonemeRecognizer>();
        services.AddScoped<PhonicsResultStore>();
        // Two IResultOutbox implementations sit side by side: resolving IEnumerable<IResultOutbox>
        // yields both, while a single resolve returns the last one, PhonicsFinalOutbox.
        services.AddSingleton<IResultOutbox, PhonicsResultOutbox>();
        services.AddSingleton<IResultOutbox, PhonicsFinalOutbox>();
        services.AddSingleton<IScreenEntry, PhonicsEntrance>();
        services.AddSingleton<IScreenDictionary, PhonicsDictionary>();

        // Screen-level view models are scoped, so repeated resolves within one scope share one
        // instance.
        services.AddScoped<PhonicsIntroViewModel>();
        services.AddScoped<PhonicsUnitListViewModel>();
        services.AddScoped<PhonicsLearningViewModel>();
        services.AddScoped<PhonicsBookViewModel>();
        services.AddScoped<PhonicsBookReviewViewModel>();
        // Phase view models are transient, so each resolve builds a fresh instance with no state
        // carried over.
        services.AddTransient<PhonicsSessionStartViewModel>();
        services.AddTransient<PhonicsWatchViewModel>();
        services.AddTransient<PhonicsReadViewModel>();
        services.AddTransient<PhonicsRotation1ViewModel>();
        services.AddTransient<PhonicsLetterTilesViewModel>();
        services.AddTransient<PhonicsListenViewModel>();
        services.AddTransient<PhonicsWordsViewModel>();
        services.AddTransient<PhonicsWordCubesViewModel>();
        services.AddTransient<PhonicsWordZoomViewModel>();
        services.AddTransient<PhonicsLetterAnimationViewModel>();
        services.AddTransient<PhonicsBlankPartialViewModel>();
        services.AddTransient<PhonicsBlankLettersViewModel>();
        services.AddTransient<PhonicsCompareViewModel>();
        services.AddTransient<PhonicsDevSoundCheckViewModel>();
        services.AddTransient<PhonicsRotation1testViewModel>();
        services.AddTransient<PhonicsSentenceViewModel>();
        services.AddTransient<PhonicsCheckViewModel>();
        services.AddTransient<PhonicsBlankFullViewModel>();
        services.AddTransient<PhonicsChoiceViewModel>();
        services.AddTransient<PhonicsMatchLineViewModel>();
        services.AddTransient<PhonicsUnitEndViewModel>();
        // The final test view model is scoped like the screen models, while its intro, speak,
        // write and end phases stay transient.
        services.AddScoped<PhonicsFinalTestViewModel>();
        services.AddTransient<PhonicsFinalTestIntroViewModel>();
        services.AddTransient<PhonicsFinalTestSpeakViewModel>();
        services.AddTransient<PhonicsFinalTestWriteViewModel>();
        services.AddTransient<PhonicsFinalTestEndViewModel>();
        return services;
    }
}
