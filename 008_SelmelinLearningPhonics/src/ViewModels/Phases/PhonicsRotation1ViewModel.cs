/*
 * Runs the letter-rolling step. SetStepAsync turns the step's rows into trimmed, non-empty
 * letters. Assigning RollToLetterAsync from the view is what starts the loop, and it starts only
 * once. The first letter is set directly; each later letter waits for the view's roll before its
 * sound plays, followed by a pause. The loop completes after the last letter unless a pause was
 * cancelled.
 */
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>글자 굴리기 — 주사위가 굴러 글자가 바뀔 때마다 그 글자 소리를 낸다.</summary>
public class PhonicsRotation1ViewModel : PhonicsStepViewModelBase
{
    private const int PauseAfterLetterMs = 500;
    private readonly ContentDatabaseService _contentDb;
    private List<string> _letters = new();
    private Func<string, Task>? _rollToLetterAsync;
    private bool _started;

    public PhonicsRotation1ViewModel(ContentDatabaseService contentDb, IAudioCache audioCache,
        IAudioPlayer audioPlayer, LogService log) : base(audioCache, audioPlayer, log) => _contentDb = contentDb;

    private string _currentLetter = "";
    public string CurrentLetter { get => _currentLetter; set => SetProperty(ref _currentLetter, value); }

    /// <summary>뷰가 주는 굴림 — 넘겨받으면 차례 진행을 시작한다.</summary>
    public Func<string, Task>? RollToLetterAsync
    {
        get => _rollToLetterAsync;
        set
        {
            _rollToLetterAsync = value;
            // The letters must already be loaded by this point; if they are not, the loop sees an
            // empty list and completes at once. A later assignment does not start a second run,
            // but the loop reads the field on each letter, so it uses the newest callback.
            if (value != null && !_started)
            {
                _started = true;
                _ = RunAsync();
            }
        }
    }

    public async Task SetStepAsync(PhonicsStep step, int stepNo, int totalSteps)
    {
        SetProgress(step, stepNo, totalSteps, "글자를 보고 소리를 따라하세요.");
        var rows = await _contentDb.GetPhonicsDataByStepAsync(step.StepId);
        _letters = rows.Select(r => r.Word.Trim()).Where(w => w.Length > 0).ToList();
    }

    private async Task RunAsync()
    {
        for (var i = 0; i < _letters.Count; i++)
        {
            CounterText = $"{i + 1} / {_letters.Count}";
            // If the callback has been cleared to null, later letters are set directly instead of
            // being rolled.
            if (i == 0 || _rollToLetterAsync is null) CurrentLetter = _letters[i];
            else await _rollToLetterAsync(_letters[i]);
            await PlayAsync(PhonicsMediaPaths.LetterSound(_letters[i]));
            if (!await PauseAsync(PauseAfterLetterMs)) return;
        }
        Complete();
    }
}
