/*
 * Runs the letter-check step. SetStepAsync fills CubeLetters with the step's trimmed, non-empty
 * words. OnViewLoaded starts one pass that, for each letter, updates the counter, pauses and then
 * plays the letter's sound. Because the pause comes before the sound, Complete follows directly
 * after the last sound.
 */
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>글자 확인 — 글자 주사위를 늘어놓고 글자마다 소리를 들려준다.</summary>
public class PhonicsRotation1testViewModel : PhonicsStepViewModelBase
{
    private const int PauseAfterLetterMs = 700;
    private readonly ContentDatabaseService _contentDb;
    private bool _started;

    public PhonicsRotation1testViewModel(ContentDatabaseService contentDb, IAudioCache audioCache,
        IAudioPlayer audioPlayer, LogService log) : base(audioCache, audioPlayer, log) => _contentDb = contentDb;

    public Action<string, string, bool>? RecordAnswer { get; set; }

    private List<string> _cubeLetters = new();
    public List<string> CubeLetters { get => _cubeLetters; set => SetProperty(ref _cubeLetters, value); }

    public async Task SetStepAsync(PhonicsStep step, int stepNo, int totalSteps)
    {
        SetProgress(step, stepNo, totalSteps, "글자를 보고 소리를 말해 보세요.");
        var rows = await _contentDb.GetPhonicsDataByStepAsync(step.StepId);
        CubeLetters = rows.Select(r => r.Word.Trim()).Where(w => w.Length > 0).ToList();
    }

    public void OnViewLoaded()
    {
        if (_started) return;
        _started = true;
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        // The bound is read from CubeLetters on every pass, so replacing the list during a run
        // changes how many letters are visited.
        for (var i = 0; i < CubeLetters.Count; i++)
        {
            CounterText = $"{i + 1} / {CubeLetters.Count}";
            // A cancelled pause returns before the sound and never reaches Complete.
            if (!await PauseAsync(PauseAfterLetterMs)) return;
            await PlayAsync(PhonicsMediaPaths.LetterSound(CubeLetters[i]));
        }
        Complete();
    }
}
