/*
 * Runs the reading step. SetStepAsync loads the step's words and resolves a signed picture
 * address. OnViewLoaded then starts one pass that plays each word's sentence-word sound in order,
 * pausing between words, and completes after the last. The picture name is the step's trimmed Val
 * when that is not blank, otherwise the first word; with neither, ImagePath stays unset.
 */
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>읽기 — 카드 그림을 보여 주고 단어 소리를 차례로 들려준 뒤 끝난다.</summary>
public class PhonicsReadViewModel : PhonicsStepViewModelBase
{
    private const int PauseBetweenWordsMs = 600;
    private readonly ContentDatabaseService _contentDb;
    private readonly ICdnService _cdn;
    private List<PhonicsData> _words = new();
    private bool _started;

    public PhonicsReadViewModel(ContentDatabaseService contentDb, ICdnService cdn, IAudioCache audioCache,
        IAudioPlayer audioPlayer, LogService log) : base(audioCache, audioPlayer, log)
    {
        _contentDb = contentDb;
        _cdn = cdn;
    }

    private string? _imagePath;
    public string? ImagePath { get => _imagePath; set => SetProperty(ref _imagePath, value); }

    public async Task SetStepAsync(PhonicsStep step, int stepNo, int totalSteps)
    {
        SetProgress(step, stepNo, totalSteps, "그림을 보고 소리를 따라 읽으세요.");
        _words = await _contentDb.GetPhonicsDataByStepAsync(step.StepId);
        var picture = !string.IsNullOrWhiteSpace(step.Val) ? step.Val.Trim() : _words.FirstOrDefault()?.Word;
        if (string.IsNullOrWhiteSpace(picture)) return;
        // A failed address lookup is only logged as a warning. ImagePath keeps its previous value
        // and the sounds still play.
        try { ImagePath = await _cdn.GetSignedUrlAsync(PhonicsMediaPaths.WordPicture(picture)); }
        catch (Exception ex) { AppLog.Warn($"[PhonicsRead] 그림 주소 실패 — {picture}", ex); }
    }

    public void OnViewLoaded()
    {
        // The flag ensures that repeated loads of the view start the loop only once.
        if (_started) return;
        _started = true;
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        for (var i = 0; i < _words.Count; i++)
        {
            CounterText = $"{i + 1} / {_words.Count}";
            await PlayAsync(PhonicsMediaPaths.SentenceWordSound(_words[i].Word));
            // A cancelled pause returns without calling Complete.
            if (!await PauseAsync(PauseBetweenWordsMs)) return;
        }
        Complete();
    }

    /// <summary>
    /// This only logs; the step keeps playing its sounds and completes as usual.
    /// </summary>
    public void HandleImageFailed() => Log.Info($"[PhonicsRead] 그림을 열지 못함 — {ImagePath}");
}
